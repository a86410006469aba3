/*
 * Runs the mail window. On start it builds one list row per visible mail, with the last entry
 * first, links the rows into a wrapping up/down navigation chain and picks an initial selection
 * based on input modality. Opening a row runs PerformOpenMail as a coroutine, which fills the
 * reading panel and slides it in; ReturnToBrowsingMode slides it back out. m_OpeningMail and
 * AppMode together gate selection changes, input and closing during these transitions. Mail state
 * and the last close time are saved as one JSON string plus one 64-bit value, and that close time
 * decides whether the new-mail notification icon is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityPS;

namespace RenpyLauncher {
	public class MailApp : WindowedLauncherApp {
		/// <summary>
		/// Browsing shows the list; Reading means a mail is open, which blocks selection clearing
		/// and default selection.
		/// </summary>
		private enum MailAppMode {
			Browsing = 0,
			Reading = 1
		}

		/// <summary>
		/// Each desktop prefab has a mobile twin, and Start picks one set once; the private fields
		/// hold the chosen prefab or a component found on its instance.
		/// </summary>
		public GameObject ItemPrefab;
		public GameObject MobileItemPrefab;
		private GameObject m_itemPrefab;

		public GameObject BlankPrefab;
		public GameObject MobileBlankPrefab;
		private GameObject m_BlankPrefab;

		public GameObject TitlebarPrefab;
		public GameObject MobileTitlebarPrefab;
		private MailTitlebarComponent m_TitlebarComponent;

		public GameObject BottomBarPrefab;
		public GameObject MobileBottomBarPrefab;
		private BottomBarComponent m_bottomBar;

		public GameObject ReadingPanelPrefab;
		public GameObject MobileReadingPanelPrefab;
		public GameObject BackButtonSeparator;

		public GameObject ContentPanel;
		public GameObject ListPanel;
		public GameObject ReadingPanel;
		public GameObject BottomBar;

		/// <summary>
		/// Supplied through SetEntries; PerformAppStart, LoadLauncher and RefreshNotificationIcon
		/// all dereference it, so it must be set before any of them runs.
		/// </summary>
		private MailEntries m_Entries;
		private TextMeshProUGUI ReadingFromText;
		private TextMeshProUGUI ReadingToText;
		private TextMeshProUGUI ReadingSubjectText;
		private TextMeshProUGUI ReadingDateTimeText;
		private TextMeshProUGUI ReadingBodyText;

		public ScrollRect ListScrollRect;
		public RectTransform ListContentPanel;
		public TMP_Text NoMailText;
		public Image NoMailIcon;

		public bool SkipMailUnlocks = false;

		private RectTransform m_ReadingPanelRectTransform;
		private CanvasGroup m_ReadingPanelCanvasGroup;
		private MailAppMode m_ModeValue;
		private Color m_WhiteNoAlpha = new Color(1, 1, 1, 0);
		private Color m_WhitePartAlpha = new Color(1, 1, 1, 0.4f);
		private Color m_WhiteFullAlpha = new Color(1, 1, 1, 1f);
		/// <summary>
		/// Holds whichever open or close flow was built last; each transition replaces it with a
		/// new flow.
		/// </summary>
		private GoTweenFlow m_MailAppStartReadingFlow;
		/// <summary>
		/// Window width captured in Start; the reading panel is sized to it and slides between 10%
		/// of it and zero.
		/// </summary>
		private float m_WindowWidth;
		/// <summary>
		/// True from OnMailOpenClicked until the open flow completes; while set, OnAppUpdate
		/// returns early, ReturnToBrowsingMode and ClearItemSelection do nothing and further opens
		/// are refused.
		/// </summary>
		private bool m_OpeningMail;
		/// <summary>
		/// UTC file time of the last close, saved with the launcher and compared against unlock
		/// completion times in RefreshNotificationIcon.
		/// </summary>
		private long m_LastTimeViewed;
		private WindowBarTextRefresher m_titleBarTextRefresher;
		private WindowBarTextRefresher m_bottomBarTextRefresher;
		/// <summary>
		/// Maps a sender's display name, the From text before its '&lt;', to an untranslated job
		/// title that is localised when the signature is built.
		/// </summary>
		private Dictionary<string, string> m_JobTitles = new Dictionary<string, string> {
			{"Ive Laster", "Senior Engineer"},
			{"Rea Vorte", "System Administrator"},
			{"Lib Musi", "Engineer"},
			{"Ravi Raso", "Systems Engineer"},
			{"Ro Teether", "Systems Engineer"},
			{"Paula Miner", "Project Manager"}
		};

		public void SetEntries(MailEntries me) {
			m_Entries = me;
		}

		private MailAppMode AppMode {
			get { return m_ModeValue; }
			set {
				m_ModeValue = value;
			}
		}

		/// <summary>
		/// Instantiates the bars and the reading panel content from the desktop or mobile prefabs
		/// and lays out the reading panel, so it must run before any mail is opened.
		/// </summary>
		private void Start()
		{
			// Keeps the button prompts in both bars and the title bar text current whenever the
			// input modality switches.
			RenpyInputManager.Instance.ModalityChangedEvent += RefreshButtonText;
			bool useMobilePrefabs = false;
			GameObject titlebarPrefab = TitlebarPrefab;
			GameObject bottombarPrefab = BottomBarPrefab;
			GameObject readingPanelPrefab = ReadingPanelPrefab;
			m_itemPrefab = ItemPrefab;
			m_BlankPrefab = BlankPrefab;

			if (LauncherMain.IsMobileVersion()) {
				useMobilePrefabs = true;
				titlebarPrefab = MobileTitlebarPrefab;
				bottombarPrefab = MobileBottomBarPrefab;
				readingPanelPrefab = MobileReadingPanelPrefab;
				m_itemPrefab = MobileItemPrefab;
				m_BlankPrefab = MobileBlankPrefab;
			}

			m_ReadingPanelRectTransform = ReadingPanel.transform as RectTransform;
			m_ReadingPanelCanvasGroup = m_ReadingPanelRectTransform.GetComponent<CanvasGroup>();

			// Both bars are parented to the app window, which is also the list panel's parent.
			Transform appWindowTransform = ListPanel.transform.parent;
			GameObject titleBarPrefabInstance = Instantiate(titlebarPrefab, appWindowTransform);
			m_titleBarTextRefresher = titleBarPrefabInstance.GetComponent<WindowBarTextRefresher>();
			RectTransform titleBarRectTransform = titleBarPrefabInstance.GetComponent<RectTransform>();
			m_TitlebarComponent = titleBarPrefabInstance.GetComponent<MailTitlebarComponent>();
			// The title bar buttons pass no Button, and the handlers ignore that argument.
			m_TitlebarComponent.Setup(() => OnMailBackClicked(null), () => OnMailCloseClicked(null));
			BackButtonSeparator = m_TitlebarComponent.BackButtonSeparator;

			GameObject bottomBarPrefabInstance = Instantiate(bottombarPrefab, appWindowTransform);
			m_bottomBarTextRefresher = bottomBarPrefabInstance.GetComponent<WindowBarTextRefresher>();
			m_bottomBar = bottomBarPrefabInstance.GetComponent<BottomBarComponent>();
			// The lambda reads m_LastSelected at click time, and OnMailOpenClicked refuses a null
			// selection; the button stays hidden until a row is selected.
			m_bottomBar.Setup(() => OnMailOpenClicked(m_LastSelected));
			m_bottomBar.OpenEmailButton.gameObject.SetActive(false);
			RectTransform bottomBarRect = m_bottomBar.GetComponent<RectTransform>();

			GameObject readingPanelInstance = Instantiate(readingPanelPrefab, ReadingPanel.transform);
			ReadingPanelComponent readingPanelComponent = readingPanelInstance.GetComponent<ReadingPanelComponent>();
			ReadingFromText = readingPanelComponent.FromText;
			ReadingToText = readingPanelComponent.ToText;
			ReadingBodyText = readingPanelComponent.BodyText;
			ReadingSubjectText = readingPanelComponent.SubjectText;
			ReadingDateTimeText = readingPanelComponent.DateTimeText;

			RectTransform windowRectTransform = Window.transform as RectTransform;

			// On mobile the window is inset 80 units left and right and 20 top and bottom, applied
			// to both this transform and WindowRectTransform.
			if (useMobilePrefabs) {
				windowRectTransform.offsetMin = new Vector2(80, 20);
				windowRectTransform.offsetMax = new Vector2(-80, -20);
				WindowRectTransform.offsetMin = windowRectTransform.offsetMin;
				WindowRectTransform.offsetMax = windowRectTransform.offsetMax;
			}

			// Read after the mobile inset, so the width already reflects it.
			m_WindowWidth = windowRectTransform.rect.width;

			RectTransform readingPanelRectTransform = ReadingPanel.transform as RectTransform;
			readingPanelRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_WindowWidth);

			// Mobile height is the root canvas height minus the 40 units of top and bottom inset
			// and the title bar, e.g. a 1080 high canvas with a 60 high title bar gives 980;
			// desktop subtracts both bars from the window height.
			if (useMobilePrefabs) {
				RectTransform rootCanvasRectTransform = Window.transform.parent.gameObject.GetComponent<Canvas>().rootCanvas.GetComponent<RectTransform>();
				readingPanelRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rootCanvasRectTransform.rect.height - 40.0f - titleBarRectTransform.rect.height);
			} else {
				readingPanelRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, windowRectTransform.rect.height - titleBarRectTransform.rect.height - bottomBarRect.rect.height);
			}

			// Parks the panel one full window width to the right, outside the visible window,
			// resting on top of the bottom bar.
			readingPanelRectTransform.anchoredPosition = new Vector2(windowRectTransform.rect.width, bottomBarRect.rect.height);
		}

		private void RefreshButtonText(RenpyInputModality newModality)
		{
			m_titleBarTextRefresher.RefreshText();
			m_bottomBarTextRefresher.RefreshText();
			SetupLocalization();
		}

		public void SetupLocalization()
		{
			m_TitlebarComponent.RefreshLocalization();
		}

		public void OnMailBackClicked(Button b) {
			ReturnToBrowsingMode();
		}

		public void OnMailCloseClicked(Button b) {
			m_Close = true;
		}

		private List<MailItemComponent> m_MailItems = new List<MailItemComponent>();
		private Navigation m_ScratchNavigation;

		/// <summary>
		/// Modulo that maps negative k into 0..n-1, e.g. Wrap(-1, 3) = 2 and Wrap(3, 3) = 0; n must
		/// be positive, which holds because it is only called when the list is non-empty.
		/// </summary>
		private int Wrap(int k, int n)
		{
			return ((k %= n) < 0) ? k+n : k;
		}

		/// <summary>
		/// Rebuilds the list on every start: OnAppClose destroys the previous rows and m_MailItems
		/// is cleared here.
		/// </summary>
		public override IEnumerator PerformAppStart(CoroutineID id) {
			AppMode = MailAppMode.Browsing;
			ReadingPanel.SetActive(false);

			m_MailItems.Clear();
			// Iterates a reversed copy so the last entry in m_Entries appears at the top; Visible
			// is only ever set true, so a mail stays listed once it has no unlock name or its
			// unlock has been reached.
			foreach (var m in m_Entries.Mails.Select<MailEntries.Mail, MailEntries.Mail>(x => x).Reverse<MailEntries.Mail>()) {
				if (string.IsNullOrEmpty(m.UnlockName) == true || UnlockSystem.Instance.HasUnlocked(m.UnlockName) == true) {
					m.Visible = true;
				}

				if (m.Visible == true) {
					MailItemComponent mailItem = Instantiate(m_itemPrefab, ContentPanel.transform).GetComponentInChildren<MailItemComponent>();
					mailItem.Set(m, this);
					mailItem.SetRead(m.Read);
					m_MailItems.Add(mailItem);
				}
			}

			bool includeNoMailText = m_MailItems.Count <= 0;
			NoMailText.gameObject.SetActive(includeNoMailText);
			NoMailIcon.gameObject.SetActive(includeNoMailText);

			if (m_MailItems.Count > 0) {
				RectTransform lastItemRectTransform = m_MailItems[m_MailItems.Count - 1].transform as RectTransform;
				// Assumes every row has the last row's height, e.g. 10 rows of 80 give 800, which
				// exceeds a 700 viewport less 100 and adds the blank row.
				float allItemsHeight = lastItemRectTransform.rect.height * m_MailItems.Count;

				// If the total height of all items are too big for the list panel
				// add a little extra space at the end.
				if (allItemsHeight > (ListScrollRect.viewport.rect.height - 100.0f)) {
					Instantiate(m_BlankPrefab, ContentPanel.transform);
				}
				
				// Explicit navigation links each row to its neighbours with wrap-around, so up
				// from the first row reaches the last; Navigation is a struct, so each button
				// receives its own copy of the scratch value.
				int n = m_MailItems.Count;
				m_ScratchNavigation.mode = Navigation.Mode.Explicit;
				for (int k = 0; k < n; ++k) {
					m_ScratchNavigation.selectOnUp = m_MailItems[Wrap(k - 1, n)].ButtonComponent;
					m_ScratchNavigation.selectOnDown = m_MailItems[Wrap(k + 1, n)].ButtonComponent;
					m_MailItems[k].ButtonComponent.navigation = m_ScratchNavigation;
				}
			}

			m_TitlebarComponent.SetCloseButton();
			
			// With mouse or touch nothing is highlighted; otherwise the previous
			// selection, or else the first row, is selected for keyboard and gamepad.
			if (Renpy.Input.CurrentInputModality == RenpyInputModality.Touch || Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse) {
				ClearItemSelection(m_LastSelected);
			} else {
				GameObject defaultObj = DefaultSelectedObject();

				if (defaultObj != null) {
					OnItemSelected(defaultObj.GetComponent<MailItemComponent>());
				}
			}
			RefreshButtonText(Renpy.Input.CurrentInputModality);
			// The base start runs as a coroutine on the same id after the list is ready.
			CoroutineManager.StartCoroutine(id, base.PerformAppStart(id));
			yield return null;
		}

		public override void OnAppStart() {
			base.OnAppStart();
		}

		/// <summary>
		/// Order matters: input is disabled and the mode set before anything is shown, and the
		/// panel is reset to transparent and offset before the one-frame wait. Only the flow's
		/// completion marks the mail read and clears m_OpeningMail.
		/// </summary>
		private IEnumerator PerformOpenMail(MailItemComponent mic, CoroutineID id) {
			RenpyInputManager.Instance.enabled = false;
			AppMode = MailAppMode.Reading;

			// Moves focus off the list rows; with an object selected, the submit path in
			// OnAppUpdate does not fire.
			EventSystem.current.SetSelectedGameObject(ReadingPanel);

			MailEntries.Mail mail = mic.Mail;
			string fromText = "<b>" + Renpy.Text.GetLocalisedString("From:", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false) + "</b> ";
			string subjectText = "<b>" + Renpy.Text.GetLocalisedString("Subject:", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false) + "</b> ";
			string dateTimeText = "<b>" + Renpy.Text.GetLocalisedString("Date:", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false) + "</b> ";
			ReadingFromText.text = fromText + mail.From;
			ReadingSubjectText.text = subjectText + Renpy.Text.GetLocalisedString(mail.Subject, RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);

			ReadingToText.text = "<b>" + Renpy.Text.GetLocalisedString("To:", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false) + "</b> " + Renpy.Text.GetLocalisedString("Untitled Mail Group (DO NOT USE)", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);

			System.Globalization.CultureInfo culture = Renpy.GetCurrentCultureInfo();
			// TimeStamp is a UTC Windows file time, shown as the culture's long date followed by
			// its short time.
			DateTime fileTime = DateTime.FromFileTimeUtc(mail.TimeStamp);
			ReadingDateTimeText.text = dateTimeText + fileTime.ToString(culture.DateTimeFormat.LongDatePattern, culture) + " " + fileTime.ToString(culture.DateTimeFormat.ShortTimePattern, culture);

			// Trailing newlines are trimmed so the signature block follows the text at a fixed
			// gap.
			string bodyText = Renpy.Text.GetLocalisedString(mail.Body, RenpyParser.LocalisedStringPostProcessing.ReplaceLineBreaks, "persistent", false).TrimEnd(new char[] { '\n' });
			string jobName = mail.From;

			// Keeps the From text before the '<' and also drops the character just before it, so a
			// From of the form name, space, <address> yields just the name for the job title
			// lookup and the signature.
			if (jobName.IndexOf('<') >= 0) {
				jobName = jobName.Substring(0, jobName.IndexOf('<') - 1);
			}

			string jobTitle = "";
			m_JobTitles.TryGetValue(jobName, out jobTitle);
			// Appends a signature sprite, then the sender name in bold and the localised job title
			// in grey at a slightly smaller size.
			bodyText += "\n\n\n<size=96><sprite name=\"signature\"></size>\n\n";
			bodyText += "<size=-4><b>" + jobName + "</b>\n<color=#444444>" + Renpy.Text.GetLocalisedString(jobTitle, RenpyParser.LocalisedStringPostProcessing.None, "persistent", false) + "</color></size>\n\n\n";
			ReadingBodyText.text = bodyText;

			m_ReadingPanelCanvasGroup.alpha = 0f;
			// Starting state for the slide: invisible and shifted right by 10% of the window, e.g.
			// 100 units in a 1000 wide window.
			m_ReadingPanelRectTransform.anchoredPosition = new Vector2(m_WindowWidth * 0.1f, m_ReadingPanelRectTransform.anchoredPosition.y);

			// Opening this particular mail triggers a further unlock.
			if (mail.UnlockName == "email_3") {
				UnlockSystem.Instance.Trigger("email3_read", null);
			}

			// One frame passes with the panel still inactive before the flow is built.
			yield return null;

			// All three tweens start at time 0: the row's unread icon fades out over 0.3 s, the
			// panel fades in over 0.15 s, and it slides to x 0 over 0.3 s with cubic ease out; the
			// begin handler reapplies the starting state when the flow begins.
			m_MailAppStartReadingFlow = new GoTweenFlow(new GoTweenCollectionConfig());
			m_MailAppStartReadingFlow.setOnBeginHandler((AbstractGoTween _) => {
				m_ReadingPanelCanvasGroup.alpha = 0f;
				m_ReadingPanelRectTransform.anchoredPosition = new Vector2(m_WindowWidth * 0.1f, m_ReadingPanelRectTransform.anchoredPosition.y);
			});
			GoTween iconTween = new GoTween(mic.UnreadIcon, 0.3f, new GoTweenConfig().colorProp("color", m_WhiteNoAlpha));
			m_MailAppStartReadingFlow.insert(0f, iconTween);
			m_MailAppStartReadingFlow.insert(0f, new GoTween(m_ReadingPanelCanvasGroup, 0.15f, new GoTweenConfig().floatProp("alpha", 1f)));
			m_MailAppStartReadingFlow.insert(0f, new GoTween(m_ReadingPanelRectTransform, 0.3f, new GoTweenConfig().anchoredPosition(new Vector2(0f, m_ReadingPanelRectTransform.anchoredPosition.y)).setEaseType(GoEaseType.CubicOut)));
			// Only here is the mail marked read, input re-enabled and the title bar switched to
			// its back button; m_OpeningMail is cleared last.
			m_MailAppStartReadingFlow.setOnCompleteHandler((AbstractGoTween _) => {
				mail.Read = true;
				mic.SetRead(mail.Read);
				RenpyInputManager.Instance.enabled = true;

				if (BackButtonSeparator != null) {
					BackButtonSeparator.SetActive(true);
				}

				m_TitlebarComponent.SetBackButton();
				m_OpeningMail = false;
			});
			m_MailAppStartReadingFlow.play();

			ReadingPanel.SetActive(true);

			// The coroutine releases its own id while the flow keeps running.
			CoroutineManager.UnregisterCoroutine(id);
		}

		/// <summary>
		/// Shared entry point for row clicks, the bottom bar button and submit input; it refuses
		/// while a mail is opening or open, or when no row is given.
		/// </summary>
		public void OnMailOpenClicked(MailItemComponent mic) {
			if (m_OpeningMail == true || AppMode == MailAppMode.Reading || mic == null) {
				return;
			}

			m_OpeningMail = true;
			CoroutineID id = CoroutineManager.AllocateCoroutine(CoroutineFlags.NoPause);
			CoroutineManager.StartCoroutine(id, PerformOpenMail(mic, id));
		}

		/// <summary>
		/// Ignored while the open flow is still running, so back cannot interrupt the slide-in.
		/// </summary>
		public void ReturnToBrowsingMode() {
			if (m_OpeningMail == true) {
				return;
			}

			AppMode = MailAppMode.Browsing;
			if (Renpy.Input.CurrentInputModality == RenpyInputModality.Touch || Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse) {
				ClearItemSelection(m_LastSelected);
			}
			// Input stays disabled until the closing flow completes; the mail keeps its read
			// state.
			RenpyInputManager.Instance.enabled = false;

			if (BackButtonSeparator != null) {
				BackButtonSeparator.SetActive(false);
			}

			m_TitlebarComponent.SetCloseButton();
			// Reverses the open flow: the panel fades out over 0.15 s and slides back to 10% of
			// the window width over 0.3 s, then is deactivated and input is restored.
			m_MailAppStartReadingFlow = new GoTweenFlow(new GoTweenCollectionConfig());
			m_MailAppStartReadingFlow.setOnBeginHandler((AbstractGoTween _) => {
				m_ReadingPanelCanvasGroup.alpha = 1f;
				m_ReadingPanelRectTransform.anchoredPosition = new Vector2(0f, m_ReadingPanelRectTransform.anchoredPosition.y);
			});
			m_MailAppStartReadingFlow.insert(0f, new GoTween(m_ReadingPanelCanvasGroup, 0.15f, new GoTweenConfig().floatProp("alpha", 0f)));
			m_MailAppStartReadingFlow.insert(0f, new GoTween(m_ReadingPanelRectTransform, 0.3f, new GoTweenConfig().anchoredPosition(new Vector2(m_WindowWidth * 0.1f, m_ReadingPanelRectTransform.anchoredPosition.y)).setEaseType(GoEaseType.CubicOut)));
			m_MailAppStartReadingFlow.setOnCompleteHandler((AbstractGoTween _) => {
				RenpyInputManager.Instance.enabled = true;
				ReadingPanel.SetActive(false);
			});
			m_MailAppStartReadingFlow.play();
		}

		/// <summary>
		/// The highlighted row, which OnItemSelected sets and ClearItemSelection resets; the bottom
		/// bar's open button is shown and hidden along with it.
		/// </summary>
		private MailItemComponent m_LastSelected;

		/// <summary>
		/// Selecting the same row again does nothing. Otherwise the new row is highlighted before
		/// the old one is cleared, because clearing also nulls m_LastSelected and hides the open
		/// button, and both are restored just after.
		/// </summary>
		public void OnItemSelected(MailItemComponent mic) {
			if (mic == m_LastSelected) {
				return;
			}

			mic.Select();
			ClearItemSelection(m_LastSelected);

			m_LastSelected = mic;
			m_bottomBar.OpenEmailButton.gameObject.SetActive(true);
		}

		/// <summary>
		/// Skipped while a mail is opening or open, so the opened row stays highlighted behind the
		/// reading panel.
		/// </summary>
		public void ClearItemSelection(MailItemComponent mic) {
			if (m_OpeningMail == true || AppMode == MailAppMode.Reading) {
				return;
			}

			if (mic != null) {
				mic.Deselect();
			}
			m_LastSelected = null;
			m_bottomBar.OpenEmailButton.gameObject.SetActive(false);
		}

		/// <summary>
		/// Only reached under touch or no modality, so moving the pointer off a row drops its
		/// highlight.
		/// </summary>
		public void OnItemPointerExit(MailItemComponent mic)
		{
			ClearItemSelection(mic);
		}

		public override void RequestAppClose() {
			m_Close = true;
		}

		/// <summary>
		/// Base results other than ContinueUpdate are passed straight back.
		/// </summary>
		public override LauncherAppId OnAppUpdate() {
			LauncherAppId res = base.OnAppUpdate();

			if (res != LauncherAppId.ContinueUpdate) {
				return res;
			}

			// Input is disabled when transitioning between the list and the details panel.
			// The reason is that action button input while the transition
			// kicks in, would instantly push the user into the details panel without them seeing the transition.
			if (m_OpeningMail) {
				return LauncherAppId.None;
			}

			RenpyInputManager inputManager = RenpyInputManager.Instance;
			RenpyInputModality modality = Renpy.Input.CurrentInputModality;

			// Keyboard and gamepad turn the mouse blocker on. The first update after switching
			// back to mouse or touch turns it off and clears the highlight; the enabled check
			// limits this to once per switch.
			if (modality != RenpyInputModality.Touch && modality != RenpyInputModality.Mouse) {
				LauncherMain.MouseInputBlockerSetEnabled(true);
			} else if (LauncherMain._MouseInputBlocker.enabled == true) {
				LauncherMain.MouseInputBlockerSetEnabled(false);
				ClearItemSelection(m_LastSelected);
			}

			if (inputManager != null) {
				// Submit opens the highlighted row only when the event system has no selected
				// object.
				if (inputManager.SubmitInputDetected && EventSystem.current.currentSelectedGameObject == null && m_LastSelected != null) {
					OnMailOpenClicked(m_LastSelected);
				}

				// Cancel steps back from reading to the list; from the list it sets m_Close.
				if (inputManager.CancelInputDetected) {
					if (AppMode == MailAppMode.Reading) {
						ReturnToBrowsingMode();
					} else {
						m_Close = true;
						return LauncherAppId.None;
					}
				}
			}

			return LauncherAppId.None;
		}

		/// <summary>
		/// Hides the icon, destroys every list child except one whose name contains NoNewMail
		/// (spacer rows included), and stamps the close time used by RefreshNotificationIcon.
		/// </summary>
		public override void OnAppClose() {
			base.OnAppClose();
			notificationIcon.SetActive(false);

			// destroy all but NoNewMail
			foreach (Transform child in ContentPanel.transform) {
				if (child.name.Contains("NoNewMail") == false) {
					GameObject.Destroy(child.gameObject);
				}
			}
			m_LastTimeViewed = DateTime.Now.ToFileTimeUtc();
		}

		public override bool SupportsMiniPlayer() {
			return false;
		}

		/// <summary>
		/// Writes a length-prefixed JSON string of m_Entries followed by an Int64; LoadLauncher
		/// must read them back in the same order.
		/// </summary>
		public override void SaveLauncher(Stream stream, IFormatter formatter) {
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(JsonUtility.ToJson(m_Entries));
			writer.Write(m_LastTimeViewed);
		}

		public override void LoadLauncher(Stream stream, IFormatter formatter) {
			BinaryReader reader = new BinaryReader(stream);
			string jsonStr = reader.ReadString();
			m_LastTimeViewed = reader.ReadInt64();
			// Overwrites the existing m_Entries in place, so SetEntries must have supplied it
			// before loading.
			JsonUtility.FromJsonOverwrite(jsonStr, m_Entries);
		}

		public override void OnLauncherLoaded() {
			RefreshNotificationIcon();
		}

		/// <summary>
		/// Turns the icon on at the first unlocked mail whose unlock completed at or after the last
		/// close; it never turns the icon off, which only OnAppClose does.
		/// </summary>
		private void RefreshNotificationIcon() {
			foreach (var entry in m_Entries.Mails) {
				if (UnlockSystem.Instance.HasUnlocked(entry.UnlockName)) {
					UnlockInfo info = UnlockSystem.Instance.GetUnlockInfo(entry.UnlockName);
					// info not found
					if (info == null) {
						continue;
					}

					UnlockSystem.UnlockProgress unlockProgress = UnlockSystem.Instance.GetUnlockProgress(info.ID);
					// progress doesn't exist or already viewed
					if (unlockProgress == null || m_LastTimeViewed > unlockProgress.CompletionTime) {
						continue;
					}

					// unseen mail found
					notificationIcon.SetActive(true);
					break;
				}
			}
		}

		/// <summary>
		/// Null while reading or when the list is empty; otherwise the highlighted row, or else the
		/// first row, which holds the last entry of m_Entries.
		/// </summary>
		public override GameObject DefaultSelectedObject() {
			if (AppMode == MailAppMode.Reading) {
				return null;
			}

			if (m_MailItems.Count == 0) {
				return null;
			}

			if (m_LastSelected != null) {
				return m_LastSelected.ButtonComponent.gameObject;
			}

			return m_MailItems[0].ButtonComponent.gameObject;
		}
	}
}
