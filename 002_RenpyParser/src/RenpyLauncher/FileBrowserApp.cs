/*
 * Shows a virtual file system as a scrolling list of buttons inside a launcher window, where the
 * user can enter and leave folders, open a file in the viewer app or delete it. At start the
 * entries are grouped into a per-directory dictionary that also gets made-up folder entries, and
 * BuildDirectory fills pooled buttons from it for the current folder. The selection lives in
 * m_CurrentSelectedItem, and input is gated by m_inputEnabled: dialogs and rebuilds turn it off,
 * and m_enablingInput turns it back on at the end of the next OnAppUpdate. Opening a file stores
 * its path and loaded asset in the static ViewedPath and ViewedAsset and sets m_SwitchToViewer, so
 * HandleInput returns FileViewer. When the app starts again with that flag still set, the folder
 * and the selection are kept. The entry table is saved and loaded as JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using RenpyParser;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityPS;
using CoroutineID = UnityPS.CoroutineID;
using CoroutineManager = UnityPS.CoroutineManager;
using LocalisedStringPostProcessing = RenpyParser.LocalisedStringPostProcessing;

namespace RenpyLauncher
{
	/// <summary>
	/// Derives from WindowedLauncherApp, which supplies Window, WindowRectTransform,
	/// m_AppStartFlow, m_Close, m_Closed and m_NextApp, all used below.
	/// </summary>
	public class FileBrowserApp : WindowedLauncherApp
	{
		private GameObject          m_ContextMenu;
		private GameObject          m_FakeMenu;
		private Button              m_FakeButton;
		public  GameObject          ListParentPanel;
		public  GameObject          HeaderBarPrefab;
		public  GameObject          MobileHeaderBarPrefab;
		public  GameObject          FileListPanel;
		public  GameObject          MobileFileListPanel;
		public  GameObject          BottomBarPrefab;
		public  GameObject          MobileBottomBarPrefab;
		/// <summary>
		/// Set in Start to either the desktop or the mobile button prefab; CreateButton
		/// instantiates whichever was chosen.
		/// </summary>
		private GameObject          m_FileBrowserButtonPrefab;
		public  GameObject          FileBrowserButtonPrefab;
		public  GameObject          MobileFileBrowserButtonPrefab;
		public  Image               BackgroundImage;
		public  bool                SkipClockChecks;
		private ScrollRect          m_FileBrowserScrollView;
		private RectTransform       m_FileBrowserList;
		private Image               m_FileBrowserListFade;
		private FilePathList        m_FolderBreadcrumbs;
		private Button              m_OpenButton;
		private Button              m_DeleteButton;
		private Button              m_BackButton;
		private Button              m_CloseButton;
		private CanvasGroup         m_FileListCanvasGroup;
		private CanvasGroup         m_FileListPanelCanvasGroup;
		/// <summary>
		/// Static, so it is shared by all app instances; holds the path of the file the user last
		/// opened.
		/// </summary>
		public  static string       ViewedPath;
		/// <summary>
		/// The object Resources.Load returned for the opened entry; it stays null-free only on the
		/// success path of OnContextMenuOpenClicked.
		/// </summary>
		public  static UnityEngine.Object ViewedAsset;

		/// <summary>
		/// Pool of buttons, which only grows; BuildDirectory hides every button and then reuses
		/// them by index, so a visible button's Index equals its position in this list.
		/// </summary>
		private List<FileBrowserButton> m_Buttons = new List<FileBrowserButton>();

		/// <summary>
		/// Keyed by directory path with '/' separators, "" being the root; filled by
		/// CacheAllDirectories and read by BuildDirectory.
		/// </summary>
		private Dictionary<string, List<FileBrowserEntries.FileBrowserEntry>> m_Directories;
		private FileBrowserButton                                        m_CurrentSelectedItem;

		private string m_CurrentFolder;
		/// <summary>
		/// Read only by SetupLocalization, where it chooses between the arrow glyph and the cross
		/// on the close button.
		/// </summary>
		private bool   m_InSubFolder;
		/// <summary>
		/// Set when a file was opened successfully; HandleInput returns FileViewer while it is set,
		/// and PerformAppStart reads and clears it to tell a return from the viewer apart from a
		/// fresh start.
		/// </summary>
		private bool m_SwitchToViewer;
		/// <summary>
		/// Set by every SetContextMenuActive call and cleared at the end of OnAppUpdate;
		/// HandleInput ignores Delete/Open presses while it is set, so a press that changed the
		/// menu this frame does not also act on it.
		/// </summary>
		private bool m_ContextMenuOpenedThisFrame;
		/// <summary>
		/// Gates HandleSelection and HandleInput; cleared while a dialog or rebuild is in progress.
		/// </summary>
		private bool m_inputEnabled;
		/// <summary>
		/// Deferred switch: callbacks set this, and OnAppUpdate turns m_inputEnabled back on only
		/// after that frame's input handling, so the press that closed a dialog is not handled a
		/// second time.
		/// </summary>
		private bool m_enablingInput;
		/// <summary>
		/// Ids returned by Renpy.Input.AddButtonToCheck in ConfigureInput and released in
		/// TearDownInput.
		/// </summary>
		private int  m_DeleteFileButtonId;
		private int  m_OpenFileButtonId;
		/// <summary>
		/// Deduplicates the folder names of the current folder before they are sorted into buttons.
		/// </summary>
		private HashSet<string>                           m_Folders = new HashSet<string>();
		private readonly Color                            k_Transparent = new Color(1f, 1f, 1f, 0f);

		/// <summary>
		/// Button indexes pushed when entering a folder and popped when going back, so the
		/// selection returns to the folder the user left.
		/// </summary>
		private Stack<int> m_PreviousFolderIndexList;

		/// <summary>
		/// Non-null while a folder transition is running; AnimateFolderOut ignores new requests
		/// until TransitionCompleted clears it.
		/// </summary>
		private GoTweenFlow m_DirectorySwitchAnimation;
		/// <summary>
		/// Folder that PerformAnimateFolderIn will build; cleared once the build is done.
		/// </summary>
		private string      m_NextFolder;
		private const float k_AnimTime      = 0.3f;
		private const float k_AlphaAnimTime = 0.25f;
		/// <summary>
		/// Horizontal start offset of the list for a folder switch: +100 going forward, -100 going
		/// back, tweened to 0.
		/// </summary>
		private const float k_ListXOffset = 100.0f;
		private       GoTweenFlow    m_FadeOutFlow;
		private       GoTweenFlow    m_FadeInFlow;
		private const string         CHARPOSTFIX       = ".chr";
		private       WindowBarTextRefresher m_bottomBarTextRefresher;
		private       WindowBarTextRefresher m_titleBarTextRefresher;
		/// <summary>
		/// +1 for a forward switch into a folder, -1 for going back; scales k_ListXOffset and
		/// chooses whether the stack is popped.
		/// </summary>
		private       float          m_dir;
		/// <summary>
		/// Prefix that marks a button's UserData as a folder; the rest of the string is the folder
		/// path, while file buttons hold the plain entry path.
		/// </summary>
		private const string   k_DirectoryUserData = "###";

		/// <summary>
		/// Callers reuse pooled buttons first and call this only when the pool is shorter than the
		/// next button index.
		/// </summary>
		public FileBrowserButton CreateButton()
		{
			FileBrowserButton button = Instantiate(m_FileBrowserButtonPrefab, m_FileBrowserList).GetComponent<FileBrowserButton>();
			button.FileBrowserApp = this;
			m_Buttons.Add(button);
			return button;
		}

		/// <summary>
		/// Also hides the context menu, which re-enables clicks on the list through
		/// SetContextMenuActive(false).
		/// </summary>
		public void ClearItemSelection()
		{
			if (m_CurrentSelectedItem)
			{
				m_CurrentSelectedItem.CurrentlySelected = FileBrowserButton.State.None;
			}
			m_CurrentSelectedItem = null;
			SetContextMenuActive(false);
		}

		/// <summary>
		/// For a folder the path after the marker is entered, e.g. "###game/saves" becomes
		/// "game/saves". A file goes through the open flow, which reads m_CurrentSelectedItem
		/// rather than fbb, so the double-clicked button must already be the selection.
		/// </summary>
		public void OnFileEntryDoubleClicked(FileBrowserButton fbb)
		{
			if (fbb.UserData.StartsWith(k_DirectoryUserData))
			{
				AnimateFolderOut(fbb.UserData.Substring(k_DirectoryUserData.Length));
			}
			else
			{
				OnContextMenuOpenClicked();
			}
		}

		public void OnFileEntryClicked(FileBrowserButton fbb) { }

		/// <summary>
		/// Builds a display name for dialogs, then checks in order: the reset.sh special case, the
		/// Open flag, and the clock gate. Only then does it fire unlock triggers and load the
		/// asset. Every error dialog's callback sets m_enablingInput, which restores input.
		/// </summary>
		public void OnContextMenuOpenClicked()
		{
			m_inputEnabled = false; // Disable input while we show transition to the next screen, or a dialog box

			ViewedPath = m_CurrentSelectedItem.UserData;
			FileBrowserEntries.FileBrowserEntry fileEntry = GetEntry(ViewedPath);

			string       fileName        = Path.GetFileName(fileEntry.Path);
			string       originFileName  = fileName;
			bool         towerKeysTxt    = (fileName == "towerkeys.txt"); // we need to eliminate this case earlier because of `.txt`
			

			// Order matters: "save_screenshot" and "save_persistent" both contain "save", so
			// checking "save" first would only swap that part. Example: "save_screenshot1.png"
			// becomes the localised "save_screenshot" followed by "1.png".
			if (fileName.Contains("save_screenshot"))
			{
				fileName = fileName.Replace("save_screenshot", Renpy.Text.GetLocalisedString("save_screenshot", LocalisedStringPostProcessing.None, "persistent", false));
			}
			else if (fileName.Contains("save_persistent"))
			{
				fileName = fileName.Replace("save_persistent", Renpy.Text.GetLocalisedString("save_persistent", LocalisedStringPostProcessing.None, "persistent", false));
			}
			else if (fileName.Contains("save"))
			{
				fileName = fileName.Replace("save", Renpy.Text.GetLocalisedString("save", LocalisedStringPostProcessing.None, "persistent", false));
			}
			else if (fileName != "attributions.txt") // to not break openning, because `.txt` will be chopped off later on
			{
				// Any other name except attributions.txt is looked up whole as a localisation key.
				fileName = Renpy.Text.GetLocalisedString(fileName, LocalisedStringPostProcessing.None, "persistent", false);
			}

			if (towerKeysTxt)
			{
				// After localisation the extension is stripped, e.g. "towerkeys.txt" shows as
				// "towerkeys" when no translation changes it.
				fileName = Path.ChangeExtension(fileName, null);
			}

			// Fall back to the original name when no localisation exists
			if ((fileName == "MISSING!") || fileName == "!MISSING")
			{
				fileName = originFileName;
			}

			// Special case.
			if (originFileName == "reset.sh")
			{
				if (!UnlockSystem.Instance.HasUnlocked("game_complete"))
				{
					Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Unable to open [filename]: Elevated access permissions are required to perform this action.", LocalisedStringPostProcessing.None, "persistent", false).Replace("[filename]", fileName), Renpy.Text.GetLocalisedString("Error", LocalisedStringPostProcessing.None, "persistent", false), CancelOpenFile, null, DesktopConfirmationType.OK);
					return;
				}
				Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Reset this virtual machine?\\n\\nDOKI DOKI LITERATURE CLUB\\n\\nAll modified entities, environments, and data will be reverted to their original state.", LocalisedStringPostProcessing.ReplaceLineBreaks, "persistent", false), Renpy.Text.GetLocalisedString("Reset VM", LocalisedStringPostProcessing.None, "persistent", false), ConfirmResetDDLC, CancelResetDDLC, DesktopConfirmationType.Confirm);
				return;
			}

			// An entry that is missing or lacks the Open flag gets the unknown-type error.
			if (!CanOpenEntry(fileEntry))
			{
				Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Unable to open [filename]: Unknown file type.", LocalisedStringPostProcessing.None, "persistent", false).Replace("[filename]", fileName), Renpy.Text.GetLocalisedString("Error", LocalisedStringPostProcessing.None, "persistent", false), CancelOpenFile, null, DesktopConfirmationType.OK);
				return;
			}

			// Some files can only be opened at a specific time
			if (fileEntry.AccessHour != 0 || fileEntry.AccessMinute != 0)
			{
				System.DateTime now = System.DateTime.Now;
				if (now.Hour % 12 != fileEntry.AccessHour || now.Minute != fileEntry.AccessMinute)
				{
					Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Unable to open [filename]: Unknown error. Please try again later.", LocalisedStringPostProcessing.None, "persistent", false).Replace("[filename]", fileName), Renpy.Text.GetLocalisedString("Error", LocalisedStringPostProcessing.None, "persistent", false), CancelOpenFile, null, DesktopConfirmationType.OK);
					return;
				}
			}

			// The unlock triggers fire only after every check above has passed.
			if (originFileName == "poemwords.txt")
			{
				UnlockSystem.Instance.Trigger("poemword_file_open", null);
			}
			else if (originFileName == "project plan.txt")
			{
				UnlockSystem.Instance.Trigger("project_plan_open", null);
			}

			FileBrowserEntries.AssetReference assetReference = fileEntry.Asset;
			// Resources.Load wants the path without its extension, e.g. "Files/poem.txt" becomes
			// "Files/poem"; Path.ChangeExtension returns null for a null path, which falls to the
			// else branch.
			string basePath = Path.ChangeExtension(assetReference.Path, null);
			Type unityResouceType = FileBrowserEntries.AssetReference.GetTypeFromAssetType(assetReference.Type);

			if (basePath != null && unityResouceType != null)
			{
				ViewedAsset =  Resources.Load(basePath, unityResouceType);
			}
			else
			{
				// No way to open the contents
				m_inputEnabled = true;
				return;
			}

			// HandleInput sees this on the next update and returns FileViewer.
			m_SwitchToViewer = true;
			m_inputEnabled = true;

			SetContextMenuActive(false);
		}

		/// <summary>
		/// Linear scan over all entries by exact path, returning null when none matches. Folder
		/// buttons hold "###" paths and made-up folder entries exist only in m_Directories, so a
		/// folder never resolves here.
		/// </summary>
		private FileBrowserEntries.FileBrowserEntry GetEntry(string path)
		{
			foreach (FileBrowserEntries.FileBrowserEntry entry in VirtualFileSystem.Entries.Entries)
			{
				if (entry.Path == path)
				{
					return entry;
				}
			}

			return null;
		}

		/// <summary>
		/// Bit test on the entry's flags; a null entry cannot be deleted.
		/// </summary>
		private bool CanDeleteEntry(FileBrowserEntries.FileBrowserEntry entry)
		{
			if (entry == null)
				return false;
			return (entry.Flags & FileBrowserEntries.FileBrowserEntry.EntryFlags.Delete) == FileBrowserEntries.FileBrowserEntry.EntryFlags.Delete;
		}

		/// <summary>
		/// Same bit test for the Open flag; a null entry cannot be opened.
		/// </summary>
		private bool CanOpenEntry(FileBrowserEntries.FileBrowserEntry entry)
		{
			if (entry == null)
				return false;
			return (entry.Flags & FileBrowserEntries.FileBrowserEntry.EntryFlags.Open) == FileBrowserEntries.FileBrowserEntry.EntryFlags.Open;
		}

		/// <summary>
		/// Returns before input is disabled when the selection has no entry, such as a folder.
		/// Otherwise it builds the same display name as the open flow and shows either the
		/// permission error or a confirmation whose confirm callback is ConfirmDeleteFile.
		/// </summary>
		public void OnContextMenuDeleteClicked()
		{
			FileBrowserEntries.FileBrowserEntry fileEntry = GetEntry(m_CurrentSelectedItem.UserData);
			if (fileEntry == null)
			{
				return;
			}

			// Takes the last '/'-separated segment as the file name, the same result as
			// Path.GetFileName for these paths.
			var fileNames   = fileEntry.Path.Split('/');
			var fileName    = fileNames[fileNames.Length - 1];

			string       originFileName  = fileName;
			m_inputEnabled = false;   // Disable input while we show transition to the next screen, or a dialog box
			bool towerKeysTxt    = (fileName == "towerkeys.txt"); // We need to eliminate this case earlier because of `.txt`
			if (fileName.Contains("save_screenshot"))
			{
				fileName = fileName.Replace("save_screenshot", Renpy.Text.GetLocalisedString("save_screenshot", LocalisedStringPostProcessing.None, "persistent", false));
			}
			else if (fileName.Contains("save_persistent"))
			{
				fileName = fileName.Replace("save_persistent", Renpy.Text.GetLocalisedString("save_persistent", LocalisedStringPostProcessing.None, "persistent", false));
			}
			else if (fileName.Contains("save"))
			{
				fileName = fileName.Replace("save", Renpy.Text.GetLocalisedString("save", LocalisedStringPostProcessing.None, "persistent", false));
			}
			else if (fileName != "attributions.txt")  // To not break openning, because `.txt` will be chopped off later on
			{
				fileName = Renpy.Text.GetLocalisedString(fileName, LocalisedStringPostProcessing.None, "persistent", false);
			}

			if (towerKeysTxt)
			{
				fileName = Path.ChangeExtension(fileName, null);
			}

			// Fall back to the original name when no localisation exists
			if ((fileName == "MISSING!") || fileName == "!MISSING")
			{
				fileName = originFileName;
			}

			if (!CanDeleteEntry(fileEntry))
			{
				Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Unable to delete [filename]: Elevated access permissions are required to perform this action.", LocalisedStringPostProcessing.None, "persistent", false).Replace("[filename]", fileName), Renpy.Text.GetLocalisedString("Error", LocalisedStringPostProcessing.None, "persistent", false), CancelDeleteFile, null, DesktopConfirmationType.OK);
				return;
			}

			Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Are you sure you want to delete this file?", LocalisedStringPostProcessing.None, "persistent", false) + "\n\n" + fileName, Renpy.Text.GetLocalisedString("Delete File", LocalisedStringPostProcessing.None, "persistent", false), ConfirmDeleteFile, CancelDeleteFile, DesktopConfirmationType.Confirm);
		}

		/// <summary>
		/// The "second_delete" trigger fires only when "bgm_istillloveyou" is complete and the
		/// selected file has the name checked below; the deletion itself runs in every case.
		/// </summary>
		private void ConfirmDeleteFile()
		{
			if (UnlockSystem.Instance.GetUnlockProgress("bgm_istillloveyou").Completed)
			{
				FileBrowserEntries.FileBrowserEntry fileEntry = GetEntry(m_CurrentSelectedItem.UserData);

				if (fileEntry == null)
				{
					return;
				}

				var fileNames        = fileEntry.Path.Split ('/');
				if (fileNames [fileNames.Length - 1] == "monika.chr")
					UnlockSystem.Instance.Trigger("second_delete", null);
			}
			// Runs as a coroutine because BuildDirectory yields once per file; BuildDirectory
			// clears input itself and re-arms m_enablingInput when it finishes.
			CoroutineID id = CoroutineManager.AllocateCoroutine();
			CoroutineManager.StartCoroutine(id, PerformContextMenuDeleteClicked(id));
			m_enablingInput = true;
		}

		/// <summary>
		/// Each cancel callback only re-arms input for the next update; the selection and folder
		/// stay as they were.
		/// </summary>
		private void CancelDeleteFile()
		{
			m_enablingInput = true;
		}

		private void CancelOpenFile()
		{
			m_enablingInput = true;
		}

		private void CancelResetDDLC()
		{
			m_enablingInput = true;
		}

		/// <summary>
		/// Sets the reset flag, makes VM the next app and marks this app closed. It also hides the
		/// desktop app's taskbar icon by setting its alpha to 0, so it expects a DesktopApp among
		/// Renpy.LauncherMain.apps.
		/// </summary>
		private void ConfirmResetDDLC()
		{
			LauncherMain.VMAppResetDDLC = true;
			m_NextApp                   = LauncherAppId.VM;
			ClearItemSelection(); // Turn OFF context menu
			m_Closed = true;
			var taskbar = Renpy.LauncherMain.apps.Find(da => da is DesktopApp) as DesktopApp;
			taskbar.StartMenuToggle(false);
			taskbar.TaskBarIconBackground.color = new UnityEngine.Color(1f, 1f, 1f, 0f);
			taskbar.TaskBarIcon.color = new UnityEngine.Color(1f, 1f, 1f, 0f);
		}

		/// <summary>
		/// Deletes the selected path, rebuilds the same folder so its buttons are refreshed, then
		/// releases the coroutine id.
		/// </summary>
		private IEnumerator PerformContextMenuDeleteClicked(CoroutineID id)
		{
			Renpy.FileSystem.Delete(m_CurrentSelectedItem.UserData);

			yield return BuildDirectory(m_CurrentFolder);
			SetContextMenuActive(false);

			CoroutineManager.UnregisterCoroutine(id);
		}

		/// <summary>
		/// Drops the last path segment. Example: "game/saves" splits into 2 parts and the last
		/// separator is at index 4, so Remove(4) gives "game"; "game" splits into 1 part, so the
		/// target is the root "". forward is false, so the index stack is popped.
		/// </summary>
		public void OnTopMenuBackClicked()
		{
			var pathDirs   = m_CurrentFolder.Split('\\', '/');
			int endIndex   = m_CurrentFolder.LastIndexOfAny(new char[] { '\\', '/' });
			if (pathDirs != null && pathDirs.Length > 1)
			{
				AnimateFolderOut(m_CurrentFolder.Remove(endIndex), false);
				return;
			}
			AnimateFolderOut("", false);
		}

		/// <summary>
		/// m_Close is the base-class flag that asks the launcher to close this app.
		/// </summary>
		public void OnFileBrowserCloseClicked()
		{
			ClearItemSelection();
			m_Close = true;
		}

		/// <summary>
		/// Picks the desktop or mobile prefab set, then instantiates the header, the file list and
		/// the bottom bar under ListParentPanel in that order, keeping references to their parts
		/// and wiring the button listeners.
		/// </summary>
		public void Start()
		{
			var listParentPanel     = ListParentPanel.transform as RectTransform;
			
			// Pick the desktop or mobile prefabs
			GameObject headerBarPrefab = HeaderBarPrefab;
			GameObject fileListPanel   = FileListPanel;
			GameObject bottomBarPrefab = BottomBarPrefab;
			m_FileBrowserButtonPrefab = FileBrowserButtonPrefab;
			bool isMobVer = false;
			if (LauncherMain.IsMobileVersion())
			{
				isMobVer = true;
				headerBarPrefab           = MobileHeaderBarPrefab;
				fileListPanel             = MobileFileListPanel;
				bottomBarPrefab           = MobileBottomBarPrefab;
				m_FileBrowserButtonPrefab = MobileFileBrowserButtonPrefab;
			}

			// Header Bar
			var header = Instantiate(headerBarPrefab, listParentPanel);
			m_titleBarTextRefresher = header.GetComponent<WindowBarTextRefresher>();
			var headerBarComp = header.GetComponent<HeaderBarComponent>();
			m_BackButton        = headerBarComp.BackButton;
			m_CloseButton       = headerBarComp.CloseButton;
			// A header without a back button uses its close button for both jobs, and
			// OnBackCloseClicked decides which one applies.
			if (m_BackButton == null)
			{
				m_CloseButton.onClick.AddListener(OnBackCloseClicked);
			}
			else
			{
				m_BackButton.onClick.AddListener(OnTopMenuBackClicked);
				m_CloseButton.onClick.AddListener(OnFileBrowserCloseClicked);
				m_BackButton.GetComponent<AppActionButtonExtension>().SetShouldRefresh(false);
				m_CloseButton.GetComponent<AppActionButtonExtension>().SetShouldRefresh(false);
			}
			m_FolderBreadcrumbs = headerBarComp.FolderBreadcrumbs;

			// File List           
			var fileList = Instantiate(fileListPanel, listParentPanel);
			var listComp = fileList.GetComponent<FileListComponent>();
			listComp.FileBrowserApp = this;
			m_FileBrowserScrollView = listComp.FileBrowserScrollView;
			m_FileBrowserList       = listComp.FileBrowserList;
			m_FileBrowserListFade   = listComp.FileBrowserListFade;
			m_FileListCanvasGroup   = listComp.FileListCanvasGroup;

			m_FileListPanelCanvasGroup = fileList.GetComponent<CanvasGroup>();

			// Bottom Bar
			var bottomBarInstance = Instantiate(bottomBarPrefab, listParentPanel);
			m_bottomBarTextRefresher  = bottomBarInstance.GetComponent<WindowBarTextRefresher>();
			var bottomBarComp = bottomBarInstance.GetComponent<FileBrowserBottomBarComponent>();
			m_ContextMenu           = bottomBarComp.ContextMenu;
			m_OpenButton            = bottomBarComp.OpenButton;
			m_OpenButton.onClick.AddListener(OnContextMenuOpenClicked);
			m_DeleteButton          = bottomBarComp.DeleteButton;
			m_DeleteButton.onClick.AddListener(OnContextMenuDeleteClicked);

			// Adjust tablet/mobile screen to cover whole correct area
			RectTransform windowTwevier = Window.transform as RectTransform;
			RectTransform filebInnerBack = BackgroundImage.GetComponent<RectTransform>();
			// On mobile the window is inset by 80 units left and right and 20 top and bottom, and
			// WindowRectTransform is given the same offsets so both rects match; the inner
			// background sits 130 units down instead of 50.
			if (isMobVer)
			{
				windowTwevier.offsetMin = new Vector2(80f, 20f);
				windowTwevier.offsetMax = new Vector2(-80f, -20f);
				WindowRectTransform.offsetMin = windowTwevier.offsetMin;
				WindowRectTransform.offsetMax = windowTwevier.offsetMax;
				
				filebInnerBack.anchoredPosition = new Vector2(0, -130);
			}
			else
			{
				filebInnerBack.anchoredPosition = new Vector2(0, -50);
			}
		}

		/// <summary>
		/// With a back button, back is chosen only while that button is active. Without one, back
		/// is chosen while m_CurrentFolder is not the root; otherwise the browser closes.
		/// </summary>
		private void OnBackCloseClicked()
		{
			LauncherButtonExtensionColour ex = m_CloseButton.GetComponent<LauncherButtonExtensionColour>();
			if ((m_BackButton != null && m_BackButton.IsActive()) ||
			    (m_BackButton == null && !string.IsNullOrEmpty(m_CurrentFolder)))
			{
				OnTopMenuBackClicked();
			}
			else
			{
				OnFileBrowserCloseClicked();
			}
		}

		/// <summary>
		/// Rebuilds the directory cache on every start. A fresh start resets to the root with an
		/// empty index stack and builds it; a return from the viewer keeps the existing buttons,
		/// folder and selection.
		/// </summary>
		public override IEnumerator PerformAppStart(CoroutineID id)
		{
			bool returningFromViewer = m_SwitchToViewer;
			m_SwitchToViewer    = false;

			CacheAllDirectories();

			// Only reset the current path if we aren't returning from viewing a file
			// This way we preserve the selection and the current folder if we view then return
			if (returningFromViewer == false)
			{
				m_CurrentSelectedItem      = null;
				m_CurrentFolder            = "";
				m_PreviousFolderIndexList  = new Stack<int>();
				yield return BuildDirectory(m_CurrentFolder);
			}


			// Restore the item selection highlight unless the item was a folder
			if (returningFromViewer && m_CurrentSelectedItem && !m_CurrentSelectedItem.UserData.StartsWith("###"))
			{
				SetSelectedButton(m_CurrentSelectedItem);
			}

			// The input buttons are registered on every start and released in OnAppClose through
			// TearDownInput.
			ConfigureInput();
			SetupLocalization();

			// The base start coroutine is started under the same id before this one yields.
			CoroutineManager.StartCoroutine(id, base.PerformAppStart(id));
			yield return null;
		}

		/// <summary>
		/// Every start re-enables input and clears any pending enable.
		/// </summary>
		public override void OnAppStart()
		{
			m_inputEnabled         = true;
			m_enablingInput        = false;
			base.OnAppStart();
			
			// Skip the start animation when returning from the file viewer
			if (m_SwitchToViewer)
			{
				// When returning from the viewer, the start tween jumps straight to its end and
				// the window is shown at once; PerformAppStart is then run directly while
				// m_SwitchToViewer is still set.
				m_AppStartFlow.pause();
				m_AppStartFlow.goTo(1f);
				m_AppStartFlowFinished = true;
				Window.SetActive(true);
				CoroutineID id = CoroutineManager.AllocateCoroutine();
				CoroutineManager.StartCoroutine(id, PerformAppStart(id));
			}
		}

		private void ConfigureInput()
		{
			RenpyInputManager input = Renpy.Input;
			m_DeleteFileButtonId =    input.AddButtonToCheck("DeleteFile");
			m_OpenFileButtonId =      input.AddButtonToCheck("OpenFile");
		}

		private void TearDownInput()
		{
			RenpyInputManager input = Renpy.Input;
			input.RemoveButtonToCheck(m_DeleteFileButtonId);
			input.RemoveButtonToCheck(m_OpenFileButtonId);
		}

		/// <summary>
		/// Any change of input modality simply reruns SetupLocalization.
		/// </summary>
		private void RefreshCloseButtonText(RenpyInputModality newModality)
		{
			SetupLocalization();
		}

		/// <summary>
		/// Refreshes both bar texts, then sets the close button's glyph: a left arrow (U+2190) when
		/// the header has no back button and m_InSubFolder is set, otherwise a multiplication sign
		/// (U+00D7).
		/// </summary>
		private void SetupLocalization()
		{
			if (m_bottomBarTextRefresher != null)
			{
				m_bottomBarTextRefresher.RefreshText();
			}
			if (m_titleBarTextRefresher != null)
			{
				m_titleBarTextRefresher.RefreshText();
			}
			// Update CLOSE button lettering
			TextMeshProUGUI closeText = m_CloseButton.GetComponentInChildren<TextMeshProUGUI>();
			if (m_BackButton == null && m_InSubFolder)
			{

				closeText.text = "\u2190";
			}
			else
			{
				closeText.text = "\u00d7";
			}
		}


		/// <summary>
		/// A deselect of the current button only drops the reference and leaves the context menu as
		/// it is; Selected goes through SetSelectedButton, and other states are ignored.
		/// </summary>
		public void ButtonStateChanged(FileBrowserButton newSelection, FileBrowserButton.State selected)
		{
			if (selected == FileBrowserButton.State.None && newSelection == m_CurrentSelectedItem)
			{
				m_CurrentSelectedItem = null;
				return;
			}

			if (selected == FileBrowserButton.State.Selected)
			{
				SetSelectedButton(newSelection);
			}
		}
		/// <summary>
		/// Unmarks the previous button and stores the new one; null just clears the selection.
		/// OpenContextMenu does nothing for a folder because GetEntry finds no "###" path, and the
		/// explicit hide below covers a menu left open by a file.
		/// </summary>
		private void SetSelectedButton(FileBrowserButton newSelection)
		{
			if (m_CurrentSelectedItem != null)
			{
				m_CurrentSelectedItem.CurrentlySelected = FileBrowserButton.State.None;
			}
			m_CurrentSelectedItem = newSelection;
			if (newSelection == null)
			{
				return;
			}
			newSelection.CurrentlySelected = FileBrowserButton.State.Selected;

			OpenContextMenu(newSelection.UserData);

			if (newSelection.UserData.StartsWith(k_DirectoryUserData))
			{
				SetContextMenuActive(false);
			}
		}

		/// <summary>
		/// Builds a new flow each call: the list panel's alpha goes to 1 over 0.25 s and the list's
		/// anchored position goes to (0,0) over 0.3 s with cubic-out easing, both starting at time
		/// 0.
		/// </summary>
		private void SetupTweenAnimations(float dir)
		{
			var listTrans = m_FileBrowserScrollView.GetComponent<RectTransform>();
			m_FadeOutFlow = new GoTweenFlow(new GoTweenCollectionConfig());
			m_FadeOutFlow.insert(0f, new GoTween(m_FileListPanelCanvasGroup, k_AlphaAnimTime, new GoTweenConfig().floatProp("alpha", 1f, false)));
			m_FadeOutFlow.insert(0f, new GoTween(listTrans, k_AnimTime, new GoTweenConfig().anchoredPosition(new Vector2(0f, 0f), false).setEaseType(GoEaseType.CubicOut)));
		}

		/// <summary>
		/// Entry point for every folder switch. A forward switch records the current button index;
		/// the panel is then made invisible and the build-and-animate coroutine starts at once.
		/// </summary>
		private void AnimateFolderOut(string folder, bool forward = true)
		{
			if (m_DirectorySwitchAnimation != null)
			{
				// We're already transitioning.
				return;
			}

			m_dir = (forward == true) ? 1 : -1;
			if (forward)
			{
				// We only remember where the selection was when going forward
				m_PreviousFolderIndexList.Push(m_CurrentSelectedItem.Index);
			}

			SetupTweenAnimations(m_dir);

			m_NextFolder = folder;

			// Skip the fade-out. Just disable the alpha, and start the Tween as we're switching folders.
			m_FileListPanelCanvasGroup.alpha = 0f;
			StartAnimateFolderIn(null);
		}

		private void StartAnimateFolderIn(AbstractGoTween tween)
		{
			CoroutineID id = CoroutineManager.AllocateCoroutine();
			CoroutineManager.StartCoroutine(id, PerformAnimateFolderIn(tween, id));
		}

		/// <summary>
		/// Going back pops the index saved when the folder was entered; going forward selects index
		/// 0. After the build the list is shifted by m_dir * 100, e.g. -100 going back, and the
		/// flow slides it to 0 while fading the panel from 0 to 1.
		/// </summary>
		private IEnumerator PerformAnimateFolderIn(AbstractGoTween tween, CoroutineID id)
		{
			int selectionIndex = (m_dir < 0f) ? m_PreviousFolderIndexList.Pop() : 0;

			// Build the new stuff
			yield return BuildDirectory(m_NextFolder, selectionIndex);
			// OnAppUpdate turns the blocker off again on its next pass while the modality is mouse
			// or touch.
			LauncherMain.MouseInputBlockerSetEnabled(true);
			// Prepare the post animation
			m_NextFolder = null;
			var listTrans = m_FileBrowserScrollView.GetComponent<RectTransform>();

			Vector2 currentPos = listTrans.anchoredPosition;
			listTrans.anchoredPosition = new UnityEngine.Vector2(m_dir * k_ListXOffset, currentPos.y);

			SetupTweenAnimations(m_dir);
			
			// Play the animation
			m_DirectorySwitchAnimation = m_FadeOutFlow;
			// The handler clears m_DirectorySwitchAnimation, which lets the next switch start.
			m_DirectorySwitchAnimation.setOnCompleteHandler(TransitionCompleted);
			m_DirectorySwitchAnimation.restart(true);

			CoroutineManager.UnregisterCoroutine(id);
		}

		private void TransitionCompleted(AbstractGoTween tween)
		{
			m_FileBrowserListFade.enabled = false;
			m_DirectorySwitchAnimation = null;
		}

		/// <summary>
		/// The first pass groups entries by directory, with backslashes turned into '/'. Any path
		/// containing ".sav" goes to "game/saves", and an entry whose path ends in "empty" creates
		/// its directory key without being listed, so a folder with no files still exists. A root
		/// file such as "readme.txt" gets the key "".
		/// </summary>
		private void CacheAllDirectories()
		{
			m_Directories = new Dictionary<string, List<FileBrowserEntries.FileBrowserEntry>>();

			foreach (FileBrowserEntries.FileBrowserEntry entry in VirtualFileSystem.Entries.Entries)
			{
				string entryDirName = Path.GetDirectoryName(entry.Path).Replace('\\', '/');

				if (entry.Path.Contains(".sav"))
				{
					entryDirName = "game/saves";
				}
				List<FileBrowserEntries.FileBrowserEntry> dirEntries;
				if (!m_Directories.TryGetValue(entryDirName, out dirEntries))
				{
					m_Directories.Add(entryDirName, dirEntries = new List<FileBrowserEntries.FileBrowserEntry>());
				}

				if (!entry.Path.EndsWith("empty"))
				{
					dirEntries.Add(entry);
				}
			}

			// Now we need to find all the folders that each directory contains and store
			// them in the relevant list
			// Go through each directory...
			foreach (KeyValuePair<string, List<FileBrowserEntries.FileBrowserEntry>> kvp in m_Directories)
			{
				// ...and go through each other directory to see if it's part of this
				foreach (KeyValuePair<string, List<FileBrowserEntries.FileBrowserEntry>> kvp2 in m_Directories)
				{
					if (kvp.Key == kvp2.Key || !kvp2.Key.Contains(kvp.Key))
					{
						continue;
					}

					string path = kvp2.Key.Substring(kvp.Key.Length);
					if (path.StartsWith("/"))
					{
						path = path.Substring(1);
					}

					// Make sure it's only in *this* folder and not a subfolder of that
					if (path.Contains('/'))
					{
						continue;
					}

					// We need to create a fake file so we can display this folder
					if (kvp.Key.Length > 0)
					{
						// Child paths are stored in full, e.g. "game/saves", except under the
						// root, where the bare name is used.
						path = kvp.Key + "/" + path;
					}
					// Check that this entry isn't already in the list before adding it
					var found = false;
					foreach (FileBrowserEntries.FileBrowserEntry entry in kvp.Value)
					{
						if (entry.Path == path)
						{
							found = true;
							break;
						}
					}

					// The entry wasn't found, so we're good to create it
					if (!found)
					{
						FileBrowserEntries.FileBrowserEntry fileEntry = new FileBrowserEntries.FileBrowserEntry();
						fileEntry.Path = path;
						fileEntry.AssetType = FileBrowserEntries.FileBrowserEntry.Type.Directory;
						kvp.Value.Add(fileEntry);
					}
				}
			}
		}

		/// <summary>
		/// Clears the selection and the menu, then hides every pooled button and destroys every
		/// other child of the list. It shows folders first, then files, links keyboard navigation
		/// and, for non-pointer input, selects selectionIndex. folder must be a key in
		/// m_Directories, or the lookup throws.
		/// </summary>
		private IEnumerator BuildDirectory(string folder, int selectionIndex = 0)
		{
			m_inputEnabled = false;
			ClearItemSelection();

			folder = folder.Replace('\\', '/');
			m_CurrentFolder            = folder;
			SetContextMenuActive(false);

			// Hide all existing buttons
			for (int i = 0; i < m_Buttons.Count; ++i)
			{
				m_Buttons[i].gameObject.SetActive(false);
			}

			// Clear everything else out of our content
			for (int i = m_FileBrowserList.transform.childCount - 1;  i >= 0; --i)
			{
				Transform child = m_FileBrowserList.transform.GetChild(i);
				if (child.gameObject.GetComponent<FileBrowserButton>() == null)
				{
					Destroy(child.gameObject);
				}
			}

			// Add the folders
			m_Folders.Clear();

			var entries = m_Directories[folder];
			foreach (var entry in entries)
			{
				if (entry.AssetType != FileBrowserEntries.FileBrowserEntry.Type.Directory)
				{
					continue;
				}
				string path = entry.Path;
				// If the path is nested a few levels down, then we only want to show the topmost folder
				if (path.Contains('/'))
				{
					path = path.Substring(path.LastIndexOf('/') + 1);
				}
				m_Folders.Add(path);
			}
			int buttonIndex = 0;
			foreach (string folderName in m_Folders.OrderBy(x => x))
			{
				FileBrowserButton button;
				if (m_Buttons.Count <= buttonIndex)
				{
					button = CreateButton();
				}
				else
				{
					button = m_Buttons[buttonIndex];
				}
				button.interactable = true;

				// Path.Combine can join with the platform separator; BuildDirectory turns
				// backslashes into '/' on entry, so the later lookup still matches the key.
				button.UserData = k_DirectoryUserData + Path.Combine(folder, folderName);
				int val;
				// Numeric folder names are shown as they are instead of being looked up for
				// localisation.
				if (int.TryParse(folderName, out val) == true)
				{
					button.FileName = folderName;
				}
				else if (folderName != "attributions.txt")
				{
					button.FileName = Renpy.Text.GetLocalisedString(folderName, LocalisedStringPostProcessing.None, "persistent", false);
				}
				button.FileSize = "--";
				button.FileType = FileBrowserEntries.FileBrowserEntry.Type.Directory;
				button.Index    = buttonIndex;
				CultureInfo localCulture = Renpy.GetCurrentCultureInfo();
				// Folders have no stored date, so they show the current time.
				button.FileDate = System.DateTime.Now.ToString(localCulture);
				button.gameObject.SetActive(true);
				++buttonIndex;
			}

			foreach (FileBrowserEntries.FileBrowserEntry entry in m_Directories[folder].OrderBy(x => x.Path))
			{
				if (!entry.Visible)
				{
					continue;
				}

				// An unset date is stamped once with the current time and kept on the shared entry
				// object, so later rebuilds show the same date.
				if (entry.Modified == System.DateTime.MinValue)
				{
					entry.Modified = System.DateTime.Now;
				}

				FileBrowserButton button;
				if (m_Buttons.Count <= buttonIndex)
				{
					button = CreateButton();
				}
				else
				{
					button = m_Buttons[buttonIndex];
				}
				button.interactable = true;

				button.UserData = entry.Path;
				string buttonName = Path.GetFileName(entry.Path);
				bool towerKeysTxt   = (buttonName == "towerkeys.txt"); // We need to eliminate this case earlier because of `.txt`
				if (buttonName.Contains("save_screenshot"))
				{
					buttonName = buttonName.Replace("save_screenshot", Renpy.Text.GetLocalisedString("save_screenshot", LocalisedStringPostProcessing.None, "persistent", false));
				}
				else if (buttonName.Contains("save_persistent"))
				{
					buttonName = buttonName.Replace("save_persistent", Renpy.Text.GetLocalisedString("save_persistent", LocalisedStringPostProcessing.None, "persistent", false));
				}
				else if (buttonName.Contains("save"))
				{
					buttonName = buttonName.Replace("save", Renpy.Text.GetLocalisedString("save", LocalisedStringPostProcessing.None, "persistent", false));
				}
				else if (buttonName != "attributions.txt")  // To not break openning, because `.txt` will be chopped off later on
				{
					buttonName = Renpy.Text.GetLocalisedString(buttonName, LocalisedStringPostProcessing.None, "persistent", false);
				}
				if (towerKeysTxt)
				{
					buttonName = Path.ChangeExtension(buttonName, null);
				}

				button.FileName = buttonName;
				if (entry.Asset != null)
				{
					button.FileSize = entry.Asset.HumanReadableSize;
				}
				else
				{
					button.FileSize = "";
				}
				// towerkeys.txt is shown with type None instead of its asset type.
				if (towerKeysTxt)
				{
					button.FileType = FileBrowserEntries.FileBrowserEntry.Type.None;
				}
				else
				{
					button.FileType = entry.AssetType;
				}
				CultureInfo localCulture = Renpy.GetCurrentCultureInfo();
				button.FileDate = entry.Modified.ToString(localCulture);
				button.Index    = buttonIndex;
				button.gameObject.SetActive(true);
				++buttonIndex;

				// Yields once per file, so large folders are built over several frames.
				yield return null;
			}

			m_FolderBreadcrumbs.SetPath(folder);

			// Each button's up and down point to its neighbours in pool order; the first has no up
			// and the last no down.
			int buttonCount = m_Buttons.Count;
			for (int i = 0; i < buttonCount; ++i)
			{
				FileBrowserButton up = null, down = null;

				if (i > 0)
				{
					up = m_Buttons[i - 1];
				}
				if (i + 1 < buttonCount)
				{
					down = m_Buttons[i + 1];
				}

				UIHelper.SetExplicitNavigation(m_Buttons[i], up, down);
			}

			// First entry should be selected initially
			RenpyInputModality currentModality = Renpy.Input.CurrentInputModality;
			switch (currentModality)
			{
				case RenpyInputModality.Mouse:
				case RenpyInputModality.Touch:
					break;
				default:
					if (m_Buttons.Count > 0)
					{
						SetSelectedButton(m_Buttons[selectionIndex]);
						m_Buttons[selectionIndex].Select();
					}
					break;
			}

			// Eat all the inputs we got while we're rebuilding
			m_enablingInput = true;
        }		

		/// <summary>
		/// Used by HandleSelection so keyboard and gamepad users always have a selection.
		/// </summary>
		private void SetFirstEntrySelected()
		{
			if (m_Buttons != null && m_Buttons.Count > 0)
			{
				SetSelectedButton(m_Buttons[0]);
				m_Buttons[0].Select();
			}
		}

		/// <summary>
		/// Shows the menu only for paths that are real entries; folder markers and unknown paths
		/// leave it as it is.
		/// </summary>
		private void OpenContextMenu(string filePath)
		{
			FileBrowserEntries.FileBrowserEntry fileEntry = GetEntry(filePath);
			if (fileEntry == null)
			{
				return;
			}

			SetContextMenuActive(true);
		}

		/// <summary>
		/// While the menu is shown the list takes no clicks or raycasts; every call also marks the
		/// frame so HandleInput skips its key actions.
		/// </summary>
		private void SetContextMenuActive(bool active)
		{
			m_ContextMenu.SetActive(active);
			m_ContextMenuOpenedThisFrame    = true;
			m_FileListCanvasGroup.interactable   = !active;
			m_FileListCanvasGroup.blocksRaycasts = !active;
		}

		#region Update Methods

		/// <summary>
		/// Does nothing while a folder transition runs. For non-pointer input it keeps a selection,
		/// gives focus back when the EventSystem has none, scrolls the item into view and hides the
		/// menu for folders.
		/// </summary>
		private void HandleSelection()
		{
			if (m_DirectorySwitchAnimation?.state == GoTweenState.Running)
			{
				return;
			}

			RenpyInputModality currentModailty = Renpy.Input.CurrentInputModality;
			if (currentModailty != RenpyInputModality.Mouse && currentModailty != RenpyInputModality.Touch)
			{
				if (m_CurrentSelectedItem == null)
				{
					SetFirstEntrySelected();
				}
				if (m_CurrentSelectedItem != null && EventSystem.current.currentSelectedGameObject == null)
				{
					m_CurrentSelectedItem.Select();
				}
				if (m_CurrentSelectedItem)
				{
					UIHelper.ScrollItemIntoView(m_FileBrowserScrollView, m_CurrentSelectedItem.transform as RectTransform);
				}

				// We end up in this state when we go up to a folder and there are no folders
				if (m_CurrentSelectedItem && m_CurrentSelectedItem.UserData.StartsWith("###"))
				{
					m_ContextMenu.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Cancel triggers back or close first; a pending viewer switch then wins over key actions;
		/// Delete and Open act only on a selection made before this frame. Open on a folder enters
		/// it, exactly as a double click does.
		/// </summary>
		private LauncherAppId HandleInput()
		{
			RenpyInputManager input = Renpy.Input;
			if (input.CancelInputDetected)
			{
				OnBackCloseClicked();
			}

			// Switch to the viewer if we have a file selected?
			if (m_SwitchToViewer == true)
			{
				return LauncherAppId.FileViewer;
			}

			if (m_ContextMenuOpenedThisFrame == false && m_CurrentSelectedItem != null)
			{
				FileBrowserEntries.FileBrowserEntry fileEntry = GetEntry(m_CurrentSelectedItem.UserData);

				RenpyInputManager.ButtonState state;
				if (input.GetButtonState(m_DeleteFileButtonId, out state) && state.PressedThisFrame)
				{
					OnContextMenuDeleteClicked();
				}
				else if ((input.GetButtonState(m_OpenFileButtonId, out state) && state.PressedThisFrame) || input.SubmitInputDetected)
				{
					if (m_CurrentSelectedItem.UserData.StartsWith("###"))
					{
						AnimateFolderOut(m_CurrentSelectedItem.UserData.Substring("###".Length));
					}
					else
					{
						OnContextMenuOpenClicked();
					}
				}
			}

			return LauncherAppId.None;
		}

		/// <summary>
		/// Returns early when the base wants another app. For keyboard or gamepad the mouse blocker
		/// is kept on, and it is turned off only when it is on and the input is mouse or touch.
		/// Input is handled only while enabled, then the per-frame menu flag is cleared and any
		/// deferred enable is applied.
		/// </summary>
		public override LauncherAppId OnAppUpdate()
		{
			LauncherAppId nextApp = base.OnAppUpdate();
			if (nextApp != LauncherAppId.ContinueUpdate)
			{
				return nextApp;
			}

			RenpyInputModality currentModailty = Renpy.Input.CurrentInputModality;
			if (currentModailty != RenpyInputModality.Mouse && currentModailty != RenpyInputModality.Touch)
			{
				LauncherMain.MouseInputBlockerSetEnabled(true);
			}
			else if (LauncherMain._MouseInputBlocker.enabled == true)
			{
				LauncherMain.MouseInputBlockerSetEnabled(false);
			}

			LauncherAppId nextAppId = LauncherAppId.None;
			if (m_inputEnabled == true)
			{
				HandleSelection();
				nextAppId = HandleInput();
			}

			m_ContextMenuOpenedThisFrame = false;
			if (m_enablingInput)
			{
				m_inputEnabled = true;
				m_enablingInput = false;
			}
			return nextAppId;
		}

		/// <summary>
		/// An outside close request takes the same path as the close button.
		/// </summary>
		public override void RequestAppClose()
		{
			OnFileBrowserCloseClicked();
		}
#endregion

#region I/O Methods

		/// <summary>
		/// Releases the input button ids registered in ConfigureInput.
		/// </summary>
		public override void OnAppClose()
		{
			base.OnAppClose();
			TearDownInput();
		}

		public override bool  SupportsMiniPlayer() { return false; }

		/// <summary>
		/// Writes the whole entry table as one length-prefixed JSON string.
		/// </summary>
		public override void SaveLauncher(Stream stream, IFormatter formatter)
		{
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(UnityEngine.JsonUtility.ToJson(VirtualFileSystem.Entries));
		}

		public override void LoadLauncher(Stream stream, IFormatter formatter)
		{
			// Reads the same string and overwrites the existing Entries object in place, so
			// references to it stay valid; the cache is rebuilt from it on the next app start.
			BinaryReader reader = new BinaryReader(stream);
			UnityEngine.JsonUtility.FromJsonOverwrite(reader.ReadString(), VirtualFileSystem.Entries);
		}
#endregion
	}
}
