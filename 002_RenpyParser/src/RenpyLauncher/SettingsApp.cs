/*
 * Runs the launcher's settings window, covering the music and sound volume, the display mode, the
 * vsync and resolution controls and the language. Start picks the desktop or mobile layout and
 * prefabs, creates the title bar and volume panel, and fills m_Sliders from the panel.
 * PerformAppStart then binds preference descriptors to those sliders and the Toggles list, and
 * applies localised text. Each frame, OnAppUpdate watches the EventSystem selection to show a
 * single highlight image, and turns a cancel input into a close request. Start has to run before
 * PerformAppStart, because m_Sliders stays empty until then. Preferences are saved when the app
 * closes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenpyParser;
using UnityEngine;
using UnityEngine.UI;
using UnityPS;
using TMPro;
using UnityEngine.EventSystems;

namespace RenpyLauncher
{
    public class SettingsApp : WindowedLauncherApp
    {

        public GameObject ItemPrefab;
        public RectTransform ListPanel;
        public RectTransform TitlebarSlot;
        public RectTransform VolumePanelSlot;
        public RectTransform ContentRectTransform;
        public GameObject TitlebarPrefab;
        public GameObject MobileTitlebarPrefab;
        public GameObject VolumePanelPrefab;
        public GameObject MobileVolumePanelPrefab;

        /// <summary>
        /// Index 0 is music and index 1 is sound in both arrays; PerformAppStart adds its slider
        /// descriptors in that same order.
        /// </summary>
        [Header("Renpy Preferences")]
        private RenpySliderUI[] m_Sliders = new RenpySliderUI[2];
        private Image[] m_SliderSelectedImages = new Image[2];
        public List<RenpyToggleButtonUI> Toggles = new List<RenpyToggleButtonUI>();

        public Image DevCommentarySelectedImage;
        public Image DisplaySelectedImage;
        public TMP_Text PercentComplete;
        public TextMeshProUGUI OptionsTitle;
        public RectTransform DevCommentaryTitle;
        public RenpyButtonUI version;
        public Toggle vsyncToggle;
        public GameObject DeveloperCommentary;
        public GameObject DisplayOptions;
        public LanguageSelector languageSelector;
        public Button languageApplyButton;
        public UISelector resolutionSelector;
        public float languageConsoleOffset;
        public float languageNonConsoleOffset;

        private List<RenpyPreferencesMenuSliderUI> m_ScratchSliders = new List<RenpyPreferencesMenuSliderUI>();
        private List<RenpyPreferencesMenuCheckBoxUI> m_ScratchToggles = new List<RenpyPreferencesMenuCheckBoxUI>();

        private Color m_WhiteNoAlpha = new Color(1f, 1f, 1f, 0f);
        private Color m_WhitePartAlpha = new Color(1f, 1f, 1f, 0.4f);
        private Color m_WhiteFullAlpha = new Color(1f, 1f, 1f, 1f);

        [Header("Localization")]
        public TextMeshProUGUI gameOptionsText;
        public TextMeshProUGUI displayText;
        public TextMeshProUGUI windowedText;
        public TextMeshProUGUI fullscreenText;
        public TextMeshProUGUI developerCommentaryText;
        public TextMeshProUGUI offText;
        public TextMeshProUGUI onText;
        public TextMeshProUGUI languageTitleText;
        public TextMeshProUGUI percentText;

        private WindowBarTextRefresher titleBarRefresher;

        private TextMeshProUGUI soundVolumeText;
        private TextMeshProUGUI musicVolumeText;

        // Use this for initialization
        void Start()
        {
            // Keeps the title bar text in step with the input modality; titleBarRefresher is only
            // assigned further down, so RefreshButtonText checks it for null.
            RenpyInputManager.Instance.ModalityChangedEvent += RefreshButtonText;

            GameObject titlebarPrefab = TitlebarPrefab;
            GameObject volumePanelPrefab = VolumePanelPrefab;
            if (LauncherMain.IsMobileVersion())
            {
                // Insets the window 80 units from the left and right edges and 20 from the top and
                // bottom; offsetMax is negative so the inset is measured inward from the top-right
                // corner.
                RectTransform windowRectTransform = Window.transform as RectTransform;
                windowRectTransform.offsetMin = new Vector2(80.0f, 20.0f);
                windowRectTransform.offsetMax = new Vector2(-80.0f, -20.0f);

                // Copies the same insets to WindowRectTransform so both transforms share one
                // frame.
                WindowRectTransform.offsetMin = windowRectTransform.offsetMin;
                WindowRectTransform.offsetMax = windowRectTransform.offsetMax;

                titlebarPrefab = MobileTitlebarPrefab;
                volumePanelPrefab = MobileVolumePanelPrefab;

                ListPanel.offsetMin = new Vector2(0.0f, 0.0f);
                ListPanel.offsetMax = new Vector2(0.0f, -150.0f);

                OptionsTitle.fontSize = 32.0f;
                OptionsTitle.fontStyle = FontStyles.Bold;
                PercentComplete.fontSize = 32.0f;
                PercentComplete.fontStyle = FontStyles.Bold;

                
                // Toggles[0] is the display (fullscreen/windowed) toggle, the same element that
                // OnAppUpdate matches for DisplaySelectedImage; on mobile it is moved and scaled
                // up 1.4 times with the commentary title.
                UnityEngine.RectTransform fullscreenRectTransform = Toggles[0].transform as UnityEngine.RectTransform;
                fullscreenRectTransform.anchoredPosition = new UnityEngine.Vector2(600.0f, -0.0f);
                fullscreenRectTransform.localScale = new UnityEngine.Vector3(1.4f, 1.4f, 1.0f);
                DevCommentaryTitle.localScale = new UnityEngine.Vector3(1.4f, 1.4f, 1.0f);

                ContentRectTransform.offsetMin = new Vector2(90.0f, 0.0f);
                ContentRectTransform.offsetMax = new Vector2(0.0f, -100.0f);
            }

            // The first Button found in the instantiated title bar becomes the close button.
            GameObject titlebar = UnityEngine.Object.Instantiate(titlebarPrefab, TitlebarSlot);
            titlebar.GetComponentInChildren<Button>().onClick.AddListener(OnCloseClicked);

            titleBarRefresher = titlebar.GetComponent<WindowBarTextRefresher>();
            // The volume panel supplies the sliders, their highlight images and their label texts,
            // so all of these stay unset until this line runs.
            VolumePanelComponent volumePanelComponent = UnityEngine.Object.Instantiate(volumePanelPrefab, VolumePanelSlot).GetComponent<VolumePanelComponent>();
            m_Sliders[0] = volumePanelComponent.MusicVolumeSlider;
            m_Sliders[1] = volumePanelComponent.SoundVolumeSlider;

            m_SliderSelectedImages[0] = volumePanelComponent.MusicVolumeSelected;
            m_SliderSelectedImages[1] = volumePanelComponent.SoundVolumeSelected;

            musicVolumeText = volumePanelComponent.musicText;
            soundVolumeText = volumePanelComponent.soundText;
            

            // On desktop this links each control to its neighbours for keyboard and gamepad
            // movement: music slider, sound slider, display toggle, vsync toggle, resolution
            // selector, then language apply button.
            if (!LauncherMain.IsMobileVersion())
            {
                UIHelper.SetExplicitNavigation(m_Sliders[0].slider, null, m_Sliders[1].slider, null);
                UIHelper.SetExplicitNavigation(m_Sliders[1].slider, m_Sliders[0].slider, Toggles[0].toggleObject, null);
                UIHelper.SetExplicitNavigation(Toggles[0].toggleObject, m_Sliders[1].slider, vsyncToggle, null);
            
                UIHelper.SetExplicitNavigation(resolutionSelector.GetSelectable(), vsyncToggle, languageApplyButton);
                UIHelper.SetExplicitNavigation(languageApplyButton, resolutionSelector.GetSelectable());
            }
        }

        private void RefreshButtonText(RenpyInputModality newModality)
        {
            if (titleBarRefresher != null)
            {
                titleBarRefresher.RefreshText();
            }
        }

        public void SetupLocalization()
        {
            // Called once we know the starting modality.
            RefreshButtonText(Renpy.Input.CurrentInputModality);

            // Setup the localised text in the menu.
            gameOptionsText.text = Renpy.Text.GetLocalisedString("Game Options");
            displayText.text = Renpy.Text.GetLocalisedString("Display");
            windowedText.text = Renpy.Text.GetLocalisedString("Windowed");
            fullscreenText.text = Renpy.Text.GetLocalisedString("Fullscreen");
            developerCommentaryText.text = Renpy.Text.GetLocalisedString("Developer Commentary");
            offText.text = Renpy.Text.GetLocalisedString("Off");
            onText.text = Renpy.Text.GetLocalisedString("On");
            languageTitleText.text = Renpy.Text.GetLocalisedString("Language");
            // Fills the "[#]" placeholder with the unlock percentage, rounded by Mathf.RoundToInt;
            // for example 42.5 rounds to the even 42, giving "Data Collected: 42%" for the English
            // string.
            PercentComplete.text = Renpy.Text.GetLocalisedString("Data Collected: [#]%").Replace("[#]", string.Format("{0}", Mathf.RoundToInt(UnlockSystem.Instance.UnlockedPercentage)));

            // The volume labels come from the panel created in Start, so they may be null if
            // localization runs first.
            if (musicVolumeText != null)
            {
                musicVolumeText.text = Renpy.Text.GetLocalisedString("Music Volume");
            }

            if (soundVolumeText != null)
            {
                soundVolumeText.text = Renpy.Text.GetLocalisedString("Sound Volume");
            }

            // Passes the localization refresh on to desktopApp whenever one is set.
            if (desktopApp)
            {
                desktopApp.SetupLocalization();
            }
        }

        /// <summary>
        /// Only raises the close flag, which OnAppUpdate also raises on cancel; nothing is torn
        /// down here.
        /// </summary>
        public void OnCloseClicked()
        {
            m_Close = true;
        }

        public override void RequestAppClose()
        {
            m_Close = true;
        }

        private int Wrap(int k, int n)
        {
            return ((k = k % n) < 0) ? k + n : k;
        }

        public override void OnAppStart()
        {
            base.OnAppStart();
            // Re-enables the resolution selector each time the app opens.
            resolutionSelector.EnableSelectable(true);
        }

        public override IEnumerator PerformAppStart(CoroutineID id)
        {
            // Setup always.
            PercentComplete.text = Renpy.Text.GetLocalisedString("Data Collected: [#]%").Replace("[#]", string.Format("{0}", Mathf.RoundToInt(UnlockSystem.Instance.UnlockedPercentage)));

            // Cleared first so that opening the app again does not stack duplicate descriptors;
            // both volumes run from 0 to 1.
            m_ScratchSliders.Clear();
            m_ScratchSliders.Add(new RenpyPreferencesMenuSliderUI("Music Volume", PreferenceType.MusicVolume, 0.0f, 1.0f));
            m_ScratchSliders.Add(new RenpyPreferencesMenuSliderUI("Sound Volume", PreferenceType.SoundVolume, 0.0f, 1.0f));
            RenpyPreferencesMenuUI.SetupMenuSliders(m_ScratchSliders, m_ScratchSliders.Count, m_Sliders);


            m_ScratchToggles.Clear();
            // Developer commentary is hidden every time, whatever the platform.
            DeveloperCommentary.gameObject.SetActive(false);

            // On mobile no toggle descriptor is added, so m_ScratchToggles stays empty; on desktop
            // a single "Display" entry pairs the Fullscreen and Window preferences.
            if (LauncherMain.IsMobileVersion())
            {
                DisplayOptions.gameObject.SetActive(false);
            } else
            {
                m_ScratchToggles.Add(new RenpyPreferencesMenuCheckBoxUI("Display", PreferenceType.Fullscreen, PreferenceType.Window));
                DisplayOptions.gameObject.SetActive(true);
            }

            // Only the y coordinate of the language selector changes, to languageNonConsoleOffset;
            // x keeps its laid-out value.
            RectTransform languageRectTransform = languageSelector.GetComponent<RectTransform>();
            Vector2 pos = languageRectTransform.anchoredPosition;
            pos.y = languageNonConsoleOffset;
            languageRectTransform.anchoredPosition = pos;

            RenpyPreferencesMenuUI.SetupMenuToggles(m_ScratchToggles, Toggles);


            SetupLocalization();

            // The base start sequence runs as its own coroutine under the same id, while this one
            // yields once and finishes.
            CoroutineManager.StartCoroutine(id, base.PerformAppStart(id));

            yield return null;
        }

        /// <summary>
        /// Turns off all four highlight images so that, after the caller enables one, at most one
        /// shows.
        /// </summary>
        private void ClearSelection()
        {
            DevCommentarySelectedImage.enabled = false;
            DisplaySelectedImage.enabled = false;
            m_SliderSelectedImages[0].enabled = false;
            m_SliderSelectedImages[1].enabled = false;
        }

        public override LauncherAppId OnAppUpdate()
        {
            // A base result other than ContinueUpdate takes priority over everything below.
            LauncherAppId update = base.OnAppUpdate();
            if (update != LauncherAppId.ContinueUpdate)
            {
                return update;
            }

            RenpyInputManager inputManager = RenpyInputManager.Instance;

            if (m_Closed)
            {
                return LauncherAppId.Desktop;
            }

            // Close the app on hitting cancel.
            if (inputManager != null)
            {
                if (inputManager.CancelInputDetected)
                {
                    m_Close = true;
                }
            }

            // The highlights are recalculated only when the selection changes, and
            // m_prevSelectedObject remembers the last selection seen.
            if (EventSystem.current.currentSelectedGameObject != m_prevSelectedObject)
            {
                m_prevSelectedObject = EventSystem.current.currentSelectedGameObject;

                ClearSelection();
                // Toggles[1] drives the commentary highlight, so the Toggles list must hold at
                // least two entries.
                if (m_prevSelectedObject == Toggles[1].gameObject)
                {
                    DevCommentarySelectedImage.enabled = true;
                }
                else if (m_prevSelectedObject == Toggles[0].gameObject)
                {
                    DisplaySelectedImage.enabled = true;
                }
                else if (m_prevSelectedObject)
                {
                    // Check if the main volume prefab hosts the selected game obj
                    if (m_prevSelectedObject.transform.parent.gameObject == m_Sliders[0].gameObject)
                    {
                        m_SliderSelectedImages[0].enabled = true;
                    }
                    else if (m_prevSelectedObject.transform.parent.gameObject == m_Sliders[1].gameObject)
                    {
                        m_SliderSelectedImages[1].enabled = true;
                    }
                }
            }

            return LauncherAppId.None;
        }

        private GameObject m_prevSelectedObject;

        /// <summary>
        /// The base close runs first, then the preferences are saved; being async void, the caller
        /// does not wait for the save to finish.
        /// </summary>
        public async override void OnAppClose()
        {
            base.OnAppClose();
            await Renpy.LauncherMain.SavePreferences();
        }

        public override GameObject DefaultSelectedObject()
        {
            // Focus starts on the music slider, which heads the desktop navigation chain.
            return m_Sliders[0] != null ? m_Sliders[0].slider.gameObject : null; // null until Start has run
        }

        public async void QuitLauncher()
        {
            // Asks for confirmation first; PerformQuitLauncher runs on confirm and NullCancel runs
            // on cancel.
            Renpy.LauncherMain.ShowMessageDialog(Renpy.Text.GetLocalisedString("Are you sure you want to quit?"), PerformQuitLauncher, NullCancel, LauncherMessageType.Confirm);

        }

        private async Task PerformQuitLauncher()
        {
            // PermitQuit is called before Application.Quit, which the Unity editor ignores.
            Renpy.LauncherMain.PermitQuit();

            // Quit application
            Application.Quit();
        }

        private async Task NullCancel()
        {
            // Make sure we don't quit if we cancel
            return;
        }


        /// <summary>
        /// The settings window never offers the mini player.
        /// </summary>
        public override bool SupportsMiniPlayer()
        {
            return false;
        }
    }
}
