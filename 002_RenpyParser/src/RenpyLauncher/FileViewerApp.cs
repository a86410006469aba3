/*
 * Displays the file that FileBrowserApp last recorded in ViewedPath and ViewedAsset, as scrollable
 * text, an image or a playable sound, in a window whose layout differs on mobile. OnAppStart
 * builds a localized title from the path, picks the layout, and switches on the asset's type to
 * activate exactly one of the three panels. The close button or a cancel input sets m_Close, and
 * OnAppUpdate turns that flag into a return to the file browser. Meanwhile Update keeps the audio
 * progress slider and time label in step whenever the sound player is active.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using UnityPS;

namespace RenpyLauncher
{
    public class FileViewerApp : LauncherApp
    {
        public GameObject Window;
        public Image ImagePanel;
        public GameObject TitleBar;
        public GameObject MobileTitleBar;
        public RectTransform MainPanelRectTransform;
        public TextMeshProUGUI TextPanel;
        public ScrollRect TextScrollView;
        public AudioSource SoundFilePlayer;
        public Slider SoundFileProgressSlider;
        public TextMeshProUGUI SoundFileProgressText;
        public TextMeshProUGUI SoundFileLengthText;
        public Image PlayButtonSpriteNormal;
        public Image PlayButtonSpriteHighlighted;
        public Button PlayButton;
        public LauncherButtonExtensionColour CloseButton;
        public Sprite PlaySprite;
        public Sprite PauseSprite;
        public Sprite PlayHighlightedSprite;
        public Sprite PauseHighlightedSprite;
        /// <summary>
        /// Points at either MobileFileNameText or FileNameText once OnAppStart has run, so the
        /// title is written through one reference.
        /// </summary>
        private TextMeshProUGUI m_FileNameText;
        public TextMeshProUGUI FileNameText;
        public TextMeshProUGUI MobileFileNameText;
        /// <summary>
        /// Set by the close button or a cancel input and read by OnAppUpdate; OnAppStart clears it
        /// so a viewer reopened after closing does not close again at once.
        /// </summary>
        private bool m_Close;

        [Header("Localization")]
        public TextMeshProUGUI mobileCloseText;
        public TextMeshProUGUI closeText;

        private void Start()
        {
            // The handler ignores the modality it receives and only re-reads the localized "Close"
            // label.
            RenpyInputManager.Instance.ModalityChangedEvent += RefreshCloseButtonText;
        }

        public void SetupLocalization()
        {
            RefreshCloseButtonText(Renpy.Input.CurrentInputModality);
        }

        /// <summary>
        /// Both labels use the same "Close" key: the mobile text is set directly and the desktop
        /// button refreshes through its AppActionButtonExtension.
        /// </summary>
        private void RefreshCloseButtonText(RenpyInputModality newModality)
        {
            string text = Renpy.Text.GetLocalisedString("Close");
            mobileCloseText.text = text;
            CloseButton.GetComponent<AppActionButtonExtension>().RefreshLocalization("Close");
        }

        /// <summary>
        /// Truncates rather than rounds: 125.7 s gives mins = 2 and secs = 125 % 60 = 5, so
        /// "02:05"; past 99 minutes the minutes field simply grows.
        /// </summary>
        private static string GetTimeInMinutesSeconds(float time)
        {
            int mins = (int)(time / 60.0f);
            int secs = (int)time % 60;

            return string.Format("{0:D2}:{1:D2}", mins, secs);
        }

        public void OnFileViewerCloseClicked(Button b)
        {
            m_Close = true;
        }

        public override void OnAppStart()
        {
            base.OnAppStart();

            m_Close = false;

            if (LauncherMain.IsMobileVersion())
            {
                m_FileNameText = MobileFileNameText;
            }
            else
            {
                m_FileNameText = FileNameText;
            }

            // Each path segment is used as a localisation key, except "attributions.txt", which is
            // kept as is; the segments are then joined back with '/'.
            string[] paths = FileBrowserApp.ViewedPath.Split('/');

            for (int i = 0; i < paths.Length; i++)
            {
                var fileOrigName = paths[i];
                if (fileOrigName != "attributions.txt")
                {                
                    paths[i] = Renpy.Text.GetLocalisedString(paths[i]);
                }
            }

            m_FileNameText.text = String.Join("/", paths);

            // The cast yields null if Window has no RectTransform; the null-forgiving operator
            // only silences the warning.
            var wt = Window.transform as RectTransform;

            if (LauncherMain.IsMobileVersion())
            {
                wt!.offsetMin = new Vector2(20, 20);
                wt.offsetMax = new Vector2(-20, -20);

                MobileTitleBar.SetActive(true);
                TitleBar.SetActive(false);

                MainPanelRectTransform.offsetMin = new Vector2(40, 66);
                MainPanelRectTransform.offsetMax = new Vector2(-40, -160);

                TextPanel.fontSize = 36;
            }
            else
            {
                MobileTitleBar.SetActive(false);
                TitleBar.SetActive(true);
            }

            // The three type tests are exclusive, so exactly one panel ends up active; any other
            // type, including a null ViewedAsset, reaches the throw.
            if (FileBrowserApp.ViewedAsset is TextAsset textAsset)
            {
                ImagePanel.gameObject.SetActive(false);
                TextScrollView.gameObject.SetActive(true);
                SoundFilePlayer.gameObject.SetActive(false);

                // The pattern already rejects a null reference; Unity's overloaded != also treats
                // a destroyed asset as null.
                if (textAsset != null)
                {
                    // Non-attribution text is looked up as a localisation key by its whole
                    // content; in both cases literal backslash-n pairs become real line breaks.
                    if (textAsset.name != "attributions")
                    {
                        TextPanel.SetText(Renpy.Text.GetLocalisedString(textAsset.text).Replace("\\n", "\n"));
                    }
                    else
                    {
                        TextPanel.SetText(textAsset.text.Replace("\\n", "\n"));
                    }
                        
                    // Resets the scroll position so each newly opened text starts at the same end
                    // instead of wherever the previous file was left.
                    TextScrollView.verticalScrollbar.value = 1.0f;
                }
            }
            else if (FileBrowserApp.ViewedAsset is Sprite sprite)
            {
                ImagePanel.gameObject.SetActive(true);
                TextScrollView.gameObject.SetActive(false);
                SoundFilePlayer.gameObject.SetActive(false);

                ImagePanel.sprite = sprite;
                ImagePanel.preserveAspect = true;
            }
            else if (FileBrowserApp.ViewedAsset is AudioClip audioClip)
            {
                ImagePanel.gameObject.SetActive(false);
                TextScrollView.gameObject.SetActive(false);
                SoundFilePlayer.gameObject.SetActive(true);

                SoundFilePlayer.clip = audioClip;
                // Plays from the start at once, so the button shows the pause sprites and gets
                // focus for controller input.
                SoundFilePlayer.time = 0;
                SoundFilePlayer.Play();
                
                UpdatePlayButton(true);
                PlayButton.Select();

                SoundFileLengthText.SetText(GetTimeInMinutesSeconds(audioClip.length));
            }
            else
            {
                throw new Exception("FileViewerApp: Trying to view an Asset of unhandled type.");
            }

            SetupLocalization();
        }

        /// <summary>
        /// Once a close is requested the viewer hands over to the file browser; otherwise the base
        /// result is returned, which LauncherApp leaves as None.
        /// </summary>
        public override LauncherAppId OnAppUpdate()
        {
            if (m_Close)
            {
                return LauncherAppId.FileBrowser;
            }

            return base.OnAppUpdate();
        }

        public override void OnAppClose()
        {
            // Only the text panel is cleared on close; the sprite and audio clip stay assigned
            // until the next OnAppStart replaces them.
            TextPanel.SetText("");

            base.OnAppClose();
        }

        /// <summary>
        /// The sprites show what a press will do next: while playing the pause pair, otherwise the
        /// play pair.
        /// </summary>
        private void UpdatePlayButton(bool playing)
        {
            var normalSprite = playing ? PauseSprite : PlaySprite;
            var hightlightSprite = playing ? PauseHighlightedSprite : PlayHighlightedSprite;

            PlayButtonSpriteNormal.sprite = normalSprite;
            PlayButtonSpriteHighlighted.sprite = hightlightSprite;
        }

        /// <summary>
        /// UnPause resumes a paused clip; if the source still is not playing afterwards, Play
        /// starts it again. The icon then follows the real playing state, not the branch taken.
        /// </summary>
        public void SoundFilePlayPausePressed(Button button)
        {
            if (SoundFilePlayer.isPlaying)
            {
                SoundFilePlayer.Pause();
            }
            else
            {
                SoundFilePlayer.UnPause();
                if (!SoundFilePlayer.isPlaying)
                {
                    SoundFilePlayer.Play();
                }
            }
            
            UpdatePlayButton(SoundFilePlayer.isPlaying);
        }

        public void Update()
        {
            // The slider receives a 0–1 fraction, so 30 s into a 120 s clip gives 0.25; this needs
            // the slider's range to be 0 to 1.
            if (SoundFilePlayer.gameObject.activeInHierarchy && SoundFilePlayer.clip != null)
            {
                var percent = SoundFilePlayer.time / SoundFilePlayer.clip.length;
                SoundFileProgressSlider.value = percent;
                SoundFileProgressText.SetText(GetTimeInMinutesSeconds(SoundFilePlayer.time));
            }

            // Allow backing out of the viewer.
            if (Renpy.Input.CancelInputDetected)
            {
                m_Close = true;
            }
        }

        public override GameObject DefaultSelectedObject()
        {
            // The scroll view is the default selection for every asset type; the audio branch
            // moves focus to PlayButton afterwards.
            return TextScrollView.gameObject;
        }
    }
}
