// The host's part: builds the first loading scene and the scene "LauncherScene" (LauncherMain with its apps) in code.
using System.Collections.Generic;
using System.Reflection;
using RenPyParser.Screens;
using RenpyLauncher;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    public static partial class Scenes
    {
        // The fonts the scripts' styles ask FontManager for (blank placeholders).
        public static readonly string[] Fonts = { "DejaVuSans SDF.asset" };
        static RectTransform s_Prefabs;
        /// <summary>
        /// Filled by MenuButton with one entry per start-menu button, keyed by the app it opens,
        /// and read by the per-app loop in BuildLauncherScene. The Quit button is stored under
        /// LauncherAppId.None, which no App call uses, so that entry is never read. The dictionary
        /// is static and is never cleared, so a second build overwrites the same keys.
        /// </summary>
        static readonly Dictionary<LauncherAppId, GameObject> s_NewContentDots = new Dictionary<LauncherAppId, GameObject>();

        /// <summary>
        /// Builds a camera, plus a canvas carrying InitialLoadCanvas that names "LauncherScene" as
        /// the scene it loads. Under that canvas it adds an 1800 by 36 loading bar with its fill
        /// image. Wiring.Fill runs last, after the fields set here.
        /// </summary>
        static void BuildFirstScene()
        {
            MakeCamera("InitialLoadCamera");
            RectTransform canvas = MakeCanvas("InitialLoadCanvas");
            var load = canvas.gameObject.AddComponent<InitialLoadCanvas>();
            load.initialLoadScene = "LauncherScene";
            load.fillbarParent = (RectTransform)Wiring.Make("LoadingBar", canvas).transform;
            load.fillbarParent.sizeDelta = new Vector2(1800f, 36f);
            load.fillbar = Wiring.Add<Image>("LoadingBarFill", load.fillbarParent, 0);
            Wiring.Fill(load, 2);
        }

        /// <summary>
        /// The apps are made and added to main.apps first, then pass through one loop that shares
        /// common objects into them, fills them and hides them. The order of the App calls is
        /// therefore the order of main.apps. s_Prefabs must exist before the first Prefab call.
        /// MessageDialog and ConfirmationWindow are never assigned here, so they are only used
        /// after Wiring.Fill(main, 2).
        /// </summary>
        static void BuildLauncherScene()
        {
            var fonts = Wiring.Make("FontManager").AddComponent<FontManager>();
            // The list starts empty and gets one entry per name in Fonts, pairing the name with
            // the font asset loaded under that same name.
            fonts.Fonts = new List<FontManager.FontAsset>();
            foreach (string font in Fonts)
                fonts.Fonts.Add(new FontManager.FontAsset { Name = font, Asset = Asset<TMP_FontAsset>(font) });

            Camera camera = MakeCamera("LauncherCamera");
            // The layer and the volume below are not stored on main. The per-app loop hands them
            // to Share, which puts them into any empty app field of a matching type.
            PostProcessLayer layer = camera.gameObject.AddComponent<PostProcessLayer>();
            var volume = Wiring.Make("GlobalPostProcessVolume").AddComponent<PostProcessVolume>();

            Wiring.Make("GraphicsSettings").AddComponent<RenpyGraphicsSettings>(); // applies the display preference
            var events = Wiring.Make("EventSystem");
            var input = events.AddComponent<RenpyInputManager>();

            RectTransform canvas = MakeCanvas("LauncherMain");
            var main = canvas.gameObject.AddComponent<LauncherMain>();
            main.blackBarController = BuildBlackBars(canvas);
            main.launcherCamera = camera.gameObject;
            main.launcherEvents = events;
            main.LauncherInputManager = input;
            input.TooltipTextObject = Wiring.Add<TextMeshProUGUI>("Tooltip", canvas, 0);
            // A single tooltip entry, for the keyboard controller type, giving the glyph text
            // shown for login, navigation, select and back.
            input.TooltipsList.Add(new RenpyInputManager.ControllerTooltip
            {
                type = RenpyInputManager.ControllerType.Keyboard, tooltipLoginGlyphs = "[Enter]",
                tooltipMenuNavigationGlyphs = "[Arrows]", tooltipSelectGlyphs = "[Enter]", tooltipBackGlyphs = "[Esc]",
            });
            input.TooltipContexts.Add(new RenpyInputManager.ControllerTooltipContext
            {
                Context = RenpyInputTooltipContext.MenuNavigation, tooltipMenuNavigationString = "Navigate", tooltipSelectString = "Select",
            });

            // Prefabs are kept asleep under an inactive holder.
            s_Prefabs = Wiring.Make("Prefabs").AddComponent<RectTransform>();
            // Every prefab made later is parented under this holder, so its inactive state covers
            // all of them.
            s_Prefabs.gameObject.SetActive(false);
            // A null owner reaches Share as a null entry in the shared array. IsInstanceOfType is
            // false for null, so no field gets an owner and only the Fill step acts on this
            // prefab.
            main.FileSystemPrefab = Prefab("VirtualFileSystem", null, typeof(RenpyParser.VirtualFileSystem));

            main.LauncherSoundSource = Wiring.Make("LauncherSounds").AddComponent<SoundSource>();
            LauncherMain.Sounds.Clear(); // static: a fresh process has it empty (a test may build the scene again)
            // The chained assignment sets both static flags to false, so a rebuilt scene starts in
            // the same state as a fresh process.
            LauncherMain.LoadDDLCScene = LauncherMain.ddlcSceneLoaded = false;
            main.SoundsList = new List<AudioClip>();
            // Seven clips are loaded by name and appended in this order, so SoundsList index 0 is
            // "a2" and index 6 is "i3".
            foreach (string sound in new[] { "a2", "n2", "i2", "i4", "n1", "i5", "i3" })
                main.SoundsList.Add(Asset<AudioClip>(sound));

            var jukebox = Wiring.Make("JukeboxPlayer");
            jukebox.AddComponent<AudioSource>();
            // The music player, its MusicSource, the AudioSource and the JukeboxPlayer all sit on
            // one object.
            var music = jukebox.AddComponent<JukeboxMusicPlayer>();
            music.musicSource = jukebox.AddComponent<MusicSource>();
            main.JukeboxPlayer = jukebox.AddComponent<JukeboxPlayer>();
            Wiring.Fill(main.JukeboxPlayer, 1);
            var miniPlayer = Wiring.Make("MiniPlayer", canvas).AddComponent<MiniPlayer>();
            // The mini player and main hold the same JukeboxPlayer, so both drive one playback
            // state.
            miniPlayer.JukeboxPlayer = main.JukeboxPlayer;
            // Each array holds the plain sprite first and the highlighted one second, the same
            // pairs BuildJukebox gives the jukebox app.
            miniPlayer.PlaySprites = new[] { Asset<Sprite>("play"), Asset<Sprite>("play_highlight") };
            miniPlayer.PauseSprites = new[] { Asset<Sprite>("pause"), Asset<Sprite>("pause_highlight") };
            Wiring.Fill(miniPlayer, 2);
            main.MiniPlayer = miniPlayer.gameObject;

            main.LoadingScreenCanvas = Wiring.Add<Image>("LoadingScreen", canvas, 0).gameObject;
            main.MouseInputBlocker = Wiring.Add<Image>("MouseInputBlocker", canvas, 0);
            // The toast gets its own Canvas child, and UnlockToast is added to that child.
            main.UnlockToast = Wiring.Add<Canvas>("UnlockToast", canvas, 0).gameObject.AddComponent<UnlockToast>();
            Wiring.Fill(main.UnlockToast, 1);
            Animator toastAnimator = main.UnlockToast.AnimatorComponent; // its controller starts waiting for a toast
            toastAnimator.Play("Wait", toastAnimator.GetLayerIndex("ShowUnlock"));

            // A fresh list is needed here because each App call appends to it.
            main.apps = new List<LauncherApp>();
            BuildBios(App<BiosApp>(main, LauncherAppId.Bios));
            BuildBootUp(App<BootupApp>(main, LauncherAppId.BootUp));
            BuildLogin(App<LoginApp>(main, LauncherAppId.Login));
            // BuildDesktop returns the first start-menu button, the "Game" entry, which becomes
            // the default selection.
            main.DefaultSelectedObject = BuildDesktop(App<DesktopApp>(main, LauncherAppId.Desktop));
            // Apart from App, the game and file viewer apps get no builder. Their fields are set
            // only by the Share and Fill in the loop below.
            App<DokiDokiApp>(main, LauncherAppId.DokiDoki);
            BuildFileBrowser(App<FileBrowserApp>(main, LauncherAppId.FileBrowser));
            var gallery = App<GalleryApp>(main, LauncherAppId.Gallery);
            // The gallery owns its titlebar prefab, so any titlebar field of the gallery's type is
            // pointed at the gallery.
            gallery.TitlebarPrefab = Prefab("GalleryTitlebar", gallery, typeof(WindowBarTextRefresher));
            Wiring.Add<Button>("GalleryClose", gallery.TitlebarPrefab.transform, 0);
            // The section prefab's GallerySection is kept so its thumbnail prefab can be set next.
            var section = (gallery.ThumbnailSectionPrefab = Prefab("GallerySection", gallery, typeof(GallerySection))).GetComponent<GallerySection>();
            var thumb = (section.ThumbnailPrefab = Prefab("GalleryThumbnail", gallery, typeof(UnityPS.ButtonSelectionState), typeof(SceneThumbnail))).GetComponent<SceneThumbnail>();
            // After Prefab, the thumbnail's Button refers to another object. That object is
            // destroyed, and the Button is repointed at the ButtonSelectionState on the thumbnail
            // itself. The SceneCall then carries the click to OnSelected in every copy.
            Object.DestroyImmediate(thumb.Button.gameObject);
            thumb.Button = thumb.GetComponent<UnityPS.ButtonSelectionState>();
            SceneCall.Add(thumb.Button, thumb, nameof(SceneThumbnail.OnSelected));
            thumb.ThumbNailImage.sprite = Asset<Sprite>("locked"); // the prefab's picture, which a locked entry keeps
            gallery.ThumbnailView = Wiring.Make("ThumbnailView", gallery.transform); // the thumbnails hide with their view
            gallery.ThumbnailScrollView = Wiring.Add<ScrollRect>("ThumbnailScrollView", gallery.ThumbnailView.transform);
            gallery.ThumbnailScrollArea = gallery.ThumbnailScrollView.content = Wiring.Make("ThumbnailContent", gallery.ThumbnailScrollView.transform).AddComponent<RectTransform>();
            gallery.PreviewView = Wiring.Make("PreviewView", gallery.transform); // the pictures hide with their views too
            gallery.ThumbnailPanel = Wiring.Make("GalleryFilmstrip", gallery.PreviewView.transform).transform; // the preview's strip of neighbours
            gallery.PreviewImage = Wiring.Add<Image>("PreviewImage", gallery.PreviewView.transform, 0);
            gallery.FullScreen = Wiring.Make("FullScreen", gallery.transform);
            gallery.FullScreenImage = Wiring.Add<Image>("FullScreenImage", gallery.FullScreen.transform, 0);
            // The filmstrip shows five neighbours: images GalleryStrip0 to GalleryStrip4 under the
            // preview's panel, held in index order.
            gallery.Thumbnails = new Image[5];
            for (int i = 0; i < gallery.Thumbnails.Length; i++)
                gallery.Thumbnails[i] = Wiring.Add<Image>("GalleryStrip" + i, gallery.ThumbnailPanel, 0);
            BuildJukebox(App<JukeboxApp>(main, LauncherAppId.Jukebox));
            App<FileViewerApp>(main, LauncherAppId.FileViewer);
            BuildMail(App<MailApp>(main, LauncherAppId.Mail));
            BuildSettings(App<SettingsApp>(main, LauncherAppId.Settings));
            var stories = App<SideStoriesApp>(main, LauncherAppId.SideStories);
            // ListWindow must run before BuildSideStories, which parents its row under the
            // ContentPanel it sets.
            ListWindow(stories, out stories.ListPanel, out stories.ContentPanel, out stories.ReadingPanel, out stories.TitlebarPrefab, out stories.BottomBarPrefab);
            BuildSideStories(stories);
            // The VM app only gets its reset text asset; the loop handles its other fields.
            App<VMApp>(main, LauncherAppId.VM).resetDDLCLinesAsset = Asset<TextAsset>("vmreset");
            foreach (LauncherApp app in main.apps)
            {
                // For each app, Share walks the app's class chain. A still-empty public or
                // [SerializeField] field typed LauncherMain gets main, and one typed
                // PostProcessVolume gets volume. Share runs before Fill, so these fields are
                // already set when Fill runs.
                Share(app, main, main.JukeboxPlayer, volume, layer);
                // Apps without a start-menu button miss in the dictionary, and TryGetValue then
                // sets notificationIcon to null.
                s_NewContentDots.TryGetValue(app.appId, out app.notificationIcon); // on the app's desktop icon
                Wiring.Fill(app, 3);
                app.notificationIcon.SetActive(false); // the new-content dot shows once the app finds something new
                // Every app is left inactive, including settings, which is switched back on just
                // after the loop.
                app.gameObject.SetActive(false);
            }

            // The settings app is active in the scene, so that its language selector wakes with it and applies the saved
            // language when the login loads the preferences; it is hidden once the scene has woken, before its first frame
            // (the selector stops listening at its first Update).
            GameObject settingsApp = main.GetApp<SettingsApp>(LauncherAppId.Settings).gameObject;
            // The settings app was deactivated by the loop, so it has to be reactivated here.
            settingsApp.SetActive(true);
            // The variable is declared as null first so the lambda can name itself and
            // unsubscribe. Only the first sceneLoaded event after the build hides the settings
            // app; later loads leave it alone.
            UnityAction<Scene, LoadSceneMode> hideSettings = null;
            SceneManager.sceneLoaded += hideSettings = (scene, mode) =>
            {
                SceneManager.sceneLoaded -= hideSettings;
                settingsApp.SetActive(false);
            };

            main.ControllerDisconnectedWindow = Wiring.Make("ControllerDisconnectedWindow", canvas).AddComponent<LauncherControllerDisconnectedUI>();
            main.ControllerDisconnectedWindow.launcherMain = main;
            Wiring.Fill(main.ControllerDisconnectedWindow, 1);
            // This Fill runs after every explicit assignment to main above.
            Wiring.Fill(main, 2);
            // Outlines belong to the game's widgets (they follow its graphics settings): the launcher's have none.
            foreach (RenpyOutlinesUI outlines in canvas.GetComponentsInChildren<RenpyOutlinesUI>(true))
                Object.DestroyImmediate(outlines.gameObject);
            // Dialogs are hidden until shown.
            main.MessageDialog.gameObject.SetActive(false);
            main.ConfirmationWindow.gameObject.SetActive(false);
            // Both ConfirmButton and OKButton call Confirm, while CancelButton calls Cancel.
            main.ConfirmationWindow.ConfirmButton.onClick.AddListener(main.ConfirmationWindow.Confirm);
            main.ConfirmationWindow.CancelButton.onClick.AddListener(main.ConfirmationWindow.Cancel);
            main.ConfirmationWindow.OKButton.onClick.AddListener(main.ConfirmationWindow.Confirm);
            main.ControllerDisconnectedWindow.gameObject.SetActive(false);
            main.LoadingScreenCanvas.SetActive(false);
        }

        /// <summary>
        /// The skip text is made a child of the skip button rather than of the app.
        /// </summary>
        static void BuildBios(BiosApp bios)
        {
            bios.label = Wiring.Add<TextMeshProUGUI>("BiosText", bios.transform, 0);
            bios.lines = Asset<TextAsset>("bios");
            bios.SkipButton = Wiring.Add<Button>("BiosSkipButton", bios.transform, 0);
            bios.SkipIntroText = Wiring.Add<TextMeshProUGUI>("BiosSkipText", bios.SkipButton.transform, 0);
        }

        /// <summary>
        /// HideOnComplete holds only the system-check text; the label and skip button are not in
        /// it.
        /// </summary>
        static void BuildBootUp(BootupApp boot)
        {
            boot.label = Wiring.Add<TextMeshProUGUI>("BootText", boot.transform, 0);
            boot.linesAsset = Asset<TextAsset>("boot");
            boot.SkipButton = Wiring.Add<Button>("BootSkipButton", boot.transform, 0);
            boot.skipIntroText = Wiring.Add<TextMeshProUGUI>("BootSkipText", boot.SkipButton.transform, 0);
            boot.checkSystemText = Wiring.Add<TextMeshProUGUI>("SystemCheckText", boot.transform, 0);
            boot.HideOnComplete = new[] { boot.checkSystemText.gameObject };
        }

        static void BuildLogin(LoginApp login)
        {
            login.label = Wiring.Add<TextMeshProUGUI>("LoginText", login.transform, 0);
            login.NoEffectsCanvas = Wiring.Add<Canvas>("LoginCanvas", login.transform, 0);
            // The CanvasGroup sits on the same object as the NoEffectsCanvas.
            login.NoEffectsCanvas.gameObject.AddComponent<CanvasGroup>();
        }

        // The desktop with its start menu: one button per entry, wired as the scene wires them. Returns the game's button.
        static Selectable BuildDesktop(DesktopApp desktop)
        {
            // The start menu, its item canvas, the start button, the clock and the selection area
            // are all under DesktopDesktop. FadePanel is a direct child of the app.
            desktop.DesktopDesktop = Wiring.Make("Desktop", desktop.transform);
            Transform startMenu = Wiring.Make("StartMenu", desktop.DesktopDesktop.transform).transform;
            desktop.StartMenuBackground = Wiring.Add<Image>("StartMenuBackground", startMenu, 0);
            desktop.StartMenuItemCanvas = Wiring.Add<Canvas>("StartMenuItems", desktop.DesktopDesktop.transform, 0);
            desktop.StartMenuItemCanvas.gameObject.AddComponent<CanvasGroup>();
            desktop.StartButtonColouredBg = Wiring.Add<Image>("StartButton", desktop.DesktopDesktop.transform, 0);
            desktop.StartButtonColouredBg.gameObject.AddComponent<Button>();
            desktop.ClockText = Wiring.Add<TextMeshProUGUI>("Clock", desktop.DesktopDesktop.transform, 0);
            // A DesktopBoxDraw with a SelectionBox image as its child.
            var box = Wiring.Make("DesktopArea", desktop.DesktopDesktop.transform).AddComponent<DesktopBoxDraw>();
            Wiring.Add<Image>("SelectionBox", box.transform, 0);
            desktop.FadePanel = Wiring.Add<Image>("FadePanel", desktop.transform, 0);
            desktop.FadePanel.gameObject.AddComponent<Button>();

            Transform items = desktop.StartMenuItemCanvas.transform;
            // The list order sets three things: the order of desktop.ButtonStrings and
            // desktop.ButtonTexts, which MenuButton appends to, the wrap-around navigation below,
            // and which button is returned. SettingsButton is assigned inside the initializer.
            var buttons = new List<StartMenuButton>
            {
                MenuButton(desktop, items, "Game", "Play the game", desktop.LaunchDDLC, LauncherAppId.DokiDoki),
                MenuButton(desktop, items, "SideStories", "Side Stories", desktop.LaunchSideStory, LauncherAppId.SideStories),
                MenuButton(desktop, items, "Mail", "Mail", desktop.LaunchMail, LauncherAppId.Mail),
                MenuButton(desktop, items, "Files", "Files", desktop.LaunchFileBrowser, LauncherAppId.FileBrowser),
                MenuButton(desktop, items, "Gallery", "Gallery", desktop.LaunchGallery, LauncherAppId.Gallery),
                MenuButton(desktop, items, "Jukebox", "Jukebox", desktop.LaunchJukebox, LauncherAppId.Jukebox),
                (desktop.SettingsButton = MenuButton(desktop, items, "Settings", "Settings", desktop.LaunchSettings, LauncherAppId.Settings)),
                MenuButton(desktop, items, "Quit", "Quit", desktop.QuitLauncher, LauncherAppId.None),
            };
            // The last entry is the Quit button.
            desktop.QuitButton = buttons[buttons.Count - 1].gameObject;
            // Up and down wrap around the menu. With 8 buttons, button 0 goes up to (0+8-1)%8 = 7
            // (Quit) and button 7 goes down to (7+1)%8 = 0 (Game). Count is added before
            // subtracting because C#'s % keeps a negative sign.
            for (int i = 0; i < buttons.Count; i++)
            {
                var nav = new Navigation { mode = Navigation.Mode.Explicit };
                nav.selectOnUp = buttons[(i + buttons.Count - 1) % buttons.Count];
                nav.selectOnDown = buttons[(i + 1) % buttons.Count];
                buttons[i].navigation = nav;
            }
            // This is the "Game" button.
            return buttons[0];
        }

        // A start-menu button with its app's icon and the app's new-content dot on it.
        static StartMenuButton MenuButton(DesktopApp desktop, Transform parent, string name, string label, UnityAction action, LauncherAppId app)
        {
            // Child names are built from the name, for example "MailButton", "MailIcon",
            // "MailLabel" and "MailNewContent".
            var go = Wiring.Make(name + "Button", parent);
            go.AddComponent<Image>();
            var button = go.AddComponent<StartMenuButton>();
            button.Icon = Wiring.Add<Image>(name + "Icon", go.transform, 0);
            button.IconHighlight = Wiring.Add<Image>(name + "IconHighlight", go.transform, 0);
            button.Text = Wiring.Add<TextMeshProUGUI>(name + "Label", go.transform, 0);
            // A later button for the same app would replace the earlier dot.
            s_NewContentDots[app] = Wiring.Add<Image>(name + "NewContent", go.transform, 0).gameObject;
            button.onClick.AddListener(action);
            // The label and its text object are appended in the same call, so index i in
            // ButtonStrings matches index i in ButtonTexts.
            desktop.ButtonStrings.Add(label);
            desktop.ButtonTexts.Add(button.Text);
            return button;
        }

        // A list window with a reading panel beside the list, as the mail and side stories apps lay theirs out.
        static void ListWindow(WindowedLauncherApp app, out GameObject list, out GameObject content, out GameObject reading,
            out GameObject titlebar, out GameObject bottomBar)
        {
            // Names come from the enum's ToString, so the mail app yields "MailWindow",
            // "MailList", "MailListContent" and so on. App must already have set appId.
            app.Window = Wiring.Make(app.appId + "Window", app.transform);
            list = Wiring.Make(app.appId + "List", app.Window.transform);
            content = Wiring.Make(app.appId + "ListContent", list.transform);
            reading = Wiring.Make(app.appId + "ReadingPanel", app.Window.transform);
            reading.AddComponent<CanvasGroup>();
            // The app is passed as owner, so fields of the prefab's components whose type the app
            // fits are pointed at the app.
            titlebar = Prefab(app.appId + "Titlebar", app, typeof(MailTitlebarComponent), typeof(WindowBarTextRefresher));
            bottomBar = Prefab(app.appId + "BottomBar", app, typeof(BottomBarComponent), typeof(WindowBarTextRefresher));
        }

        // One row: the side story (unlocked by "sidestory1") and the test entry that opens the VM terminal.
        static void BuildSideStories(SideStoriesApp stories)
        {
            // The row is parented under the ContentPanel that ListWindow set up.
            var row = Wiring.Make("SideStoryRow", stories.ContentPanel.transform).AddComponent<SideStoryInfoComponent>();
            row.UnlockName1 = "sidestory1";
            row.RenpyLabel1 = "launchb_sidestory";
            // Button1 leads to label "launchb_sidestory", gated by "sidestory1". Button2 leads to
            // "testvm", with no unlock name set.
            row.RenpyLabel2 = "testvm";
            row.Button1 = Wiring.Add<Button>("SideStory1", row.transform, 0);
            row.Button2 = Wiring.Add<Button>("SideStory2", row.transform, 0);
            foreach (Button button in new[] { row.Button1, row.Button2 })
                Wiring.Add<Image>(button.name + "Selected", button.transform, 0); // child 0: the selection frame
            row.ButtonImage1 = Wiring.Add<Image>("SideStory1Image", row.Button1.transform, 0);
            row.ButtonImage2 = Wiring.Add<Image>("SideStory2Image", row.Button2.transform, 0);
            Wiring.Fill(row, 1);
            // The app gets exactly one row.
            stories.SideStoryInfoComponents = new[] { row };
        }

        static void BuildMail(MailApp mail)
        {
            // The five out fields are filled before the prefabs that follow.
            ListWindow(mail, out mail.ListPanel, out mail.ContentPanel, out mail.ReadingPanel, out mail.TitlebarPrefab, out mail.BottomBarPrefab);
            // This prefab is separate from the ReadingPanel that ListWindow set up.
            mail.ReadingPanelPrefab = Prefab("MailReading", mail, typeof(ReadingPanelComponent));
            mail.ItemPrefab = Prefab("MailItem", mail, typeof(Button), typeof(MailItemComponent));
            var item = mail.ItemPrefab.GetComponent<MailItemComponent>();
            // The item's ButtonComponent is the Button on the prefab's own object. The SceneCall
            // lets each copy call OnButtonClicked on its own item.
            item.ButtonComponent = item.GetComponent<Button>();
            SceneCall.Add(item.ButtonComponent, item, nameof(MailItemComponent.OnButtonClicked));
        }

        static void BuildFileBrowser(FileBrowserApp files)
        {
            files.Window = Wiring.Make("FilesWindow", files.transform);
            files.ListParentPanel = Wiring.Make("FilesPanel", files.Window.transform);
            files.HeaderBarPrefab = Prefab("FilesHeader", files, typeof(HeaderBarComponent), typeof(WindowBarTextRefresher));
            var header = files.HeaderBarPrefab.GetComponent<HeaderBarComponent>();
            header.BackButton = null; // the close button turns into "back" inside a folder
            header.CloseButton = Wiring.Add<AppActionButtonExtension>("Close", header.transform, 0);
            Wiring.Add<TextMeshProUGUI>("CloseText", header.CloseButton.transform, 0);
            // The breadcrumbs' children: the root's mark (here the divider), then one entry per folder.
            Object.DestroyImmediate(header.FolderBreadcrumbs.FileEntryPrefab);
            // The entry prefab that Fill gave the breadcrumbs is destroyed and replaced with one
            // carrying a FilePathEntry.
            header.FolderBreadcrumbs.FileEntryPrefab = Prefab("FilesPathEntry", files, typeof(FilePathEntry));
            // The file list is a prefab made of a CanvasGroup and a FileListComponent on one
            // object.
            files.FileListPanel = Prefab("FilesList", files, typeof(CanvasGroup), typeof(FileListComponent));
            files.BottomBarPrefab = Prefab("FilesBottomBar", files, typeof(FileBrowserBottomBarComponent), typeof(WindowBarTextRefresher));
            files.FileBrowserButtonPrefab = Prefab("FilesEntry", files, typeof(FileBrowserButton));
        }

        static void BuildJukebox(JukeboxApp jukebox)
        {
            jukebox.InfoPanelPrefab = Prefab("JukeboxInfo", jukebox, typeof(JukeboxInfoPanelComponent), typeof(WindowBarTextRefresher));
            jukebox.TitleBarPrefab = Prefab("JukeboxTitlebar", jukebox, typeof(WindowBarTextRefresher));
            Wiring.Add<Button>("JukeboxMenu", jukebox.TitleBarPrefab.transform, 0);
            jukebox.PlaylistScrollviews = new[]
            {
                Wiring.Add<ScrollRect>("AllTracks", jukebox.transform), Wiring.Add<ScrollRect>("CustomPlaylist", jukebox.transform),
            };
            // Index 0 is all tracks and index 1 is the custom playlist, matching
            // PlaylistScrollviews.
            jukebox.PlayListParents = new[] { jukebox.PlaylistScrollviews[0].gameObject, jukebox.PlaylistScrollviews[1].gameObject };
            foreach (ScrollRect list in jukebox.PlaylistScrollviews)
                list.content = Wiring.Make(list.name + "Content", list.transform).AddComponent<RectTransform>();
            // The SceneCall makes each copied row call OnClicked on its own TrackListingEntry.
            var track = (jukebox.DesktopTrackListingPrefab = Prefab("JukeboxTrack", jukebox, typeof(Button), typeof(TrackListingEntry))).GetComponent<TrackListingEntry>();
            SceneCall.Add(track.GetComponent<Button>(), track, nameof(TrackListingEntry.OnClicked));
            track.tag = "TrackListingEntry"; // the app tells a row and its buttons by it
            // The lowercase fields are moved under the uppercase buttons. Passing false keeps
            // their local position, size and scale unchanged after the move.
            track.addToPlaylistButton.transform.SetParent(track.AddToPlaylistButton.transform, false); // labels on their buttons
            track.removeFromPlaylistButton.transform.SetParent(track.RemoveFromPlaylistButton.transform, false);
            jukebox.BlankPanel = Prefab("JukeboxBlank", jukebox, typeof(Image));
            jukebox.PlaySprites = new[] { Asset<Sprite>("play"), Asset<Sprite>("play_highlight") };
            jukebox.PauseSprites = new[] { Asset<Sprite>("pause"), Asset<Sprite>("pause_highlight") };
            // The playlists' tabs.
            Button all = Wiring.Add<Button>("AllSongsToggle", jukebox.transform, 0), custom = Wiring.Add<Button>("CustomSongsToggle", jukebox.transform, 0);
            // Each tab button has one listener, and the buttons are then stored on the app.
            all.onClick.AddListener(jukebox.ShowAllTracks);
            custom.onClick.AddListener(jukebox.ShowCustomPlaylist);
            jukebox.AllSongsToggle = all;
            jukebox.CustomSongsToggle = custom;
        }

        static void BuildSettings(SettingsApp settings)
        {
            settings.TitlebarPrefab = Prefab("SettingsTitlebar", settings, typeof(WindowBarTextRefresher));
            Wiring.Add<Button>("SettingsClose", settings.TitlebarPrefab.transform, 0);
            // The volume panel is built directly under s_Prefabs instead of through Prefab, so no
            // Share step runs on it. Fill runs only after both sliders are wired.
            var volume = Wiring.Make("SettingsVolume", s_Prefabs).AddComponent<VolumePanelComponent>();
            volume.MusicVolumeSlider = Wiring.Make("MusicVolume", volume.transform).AddComponent<RenpySliderUI>();
            volume.SoundVolumeSlider = Wiring.Make("SoundVolume", volume.transform).AddComponent<RenpySliderUI>();
            // Each slider gets its Slider and its text as children, named from the slider, for
            // example "MusicVolumeSlider".
            foreach (RenpySliderUI slider in new[] { volume.MusicVolumeSlider, volume.SoundVolumeSlider })
            {
                slider.slider = Wiring.Add<Slider>(slider.name + "Slider", slider.transform, 0);
                slider.textObject = Wiring.Add<TextMeshProUGUI>(slider.name + "Text", slider.transform, 0);
            }
            Wiring.Fill(volume, 1);
            settings.VolumePanelPrefab = volume.gameObject;
            var fullscreen = Wiring.Make("Fullscreen", settings.transform).AddComponent<RenpyToggleButtonUI>();
            fullscreen.toggleObject = Wiring.Add<Toggle>("FullscreenToggle", fullscreen.transform, 0);
            fullscreen.textObject = Wiring.Add<TextMeshProUGUI>("FullscreenText", fullscreen.transform, 0);
            settings.Toggles.Add(fullscreen);
            // The second toggle is made by Wiring.Add, not wired by hand like the fullscreen one.
            settings.Toggles.Add(Wiring.Add<RenpyToggleButtonUI>("DeveloperCommentary", settings.transform, 1));
            settings.resolutionSelector = Wiring.Make("Resolution", settings.transform).AddComponent<UISelector>();
            // The items provider is a ScriptableObject instance created in code, not loaded as an
            // asset.
            settings.resolutionSelector.itemsProvider = ScriptableObject.CreateInstance<ResolutionSelectorProvider>();
            Wiring.Fill(settings.resolutionSelector, 1);
            settings.vsyncToggle = Wiring.Add<Toggle>("VSync", settings.transform, 0);
            var vsync = settings.vsyncToggle.gameObject.AddComponent<VSyncSetter>();
            vsync.toggle = settings.vsyncToggle;
            settings.vsyncToggle.onValueChanged.AddListener(vsync.ToggleValueChanged);
            // Up goes to the fullscreen toggle assigned above, and down goes to the resolution
            // selector's selectable, read after its Fill.
            settings.vsyncToggle.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = fullscreen.toggleObject, selectOnDown = settings.resolutionSelector.GetSelectable() };
            settings.languageSelector = Wiring.Make("Language", settings.transform).AddComponent<LanguageSelector>();
            settings.languageApplyButton = Wiring.Add<Button>("LanguageApply", settings.languageSelector.transform, 0);
            settings.languageSelector.applyButton = settings.languageApplyButton.gameObject;
            // The apply button is both stored on the selector and wired to ApplyLanguageChange.
            settings.languageApplyButton.onClick.AddListener(settings.languageSelector.ApplyLanguageChange);
            Wiring.Fill(settings.languageSelector, 1);
            Wiring.Add<Button>("SettingsQuit", settings.transform, 0).onClick.AddListener(settings.QuitLauncher);
        }

        // A prefab: an object under the inactive holder with the given components, their references to the owner's
        // type pointing at the owner and the others filled.
        static GameObject Prefab(string name, Component owner, params System.Type[] components)
        {
            // The object is parented under s_Prefabs, which must already be set.
            var go = Wiring.Make(name, s_Prefabs);
            foreach (System.Type type in components)
                go.AddComponent(type);
            // The components just added are visited, along with any other MonoBehaviours the
            // object already had. Each one gets Share with the owner and then Fill.
            foreach (MonoBehaviour component in go.GetComponents<MonoBehaviour>())
            {
                Share(component, owner);
                Wiring.Fill(component, 2);
            }
            return go;
        }

        static T App<T>(LauncherMain main, LauncherAppId id) where T : LauncherApp
        {
            // The object is named after the id, for example "Mail", and parented under main.
            var app = Wiring.Make(id.ToString(), main.transform).AddComponent<T>();
            app.gameObject.AddComponent<Canvas>();
            // appId is set before the app joins main.apps; ListWindow later builds names from it.
            app.appId = id;
            main.apps.Add(app);
            return app;
        }

        // Points every empty serialised reference of target that one of the shared objects fits at that object.
        static void Share(Component target, params Object[] shared)
        {
            // The walk goes from the concrete type up to, but not including, MonoBehaviour.
            // DeclaredOnly reads each level's own fields, so private fields of base classes are
            // reached once each.
            for (System.Type type = target.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && field.GetValue(target) as Object == null)
                        foreach (Object o in shared)
                            if (field.FieldType.IsInstanceOfType(o))
                                field.SetValue(target, o);
        }

        static Camera MakeCamera(string name)
        {
            var go = Wiring.Make(name);
            // Both scenes tag their camera "MainCamera", the tag that Camera.main looks up.
            go.tag = "MainCamera";
            return go.AddComponent<Camera>();
        }

        // A root canvas covering the screen.
        static RectTransform MakeCanvas(string name)
        {
            var go = Wiring.Make(name);
            RectTransform rect = go.AddComponent<RectTransform>();
            // Anchors spanning 0 to 1 with a zero sizeDelta make the rect match its parent
            // exactly.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            go.AddComponent<Canvas>();
            go.AddComponent<CanvasScaler>();
            return rect;
        }
    }

    // A button's call wired in the scene: Unity keeps such calls in a prefab and points them at the copy, while
    // listeners added in code are not copied.
    public class SceneCall : MonoBehaviour
    {
        /// <summary>
        /// Both fields are public, so they are serialized and copied along with the object.
        /// </summary>
        public Component Target;
        public string Method;

        /// <summary>
        /// The button's object carries this component, and Awake later looks that button up again
        /// with GetComponent.
        /// </summary>
        public static void Add(Button button, Component target, string method)
        {
            var call = button.gameObject.AddComponent<SceneCall>();
            call.Target = target;
            call.Method = method;
        }

        void Awake()
        {
            // Awake only runs once the object is active in the hierarchy, so originals under the
            // inactive holder never add the listener, while each active copy adds its own. On each
            // click, GetMethod looks up the public method by name and invokes it with no
            // arguments.
            GetComponent<Button>().onClick.AddListener(() => Target.GetType().GetMethod(Method).Invoke(Target, null));
        }
    }
}
