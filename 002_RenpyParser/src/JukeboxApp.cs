/*
 * Runs a music player window inside the launcher. It builds one UI row per track for the full
 * track list and for a user playlist, mirrors the JukeboxPlayer's state into an info panel on
 * every update, and sends add, remove, play and skip requests back to that player. Start builds
 * the layout once, using desktop or mobile prefabs and sizes. OnWindowActive registers input keys
 * and rebuilds both lists, and OnAppClose destroys the rows and releases the keys, so those two
 * calls must stay paired. The row lists, the spacer panels and the highlighted and playing rows
 * are shared state that the add, remove, selection and navigation methods keep in step, relinking
 * explicit controller navigation after each change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RenpyLauncher;
using RenpyParser;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class JukeboxApp : WindowedLauncherApp
{
    /// <summary>
    /// Holds the normal and highlighted play-button images taken from the info panel.
    /// SetPlayButtonsSprites assigns sprites by the same index, so PlaySprites and PauseSprites
    /// each need at least two entries.
    /// </summary>
    private Image[] m_PlayButtons = new Image[2];

    /// <summary>
    /// One list of row components per playlist, indexed by the playlist enum cast to int.
    /// GetPlaylist creates each list lazily, and the array size of two means the enum must cast
    /// into 0 or 1.
    /// </summary>
    private List<TrackListingEntry>[] m_PlaylistUI = new List<TrackListingEntry>[2];

    /// <summary>
    /// Spacer panel for each playlist, kept after that playlist's last row. CreateBlank creates it
    /// once and later rows reuse it.
    /// </summary>
    private GameObject[] m_BlankObjects = new GameObject[2];

    /// <summary>
    /// Ids returned when the named input buttons are registered. They stay -1 until ConfigureInput
    /// runs and are handed back to the input manager on teardown.
    /// </summary>
    private int m_SwitchPlaylistKeyId = -1;
    private int m_AddRemovePlaylistKeyId = -1;

    public GameObject PlayerPanel;

    public GameObject ControlsHorizontalDivider;

    public RectTransform ControlPanelRectTransform;

    public RectTransform PlaylistsRectTransform;

    public RectTransform DividerRectTransform;

    public RectTransform TrackImageBoundsRectTransform;

    public GameObject BottomBarPrefab;

    public GameObject TitleBarPrefab;

    public GameObject MobileTitleBarPrefab;

    public GameObject InfoPanelPrefab;

    public GameObject MobileInfoPanelPrefab;

    public LauncherMain LauncherMain;

    public JukeboxPlayer JukeboxPlayer;

    public GameObject[] PlayListParents;

    public ScrollRect[] PlaylistScrollviews;

    public GameObject TrackListingPrefab;

    public GameObject DesktopTrackListingPrefab;

    public GameObject MobileTrackListingPrefab;

    /// <summary>
    /// The row prefab that is actually instantiated, picked in Start from the desktop or mobile
    /// variant.
    /// </summary>
    private GameObject m_TrackListingPrefab;

    private TextMeshProUGUI m_CurrentTrackTitle;

    private TextMeshProUGUI m_CurrentTrackProgress;

    private TextMeshProUGUI m_CurrentTrackLength;

    private Slider m_CurrentTrackProgressBar;

    private readonly Color k_TextColor = new Color(0.514f, 0.122f, 0.541f, 1f);

    private readonly Color k_TextTransparent = new Color(0.514f, 0.122f, 0.541f, 0f);

    private readonly Color k_Transparent = new Color(1f, 1f, 1f, 0f);

    private const float k_ProgressMinValue = 0.01f;

    public Image TrackImage;

    public Sprite DefaultTrackImage;

    public Sprite[] PlaySprites;

    public Sprite[] PauseSprites;

    /// <summary>
    /// Layout offsets applied when a row's add or remove button is restored.
    /// AddTrackListingEntryToPlaylist overwrites all six values on every call, so the listeners
    /// read those values rather than these initial ones.
    /// </summary>
    private float k_TrackLengthTextPositionRight = -40f;
    private float k_TrackLengthTextPositionMid = -150f;
    private float k_TrackLengthTextPositionLeft = -400f;
    private float k_TrackNameRightOffsetSmall = -120f;
    private float k_TrackNameRightOffsetMed = -270f;
    private float k_TrackNameRightOffsetBig = -500f;

    /// <summary>
    /// Non-row controls (the transport buttons, the loop toggle and both tabs) that HandleSelection
    /// treats as inside the jukebox when one of them is selected.
    /// </summary>
    private List<GameObject> m_NavigatableObjects;

    private Toggle m_LoopToggle;

    private GameObject m_AddToPlaylistButton;

    private GameObject m_RemoveFromPlaylistButton;

    /// <summary>
    /// The row currently shown as playing. UpdatePlayingTrack keeps it in step so that only one row
    /// has the playing state.
    /// </summary>
    private TrackListingEntry m_CurrentlyPlayingTrackListing;

    /// <summary>
    /// The row with keyboard or controller focus. The add and remove shortcuts and the auto-scroll
    /// target it, and it is cleared when the info panel takes focus.
    /// </summary>
    private TrackListingEntry m_HighlightedTrackListing;

    /// <summary>
    /// Which of the two lists is on screen. Most highlight and scroll logic reads this field rather
    /// than taking a parameter.
    /// </summary>
    private JukeboxPlayer.Playlist m_CurrentView;

    private EventSystem m_EventSystem;

    /// <summary>
    /// Loaded in OnEnable and unloaded together with its assets in OnDisable. Track sprites are
    /// loaded from this bundle.
    /// </summary>
    private AssetBundle m_JukeboxImagesBundle;

    public GameObject BlankPanel;

    public Color BlankColor;

    public bool SkipUnlockChecks;

    private const float k_AnimTime = 0.15f;

    private const float k_TrackImageAnimScale = 0.9f;

    /// <summary>
    /// UTC file time of the last close, written by OnAppClose. Any track whose unlock completion
    /// time is equal to or later than this value lights the notification icon.
    /// </summary>
    private long m_LastTimeViewed;

    /// <summary>
    /// Together with the next two fields, records the last selection, the time it changed and the
    /// scroll position at that moment; HandleSelection uses these to animate scrolling.
    /// </summary>
    private GameObject m_LastSelected;

    private float m_LastSelectedTime;

    private Vector2 m_LastScrollPosition;

    private GoTweenFlow m_JukeboxAppStartFlow;

    private GoTweenFlow m_JukeboxAppCloseFlow;

    private bool m_Active;

    private WindowBarTextRefresher titleBarRefresher;

    private WindowBarTextRefresher infoBarRefresher;

    private JukeboxInfoPanelComponent jipc;

    /// <summary>
    /// The last row whose add button (or, in the next field, remove button) was used. Its layout is
    /// restored when another row's button is used.
    /// </summary>
    private TrackListingEntry m_CurrentAddingButton;
    private TrackListingEntry m_CurrentRemovingButton;

    public Selectable AllSongsToggle;

    public Selectable CustomSongsToggle;

    public ToggleButtonStateDisplayer AllSongsStateDisplayer;

    public ToggleButtonStateDisplayer CustomSongsStateDisplayer;

    /// <summary>
    /// Writes only the last-viewed time, so LoadLauncher must read back exactly one long value.
    /// </summary>
    public override void SaveLauncher(Stream stream, IFormatter formatter)
    {
        formatter.Serialize(stream, m_LastTimeViewed);
    }

    public override void LoadLauncher(Stream stream, IFormatter formatter)
    {
        m_LastTimeViewed = (long)formatter.Deserialize(stream);
    }

    public override void OnLauncherLoaded()
    {
        RefreshNotificationIcon();
    }

    /// <summary>
    /// Walks every track and stops at the first one unlocked at or after the last viewing. For
    /// example, if the last view was at T and a track finished unlocking at T+5, the icon turns on.
    /// This method only switches the icon on; OnAppClose switches it off.
    /// </summary>
    private void RefreshNotificationIcon()
    {
        List<JukeBoxTrackListInfo.TrackInfo> playlist = JukeboxPlayer.GetPlaylist(JukeboxPlayer.Playlist.AllTracks);
        for (int i = 0; i < playlist.Count; i++)
        {
            long unlockCompletionTime = playlist[i].GetUnlockCompletionTime();
            if (m_LastTimeViewed <= unlockCompletionTime)
            {
                notificationIcon.SetActive(true);
                break;
            }
        }
    }

    /// <summary>
    /// Creates the row list on first use, so callers never get null even for a playlist that has
    /// not been populated yet.
    /// </summary>
    private List<TrackListingEntry> GetPlaylist(JukeboxPlayer.Playlist playlist)
    {
        if (m_PlaylistUI[(int)playlist] == null)
        {
            m_PlaylistUI[(int)playlist] = new List<TrackListingEntry>();
        }
        return m_PlaylistUI[(int)playlist];
    }

    /// <summary>
    /// Registers the two named buttons. OnWindowActive calls this on every opening, so OnAppClose
    /// must call TearDownInput to release them each time.
    /// </summary>
    private void ConfigureInput()
    {
        RenpyInputManager input = global::Renpy.Input;
        m_SwitchPlaylistKeyId = input.AddButtonToCheck("SwitchPlaylist");
        m_AddRemovePlaylistKeyId = input.AddButtonToCheck("AddRemovePlaylist");
    }

    private void TearDownInput()
    {
        RenpyInputManager input = global::Renpy.Input;
        input.RemoveButtonToCheck(m_SwitchPlaylistKeyId);
        input.RemoveButtonToCheck(m_AddRemovePlaylistKeyId);
    }

    /// <summary>
    /// One-time layout setup. On mobile the window is inset 80 units horizontally and 20 units
    /// vertically on each side, the controls are widened and scaled, the info panel moves into the
    /// player panel and the horizontal divider is hidden. On desktop a bottom bar is added instead.
    /// </summary>
    private void Start()
    {
        m_NavigatableObjects = new List<GameObject>();

        // Re-renders the bar texts whenever the input modality changes, so the button prompts
        // match the current device.
        RenpyInputManager.Instance.ModalityChangedEvent += RefreshButtonText;

        m_TrackListingPrefab = DesktopTrackListingPrefab;
        GameObject titleBarPrefab = TitleBarPrefab;
        GameObject infoPanelPrefab = InfoPanelPrefab;
        RectTransform controlPanelRectTransform = ControlPanelRectTransform;
        RectTransform rectTransform = Window.transform as RectTransform;

        if (LauncherMain.IsMobileVersion())
        {
            rectTransform.offsetMin = new Vector2(80f, 20f);
            rectTransform.offsetMax = new Vector2(-80f, -20f);
            m_TrackListingPrefab = MobileTrackListingPrefab;
            titleBarPrefab = MobileTitleBarPrefab;
            infoPanelPrefab = MobileInfoPanelPrefab;
            controlPanelRectTransform = PlayerPanel.transform as RectTransform;

            // Fixed widths split the mobile layout into a 710-wide control column beside a
            // 1050-wide playlist area, with the divider placed at x 710 between them.
            ControlPanelRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 710f);
            Toggle[] componentsInChildren = ControlPanelRectTransform.gameObject.GetComponentsInChildren<Toggle>();
            foreach (Toggle toggle in componentsInChildren)
            {
                toggle.transform.localScale = new Vector3(1.6f, 1.6f, 1f);
            }
            PlaylistsRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 1050f);

            DividerRectTransform.anchoredPosition = new Vector2(710f, 0f);

            // Limits the track image area to 400 units tall and places it 200 units down.
            TrackImageBoundsRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 400f);
            TrackImageBoundsRectTransform.anchoredPosition = new Vector2(0f,-200f);

            ControlsHorizontalDivider.SetActive(false);
        }
        else
        {
            m_TrackListingPrefab = DesktopTrackListingPrefab;

            GameObject bottomBar = Instantiate(BottomBarPrefab, PlayerPanel.transform);
        }
        // The window rect takes the offsets chosen above. On desktop this copies the window's
        // existing offsets unchanged.
        WindowRectTransform.offsetMin = rectTransform.offsetMin;
        WindowRectTransform.offsetMax = rectTransform.offsetMax;

        // The info panel supplies the track title, length, progress and transport controls. They
        // are cached in fields here so that later methods don't look them up again.
        GameObject infoPanel = Instantiate(infoPanelPrefab, controlPanelRectTransform);
        jipc = infoPanel.GetComponent<JukeboxInfoPanelComponent>();
        jipc.InfoButtonSelected += OnInfoButtonSelected;
        infoBarRefresher = infoPanel.GetComponent<WindowBarTextRefresher>();
        m_CurrentTrackLength = jipc.CurrentTrackLength;
        m_CurrentTrackTitle = jipc.CurrentTrackTitle;
        m_CurrentTrackProgress = jipc.CurrentTrackProgress;
        m_CurrentTrackProgressBar = jipc.CurrentTrackProgressBar;
        m_LoopToggle = jipc.Loop;
        jipc.SkipForward.onClick.AddListener(SkipForward);
        jipc.SkipBack.onClick.AddListener(SkipBackward);
        jipc.PlayPause.onClick.AddListener(Play);
        // The toggle's new value is ignored here, because ToggleLoop reads isOn from the toggle
        // itself.
        jipc.Loop.onValueChanged.AddListener((bool _) => { ToggleLoop(jipc.Loop); });

        m_PlayButtons[0] = jipc.NormalSprite;
        m_PlayButtons[1] = jipc.HighlightedSprite;

        // These six controls are the ones HandleSelection counts as inside the jukebox, besides
        // the track rows.
        m_NavigatableObjects.Add(jipc.SkipBack.gameObject);
        m_NavigatableObjects.Add(jipc.PlayPause.gameObject);
        m_NavigatableObjects.Add(jipc.SkipForward.gameObject);
        m_NavigatableObjects.Add(jipc.Loop.gameObject);
        m_NavigatableObjects.Add(AllSongsToggle.gameObject);
        m_NavigatableObjects.Add(CustomSongsToggle.gameObject);
        GameObject titleBar = Instantiate(titleBarPrefab, Window.transform);
        
        Button menu = titleBar.GetComponentInChildren<Button>();
        titleBarRefresher = titleBar.GetComponent<WindowBarTextRefresher>();

        // The first Button found in the title bar acts as the menu button and closes the app.
        menu.onClick.AddListener(delegate
        {
            ReturnToMenu();
        });

        RectTransform panelRect = PlayerPanel.GetComponent<RectTransform>();
        RectTransform titlePanel = titleBar.GetComponent<RectTransform>();
        // Shifts the player panel down by the title bar's height so the bar doesn't cover it.
        panelRect.anchoredPosition = new Vector2(0f, 0f - titlePanel.rect.height);

        RectTransform launcherCanvas = Window.transform.parent.gameObject.GetComponent<Canvas>().rootCanvas.GetComponent<RectTransform>();
        // On mobile the panel height is the root canvas height minus the title bar and the 40
        // units taken by the 20-unit top and bottom insets. For example, a 1080-high canvas with a
        // 60-high bar gives 980.
        if (LauncherMain.IsMobileVersion())
            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, launcherCanvas.rect.height - 40f - titlePanel.rect.height);
        else
        {
            panelRect.offsetMin = new Vector2(panelRect.offsetMin.x, 0f);
        }

        // Both tabs move down to play/pause and sideways to each other. Their right-hand link is
        // set later by SetRightNavigation and UpdateLoopNavigationPlaylist.
        Navigation navigation = AllSongsToggle.navigation;
        navigation.selectOnDown = jipc.PlayPause;
        navigation.selectOnRight = CustomSongsToggle;
        navigation.mode = Navigation.Mode.Explicit;
        AllSongsToggle.navigation = navigation;

        navigation = CustomSongsToggle.navigation;
        navigation.selectOnDown = jipc.PlayPause;
        navigation.selectOnLeft = AllSongsToggle;
        navigation.mode = Navigation.Mode.Explicit;
        CustomSongsToggle.navigation = navigation;
    }

    public override void OnAppStart()
    {
        base.OnAppStart();
    }

    public override IEnumerator PerformAppStart(UnityPS.CoroutineID id)
    {
        // Syncs the loop toggle and tab display, localises the text and rebuilds the lists, and
        // only then launches the base start coroutine under the same id.
        RefreshToggle();
        SetupLocalization();
        OnWindowActive();
        UnityPS.CoroutineManager.StartCoroutine(id, base.PerformAppStart(id));
        yield return null;
    }

    private void RefreshButtonText(RenpyInputModality newModality)
    {
        if (titleBarRefresher != null)
        {
            titleBarRefresher.RefreshText();
        }
        if (infoBarRefresher != null)
        {
            infoBarRefresher.RefreshText();
        }
    }

    private void SetupLocalization()
    {
        RefreshButtonText(global::Renpy.Input.CurrentInputModality);

        // Only the placeholder titles are replaced with the localised "Not Playing"; a title that
        // already shows a track is left as it is.
        if (m_CurrentTrackTitle.text == "Not Playing" || m_CurrentTrackTitle.text == "Track Title")
        {
            m_CurrentTrackTitle.text = global::Renpy.Text.GetLocalisedString("Not Playing", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
        }
    }

    public void OnWindowActive()
    {
        // Each opening starts on the full track list, whatever was on screen before.
        m_CurrentView = JukeboxPlayer.Playlist.AllTracks;
        m_EventSystem = EventSystem.current;
        ConfigureInput();
        PopulateTracklisting();
        JukeboxPlayer.CurrentTrack currentTrack = JukeboxPlayer.GetCurrentTrack();
        if (currentTrack.CurrentTrackValid())
        {
            // Only ensures that the list for the playing track's playlist exists; the returned
            // list isn't used.
            GetPlaylist(currentTrack.Playlist);
        }
        ShowPlaylist(m_CurrentView);
        ToggleMusicTab(isAllSongs : true, makeHighlighted : false);

        m_Active = true;
    }

    public override void OnAppClose()
    {
        // Stored as a UTC file time so it compares directly with the track unlock completion times
        // in RefreshNotificationIcon.
        m_LastTimeViewed = DateTime.Now.ToFileTimeUtc();
        notificationIcon.SetActive(false);
        // The rows are destroyed just below, so the references to them are dropped first.
        m_HighlightedTrackListing = null;
        m_CurrentlyPlayingTrackListing = null;
        ClearAllTracksPlaylist();
        ClearCustomPlaylist();
        TearDownInput();
    }

    private void OnEnable()
    {
        m_JukeboxImagesBundle = RenPyParser.AssetManagement.ActiveAssetBundles.PerformLoadBundle("jukebox_images");
    }

    private void OnDisable()
    {
        // The sprite is cleared before the bundle is unloaded with all its assets, so the image
        // never points at a destroyed sprite.
        TrackImage.sprite = null;
        m_JukeboxImagesBundle.Unload(true);
    }

    public override bool SupportsMiniPlayer()
    {
        return false;
    }

    private void HandleInput()
    {
        // Cancel input closes the app by setting the close flag.
        if (RenpyInputManager.Instance.CancelInputDetected)
        {
            ReturnToMenu();
        }
    }

    /// <summary>
    /// Rebuilds both lists from the player. Each track's lock state is refreshed before its row is
    /// made, because locked tracks get inactive rows, and numbering and navigation skip inactive
    /// rows.
    /// </summary>
    private void PopulateTracklisting()
    {
        ClearAllTracksPlaylist();
        List<JukeBoxTrackListInfo.TrackInfo> playlist = JukeboxPlayer.GetPlaylist(JukeboxPlayer.Playlist.AllTracks);
        for (int i = 0; i < playlist.Count; i++)
        {
            JukeBoxTrackListInfo.TrackInfo trackInfo = playlist[i];
            trackInfo.UpdateTrackLockState();
            AddTrackListingEntryToPlaylist(trackInfo, JukeboxPlayer.Playlist.AllTracks);
        }
        UpdateNavigationForPlaylist(JukeboxPlayer.Playlist.AllTracks);
        ClearCustomPlaylist();
        List<JukeBoxTrackListInfo.TrackInfo> playlist2 = JukeboxPlayer.GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist);
        for (int j = 0; j < playlist2.Count; j++)
        {
            JukeBoxTrackListInfo.TrackInfo trackInfo2 = playlist2[j];
            trackInfo2.UpdateTrackLockState();
            AddTrackListingEntryToPlaylist(trackInfo2, JukeboxPlayer.Playlist.CustomPlaylist);
        }
        UpdateNavigationForPlaylist(JukeboxPlayer.Playlist.CustomPlaylist);
    }

    private void AddTrackListingEntryToPlaylist(JukeBoxTrackListInfo.TrackInfo trackInfo, JukeboxPlayer.Playlist playlist)
    {
        // Creates the row under the playlist's scroll content and hides it if the track is locked.
        GameObject trackListing = Instantiate(m_TrackListingPrefab, PlaylistScrollviews[(int)playlist].content.transform);
        trackListing.SetActive(trackInfo.Unlocked);

        // Sets the compact layout offsets that the button listeners below use when restoring a
        // previously used row.
        k_TrackLengthTextPositionRight = -20f;
        k_TrackLengthTextPositionMid = -150f;
        k_TrackLengthTextPositionLeft = -220f;

        k_TrackNameRightOffsetSmall = -60f;
        k_TrackNameRightOffsetMed = -185f;
        k_TrackNameRightOffsetBig = -250f;

        TrackListingEntry listing = trackListing.GetComponent<TrackListingEntry>();

        // Rows without an add button skip all button wiring. The other rows show a remove button
        // on the custom list and an add button on the full list.
        if (listing.AddToPlaylistButton != null)
        {
            if (playlist == JukeboxPlayer.Playlist.CustomPlaylist)
            {
                listing.AddToPlaylistButton.gameObject.SetActive(false);
                listing.RemoveFromPlaylistButton.gameObject.SetActive(true);

                // Pressing remove restores the previously used row's button, layout and focus,
                // remembers this row, and removes it from the custom playlist.
                listing.RemoveFromPlaylistButton.onValueChanged.AddListener((bool val) =>
                {
                    if(m_CurrentRemovingButton)
                    {
                        m_CurrentRemovingButton.RemoveFromPlaylistButton.gameObject.SetActive(true);
                        m_CurrentRemovingButton.TrackLength.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(k_TrackLengthTextPositionMid, 0);
                        RectTransform tn = m_CurrentRemovingButton.TrackName.rectTransform;
                        tn.offsetMax = new Vector2(k_TrackNameRightOffsetMed, tn.offsetMax.y);
                        m_CurrentRemovingButton.RemoveFromPlaylistButton.Select();

                    }
                    m_CurrentRemovingButton = listing;
                    RemoveFromCustomPlaylist(listing);
                });
            }
            else
            {
                listing.RemoveFromPlaylistButton.gameObject.SetActive(false);

                // Pressing add restores the previously used row's layout, adds this track to the
                // custom playlist, disables this add button, and flashes the row's highlight for
                // half a second.
                listing.AddToPlaylistButton.onValueChanged.AddListener((bool val) =>
                {
                    if (m_CurrentAddingButton)
                    {
                        m_CurrentAddingButton.AddToPlaylistButton.gameObject.SetActive(true);
                        m_CurrentAddingButton.TrackLength.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(k_TrackLengthTextPositionMid, 0);
                        RectTransform tn = m_CurrentAddingButton.TrackName.rectTransform;
                        tn.offsetMax = new Vector2(k_TrackNameRightOffsetMed, tn.offsetMax.y);
                    }

                    m_CurrentAddingButton = listing;
                    AddToCustomPlaylist(listing);
                    m_CurrentAddingButton.AddToPlaylistButton.interactable = false;
                    StartCoroutine(FlashTrackHighlight(0.5f, listing));
                });
            }
        }

        // Keeps the blank spacer as the last child, so new rows always appear above it.
        if (m_BlankObjects[(int)playlist] != null)
        {
            m_BlankObjects[(int)playlist].transform.SetAsLastSibling();
        }
        else
        {
            CreateBlank(playlist);
        }

        listing.JukeboxApp = this;
        List<TrackListingEntry> trackListings = GetPlaylist(playlist);
        // The track number is one more than the count of visible rows already in the list, so
        // locked tracks don't use up a number. For example, three existing rows with one locked
        // give number 3.
        int num = 1;
        for (int i = 0; i < trackListings.Count; i++)
        {
            if (trackListings[i].gameObject.activeSelf)
            {
                num++;
            }
        }
        listing.SetTrackInfoAndPlaylist(trackInfo, num, playlist);
        GetPlaylist(playlist).Add(listing);
    }

    /// <summary>
    /// Turns the highlight off and waits the given number of seconds. It then ends with the
    /// highlight on only if this row is still the focused one.
    /// </summary>
    private IEnumerator FlashTrackHighlight(float duration, TrackListingEntry entry)
    {
        entry.SetHighlighted(false);

        yield return new WaitForSeconds(duration);
        entry.SetHighlighted(true);

        if(m_HighlightedTrackListing == entry)
        {
            entry.SetHighlighted(true);
        }
        else
        {
            entry.SetHighlighted(false);
        }
    }

    private void CreateBlank(JukeboxPlayer.Playlist playlist)
    {
        ScrollRect scrollView = PlaylistScrollviews[(int)playlist];
        RectTransform playlistRT = scrollView.content;

        m_BlankObjects[(int)playlist] = Instantiate(BlankPanel, playlistRT.transform);
        m_BlankObjects[(int)playlist].GetComponent<Image>().color = BlankColor;
    }

    /// <summary>
    /// Adds the focused row, or the playing row if no row is focused. Does nothing when both are
    /// null.
    /// </summary>
    public void AddHighlightedToCustomPlaylist()
    {
        if (m_HighlightedTrackListing)
        {
            AddToCustomPlaylist(m_HighlightedTrackListing);
            return;
        }
        if (m_CurrentlyPlayingTrackListing)
        {
            AddToCustomPlaylist(m_CurrentlyPlayingTrackListing);
        }
    }

    public void AddToCustomPlaylist(TrackListingEntry entry)
    {
        // The UI row is created before the player is told, and navigation for the custom list is
        // relinked afterwards.
        AddTrackListingEntryToPlaylist(entry.TrackInfo, JukeboxPlayer.Playlist.CustomPlaylist);
        JukeboxPlayer.AddToCustomPlaylist(entry.TrackInfo);
        UpdateNavigationForPlaylist(JukeboxPlayer.Playlist.CustomPlaylist);
    }

    public void RemoveHighlightedFromCustomPlaylist()
    {
        if (m_HighlightedTrackListing)
        {
            RemoveFromCustomPlaylist(m_HighlightedTrackListing);
            return;
        }
        if (m_CurrentlyPlayingTrackListing)
        {
            RemoveFromCustomPlaylist(m_CurrentlyPlayingTrackListing);
        }
    }

    /// <summary>
    /// Expects the entry to be in the custom row list. Its index there is also the index removed
    /// from the player's playlist, so the two lists must stay in the same order.
    /// </summary>
    public void RemoveFromCustomPlaylist(TrackListingEntry entry)
    {
        int index = GetIndexOfTrackEntryInPlaylist(entry, JukeboxPlayer.Playlist.CustomPlaylist);
        RemoveFromCustomPlaylist(index);
        UpdateNumbersOnCustomPlaylist();
        UpdateLoopNavigationPlaylist(JukeboxPlayer.Playlist.CustomPlaylist);
    }

    /// <summary>
    /// Removes the track from the player first and then from the UI, keeping their indexes aligned.
    /// When the custom list is on screen, focus moves to the row at the old focused index, clamped
    /// into the shorter list. For example, focus on index 4 of 5 rows moves to index 3, and no
    /// focus (-1) clamps to 0.
    /// </summary>
    private void RemoveFromCustomPlaylist(int index)
    {
        JukeboxPlayer.RemoveFromCustomPlaylist(index);
        int highlightedIndex = -1;
        if (m_HighlightedTrackListing != null)
        {
            highlightedIndex = GetIndexOfTrackEntryInPlaylist(m_HighlightedTrackListing, m_CurrentView);
        }
        List<TrackListingEntry> playlist = GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist);
        UnityEngine.Object.Destroy(playlist[index].gameObject);
        playlist.RemoveAt(index);

        if (m_CurrentView == JukeboxPlayer.Playlist.CustomPlaylist)
        {
            if (playlist.Count > 0)
            {
                highlightedIndex = Mathf.Clamp(highlightedIndex, 0, playlist.Count - 1);
                m_HighlightedTrackListing = playlist[highlightedIndex];
                m_HighlightedTrackListing.SetHighlighted(true);
            }
            else
            {
                m_HighlightedTrackListing = null;
            }
        }
        // The info panel is refreshed because the removed track may have been the current one.
        SetTrackInfo(JukeboxPlayer.GetCurrentTrackEntry());
        UpdateNumbersOnCustomPlaylist();
        UpdateNavigationForPlaylist(m_CurrentView);
    }

    private void UpdateNumbersOnCustomPlaylist()
    {
        // Renumbers the rows from 1 in list order.
        List<TrackListingEntry> playlist = GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist);
        for (int i = 0; i < playlist.Count; i++)
        {
            TrackListingEntry trackListingEntry = playlist[i];
            trackListingEntry.SetTrackNumber(i + 1);
        }
    }

    /// <summary>
    /// For each row, finds the nearest visible row above and below, skipping locked rows. It then
    /// links the row, the loop toggle and the row's add or remove button to those neighbours.
    /// Neighbouring buttons are linked to each other, so moving up and down stays in the button
    /// column.
    /// </summary>
    private void UpdateNavigationForPlaylist(JukeboxPlayer.Playlist playlistType)
    {
        List<TrackListingEntry> playlist = GetPlaylist(playlistType);
        for (int i = 0; i < playlist.Count; i++)
        {
            Selectable selectPrev = null;
            Selectable selectNext = null;

            TrackListingEntry prevTrack = null;
            TrackListingEntry nextTrack = null;

            for (int j = i; --j >= 0 && selectPrev == null; )
            {
                if (playlist[j].gameObject.activeSelf)
                {
                    selectPrev = playlist[j].GetComponent<Selectable>();
                    prevTrack = playlist[j];
                }
            }
            for (int j = i; ++j < playlist.Count && selectNext == null; )
            {
                if (playlist[j].gameObject.activeSelf)
                {
                    selectNext = playlist[j].GetComponent<Selectable>();
                    nextTrack = playlist[j];
                }

            }
            Selectable trackSelectable = playlist[i].GetComponent<Selectable>();
            Debug.Log("Song: " + trackSelectable.gameObject.name + "/" + playlist[i].TrackName);

            if (playlist[i].AddToPlaylistButton.IsActive())
            {
                UnityPS.UIHelper.SetExplicitNavigation(trackSelectable, selectPrev, selectNext, m_LoopToggle, playlist[i].AddToPlaylistButton);
                // Neighbour buttons are used only when a neighbour row was found; otherwise
                // prevTrack and nextTrack are null.
                UnityPS.UIHelper.SetExplicitNavigation(playlist[i].AddToPlaylistButton, selectPrev == null ? null : prevTrack.AddToPlaylistButton, selectNext == null ? null : nextTrack.AddToPlaylistButton, trackSelectable, null);


                // Disable add if song is already in list
                List<TrackListingEntry> customPlaylist = GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist);
                // Tracks are matched by the text of their name labels.
                bool buttonFound = false;

                for (int l = 0; l < customPlaylist.Count; l++)
                {
                    if (customPlaylist[l].TrackName.text == playlist[i].TrackName.text)
                    {
                        playlist[i].AddToPlaylistButton.interactable = false;
                        buttonFound = true;
                    }
                }
                // Re-enables the button once the track is no longer in the custom list, for
                // example after a removal.
                if (!buttonFound)
                {
                    playlist[i].AddToPlaylistButton.interactable = true;
                }

            }
            else if (playlist[i].RemoveFromPlaylistButton.IsActive())
            {
                UnityPS.UIHelper.SetExplicitNavigation(trackSelectable, selectPrev, selectNext, m_LoopToggle, playlist[i].RemoveFromPlaylistButton);
                UnityPS.UIHelper.SetExplicitNavigation(playlist[i].RemoveFromPlaylistButton, selectPrev == null ? null : prevTrack.RemoveFromPlaylistButton, selectNext == null ? null : nextTrack.RemoveFromPlaylistButton, trackSelectable, null);
            }
            else
            {
                UnityPS.UIHelper.SetExplicitNavigation(trackSelectable, selectPrev, selectNext, m_LoopToggle, null);
            }
        }
    }

    private void ClearAllTracksPlaylist()
    {
        // Destroys rows from the front until the list is empty. The list empties at once, while
        // Destroy only takes effect at the end of the frame.
        List<TrackListingEntry> playlist = GetPlaylist(JukeboxPlayer.Playlist.AllTracks);
        while (playlist.Count > 0)
        {
            UnityEngine.Object.Destroy(playlist[0].gameObject);
            playlist.RemoveAt(0);
        }
    }

    private void ClearCustomPlaylist()
    {
        List<TrackListingEntry> playlist = GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist);
        while (playlist.Count > 0)
        {
            UnityEngine.Object.Destroy(playlist[0].gameObject);
            playlist.RemoveAt(0);
        }
    }

    /// <summary>
    /// Splits seconds into whole minutes and zero-padded whole seconds. For example, 125.7 gives 2
    /// minutes and 5 seconds, shown as "2:05".
    /// </summary>
    private static string FloatToMinutesSeconds(float lengthSeconds)
    {
        int minutes = (int)Math.Floor(lengthSeconds / 60f);
        int seconds = (int)Math.Floor(lengthSeconds - (float)(minutes * 60));
        return string.Format("{0}:{1:D2}", minutes, seconds);
    }

    private static string GetProgressText(float progress, JukeBoxTrackListInfo.TrackInfo trackInfo)
    {
        return FloatToMinutesSeconds(progress);
    }

    /// <summary>
    /// Returns the fraction of the track played, never less than 0.01 so the bar never looks fully
    /// empty. For example, 30 s into a 200 s track gives 0.15, and 0 s gives 0.01. With no track it
    /// returns 0.01.
    /// </summary>
    public static float GetProgressBarValue(float progress, JukeBoxTrackListInfo.TrackInfo trackInfo)
    {
        if (trackInfo == null)
        {
            return 0.01f;
        }
        return Mathf.Max(progress / trackInfo.Length, 0.01f);
    }

    private void SetTrackInfo(JukeBoxTrackListInfo.TrackInfo trackInfo)
    {
        // With no track the image is hidden through ShowTrackImageAndInfo(null), and the text
        // fields are left as they were.
        if (trackInfo == null)
        {
            ShowTrackImageAndInfo(null);
            return;
        }
        m_CurrentTrackTitle.SetText("<b>" + trackInfo.TrackName + "</b>\n" + trackInfo.TrackArtist);
        m_CurrentTrackLength.SetText(FloatToMinutesSeconds(trackInfo.Length));
        if (trackInfo.TrackImageRef != null && trackInfo.TrackImageRef.HasImage())
        {
            ShowTrackImageAndInfo(trackInfo.TrackImageRef);
        }
        else
        {
            TrackImage.sprite = DefaultTrackImage;
        }
    }

    /// <summary>
    /// Compares sprite names so that the same image isn't reloaded on every update, since
    /// SetTrackInfo runs each frame. When the image changes, the old sprite is unloaded before the
    /// new one is loaded from the jukebox bundle.
    /// </summary>
    private void ShowTrackImageAndInfo(UnityPS.SpriteAssetBundleRef newImageRef)
    {
        string currentImageName = null;
        if (TrackImage.sprite != null)
        {
            currentImageName = TrackImage.sprite.name;
        }
        string newImageName = null;
        if (newImageRef != null)
        {
            newImageName = newImageRef.AssetName;
        }
        if (currentImageName == newImageName)
        {
            return;
        }
        Sprite sprite = TrackImage.sprite;
        TrackImage.sprite = null;
        if (sprite != null)
        {
            Resources.UnloadAsset(sprite);
        }
        if (newImageRef == null)
        {
            TrackImage.gameObject.SetActive(false);
            return;
        }
        TrackImage.gameObject.SetActive(true);
        TrackImage.sprite = newImageRef.Load(m_JukeboxImagesBundle);
    }

    /// <summary>
    /// Finds the current track's row only when the track plays from the list on screen and its
    /// position falls within the rows; otherwise no row is marked. SetPlaying is called only when
    /// the playing row changes.
    /// </summary>
    private void UpdatePlayingTrack()
    {
        JukeboxPlayer.CurrentTrack currentTrack = JukeboxPlayer.GetCurrentTrack();
        TrackListingEntry trackListingEntry = null;
        if (currentTrack.CurrentTrackValid() && currentTrack.Playlist == m_CurrentView)
        {
            List<TrackListingEntry> playlist = GetPlaylist(currentTrack.Playlist);
            if (playlist.Count > currentTrack.Position)
            {
                trackListingEntry = playlist[currentTrack.Position];
            }
        }
        if (trackListingEntry != m_CurrentlyPlayingTrackListing)
        {
            if (m_CurrentlyPlayingTrackListing)
            {
                m_CurrentlyPlayingTrackListing.SetPlaying(false);
            }
            if (trackListingEntry)
            {
                trackListingEntry.SetPlaying(true);
            }
            m_CurrentlyPlayingTrackListing = trackListingEntry;
        }
    }

    private int GetIndexOfTrackEntryInPlaylist(TrackListingEntry trackListingEntry, JukeboxPlayer.Playlist playlist)
    {
        List<TrackListingEntry> playlist2 = GetPlaylist(playlist);
        for (int i = 0; i < playlist2.Count; i++)
        {
            TrackListingEntry entry = playlist2[i];
            // The cast to object compares references directly, bypassing Unity's overloaded
            // equality. Returns -1 when the entry isn't in the list.
            if ((object)trackListingEntry == entry)
            {
                return i;
            }
        }
        return -1;
    }

    private void SetPlayButtonsSprites(Sprite[] sprites)
    {
        if (m_PlayButtons == null)
        {
            return;
        }
        for (int i = 0; i < m_PlayButtons.Length; i++)
        {
            // Each button image takes the sprite at its own index, normal first and highlighted
            // second.
            m_PlayButtons[i].sprite = sprites[i];
        }
    }

    public override void RequestAppClose()
    {
        m_Close = true;
    }

    public override LauncherAppId OnAppUpdate()
    {
        // Whenever the base update doesn't return ContinueUpdate, its result is passed straight
        // through. Otherwise this method handles input, track info, the play button, progress and
        // selection, and then returns None.
        LauncherAppId launcherAppId = base.OnAppUpdate();
        if (launcherAppId != LauncherAppId.ContinueUpdate)
        {
            return launcherAppId;
        }
        HandleInput();
        JukeboxPlayer.CurrentTrack currentTrack = JukeboxPlayer.GetCurrentTrack();
        JukeboxPlayer.PlayerState playerState = JukeboxPlayer.GetPlayerState();
        SetTrackInfo(JukeboxPlayer.GetCurrentTrackEntry());
        UpdatePlayingTrack();
        // Shows the play sprite when stopped, paused or without a valid track, and the pause
        // sprite while playing. Progress updates only while playing.
        if (!currentTrack.CurrentTrackValid() || playerState == JukeboxPlayer.PlayerState.Stopped)
        {
            SetPlayButtonsSprites(PlaySprites);
        }
        else
        {
            if (playerState == JukeboxPlayer.PlayerState.Paused)
            {
                SetPlayButtonsSprites(PlaySprites);
            }
            else
            {
                SetPlayButtonsSprites(PauseSprites);
            }
            if (playerState != JukeboxPlayer.PlayerState.Paused)
            {
                JukeBoxTrackListInfo.TrackInfo currentTrackEntry = JukeboxPlayer.GetCurrentTrackEntry();
                float currentTrackProgress = JukeboxPlayer.GetCurrentTrackProgress();
                // A negative progress value skips the text and bar update.
                if (currentTrackProgress >= 0f)
                {
                    string progressText = GetProgressText(currentTrackProgress, currentTrackEntry);
                    m_CurrentTrackProgress.SetText(progressText);
                    float progressBarValue = GetProgressBarValue(currentTrackProgress, currentTrackEntry);
                    m_CurrentTrackProgressBar.value = progressBarValue;

                    // Once 30% of the track has played, the track's unlock trigger fires, for
                    // example at 60 s of a 200 s track. It is called again on every later update
                    // while the track keeps playing.
                    if (progressBarValue >= 0.3f && !string.IsNullOrEmpty(currentTrackEntry.TriggerUnlockName))
                    {
                        UnlockSystem.Instance.Trigger(currentTrackEntry.TriggerUnlockName, null);
                    }
                }
            }
        }
        HandleSelection();
        return LauncherAppId.None;
    }

    private void HandleSelection()
    {
        RenpyInputModality currentInputModality = global::Renpy.Input.CurrentInputModality;
        // The mouse blocker is on for keyboard and controller input, so the pointer doesn't take
        // focus away.
        LauncherMain.MouseInputBlockerSetEnabled(currentInputModality != RenpyInputModality.Mouse && currentInputModality != RenpyInputModality.Touch);
        GameObject currentSelectedGameObject = m_EventSystem.currentSelectedGameObject;
        // Each new selection records the time and the starting scroll position, so
        // LerpItemIntoViewNew can animate from that point.
        if (currentSelectedGameObject != m_LastSelected)
        {
            m_LastSelected = currentSelectedGameObject;
            m_LastScrollPosition = PlaylistScrollviews[(int)m_CurrentView].normalizedPosition;
            m_LastSelectedTime = Time.time;
        }
        if (m_HighlightedTrackListing != null && (RenpyInputManager.Instance.CurrentInputModality == RenpyInputModality.Keyboard || RenpyInputManager.Instance.CurrentInputModality == RenpyInputModality.Controller))
        {
            UnityPS.UIHelper.LerpItemIntoViewNew(PlaylistScrollviews[(int)m_CurrentView], m_HighlightedTrackListing.transform as RectTransform, m_LastScrollPosition, m_LastSelectedTime, Vector2.zero, 0f, 0.5f, new Vector2(0f, 150f));
        }
        bool selectionOutsideJukebox = currentSelectedGameObject == null;
        bool navigatableSelected = false;
        if (currentSelectedGameObject != null)
        {
            for (int i = 0; i < m_NavigatableObjects.Count; i++)
            {
                if (currentSelectedGameObject == m_NavigatableObjects[i])
                {
                    navigatableSelected = true;
                    break;
                }
            }
            // Focus counts as inside when it is one of the navigatable controls, a row, or a
            // direct child of a row such as its add or remove button.
            selectionOutsideJukebox = selectionOutsideJukebox || (!navigatableSelected && !currentSelectedGameObject.CompareTag("TrackListingEntry") && !currentSelectedGameObject.transform.parent.CompareTag("TrackListingEntry"));
        }
        if (!selectionOutsideJukebox)
        {
            // A child button of a row has focus, so its row becomes the highlighted one. If the
            // button isn't interactable, such as a disabled add button, the row shows as selected;
            // otherwise the row highlight is turned off so the button's own focus state shows.
            if (currentSelectedGameObject.transform.parent.CompareTag("TrackListingEntry"))
            {
                TrackListingEntry component = currentSelectedGameObject.transform.parent.GetComponent<TrackListingEntry>();
                SetHighlightedTrack(component);
                if (!currentSelectedGameObject.GetComponent<Selectable>().IsInteractable())
                {
                    component.SetSelected();
                }
                else
                {
                    component.SetHighlighted(false);
                }

                SetRightNavigation(component);
            }
            else
            {
                TrackListingEntry trackEntry = currentSelectedGameObject.GetComponent<TrackListingEntry>();
                if (trackEntry)
                {
                    SetHighlightedTrack(trackEntry);
                    trackEntry.SetHighlighted(true);

                    SetRightNavigation(trackEntry);
                }
            }
        }
        // With keyboard or controller input and focus outside the jukebox, focus falls back to the
        // highlighted row or else the first row. If nothing is selected and the list is empty, the
        // All Songs tab takes focus.
        if (selectionOutsideJukebox && currentInputModality != RenpyInputModality.Mouse && currentInputModality != RenpyInputModality.Touch)
        {
            if (m_HighlightedTrackListing == null)
            {
                List<TrackListingEntry> playlist = GetPlaylist(m_CurrentView);
                if (playlist.Count > 0)
                {
                    m_HighlightedTrackListing = playlist[0];
                }
            }
            if (m_HighlightedTrackListing != null)
            {
                m_HighlightedTrackListing.SetSelected();
                m_HighlightedTrackListing.SetHighlighted(true);
            }
            if (currentSelectedGameObject == null && GetPlaylist(m_CurrentView).Count <= 0)
            {
                AllSongsToggle.Select();
            }
            m_LastSelected = currentSelectedGameObject;
        }
    }

    public async void ReturnToMenu()
    {
        m_Close = true;
    }

    /// <summary>
    /// Shows one tab as pressed and points the up link of the four transport controls at the other
    /// tab.
    /// </summary>
    private void ToggleMusicTab(bool isAllSongs, bool makeHighlighted)
    {
        if (isAllSongs)
        {
            CustomSongsStateDisplayer.MakeNormal();
            AllSongsStateDisplayer.MakePressed(makeHighlighted);

            var navigationSB = jipc.SkipBack.navigation;
            navigationSB.selectOnUp = CustomSongsToggle;
            jipc.SkipBack.navigation = navigationSB;

            var navigationPP = jipc.PlayPause.navigation;
            navigationPP.selectOnUp = CustomSongsToggle;
            jipc.PlayPause.navigation = navigationPP;

            var navigationSF = jipc.SkipForward.navigation;
            navigationSF.selectOnUp = CustomSongsToggle;
            jipc.SkipForward.navigation = navigationSF;

            var navigationL = jipc.Loop.navigation;
            navigationL.selectOnUp = CustomSongsToggle;
            jipc.Loop.navigation = navigationL;
        }
        else
        {
            AllSongsStateDisplayer.MakeNormal();
            CustomSongsStateDisplayer.MakePressed(makeHighlighted);

            var navigationSB = jipc.SkipBack.navigation;
            navigationSB.selectOnUp = AllSongsToggle;
            jipc.SkipBack.navigation = navigationSB;

            var navigationPP = jipc.PlayPause.navigation;
            navigationPP.selectOnUp = AllSongsToggle;
            jipc.PlayPause.navigation = navigationPP;

            var navigationSF = jipc.SkipForward.navigation;
            navigationSF.selectOnUp = AllSongsToggle;
            jipc.SkipForward.navigation = navigationSF;

            var navigationL = jipc.Loop.navigation;
            navigationL.selectOnUp = AllSongsToggle;
            jipc.Loop.navigation = navigationL;
        }
    }

    /// <summary>
    /// Sets the right-hand link of the loop toggle and the Custom Songs tab to the given row, or
    /// clears it when the row is null.
    /// </summary>
    private void SetRightNavigation(TrackListingEntry entry)
    {
        var navigationL = jipc.Loop.navigation;
        navigationL.selectOnRight = entry != null ? entry.GetComponent<Selectable>() : null;
        jipc.Loop.navigation = navigationL;

        navigationL = CustomSongsToggle.navigation;
        navigationL.selectOnRight = entry != null ? entry.GetComponent<Selectable>() : null;
        CustomSongsToggle.navigation = navigationL;
    }

    public void SwitchPlaylists()
    {
        // The view is switched before ShowPlaylist runs, so UpdatePlayingTrack inside ShowPlaylist
        // already sees the new view.
        if (m_CurrentView == JukeboxPlayer.Playlist.AllTracks)
        {
            ToggleMusicTab(false, false);
            m_CurrentView = JukeboxPlayer.Playlist.CustomPlaylist;
        }
        else if (m_CurrentView == JukeboxPlayer.Playlist.CustomPlaylist)
        {
            ToggleMusicTab(true, false);
            m_CurrentView = JukeboxPlayer.Playlist.AllTracks;
        }
        ShowPlaylist(m_CurrentView);
    }

    public void ShowAllTracks()
    {
        // The tab is shown as highlighted because this call comes from a direct press on it.
        ToggleMusicTab(true, true);
        ShowPlaylist(JukeboxPlayer.Playlist.AllTracks);
        m_CurrentView = JukeboxPlayer.Playlist.AllTracks;
    }

    public void ShowCustomPlaylist()
    {
        ToggleMusicTab(false, true);
        ShowPlaylist(JukeboxPlayer.Playlist.CustomPlaylist);
        m_CurrentView = JukeboxPlayer.Playlist.CustomPlaylist;
    }

    /// <summary>
    /// Activates one list's parent and relinks navigation. It then picks the row the side controls
    /// point to: the playing row if the current track is from this list, otherwise the first row,
    /// otherwise none. Highlights in both lists are cleared.
    /// </summary>
    private void ShowPlaylist(JukeboxPlayer.Playlist playlistType)
    {
        bool isCustomPlaylist = playlistType == JukeboxPlayer.Playlist.CustomPlaylist;
        PlayListParents[0].SetActive(!isCustomPlaylist);
        PlayListParents[1].SetActive(isCustomPlaylist);
        if (m_AddToPlaylistButton != null)
        {
            m_AddToPlaylistButton.SetActive(!isCustomPlaylist);
        }
        if (m_RemoveFromPlaylistButton != null)
        {
            m_RemoveFromPlaylistButton.SetActive(isCustomPlaylist);
        }
        UpdateLoopNavigationPlaylist(playlistType);
        UpdateNavigationForPlaylist(playlistType);
        TrackListingEntry trackListingEntry = null;
        List<TrackListingEntry> playlist = GetPlaylist(playlistType);
        if (JukeboxPlayer)
        {
            UpdatePlayingTrack();
            JukeboxPlayer.CurrentTrack currentTrack = JukeboxPlayer.GetCurrentTrack();
            if (currentTrack.CurrentTrackValid() && currentTrack.Playlist == playlistType)
            {
                trackListingEntry = playlist[currentTrack.Position];
            }
            else if (playlist.Count > 0)
            {
                trackListingEntry = playlist[0];
            }
        }
        ClearTrackHighlights(JukeboxPlayer.Playlist.AllTracks);
        ClearTrackHighlights(JukeboxPlayer.Playlist.CustomPlaylist);
        SetRightNavigation(trackListingEntry);
    }

    /// <summary>
    /// Keeps the loop toggle's up and left links, and points its remaining link and the Custom
    /// Songs tab's right-hand link at the first row. Both are cleared when the list is empty.
    /// </summary>
    private void UpdateLoopNavigationPlaylist(JukeboxPlayer.Playlist playlistType)
    {
        if (m_LoopToggle != null)
        {
            List<TrackListingEntry> playlist = GetPlaylist(playlistType);
            Selectable selectOnUp = m_LoopToggle.navigation.selectOnUp;
            Selectable selectOnDown = null;
            if (playlist.Count > 0)
            {
                selectOnDown = playlist[0].GetComponent<Selectable>();
            }
            UnityPS.UIHelper.SetExplicitNavigation(m_LoopToggle, selectOnUp, null, m_LoopToggle.navigation.selectOnLeft, selectOnDown);

            var navigationL = CustomSongsToggle.navigation;
            navigationL.selectOnRight = selectOnDown;
            CustomSongsToggle.navigation = navigationL;
        }
    }

    private void OnInfoButtonSelected()
    {
        // When the info panel takes focus, no row stays highlighted in either list.
        m_HighlightedTrackListing = null;
        ClearTrackHighlights(JukeboxPlayer.Playlist.AllTracks);
        ClearTrackHighlights(JukeboxPlayer.Playlist.CustomPlaylist);
    }

    public void SetHighlightedTrack(TrackListingEntry trackListingEntry)
    {
        // The old row is unhighlighted before the new one is highlighted; passing null only clears
        // the highlight.
        if (m_HighlightedTrackListing == trackListingEntry)
        {
            return;
        }
        if (m_HighlightedTrackListing != null)
        {
            m_HighlightedTrackListing.SetHighlighted(false);
        }
        m_HighlightedTrackListing = trackListingEntry;
        if (m_HighlightedTrackListing)
        {
            m_HighlightedTrackListing.SetHighlighted(true);
        }
    }

    public void ClearTrackHighlights(JukeboxPlayer.Playlist playlistType)
    {
        foreach (TrackListingEntry item in GetPlaylist(playlistType))
        {
            item.SetHighlighted(false);
        }
    }

    public void Play(TrackListingEntry entry, JukeboxPlayer.Playlist playlist)
    {
        // Stops whatever is playing, then starts the player at this row's index in the given list,
        // which must match the player's own list order.
        Stop();
        int indexOfTrackEntryInPlaylist = GetIndexOfTrackEntryInPlaylist(entry, playlist);
        JukeboxPlayer.Play(indexOfTrackEntryInPlaylist, playlist);
        entry.SetPlaying(true);
        SetTrackInfo(entry.TrackInfo);
    }

    public void Play()
    {
        // Works as a play/stop button: playback starts only from Stopped, and any other state,
        // paused included, stops it.
        if (JukeboxPlayer.GetPlayerState() == JukeboxPlayer.PlayerState.Stopped)
        {
            JukeboxPlayer.Play();
        }
        else
        {
            Stop();
        }
    }

    public void ToggleLoop(Toggle toggle)
    {
        if (JukeboxPlayer)
        {
            JukeboxPlayer.SetLooping(toggle.isOn);
        }
    }

    private void RefreshToggle()
    {
        if (m_LoopToggle != null)
        {
            // Syncs the toggle from the player. If the value changes, onValueChanged fires and
            // ToggleLoop passes the same value back to the player.
            bool isOn = JukeboxPlayer.LoopCurrentTrack;
            m_LoopToggle.isOn = isOn;
        }

        ToggleMusicTab(true, false);
    }

    public void Stop()
    {
        // After stopping, the shown progress resets to "0:00" and the bar to its 0.01 minimum.
        JukeboxPlayer.Stop();
        JukeBoxTrackListInfo.TrackInfo currentTrackEntry = JukeboxPlayer.GetCurrentTrackEntry();
        float progress = 0f;
        m_CurrentTrackProgress.SetText(GetProgressText(progress, currentTrackEntry));
        float progressBarValue = GetProgressBarValue(progress, currentTrackEntry);
        m_CurrentTrackProgressBar.value = progressBarValue;
    }

    public void SkipForward()
    {
        JukeboxPlayer.SkipForward();
    }

    public void SkipBackward()
    {
        JukeboxPlayer.SkipBackward();
    }
}
