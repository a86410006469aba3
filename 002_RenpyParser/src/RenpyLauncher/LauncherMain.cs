/*
 * Runs a desktop-style launcher that keeps one LauncherApp from the inspector-filled apps list
 * active at a time. Each frame Update polls that app, and when it returns a different
 * LauncherAppId, SwitchToApp closes it, may save, and starts the new one. Switching to DokiDoki
 * lets LoadScene finish an additive load of the DDLCMain scene, and leaving it runs UnloadScene,
 * which restores the launcher and frees memory. LauncherSaveManager drives persistence and calls
 * back into the versioned SaveLauncher/LoadLauncher and lifecycle stream methods, so their read
 * and write orders must match. Static fields set in Awake expose the loading screen, the input
 * blocker and the sounds to other code, and a set of wallpaper fields is reconciled against the
 * loaded asset bundle by CheckForWallpaperChange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using UnityEngine.EventSystems;
using RenPyParser.AssetManagement;
using RenPyParser.Characters;
using UnityPS;

namespace RenpyLauncher
{
    public class LauncherMain : MonoBehaviour {
    /// <summary>
    /// Forwards the notification to every app in list order; in this class it is called at the end
    /// of UnloadScene, once the launcher is active again.
    /// </summary>
    public void OnLauncherLoaded()
    {
        foreach (var la in apps)
        {
            la.OnLauncherLoaded();
        }
    }

    /// <summary>
    /// List positions are the indices stored in m_CurrentAppIndex, and GetAppIndex returns the
    /// first entry whose appId matches, so changing the list at runtime would make the stored index
    /// point at another app.
    /// </summary>
    public List<LauncherApp> apps = null;
    const int k_InvalidAppIndex = -1;
    /// <summary>
    /// Holds -1 while no app runs; SwitchToApp sets it back to -1 before its awaited save and only
    /// assigns the new index after the new app has started.
    /// </summary>
    int m_CurrentAppIndex = k_InvalidAppIndex;
    /// <summary>
    /// Set only by LoadLauncherLifecycle; Update consumes it once, resetting it to None before
    /// awaiting the switch so the same request does not fire again on the next frame.
    /// </summary>
    LauncherAppId m_LifecycleAppID = LauncherAppId.None;
    /// <summary>
    /// May be null while a wallpaper name is stored; CheckForWallpaperChange loads the bundle on
    /// demand from m_WallpaperAssetBundleName.
    /// </summary>
    AssetBundle m_WallpaperAssetBundle = null;
    /// <summary>
    /// Empty unless the chosen wallpaper is localized, in which case it holds the language prefix
    /// captured when the wallpaper was picked.
    /// </summary>
    string m_WallpaperLanguagePostfix = string.Empty;
    /// <summary>
    /// These two names are what gets persisted; an empty asset name means no custom wallpaper is
    /// set.
    /// </summary>
    string m_WallpaperAssetBundleName = string.Empty;
    string m_WallpaperAssetName = string.Empty;

    public AssetBundle WallpaperAssetBundle { get { return m_WallpaperAssetBundle; } }
    /// <summary>
    /// Set once in Awake to streamingAssetsPath/AssetBundles/&lt;platform folder name&gt;.
    /// </summary>
    public string StreamingFolder { get; private set; }
    /// <summary>
    /// Reports None while a switch is in progress, because SwitchToApp clears the index before
    /// starting the next app.
    /// </summary>
    public LauncherAppId ActiveAppId
    {
        get
        {
            if(m_CurrentAppIndex == k_InvalidAppIndex)
            {
                return LauncherAppId.None;
            }
            return apps[m_CurrentAppIndex].appId;
        }
    }

    public LauncherAppId startupApp = LauncherAppId.Bios;

    public GameObject launcherCamera = null;
    public GameObject launcherEvents = null;

    /// <summary>
    /// Static copies of the inspector fields below, assigned in Awake so that static helpers can
    /// reach them without an instance.
    /// </summary>
    public static GameObject _LoadingScreenCanvas = null;
    public static Image _MouseInputBlocker = null;

    /// <summary>
    /// Has no null check, so it throws NullReferenceException if called before Awake has assigned
    /// _MouseInputBlocker.
    /// </summary>
    public static void MouseInputBlockerSetEnabled(bool enabled) {
        _MouseInputBlocker.enabled = enabled;
    }

    [HideInInspector]
    public TextAsset MailCSV = null;

    public GameObject LoadingScreenCanvas;
    public Selectable DefaultSelectedObject = null;

    /// <summary>
    /// Set in OnDestroy; SwitchToApp and Update check it after their awaits, so continuations that
    /// resume after destruction do not start another app.
    /// </summary>
    bool m_Exited = false;

    public Image MouseInputBlocker;
    public RenPyParser.Screens.BlackBarController blackBarController;

    static AssetBundle ms_GuiAssetBundle;
    public const string GuiAssetBundleName = "gui";

    /// <summary>
    /// Loads the bundle on first access and caches it in a static, so it is shared by every
    /// instance; if the load yields null, the next access tries again.
    /// </summary>
    public static AssetBundle GuiAssetBundle
    {
        get
        {
            if (ms_GuiAssetBundle == null)
            {
                ms_GuiAssetBundle = ActiveAssetBundles.PerformLoadBundle(GuiAssetBundleName);
            }
            return ms_GuiAssetBundle;
        }
    }

    /// <summary>
    /// Does nothing when no canvas has been registered.
    /// </summary>
    public static void SetLoadingScreenVisible(bool visible)
    {
        if (_LoadingScreenCanvas != null)
        {
            _LoadingScreenCanvas.SetActive(visible);
        }
    }

    /// <summary>
    /// Stops Update from starting LoadScene while a load or an unload coroutine is running; each
    /// coroutine puts the state back to None when it has finished.
    /// </summary>
    enum LoadingState
    {
        None,
        LoadingScene,
        UnloadingScene
    }

    LoadingState m_LauncherState = LoadingState.None;

    public UnlockConfiguration UnlockConfiguration = null;
    public UnlockToast UnlockToast = null;
    public GameObject FileSystemPrefab = null;
    public FileBrowserEntries Entries;
    public MailEntries MailEntries = null;

    public JukeboxPlayer JukeboxPlayer = null;
    public GameObject MiniPlayer = null;

    /// <summary>
    /// Created in Awake with this instance, and it calls back into the stream-based save and load
    /// methods below; members that use it need Awake to have run.
    /// </summary>
    LauncherSaveManager m_SaveManager = null;

    public bool SaveLoadProcessing
    {
        get { return m_SaveManager.Processing; }
    }

    public RenpyInputManager LauncherInputManager = null;

    // Sound group reference, plus string keys to refer to sounds
    public SoundSource LauncherSoundSource = null;
    /// <summary>
    /// Assigned in Awake only when LauncherSoundSource is set; the Play helpers below dereference
    /// it without a check.
    /// </summary>
    public static SoundSource soundSource;

    public List<AudioClip> SoundsList = null;
    /// <summary>
    /// Filled in Awake using the clip names as keys via Add, so two clips with the same name throw
    /// ArgumentException; because the dictionary is static, a second Awake would also find its keys
    /// already present.
    /// </summary>
    public static Dictionary<string, AudioClip> Sounds = new Dictionary<string, AudioClip>();

    // Flag to load DDLC scene at start-up
    public static bool LoadDDLCScene = false;

    public static bool VMAppResetDDLC = false;

    // Sound shortcut calls
    public static void PlayLoginComplete() {
        soundSource.PlayGUI(LauncherMain.Sounds["a2"]);
    }

    public static void PlayDialogNotify() {
        soundSource.PlayGUI(LauncherMain.Sounds["n2"]);
    }

    public static void PlayDialogError() {
        soundSource.PlayGUI(LauncherMain.Sounds["i2"]);
    }

    public static void PlayStartApp() {
        soundSource.PlayGUI(LauncherMain.Sounds["i4"]);
    }

    public static void PlayCloseApp() {
        soundSource.PlayGUI(LauncherMain.Sounds["n1"]);
    }

    public static void PlayStartDDLC() {
        soundSource.PlayGUI(LauncherMain.Sounds["i5"]);
    }

    public static void PlayStartSideStory() {
        soundSource.PlayGUI(LauncherMain.Sounds["i3"]);
    }

    /// <summary>
    /// The launcher camera is switched off when the DDLCMain scene activates and back on in
    /// UnloadScene, so this reports which side is showing.
    /// </summary>
    public bool IsLauncherActive()
    {
        return launcherCamera != null && launcherCamera.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Returns null when no app has the id; the cast throws InvalidCastException if the app found
    /// is not a T.
    /// </summary>
    public T GetApp<T>(LauncherAppId id) where T : LauncherApp
    {
        int appIndex = GetAppIndex(id);
        if (appIndex == k_InvalidAppIndex)
        {
            return null;
        }
        return (T)apps[appIndex];
    }

    #region Dialogs

    public DesktopConfirmationWindow ConfirmationWindow = null;
    public LauncherControllerDisconnectedUI ControllerDisconnectedWindow = null;

    public LauncherMessageDialog MessageDialog = null;

    public bool AbandonUserAccount = false;

    /// <summary>
    /// WantsToQuit cancels quitting until this is set, either by QuitLauncher or by PermitQuit.
    /// </summary>
    bool m_AllowQuit = false;

    #endregion

    #region Serialization

    /// <summary>
    /// LoadLauncher throws on any other value, so this must change together with the layout written
    /// by SaveLauncher; the lifecycle constant works the same way.
    /// </summary>
    const int k_LauncherFileVersion = 3;
    const int k_LauncherLifecycleFileVersion = 1;
    #endregion

    #region LauncherMain

    /// <summary>
    /// Cleared on every app switch.
    /// </summary>
    public static bool s_IntroSkipButtonEnabled = false;

    /// <summary>
    /// Guard for SavePreferencesAsyncInCoroutine: set when a save coroutine starts, cleared when
    /// that coroutine ends.
    /// </summary>
    bool m_PreferenceSaveInFlight = false;

    /// <summary>
    /// Becomes true once the additive load reaches 0.9 progress, the point where Unity holds a load
    /// while allowSceneActivation is false; it is reset when LoadScene starts and when UnloadScene
    /// starts.
    /// </summary>
    public static bool ddlcSceneLoaded = false;
    /// <summary>
    /// Tracks whether WantsToQuit is currently attached to Application.wantsToQuit, so
    /// HandleCloseSubscription never adds it twice.
    /// </summary>
    bool m_CloseSubscribed = false;

    public static bool IsMobileVersion()
    {
        return false;
    }

    void EnableJukeboxPlayer() {
        JukeboxPlayer.gameObject.SetActive(true);
    }

    void DisableJukeboxPlayer() {
        JukeboxPlayer.gameObject.SetActive(false);
    }

    /// <summary>
    /// These async wrappers pass straight through to LauncherSaveManager and return its success
    /// flag.
    /// </summary>
    public async Task<bool> TriggerLauncherSave()
    {
        return await m_SaveManager.SaveLauncher();
    }

    public async Task<bool> SavePreferences()
    {
        return await m_SaveManager.SavePreferences();
    }

    // This is act as an atomic and when we're already saving preferences
    // we wanna skip the starting of new routine unless current preferences
    // save routine already finished
    public void SavePreferencesAsyncInCoroutine()
    {
        if (m_PreferenceSaveInFlight == false)
        {
            m_PreferenceSaveInFlight = true;
            // The coroutine is fire-and-forget; it unregisters its own id when the save task ends.
            var id = CoroutineManager.AllocateCoroutine(CoroutineFlags.FireAndForget);
            var ie = PerformSavePreferencesCoroutine(id);
            CoroutineManager.StartCoroutine(id, ie);
        }
    }

    // Perform preferences in coroutine way to allow the game to continue
    // while saving preferences is still going on
    System.Collections.IEnumerator PerformSavePreferencesCoroutine(CoroutineID id)
    {
        // Polls the task once per frame until it is cancelled, completed or faulted; the flag is
        // cleared whatever the outcome, so a failed save does not block later requests.
        var originalAsync = m_SaveManager.SavePreferences();
        while (originalAsync.IsCanceled == false && originalAsync.IsCompleted == false && originalAsync.IsFaulted == false)
        {
            yield return null;
        }
        CoroutineManager.UnregisterCoroutine(id);
        m_PreferenceSaveInFlight = false;
    }

    public async Task<bool> LoadPreferences()
    {
        return await m_SaveManager.LoadPreferences();
    }

    /// <summary>
    /// Loads the main file first, then the lifecycle file if one exists. The lifecycle file is
    /// deleted whether its load succeeds or fails: on success by the inner branch, on failure by
    /// the check below, so it is used at most once. The returned value reflects only the main file.
    /// </summary>
    public async Task<bool> LoadLauncher()
    {
        var success = await m_SaveManager.LoadLauncher();
        bool lifecycleFileAttempted = false;
        bool lifecycleSuccess = false;
        var lifecycleFileExists = await m_SaveManager.HasLifecycleSaveFile();
        if (lifecycleFileExists)
        {
            lifecycleFileAttempted = true;
            var lifecycleSuccess2 = await m_SaveManager.LoadLauncherLifecycle();
            if (lifecycleSuccess2)
            {
                await m_SaveManager.DeleteLauncherLifecycle();
                lifecycleSuccess = true;
            }
        }
        if (lifecycleFileAttempted && !lifecycleSuccess)
        {
            await m_SaveManager.DeleteLauncherLifecycle();
        }

        return success;
    }

    public async Task<bool> SaveLauncherLifecycle()
    {
        return await m_SaveManager.SaveLauncherLifecycle();
    }

    /// <summary>
    /// Writes two ints, the version and then the running app's id; it indexes apps with
    /// m_CurrentAppIndex, so an app must be active when it is called (LowMemory calls it).
    /// </summary>
    public void SaveLauncherLifecycle(Stream stream, IFormatter formatter)
    {
        formatter.Serialize(stream, k_LauncherLifecycleFileVersion);
        formatter.Serialize(stream, (int)apps[m_CurrentAppIndex].appId);
    }

    /// <summary>
    /// Reads in the same order as the save. The app id is not acted on here; it is parked in
    /// m_LifecycleAppID and Update performs the switch.
    /// </summary>
    public void LoadLauncherLifecycle(Stream stream, IFormatter formatter)
    {
        int fileVersion = (int)formatter.Deserialize(stream);
        if (fileVersion != k_LauncherLifecycleFileVersion)
        {
            throw new Exception(String.Format("Launcher Lifecycle save version mis-match (file version {0} != build version {1})", fileVersion, k_LauncherLifecycleFileVersion));
        }
        m_LifecycleAppID = (LauncherAppId)((int)formatter.Deserialize(stream));
    }

    /// <summary>
    /// Layout: version, app count, then for each app its id followed by its own data, then the
    /// unlock system, the jukebox section if present, and the three wallpaper strings.
    /// </summary>
    public void SaveLauncher(Stream stream, IFormatter formatter)
    {
        formatter.Serialize(stream, k_LauncherFileVersion);
        formatter.Serialize(stream, apps.Count);
        foreach (var l in apps)
        {
            formatter.Serialize(stream, l.appId);
            // LoadLauncher finds each app by the id written just before its data, so the list
            // order may differ between save and load, but each app's load must read exactly what
            // its save wrote.
            l.SaveLauncher(stream, formatter);
        }

        UnlockSystem.Instance.Save(stream, formatter);

        // Both sides check the same condition, so save and load must run with the same
        // JukeboxPlayer setup or the wallpaper strings that follow are read from the wrong
        // position.
        if(JukeboxPlayer != null)
        {
            JukeboxPlayer.SaveLauncher(stream, formatter);
        }

        formatter.Serialize(stream, m_WallpaperAssetBundleName);
        formatter.Serialize(stream, m_WallpaperAssetName);
        formatter.Serialize(stream, m_WallpaperLanguagePostfix);
    }

    /// <summary>
    /// Throws on a version mismatch before reading anything else, so a rejected file leaves every
    /// app untouched.
    /// </summary>
    public void LoadLauncher(Stream stream, IFormatter formatter)
    {
        var fileVersion = (int)formatter.Deserialize(stream);
        if (fileVersion != k_LauncherFileVersion)
        {
            throw new Exception(String.Format("Launcher save version mis-match (file version {0} != build version {1})", fileVersion, k_LauncherFileVersion));
        }
        var l = (int)formatter.Deserialize(stream);
        for (int i = 0; i < l; i++)
        {
            LauncherAppId id = (LauncherAppId)((int)formatter.Deserialize(stream));
            int j = GetAppIndex(id);
            apps[j].LoadLauncher(stream, formatter);
        }

        UnlockSystem.Instance.Load(stream, formatter);

        if (JukeboxPlayer != null)
        {
            JukeboxPlayer.LoadLauncher(stream, formatter);
        }

        // Only the names are restored here; the bundle is loaded later by CheckForWallpaperChange.
        m_WallpaperAssetBundleName = (string)formatter.Deserialize(stream);
        m_WallpaperAssetName = (string)formatter.Deserialize(stream);
        m_WallpaperLanguagePostfix = (string)formatter.Deserialize(stream);
    }

    /// <summary>
    /// Silently does nothing when MessageDialog is unassigned or its object has been destroyed,
    /// since the Unity object converts to false in both cases.
    /// </summary>
    public void ShowMessageDialog(string message, Func<Task> confirm, Func<Task> cancel = null, LauncherMessageType type = LauncherMessageType.Confirm)
    {
       if (MessageDialog)
        {
            MessageDialog.ShowMessageDialog(message, confirm, cancel, type);
        }
    }

    public void HideMessageDialog()
    {
        if (MessageDialog)
        {
            MessageDialog.HideMessageDialog();
        }
    }

    /// <summary>
    /// None matches any visible dialog; otherwise the types must match. Example: with a Confirm
    /// dialog showing, the call without arguments returns true and a call with any other non-None
    /// type returns false.
    /// </summary>
    public bool IsMessageDialogVisible(LauncherMessageType type = LauncherMessageType.None)
    {
        return MessageDialog
            && MessageDialog.gameObject.activeSelf
            && (type == LauncherMessageType.None || type == MessageDialog.MessageType);
    }

    /// <summary>
    /// Loads DDLCMain additively with activation held back, so the scene can load in the background
    /// while launcher apps run. The loop keeps yielding at 0.9 progress until the current app is
    /// DokiDoki, then allows activation. m_LauncherState stays LoadingScene throughout, which keeps
    /// Update from starting a second load.
    /// </summary>
    System.Collections.IEnumerator LoadScene()
    {
        m_LauncherState = LoadingState.LoadingScene;
        ddlcSceneLoaded = false;

        AsyncOperation ao = SceneManager.LoadSceneAsync("DDLCMain", LoadSceneMode.Additive);
        ao.allowSceneActivation = false;
        var progeressPrev = ao.progress;

        while (!ao.isDone)
        {
            if(progeressPrev < ao.progress)
            {
                progeressPrev = ao.progress;
            }

            if (ao.progress >= 0.9f)
            {
                ddlcSceneLoaded = true;

                if(m_CurrentAppIndex != k_InvalidAppIndex && apps[m_CurrentAppIndex].appId == LauncherAppId.DokiDoki)
                {
                    // Runs once activation finishes: the launcher camera and event objects are
                    // hidden so only the loaded scene is showing, and the state returns to None.
                    ao.completed += delegate
                    {
                        launcherCamera.SetActive(false);
                        launcherEvents.SetActive(false);
                        m_LauncherState = LoadingState.None;
                    };
                    ao.allowSceneActivation = true;
                }
            }

            yield return null;
        }
    }

    /// <summary>
    /// Makes LauncherScene active and re-enables the launcher camera and events before unloading,
    /// so the launcher is visible while DDLCMain unloads. This coroutine is started from
    /// SwitchToApp and is not awaited there.
    /// </summary>
    System.Collections.IEnumerator UnloadScene()
    {
        m_LauncherState = LoadingState.UnloadingScene;
        ddlcSceneLoaded = false;

        SceneManager.SetActiveScene(SceneManager.GetSceneByName("LauncherScene"));
        launcherCamera.SetActive(true);
        launcherEvents.SetActive(true);

        var asyncLoad = SceneManager.UnloadSceneAsync("DDLCMain");
        while (true)
        {
            if (asyncLoad.isDone)
            {
                // After the unload, the asset bundles are force-unloaded, and the garbage
                // collector is enabled only for this block. It collects before and after
                // Resources.UnloadUnusedAssets and is left Disabled again afterwards.
                Renpy.ForceUnloadAssetBundles();

                GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                yield return Resources.UnloadUnusedAssets();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;

                // Set to None only after cleanup, so Update cannot start a new LoadScene halfway
                // through it.
                m_LauncherState = LoadingState.None;

                LauncherInputManager.gameObject.SetActive(true);
                LauncherInputManager.ResetActiveInstance();
                break;
            }
            yield return null;
        }

        // Just in case
        EnableJukeboxPlayer();
        JukeboxPlayer.Stop();
        CheckForWallpaperChange();

        OnLauncherLoaded();
    }

    /// <summary>
    /// A static request flag; Update turns it into RequestAppClose on the current app, but only on
    /// a frame with no message dialog visible, so it stays set while a dialog is showing.
    /// </summary>
    static bool s_ReturnToDesktop = false;
    public static void ReturnToDesktop()
    {
        s_ReturnToDesktop = true;
    }
    /// <summary>
    /// The order of steps is: adjust the quit hook, close the current app, prepare for DokiDoki or
    /// unload its scene, decide whether to save, inform the Desktop, release wallpaper and audio,
    /// clear the current index, save, and then start the new app unless the component was destroyed
    /// meanwhile.
    /// </summary>
    public async Task SwitchToApp(LauncherAppId newAppId)
    {
        HandleCloseSubscription(newAppId);
        var newAppIndex = GetAppIndex(newAppId);
        s_IntroSkipButtonEnabled = false;
        if (newAppIndex != k_InvalidAppIndex)
        {
            bool saveOnClose = false;
            if (m_CurrentAppIndex != k_InvalidAppIndex)
            {
                apps[m_CurrentAppIndex].OnAppClose();

                LauncherAppId closingAppId = apps[m_CurrentAppIndex].appId;

                // do not instantly disable Desktop app
                // to give Desktop app gracefully close transition
                if (closingAppId != LauncherAppId.Desktop || newAppId == LauncherAppId.DokiDoki)
                {
                    apps[m_CurrentAppIndex].gameObject.SetActive(false);
                    if (newAppId == LauncherAppId.DokiDoki)
                    {
                        SetLoadingScreenVisible(true);
                        if (LauncherParameters.ResetDDLC)
                        {
                            await ResetDDLC();
                        }

                        // The Desktop is hidden even when another app was closing, because
                        // switching away from the Desktop leaves it active.
                        var desktopAppIndex = GetAppIndex(LauncherAppId.Desktop);
                        var desktopApp = apps[desktopAppIndex] as DesktopApp;
                        desktopApp.gameObject.SetActive(false);

                        LauncherMain.MouseInputBlockerSetEnabled(false);
                    }

                }

                if(closingAppId == LauncherAppId.DokiDoki)
                {
                    StartCoroutine(UnloadScene());
                }

                // Only closing apps outside this list mark a save. The target check below can
                // still cancel it: Mail to Desktop saves, Mail to VM does not.
                switch (closingAppId)
                {
                    case LauncherAppId.Bios:
                    case LauncherAppId.BootUp:
                    case LauncherAppId.Login:
                    case LauncherAppId.Desktop:
                    case LauncherAppId.DokiDoki:
                    case LauncherAppId.FileViewer:
                    case LauncherAppId.VM:
                        saveOnClose = false;
                        break;
                    default:
                        saveOnClose = true;
                        break;
                }
            }
            int desktopApp2Index = GetAppIndex(LauncherAppId.Desktop);
            DesktopApp desktopApp2 = null;
            {
                if (desktopApp2Index != k_InvalidAppIndex)
                {
                    desktopApp2 = apps[desktopApp2Index] as DesktopApp;
                    desktopApp2.SwitchToApp(newAppId, GetAppIcon(newAppId));
                }
            }

            // Unload(true) also destroys the assets loaded from the bundle. The stored names are
            // kept, so CheckForWallpaperChange in UnloadScene can reload the same wallpaper later.
            if (newAppId == LauncherAppId.DokiDoki)
            {
                if (m_WallpaperAssetBundle != null)
                {
                    desktopApp2.ShowDefaultWallpaper();
                    // the fact that WallpaperAssetBundle still exists suggests 
                    // that the wallpaper is from the base wallpaper asset bundle
                    m_WallpaperAssetBundle.Unload(true);
                    m_WallpaperAssetBundle = null;
                }
                DisableJukeboxPlayer();
                LauncherSoundSource.StopLoopingAudio();
            }
            if (newAppId == LauncherAppId.FileViewer ||
                newAppId == LauncherAppId.Login ||
                newAppId == LauncherAppId.VM)
            {
                saveOnClose = false;
            }
            // With the index cleared during the awaited save, Update sees no running app and does
            // not call OnAppUpdate on the app that just closed.
            m_CurrentAppIndex = k_InvalidAppIndex;
            LauncherMain.MouseInputBlockerSetEnabled(false);
            if (saveOnClose)
            {
                await m_SaveManager.SaveLauncher();
            }
            if (!m_Exited)
            {
                if (MiniPlayer != null)
                {
                    // MiniPlayer visibility follows what each new app reports.
                    MiniPlayer.SetActive(apps[newAppIndex].SupportsMiniPlayer());
                }
                apps[newAppIndex].gameObject.SetActive(true);
                apps[newAppIndex].OnAppStart();
                m_CurrentAppIndex = newAppIndex;
            }
        }
        else
        {
            throw new Exception(String.Format("App {0} returned an Invalid app to launch {1}", apps[m_CurrentAppIndex].appId, newAppId));
        }
    }

    private Sprite GetAppIcon(LauncherAppId lid)
    {
        var appIndex = GetAppIndex(lid);
        var app = apps[appIndex];
        return app.icon;
    }

    /// <summary>
    /// Linear scan in list order; returns -1 when no app has the id.
    /// </summary>
    int GetAppIndex(LauncherAppId id)
    {
        for (int i = 0; i < apps.Count; i++)
        {
            if (apps[i].appId == id)
            {
                return i;
            }
        }
        return k_InvalidAppIndex;
    }

    /// <summary>
    /// Fade colors used by the tween builders; the fade panel color keeps its tint with zero alpha.
    /// </summary>
    static Color s_WhiteNoAlpha = new Color(1, 1, 1, 0);
    static Color s_WhiteFullAlpha = new Color(1, 1, 1, 1);
    static Color s_FadePanelNoAlpha = new Color(0.14f, 0.09f, 0.186f, 0);

    /// <summary>
    /// Sets CanvasScaler matching: 1, matching height, on screens wider than 16:9, and 0, matching
    /// width, on narrower ones; an exact 16:9 screen keeps 0.
    /// </summary>
    void Awake()
    {
        // Update black bars
        int safeAreaTopOverlap, safeAreaBottomOverlap;
        blackBarController.RefreshBlackBars(out safeAreaTopOverlap, out safeAreaBottomOverlap, true);

        var scaler = GetComponent<CanvasScaler>();
        float match = 0f;
        if (ScreenHelper.IsWider16_9()) 
        {
            match = 1;
        }
        else if (ScreenHelper.IsNarrower16_9()) 
        {
            match = 0;
        }
        scaler.matchWidthOrHeight = match;

        StreamingFolder = Path.Combine(Application.streamingAssetsPath, "AssetBundles", PathHelpers.GetPlatformForAssetBundles(Application.platform));
        Application.targetFrameRate = 60;
        // A low-memory warning writes the lifecycle file, which the next LoadLauncher uses to
        // reopen the same app.
        Application.lowMemory += LowMemory;

        SteamManager.Initialize();
        _LoadingScreenCanvas = LoadingScreenCanvas;
        _MouseInputBlocker = MouseInputBlocker;
        RenpyParser.VirtualFileSystem.Initialize(FileSystemPrefab, Entries);
        m_SaveManager = new LauncherSaveManager(this);

        // UnlockSystem is created only once, but the toast subscription is added on every Awake
        // and removed in OnDestroy.
        if (UnlockSystem.Instance == null)
        {
            UnlockSystem.Initialize(UnlockConfiguration.UnlockList);
        }
        UnlockSystem.Instance.OnUnlockCompletedEvent += UnlockToast.ShowUnlock;

        Renpy.Initialize(this);


        // Initialize the MailApp with its data.
        int MailAppIndex = GetAppIndex(LauncherAppId.Mail);
        if (MailAppIndex != k_InvalidAppIndex)
        {
            var mailApp = apps[MailAppIndex] as MailApp;
            if (mailApp != null)
            {
                // The mail app gets an instantiated copy of MailEntries, so runtime changes do not
                // touch the assigned asset.
                mailApp.SetEntries(UnityEngine.Object.Instantiate(MailEntries));
            }
        }

        // Setup static Sounds
        if (LauncherSoundSource != null) {
            soundSource = LauncherSoundSource;
            soundSource.Initialised();

            foreach (AudioClip clip in SoundsList) {
                LauncherMain.Sounds.Add(clip.name, clip);
            }
        }
    }

    /// <summary>
    /// Used as the confirm callback of the quit dialog. While a save is running it shows an OK
    /// dialog instead and leaves m_AllowQuit unchanged, so quitting stays blocked.
    /// </summary>
    void QuitLauncher()
    {
        // We can just quit normally, except if a save is in process, which mostly shouldn't happen but does.
        if (m_SaveManager.Processing == false)
        {
            m_AllowQuit = true;
            Application.Quit();
        }
        else
        {
            Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("A save is in progress. Please try again.", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false), Renpy.Text.GetLocalisedString("Error", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false), NullCancel, null, DesktopConfirmationType.OK);
        }
    }

    /// <summary>
    /// No-op callback for dialog buttons that need no action.
    /// </summary>
    void NullCancel()
    {
    }

    /// <summary>
    /// Unity calls this when a quit is requested, and false cancels it. The first request shows the
    /// confirmation dialog; confirming runs QuitLauncher, which sets m_AllowQuit and calls
    /// Application.Quit. That calls this method again, which now returns true.
    /// </summary>
    bool WantsToQuit()
    {
        // Not allowing
        if (m_AllowQuit == false || m_SaveManager.Processing == true)
        {
            Renpy.LauncherMain.ConfirmationWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Are you sure you want to quit?", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false), Renpy.Text.GetLocalisedString("Quit", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false), QuitLauncher, NullCancel, DesktopConfirmationType.Confirm);
            return false;
        }
        // Allowing
        return true;
    }

    /// <summary>
    /// Lets the next quit through without confirmation, as long as no save is running.
    /// </summary>
    public void PermitQuit()
    {
        m_AllowQuit = true;
    }

    /// <summary>
    /// Deletes all game saves and persistent data, restores the default virtual file entries, and
    /// allows deletion of the character file named below. It then saves the launcher so the reset
    /// state is what loads next time.
    /// </summary>
    public async Task ResetDDLC()
    {
        var saveManager = new RenpyParser.SaveManager(null);
        await saveManager.DeleteAll();
        saveManager.DeletePersistent();

        RenpyParser.VirtualFileSystem.Instance.SetDefaultEntries(Entries);
        RenpyParser.VirtualFileSystem.Instance.EnableFileDeletion(Characters.GetCharacterFile("monika"));

        await m_SaveManager.SaveLauncher();

    }
    /// <summary>
    /// The startup app is Bios unless no interacted file exists, in which case the launcher starts
    /// straight into DokiDoki and marks the scene for loading.
    /// </summary>
    async void Start()
    {
        LauncherParameters.Initialize("renpymain", false);

        LauncherAppId newStartupApp = startupApp;
        newStartupApp = LauncherAppId.Bios;

        // Checks if file interacted to see if first startup/new game
        if (!(await m_SaveManager.HasIteractedFile())) 
        {
            LoadDDLCScene = true;
            newStartupApp = LauncherAppId.DokiDoki;
        }

        await SwitchToApp(newStartupApp);
    }

    /// <summary>
    /// Per frame: checks the fullscreen preference, updates the Desktop clock unless DokiDoki is
    /// the current app, and then either performs a pending lifecycle switch, which takes the whole
    /// frame, or polls the current app.
    /// </summary>
    async void Update()
    {
        RenpyPreferences.CheckForFullscreenPreferenceChange();
        if (m_CurrentAppIndex != GetAppIndex(LauncherAppId.DokiDoki))
        {
            var winScript = apps[GetAppIndex(LauncherAppId.Desktop)] as DesktopApp;
            winScript.UpdateTime();
        }
        if (m_LifecycleAppID != LauncherAppId.None)
        {
            var lifecycleAppId = m_LifecycleAppID;
            m_LifecycleAppID = LauncherAppId.None;
            await SwitchToApp(lifecycleAppId);
        }
        else
        {
            if (m_CurrentAppIndex != k_InvalidAppIndex)
            {
                var nextAppId = LauncherAppId.None;
                // App updates and return-to-desktop requests pause while a message dialog is
                // visible.
                if (!IsMessageDialogVisible())
                {
                    if (s_ReturnToDesktop)
                    {
                        apps[m_CurrentAppIndex].RequestAppClose();
                        s_ReturnToDesktop = false;
                    }
                    nextAppId = apps[m_CurrentAppIndex].OnAppUpdate();
                }

                if (nextAppId != LauncherAppId.None)
                {
                    if(!m_Exited)
                    {
                        await SwitchToApp(nextAppId);
                    }
                }

                // Ok, we know the app didn't request a switch to DDLC, so if it can load, let's load it.
                if(!m_Exited && m_LauncherState == LoadingState.None && !ddlcSceneLoaded && LoadDDLCScene)
                {
                    StartCoroutine(LoadScene());
                }

                // With controller or keyboard input, this keeps something selected. If a dialog is
                // visible its confirm button is chosen, otherwise the app's default. For the
                // Desktop, a null default falls back to this component's DefaultSelectedObject.
                // With other input it clears the selection when a Button is selected.
                if(!m_Exited)
                {
                    if (Renpy.Input.CurrentInputModality == RenpyInputModality.Controller || 
                        Renpy.Input.CurrentInputModality == RenpyInputModality.Keyboard)
                    {
                        if (EventSystem.current.currentSelectedGameObject == null ||
                            !EventSystem.current.currentSelectedGameObject.activeInHierarchy)
                        {
                            var la = apps[m_CurrentAppIndex];
                            var go = IsMessageDialogVisible() ? 
                                MessageDialog.ActiveConfirmButton.gameObject : 
                                la.DefaultSelectedObject();
                            if (la.appId != LauncherAppId.Desktop)
                            {
                                EventSystem.current.SetSelectedGameObject(go);
                            }
                            else if(go != null)
                            {
                                EventSystem.current.SetSelectedGameObject(go);                        
                            }
                            else
                            {
                                EventSystem.current.SetSelectedGameObject(DefaultSelectedObject?.gameObject);                        
                            }
                        }
                    }
                    else if (EventSystem.current.currentSelectedGameObject != null && 
                             EventSystem.current.currentSelectedGameObject.GetComponent<Button>())
                    {
                        EventSystem.current.SetSelectedGameObject(null);
                    }
                }
            }
        }
    }
    /// <summary>
    /// async void, so the lifecycle save result is not awaited by Unity's caller.
    /// </summary>
    async void LowMemory()
    {
        await SaveLauncherLifecycle();
    }

    /// <summary>
    /// Marks the component exited before unsubscribing, so pending async continuations stop
    /// switching apps.
    /// </summary>
    void OnDestroy()
    {
        m_Exited = true;
        UnlockSystem.Instance.OnUnlockCompletedEvent -= UnlockToast.ShowUnlock;
    }

    /// <summary>
    /// Quit requests are intercepted only for apps outside this list. Removing the handler when it
    /// is not attached does nothing, so the removal branch is harmless.
    /// </summary>
    void HandleCloseSubscription(LauncherAppId newLid)
    {
        bool allowCloseEvent = true;
        switch (newLid)
        {
            case LauncherAppId.Bios:
            case LauncherAppId.BootUp:
            case LauncherAppId.Login:
            case LauncherAppId.DokiDoki:
            case LauncherAppId.VM:
                allowCloseEvent = false;
                break;
            default:
                break;
        }
        if (allowCloseEvent && !m_CloseSubscribed)
        {
            m_CloseSubscribed = true;
            Application.wantsToQuit += this.WantsToQuit;
        }
        if (!allowCloseEvent)
        {
            m_CloseSubscribed = false;
            Application.wantsToQuit -= this.WantsToQuit;
        }
    }
    
    /// <summary>
    /// At time 0 the window snaps to 0.95 scale and the image to transparent white within 0.001s,
    /// then both move over 0.15s to scale 1 and full alpha. The begin handler disables input and
    /// hides the window; the completion handler shows it and invokes onActive and then onComplete.
    /// </summary>
    public static GoTweenFlow BuildAppStartFlow(GameObject window, RectTransform rt, Image fadeInImage, Action onComplete = null, Action onActive = null)
    {
        GoTweenFlow flow = new GoTweenFlow(new GoTweenCollectionConfig());

        flow.insert(0, new GoTween(rt, 0.001f, new GoTweenConfig().scale(0.95f).setEaseType(GoEaseType.CubicOut)));
        flow.insert(0.001f, new GoTween(rt, 0.15f, new GoTweenConfig().scale(1f).setEaseType(GoEaseType.CubicOut)));

        flow.insert(0, new GoTween(fadeInImage, 0.001f, new GoTweenConfig().colorProp("color", s_WhiteNoAlpha)));
        flow.insert(0.001f, new GoTween(fadeInImage, 0.15f, new GoTweenConfig().colorProp("color", s_WhiteFullAlpha)));

        flow.setOnBeginHandler(c => { RenpyInputManager.Instance.enabled = false; window.SetActive(false); });
        flow.setOnCompleteHandler(c => { window.SetActive(true); onActive?.Invoke(); onComplete?.Invoke(); });

        return flow;
    }

    /// <summary>
    /// The reverse of the start fade: the image jumps to opaque white and then fades to transparent
    /// over 0.15s.
    /// </summary>
    public static GoTweenFlow BuildAppRevealFlow(GameObject window, Image fadeInImage)
    {
        GoTweenFlow flow = new GoTweenFlow(new GoTweenCollectionConfig());

        flow.insert(0, new GoTween(fadeInImage, 0.001f, new GoTweenConfig().colorProp("color", s_WhiteFullAlpha)));
        flow.insert(0.001f, new GoTween(fadeInImage, 0.15f, new GoTweenConfig().colorProp("color", s_WhiteNoAlpha)));

        return flow;
    }

    /// <summary>
    /// Timeline: from 0 to 0.075s the image turns opaque and the window is hidden when that tween
    /// ends; from 0.075 to 0.275s it scales to 0.95 while the image fades out. With a DesktopApp,
    /// the taskbar icon shrinks to half size and fades over 0.3s, its background fades from 0.1s to
    /// 0.4s, and an active fade panel fades out. Completion resets the panel and re-enables input.
    /// </summary>
    public static GoTweenFlow BuildAppCloseFlow(GameObject window, RectTransform rt, Image fadeInImage, DesktopApp da = null, Action onComplete = null)
    {
        GoTweenFlow flow = new GoTweenFlow(new GoTweenCollectionConfig());

        flow.insert(0, new GoTween(rt, 0.01f, new GoTweenConfig().scale(1f).setEaseType(GoEaseType.QuadIn)));
        flow.insert(0.075f, new GoTween(rt, 0.2f, new GoTweenConfig().scale(0.95f).setEaseType(GoEaseType.QuadIn)));

        var t = new GoTween(fadeInImage, 0.075f, new GoTweenConfig().colorProp("color", s_WhiteFullAlpha));
        flow.insert(0, t);
        t.setOnCompleteHandler(_ => { window.SetActive(false); });
        flow.insert(0.075f, new GoTween(fadeInImage, 0.2f, new GoTweenConfig().colorProp("color", s_WhiteNoAlpha)));

        if (da != null)
        {
            var tbib = da.TaskBarIconBackground;
            var tbi = da.TaskBarIcon;
            var tbirt = tbi.transform as RectTransform;
            var fp = da.FadePanel;
            var iconClear = new Color(1, 1, 1, 0);
            flow.insert(0, new GoTween(tbirt, 0.3f, new GoTweenConfig().scale(0.5f).setEaseType(GoEaseType.CubicOut)));
            flow.insert(0, new GoTween(tbi, 0.3f, new GoTweenConfig().colorProp("color", iconClear)));
            flow.insert(0.1f, new GoTween(tbib, 0.3f, new GoTweenConfig().colorProp("color", iconClear)));
            if (fp.gameObject.activeSelf)
            {
                flow.insert(0, new GoTween(fp, 0.3f, new GoTweenConfig().colorProp("color", s_FadePanelNoAlpha)));
            }
        }

        flow.setOnBeginHandler(c => { RenpyInputManager.Instance.enabled = false; });
        flow.setOnCompleteHandler(c => {
            if(da != null)
            {
                da.FadePanel.color = s_FadePanelNoAlpha;
                da.FadePanel.gameObject.SetActive(false);
            }
            RenpyInputManager.Instance.enabled = true;
            onComplete?.Invoke();
        });
        return flow;
    }

    /// <summary>
    /// Choosing the wallpaper that is already set clears it. Example: with ("A", bundle "walls")
    /// current, ChangeWallpaper("A", walls) empties the three names, so CheckForWallpaperChange
    /// sees WallpaperCleared and shows the default. Any other choice stores the names and the
    /// bundle, plus the language prefix when localizeWallpaper is true.
    /// </summary>
    public void ChangeWallpaper(string imageRefAssetName, AssetBundle assetBundle, bool localizeWallpaper) {

        var bundleName = assetBundle.name;

        if (imageRefAssetName == m_WallpaperAssetName && m_WallpaperAssetBundleName == bundleName)
        {
            m_WallpaperAssetBundleName = string.Empty;
            m_WallpaperAssetName = string.Empty;
            m_WallpaperLanguagePostfix = string.Empty;
        }
        else
        {
            m_WallpaperLanguagePostfix = string.Empty;
            if (localizeWallpaper)
            {
                m_WallpaperLanguagePostfix = Renpy.GetCurrentLanguagePrefix();
            }

            m_WallpaperAssetBundleName = assetBundle.name;
            m_WallpaperAssetName = imageRefAssetName;
            m_WallpaperAssetBundle = assetBundle;
        }

        CheckForWallpaperChange();
    }

    /// <summary>
    /// Brings the loaded bundle in line with the stored names. Unloading here only drops the
    /// reference and shows the default wallpaper. A stored name without a bundle triggers a load,
    /// and any stored name is then applied to the Desktop.
    /// </summary>
    public void CheckForWallpaperChange() {
        var desktopApp = apps[GetAppIndex(LauncherAppId.Desktop)] as DesktopApp;

        // if we need to unload a wallpaper, then
        if (ShouldUnloadWallpaper)
        {
            desktopApp.ShowDefaultWallpaper();
            m_WallpaperAssetBundle = null;
        }

        // load wallpaper asset bundle when a wallpaper is set but none is loaded
        if (ShouldLoadWallpaper)
        {
            m_WallpaperAssetBundle = RenPyParser.AssetManagement.ActiveAssetBundles.PerformLoadBundle(m_WallpaperAssetBundleName);
        }

        if (!string.IsNullOrEmpty(m_WallpaperAssetName))
        {
            desktopApp.SetCustomWallpaper(m_WallpaperAssetBundle, m_WallpaperAssetName, m_WallpaperLanguagePostfix);
        }
    }

    /// <summary>
    /// The first two predicates detect a bundle that no longer matches the stored bundle name, or a
    /// bundle kept with no wallpaper name; either one makes CheckForWallpaperChange drop it.
    /// </summary>
    bool WallpaperInOtherAssetBundle { get { return m_WallpaperAssetBundle != null && m_WallpaperAssetBundle.name != m_WallpaperAssetBundleName; } }
    bool WallpaperCleared { get { return string.IsNullOrEmpty(m_WallpaperAssetName) && m_WallpaperAssetBundle != null; } }
    bool ShouldUnloadWallpaper { get { return WallpaperInOtherAssetBundle || WallpaperCleared; } }
    bool ShouldLoadWallpaper { get { return m_WallpaperAssetBundle == null && !string.IsNullOrEmpty(m_WallpaperAssetName); } }

    /// <summary>
    /// Compares stored names only, so it works even while the bundle is not loaded.
    /// </summary>
    public bool IsCurrentWallpaper(string imageRefAssetName, string imageRefAssetBundleName) {
        return (imageRefAssetName == m_WallpaperAssetName) && (imageRefAssetBundleName == m_WallpaperAssetBundleName);
    }

    #endregion
}
}
