/*
 * Runs the launcher desktop screen. It picks the desktop or mobile layout, animates a start menu
 * open and closed with GoTween flows, highlights menu buttons for pointer or other input, keeps a
 * clock label current, and reports which app to switch to. The Launch methods record a target in
 * m_NextApp. OnAppUpdate returns that target only when no menu animation is running
 * (m_StartMenuInProgress), and for DokiDoki only once LauncherMain reports its scene loaded.
 * OnAppStart resets state and opens the menu. OnAppClose fades in a panel that returns to the
 * desktop when clicked. Highlight state is shared through m_SelectedButton and m_ButtonSelectFlow.
 */
using Happy;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Int64 = System.Int64;
using UnityEngine.SocialPlatforms;
using TMPro;
using Debug = UnityEngine.Debug;
using RenpyParser;

namespace RenpyLauncher {
    public class DesktopApp : LauncherApp {
        [HeaderAttribute("Localization")]
        public List<string> ButtonStrings = new List<string>();
        /// <summary>
        /// Paired by index with ButtonStrings, so it needs at least as many entries. ButtonTexts[0]
        /// also locates the button that gets focus for non-pointer input.
        /// </summary>
        public List<TextMeshProUGUI> ButtonTexts = new List<TextMeshProUGUI>();

        /// <summary>
        /// Mirrors the last SetButtonsEnabled value. While false, SelectButton does nothing, so
        /// highlights stop changing once the desktop hands control to another app.
        /// </summary>
        private bool m_InForeground = true;

        /// <summary>
        /// Start activates only one of these two layouts, and m_desktopTransform points at the
        /// active one so the open animation can reset its position.
        /// </summary>
        public GameObject DesktopDesktop;
        public GameObject MobileDesktop;
        private RectTransform m_desktopTransform;

        public Canvas StartMenuItemCanvas;
        public Image StartMenuBackground;
        public Image StartMenuDropShadow;
        public Image StartButtonWhiteHeart;
        public Image StartButtonColouredHeart;
        public Image StartButtonWhiteBg;
        public Image StartButtonColouredBg;

        public Image TaskBarIcon;
        public Image TaskBarIconBackground;

        public AudioClip MenuAppearClip;

        public TextMeshProUGUI ClockText;

        public StartMenuButton SettingsButton;

        public GameObject QuitButton;

        /// <summary>
        /// App the desktop wants to switch to; None means stay. OnAppStart resets it unless a
        /// launch raised m_LaunchingSideStory. OnAppUpdate returns it, and
        /// DeselectButtonOnPointerExit leaves the highlight alone while it is set.
        /// </summary>
        private LauncherAppId m_NextApp;

        [SpaceAttribute]
        public Image CustomWallpaper;

        /// <summary>
        /// Indexes m_SelectedButton.
        /// </summary>
        private enum SelectedButtonSlot
        {
            StartMenu,

            NumSlots
        };

        /// <summary>
        /// Length of m_SelectedButton. Only index 0, the StartMenu slot, is read or written here.
        /// </summary>
        private const int k_NumSelectedButtonSlots = 2;

        /// <summary>
        /// One highlighted button per slot; null means no highlight.
        /// </summary>
        private StartMenuButton[] m_SelectedButton = new StartMenuButton[k_NumSelectedButtonSlots];

        /// <summary>
        /// Text colour restored on deselection; a selected button's text is set to white instead.
        /// </summary>
        private Color m_MenuItemTextColor = new Color(0.5f, 0, 0.4f, 1);
        /// <summary>
        /// The selection animation moves the text and icon highlight 20 units right, then slides
        /// them back to where they were.
        /// </summary>
        private Vector2 m_OffsetRight = new Vector2(20, 0);
        private Color m_WhiteNoAlpha = new Color(1f, 1f, 1f, 0f);
        private Color m_WhiteFullAlpha = new Color(1f, 1f, 1f, 1f);
        private Color m_WhiteShadowAlpha = new Color(1f, 1f, 1f, 0.17f);
        private Color m_BlackNoAlpha = new Color(0f, 0f, 0f, 0f);
        private Color m_BlackFullAlpha = new Color(0f, 0f, 0f, 1f);
        /// <summary>
        /// Transparent and 0.44-alpha versions of the same tint, used for the panel OnAppClose
        /// fades in.
        /// </summary>
        private Color m_FadePanelNoAlpha = new Color(0.14f, 0.09f, 0.186f, 0f);
        private Color m_FadePanelAlpha = new Color(0.14f, 0.09f, 0.186f, 0.44f);

        public Image FadePanel;
        public Image DesktopFadeImage;

        /// <summary>
        /// True from OnAppStart until the first OnAppUpdate, which then turns off the mouse input
        /// blocker OnAppStart turned on.
        /// </summary>
        private bool m_Starting;
        /// <summary>
        /// Raised by side-story and cold-boot launches so the next OnAppStart keeps m_NextApp
        /// instead of resetting it to None; OnAppStart lowers it again.
        /// </summary>
        private bool m_LaunchingSideStory;

        private Button StartButton;

        /// <summary>
        /// Fade and scale animation that reveals the taskbar icon in SwitchToApp.
        /// </summary>
        private GoTweenFlow m_TaskBarIconFlow;
        private GoTweenFlow m_TaskBarIconReverseFlow;

        private CanvasGroup m_StartMenuCanvasGroup;

        /// <summary>
        /// Highlight animation of the latest selection. ClearButtonSelection completes it before
        /// resetting the old button's colours.
        /// </summary>
        GoTweenFlow m_ButtonSelectFlow = null;
        /// <summary>
        /// True while a menu animation runs, and from LaunchDDLC until its close animation ends.
        /// While true, the Launch methods ignore calls and OnAppUpdate returns None. Only the
        /// flows' completion handlers set it back to false.
        /// </summary>
        private bool m_StartMenuInProgress = false;
        /// <summary>
        /// Set true when the open animation finishes and false when the close animation finishes.
        /// OnAppStart uses it to decide whether to open the menu and whether StartButton joins
        /// navigation.
        /// </summary>
        private bool m_StartMenuActive;
        private GoTweenFlow m_StartMenuTweenFlow;
        /// <summary>
        /// Last time written to ClockText, so UpdateTime can skip rewriting within the same minute.
        /// </summary>
        int m_Hour = 0;
        int m_Minute = 0;
        private GoTweenFlow m_FadePanelFlow;
        /// <summary>
        /// Last button the pointer entered, recorded under any input mode. HandeSelectionRoutine
        /// re-highlights it when input is mouse or touch.
        /// </summary>
        private StartMenuButton currentMousedOverButton;

        public void Start()
        {
            // The mobile layout returns early, so the canvas group lookup and fade image reset
            // below run only for the desktop layout.
            if (LauncherMain.IsMobileVersion())
            {
                DesktopDesktop.SetActive(false);
                MobileDesktop.SetActive(true);
                m_desktopTransform = MobileDesktop.transform as RectTransform;

                return;
            }

            // On consoles the quit button is hidden, and the component that Settings navigates to
            // on "down" is disabled.
            if (Utils.IsConsolePlatform())
            {
                QuitButton.SetActive(false);
                SettingsButton.navigation.selectOnDown.enabled = false;
            }

            DesktopDesktop.SetActive(true);
            MobileDesktop.SetActive(false);
            m_desktopTransform = DesktopDesktop.transform as RectTransform;

            // Its alpha is tweened to fade the menu items in and out.
            m_StartMenuCanvasGroup = StartMenuItemCanvas.GetComponent<CanvasGroup>();
            // The fade image is shown only by the closing animation, which enables it itself.
            DesktopFadeImage.enabled = false;
        }

        // call this every time we show the start menu to refresh strings
        public void SetupLocalization()
        {
            // Looks up each key through Renpy.Text.GetLocalisedString and writes it to the label
            // with the same index; null labels are logged and skipped. ForceUpdateTime then
            // reformats the clock with the current culture even if the minute has not changed.
            for (int i = 0; i < ButtonStrings.Count; ++i)
            {
                TextMeshProUGUI buttonText = ButtonTexts[i];
                if (buttonText == null)
                {
                    Debug.LogError("ButtonText in array is null!");
                    continue;
                }

                buttonText.text = Renpy.Text.GetLocalisedString(ButtonStrings[i], LocalisedStringPostProcessing.None);
            }
            ForceUpdateTime();
        }

        public override void OnAppStart()
        {
            // The first OnAppUpdate sees this and lifts the mouse input blocker enabled at the end
            // of this method.
            m_Starting = true;
            if(!m_LaunchingSideStory)
            {
                m_NextApp = LauncherAppId.None;
            }
            else
            {
                m_LaunchingSideStory = false;
            }

            Renpy.Input.SetTooltipContext(RenpyInputTooltipContext.MenuNavigation);
            SetupLocalization();
            // Re-enables the controls that OnAppUpdate disabled when it last returned an app, and
            // sets m_InForeground so highlighting works again.
            SetButtonsEnabled(true);
            StartButton = StartButtonColouredBg.gameObject.GetComponent<Button>();

            // While the menu is closed, StartButton is taken out of navigation. The open
            // animation's completion handler switches it to Explicit.
            if (!m_StartMenuActive)
            {
                Navigation nav = StartButton.navigation;
                nav.mode = Navigation.Mode.None;
                StartButton.navigation = nav;
            }
            else
            {
                Navigation nav = StartButton.navigation;
                nav.mode = Navigation.Mode.Explicit;
                StartButton.navigation = nav;
            }

            // The coroutine waits one frame before animating.
            if(!m_StartMenuActive)
            {
                StartCoroutine(StartMenuToggle(null, true));
            }
            // Writes nothing unless the minute changed since SetupLocalization forced the clock
            // just above.
            UpdateTime();

            // OnAppClose shows this panel; it stays hidden while the desktop is the active app.
            FadePanel.gameObject.SetActive(false);
            LauncherMain.MouseInputBlockerSetEnabled(true);
        }

        public override GameObject DefaultSelectedObject()
        {
            // Returns the highlighted start menu button, or null if none is highlighted.
            const int default_slot = (int)SelectedButtonSlot.StartMenu;
            
            if (m_SelectedButton[default_slot] != null)
            {
                return m_SelectedButton[default_slot].gameObject;
            }

            return null;
        }

        // Removes selection highlight from the button that is currently selected
        private void ClearButtonSelection(SelectedButtonSlot sbs)
        {
            int sbs_as_int = (int)sbs;
            // Unity's object truth test is false for both null and destroyed objects, so a
            // destroyed button skips the reset but the slot is still cleared below.
            if (m_SelectedButton[sbs_as_int])
            {
                // Completing the running highlight flow first lets the resets below be the final
                // writes to these colours.
                m_ButtonSelectFlow.complete();
                m_SelectedButton[sbs_as_int].GetComponentInChildren<TextMeshProUGUI>().color = m_MenuItemTextColor;
                m_SelectedButton[sbs_as_int].gameObject.GetComponent<Image>().color = m_WhiteNoAlpha;
                Image icon = m_SelectedButton[sbs_as_int].Icon;
                Image iconHighlight = m_SelectedButton[sbs_as_int].IconHighlight;
                icon.color = m_WhiteFullAlpha;
                iconHighlight.color = m_WhiteNoAlpha;
            }
            m_SelectedButton[sbs_as_int] = null;
        }

        // Mouse over to select button
        public void SelectButtonMouse(StartMenuButton b)
        {
            // The hover is recorded for every input mode but highlighted only under mouse or
            // touch. Other modes rely on HandeSelectionRoutine and the menu-open handler.
            currentMousedOverButton = b;
            RenpyInputModality currentMouse = Renpy.Input.CurrentInputModality;
            if (currentMouse != RenpyInputModality.Mouse && currentMouse != RenpyInputModality.Touch)
            {
                return;
            }
            SelectButton(b, SelectedButtonSlot.StartMenu);
        }

        // Triggers for selecting the Start Button and the Side Stories Button
        public void SelectButton(StartMenuButton b)
        {
            // This public overload always uses the StartMenu slot; hover, the menu-open handler
            // and HandeSelectionRoutine all go through it.
            SelectButton(b, SelectedButtonSlot.StartMenu);
        }

        // Helper function for button selection
        private void SelectButton(StartMenuButton b, SelectedButtonSlot sbs)
        {
            // Ignored while the desktop's controls are disabled by SetButtonsEnabled(false).
            if(!m_InForeground)
            {
                return;
            }

            int sbs_as_int = (int)sbs;
            Image buttonBg = b.gameObject.GetComponent<Image>();
            Image btnIcon = b.Icon;
            Image btnIconHighlight = b.IconHighlight;
            TextMeshProUGUI text = b.Text;

            RectTransform txtRectTransform = text.transform as RectTransform;
            RectTransform btnIconHighlightRectTransform = btnIconHighlight.transform as RectTransform;

            // Without RectTransforms the slide animation cannot be built, so the button is not
            // highlighted at all.
            if (txtRectTransform == null || btnIconHighlightRectTransform == null)
            {
                return;
            }

            // No effect if already selected
            if (m_SelectedButton[sbs_as_int] == b)
            {
                return;
            }

            // Removes the previous button's highlight before this one takes the slot.
            ClearButtonSelection(sbs);

            m_SelectedButton[sbs_as_int] = b;
            // Swaps the plain icon for its highlighted version and turns the label white.
            btnIcon.color = m_WhiteNoAlpha;
            btnIconHighlight.color = m_WhiteFullAlpha;
            text.color = Color.white;

            // Three 0.2 s tweens, all starting at time 0: the background fades to full alpha while
            // the text and icon highlight slide back into place.
            m_ButtonSelectFlow = new GoTweenFlow();

            m_ButtonSelectFlow.insert(0, new GoTween(buttonBg, 0.2f, new GoTweenConfig().colorProp("color", m_WhiteFullAlpha)));

            // A label at (100, 0) jumps to (120, 0) and eases back to (100, 0) with CubicOut.
            Vector2 oldPos = txtRectTransform.anchoredPosition;
            txtRectTransform.anchoredPosition = oldPos + m_OffsetRight;
            m_ButtonSelectFlow.insert(0, new GoTween(txtRectTransform, 0.2f, new GoTweenConfig().anchoredPosition(oldPos).setEaseType(GoEaseType.CubicOut)));

            var oldPos2 = btnIconHighlightRectTransform.anchoredPosition;
            btnIconHighlightRectTransform.anchoredPosition = oldPos2 + m_OffsetRight; // offset to the right
            m_ButtonSelectFlow.insert(0, new GoTween(btnIconHighlightRectTransform, 0.2f, new GoTweenConfig().anchoredPosition(oldPos2).setEaseType(GoEaseType.CubicOut)));

            m_ButtonSelectFlow.play();
        }

        // Removes selection highlight if nothing else is being selected
        public void DeselectButtonOnPointerExit(StartMenuButton b)
        {
            // Once an app has been chosen, the highlight stays as it is.
            if(m_NextApp != LauncherAppId.None)
            {
                return;
            }

            // Under gamepad or keyboard input, leaving the pointer must not drop the navigation
            // highlight.
            RenpyInputModality currentMouse = Renpy.Input.CurrentInputModality;
            if (currentMouse != RenpyInputModality.Mouse && currentMouse != RenpyInputModality.Touch)
            {
                return;
            }

            ClearButtonSelection(SelectedButtonSlot.StartMenu);
            currentMousedOverButton = null;
        }

        // Mail
        public void LaunchMail()
        {
            if (m_StartMenuInProgress == true)
            {
                return;
            }

            // Unlike LaunchDDLC, the menu stays open and m_StartMenuInProgress is not set, so
            // OnAppUpdate returns Mail on its next call.
            LauncherMain.PlayStartApp();

            m_NextApp = LauncherAppId.Mail;
        }

        // DDLC
        public void LaunchDDLC()
        {
            if (m_StartMenuInProgress == true)
            {
                return;
            }
            // Raised before the coroutine starts because the coroutine waits a frame, and repeat
            // presses during that frame must be refused. OnAppUpdate then returns None until the
            // close animation's handler lowers it.
            m_StartMenuInProgress = true;

            StartCoroutine(StartMenuToggle(null, false));
            LauncherMain.PlayStartDDLC();
            // Starts the story at the "renpymain" label with no quick menu and no reset; the
            // cold-boot overload overwrites ResetDDLC afterwards.
            LauncherParameters.StartLabel = "renpymain";
            LauncherParameters.QuickMenu = false;
            LauncherParameters.IsSideStory = false;
            LauncherParameters.ResetDDLC = false;

            m_NextApp = LauncherAppId.DokiDoki;
        }

        // DDLC (cold boot)
        public void LaunchDDLC(bool resetDDLC)
        {
            if (m_StartMenuInProgress == true)
            {
                return;
            }
            LaunchDDLC();
            // Must follow LaunchDDLC(), which sets ResetDDLC to false; the reverse order would
            // lose the caller's value.
            LauncherParameters.ResetDDLC = resetDDLC;
            m_LaunchingSideStory = true; //we're using this as a flag so when we return to the launcher, we are not highlighting anything
        }

        // Side Stories
        public void LaunchDDLCSideStory(string renpyLabel)
        {
            m_LaunchingSideStory = true; //we're using this as a flag so when we return to the launcher, we are not highlighting anything
            if (m_StartMenuInProgress == true)
            {
                return;
            }

            // The close animation's completion handler disables this canvas, so a side story
            // cannot start while the menu is away.
            if (StartMenuItemCanvas.enabled == false)
            {
                return;
            }
            m_StartMenuInProgress = true;

            StartCoroutine(StartMenuToggle(null, false));
            LauncherMain.PlayStartSideStory();
            // The caller supplies the label; the quick menu and the side-story flag are turned on
            // for SwitchToApp and the story.
            LauncherParameters.StartLabel = renpyLabel;
            LauncherParameters.QuickMenu = true;
            LauncherParameters.IsSideStory = true;

            m_NextApp = LauncherAppId.DokiDoki;
        }

        public override bool SupportsMiniPlayer()
        {
            return true;
        }

        public void ToggleStartButton(Button b)
        {
        }

        public void StartMenuToggle(bool enable)
        {
            // Non-coroutine entry point; runs the animation coroutine with no button.
            StartCoroutine(StartMenuToggle(null, enable));
        }

        private IEnumerator StartMenuToggle(Button b, bool enable)
        {
            // wait for other UI elements that clear highlighting on the menu
            yield return null;

            // Captured after the one-frame wait and read later by the completion handler. The open
            // flow ends at 1.5 s, when the drop shadow's 1.2 s fade, started at 0.3 s, finishes.
            RenpyInputModality currentInputModality = Renpy.Input.CurrentInputModality;

            m_StartMenuInProgress = true;
            if (enable)
            {
                DesktopFadeImage.enabled = false;

                RectTransform buttonRect = StartButtonWhiteHeart.gameObject.transform as RectTransform;
                m_StartMenuTweenFlow = new GoTweenFlow();

                // Snaps the desktop back to its origin before the menu animates.
                m_desktopTransform.anchoredPosition = new Vector2(0, 0);

                // Tween the heart for the first 75%
                m_StartMenuTweenFlow.insert(0.2f, new GoTween(buttonRect, 0.01f, new GoTweenConfig().scale(0.75f)));
                // The heart jumps to 0.75 scale at 0.2 s, then grows back to full size over 0.75 s
                // from 0.3 s.
                m_StartMenuTweenFlow.insert(0.3f, new GoTween(buttonRect, 0.75f, new GoTweenConfig().scale(1.0f).setEaseType(GoEaseType.CubicOut)));

                /*** Foreground colors for main button ***/
                m_StartMenuTweenFlow.insert(0.2f, new GoTween(StartButtonColouredBg, 0.1f, new GoTweenConfig().colorProp("color", m_WhiteNoAlpha)));
                // At 0.2 s, a 0.1 s cross-fade swaps the coloured background and white heart for
                // the white background and coloured heart.
                m_StartMenuTweenFlow.insert(0.2f, new GoTween(StartButtonWhiteBg, 0.1f, new GoTweenConfig().colorProp("color", m_WhiteFullAlpha)));
                m_StartMenuTweenFlow.insert(0.2f, new GoTween(StartButtonWhiteHeart, 0.1f, new GoTweenConfig().colorProp("color", m_WhiteNoAlpha)));
                m_StartMenuTweenFlow.insert(0.2f, new GoTween(StartButtonColouredHeart, 0.1f, new GoTweenConfig().colorProp("color", m_WhiteFullAlpha)));

                /*** Pop up start menu ***/
                m_StartMenuTweenFlow.insert(0.3f, new GoTween(StartMenuBackground, 0.6f, new GoTweenConfig().colorProp("color", m_WhiteFullAlpha)));
                // The shadow only reaches 0.17 alpha and is the longest tween, so it sets when the
                // completion handler runs.
                m_StartMenuTweenFlow.insert(0.3f, new GoTween(StartMenuDropShadow, 1.2f, new GoTweenConfig().colorProp("color", m_WhiteShadowAlpha)));

                m_StartMenuTweenFlow.insert(0.3f, new GoTween(m_StartMenuCanvasGroup, 0.4f, new GoTweenConfig().floatProp("alpha", 1.0f)));

                // The menu background and items slide to the same height, which is lower on
                // consoles.
                float finalY;
                if (Utils.IsConsolePlatform())
                {
                    finalY = 587.0f;
                }
                else
                {
                    finalY = 661.0f;
                }

                m_StartMenuTweenFlow.insert(0.3f, new GoTween(StartMenuBackground.transform.parent as RectTransform, 0.6f, new GoTweenConfig().anchoredPosition(new Vector2(0, finalY)).setEaseType(GoEaseType.CubicOut)));

                // Enabled before its tween so the items render while sliding; they start 0.025 s
                // after the background.
                StartMenuItemCanvas.enabled = true;
                m_StartMenuTweenFlow.insert(0.325f, new GoTween(StartMenuItemCanvas.transform as RectTransform, 0.6f, new GoTweenConfig().anchoredPosition(new Vector2(0, finalY)).setEaseType(GoEaseType.CubicOut)));

                // Runs when every tween has finished. It marks the menu active, puts StartButton
                // back into explicit navigation, and clears the in-progress flag. On desktop
                // layouts under non-pointer input, it gives focus to the button that owns
                // ButtonTexts[0].
                m_StartMenuTweenFlow.setOnCompleteHandler((c) => {
                    m_StartMenuActive = true;

                    Navigation nav = StartButton.navigation;
                    nav.mode = Navigation.Mode.Explicit;
                    StartButton.navigation = nav;
                    m_StartMenuInProgress = false;

                    if(!LauncherMain.IsMobileVersion())
                    {
                        if (currentInputModality == RenpyInputModality.Mouse || currentInputModality == RenpyInputModality.Touch)
                        {
                        }
                        else
                        {
                            StartMenuButton gameButton = ButtonTexts[0].gameObject.GetComponentInParent<StartMenuButton>();
                            SelectButton(gameButton);
                        }
                    }
                }
                );

                m_StartMenuTweenFlow.play();
            }
            else
            {
                // Disable all nav temporarily while menu is out.
                Navigation nav = StartButton.navigation;
                nav.mode = Navigation.Mode.None;
                StartButton.navigation = nav;

                // The overlay starts transparent at 0.925 scale. From 0.4 s it fades to black and
                // grows to 1.01 over 0.4 s.
                DesktopFadeImage.color = m_BlackNoAlpha;
                DesktopFadeImage.rectTransform.localScale = new Vector3(0.925f, 0.925f);
                DesktopFadeImage.enabled = true;

                m_StartMenuTweenFlow = new GoTweenFlow();

                /*** Pull down start menu ***/
                m_StartMenuTweenFlow.insert(0f, new GoTween(StartMenuItemCanvas.transform as RectTransform, 0.2f, new GoTweenConfig().anchoredPosition(new Vector2(0, -50), true).setEaseType(GoEaseType.CubicOut)));
                // Both panels move 50 units down from where they are, then snap to (0, 0) at 0.35
                // s so the next open slides them up from there. For example, (0, 661) becomes (0,
                // 611) and then (0, 0).
                m_StartMenuTweenFlow.insert(0f, new GoTween(StartMenuBackground.transform.parent as RectTransform, 0.2f, new GoTweenConfig().anchoredPosition(new Vector2(0, -50), true).setEaseType(GoEaseType.CubicOut)));
                m_StartMenuTweenFlow.insert(0.35f, new GoTween(StartMenuBackground.transform.parent as RectTransform, 0.001f, new GoTweenConfig().anchoredPosition(new Vector2(0, 0))));
                m_StartMenuTweenFlow.insert(0.35f, new GoTween(StartMenuItemCanvas.transform as RectTransform, 0.001f, new GoTweenConfig().anchoredPosition(new Vector2(0, 0))));

                // The menu contents fade out within 0.1 s, long before the slide ends.
                m_StartMenuTweenFlow.insert(0f, new GoTween(m_StartMenuCanvasGroup, 0.1f, new GoTweenConfig().floatProp("alpha", 0.0f)));
                m_StartMenuTweenFlow.insert(0f, new GoTween(StartMenuBackground, 0.1f, new GoTweenConfig().colorProp("color", m_WhiteNoAlpha)));
                m_StartMenuTweenFlow.insert(0f, new GoTween(StartMenuDropShadow, 0.1f, new GoTweenConfig().colorProp("color", m_WhiteNoAlpha)));

                m_StartMenuTweenFlow.insert(0.4f, new GoTween(DesktopFadeImage, 0.4f, new GoTweenConfig().colorProp("color", m_BlackFullAlpha).setEaseType(GoEaseType.CubicOut)));
                m_StartMenuTweenFlow.insert(0.4f, new GoTween(DesktopFadeImage.rectTransform, 0.4f, new GoTweenConfig().scale(1.01f).setEaseType(GoEaseType.CubicOut)));

                // Its empty config changes nothing; it keeps the flow running until 1.55 s, so the
                // handler fires after the black overlay has held.
                m_StartMenuTweenFlow.insert(0.8f, new GoTween(DesktopFadeImage.rectTransform, 0.75f, new GoTweenConfig()));

                // Hides the item canvas, which also blocks LaunchDDLCSideStory, and clears the
                // highlight. It then lowers the in-progress flag, which lets OnAppUpdate return
                // the chosen app.
                m_StartMenuTweenFlow.setOnCompleteHandler((c) => {
                    m_StartMenuActive = false;

                    if (!enable)
                    {
                        StartMenuItemCanvas.enabled = false;
                    }
                    ClearButtonSelection(SelectedButtonSlot.StartMenu);
                    m_StartMenuInProgress = false;
                }
                );

                m_StartMenuTweenFlow.play();
            }
        }

        // Side Stories
        public void LaunchSideStory()
        {
            if (m_StartMenuInProgress == true)
            {
                // Same pattern as LaunchMail. This one only selects the side-stories app;
                // LaunchDDLCSideStory starts a story directly.
                Debug.Log("Startmenu in progress!");
                return;
            }

            LauncherMain.PlayStartApp();

            m_NextApp = LauncherAppId.SideStories;
        }

        // Jukebox
        public void LaunchJukebox()
        {
            if (m_StartMenuInProgress == true)
            {
                return;
            }

            // Same pattern as LaunchMail, for the jukebox.
            LauncherMain.PlayStartApp();

            m_NextApp = LauncherAppId.Jukebox;
        }

        // File Browser
        public void LaunchFileBrowser()
        {
            if (m_StartMenuInProgress == true)
            {
                return;
            }

            // Same pattern as LaunchMail, for the file browser.
            LauncherMain.PlayStartApp();

            m_NextApp = LauncherAppId.FileBrowser;
        }

        // Gallery
        public void LaunchGallery()
        {
            if (m_StartMenuInProgress == true)
            {
                return;
            }

            // Same pattern as LaunchMail, for the gallery.
            LauncherMain.PlayStartApp();

            m_NextApp = LauncherAppId.Gallery;
        }

        // Settings
        public void LaunchSettings()
        {
            if (m_StartMenuInProgress == true)
            {
                return;
            }

            // Same pattern as LaunchMail, for settings.
            LauncherMain.PlayStartApp();

            m_NextApp = LauncherAppId.Settings;
        }

        void SetButtonsEnabled(bool enabled)
        {
            // GetComponentsInChildren without includeInactive skips inactive objects, so controls
            // under the inactive layout are left unchanged.
            Button[] buttons = this.gameObject.GetComponentsInChildren<Button>();
            foreach (Button b in buttons)
            {
                b.interactable = enabled;
            }
            Toggle[] toggles = this.gameObject.GetComponentsInChildren<Toggle>();
            foreach (Toggle t in toggles)
            {
                t.interactable = enabled;
            }
            // Also gates SelectButton, so enabling or disabling the controls and highlighting
            // always happen together.
            m_InForeground = enabled;
        }

        public void SwitchToApp( LauncherAppId lid, Sprite appIcon )
        {
            // No taskbar icon is displayed for these apps
            switch (lid)
            {
                case LauncherAppId.Bios:
                case LauncherAppId.Login:
                case LauncherAppId.BootUp:
                case LauncherAppId.VM:
                    return;
            }

            //for story mode, dont use the fade panel, since dismissing it goes back to the top of the menu
            if (lid == LauncherAppId.DokiDoki)
            {
                // A side story hides the fade panel and makes it transparent; the main story
                // leaves it as OnAppClose set it.
                if (LauncherParameters.IsSideStory)
                {
                    FadePanel.gameObject.SetActive(false);
                    FadePanel.color = m_FadePanelNoAlpha;
                    return;
                }
                return;
            }
            else if (lid == LauncherAppId.Desktop)
            {
                //for desktop, clear the listners, dismissing the panel isnt a workaround for going back to the start
                FadePanel.GetComponent<Button>().onClick.RemoveAllListeners();
                return;
            }

            TaskBarIcon.sprite = appIcon;

            RectTransform rect = TaskBarIcon.transform as RectTransform;
            // The icon is drawn at half its sprite size; a 128×128 sprite gives a 64×64 icon.
            rect.sizeDelta = appIcon.rect.size * 0.5f;

            // The background fades in first; from 0.1 s the icon scales to 1 and fades to full
            // alpha.
            m_TaskBarIconFlow = new GoTweenFlow();
            m_TaskBarIconFlow.insert(0f, new GoTween(TaskBarIconBackground, 0.3f, new GoTweenConfig().colorProp("color", m_WhiteFullAlpha)));
            m_TaskBarIconFlow.insert(0.1f, new GoTween(rect, 0.3f, new GoTweenConfig().scale(1.0f).setEaseType(GoEaseType.CubicOut)));
            m_TaskBarIconFlow.insert(0.1f, new GoTween(TaskBarIcon, 0.3f, new GoTweenConfig().colorProp("color", m_WhiteFullAlpha)));
            m_TaskBarIconFlow.play();
        }

        public void UpdateTime()
        {
            DateTime dateTime = System.DateTime.Now;
            int currentHour = dateTime.Hour;
            int currentMinute = dateTime.Minute;
            CultureInfo localizedCultureInfo = Renpy.GetCurrentCultureInfo();
            // Formatted with the Ren'Py culture's short time pattern, so 12- or 24-hour output
            // follows the current language.
            string showTime = dateTime.ToString(localizedCultureInfo.DateTimeFormat.ShortTimePattern, localizedCultureInfo);

            // Writes only when the hour or minute differ from the cached values. Both start at 0,
            // so a first call at 00:00 would leave the label unchanged; OnAppStart forces the
            // clock through SetupLocalization first.
            if (currentHour != m_Hour || currentMinute != m_Minute)
            {
                ClockText.text = showTime;
                m_Hour = currentHour;
                m_Minute = currentMinute;
            }
        }

        /// <summary>
        /// Writes unconditionally. A language change within the same minute would otherwise keep
        /// the old format, because UpdateTime would skip the write.
        /// </summary>
        public void ForceUpdateTime()
        {
            DateTime dateTime = System.DateTime.Now;
            int currentHour = dateTime.Hour;
            int currentMinute = dateTime.Minute;
            CultureInfo localizedCultureInfo = Renpy.GetCurrentCultureInfo();
            string showTime = dateTime.ToString(localizedCultureInfo.DateTimeFormat.ShortTimePattern, localizedCultureInfo);

            ClockText.text = showTime;
            m_Hour = currentHour;
            m_Minute = currentMinute;
        }

        public override LauncherAppId OnAppUpdate()
        {
            // The mouse blocker stays on for exactly one update after OnAppStart.
            if(m_Starting)
            {
                LauncherMain.MouseInputBlockerSetEnabled(false);
                m_Starting = false;
            }

            // If we're activating a button or a menu toggle is in progress and we return to the Desktop, return a 'None' app id.
            if (m_StartMenuInProgress)
            {
                return LauncherAppId.None;
            }

            // After LaunchDDLC, this returns None for the 1.55 s close animation, then None until
            // LauncherMain.ddlcSceneLoaded is true, then DokiDoki.
            if (m_NextApp == LauncherAppId.DokiDoki)
            {
                if (LauncherMain.ddlcSceneLoaded)
                {
                    // Returning an app disables every control and highlight until the next
                    // OnAppStart.
                    SetButtonsEnabled(false);
                    return m_NextApp;
                }
            }
            else if (m_NextApp != LauncherAppId.None)
            {
                SetButtonsEnabled(false);
                return m_NextApp;
            }

            // Runs on every idle update; each call starts a new end-of-frame coroutine.
            HandleSelection();

            return LauncherAppId.None;
        }

        public override void OnAppClose()
        {
            if(m_StartMenuTweenFlow != null)
            {
                // Stops a menu animation that is still running, so its completion handler does not
                // run after the desktop closes.
                m_StartMenuTweenFlow.destroy();
            }

            FadePanel.gameObject.SetActive(true);
            m_FadePanelFlow = new GoTweenFlow();
            
            // The panel first snaps to transparent over 0.001 s, then fades to 0.44 alpha over
            // 0.15 s.
            m_FadePanelFlow.insert(0f, new GoTween(FadePanel, 0.001f, new GoTweenConfig().colorProp("color", m_FadePanelNoAlpha)));
            m_FadePanelFlow.insert(0.001f, new GoTween(FadePanel, 0.15f, new GoTweenConfig().colorProp("color", m_FadePanelAlpha)));
            m_FadePanelFlow.setOnCompleteHandler((_) => {
                // The click handler is attached only after the fade, so the panel cannot return to
                // the desktop mid-fade. SwitchToApp removes it when the desktop comes back.
                FadePanel.GetComponent<Button>().onClick.AddListener(LauncherMain.ReturnToDesktop);
            });
            m_FadePanelFlow.play();
        }

        // Doki-specific UI function
        public void ShowDefaultWallpaper()
        {
            CustomWallpaper.enabled = false;

            if(CustomWallpaper.sprite != null)
            {
                // The sprite is unloaded before the reference is dropped; the image is already
                // disabled.
                Resources.UnloadAsset(CustomWallpaper.sprite);
            }

            CustomWallpaper.sprite = null;
        }

        // Doki-specific UI function
        public void SetCustomWallpaper(AssetBundle assetBundle, string wallpaperAssetName, string wallpaperLocalization)
        {
            CustomWallpaper.enabled = true;

            string localizedWallpaperAssetName = wallpaperAssetName;

            if (!string.IsNullOrEmpty(wallpaperLocalization))
            {
                // With a localisation key, GalleryLocalisedSpriteProvider chooses the sprite;
                // without one, the asset is loaded from the bundle by its plain name.
                CustomWallpaper.sprite = GalleryLocalisedSpriteProvider.GetLocalisedSprite(assetBundle, wallpaperAssetName, wallpaperLocalization);
            }
            else
            {
                CustomWallpaper.sprite = assetBundle.LoadAsset<Sprite>(localizedWallpaperAssetName);
            }
        }

        public void HandleSelection()
        {
            StartCoroutine(HandeSelectionRoutine());
        }

        private IEnumerator HandeSelectionRoutine()
        {
            // wait for end of frame so other elements have cleared
            yield return new WaitForEndOfFrame();

            // Non-pointer input gives focus to the first menu button when the EventSystem has
            // nothing selected and no animation runs. Mouse and touch input make the highlight
            // follow the hovered button, or clear it when nothing is hovered.
            RenpyInputModality currentInputModality = Renpy.Input.CurrentInputModality;
            if (currentInputModality != RenpyInputModality.Mouse && currentInputModality != RenpyInputModality.Touch)
            {
                if (EventSystem.current.currentSelectedGameObject == null && !m_StartMenuInProgress)
                {
                    StartMenuButton gameButton = ButtonTexts[0].gameObject.GetComponentInParent<StartMenuButton>();
                    SelectButton(gameButton);
                }
            }
            else if (currentInputModality == RenpyInputModality.Mouse || currentInputModality == RenpyInputModality.Touch)
            {
                if (!m_StartMenuInProgress)
                {
                    if (currentMousedOverButton == null)
                    {
                        ClearButtonSelection(SelectedButtonSlot.StartMenu);
                    }
                    else if (m_SelectedButton[0] != currentMousedOverButton)
                    {
                        ClearButtonSelection(SelectedButtonSlot.StartMenu);
                        SelectButton(currentMousedOverButton);
                    }
                }
            }
        }

        public void QuitLauncher()
        {
            // Application.Quit is ignored in the Unity editor, so this only exits built players.
            Renpy.LauncherMain.PermitQuit();
            Application.Quit();
        }
    }
}
