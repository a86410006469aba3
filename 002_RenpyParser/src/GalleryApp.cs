/*
 * Runs a launcher window that shows configured gallery entries as a scrolling grid of section
 * thumbnails, a preview with a strip of neighbouring images, and a fullscreen view.
 * PerformAppStart loads the thumbnail and image asset bundles and caches one thumbnail sprite per
 * entry. It then groups entries by section, builds an ordered list of unlocked entries and
 * instantiates one section prefab per group. Each OnAppUpdate call advances the start and close
 * sequence and sends input to either thumbnail selection or preview input. Grow and shrink tween
 * flows move a transition image between views, turning input off while they run. The last close
 * time and the chosen wallpaper entry are saved, and OnDisable releases the bundles and caches
 * built at start.
 */
using RenpyLauncher;
using RenPyParser;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityPS;

public class GalleryApp : WindowedLauncherApp
{
    /// <summary>
    /// Section names compared with entry.Section: Poems entries load their thumbnails through the
    /// localised sprite provider, and both Poems and Secrets entries load their full images that
    /// way.
    /// </summary>
    static readonly string POEMS = "Poems";
	static readonly string SECRETS = "Secrets";

    /// <summary>
    /// Source of every entry; the order of GalleryEntries sets the order of entries within a
    /// section and so the order of the unlocked list.
    /// </summary>
    public GalleryConfiguration GalleryConfiguration;

    public GameObject ThumbnailView;

    public GameObject ThumbnailSectionPrefab;
    public GameObject MobileThumbnailSectionPrefab;
    /// <summary>
    /// The section prefab that SetupThumbnailView instantiates, picked by platform in both Start
    /// and PerformAppStart.
    /// </summary>
    protected GameObject m_ThumbnailSectionPrefab;

    public GameObject TitlebarPrefab;
    public GameObject MobileTitlebarPrefab;

    public RectTransform TitlebarParent;
    public RectTransform SceneListRectTransform;

    public GameObject BottomBar;
    public GameObject PreviewBottomBar;
    public GameObject MobilePreviewBottomBar;

    public ScrollRect ThumbnailScrollView;
    public Transform ThumbnailScrollArea;

    public GameObject FullScreen;
    public Image FullScreenImage;
    public Image FullScreenBackgroundImage;
    public Image FullScreenTransitionImage;

    public GameObject PreviewView;
    public Image PreviewImage;
    public Image PreviewTransitionImage;

    public TextMeshProUGUI SceneDescription;
    public TextMeshProUGUI UnlockCondition;

    /// <summary>
    /// Image slots of the preview strip; the middle slot holds the current image and its neighbours
    /// sit on either side, so ShowPreviewImage needs at least three slots to read middle-1 and
    /// middle+1.
    /// </summary>
    public Image[] Thumbnails;

    public Transform ThumbnailPanel;

    /// <summary>
    /// Index into m_UnlockedImages, not into GalleryEntries; ShowPreviewImage writes it through the
    /// TryGetValue out parameter, and the navigation methods step it.
    /// </summary>
    int m_CurrentImageIndex = 0;

    /// <summary>
    /// Time and scroll position captured whenever the controller selection changes; UIHelper lerps
    /// from this position, starting at this time, toward the selected thumbnail.
    /// </summary>
    float m_LastSelectedThumbnailTime;

    Vector2 m_LastScrollPosition;

    /// <summary>
    /// One sprite per EntryId, filled in PerformAppStart; Dictionary.Add throws on a repeated
    /// EntryId, so OnDisable must clear this before the next start.
    /// </summary>
    Dictionary<string, Sprite> m_Thumbnails = new Dictionary<string, Sprite>();

    /// <summary>
    /// EntryId of the entry last confirmed as wallpaper, persisted by SaveLauncher and compared in
    /// ConfirmWallpaper to skip re-applying the same image.
    /// </summary>
    string m_WallpaperId = "";

    public string CustomWallpaperId { get { return m_WallpaperId; } }

    public Image FadePanel;

    public GameObject PreviousImageButton;
    public GameObject NextImageButton;
    public TMP_Text WallpaperButtonText;

	/// <summary>
	/// Tweens that slide ThumbnailPanel one or two steps, built lazily by SetupMovementTweens and
	/// replayed rather than recreated.
	/// </summary>
	GoTween m_MoveNextImage_x2;
    GoTween m_MoveNextImage;
    GoTween m_MovePreviousImage;
	GoTween m_MovePreviousImage_x2;
    /// <summary>
    /// One step moves the panel 218 units in 0.075 s; the x2 tweens move 436 units in 0.15 s.
    /// </summary>
    const float k_MoveAnimTime = 0.075f;
    const float k_MoveOffset = 218.0f;

    const float k_LargeImageGrowDuration = 0.3f;
    const float k_LargeImageShrinkDuration = 0.3f;

    const float k_FullscreenGrowDuration = 0.25f;
    const float k_FullscreenShrinkDuration = 0.25f;

    GoTweenFlow m_FullscreenGrowFlow;
    GoTweenFlow m_FullscreenShrinkFlow;
    GoTweenFlow m_LargeImageGrowFlow;
    GoTweenFlow m_LargeImageShrinkFlow;

    static Color s_BlackNoAlpha = new Color(0.0f, 0.0f, 0.0f, 0.0f);
    static Color s_BlackFullAlpha = new Color(0.0f, 0.0f, 0.0f, 1.0f);
    static Color s_WhiteNoAlpha = new Color(1.0f, 1.0f, 1.0f, 0.0f);
    static Color s_WhiteFullAlpha = new Color(1.0f, 1.0f, 1.0f, 1.0f);

    /// <summary>
    /// Section name mapped to its entries in configuration order; rebuilt from scratch by each
    /// PopulateGallery call.
    /// </summary>
    Dictionary<string, List<GalleryConfiguration.GalleryEntry>> m_GallerySections;
    /// <summary>
    /// Unlocked entries flattened across sections in the order the sections dictionary is
    /// enumerated, which is the order the preview's previous and next buttons step through.
    /// </summary>
    List<GalleryConfiguration.GalleryEntry> m_UnlockedImages;
    /// <summary>
    /// EntryId mapped to its position in m_UnlockedImages, so a thumbnail id can be turned into a
    /// navigation index.
    /// </summary>
    Dictionary<string, int> m_UnlockedImageLookup;

    Selectable m_SelectedThumbnail;

    /// <summary>
    /// Set by SetCurrentView and cleared at the end of the input branch of OnAppUpdate, so the
    /// update after a view change skips both the close request and preview input and one press
    /// can't act twice.
    /// </summary>
    bool m_ChangedViewThisFrame = false;
    bool m_IsCurrentWallpaper;

    /// <summary>
    /// m_enablingInput is set by the wallpaper dialog callbacks and promoted to m_inputEnabled only
    /// at the end of OnAppUpdate, after input has been handled for that frame.
    /// </summary>
    bool m_inputEnabled = false;
    bool m_enablingInput = false;

    /// <summary>
    /// UTC file time of the last close; unlocks completed at or after it make the notification icon
    /// show, and sections get it to decide which thumbnails are new.
    /// </summary>
    long m_LastTimeViewed = 0;

    /// <summary>
    /// True from PerformAppStart until OnAppUpdate finishes the start sequence; while set, no
    /// gallery input is handled.
    /// </summary>
    bool m_Opening = false;

    AssetBundle m_ThumbnailBundle;
    AssetBundle m_ImagesBundle;
    /// <summary>
    /// Bundles other than the two gallery bundles, keyed by the FNV-1a hash of the bundle name; may
    /// also hold the launcher's wallpaper bundle, which OnDisable leaves loaded.
    /// </summary>
    Dictionary<uint, AssetBundle> m_OtherAssetBundles = new Dictionary<uint, AssetBundle>();

    /// <summary>
    /// Ids returned by AddButtonToCheck in ConfigureInput; TearDownInput removes them, so each
    /// start must be paired with a close.
    /// </summary>
    int m_FullScreenInputId;
    int m_GalleryBackInputId;
    int m_SetWallpaperId;

    enum CurrentView
    {
        Thumbnails,
        Preview,
        FullScreen
    }

    RectTransform m_SceneInfo;

    GoTweenFlow m_GalleryAppStartFlow;
    GoTweenFlow m_GalleryAppCloseFlow;

    public const string GalleryImageAssetBundleName = "gallery_images";
    public const string GalleryThumbnailAssetBundleName = "gallery_thumbnails";

    /// <summary>
    /// Filled by GetDesktopApp during Start; SetFullScreenImages reads its CustomWallpaper sprite,
    /// so Start must run before any image is shown.
    /// </summary>
    DesktopApp dA = null;

    public void Awake()
    {
    }

    [Header("Localization")]
    public TextMeshProUGUI mobileClose;
    public TextMeshProUGUI mobileBack;
    public TextMeshProUGUI navigationBack;
    public TextMeshProUGUI navigationFullscreen;
    WindowBarTextRefresher m_bottomBarTextRefresher;
    WindowBarTextRefresher m_previewBottomBarTextRefresher;
    WindowBarTextRefresher m_mobileBottomBarTextRefresher;
    WindowBarTextRefresher m_titlebarTextRefresher;

    /// <summary>
    /// Sets the two mobile labels directly and asks every bar refresher to redraw; a refresher is
    /// null until Start has fetched it, hence the checks, and the method runs again on each input
    /// modality change.
    /// </summary>
    private void SetupLocalization()
    {
        string backString = Renpy.Text.GetLocalisedString("Back");
        mobileClose.text = Renpy.Text.GetLocalisedString("Close");
        mobileBack.text = backString;

		if (m_bottomBarTextRefresher != null)
			m_bottomBarTextRefresher.RefreshText();
		if (m_titlebarTextRefresher != null)
			m_titlebarTextRefresher.RefreshText();
		if (m_previewBottomBarTextRefresher != null)
			m_previewBottomBarTextRefresher.RefreshText();
		if (m_mobileBottomBarTextRefresher != null)
			m_mobileBottomBarTextRefresher.RefreshText();
	}

    /// <summary>
    /// Scans the launcher's apps only while the field is unset by Unity's object test; if several
    /// are DesktopApp, the last one in the list is kept.
    /// </summary>
    public void GetDesktopApp()
    {
        if (!dA)
        {
            foreach (LauncherApp l in Renpy.LauncherMain.apps)
            {
                if (l is DesktopApp)
                {
                    dA = l as DesktopApp;
                }
            }
        }
    }

    [Header("Debug")]
    public bool SkipUnlockChecks = false;
    /// <summary>
    /// Lays out the window once per platform. Mobile insets the window, swaps in the mobile section
    /// prefab and title bar, pads the list, shortens the scroll view and shows only the mobile
    /// preview bar. Desktop uses the regular title bar and different preview offsets. Both wire the
    /// title bar button to Quit and register for modality changes.
    /// </summary>
    public void Start()
    {
        RenpyInputManager.Instance.ModalityChangedEvent += RefreshButtonText;
        GetDesktopApp();

        var tr = Window.transform as RectTransform;

        m_ThumbnailSectionPrefab = ThumbnailSectionPrefab;
        var bottomBarTransform = BottomBar.transform;

        if (LauncherMain.IsMobileVersion())
        {
            // Offsets of (80,20) and (-80,-20) leave 80 units at each side and 20 at top and
            // bottom; in a 1920x1080 parent the window becomes 1760x1040.
            tr.offsetMin = new Vector2(80.0f, 20.0f);
            tr.offsetMax = new Vector2(-80.0f, -20.0f);
            m_ThumbnailSectionPrefab = MobileThumbnailSectionPrefab;

            // Adds 48 units of horizontal padding to the list layout on mobile so sections don't
            // touch the window edge.
            var vlg = ThumbnailScrollArea.GetComponent<VerticalLayoutGroup>();
            vlg.padding.left = 48;
            vlg.padding.right = 48;

            var newTitleBar = Instantiate(MobileTitlebarPrefab, TitlebarParent);
            m_titlebarTextRefresher = newTitleBar.GetComponent<WindowBarTextRefresher>();
            var titleButton = newTitleBar.GetComponentInChildren<Button>();
            titleButton.onClick.AddListener(Quit);

            // Leaves 120 units free at the top of the scroll view, the space used by the mobile
            // title bar.
            var sv = ThumbnailScrollView.transform as RectTransform;
            sv.offsetMin = new Vector2(0.0f, 0.0f);
            sv.offsetMax = new Vector2(0.0f, -120.0f);

            BottomBar.SetActive(false);
            PreviewBottomBar.SetActive(false);
            MobilePreviewBottomBar.SetActive(true);

            var previewTransform = PreviewView.transform;

            var pi = PreviewImage.gameObject.transform as RectTransform;
            var pti = PreviewTransitionImage.gameObject.transform as RectTransform;
            pi.offsetMin = new Vector2(0.0f, 160.0f);
            pi.offsetMax = new Vector2(0.0f, -30.0f);

            // The transition image copies every layout value of the preview image so that, when a
            // grow flow tweens its anchoredPosition to the preview's, it lands exactly on the
            // preview rect.
            pti.anchorMin = pi.anchorMin;
            pti.anchorMax = pi.anchorMax;
            pti.anchoredPosition = pi.anchoredPosition;
            pti.sizeDelta = pi.sizeDelta;
            pti.offsetMin = pi.offsetMin;
            pti.offsetMax = pi.offsetMax;
            SceneListRectTransform.anchoredPosition = new Vector2(0.0f, 20.0f);
        }
        else
        {
            var newTitleBar = Instantiate(TitlebarPrefab, TitlebarParent);
            m_titlebarTextRefresher = newTitleBar.GetComponent<WindowBarTextRefresher>();
            var titleButton = newTitleBar.GetComponentInChildren<Button>();
            titleButton.onClick.AddListener(Quit);

            SceneListRectTransform.anchoredPosition = new Vector2(0.0f, 110.0f);
            var previewTransform = PreviewView.transform;

            var pi = PreviewImage.gameObject.transform as RectTransform;
            var pti = PreviewTransitionImage.gameObject.transform as RectTransform;
            pi.offsetMin = new Vector2(0.0f, 250.0f);
            pi.offsetMax = new Vector2(0.0f, -30.0f);
            pti.anchorMin = pi.anchorMin;
            pti.anchorMax = pi.anchorMax;
            pti.anchoredPosition = pi.anchoredPosition;
            pti.sizeDelta = pi.sizeDelta;
            pti.offsetMin = pi.offsetMin;
            pti.offsetMax = pi.offsetMax;
        }
        // Fetched after the branch because all three bar objects exist on both platforms, even
        // though mobile deactivates two of them.
        m_bottomBarTextRefresher = BottomBar.GetComponent<WindowBarTextRefresher>();
        m_previewBottomBarTextRefresher = PreviewBottomBar.GetComponent<WindowBarTextRefresher>();
        m_mobileBottomBarTextRefresher = MobilePreviewBottomBar.GetComponent<WindowBarTextRefresher>();

        // Mirrors the window's final offsets into WindowRectTransform so the open and close flows
        // animate the same rect.
        WindowRectTransform.offsetMin = tr.offsetMin;
        WindowRectTransform.offsetMax = tr.offsetMax;

        // The parent of the description text; ShowPreviewImage hides it when an entry has neither
        // description nor unlock condition.
        m_SceneInfo = (SceneDescription.transform.parent).GetComponent<RectTransform>();
    }

    public override void OnAppStart()
    {
        base.OnAppStart();
    }

    /// <summary>
    /// The order matters: input ids are registered first and every view is hidden, then the bundles
    /// and thumbnail sprites are loaded. The sections are grouped before the unlocked order is
    /// built, and SetupThumbnailView needs both the sections and the sprites. Finally the base
    /// start routine runs as its own coroutine under the same id.
    /// </summary>
    public override IEnumerator PerformAppStart(CoroutineID id)
    {
        m_Opening = true;

        // Input is enabled here, but m_Opening keeps OnAppUpdate from handling it until the start
        // sequence completes.
        m_inputEnabled = true;
        m_enablingInput = false;

        if (LauncherMain.IsMobileVersion())
        {
            m_ThumbnailSectionPrefab = MobileThumbnailSectionPrefab;
        }
        else
        {
            m_ThumbnailSectionPrefab = ThumbnailSectionPrefab;
        }

        ConfigureInput();

        if (LauncherMain.IsMobileVersion())
        {
            var tr = Window.transform as RectTransform;
            tr.offsetMin = new Vector2(80.0f, 20.0f);
            tr.offsetMax = new Vector2(-80.0f, -20.0f);
            WindowRectTransform.offsetMin = tr.offsetMin;
            WindowRectTransform.offsetMax = tr.offsetMax;
        }

        PreviewView.SetActive(false);
        ThumbnailView.SetActive(false);
        FullScreen.gameObject.SetActive(false);

        // Thumbnails always come from their own bundle, held until OnDisable.
        m_ThumbnailBundle = RenPyParser.AssetManagement.ActiveAssetBundles.PerformLoadBundle(GalleryThumbnailAssetBundleName);

        // When the wallpaper already comes from the gallery image bundle, that loaded bundle is
        // reused instead of loading the same bundle a second time.
        if (WallpaperIsImageBundle)
        {
            m_ImagesBundle = Renpy.LauncherMain.WallpaperAssetBundle;
        }

        // A wallpaper from any other bundle is registered under its name hash so
        // FetchAssetBundleForFullScreenImage finds it without loading it again.
        if (WallpaperIsOtherBundle)
        {
			uint hash = UnityPS.HashUtility.FNV_1a(Renpy.LauncherMain.WallpaperAssetBundle.name);
            m_OtherAssetBundles[hash] = Renpy.LauncherMain.WallpaperAssetBundle;
        }

        if (m_ImagesBundle == null) // we're not using the wallpaper bundle
        {
            m_ImagesBundle = RenPyParser.AssetManagement.ActiveAssetBundles.PerformLoadBundle(GalleryImageAssetBundleName);
        }

        for (int i = 0; i < GalleryConfiguration.GalleryEntries.Count; i++)
        {
            var entry = GalleryConfiguration.GalleryEntries[i];

            // Poems thumbnails are resolved through the localised provider; every other section
            // loads the referenced sprite straight from the thumbnail bundle.
            if (entry.Section == POEMS)
            {
                m_Thumbnails.Add(entry.EntryId, GalleryLocalisedSpriteProvider.GetLocalisedSprite(m_ThumbnailBundle, entry.ImageThumbnailRef));
            }
            else
            {
                m_Thumbnails.Add(entry.EntryId, entry.ImageThumbnailRef.Load(m_ThumbnailBundle));
            }
        }

        SetupLocalization();

        // Default to being on the thumbnail view
		SetCurrentView(CurrentView.Thumbnails);

        // Grouping must precede the unlocked order and the section views, since both read
        // m_GallerySections.
        PopulateGallery();
        BuildUnlockedImagesOrder();
        SetupThumbnailView();
        // The base start routine runs separately; this routine only yields once after starting it.
        CoroutineManager.StartCoroutine(id, base.PerformAppStart(id));
        yield return null;
    }

    /// <summary>
    /// Hides every view, builds a close flow and completes it inside this call, stores the close
    /// time, releases input ids and clears the notification icon.
    /// </summary>
    public override void OnAppClose()
    {
        notificationIcon.SetActive(false);
        PreviewView.SetActive(false);
        ThumbnailView.SetActive(false);
        FullScreen.gameObject.SetActive(false);

        if (LauncherMain.IsMobileVersion())
        {
            var tr = Window.transform as RectTransform;
            // Both views were deactivated just above, so GetCurrentScreen returns FullScreen here
            // and mobile takes the full-window branch with zero offsets.
            if (GetCurrentScreen() == CurrentView.Thumbnails)
            {
                tr.offsetMin = new Vector2(80.0f, 20.0f);
                tr.offsetMax = new Vector2(-80.0f, -20.0f);

                m_GalleryAppCloseFlow = LauncherMain.BuildAppCloseFlow(Window, WindowRectTransform, FadeInImage, desktopApp, delegate ()
                {
                    m_Closed = true;

                    PreviewView.SetActive(false);
                });
            }
            else
            {
                tr.offsetMin = new Vector2(0.0f, 0.0f);
                tr.offsetMax = new Vector2(0.0f, 0.0f);
                m_GalleryAppCloseFlow = LauncherMain.BuildAppCloseFlow(PreviewView, WindowRectTransform, FadeInImage, desktopApp, delegate ()
                {
                    m_Closed = true;

                    Window.SetActive(false);
                });
            }
            WindowRectTransform.offsetMin = tr.offsetMin;
            WindowRectTransform.offsetMax = tr.offsetMax;
        }
        else
        {
            m_GalleryAppCloseFlow = LauncherMain.BuildAppCloseFlow(Window, WindowRectTransform, FadeInImage, desktopApp, delegate ()
            {
                m_Closed = true;

                Window.SetActive(false);
                PreviewView.SetActive(false);

                ThumbnailScrollView.verticalNormalizedPosition = 1.0f;
            });
        }
        // Playing and then completing the flow carries it to its end state within this call rather
        // than over later frames.
        m_GalleryAppCloseFlow.play();
        m_GalleryAppCloseFlow.complete();

        // Stored as a UTC file time, the same scale RefreshNotificationIcon compares unlock
        // completion times against.
        m_LastTimeViewed = DateTime.Now.ToFileTimeUtc();

        TearDownInput();

        notificationIcon.SetActive(false);
    }

    /// <summary>
    /// Writes the close time and then the wallpaper id; LoadLauncher must read them back in that
    /// same order and type.
    /// </summary>
    public override void SaveLauncher(Stream stream, IFormatter formatter)
    {
        formatter.Serialize(stream, m_LastTimeViewed);
        formatter.Serialize(stream, m_WallpaperId);
    }

    /// <summary>
    /// Casts assume the stream holds a long followed by a string, as SaveLauncher wrote them.
    /// </summary>
    public override void LoadLauncher(Stream stream, IFormatter formatter)
    {
        m_LastTimeViewed = (long)formatter.Deserialize(stream);
        m_WallpaperId = (string)formatter.Deserialize(stream);
    }

    public override void OnLauncherLoaded()
    {
        // Refresh the gallery icon now that the save has loaded
        RefreshNotificationIcon();
    }

    /// <summary>
    /// Rebuilds the sections and shows the icon if any entry's unlock finished at or after the last
    /// close; for example, closing at time T and completing an unlock at T+1 shows it. Entries
    /// without progress are skipped, and the first hit leaves both loops.
    /// </summary>
    void RefreshNotificationIcon()
    {
        PopulateGallery();


        bool show = false;

        foreach (List<GalleryConfiguration.GalleryEntry> entries in m_GallerySections.Values)
        {
            foreach (GalleryConfiguration.GalleryEntry entry in entries)
            {
                UnlockSystem.UnlockProgress prog = UnlockSystem.Instance.GetUnlockProgress(entry.UnlockId);

                // A zero last-viewed time makes any entry with recorded progress count as new.
                if (prog != null && m_LastTimeViewed <= prog.CompletionTime)
                {
                    show = true;
                    break;
                }
            }

            if (show)
            {
                break;
            }
        }

        notificationIcon.SetActive(show);
    }

    /// <summary>
    /// Returns the next app once closed and does nothing while starting or closing. After the start
    /// flow finishes it waits one more update, then enables input, clears m_Opening and replays the
    /// reveal flow. After that it either handles a close request or sends input to the current
    /// view.
    /// </summary>
    public override LauncherAppId OnAppUpdate()
    {
        if (m_Closed)
        {
            return m_NextApp;
        }

        if (m_Starting || m_Closing)
        {
            return LauncherAppId.None;
        }

        if (!m_Started)
        {
            if (!m_AppStartFlowFinished)
            {
                return LauncherAppId.None;
            }

            // The extra update lets the window become active before input is turned on.
            if (!m_WaitedForActive)
            {
                m_WaitedForActive = true;
                return LauncherAppId.None;
            }

            // Runs once; later updates skip this block because m_Started stays true.
            m_Started = true;

            RenpyInputManager.Instance.enabled = true;
            m_inputEnabled = true;
            m_Opening = false;

            m_AppRevealFlow.restart(true);
        }

        // Closing waits for a frame without a view change. Views are still active here, so
        // GetCurrentScreen reports the real view: the thumbnail view animates the inset window,
        // while preview or fullscreen animates PreviewView with zero offsets.
        if (m_Close && !m_ChangedViewThisFrame)
        {
            if (LauncherMain.IsMobileVersion())
            {
                var tr = Window.transform as RectTransform;
                if (GetCurrentScreen() == CurrentView.Thumbnails)
                {
                    tr.offsetMin = new Vector2(80.0f, 20.0f);
                    tr.offsetMax = new Vector2(-80.0f, -20.0f);

                    m_GalleryAppCloseFlow = LauncherMain.BuildAppCloseFlow(Window, WindowRectTransform, FadeInImage, desktopApp, delegate ()
                    {
                        m_Closed = true;

                        PreviewView.SetActive(false);
                    });
                }
                else
                {
                    tr.offsetMin = new Vector2(0.0f, 0.0f);
                    tr.offsetMax = new Vector2(0.0f, 0.0f);
                    m_GalleryAppCloseFlow = LauncherMain.BuildAppCloseFlow(PreviewView, WindowRectTransform, FadeInImage, desktopApp, delegate ()
                    {
                        m_Closed = true;

                        Window.SetActive(false);
                    });
                }
                WindowRectTransform.offsetMin = tr.offsetMin;
                WindowRectTransform.offsetMax = tr.offsetMax;
            }
            else
            {
                m_GalleryAppCloseFlow = LauncherMain.BuildAppCloseFlow(Window, WindowRectTransform, FadeInImage, desktopApp, delegate ()
                {
                    m_Closed = true;

                    Window.SetActive(false);
                    PreviewView.SetActive(false);
                });
            }

            LauncherMain.PlayCloseApp();

            m_GalleryAppCloseFlow.play();
            // Clearing the request keeps the flow from being rebuilt each frame; its completion
            // callback sets m_Closed, which the next update returns on.
            m_Close = false;
        }
        else if (!m_Opening && m_inputEnabled)
        {
            if (GetCurrentScreen() == CurrentView.Thumbnails)
            {
                HandleSelection();

                // Cancel on the grid only raises the request; the close flow is built on the next
                // update.
                if (Renpy.Input.CancelInputDetected)
                {
                    m_Close = true;
                }
            }
            else // preview/fullscreen screens
            {
                HandlePreviewInput();
            }

            // Cleared here even when HandlePreviewInput returned early, so exactly one update is
            // skipped after a view change.
            m_ChangedViewThisFrame = false;
        }

        // hacky way to avoid double input consumption
        if (m_enablingInput)
        {
            // Because this runs after the input branch, the press that closed the wallpaper dialog
            // is not seen by gallery input in the same update.
            m_inputEnabled = true;
            m_enablingInput = false;
        }

        return LauncherAppId.None;
    }

    /// <summary>
    /// Only raises the request; OnAppUpdate performs the close.
    /// </summary>
    public void Quit()
    {
        m_Close = true;
    }

    public override void RequestAppClose()
    {
        m_Close = true;
    }

    /// <summary>
    /// Registers the three named gallery buttons and keeps their ids for GetButtonState polling.
    /// </summary>
    void ConfigureInput()
    {
        RenpyInputManager renpyInput = Renpy.Input;

        m_FullScreenInputId = renpyInput.AddButtonToCheck("GalleryFullscreen");
        m_GalleryBackInputId = renpyInput.AddButtonToCheck("GalleryBack");
        m_SetWallpaperId = renpyInput.AddButtonToCheck("GallerySetWallpaper");
    }

    void TearDownInput()
    {
        RenpyInputManager renpyInput = Renpy.Input;

        renpyInput.RemoveButtonToCheck(m_FullScreenInputId);
        renpyInput.RemoveButtonToCheck(m_GalleryBackInputId);
        renpyInput.RemoveButtonToCheck(m_SetWallpaperId);
    }

    /// <summary>
    /// Re-runs localisation so bar labels follow the new input modality.
    /// </summary>
    void RefreshButtonText(RenpyInputModality newModality)
    {
        SetupLocalization();
    }

    public void OpenCurrentlySelectedImage()
    {
    }

    /// <summary>
    /// Preview wins over thumbnails if both are active, and FullScreen is returned whenever neither
    /// is, even when the fullscreen object is also hidden.
    /// </summary>
    CurrentView GetCurrentScreen()
    {
        if (PreviewView.activeSelf)
        {
            return CurrentView.Preview;
        }
        else if (ThumbnailView.activeSelf)
        {
            return CurrentView.Thumbnails;
        }
        else
        {
            return CurrentView.FullScreen;
        }
    }


    /// <summary>
    /// Activates only the requested view and flags the change for OnAppUpdate.
    /// </summary>
    void SetCurrentView(CurrentView view)
    {
        PreviewView.SetActive(view == CurrentView.Preview);
        ThumbnailView.SetActive(view == CurrentView.Thumbnails);
        FullScreen.gameObject.SetActive(view == CurrentView.FullScreen);

        m_ChangedViewThisFrame = true;
    }

    /// <summary>
    /// Walks each section's thumbnail grid for the thumbnail whose EntryId matches; every child of
    /// the scroll area must carry GallerySection and every grid child SceneThumbnail. Returns null
    /// when no match is found.
    /// </summary>
    Selectable ThumbnailFromPreviewView(GalleryConfiguration.GalleryEntry entry)
    {
        var content = ThumbnailScrollArea.transform;

        if (content.childCount > 0)
        {
            for (int i = 0; i < content.childCount; ++i)
            {
                var section = content.GetChild(i);
                var sceneThumb = section.GetComponent<GallerySection>().ThumbnailGrid.transform;

                for (int j = 0; j < sceneThumb.childCount; ++j)
                {
                    var t = sceneThumb.GetChild(j);
                    string entryId = t.GetComponent<SceneThumbnail>().EntryInfo.EntryId;

                    if (entryId == entry.EntryId)
                    {
                        return t.GetComponent<Selectable>();
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns from the preview to the grid on the thumbnail of the entry now shown, which may
    /// differ from the one opened after stepping left or right. It scrolls that thumbnail into
    /// view, shrinks the preview image onto it, sets the mouse blocker by modality and selects it.
    /// m_SelectedThumbnail must be set before the shrink flow is built.
    /// </summary>
    public void GoBackToThumbnails()
    {
        // Uses the current navigation index, not the thumbnail originally opened.
        var prevSelected = m_UnlockedImages[m_CurrentImageIndex];
        var thumb = ThumbnailFromPreviewView(prevSelected);

        if (thumb != null)
        {
            m_SelectedThumbnail = thumb;
        }

        if (m_SelectedThumbnail)
        {
            var newPreOffset = GetScrollOffsetForSelectedThumbnail(m_SelectedThumbnail, true);

            // Jumps the scroll view, starting from the position saved when the preview opened, so
            // the target thumbnail is visible before the shrink flow reads its position.
            UIHelper.ScrollItemIntoViewNew(ThumbnailScrollView, m_SelectedThumbnail.transform as RectTransform, m_LastScrollPosition, Vector2.zero, 150.0f, new Vector2(0.0f, 240.0f));
        }

        ThumbnailView.SetActive(true);

        // The flow's completion switches the view to Thumbnails and hides the transition image.
        m_LargeImageShrinkFlow = BuildShrinkFlow(PreviewImage.sprite,
                                          m_SelectedThumbnail.GetComponent<RectTransform>(), PreviewImage.gameObject,
                                          PreviewTransitionImage, m_SelectedThumbnail.transform.position,
                                          PreviewImage.rectTransform.anchoredPosition, ThumbnailView, CurrentView.Thumbnails, null, k_LargeImageShrinkDuration);

        m_LargeImageShrinkFlow.restart(true);

        FadePanel.gameObject.SetActive(true);

        // Controller and keyboard modalities keep the blocker on, matching HandleSelection, while
        // mouse and touch need it off to click thumbnails.
        var inputModality = Renpy.Input.CurrentInputModality;        
        if (inputModality == RenpyInputModality.Mouse || inputModality == RenpyInputModality.Touch)
        {
            LauncherMain.MouseInputBlockerSetEnabled(false);
        }
        else
        {
            LauncherMain.MouseInputBlockerSetEnabled(true);
        }

        if (m_SelectedThumbnail)
        {
            m_SelectedThumbnail.Select();
        }
    }

    public struct GallerySectionText
    {
        public GallerySection gs;
        public string text;
    }

	/// <summary>
	/// Called by a section when a thumbnail is chosen: loads the entry into the preview and grows
	/// the preview sprite from the selected thumbnail's rect. The blocker is turned off once the
	/// grow flow completes.
	/// </summary>
	public void ShowSelectedThumbnail(GalleryConfiguration.GalleryEntry entry)
    {
        ShowPreviewImage(entry.EntryId);

        // PreviewImage.sprite is read after ShowPreviewImage, so the transition shows the newly
        // loaded image; the grow takes 0.3 s.
        m_LargeImageGrowFlow = BuildGrowFlow(PreviewImage.sprite, m_SelectedThumbnail.GetComponent<RectTransform>(), PreviewImage.gameObject,
                                PreviewTransitionImage, m_SelectedThumbnail.transform.position, PreviewImage.rectTransform.anchoredPosition,
                                PreviewView, CurrentView.Preview, null, k_LargeImageGrowDuration, 0.001f, 0.001f, delegate()
        {
            DisableMouseBlocker();
        });

        m_LargeImageGrowFlow.restart(true);
        FadePanel.gameObject.SetActive(false);
    }

    void DisableMouseBlocker()
    {
        LauncherMain.MouseInputBlockerSetEnabled(false);
    }

	/// <summary>
	/// First triggers any combined unlock whose full set of required unlocks is present, then lists
	/// every entry whose unlock id is empty or already unlocked. Each call builds fresh
	/// collections.
	/// </summary>
	void BuildUnlockedImagesOrder()
	{
		m_UnlockedImages = new List<GalleryConfiguration.GalleryEntry>();
		m_UnlockedImageLookup = new Dictionary<string, int>();

        UnlockSystem unlockSystem = UnlockSystem.Instance;

        // Each combined unlock is triggered only when it isn't already unlocked and every listed
        // unlock is, so repeated calls trigger it at most once.
        if (!unlockSystem.HasUnlocked("special_all") && unlockSystem.HasUnlocked("special2") && unlockSystem.HasUnlocked("special3") && unlockSystem.HasUnlocked("special4") &&
            unlockSystem.HasUnlocked("special5b") && unlockSystem.HasUnlocked("special6") && unlockSystem.HasUnlocked("special8") && unlockSystem.HasUnlocked("special9") &&
            unlockSystem.HasUnlocked("special10") && unlockSystem.HasUnlocked("special11"))
        {
            unlockSystem.Trigger("special_all", null);
        }

        if (!unlockSystem.HasUnlocked("ax_sayori") && unlockSystem.HasUnlocked("dear_sunshine") && unlockSystem.HasUnlocked("bottles") &&
            unlockSystem.HasUnlocked("take_my_hand") && unlockSystem.HasUnlocked("become_the_flower"))
        {
            unlockSystem.Trigger("ax_sayori", null);
        }

        if (!unlockSystem.HasUnlocked("ax_natsuki") && unlockSystem.HasUnlocked("eagles_can_fly") && unlockSystem.HasUnlocked("amy_likes_spiders") &&
            unlockSystem.HasUnlocked("ill_be_your_beach") && unlockSystem.HasUnlocked("because_you") && unlockSystem.HasUnlocked("the_best_place_in_the_world"))
        {
            unlockSystem.Trigger("ax_natsuki", null);
        }

        if (!unlockSystem.HasUnlocked("ax_yuri") && unlockSystem.HasUnlocked("ghost_under_the_light") && unlockSystem.HasUnlocked("the_raccoon") &&
            unlockSystem.HasUnlocked("beach") && unlockSystem.HasUnlocked("ghost_under_the_light_2") && unlockSystem.HasUnlocked("wheel"))
        {
            unlockSystem.Trigger("ax_yuri", null);
        }

        if (!unlockSystem.HasUnlocked("ax_monika") && unlockSystem.HasUnlocked("hole_in_wall") && unlockSystem.HasUnlocked("save_me") &&
            unlockSystem.HasUnlocked("the_lady_who_knows_everything") && unlockSystem.HasUnlocked("hole_in_wall_2") && unlockSystem.HasUnlocked("happy_end"))
        {
            unlockSystem.Trigger("ax_monika", null);
        }

        // Sections are walked in dictionary order and entries in configuration order, so this
        // order is the one navigation steps through.
        foreach (KeyValuePair<string, List<GalleryConfiguration.GalleryEntry>> s in m_GallerySections)
        {
            List<GalleryConfiguration.GalleryEntry> l = s.Value;

            for (int i = 0; i < l.Count; ++i)
            {
                GalleryConfiguration.GalleryEntry entry = l[i];

                bool locked = false;

                // An entry with no UnlockId is never locked.
                if (string.IsNullOrEmpty(entry.UnlockId) == false)
                {
                    locked = unlockSystem.HasUnlocked(entry.UnlockId) == false;
                }

                if (locked == false)
                {
                    // The index recorded is the list size before adding; the third unlocked entry
                    // gets index 2. A repeated EntryId would make this Add throw.
                    m_UnlockedImageLookup.Add(entry.EntryId, m_UnlockedImages.Count);
                    m_UnlockedImages.Add(entry);
                }
            }
        }
	}

    /// <summary>
    /// True only when the launcher's wallpaper bundle is the gallery image bundle itself.
    /// </summary>
    bool WallpaperIsImageBundle
    {
        get { return WallpaperInBundle(GalleryImageAssetBundleName); }
    }

    /// <summary>
    /// True when a wallpaper bundle is loaded under any other name; both properties are false when
    /// there is none.
    /// </summary>
    bool WallpaperIsOtherBundle
    {
        get { return Renpy.LauncherMain.WallpaperAssetBundle != null && Renpy.LauncherMain.WallpaperAssetBundle.name != GalleryImageAssetBundleName; }
    }

    bool WallpaperInBundle(string abName)
    {
        return Renpy.LauncherMain.WallpaperAssetBundle != null && Renpy.LauncherMain.WallpaperAssetBundle.name == abName;
    }

    void OnFadeInComplete()
    {
        // Nothing here
    }

    /// <summary>
    /// Releases everything PerformAppStart built so the next start can rebuild it. Caches are
    /// cleared so the next Adds don't collide and section objects are destroyed. Bundles are
    /// unloaded with their loaded assets, except a bundle that holds the current wallpaper.
    /// </summary>
    void OnDisable()
    {
        // The null checks cover a disable before the first start ever built these collections.
        m_GallerySections?.Clear();
        m_Thumbnails.Clear();
        m_UnlockedImages?.Clear();
        m_UnlockedImageLookup?.Clear();

        // Resets the grid to the top, since 1 is the top of a vertical ScrollRect.
        ThumbnailScrollView.verticalNormalizedPosition = 1.0f;
        ThumbnailScrollArea.gameObject.DestroyChildren();

        // Unload(true) also destroys the sprites loaded from it, so the thumbnail cache is cleared
        // first.
        if (m_ThumbnailBundle != null)
            m_ThumbnailBundle.Unload(true);
        m_ThumbnailBundle = null;

        // The image bundle stays loaded while it holds the wallpaper, because the launcher still
        // shows an image from it.
        if (!WallpaperIsImageBundle && m_ImagesBundle != null)
            m_ImagesBundle.Unload(true);
        m_ImagesBundle = null;

        FullScreenImage.sprite = null;
        // FullScreenImage.sprite is cleared before this, so no image keeps pointing at a sprite
        // from a bundle being unloaded.
        foreach (KeyValuePair<uint, AssetBundle> x in m_OtherAssetBundles)
        {
            if (!WallpaperInBundle(x.Value.name))
                x.Value.Unload(true);
        }
        m_OtherAssetBundles.Clear();
    }

    /// <summary>
    /// Keeps one thumbnail tracked as selected. With controller or keyboard it blocks the mouse,
    /// selects the first thumbnail if none is tracked and follows the EventSystem selection while
    /// it is on a thumbnail. It puts focus back if focus moved elsewhere and lerps the scroll
    /// toward the thumbnail. With mouse or touch it only tracks and restores the selection.
    /// </summary>
    void HandleSelection()
    {
        var modality = Renpy.Input.CurrentInputModality;

        var newSelected = EventSystem.current.currentSelectedGameObject;

        // Any modality other than Mouse or Touch counts as controller-style input here.
        if (modality != RenpyInputModality.Mouse && modality != RenpyInputModality.Touch)
        {
            LauncherMain.MouseInputBlockerSetEnabled(true);

            //auto-populate the select thumb for scrolling purposes
            if (!m_SelectedThumbnail)
            {
                // Gives directional input a starting point when the grid opens with nothing
                // selected.
                SetFirstThumbnailSelected();
                m_LastSelectedThumbnailTime = Time.time;
                m_LastScrollPosition = ThumbnailScrollView.normalizedPosition;
            }

            //override to select whatever thumb is currently selected
            if (newSelected != null && newSelected.GetComponent<SceneThumbnail>() != null)
            {
                // The time and scroll position are reset only when the selection changes, so each
                // lerp starts from where the scroll was at that moment.
                if (m_SelectedThumbnail != newSelected.GetComponent<Selectable>())
                {
                    m_SelectedThumbnail = newSelected.GetComponent<Selectable>();
                    m_LastSelectedThumbnailTime = Time.time;
                    m_LastScrollPosition = ThumbnailScrollView.normalizedPosition;
                }
            }

            //highlight the thumb
            if (m_SelectedThumbnail != null && m_SelectedThumbnail.gameObject != newSelected)
            {
                // Restores focus when the EventSystem selection is on a non-thumbnail object or on
                // nothing.
                m_SelectedThumbnail.Select();
                m_LastSelectedThumbnailTime = Time.time;
                m_LastScrollPosition = ThumbnailScrollView.normalizedPosition;
            }

            if (m_SelectedThumbnail)
            {
                // The lerp runs every frame and reads progress from the time saved at selection,
                // so it completes even while the selection stays put.
                UIHelper.LerpItemIntoViewNew(ThumbnailScrollView, m_SelectedThumbnail.transform as RectTransform, m_LastScrollPosition, m_LastSelectedThumbnailTime, Vector2.zero, 150.0f, 0.5f, new Vector2(0.0f, 240.0f));
            }
        }
        else
        {
            LauncherMain.MouseInputBlockerSetEnabled(false);
            if (newSelected != null && newSelected.GetComponent<SceneThumbnail>() != null)
            {
                m_SelectedThumbnail = newSelected.GetComponent<Selectable>();
            }

            if (m_SelectedThumbnail != null && m_SelectedThumbnail.gameObject != newSelected)
            {
                m_SelectedThumbnail.Select();
            }
        }
    }

    /// <summary>
    /// Gives the first section (0,-60) and the last (0,60), and every other section zero; with
    /// three sections, indices 0, 1 and 2 give -60, 0 and 60. A single section matches the first
    /// test and gets -60.
    /// </summary>
    Vector2 GetScrollOffsetForSelectedThumbnail(Selectable thumbnail, bool debugLog = false)
    {
        Vector2 preoffset = new Vector2(0.0f, 0.0f);
        var sceneThumbnail = thumbnail.GetComponent<SceneThumbnail>();
        if (sceneThumbnail != null)
        {
            if (sceneThumbnail.sectionIndex == 0) { preoffset = new Vector2(0.0f, -60.0f); }
            else if (sceneThumbnail.sectionIndex == m_GallerySections.Count - 1) { preoffset = new Vector2(0.0f, 60.0f); }
        }
        return preoffset;
    }

    /// <summary>
    /// Acts on at most one action per update, tested in order. Fullscreen returns to the preview on
    /// the back button or any key, while the preview handles back or cancel, then fullscreen or
    /// submit, then the wallpaper button, then left and right. It ignores the update right after a
    /// view change.
    /// </summary>
    public void HandlePreviewInput()
    {
        if (m_ChangedViewThisFrame)
        {
            return;
        }

        CurrentView currentView = GetCurrentScreen();

        RenpyInputManager renpyInput = Renpy.Input;

        // Back is read from the gallery button id or Unity's Input.anyKeyDown, which also fires
        // for mouse buttons.
        if (currentView == CurrentView.FullScreen)
        {
            RenpyInputManager.ButtonState state;
            // This path shrinks over 0.3 s, while ToggleFullScreen shrinks over 0.25 s.
            if ((renpyInput.GetButtonState(m_GalleryBackInputId, out state) && state.PressedThisFrame) || Input.anyKeyDown)
            {
                //Shrink from fullscreen to big image
                m_FullscreenShrinkFlow = BuildShrinkFlow(FullScreenImage.sprite, PreviewImage.rectTransform,
                                FullScreenImage.gameObject, FullScreenTransitionImage, PreviewImage.transform.position,
                                FullScreenImage.rectTransform.anchoredPosition, PreviewView, CurrentView.Preview, FullScreenBackgroundImage, k_LargeImageShrinkDuration);

                m_FullscreenShrinkFlow.restart(true);
            }
        }
        else
        {
            RenpyInputManager.ButtonState state;
            // Back or cancel leaves the preview before fullscreen, wallpaper or direction are even
            // checked.
            if ((renpyInput.GetButtonState(m_GalleryBackInputId, out state) && state.PressedThisFrame) || renpyInput.CancelInputDetected)
            {
                GoBackToThumbnails();
            }
            else if ((renpyInput.GetButtonState(m_FullScreenInputId, out state) && state.PressedThisFrame) || renpyInput.SubmitInputDetected)
            {
                //Grow from big image to fullscreen
                m_FullscreenGrowFlow = BuildGrowFlow(FullScreenImage.sprite, PreviewImage.rectTransform,
                                FullScreenImage.gameObject, FullScreenTransitionImage, PreviewImage.transform.position,
                                FullScreenImage.rectTransform.anchoredPosition, FullScreen, CurrentView.FullScreen, FullScreenBackgroundImage, k_FullscreenGrowDuration);

                m_FullscreenGrowFlow.restart(true);
            }
            else if (renpyInput.GetButtonState(m_SetWallpaperId, out state) && state.PressedThisFrame)
            {
                SetWallpaper();
            }
            else
            {
                // Only horizontal movement steps images; up and down are ignored in the preview.
                MoveDirection direction = renpyInput.NewMoveDirection;

                if (direction == MoveDirection.Left)
                {
                    PreviousImage();
                }
                else if (direction == MoveDirection.Right)
                {
                    NextImage();
                }
            }
        }
    }

    /// <summary>
    /// Groups entries by their exact Section string, keeping configuration order within each group;
    /// entries A and C in Poems and B in Secrets give Poems [A, C] and Secrets [B].
    /// </summary>
    void PopulateGallery()
    {
        m_GallerySections = new Dictionary<string, List<GalleryConfiguration.GalleryEntry>>();

        for (int i = 0; i < GalleryConfiguration.GalleryEntries.Count; i++)
        {
            var entry = GalleryConfiguration.GalleryEntries[i];

            if (!m_GallerySections.ContainsKey(entry.Section))
            {
                m_GallerySections.Add(entry.Section, new List<GalleryConfiguration.GalleryEntry>());
            }

            m_GallerySections[entry.Section].Add(entry);
        }
    }

    /// <summary>
    /// Builds all four slide tweens at once, paused and kept after completion so goToAndPlay can
    /// replay them. Each one ends in UpdateThumbnailsAfterMoveAnim, which snaps the panel back and
    /// reloads the strip.
    /// </summary>
    void SetupMovementTweens()
    {
        // Moving to the next image slides the panel left by one step; the x2 tweens below move two
        // steps in twice the time.
        m_MoveNextImage = Go.to(ThumbnailPanel, k_MoveAnimTime, new GoTweenConfig().localPosition(new Vector3(-k_MoveOffset, 0.0f), false));
        m_MoveNextImage.autoRemoveOnComplete = false;
        m_MoveNextImage.setOnCompleteHandler(UpdateThumbnailsAfterMoveAnim);
        m_MoveNextImage.pause();

        m_MovePreviousImage = Go.to(ThumbnailPanel, k_MoveAnimTime, new GoTweenConfig().localPosition(new Vector3(k_MoveOffset, 0.0f), false));
        m_MovePreviousImage.autoRemoveOnComplete = false;
        m_MovePreviousImage.setOnCompleteHandler(UpdateThumbnailsAfterMoveAnim);
        m_MovePreviousImage.pause();

        m_MoveNextImage_x2 = Go.to(ThumbnailPanel, k_MoveAnimTime * 2.0f, new GoTweenConfig().localPosition(new Vector3(-k_MoveOffset * 2.0f, 0.0f), false));
        m_MoveNextImage_x2.autoRemoveOnComplete = false;
        m_MoveNextImage_x2.setOnCompleteHandler(UpdateThumbnailsAfterMoveAnim);
        m_MoveNextImage_x2.pause();

        m_MovePreviousImage_x2 = Go.to(ThumbnailPanel, k_MoveAnimTime * 2.0f, new GoTweenConfig().localPosition(new Vector3(k_MoveOffset * 2.0f, 0.0f), false));
        m_MovePreviousImage_x2.autoRemoveOnComplete = false;
        m_MovePreviousImage_x2.setOnCompleteHandler(UpdateThumbnailsAfterMoveAnim);
        m_MovePreviousImage_x2.pause();
    }

    /// <summary>
    /// Creates a GoTweenFlow that transitions the given image from the given initial screen space position and size to a bigger image at a new screen space position and size
    /// </summary>
    /// <param name="imageSprite">The sprite for the image transition</param>
    /// <param name="smallImageRT">The RectTransform for the small image</param>
    /// <param name="bigImage">The GameObject of the big image</param>
    /// <param name="transitionImage">The Image that will be displayed transitioning</param>
    /// <param name="smallImageTransformPos">The smallImageRT.position</param>
    /// <param name="bigImageAnchoredPos">The anchored position of the big image</param>
    /// <param name="bigImageParentCanvas">The parent canvas of the bigImage</param>
    /// <param name="duration">The duration of the transition</param>
    /// <param name="onComplete">Called when the tween is complete</param>
    /// <returns>A new GoTweenFlow</returns>
    GoTweenFlow BuildGrowFlow(Sprite imageSprite,
                                           RectTransform smallImageRT,
                                           GameObject bigImage,
                                           Image transitionImage,
                                           Vector2 smallImageTransformPos,
                                           Vector2 bigImageAnchoredPos,
                                           GameObject bigImageParentCanvas,
                                           CurrentView newView,
                                           Image blackFadeImage = null,
                                           float duration = 0.15f,
                                           float scaleDelay = 0.001f,
                                           float fadeDelay = 0.001f,
                                           System.Action onComplete = null
        )
    {
        // With a null camera this returns the world position unchanged as screen coordinates, the
        // mapping for an overlay canvas.
        Vector2 smallPos = RectTransformUtility.WorldToScreenPoint(null, smallImageTransformPos);

        // The transition rect's size is the divisor of the scale ratios, so it must already match
        // the big image, which Start sets up by copying the preview's layout. A 200x112 thumbnail
        // over a 1600x900 transition rect starts at scale (0.125, 0.124).
        RectTransform transitionRT = transitionImage.rectTransform;

        // Create a TweenFlow that we can modify at runtime to match the current screen
        GoTweenFlow flow = new GoTweenFlow();

        // Instantly make the transition rect match the small rect in terms of size and location
        flow.insert(0.0f, new GoTween(transitionRT, 0.001f, new GoTweenConfig().scale(new Vector3(smallImageRT.rect.size.x / transitionRT.rect.size.x, smallImageRT.rect.size.y / transitionRT.rect.size.y), false).setEaseType(GoEaseType.Linear)));

        // Animate the scale to make the image large (this animation takes place concurrently with the next animation, which is moving to its new position)
        flow.insert(scaleDelay, new GoTween(transitionRT, duration, new GoTweenConfig().scale(1.0f, false).setEaseType(GoEaseType.CubicOut)));

        // Instantly cause the transform to be at the same screen space position as smallImageRT
        flow.insert(0.0f, new GoTween(transitionRT, 0.001f, new GoTweenConfig().position(smallPos).setEaseType(GoEaseType.Linear)));

        // Animate the position, this takes place concurrently with the scale animation
        flow.insert(0.001f, new GoTween(transitionRT, duration, new GoTweenConfig().anchoredPosition(bigImageAnchoredPos).setEaseType(GoEaseType.CubicOut)));

        // OPTIONAL fade in/out on an alpha image 
        if (blackFadeImage != null)
        {
            // Fades the backing image from clear to opaque black over the same duration as the
            // grow.
            flow.insert(0.0f, new GoTween(blackFadeImage, 0.001f, new GoTweenConfig().colorProp("color", s_BlackNoAlpha)));
            flow.insert(fadeDelay, new GoTween(blackFadeImage, duration, new GoTweenConfig().colorProp("color", s_BlackFullAlpha)));
        }

        // At the start, input is off and the target view is active with its real image hidden, so
        // only the transition image is seen moving. The sprite is assigned here, when the flow
        // begins rather than when it is built.
        flow.setOnBeginHandler(delegate (AbstractGoTween tween)
        {
            RenpyInputManager.Instance.enabled = false;

            bigImageParentCanvas.SetActive(true);
            // Hiding the big image avoids showing it at full size under the still-small transition
            // image.
            bigImage.SetActive(false);

            transitionImage.sprite = imageSprite;
            transitionImage.gameObject.SetActive(true);
        });

        // On completion, input returns, the real image appears and the view switch hides the other
        // views and flags the change. The transition image is hidden before the caller's callback
        // runs.
        flow.setOnCompleteHandler(delegate (AbstractGoTween tween)
        {
            RenpyInputManager.Instance.enabled = true;

            bigImage.SetActive(true);

           // SetCurrentView runs before the transition image is hidden, unlike the shrink flow,
           // which hides it first.
           SetCurrentView(newView);

            transitionImage.gameObject.SetActive(false);

            // execute any code one might want to execute onComplete
            if (onComplete != null)
                onComplete();
        });

        return flow;
    }

    /// <summary>
    /// Creates a GoTweenFlow that transitions the given image from the given initial screen space position and size to a smaller image at a new screen space position and size
    /// </summary>
    /// <param name="imageSprite">The sprite for the image transition</param>
    /// <param name="smallImageRT">The RectTransform for the small image</param>
    /// <param name="bigImage">The GameObject of the big image</param>
    /// <param name="transitionImage">The Image that will be displayed transitioning</param>
    /// <param name="smallImageTransformPos">The smallImageRT.position</param>
    /// <param name="bigImageAnchoredPos">The anchored position of the big image</param>
    /// <param name="smallImageParentCanvas">The parent canvas of the smallImage</param>
    /// <param name="duration">The duration of the transition</param>
    /// <param name="onComplete">Called when the tween is complete</param>
    /// <returns>A new GoTweenFlow</returns>
    GoTweenFlow BuildShrinkFlow(Sprite imageSprite,
                                                 RectTransform smallImageRT,
                                                 GameObject bigImage,
                                                 Image transitionImage,
                                                 Vector2 smallImageTransformPos,
                                                 Vector2 bigImageAnchoredPos,
                                                 GameObject smallImageParentCanvas,
                                                 CurrentView newView,
                                                 Image blackFadeImage = null,
                                                 float duration = 0.15f,
                                                 float scaleDelay = 0.001f,
                                                 float fadeDelay = 0.001f,
                                                 System.Action onComplete = null,
                                                 CanvasGroup fadeoutCanvasGroup = null)
    {
        // The small rect's screen position is captured when the flow is built, so scrolling
        // afterwards doesn't move the target.
        Vector2 smallPos = RectTransformUtility.WorldToScreenPoint(null, smallImageTransformPos);

        // Starts at full size on the big image's anchored position and shrinks toward the small
        // rect's ratio, the reverse of BuildGrowFlow.
        RectTransform transitionRT = transitionImage.rectTransform;

        // Create a TweenFlow that we can modify at runtime to match the current screen
        GoTweenFlow flow = new GoTweenFlow();

        // Instantly make the transition rect match the big rect
        flow.insert(0.0f, new GoTween(transitionRT, 0.001f, new GoTweenConfig().scale(1.0f, false).setEaseType(GoEaseType.Linear)));

        // Animate the scale to make the image small (this animation takes place concurrently with the next animation, which is moving to its new position)
        flow.insert(scaleDelay, new GoTween(transitionRT, duration, new GoTweenConfig().scale(new Vector3(smallImageRT.rect.size.x / transitionRT.rect.size.x, smallImageRT.rect.size.y / transitionRT.rect.size.y), false).setEaseType(GoEaseType.CubicOut)));

        // Instantly cause the transform to be at the big image's anchored position
        flow.insert(0.0f, new GoTween(transitionRT, 0.001f, new GoTweenConfig().anchoredPosition(bigImageAnchoredPos).setEaseType(GoEaseType.Linear)));

        // Animate the position, this takes place concurrently with the scale animation
        flow.insert(0.001f, new GoTween(transitionRT, duration, new GoTweenConfig().position(smallPos).setEaseType(GoEaseType.CubicOut)));

        // OPTIONAL fade in/out on an alpha image 
        if (blackFadeImage != null)
        {
            // Fades the backing image from opaque black back to clear, the reverse of the grow.
            flow.insert(0.0f, new GoTween(blackFadeImage, 0.001f, new GoTweenConfig().colorProp("color", s_BlackFullAlpha)));
            flow.insert(fadeDelay, new GoTween(blackFadeImage, duration, new GoTweenConfig().colorProp("color", s_BlackNoAlpha)));
        }

        if (fadeoutCanvasGroup != null)
        {
            // An optional canvas group fades from 1 to 0 alongside the shrink.
            flow.insert(0.0f, new GoTween(fadeoutCanvasGroup, 0.001f, new GoTweenConfig().floatProp("alpha", 1.0f)));
            flow.insert(fadeDelay, new GoTween(fadeoutCanvasGroup, duration, new GoTweenConfig().floatProp("alpha", 0.0f)));
        }

        // The destination view is activated first so the smaller target shows under the shrinking
        // image, and the big image is hidden because the transition image now stands in for it.
        flow.setOnBeginHandler(delegate (AbstractGoTween tween)
        {
            RenpyInputManager.Instance.enabled = false;

            smallImageParentCanvas.gameObject.SetActive(true);
            bigImage.SetActive(false);

            transitionImage.sprite = imageSprite;
            transitionImage.gameObject.SetActive(true);
        });

        // The view is switched only at the end, and that switch deactivates the big image's view.
        flow.setOnCompleteHandler(delegate (AbstractGoTween tween)
        {
            RenpyInputManager.Instance.enabled = true;

            bigImage.SetActive(true);
            transitionImage.gameObject.SetActive(false);
            SetCurrentView(newView);

            // execute any code one might want to execute onComplete
            if (onComplete != null)
                onComplete();
        });

        return flow;
    }

    /// <summary>
    /// Creates one section object per group in dictionary order, passing its index, localised
    /// title, entries, the thumbnail cache, the last close time and the debug flag. Then it links
    /// the sections for navigation.
    /// </summary>
    private void SetupThumbnailView()
    {
        var entryEnumerator = m_GallerySections.GetEnumerator();

        // Starts at -1 so the first section gets index 0 after the increment.
        int i = -1;
        while (entryEnumerator.MoveNext())
        {
            i += 1;
            var entry = entryEnumerator.Current;

            // Create thumbnail via prefab and add this object to it
            var gallerySectionObject = Instantiate(m_ThumbnailSectionPrefab, ThumbnailScrollArea);
            GallerySection gallerySection = gallerySectionObject.GetComponent<GallerySection>();

            gallerySection.OnThumbnailSelected = ShowSelectedThumbnail;
            string vName = entry.Key;
            // The section key is also the localisation key for its title.
            gallerySection.SetSectionInfo(i, Renpy.Text.GetLocalisedString(vName), entry.Value, m_Thumbnails, m_LastTimeViewed, SkipUnlockChecks);
        }

        entryEnumerator.Dispose();

        // Navigation is linked after every section exists, since each link needs its neighbours.
        SetupGalleryNavigation();
    }    

    /// <summary>
    /// Does nothing when the grid has no sections; otherwise the first section chooses its own
    /// first thumbnail.
    /// </summary>
    void SetFirstThumbnailSelected()
    {
        var content = ThumbnailScrollArea.transform;

        if (content.childCount > 0)
        {
            var firstSection = content.GetChild(0).GetComponent<GallerySection>();

            firstSection.SetFirstSelected();
        }
    }

    /// <summary>
    /// Depth-first search under t for the SceneThumbnail holding this entry; hides its new marker
    /// and stops at the first match. It returns whether a match was found, so parents stop
    /// searching too.
    /// </summary>
    bool SetThumbnailAsViewed(Transform t, GalleryConfiguration.GalleryEntry entry)
    {
        var section = t.GetComponent<SceneThumbnail>();
        if (section != null && section.EntryInfo == entry)
        {
            section.IsNewObject.SetActive(false);
            return true;
        }

        var childCount = t.childCount;

        for (int i = 0; i < childCount; ++i)
        {
            if (SetThumbnailAsViewed(t.GetChild(i), entry))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Links each section to the one before and after it, with null at the ends; with three
    /// sections, 0 gets (null, 1), 1 gets (0, 2) and 2 gets (1, null).
    /// </summary>
    void SetupGalleryNavigation()
    {
        List<GallerySection> sections = new List<GallerySection>();

        foreach (Transform sectionTransform in ThumbnailScrollArea.transform)
        {
            sections.Add(sectionTransform.GetComponent<GallerySection>());
        }

        for (int i = 0; i < sections.Count; ++i)
        {
            // Section order here is child order in the scroll area, which is the order
            // SetupThumbnailView instantiated them.
            sections[i].SetNavigation(i > 0 ? sections[i - 1] : null, i < sections.Count - 1 ? sections[i + 1] : null);
        }
    }

    /// <summary>
    /// Loads an unlocked entry into the preview. It fills the neighbour strip, marks the entry
    /// viewed, loads the full image into both views, fills the description and unlock text and
    /// shows the arrows that have a neighbour. Ids that are not unlocked are ignored.
    /// </summary>
    void ShowPreviewImage(string imageId)
    {
        // TryGetValue writes its out parameter even on a miss, so an unknown id sets the current
        // index to 0.
        if (m_UnlockedImageLookup.TryGetValue(imageId, out m_CurrentImageIndex))
        {
            m_LastScrollPosition = ThumbnailScrollView.normalizedPosition;


            GalleryConfiguration.GalleryEntry entry = m_UnlockedImages[m_CurrentImageIndex];

            // When the full image already shows this asset, it returns before the strip, labels
            // and arrows are refreshed.
            if (FullScreenImage.sprite != null && entry.ImageRef.AssetName == FullScreenImage.sprite.name)
            {
                // Don't bother loading anything, the image is already displayed
                return;
            }

            // With five slots the middle is 2; at index 0, slots 0 and 1 map to -2 and -1 and are
            // hidden, and slots 2 to 4 show images 0 to 2. With only two unlocked images, slot 4
            // is hidden too.
            int middleIndex = Thumbnails.Length / 2;

            for (int i = 0; i < Thumbnails.Length; ++i)
            {
                int thumbnailIndex = (m_CurrentImageIndex + i) - middleIndex;

                if (thumbnailIndex < 0 || thumbnailIndex >= m_UnlockedImages.Count)
                {
                    Thumbnails[i].gameObject.SetActive(false);
                }
                else
                {
                    Thumbnails[i].gameObject.SetActive(true); ;
                    // Strip images are always resolved through the localised provider, whatever
                    // their section.
                    Thumbnails[i].sprite = GalleryLocalisedSpriteProvider.GetLocalisedSprite(m_ThumbnailBundle, m_UnlockedImages[thumbnailIndex].ImageThumbnailRef);
                }
            }

            // Searched from the app's root so the matching grid thumbnail in any section loses its
            // new marker.
            SetThumbnailAsViewed(gameObject.transform, entry);
            // The bundle is chosen by the name stored on the entry's image reference and is loaded
            // on first use if needed.
            AssetBundle assetBundle = FetchAssetBundleForFullScreenImage(entry.ImageRef);

            // Poems and Secrets full images are localised; other sections load the sprite
            // directly.
            if (entry.Section == POEMS || entry.Section == SECRETS) {
                SetFullScreenImages(GalleryLocalisedSpriteProvider.GetLocalisedSprite(assetBundle, entry.ImageRef));
            } else {
                SetFullScreenImages(entry.ImageRef.Load(assetBundle));
            }

            // Show description/unlock conditions
            bool showInfoCanvas = false;

            if (!string.IsNullOrEmpty(entry.Description))
            {
                SceneDescription.text = Renpy.Text.GetLocalisedString(entry.Description);
                SceneDescription.gameObject.SetActive(true);

                showInfoCanvas = true;
            }
            else
            {
                SceneDescription.gameObject.SetActive(false);
            }

            if (!string.IsNullOrEmpty(entry.UnlockCondition))
            {
                // The unlock condition is shown after a localised heading, joined with one space.
                UnlockCondition.text = Renpy.Text.GetLocalisedString("[ACQUISITION PROCEDURE]") + " " + Renpy.Text.GetLocalisedString(entry.UnlockCondition);
                UnlockCondition.gameObject.SetActive(true);

                showInfoCanvas = true;
            }
            else
            {
                UnlockCondition.gameObject.SetActive(false);
            }

            // The info panel shows if either text is present and hides when both are empty.
            m_SceneInfo.gameObject.SetActive(showInfoCanvas);

            // An arrow shows only when its neighbouring slot was filled, so neither shows at the
            // matching end of the list.
            PreviousImageButton.SetActive(Thumbnails[middleIndex - 1].gameObject.activeSelf);
            NextImageButton.SetActive(Thumbnails[middleIndex + 1].gameObject.activeSelf);
        }
    }

    /// <summary>
    /// Asks the launcher whether this entry's asset and bundle are the current wallpaper, then
    /// redraws the label.
    /// </summary>
    void RefreshWallpaperButtonText(GalleryConfiguration.GalleryEntry entry)
    {
        m_IsCurrentWallpaper = Renpy.LauncherMain.IsCurrentWallpaper(entry.ImageRef.AssetName, entry.ImageRef.AssetBundleName);

        RefreshWallpaperButtonText();
    }

    /// <summary>
    /// Labels the action as clearing when the entry is the current wallpaper and setting otherwise.
    /// Every modality except Mouse, touch included, gets the controller glyph prefixed.
    /// </summary>
    void RefreshWallpaperButtonText()
    {
        if (m_IsCurrentWallpaper)
        {
            string str = Renpy.Text.GetLocalisedString("Clear Wallpaper");
            WallpaperButtonText.text = (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse) ? str : Renpy.Input.GetControllerGlyph(RenpyInputManager.GlyphType.FaceButton_Extra1) + " " + str;
        }
        else
        {
            string str = Renpy.Text.GetLocalisedString("Set Wallpaper");
            WallpaperButtonText.text = (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse) ? str : Renpy.Input.GetControllerGlyph(RenpyInputManager.GlyphType.FaceButton_Extra1) + " " + str;
        }
    }

    /// <summary>
    /// Maps the two gallery bundle names to the bundles already held. Any other bundle is loaded on
    /// first request and cached under its name hash, so later requests reuse it.
    /// </summary>
    AssetBundle FetchAssetBundleForFullScreenImage(SpriteAssetBundleRef assetBundleRef)
    {
        if (assetBundleRef.AssetBundleName == GalleryImageAssetBundleName)
        {
            return m_ImagesBundle;
        }
        else if (assetBundleRef.AssetBundleName == GalleryThumbnailAssetBundleName)
        {
            return m_ThumbnailBundle;
        }
        else
        {
            // The hash is the same one PerformAppStart used to register the wallpaper bundle, so
            // that bundle is found here without being reloaded.
            uint hash = HashUtility.FNV_1a(assetBundleRef.AssetBundleName);

            if (!m_OtherAssetBundles.ContainsKey(hash))
            {
                m_OtherAssetBundles[hash] = RenPyParser.AssetManagement.ActiveAssetBundles.PerformLoadBundle(assetBundleRef.AssetBundleName);
            }

            return m_OtherAssetBundles[hash];
        }
    }

	/// <summary>
	/// Both views share one sprite; the previous sprite's texture is released through
	/// Resources.UnloadAsset unless it belongs to the desktop's custom wallpaper sprite. dA must
	/// have been set in Start.
	/// </summary>
	void SetFullScreenImages(Sprite newSprite)
	{
        Sprite oldImageSprite = FullScreenImage.sprite;

        FullScreenImage.sprite = newSprite;
        PreviewImage.sprite = newSprite;   

        // The first image shown has no previous sprite, so nothing is unloaded then.
        if (oldImageSprite)
        {
            if (oldImageSprite != dA.CustomWallpaper.sprite)
            {
                Resources.UnloadAsset(oldImageSprite.texture);
            }
        }
	}

	/// <summary>
	/// Steps back two images when at least two precede the current one; from index 3 it moves to 1,
	/// and from index 1 nothing happens. If the tween is still running, the panel snaps and reloads
	/// first, then the tween restarts.
	/// </summary>
	public void PreviousImage_x2()
    {
        if (m_CurrentImageIndex > 1)
        {
            m_CurrentImageIndex -= 2;

            if (m_MovePreviousImage_x2 == null)
            {
                SetupMovementTweens();
            }

            // Snapping first keeps the restart from sliding on from a panel already offset.
            if (m_MovePreviousImage_x2.state == GoTweenState.Running)
            {
                ResetThumbnailView();
            }

            m_MovePreviousImage_x2.goToAndPlay(0.0f, true);
        }
    }

    /// <summary>
    /// Steps back one image when any precede it; the index changes before the tween, whose
    /// completion handler reloads the strip for the new index.
    /// </summary>
    public void PreviousImage()
    {
        if (m_CurrentImageIndex > 0)
        {
            m_CurrentImageIndex -= 1;

			if (m_MovePreviousImage == null)
			{
				SetupMovementTweens();
			}

			if (m_MovePreviousImage.state == GoTweenState.Running)
            {
                ResetThumbnailView();
            }

            m_MovePreviousImage.goToAndPlay(0.0f, true);
        }
    }

	/// <summary>
	/// Steps forward two when that stays in range; with five images, index 2 moves to 4 and index 3
	/// does not move.
	/// </summary>
	public void NextImage_x2()
	{
        if (m_CurrentImageIndex + 2 < m_UnlockedImages.Count)
        {
            m_CurrentImageIndex += 2;

            if (m_MoveNextImage_x2 == null)
            {
                SetupMovementTweens();
            }

            // While the tween still runs, the preview jumps straight to the new index without a
            // second slide.
            if (m_MoveNextImage_x2.state == GoTweenState.Running)
            {
                ResetThumbnailView();
                return;
            }

            m_MoveNextImage_x2.goToAndPlay(0.0f, true);
        }
    }

    /// <summary>
    /// Steps forward one when a next image exists; the index changes before the slide, and the
    /// reload happens when the slide completes.
    /// </summary>
    public void NextImage()
    {
        if (m_CurrentImageIndex + 1 < m_UnlockedImages.Count)
        {
            m_CurrentImageIndex += 1;

            if (m_MoveNextImage == null)
            {
                SetupMovementTweens();
            }

            // Same as NextImage_x2: a press during the slide jumps to the new image instead of
            // sliding again.
            if (m_MoveNextImage.state == GoTweenState.Running)
            {
                ResetThumbnailView();
                return;
            }

            m_MoveNextImage.goToAndPlay(0.0f, true);
        }
    }

    /// <summary>
    /// Disables gallery input and turns the blocker off so the dialog can be clicked. Both dialog
    /// answers hand input back through m_enablingInput.
    /// </summary>
    public void SetWallpaper()
    {
        m_inputEnabled = false;
        LauncherMain.MouseInputBlockerSetEnabled(false);
        // The message and button label are localised keys; ConfirmWallpaper and CancelWallpaper
        // are the two outcomes.
        Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Set as wallpaper?"), Renpy.Text.GetLocalisedString("Set Wallpaper"), ConfirmWallpaper, CancelWallpaper, DesktopConfirmationType.Confirm);
    }

    /// <summary>
    /// Applies the current entry as wallpaper only if it differs from the stored id, then triggers
    /// the wallpaper unlock on every confirmation. Input returns at the end of the next update.
    /// </summary>
    void ConfirmWallpaper()
    {
        // Confirming the entry that is already the wallpaper skips the bundle fetch and the
        // wallpaper change.
        if (m_WallpaperId != m_UnlockedImages[m_CurrentImageIndex].EntryId)
        {
            m_WallpaperId = m_UnlockedImages[m_CurrentImageIndex].EntryId;

            GalleryConfiguration.GalleryEntry prevEntry = m_UnlockedImages[m_CurrentImageIndex];
            AssetBundle bundle = FetchAssetBundleForFullScreenImage(prevEntry.ImageRef);
            string name = prevEntry.ImageRef.AssetName;
            // If the wallpaper is being set from a poem/special set the 3rd arg to true
            Renpy.LauncherMain.ChangeWallpaper(name, bundle, name.Contains("poem") || name.Contains("special"));
        }

        // Triggered even when the wallpaper didn't change.
        UnlockSystem.Instance.Trigger("change_wallpaper", null);

        var modality = Renpy.Input.CurrentInputModality;

        var newSelected = EventSystem.current.currentSelectedGameObject;

        m_enablingInput = true;
    }
    /// <summary>
    /// Cancelling only schedules input to return; nothing else changes.
    /// </summary>
    void CancelWallpaper()
    { 
        m_enablingInput = true;
    }

    /// <summary>
    /// Called at the end of the prev/next image movement animations. Instantly moves the LargeImage panel so that it's back on the current image
    /// </summary>
    /// <param name="tween"></param>
    void UpdateThumbnailsAfterMoveAnim(AbstractGoTween tween)
    {
        // Pausing keeps the tween, which isn't auto-removed, ready for the next goToAndPlay.
        tween.pause();

        ResetThumbnailView();
    }

    /// <summary>
    /// Puts the slid panel back at its rest position and rebuilds the strip around the current
    /// index, so the image that slid into the middle is now the middle slot's image.
    /// </summary>
    void ResetThumbnailView()
    {
        ThumbnailPanel.localPosition = Vector3.zero;

        // The EntryId goes through the lookup again, so this reloads the full image unless it is
        // already shown.
        ShowPreviewImage(m_UnlockedImages[m_CurrentImageIndex].EntryId);
    }

    /// <summary>
    /// Toggles from the fullscreen object's own active state: shrinking takes 0.25 s, while growing
    /// takes 0.3 s and turns the mouse blocker off.
    /// </summary>
    public void ToggleFullScreen()
    {
        if (FullScreen.gameObject.activeSelf)
        {
            //Shrink from fullscreen to big image
            m_FullscreenShrinkFlow = BuildShrinkFlow(FullScreenImage.sprite, PreviewImage.rectTransform,
                            FullScreenImage.gameObject, FullScreenTransitionImage, PreviewImage.transform.position,
                            FullScreenImage.rectTransform.anchoredPosition, PreviewView, CurrentView.Preview, FullScreenBackgroundImage, k_FullscreenShrinkDuration);

            m_FullscreenShrinkFlow.restart(true);
        }
        else
        {
            //Grow from big image to fullscreen
            m_FullscreenGrowFlow = BuildGrowFlow(FullScreenImage.sprite, PreviewImage.rectTransform,
                            FullScreenImage.gameObject, FullScreenTransitionImage, PreviewImage.transform.position,
                            FullScreenImage.rectTransform.anchoredPosition, FullScreen, CurrentView.FullScreen, FullScreenBackgroundImage, k_LargeImageGrowDuration);

            m_FullscreenGrowFlow.restart(true);

            // Runs as soon as the grow starts, not when it completes.
            LauncherMain.MouseInputBlockerSetEnabled(false);
        }
    }

    public override bool SupportsMiniPlayer() { return false; }
}
