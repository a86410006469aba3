/*
 * Runs the launcher's side-stories window. Start builds the title and bottom bars, picking mobile
 * or desktop prefabs and sizing the layout. Each time the app opens, PerformAppStart shows or
 * hides each story row's buttons from UnlockSystem state and wires explicit keyboard and
 * controller navigation between them. Clicking an unlocked story asks for confirmation and then
 * launches its Ren'Py label. The m_inputEnabled and m_enablingInput pair gates clicks and cancel
 * input around that dialog. m_LastTimeViewed is stamped on close and persisted, so that on load a
 * story unlocked after that time lights the notification icon.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using RenpyParser;
using UnityPS;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using System.Runtime.Serialization;
using System.Collections.Generic;
using UnityEngine.Events;
using Random = UnityEngine.Random;
using TMPro;

namespace RenpyLauncher
{
    public class SideStoriesApp : WindowedLauncherApp
    {
        public GameObject BlankPrefab;
        public GameObject MobileBlankPrefab;
        private GameObject m_BlankPrefab;
        public GameObject TitlebarPrefab;
        public GameObject MobileTitlebarPrefab;
		private MailTitlebarComponent m_TitlebarComponent;
		public GameObject BottomBarPrefab;
        public GameObject MobileBottomBarPrefab;
        public GameObject BackButtonSeparator;
        public GameObject ContentPanel;
        public GameObject ListPanel;
        public GameObject ReadingPanel;
        public GameObject BottomBar;
        public bool SkipUnlockChecks;

        MailEntries m_Entries;
        public ScrollRect ListScrollRect;
        public RectTransform ListContentPanel;
        public TextMeshProUGUI NoContentMessageText;

        private RectTransform m_ReadingPanelRectTransform;

		private GoTweenFlow m_SideStoriesAppStartFlow;
        private GoTweenFlow m_SideStoriesAppCloseFlow;

		private float m_WindowWidth;

		private bool m_Initialising = false;
        private bool m_OpeningMail = false;

		Color m_WhiteNoAlpha = new Color(1f, 1f, 1f, 0f);
		Color m_WhitePartAlpha = new Color(1f, 1f, 1f, 0.4f);
		Color m_WhiteFullAlpha = new Color(1f, 1f, 1f, 1f);

		/// <summary>
		/// File time in UTC from DateTime.ToFileTimeUtc, set in OnAppClose and written and read by
		/// SaveLauncher and LoadLauncher; RefreshNotificationIcon compares unlock completion times
		/// against it.
		/// </summary>
		long m_LastTimeViewed;
		/// <summary>
		/// Label held between OnSideStoryStartClicked and ConfirmSideStory while the confirmation
		/// dialog is open.
		/// </summary>
		string m_RenpyLabel;

		/// <summary>
		/// Scroll position captured at selection time, used as the start point of the scroll lerp
		/// in OnAppUpdate.
		/// </summary>
		Vector2 m_LastScrollPosition = Vector2.zero;

        public void SetEntries(MailEntries me)
        {
			m_Entries = me;
		}

		/// <summary>
		/// m_inputEnabled is false until OnAppStart and while the confirmation dialog is shown;
		/// m_enablingInput asks OnAppUpdate to turn it back on during its next pass.
		/// </summary>
		bool m_inputEnabled = false;
        bool m_enablingInput = false;

		public SideStoryInfoComponent[] SideStoryInfoComponents;

        public override void SaveLauncher(Stream stream, IFormatter formatter)
        {
            // Only this one long is written, so LoadLauncher must read exactly one long in the
            // same order; any added field must be added to both methods together.
            formatter.Serialize(stream, m_LastTimeViewed);
        }

        public override void LoadLauncher(Stream stream, IFormatter formatter)
        {
			m_LastTimeViewed = (long)formatter.Deserialize(stream);
        }

        public override void OnLauncherLoaded()
        {
			// Unlocks are synced first so that any "sidestoryN" triggers are in place before the
			// icon check reads unlock state.
			SyncUnlocks();
			RefreshNotificationIcon();
        }

        /// <summary>
        /// Only ever turns the icon on; OnAppClose is what turns it off.
        /// </summary>
        void RefreshNotificationIcon()
        {
			// Returns at the first unlocked story whose completion time is at or after the last
			// view. The second unlock of a row is checked only when the first one is unlocked.
			foreach (var ssic in SideStoryInfoComponents)
			{
				if (UnlockSystem.Instance.HasUnlocked(ssic.UnlockName1))
				{
					UnlockInfo unlockInfo = UnlockSystem.Instance.GetUnlockInfo(ssic.UnlockName1);
					var up = unlockInfo != null ? UnlockSystem.Instance.GetUnlockProgress(unlockInfo.ID) : null;
					if (up != null && m_LastTimeViewed <= up.CompletionTime)
                    {
                        notificationIcon.SetActive(true);
						return;
					}

					if (UnlockSystem.Instance.HasUnlocked(ssic.UnlockName2))
					{
						UnlockInfo unlockInfo2 = UnlockSystem.Instance.GetUnlockInfo(ssic.UnlockName2);
						var up2 = unlockInfo2 != null ? UnlockSystem.Instance.GetUnlockProgress(unlockInfo2.ID) : null;

						if (up2 != null && m_LastTimeViewed <= up2.CompletionTime)
						{
							notificationIcon.SetActive(true);
							return;
						}
					}
				}
			}
        }

        private void Start()
        {
            // Rebinds the bar texts whenever the input modality changes, for example to show
            // different button prompts.
            RenpyInputManager.Instance.ModalityChangedEvent += RefreshButtonText;

            bool mobile = false;
            GameObject titlebarPrefab = TitlebarPrefab;
            GameObject bottombarPrefab = BottomBarPrefab;
            m_BlankPrefab = BlankPrefab;
            if (LauncherMain.IsMobileVersion())
            {
                mobile = true;
                titlebarPrefab = MobileTitlebarPrefab;
                bottombarPrefab = MobileBottomBarPrefab;
                m_BlankPrefab = MobileBlankPrefab;
            }

            m_ReadingPanelRectTransform = ReadingPanel.transform as RectTransform;

            var parent = ListPanel.transform.parent;
            // Both bars are created as siblings of the list panel, under the same parent.
            var newComponentObject = Instantiate(titlebarPrefab, parent);
            m_titleBarTextRefresher = newComponentObject.GetComponent<WindowBarTextRefresher>();
            var baseBarRectTransform = newComponentObject.GetComponent<RectTransform>();

            m_TitlebarComponent = newComponentObject.GetComponent<MailTitlebarComponent>();
            // The close button's callback only sets the close flag through
            // OnSideStoryCloseClicked.
            m_TitlebarComponent.Setup(null, () => OnSideStoryCloseClicked());
            BackButtonSeparator = m_TitlebarComponent.BackButtonSeparator;

            m_bottomBarTextRefresher = Instantiate(bottombarPrefab, parent).GetComponent<WindowBarTextRefresher>();

            var windowRectTransform = Window.transform as RectTransform;

            if (mobile)
            {
				// On mobile the window is inset by 80 units left and right and 20 units top and
				// bottom. The same offsets are copied to the base WindowRectTransform so both
				// agree.
				windowRectTransform.offsetMin = new Vector2(80.0f, 20.0f);
				windowRectTransform.offsetMax = new Vector2(-80.0f, -20.0f);

                WindowRectTransform.offsetMin = windowRectTransform.offsetMin;
                WindowRectTransform.offsetMax = windowRectTransform.offsetMax;
            }

            // Read after the mobile inset so that the reading panel matches the final window
            // width.
            m_WindowWidth = windowRectTransform.rect.width;

            var readingPanelRectTransform = ReadingPanel.transform as RectTransform;
            readingPanelRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_WindowWidth);

            if (mobile == true)
            {
                var root = Window.transform.parent.gameObject.GetComponent<Canvas>().rootCanvas.GetComponent<RectTransform>();
				// Root canvas height minus 40 (the two 20-unit insets) minus the title bar height.
				// For example, 1080 - 40 - 100 gives 940.
				readingPanelRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, root.rect.height - 40 - baseBarRectTransform.rect.height);
            }
            else
            { 
                readingPanelRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, windowRectTransform.rect.height - baseBarRectTransform.rect.height);
            }

            // Shifts the reading panel one window width to the right, placing it just beyond the
            // list.
            readingPanelRectTransform.anchoredPosition = new Vector2(windowRectTransform.rect.width, 0.0f);
            if (mobile == true)
            {
                foreach (var info in SideStoryInfoComponents)
                {
                    //1.0.1 Scale big-button side stories properly for mobile
                    var button1Transform = info.Button1.transform as RectTransform;
                    // Doubles the size of each button and of its first child, so 200x100 becomes
                    // 400x200. Height is read again after the width change, but the width change
                    // does not affect it.
                    button1Transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, button1Transform.rect.width * 2.0f);
                    button1Transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, button1Transform.rect.height * 2.0f);
                    button1Transform = info.Button1.transform.GetChild(0).transform as RectTransform;
                    button1Transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, button1Transform.rect.width * 2.0f);
                    button1Transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, button1Transform.rect.height * 2.0f);
                    if (info.Button2 != null)
                    {
                        var button2Transform = info.Button2.transform as RectTransform;
                        button2Transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, button2Transform.rect.width * 2.0f);
                        button2Transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, button2Transform.rect.height * 2.0f);
                        button2Transform = info.Button2.transform.GetChild(0).transform as RectTransform;
                        button2Transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, button2Transform.rect.width * 2.0f);
                        button2Transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, button2Transform.rect.height * 2.0f);
                    }
                    else
                    {
                        // Rows with only one button also get a pixelsPerUnitMultiplier of 10 on
                        // the child image.
                        info.Button1.transform.GetChild(0).GetComponent<Image>().pixelsPerUnitMultiplier = 10f;
                    }
                }
            }

            SetupLocalization();
        }

        [Header("Localization")]
        public TextMeshProUGUI sideStoreText;
        WindowBarTextRefresher m_bottomBarTextRefresher;
        WindowBarTextRefresher m_titleBarTextRefresher;

        /// <summary>
        /// The modality argument is ignored; each refresher re-reads its own state. The null checks
        /// cover bars that are missing or destroyed.
        /// </summary>
        private void RefreshButtonText(RenpyInputModality newModality)
		{
            if (m_titleBarTextRefresher)
            {
                m_titleBarTextRefresher.RefreshText();
            }

            if (m_bottomBarTextRefresher)
            {
                m_bottomBarTextRefresher.RefreshText();
            }
		}

		public void SetupLocalization()
        {
            RefreshButtonText(Renpy.Input.CurrentInputModality);

			// The same localized text fills both the intro label and the empty-list message, and
			// PerformAppStart decides which one is visible.
			sideStoreText.text = Renpy.Text.GetLocalisedString("The Side Stories are stories of friendship that are unrelated to the events of the main game. To get all six Side Stories, try writing poems for different characters and viewing their special scenes in DDLC.");

            NoContentMessageText.text = sideStoreText.text;
        }

        public void OnSideStoryStartClicked(string renpyLabel)
        {
            // Drops clicks that arrive before OnAppStart, or while a confirmation dialog is
            // already pending, so a second open request does nothing.
            if (!m_inputEnabled)
            {
                //1.0.1 Updated open button low framerate but opens side story when already open on mobile not working appropriately
                return;
            }

            // This label opens the VM app instead of a story, after stopping any jukebox playback.
            if (renpyLabel == "testvm")
            {
                var ja = Renpy.LauncherMain.GetApp<JukeboxApp>(LauncherAppId.Jukebox);
                if (ja != null)
                {
                    ja.JukeboxPlayer.Stop(); // ja.Stop() also refreshes the jukebox window, built only once it has been opened
                }

                OnVMClicked();

                return;
            }

            // Input stays off until the dialog resolves. Confirm leaves it off because the window
            // is closing; cancel re-enables it through m_enablingInput.
            m_inputEnabled = false;
            m_RenpyLabel = renpyLabel;
            Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Begin this Side Story?"), Renpy.Text.GetLocalisedString("Open Side Story"), ConfirmSideStory, CancelSideStory, DesktopConfirmationType.Confirm);
        }

        private void ConfirmSideStory()
        {
            m_Close = true;

            // Launches using the label saved when the dialog was opened.
            desktopApp.LaunchDDLCSideStory(m_RenpyLabel);
        }

        private void CancelSideStory()
        {
            // Re-enabling is deferred to OnAppUpdate. In that pass the cancel check runs before
            // m_inputEnabled is restored, so cancel input from the same frame does not close the
            // window.
            m_enablingInput = true;
        }

        public void OnVMClicked()
        {
            m_NextApp = LauncherAppId.VM;
            m_Closed = true;
        }

        public void OnSideStoryCloseClicked()
        {
            m_Close = true;
        }

        /// <summary>
        /// Euclidean modulo, because the C# % operator keeps the sign of k. Wrap(-1, 6) gives -1 %
        /// 6 = -1 and returns 5; Wrap(7, 6) returns 1. Callers only use it with n equal to the
        /// component count, inside loops where that count is at least 1.
        /// </summary>
        int Wrap(int k, int n)
        {
            // wrap to [0,n-1]
            if ((k = k % n) >= 0)
            {
                return k;
            }
            else
            {
                return k + n;
            }
        }

        /// <summary>
        /// Counts unlocked exclusives in this fixed order and triggers "sidestory1" up to
        /// "sidestoryN" for that count, regardless of which ones are unlocked. For example, if only
        /// sayori_exclusive1 and yuri_exclusive2 are unlocked, "sidestory1" and "sidestory2" are
        /// triggered.
        /// </summary>
        void SyncUnlocks()
        {
            string[] cgUnlocks = { "sayori_exclusive1", "sayori_exclusive2", "natsuki_exclusive1", "natsuki_exclusive2", "yuri_exclusive1", "yuri_exclusive2" };
            int unlockCount = 0;
            for (int i = 0; i < cgUnlocks.Length; i++)
            {
                if (UnlockSystem.Instance.HasUnlocked(cgUnlocks[i]))
                {
                    ++unlockCount;
                    Debug.Log("Unlocked Side Story: " + unlockCount);
                    UnlockSystem.Instance.Trigger("sidestory" + unlockCount, null);
                }
            }
        }

		public override System.Collections.IEnumerator PerformAppStart(CoroutineID id)
		{
            m_Initialising = true;
            int itemCount = 0;

            // Triggers the epilogue unlock only when all six pair exclusives are unlocked and it
            // is not already unlocked.
            if (!UnlockSystem.Instance.HasUnlocked("epilogue"))
            {
                if (UnlockSystem.Instance.HasUnlocked("sm_exclusive") &&
                    UnlockSystem.Instance.HasUnlocked("sy_exclusive") &&
                    UnlockSystem.Instance.HasUnlocked("nm_exclusive") &&
                    UnlockSystem.Instance.HasUnlocked("sn_exclusive") &&
                    UnlockSystem.Instance.HasUnlocked("ym_exclusive") &&
                    UnlockSystem.Instance.HasUnlocked("ny_exclusive"))
                {
                    UnlockSystem.Instance.Trigger("epilogue", null);
                }
            }

			foreach (var ssic in SideStoryInfoComponents)
            {
                // itemCount counts shown buttons, locked ones included. Comparing it with its
                // value before the row tells whether the row shows anything.
                var previousItemCount = itemCount;
                // An empty unlock name means the story is always available.
                if (string.IsNullOrEmpty(ssic.UnlockName1) ||
                    UnlockSystem.Instance.HasUnlocked(ssic.UnlockName1))
                {
                    itemCount += 1;

					ssic.Button1.gameObject.SetActive(true);
                    ssic.Button1.interactable = true;
                    ssic.Button1.name = ssic.RenpyLabel1;
					// Listeners are cleared first because this runs on every app start, so a
					// button never collects duplicate handlers. The lambda captures the
					// per-iteration foreach variable, so each button keeps its own label.
					ssic.Button1.onClick.RemoveAllListeners();
					ssic.Button1.onClick.AddListener(() => OnSideStoryStartClicked(ssic.RenpyLabel1));
					ssic.ButtonImage1.sprite = ssic.UnlockedImage1;

					if (ssic.Button2 != null)
					{
						if (string.IsNullOrEmpty(ssic.UnlockName2) || UnlockSystem.Instance.HasUnlocked(ssic.UnlockName2))
						{
                            itemCount += 1;
                            ssic.Button2.gameObject.SetActive(true);
                            ssic.Button2.interactable = true;
                            ssic.Button2.name = ssic.RenpyLabel2;
							ssic.Button2.onClick.RemoveAllListeners();
							ssic.Button2.onClick.AddListener(() => OnSideStoryStartClicked(ssic.RenpyLabel2));
							ssic.ButtonImage2.sprite = ssic.UnlockedImage2;
						}
						else
						{
                            // A locked second button still shows and counts as an item, but with
                            // the locked sprite, no interaction, and its old listener left in
                            // place.
                            itemCount += 1;
                            ssic.Button2.gameObject.SetActive(true);
							ssic.Button2.interactable = false;
							ssic.ButtonImage2.sprite = ssic.LockedImage2;
						}
					}
					
				}
				else
				{
					// If the first story is locked, the whole row is hidden, including a second
					// button that might be unlocked.
					ssic.Button1.gameObject.SetActive(false);
					if (ssic.Button2 != null)
                    {
						ssic.Button2.gameObject.SetActive(false);
                    }
                }
                // A row is active exactly when at least one of its buttons was shown.
                ssic.gameObject.SetActive(!(itemCount == previousItemCount));
            }

            //Navigation
            m_ScratchNavigation.mode = Navigation.Mode.Explicit;
            // Navigation is built explicitly. Navigation is a struct, so assigning
            // m_ScratchNavigation to a button copies it, and the scratch value can be reset and
            // reused for each button.
            var count = SideStoryInfoComponents.Length;
            for (int i = 0; i < count; ++i)
            {
                if (SideStoryInfoComponents[i].Button1.gameObject.activeSelf)
                {
                    var found = false;
                    var k = 1;

                    m_ScratchNavigation.selectOnUp = null;
                    m_ScratchNavigation.selectOnDown = null;
                    m_ScratchNavigation.selectOnLeft = null;
                    m_ScratchNavigation.selectOnRight = null;

                    // Walks backwards from row i with wrap-around until it finds an active first
                    // button. k stays below count, so the search never lands on row i itself; with
                    // no other active row, up stays null. For example, with 6 rows, i = 0 and only
                    // row 3 active, up goes to row 3.
                    while (!found && k < count)
                    {
                        var first = SideStoryInfoComponents[Wrap(i - k, count)].Button1;
                        if (first.gameObject.activeSelf)
                        {
                            found = true;
                            m_ScratchNavigation.selectOnUp = first;
                        }
                        else
                        {
                            ++k;
                        }
                    }

                    found = false;
                    k = 1;
                    m_ScratchNavigation.selectOnDown = null;

                    // The same search forwards, for down. For example, i = 4 with row 1 the next
                    // active row wraps through 5 and 0 before reaching 1.
                    while (!found && k < count)
                    {
                        var first = SideStoryInfoComponents[Wrap(i + k, count)].Button1;
                        if (first.gameObject.activeSelf)
                        {
                            found = true;
                            m_ScratchNavigation.selectOnDown = first;
                        }
                        else
                        {
                            ++k;
                        }
                    }

                    if (SideStoryInfoComponents[i].Button2 != null)
                    {
                        // Right goes to the row's second button whenever one exists, without
                        // checking whether it is active.
                        m_ScratchNavigation.selectOnRight = SideStoryInfoComponents[i].Button2;
                    }

                    SideStoryInfoComponents[i].Button1.navigation = m_ScratchNavigation;

                    if (SideStoryInfoComponents[i].Button2 != null)
                    {
                        found = false;
                        k = 1;

                        m_ScratchNavigation.selectOnUp = null;
                        m_ScratchNavigation.selectOnDown = null;
                        m_ScratchNavigation.selectOnLeft = null;
                        m_ScratchNavigation.selectOnRight = null;
                        // For a second button, up prefers the nearest earlier row's second button.
                        // A row with no second button offers its first button instead, and a row
                        // whose second button is inactive is skipped.
                        while (!found && k < count)
                        {
                            var second = SideStoryInfoComponents[Wrap(i - k, count)].Button2;
                            if (second != null && second.gameObject.activeSelf)
                            {
                                found = true;
                                m_ScratchNavigation.selectOnUp = second;
                            }
                            else if (second == null)
                            {
                                second = SideStoryInfoComponents[Wrap(i - k, count)].Button1;
                                if (second.gameObject.activeSelf)
                                {
                                    found = true;
                                    m_ScratchNavigation.selectOnUp = second;
                                }
                                else
                                {
                                    ++k;
                                }
                            }
                            else
                            {
                                ++k;
                            }
                        }

                        found = false;
                        k = 1;
                        m_ScratchNavigation.selectOnDown = null;

                        // Same rule as the upward search, searching forwards for down.
                        while (!found && k < count)
                        {
                            var second = SideStoryInfoComponents[Wrap(i + k ,count)].Button2;
                            if (second != null && second.gameObject.activeSelf)
                            {
                                found = true;
                                m_ScratchNavigation.selectOnDown = second;
                            }
                            else if (second == null)
                            {
                                second = SideStoryInfoComponents[Wrap(i + k, count)].Button1;
                                if (second.gameObject.activeSelf)
                                {
                                    found = true;
                                    m_ScratchNavigation.selectOnDown = second;
                                }
                                else
                                {
                                    ++k;
                                }
                            }
                            else
                            {
                                ++k;
                            }
                        }

                        // Left always returns to the same row's first button.
                        m_ScratchNavigation.selectOnLeft = SideStoryInfoComponents[i].Button1;

                        SideStoryInfoComponents[i].Button2.navigation = m_ScratchNavigation;
                    }
                }
            }
            //End navigation

			var noMail = itemCount == 0;
			// With no visible items, only the no-content message shows and no selection is made.
			sideStoreText.gameObject.SetActive(!noMail);
			NoContentMessageText.gameObject.SetActive(noMail);

			if (!noMail)
			{
				// Pointer modalities start with nothing highlighted. Other modalities select the
				// default object, which is never null here because itemCount > 0 means some row is
				// active.
				if (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse || Renpy.Input.CurrentInputModality == RenpyInputModality.Touch)
				{
					ClearItemSelection(m_LastSelected);
				}
				else
				{
					OnItemSelected(DefaultSelectedObject().GetComponent<Button>());
				}
			}

			SetupLocalization();

			// The base start sequence runs as a separate coroutine under the same id, and this one
			// yields once.
			CoroutineManager.StartCoroutine(id, base.PerformAppStart(id));
			yield return null;

		}

		public override void OnAppStart()
        {
            base.OnAppStart();

            // Clicks and cancel input are accepted only from this point onward.
            m_inputEnabled = true;
            m_enablingInput = false;
        }

        //MOUSE MODALITY
        public void OnItemPointerEnter(Button selected)
        {
			// Hover highlighting applies only to mouse and touch; keyboard and controller
			// selection goes through OnItemSelected directly.
			if (Renpy.Input.CurrentInputModality != RenpyInputModality.Mouse && Renpy.Input.CurrentInputModality != RenpyInputModality.Touch)
			{
				return;
            }

			OnItemSelected(selected);

        }

        public void OnItemPointerExit(Button selected)
        {
			if (Renpy.Input.CurrentInputModality != RenpyInputModality.Mouse && Renpy.Input.CurrentInputModality != RenpyInputModality.Touch)
			{
				return;
			}

			ClearItemSelection(selected);
        }
        //END MOUSE MODALITY


        Button m_LastSelected;
        float m_LastSelectedTime;

        /// <summary>
        /// The highlight is the first Image under the button's first child. It is hidden on the
        /// previous selection and shown on the new one. selected must not be null. The time and
        /// scroll position recorded here start the scroll lerp in OnAppUpdate.
        /// </summary>
        public void OnItemSelected(Button selected)
        {
            Image img = null;
            if (m_LastSelected)
            {
                img = m_LastSelected.transform.GetChild(0).gameObject.GetComponentInChildren<Image>();
            }
            if (img != null)
            {
                img.enabled = false;
            }

            m_LastSelected = selected;

            img = m_LastSelected.transform.GetChild(0).gameObject.GetComponentInChildren<Image>();
            img.enabled = true;

            m_LastSelectedTime = Time.time;
			m_LastScrollPosition = ListScrollRect.normalizedPosition;


		}

		/// <summary>
		/// Hides the given button's highlight and always clears m_LastSelected, even when a
		/// different button was the selected one.
		/// </summary>
		public void ClearItemSelection(Button selected)
		{
			Image img = null;
			if (selected)
            {
                img = selected.transform.GetChild(0).gameObject.GetComponentInChildren<Image>();
            }
			if (img != null)
			{
				img.enabled = false;
			}

			m_LastSelected = null;
        }

        public override void RequestAppClose()
        {
            OnSideStoryCloseClicked();
        }

        Navigation m_ScratchNavigation = new Navigation();

        public override LauncherAppId OnAppUpdate()
        {
            // Any base result other than ContinueUpdate is passed through, and none of the logic
            // below runs.
            var nextApp = base.OnAppUpdate();
            if (nextApp != LauncherAppId.ContinueUpdate)
            {
                return nextApp;
            }

            var riMan = RenpyInputManager.Instance;
            var modality = Renpy.Input.CurrentInputModality;
            // The mouse blocker stays on for keyboard and controller. On switching back to mouse
            // or touch, it is turned off and the selection cleared once, only while the blocker
            // was still enabled.
            if (modality != RenpyInputModality.Mouse && modality != RenpyInputModality.Touch)
            {
                LauncherMain.MouseInputBlockerSetEnabled(true);
            }
            else if (LauncherMain._MouseInputBlocker.enabled == true)
            {
                LauncherMain.MouseInputBlockerSetEnabled(false);
                ClearItemSelection(m_LastSelected);
            }

            if (riMan != null && m_inputEnabled)
            {
                // Cancel input closes the window only while input is enabled, so it is ignored
                // during the confirmation dialog and before OnAppStart.
                if (riMan.CancelInputDetected)
                {
                    OnSideStoryCloseClicked();
                }
            }

            if (m_LastSelected != null)
            {
                if (RenpyInputManager.Instance.CurrentInputModality == RenpyInputModality.Keyboard ||
                    RenpyInputManager.Instance.CurrentInputModality == RenpyInputModality.Controller)
                {
                    // Scrolls the list toward the selected button for keyboard and controller,
                    // starting from the position and time recorded in OnItemSelected.
                    UIHelper.LerpItemIntoViewNew(ListScrollRect, m_LastSelected.transform as RectTransform, m_LastScrollPosition,
						m_LastSelectedTime, Vector2.zero, 500f, 0.5f, new Vector2(0.0f, 170f));
				}
            }

            if (m_enablingInput)
            {
                m_inputEnabled = true;
            }

            // Cleared every update, so a cancel request re-enables input exactly once.
            m_enablingInput = false;

            return LauncherAppId.None;
        }

        public override void OnAppClose()
        {
            base.OnAppClose();

            notificationIcon.SetActive(false);

            // Stamps the close time, so only stories completed after this light the notification
            // icon on a later load.
            m_LastTimeViewed = DateTime.Now.ToFileTimeUtc();
        }
		/// <summary>
		/// Prefers the last selected button. Otherwise it returns the first button of the first
		/// active row, and null when no row is active.
		/// </summary>
		public override GameObject DefaultSelectedObject()
        {
            if (m_LastSelected != null)
            {
                return m_LastSelected.gameObject;
            }

            foreach (var info in SideStoryInfoComponents)
            {
                if (info.gameObject.activeSelf)
                {
                    return info.Button1.gameObject;
                }
            }

            return null;
        }

        public override bool SupportsMiniPlayer()
        {
            return false;
        }
    }
}
