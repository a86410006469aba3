/*
 * Runs the game's script inside a Unity scene and acts as the IContextControl that the script
 * runtime calls back into. Awake reads the launcher parameters, or spawns a hidden launcher when
 * there are none. Start then initialises the Renpy services, builds an execution context from the
 * script's defaults and the scene's proxy lib, primes the script and registers the callbacks on
 * RenpyScriptExecution. That engine calls OnLine, OnMenuInput, OnShow, OnPlay and the other
 * callbacks, which forward to the window manager, choice menu, image system and audio sources and
 * hand back coroutines for the engine to wait on. Saves are gzip streams written in a fixed order
 * of components, and Load reads them back in that same order. Update keeps the camera and canvas
 * settings matched to the screen size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using RenPyParser.Screens;
using RenPyParser.Screens.Tear;
using RenPyParser.Screens.Invert;
using RenPyParser.Transforms;
using RenPyParser.Transitions;
using RenPyParser.VGPrompter.DataHolders;
using RenpyEvents;
using RenpyLauncher;
using RenpyParser;
using RenpyParser.ProxyLib;
using static RenpyStandardProxyLib;
using SimpleExpressionEngine;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityPS;
using UnityPS.Input;
using UnityPS.Pool;

public class RenpyMainBase : MonoBehaviour, IContextControl
{
    /// <summary>
    /// Folder handed to Renpy.Resources.Init in Start, before any label's resources are requested.
    /// </summary>
    public string PathToRenpyScriptFolder;

    public const float k_UnitsPerPixel = 1;//note: only adjust when changing transform txan
    /// <summary>
    /// Starts as the screen size from ApplyTransformData; HandleResolution replaces it with the
    /// off-screen width scaled to the computed height, so it changes whenever the aspect ratio
    /// changes.
    /// </summary>
    public static Vector3 MaterialScale = new Vector3(ApplyTransformData.k_Screen.x, (float)ApplyTransformData.k_Screen.y, 1);

    /// <summary>
    /// Entry label when RunFullStartup is set, and also the label QuitToMain pops back to.
    /// </summary>
    public const string k_RenpyMainLabel = "renpymain";
    public FileBrowserEntries Entries;

    public RenpyScript RenpyScript;
    /// <summary>
    /// Handed to RenpyScript.SetDelegates in Start together with the methods list.
    /// </summary>
    public Dictionary<string, EventWithParams> paramActions = new Dictionary<string, EventWithParams>();

    public Camera MainCamera;
    public Camera RenderTargetCamera;
    public Camera StashCamera;

    public RenpyWindowManager windowManager;
    public RenpyChoiceMenuUI choiceMenu;
    public RenpyScreenManager screenManager;

    public MusicSource musicSource;
    public MusicSource musicPoemSource;
    public SoundSource soundSource;

    public GameObject OnScreenHierarchy;
    public GameObject OffScreenHierarchy;
    public GameObject StashHiearchy;

    public CustomMouseCursor CustomMouseCursor;

    public BlackBarController BlackBarController;

    public List<string> methods;
    public AssetBundleList KnownLabelAssetBundles;

    /// <summary>
    /// Start searches this object for a component named after the active scene plus "_ProxyLib" and
    /// also hands the object to RenpyScript.SetLib.
    /// </summary>
    public GameObject RenpyPythonLibProxy;

    public Defaults Defaults;
    public Defaults Globals;
    public StyleDefinitions Styles;
    public Characters Characters;
    public Blocks Blocks;
    public AudioDefines AudioDefines;
    public Lines Lines;
    public PersistentStrings Strings;
    public PoetryWords PoetryWords;

    [HideInInspector]
    public string startOnLabel = "start";

    [HideInInspector]
    public int poemGameResults;
    [HideInInspector]
    public int playthroughOverride;

    public GameObject LauncherPrefab;

    public static string s_MenuJumpToLabel;

    /// <summary>
    /// Set by ReturnToLauncher and cleared in Awake when launcher parameters exist; it is static so
    /// it outlives this component.
    /// </summary>
    public static bool ShouldReturnToLauncher = false;
    public static bool PlusCreditsFinished = false;

    RenpyScriptExecution scriptExecution;

    /// <summary>
    /// The game's own execution context, created once in Start; audio lookups and
    /// ResetVariablesOnNewGame use it rather than whatever context the engine last ran.
    /// </summary>
    RenpyExecutionContext context;
    /// <summary>
    /// Pool of choice entries reused by every menu; it only ever grows, so a menu may use fewer
    /// entries than the list holds.
    /// </summary>
    List<RenpyChoiceEntryUI> menuInputEntryList;
    /// <summary>
    /// Gate checked by SetAutoForwardEnabled; while it is true, script requests may switch
    /// auto-forward.
    /// </summary>
    private bool m_AllowAutoOverride = true;

    private RenpyContextDataProvider m_RenpyContextDataProvider = new RenpyContextDataProvider();

    /// <summary>
    /// Built once in Start so that every dialogue line and every menu yields the same WaitUntil
    /// instances instead of allocating new ones.
    /// </summary>
    WaitUntil m_WaitUntilInput;
    WaitUntil m_WaitUntilChoiceMenu;

    public Camera Camera { get { return MainCamera; } }
    public Camera OffScreenCamera { get { return RenderTargetCamera; } }
    
    public const string k_DDLCMainSceneName = "DDLCMain";

    /// <summary>
    /// Chooses the entry label in Start; Awake forces it off when the launcher supplied parameters.
    /// </summary>
    public bool RunFullStartup; 
    public bool SkipPersistentState;

    public const float k_ScreenHeight_4_3 = 960f;

    /// <summary>
    /// Last size recorded by BlackBarController.RefreshBlackBars. Both start at zero, so Update
    /// sees a size change and re-runs HandleResolution until the black bars are refreshed.
    /// </summary>
    int m_ScreenWidth;
    int m_ScreenHeight;
    /// <summary>
    /// Set by QuitToMain to release whichever input or choice wait is pending; GetInputOrAuto and
    /// GameLoaded clear it.
    /// </summary>
    bool m_QuitToMain;
    
    
    /// <summary>
    /// Sets the orthographic size of all three cameras and the canvas matching mode from the camera
    /// aspect. At 1.775 or wider the height stays k_Screen.y and canvases match height. For
    /// narrower screens the height becomes k_Screen.x divided by the ratio, and canvases match
    /// width. At 4:3, for example, the ratio is 1.333 and the height is 0.75 times k_Screen.x.
    /// </summary>
    void HandleResolution()
    {

        float ratio = MainCamera.aspect;
        float match;
        float height = RenPyParser.Transforms.ApplyTransformData.k_Screen.y;
        if (ratio >= 1.775)
        {
            match = 1f;
        }
        else
        {
            match = 0f;
            height = RenPyParser.Transforms.ApplyTransformData.k_Screen.x * (1f / ratio);
        }

        // Orthographic size is half the visible height. The same value goes to all three cameras
        // so that on-screen, off-screen and stashed renders line up.
        float size = height / 2f;
        Camera.orthographicSize = size;
        OffScreenCamera.orthographicSize = size;
        StashCamera.orthographicSize = size;

        MaterialScale = new Vector3(RenPyParser.Transforms.TransitionOffScreenTargetRenderer.OffScreenWidth * (height / RenPyParser.Transforms.TransitionOffScreenTargetRenderer.OffScreenHeight), height, 1.0f);
        foreach (var canvasScaler in FindObjectsOfType<UnityEngine.UI.CanvasScaler>())
        {
            // Canvas scalers in the launcher scene keep their own matching mode.
            if (canvasScaler.gameObject.scene.name != "LauncherScene")
            {
                canvasScaler.matchWidthOrHeight = match;
            }
        }
    }

    void Awake()
    {
        // Cleared here so nothing treats the static flag as set from a previous scene load until
        // Start finishes again.
        Initialised = false;

        s_MenuJumpToLabel = startOnLabel;

        if (LauncherParameters.Initialized)
        {
           // With a launcher, the menu jump label is fixed to "start" while the actual entry label
           // comes from the launcher.
           s_MenuJumpToLabel = "start";
            startOnLabel = LauncherParameters.StartLabel;
            SkipPersistentState = LauncherParameters.SkipPersistentData;
            RunFullStartup = false;
            ShouldReturnToLauncher = false;

            m_LauncherMain = FindObjectOfType<LauncherMain>();

            // Guard against subscribing twice; ReturnToLauncher removes the handler and clears the
            // flag.
            if (!m_QuitSubscribed)
            {
                Application.wantsToQuit += WantsToQuit;
                m_QuitSubscribed = true;
            }
        }
        else
        {
            // Without launcher parameters, a launcher is instantiated but left inactive; Start
            // then loads its data and preferences before the script begins.
            var launcher = Instantiate(LauncherPrefab);
            m_LauncherMain = launcher.GetComponent<LauncherMain>();
            m_LauncherMain.startupApp = LauncherAppId.DokiDoki; // NOTE: This is somewhat clumsy. Maybe revise this in future.
            launcher.SetActive(false);
        }
    }

    LauncherMain m_LauncherMain;
    public LauncherMain LauncherMain => m_LauncherMain;

    public bool IsQuitToMain
    {
        get { return m_QuitToMain; }
    }

    public bool IsSkipping
    {
        get { return windowManager.IsSkipping; }
    }

    public bool IsSkipBeingHeld
    {
        get { return windowManager.IsSkipBeingHeld; }
    }

    public void ForceHeldSkipOff(bool value)
    {
        windowManager.ForceHeldSkipOff(value);
    }
    public bool IsAuto
    {
        get { return windowManager.IsAuto; }
    }

    public bool DismissEnabled 
    { 
        get { return windowManager.DismissEnabled; } 
    }

    public void ShowSkipAnim()
    {
        windowManager.SkipAnimation.ShowAndBeginAnimation();
    }

    public void HideSkipAnim()
    {
       windowManager.SkipAnimation.HideAndEndAnimation();
    }

    bool m_AllowQuit;
    bool m_QuitSubscribed;

    /// <summary>
    /// Confirm action that runs the given action and then asks the application to quit.
    /// Application.Quit goes back through WantsToQuit, so the quit only proceeds once the action
    /// has set m_AllowQuit.
    /// </summary>
    private class QuitConfirmationPrompt_Yes : IScreenAction
    {
        private Action m_Action;

        public QuitConfirmationPrompt_Yes(Action action)
        {
            m_Action = action;
        }

        public void Execute()
        {
            m_Action();
            Application.Quit();
        }
    }

    public static bool MonkeyTestActive;

    /// <summary>
    /// Allows quitting unless a save is being written. In that case it shows a dialog instead, and
    /// that dialog's button calls Application.Quit again; with m_AllowQuit still false, this leads
    /// back to the quit confirmation.
    /// </summary>
    public void PermitQuit()
    {
        if (!Renpy.Saves.Processing)
        {
            m_AllowQuit = true;
            return;
        }

        var dialogScreen = screenManager.GetScreen<RenpyDialogScreenUI>(RenpyScreenID.DialogScreen);
        dialogScreen.SetData(
            Renpy.Text.GetLocalisedString("A save is in progress. Please try again.",
                LocalisedStringPostProcessing.ReplaceLineBreaks,
                "persistent",
                false),
            new QuitConfirmationPrompt_Yes(() => { }),
            true,
            0.5f,
            0.5f,
            true);
        screenManager.RequestShowScreen(dialogScreen);
    }

    /// <summary>
    /// Hooked to Application.wantsToQuit. Returning false cancels the quit and shows a confirmation
    /// whose Yes calls PermitQuit and then quits again.
    /// </summary>
    bool WantsToQuit()
    {
        if (!m_AllowQuit)
        {
            var confirmScreen = screenManager.GetScreen<RenpyConfirmScreenUI>(RenpyScreenID.ConfirmScreen);
            confirmScreen.SetData(
                Renpy.Text.GetLocalisedString("Are you sure you want to quit?",
                    LocalisedStringPostProcessing.ReplaceLineBreaks,
                    "persistent",
                    false),
                new QuitConfirmationPrompt_Yes(PermitQuit),
                null);
            screenManager.RequestShowScreen(confirmScreen);
            return false;
        }
        return true;
    }
    
    /// <summary>
    /// Plays the age notice and waits until its component reports that the animation has finished.
    /// </summary>
    async Task ShowOver18()
    {
        var over18 = RenpyScreenManager.Instance.Over18;
        over18.RunAnimation();
        await over18.GetComponent<DDLC_Over18>().WaitUntilFinished();
    }

    public async void ResetVariablesOnNewGame()
    {
        // The game's own context: GetContext() gives the one last run, which may be an image's block (the main menu's art).
        context.ClearAllVariables();
        // Re-seeds the cleared context from the same script defaults Start uses.
        context.InitializeContext(RenpyScript.AudioDefines, RenpyScript.Defaults, RenpyScript.Globals, RenpyScript.Styles);

        Renpy.ResetExecutionVariables();
        // Persistent data is reloaded after the reset, so persistent values come back on top of
        // the fresh defaults.
        if(!SkipPersistentState)
            await Renpy.Saves.LoadPersistent();
    }

    public bool FirstDisplayCompleted { get; private set; }
    
    async void Start()
    {
        // The menu wait is released by a selection or by a pending quit to main; the input wait
        // goes through GetInputOrAuto.
        m_WaitUntilInput = new WaitUntil(() => GetInputOrAuto());
        m_WaitUntilChoiceMenu = new WaitUntil(() => { return (choiceMenu.Selected != null || m_QuitToMain); });

        HandleResolution();

        // Standalone runs load the launcher data and preferences. Under the launcher, the main
        // scene is made active instead, because the proxy-lib lookup below is keyed on the active
        // scene's name.
        if (!LauncherParameters.Initialized)
        {
            await Renpy.LauncherMain.LoadLauncher();
            await Renpy.LauncherMain.LoadPreferences();
        }
        else
        {
            SceneManager.SetActiveScene(SceneManager.GetSceneByName(k_DDLCMainSceneName));
        }

        // Must run before the Renpy.Text, Resources, Saves and other services below are used.
        Renpy.Initialize(this);

        if (Lines == null)
            Lines = (Lines)Renpy.Text;

        OnRenpyInit();

        RenpyMainMenuUI.refreshMainMenu = true;

        RenpyScript.SetScriptableObjects(Lines, Globals, Defaults, Styles, Characters, Blocks, AudioDefines);

        string entryLabel = RunFullStartup ? k_RenpyMainLabel : startOnLabel;

        ShaderProps.Init();
        Renpy.Resources.Init(PathToRenpyScriptFolder);

        musicSource.Resources = Renpy.Resources;
        musicPoemSource.Resources = Renpy.Resources;

        // Loads the entry label's resources synchronously, before the script is primed.
        OnLabelSync(entryLabel);

        // Prepare python libs to run with the context
        UnityEngine.SceneManagement.Scene loadedScene = SceneManager.GetActiveScene();
        // A scene named "Main", for example, is searched for a component named "Main_ProxyLib".
        string toSearch = loadedScene.name + "_ProxyLib";
        Component genericLib = RenpyPythonLibProxy.GetComponent(toSearch);
        // The standard proxy lib is listed before the scene-specific one.
        context = new RenpyExecutionContext(new object[]{new RenpyStandardProxyLib(), genericLib}, this, RenpyScript);

        //Set up default variables
        context.InitializeContext(RenpyScript.AudioDefines, RenpyScript.Defaults, RenpyScript.Globals, RenpyScript.Styles);
        windowManager.Initialise(context);
        if (LauncherParameters.Initialized && LauncherParameters.QuickMenu)
        {
            windowManager.QuickMenuEnabled = true;
        }

        Renpy.LoadPermanentAssetBundles();

        // The script receives an empty label table to fill, along with the methods and
        // paramActions configured on this component.
        Dictionary<string, Func<bool>> knownLabels = new Dictionary<string, Func<bool>>();
        RenpyScript.StartingLabel = entryLabel;
        RenpyScript.SetDelegates(knownLabels, methods, paramActions);
        RenpyScript.SetLib(RenpyPythonLibProxy);
        RenpyScript.SetExecutionContext(context);
        // StartCoroutine is passed in so that script priming can start Unity coroutines on this
        // component.
        RenpyScript.Prime(StartCoroutine);
        RenpyScript.Validate();

        // One pooled entry per choice button; OnMenuInput grows the pool if a menu has more
        // options than that.
        InitializeMenuInputList(choiceMenu.buttons.Length);

        scriptExecution = new RenpyScriptExecution(context);
        // The callbacks are positional and must stay in the order SetCallbacks expects; the final
        // slot is left null.
        scriptExecution.SetCallbacks(
            OnLine,
            OnMenuInput,
            GetMenuInputSelection,
            OnShow,
            OnHide,
            OnWindow,
            OnWindowAuto,
            OnScene,
            OnPlay,
            OnStop,
            OnQueue,
            OnFunction,
            OnOneLinePython,
            OnInLinePython,
            OnFetchImage,
            OnFetchLayer,
            OnLabelChangeQuery,
            OnLabel,
            OnReturn,
            OnUnlock,
            null);

        // load persistent preferences at start
        if (!SkipPersistentState)
        {
            // Persistent data is loaded before the age notice and before script execution starts.
            await Renpy.Saves.LoadPersistent();
        }

        if(!RenpyLauncher.BiosApp.shownAtLeastOnce)
            await ShowOver18();
       
        // Flagged StopOnRevert so that HardJump can cancel it. Initialised is set right after it
        // is scheduled, before the script actually starts running.
        CoroutineManager.StartCoroutine(StartExecution, CoroutineFlags.StopOnRevert);
        Initialised = true;
    }

    public static bool Initialised { get; private set; }

    public RenpyExecutionContext GetExecutionContext()
    {
        return scriptExecution.GetContext();
    }

    /// <summary>
    /// Runs its body only once. It hides the loading screen and refreshes the black bars, which
    /// also records the screen size so that Update stops re-running HandleResolution.
    /// </summary>
    public void FirstDisplayComplete()
    {
        if (!FirstDisplayCompleted)
        {
            FirstDisplayCompleted = true;
            LauncherMain.SetLoadingScreenVisible(false);
            BlackBarController.RefreshBlackBars(out m_ScreenWidth, out m_ScreenHeight, true);
        }
    }

    /// <summary>
    /// Waits for the screen manager, starts the sound source, then hands its coroutine id to
    /// TryLoadLifecycleSave, which unregisters it when done.
    /// </summary>
    public IEnumerator StartExecution(CoroutineID id)
    {
        //wait for the controls to finish initialization.
        yield return new WaitUntil(() => RenpyScreenManager.Instance.Initialised);
    
        //start sound source after everything is ready.
        Renpy.SoundSource.Initialised();

        TryLoadLifecycleSave(id);
    }

    /// <summary>
    /// Slot -1 is the lifecycle save. There are three outcomes: with no file, the start label runs;
    /// if the file loads, the menu is left, the file is deleted and the first display is completed;
    /// if the file exists but fails to load, it is deleted and the start label runs.
    /// </summary>
    async void TryLoadLifecycleSave(CoroutineID id)
    {
        bool attempted = false;
        bool success = false;

        // If there's a lifecycle save (system saved when swapping to mobile app), load it and don't start the game
        if (await Renpy.Saves.HasLifecycleSaveFile())
        {
            attempted = true;
            if (await Renpy.Saves.Load(-1, false))
            {
                screenManager.InMainMenu = false;
                screenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen).OnMenuClose();
                Renpy.ContextControl.GameLoaded();

                await Renpy.Saves.Delete(-1);
                success = true;
                FirstDisplayComplete();
            }
        }
        else
        {
            // If no lifecycle save, start game from scratch
            scriptExecution.Run(RenpyScript.StartingLabel);
        }

        // If already attempted to load lifecycle save, but the save was unsuccessful, start game from scratch
        if (attempted && !success)
        {
            await Renpy.Saves.Delete(-1);
            scriptExecution.Run(RenpyScript.StartingLabel);
        }

        // The coroutine is unregistered only after the async work finishes, so until then a
        // HardJump's StopOnRevert sweep still covers it.
        CoroutineManager.UnregisterCoroutine(id);
    }

    private void Update()
    {
        //at the start of each frame, see if the user has changed their fullscreen pref. 
        RenpyPreferences.CheckForFullscreenPreferenceChange();

        // The stash image set may not exist, while the main image set always gets its update.
        if (Renpy.StashImages != null)
        {
            Renpy.StashImages.Update();
        }

        Renpy.Images.Update();

        // The stored size only changes when the black bars are refreshed, which happens here only
        // once the loading screen is hidden. Until then this branch repeats every frame.
        if (m_ScreenHeight != UnityEngine.Screen.height || m_ScreenWidth != UnityEngine.Screen.width)
        {
            HandleResolution();
            if(LauncherMain._LoadingScreenCanvas != null && !LauncherMain._LoadingScreenCanvas.activeSelf)
                BlackBarController.RefreshBlackBars(out m_ScreenWidth, out m_ScreenHeight, true);

            // The name input screen's style depends on resolution, so it is rebuilt on each size
            // change.
            screenManager.GetScreen<RenpyNameInputScreenUI>(RenpyScreenID.NameInputScreen).OnInitializeStyle();
        }
    }

    /// <summary>
    /// Creates the list if needed and then appends requiredCapacity new entries, whatever the list
    /// already holds.
    /// </summary>
    void InitializeMenuInputList(int requiredCapacity)
    {
        if (menuInputEntryList == null)
        {
            menuInputEntryList = new List<RenpyChoiceEntryUI>(requiredCapacity);
        }

        for (int i = 0; i < requiredCapacity; i++)
        {
            var menu = new RenpyChoiceEntryUI();
            menuInputEntryList.Add(menu);
        }
    }

    /// <summary>
    /// Only grows the list. With 4 entries, a 6-option menu adds 2, and a 3-option menu adds none
    /// and leaves the extra entry unused.
    /// </summary>
    void ResizeMenuInputList(int requiredCapacity)
    {
        for (int i = menuInputEntryList.Count; i < requiredCapacity; i++)
        {
            var menu = new RenpyChoiceEntryUI();
            menuInputEntryList.Add(menu);
        }
    }

    /// <summary>
    /// Evaluates a transform function once per step, passing the seconds elapsed since the first
    /// call: 0 on the first pass, then Time.time minus the start. It stops when HandleFunction
    /// returns false. Each step waits one frame, or runs the nested coroutine the function
    /// returned.
    /// </summary>
    IEnumerator OnFunction(RenpyParser.Function arg, RenPyParser.Transforms.ITransformable transformable)
    {
        float startTime = Time.time;
        float timeIndex = 0f;
        while (true)
        {
            IEnumerator innerCoroutine;
            bool canContinue = RenpyScript.HandleFunction(arg, transformable, timeIndex, 0, out innerCoroutine);
            if (!canContinue)
            {
                break;
            }
            // Pushes the new transform values onto the object after each evaluation so that each
            // step is visible.
            ApplyTransformData.Apply(transformable.Object, transformable.Transform, false);

            if (innerCoroutine != null)
            {
                yield return innerCoroutine;
            }
            else
            {
                yield return null;
            }

            timeIndex = Time.time - startTime;
        }
    }

    /// <summary>
    /// Not an iterator, so the statement runs as soon as the engine calls this method. Only a
    /// result holding an IEnumerator object becomes something to wait on; any other result yields
    /// null.
    /// </summary>
    IEnumerator OnOneLinePython(OneLinePython arg)
    {
        var ret = RenpyScript.HandleOneLinePython(arg);
        if (ret.GetDataType() == DataType.ObjectRef)
        {
            return ret.GetObject() as IEnumerator;
        }
        return null;
    }

    /// <summary>
    /// Being an iterator, the statement only runs when the engine first advances it. A
    /// Func&lt;bool&gt; result is polled until it returns true, an IEnumerator is run as a nested
    /// coroutine, and anything else costs one frame.
    /// </summary>
    IEnumerator OnInLinePython(InLinePython arg)
    {
        var ret = RenpyScript.HandleInLinePython(arg);
        Func<bool> func = ret as Func<bool>;
        if (func != null)
        {
            yield return new WaitUntil(func);
        }
        else
        {
            IEnumerator enumerator = ret as IEnumerator;
            if (enumerator != null)
            {
                yield return enumerator;
            }
            else
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Returns a transition to wait on only when AutoShow or AutoHide reports a change; otherwise
    /// it returns null.
    /// </summary>
    IEnumerator OnWindowAuto(bool show, string command)
    {
        if (!(show ? windowManager.AutoShow(command, true) : windowManager.AutoHide(command)))
        {
            return null;
        }
        return windowManager.RunTransition();
    }
    void OnScene(RenpyParser.Scene scene)
    {
        Renpy.Images.OnScene(scene);
    }

    void OnPlay(Play arg)
    {
        // Audio assets are looked up as variables in the audio namespace; asset "t1", for example,
        // resolves "audio.t1".
        RenpyAudioData audio = context.GetVariableObjectAs<RenpyAudioData>("audio." + arg.Asset);
        Play(audio, arg.Channel, context, arg.fadein, arg.fadeout);
    }

    /// <summary>
    /// Routes to the channel's source. Only the music channel honours fadeout, the poem music
    /// channel gets fadein alone, and sound gets neither. Any other channel throws.
    /// </summary>
    void Play(RenpyAudioData audio, Channel channel, IContext context, float fadein = 0, float fadeout = 0)
    {
        if (channel == Channel.Music)
        {
            musicSource.OnPlay(audio, context, fadein, fadeout);
        }
        else if (channel == Channel.MusicPoem)
        {
            musicPoemSource.OnPlay(audio, context, fadein, 0f);
        }
        else if (channel == Channel.Sound)
        {
            soundSource.OnPlay(audio, context, null);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(channel), channel, null);
        }
    }

    void OnStop(Stop arg)
    {
        StopAudio(arg.Channel, arg.fadeout);
    }

    /// <summary>
    /// The same channel routing as Play; only the music channels take a fadeout, and an unknown
    /// channel throws.
    /// </summary>
    public void StopAudio(Channel channel, float fadeout = 0)
    {
        if (channel == Channel.Music)
        {
            musicSource.OnStop(fadeout, false);
        }
        else if (channel == Channel.MusicPoem)
        {
            musicPoemSource.OnStop(fadeout, false);
        }
        else if (channel == Channel.Sound)
        {
            soundSource.OnStop(null);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(channel), channel, null);
        }
    }

    public void PauseAudio(Channel channel)
    {
        // Not supported in actual Ren'Py either
    }

    public void ResumeAudio(Channel channel)
    {
        // Not supported in actual Ren'Py either
    }

    /// <summary>
    /// Channel names arrive as strings here. An unmatched name queues nothing, but the coroutine
    /// still waits one frame.
    /// </summary>
    IEnumerator OnQueue(RenpyParser.Queue arg)
    {
        RenpyAudioData audio = context.GetVariableObjectAs<RenpyAudioData>("audio." + arg.Asset);
        switch (arg.Channel)
        {
            case "music":
                musicSource.OnQueue(audio, context);
                break;
            case "sound":
                soundSource.OnQueue(audio);
                break;
            case "music_poem":
                musicPoemSource.OnQueue(audio, context);
                break;
        }
        yield return null;
    }

    /// <summary>
    /// Shows the closing line with no speaker and holds it for 2 real-time seconds, unaffected by
    /// Time.timeScale.
    /// </summary>
    IEnumerator OnReturn()
    {
        windowManager.ImmediateSay("", "The End");
        yield return new WaitForSecondsRealtime(2);
    }

    void OnUnlock(Unlock unlock, UnlockSystem.IUnlockDataProvider unlockDataProvider)
    {
        var unlockSystem = Renpy.UnlockSystem;
        // An undefined unlock type means that the unlock is addressed by id rather than by type.
        if (unlock.UnlockType == UnlockInfo.UnlockType.Undefined)
        {
            unlockSystem.Trigger(unlock.UnlockId, unlockDataProvider);
        }
        else
        {
            unlockSystem.TriggerByType(unlock.UnlockType, unlockDataProvider);
        }
    }

    void OnShow(Show show)
    {
        Renpy.Images.OnShow(show);
    }

    void OnLabelSync(string label)
    {
        // A null label is passed on as an empty string, as in the other label callbacks.
        Renpy.Resources.ChangeLabelSync((label ?? ""));
    }

    /// <summary>
    /// Reports the inverse of ChangeLabel's result, so true means that ChangeLabel did not report
    /// success.
    /// </summary>
    bool OnLabelChangeQuery(string label)
    {
        return !Renpy.Resources.ChangeLabel((label ?? ""));
    }

    /// <summary>
    /// Retries ChangeLabel once per frame until it returns true, then unregisters its own coroutine
    /// id.
    /// </summary>
    IEnumerator OnLabel(CoroutineID id, string label)
    {
        while (!Renpy.Resources.ChangeLabel((label ?? "")))
        {
            yield return null;
        }
        CoroutineManager.UnregisterCoroutine(id);
    }

    void OnHide(Hide hide)
    {
        Renpy.Images.OnHide(hide);
    }

    public void ImmediateWindowShow()
    {
        windowManager.ImmediateShow();
    }

    public void ImmediateWindowHide()
    {
        windowManager.ImmediateHide();
    }
    /// <summary>
    /// Returns a transition only when Execute reports that the window command needs one.
    /// </summary>
    IEnumerator OnWindow(Window window)
    {
        if (windowManager.Execute(window))
        {
            return windowManager.RunTransition();
        }
        return null;
    }

    public RenPyParser.Images.ActiveImage OnFetchImage(string name)
    {
        PoolHandle<RenPyParser.Images.ActiveImage> ret;
        // The image lives in a pool; only its reference is handed out, or null when the name is
        // not found.
        return Renpy.Images.TryGetImage(name, out ret) ? ret.Ref : null;
    }

    RenPyParser.Sprites.Layer OnFetchLayer(string name)
    {
        RenPyParser.Sprites.Layer ret;
        return Renpy.Images.TryGetLayer(name, out ret) ? ret : null;
    }

    /// <summary>
    /// Shows the window if the line's command type requires it, resolves the speaker name, then
    /// either feeds developer commentary or says the line and waits for input. Image bookkeeping
    /// runs afterwards in both cases.
    /// </summary>
    IEnumerator OnLine(DialogueLine line)
    {
        if (windowManager.AutoShow(line.CommandType, true))
        {
            yield return windowManager.RunTransition();
        }
        string character = line.Tag;
        string image = "";
        //swap out the character in the event that we need an image in there

        if (RenpyScript.Characters.Contains(character))
        {
            CharacterData data = RenpyScript.Characters.GetValue(character);
            character = data.name;
            image = data.image;
        }

        // Quotes are stripped and the result is tried as a variable. A string variable supplies
        // the name, a float is shown as its integer, and any other type shows "Invalid". If no
        // such variable exists, the quote-stripped text itself is used; a tag of 'player', for
        // example, becomes player.
        string characterToResolve = character.Replace("'", "");
        if (!String.IsNullOrEmpty(characterToResolve))
        {
            DataValue val;
            
            if (context.ResolveVariable(characterToResolve, out val))
            {
                DataType type = val.GetDataType();
                
                if (type == DataType.Float)
                {
                    character = val.GetInt().ToString();
                }
                else if (type == DataType.String)
                {
                    character = val.GetString();
                }
                else
                {
                    character = "Invalid";
                    Debug.LogWarning("Invalid String interpolation with variable " + characterToResolve);
                }
            }
            else
            {
                character = characterToResolve;
            }
        }

        // Commentary lines are sent to their own panel and do not wait for input.
        if (line.DeveloperCommentary)
        {
            windowManager.DeveloperCommentary.OnNewText(line.Text);
        }
        else
        {
            windowManager.Say(character, image, line);

            // The flag is one-shot, set by SaveOnNextLine, so slot 0 is written once with the new
            // line already on screen.
            if (Renpy.ContextControl.ShouldSave())
            {
                Renpy.Saves.Save(0, true);
            }

            // Raised only while the line waits for input, so the quick menu can tell that dialogue
            // is in progress.
            QuickMenuScreenUI.DialogueAdvanced = true;
            yield return m_WaitUntilInput; //Wait here until we're told to proceed by auto, skip or mouse
            // When there is no literal text, the history stores the text id instead.
            if (Renpy.CurrentWhatText == null)
            {
                Renpy.HistoryManager.AddHistoryEntry(Renpy.CurrentWhoText, Renpy.CurrentWhatTextID, line.Label);
            }
            else
            {
                Renpy.HistoryManager.AddHistoryEntry(Renpy.CurrentWhoText, Renpy.CurrentWhatText, line.Label);
            }
            QuickMenuScreenUI.DialogueAdvanced = false;
        }

        Renpy.Images.OnDialogueContinued();
    }

    IEnumerator OnMenuInput(string parentLabel, List<RenpyMenuInputEntry> options, bool hideWindow)
    {
        // A menu that hides the window uses the "menu" auto-hide rule; otherwise the window is
        // shown with the caption rule.
        if (hideWindow && windowManager.AutoHide("menu"))
        {
            yield return windowManager.RunTransition();
        }

        if (!hideWindow && windowManager.AutoShow("menu-with-caption", false))
        {
            yield return windowManager.RunTransition();
        }

        // The pool is grown first so the enumerator below always has an entry for each option.
        ResizeMenuInputList(options.Count);

        var menus = menuInputEntryList.GetEnumerator();
        menus.MoveNext();

        foreach (var option in options)
        {
            menus.Current.UserData = option;
            // The lambda keeps the label, text id and interpolation values, so the localised text
            // can be fetched again later; it is also called once now to set the initial text.
            menus.Current.GetLocalizedString = () => RenpyScript.GetText(string.Empty, parentLabel, option.textID, option.toInterpolate);
            menus.Current.Text = menus.Current.GetLocalizedString();

            menus.MoveNext();
        }
        
        // The count limits the menu to the first options.Count pooled entries, since the pool may
        // be larger.
        choiceMenu.ShowChoiceMenu(menuInputEntryList, options.Count, true);
        yield return m_WaitUntilChoiceMenu;
    }

    /// <summary>
    /// Reads the entry the choice wait released on; UserData holds the RenpyMenuInputEntry stored
    /// in OnMenuInput.
    /// </summary>
    RenpyMenuInputEntry GetMenuInputSelection()
    {
        return (choiceMenu.Selected.UserData as RenpyMenuInputEntry);
    }

    public RenpyChoiceEntryUI GetMenuInputSelected()
    {
        return choiceMenu.Selected;
    }

    /// <summary>
    /// A pending quit to main releases exactly one input wait, because the flag is cleared on every
    /// poll.
    /// </summary>
    bool GetInputOrAuto()
    {
        bool ret = windowManager.GetInputOrAuto() || m_QuitToMain;
        m_QuitToMain = false;
        return ret;
    }

    public void OpenGameMenu()
    {
    }

    public void PlayAudio(RenpyAudioData data, Channel channel, float fadein)
    {
        Play(data, channel, context, fadein);
    }

    public RenpyAudioData GetAudioPlaying(Channel channel)
    {
        switch (channel)
        {
            case Channel.Music:
                return musicSource.Playing;
            case Channel.MusicPoem:
                return musicPoemSource.Playing;
            case Channel.Sound:
                return soundSource.Playing;
        }

        throw new InvalidOperationException($"Unknown channel {channel}");
    }

    public float GetAudioPos(Channel channel)
    {
        switch (channel)
        {
            case Channel.Music:
                return musicSource.Pos;
            case Channel.MusicPoem:
                return musicPoemSource.Pos;
            case Channel.Sound:
                return soundSource.Pos;
        }

        throw new InvalidOperationException($"Unknown channel {channel}");
    }

    /// <summary>
    /// Script requests only change auto-forward while the override gate is open.
    /// </summary>
    public void SetAutoForwardEnabled(bool enabled)
    {
        if (m_AllowAutoOverride)
        {
            windowManager.auto.isOn = enabled;
        }
    }

    public void SetDismissEnabled(bool enabled)
    {
        windowManager.SetDismissEnabled(enabled);
    }

    public void SetCTCEnabled(bool enabled)
    {
        windowManager.SetCTCEnabled(enabled);
    }

    public string InterpolateText(string tointerpolate)
    {
        return RenpyScript.InterpolateText(tointerpolate);
    }

    /// <summary>
    /// Resets the window manager for a new game and then runs its leave-menu handling.
    /// </summary>
    public void OnAutoload()
    {
        windowManager.ResetForNewGame();
        windowManager.OnLeaveMenu();
    }

    public void SetBlackBars(string top, string left, string bottom, string right)
    {
        BlackBarController.SetImages(top, left, bottom, right);
    }

    public void SetBlackBarColor(Color color)
    {
        BlackBarController.SetColor(color);
    }

    /// <summary>
    /// Clears any quit request made before the load, so that it does not release the first wait
    /// after loading.
    /// </summary>
    public void GameLoaded()
    {
        m_QuitToMain = false;
    }

    public void SetCustomCursorEnabled(bool enabled)
    {
        if (enabled)
        {
            CustomMouseCursor.EnableCustomCursor();
        }
        else
        {
            CustomMouseCursor.DisableCustomCursor();
        }
    }

    /// <summary>
    /// Shared arrays for the layer calls in RenderSaveScreenShot, kept static so that each
    /// screenshot does not allocate them.
    /// </summary>
    private static readonly string[] s_FrontLayer = { "front" };
    private static readonly string[] s_ScreenShotIgnoreLayers = { "main_menu", "navigation" };

    /// <summary>
    /// Skipped until the screen manager is initialised. Tear, invert and image effects are told
    /// whether the navigation screen is showing.
    /// </summary>
    private void OnPostRender()
    {
        if (screenManager.Initialised)
        {
            bool showGameUI = screenManager.IsScreenShowing(RenpyScreenID.NavigationScreen);
            screenManager.GetScreen<RenpyTearScreenUI>(RenpyScreenID.TearScreen).PostRender(showGameUI);
            screenManager.GetScreen<RenpyInvertScreenUI>(RenpyScreenID.InvertScreen).PostRender(showGameUI);
            Renpy.Images.PostRender(showGameUI);
        }
    }
    
    public RenpyScreenManager GetScreenManager()
    {
        return screenManager;
    }

    public void ClearMasterLayer()
    {
        Renpy.Images.DestroyAllImmediate();
    }

    public void SoftJump(string label)
    {
        scriptExecution.Jump(label);
    }

    bool shouldSave;

    public void SaveOnNextLine()
    {
        shouldSave = true;
    }

    /// <summary>
    /// Reading the flag clears it, so each SaveOnNextLine produces one save.
    /// </summary>
    public bool ShouldSave()
    {
        if (shouldSave)
        {
            shouldSave = false;
            return true;
        }
        return false;
    }

    public void Rewind()
    {
        scriptExecution.Rewind();
    }

    public void HardJump(string label)
    {
        // Cancels StopOnRevert coroutines, including a still-pending startup, before the script is
        // stopped and restarted at the label.
        CoroutineManager.StopCoroutinesWithAnyFlag(CoroutineFlags.StopOnRevert);

        scriptExecution.StopExecution();
        scriptExecution.Run(label);
    }

    /// <summary>
    /// Pops back to the main label and raises the quit flag so the current wait releases. With
    /// reset, execution also jumps to the head.
    /// </summary>
    public void QuitToMain(bool reset)
    {
        RenpyMainMenuUI.refreshMainMenu = true;
        PopToLabel(k_RenpyMainLabel);
        m_QuitToMain = true;
        if (reset)
        {
            scriptExecution.JumpToHead();
        }

        CustomMouseCursor.DisableCustomCursor();
    }

    public void PopToLabel(string label)
    {
        scriptExecution.PopToLabel(label);
    }

    public void Show(Show show)
    {
        scriptExecution.RunScriptLine(show);
    }

    public void Hide(Hide hide)
    {
        scriptExecution.RunScriptLine(hide);
    }

    public void StopExecution()
    {
        scriptExecution.StopExecution();
    }

    public IEnumerator WithNone()
    {
        return scriptExecution.RunHandleWithNone();
    }

    public bool IsExecutingPostLoad()
    {
        // True when the block on top of the call stack is labelled "after_load".
        return context.callstack.callstack.Peek().GetBlock().Label == "after_load";
    }

    public void StopSkipping()
    {
        windowManager.DisableSkip();
    }

    public bool IsInPoetryGame()
    {
        return screenManager.IsScreenShowing(RenpyScreenID.PoemGameScreen);
    }

    public void ReturnToLauncher(bool plusCreditsFinished)
    {
        // Sets the credits flag after the shared return logic has run.
        ReturnToLauncher();
        PlusCreditsFinished = plusCreditsFinished;
    }

    /// <summary>
    /// Removing the quit handler means that later quit requests go through without the confirmation
    /// prompt.
    /// </summary>
    public void ReturnToLauncher()
    {
        ShouldReturnToLauncher = true;

        if (m_QuitSubscribed)
        {
            Application.wantsToQuit -= WantsToQuit;
            m_QuitSubscribed = false;
        }
    }

    public void OnRenpyInit()
    {

    }

    #region Save and Load
    // Version: Save in case of structure alteration
    public const int k_SaveFileVersion = 1;

    /// <summary>
    /// Compresses into memory first and then writes the whole buffer to the file in one
    /// asynchronous write. The gzip stream leaves the memory stream open so that its bytes can be
    /// read after the gzip stream has been disposed and flushed. The order is version, script,
    /// resources, music, poem music, images, screens, history, black bars; Load must read in
    /// exactly this order.
    /// </summary>
    public async Task Save(Stream fileStream, IFormatter formatter)
    {
        MemoryStream memoryStream = new MemoryStream();
        using (var stream = new GZipStream(memoryStream, CompressionMode.Compress, true))
        {
            // Starts the time budget that SerialisationCheckForYield measures against.
            m_SerialisationFrameStart = DateTime.Now;
            formatter.Serialize(stream, k_SaveFileVersion);
            await RenpyScript.Save(stream, formatter);
            Renpy.Resources.Save(stream, formatter);

            await SerialisationCheckForYield();
            musicSource.Save(stream, formatter);

            await SerialisationCheckForYield();
            musicPoemSource.Save(stream, formatter);

            await SerialisationCheckForYield();
            Renpy.Images.Save(stream, formatter);
            
            await SerialisationCheckForYield();
            screenManager.Save(stream, formatter);

            await SerialisationCheckForYield();
            Renpy.HistoryManager.Save(stream, formatter);

            BlackBarController.Save(stream, formatter);
        }
        memoryStream.Flush();
        var data = memoryStream.ToArray();
        memoryStream.Dispose();
        await fileStream.WriteAsync(data, 0, data.Length);
    }

    public const float k_SerialisationAllowanceMS = 10;

    public static DateTime m_SerialisationFrameStart = DateTime.Now;

    /// <summary>
    /// Yields only when more than k_SerialisationAllowanceMS has passed since the last reset, then
    /// restarts the timer. After 12 ms, for example, it yields; after 4 ms it carries on without
    /// yielding.
    /// </summary>
    public static async Task SerialisationCheckForYield()
    {
        if ((DateTime.Now - m_SerialisationFrameStart).TotalMilliseconds > k_SerialisationAllowanceMS)
        {
            await Task.Yield();
            m_SerialisationFrameStart = DateTime.Now;
        }

    }

    /// <summary>
    /// Runs the launcher's save first, then fires the save-triggered unlocks against the current
    /// context.
    /// </summary>
    public async Task OnSaveComplete()
    {
        await m_LauncherMain.TriggerLauncherSave();
        
        m_RenpyContextDataProvider.SetExectionContext(Renpy.CurrentContext);
        Renpy.UnlockSystem.TriggerByContext(UnlockInfo.UnlockContext.Save, m_RenpyContextDataProvider);
    }

    public void Load(Stream fileStream, IFormatter formatter, bool performAfterLoad)
    {
        // Execution is stopped before any state is replaced. The gzip stream leaves the caller's
        // stream open.
        scriptExecution.StopExecution();
        using (var stream = new GZipStream(fileStream, CompressionMode.Decompress, true))
        {
            int version = (int)formatter.Deserialize(stream);
            RenpyScript.Load(stream, formatter, Blocks);
            Renpy.Resources.Load(stream, formatter);
            musicSource.Load(stream, formatter);
            musicPoemSource.Load(stream, formatter);
            // Images are restored against the script's execution context and the Blocks asset.
            Renpy.Images.Load(stream, formatter, RenpyScript.executionContext, Blocks);
            screenManager.Load(stream, formatter);
            Renpy.HistoryManager.Load(stream, formatter);
            BlackBarController.Load(stream, formatter);
        }
        // Post-load steps run only after every component has been read back.
        scriptExecution.PostLoad(performAfterLoad);
        Renpy.Images.PostLoad();

        m_RenpyContextDataProvider.SetExectionContext(Renpy.CurrentContext);
        Renpy.UnlockSystem.TriggerByContext(UnlockInfo.UnlockContext.Load, m_RenpyContextDataProvider);
    }

    public const int k_PersistentFileVersion = 1;

    /// <summary>
    /// Persistent data is written uncompressed: the version number first, then the script's
    /// persistent state.
    /// </summary>
    public void SavePersistent(Stream stream, IFormatter formatter)
    {
        formatter.Serialize(stream, k_PersistentFileVersion);
        RenpyScript.SavePersistent(stream, formatter);
    }

    public void LoadPersistent(Stream stream, IFormatter formatter)
    {
        int version = (int)formatter.Deserialize(stream);
        RenpyScript.LoadPersistent(stream, formatter);
    }
    #endregion

    /// <summary>
    /// Temporarily forces the front layer, the game UI canvas and the dialogue panel visible and
    /// moves layers offscreen. It points the UI at the render-target camera, renders the scene into
    /// the save screenshot texture, then undoes each change. The texture is owned by the offscreen
    /// renderer and is returned directly.
    /// </summary>
    public Texture2D RenderSaveScreenShot()
    {

        Renpy.OffscreenRenderer.ResizeRenderTargetsIfRequired();

        bool frontLayerWasActive = false;
        if (Renpy.Images.TryGetLayer("front", out var frontLayer))
        {
            // The flag is true when the layer is inactive in the hierarchy; only in that case is
            // it hidden again at the end.
            frontLayerWasActive = !frontLayer.Object.activeInHierarchy;
            Renpy.Images.ShowLayer(s_FrontLayer);
        }

        // Toggled once before and once after the render with the same list, so those layers end in
        // their previous state.
        Renpy.Images.ToggleLayersOffscreen(s_ScreenShotIgnoreLayers);

        SetUserInterfaceCamera(RenpyCameraType.OffScreenRenderTarget);
        // True when the canvas is inactive; only then is it switched off again after the render.
        var uiWasActive = !screenManager.GameUICanvas.gameObject.activeSelf;
        var wasHidden = windowManager.PanelHidden;
        
        //do this to get the UI to render for the screenshot. Set back to not active after screenshot taken.
        if (uiWasActive)
        {
            screenManager.GameUICanvas.gameObject.SetActive(true);
        }

        // Force the Avatar UI to show this frame, so it's included in the screenshot
        if (wasHidden)
        {
            windowManager.PanelHidden = false;
        }

        // This draws the navigation/game UI to the offscreen canvas
        Renpy.OffscreenRenderer.UpdateScreenshotRT();

        // This resets RenPyRuntimeOffscreenRT to the original game resolution after making
        // it into a screenshot and disabling the ui in UpdateScreenshotRT 
        Renpy.OffscreenRenderer.ResetSaveScreenshotResolution();

        // This renders everything to the saveScreenshot texture, which therefore includes:
        // UI elements from the PRODUCTION Canvas!
        // Layers
        // Associated layer effects
        // Blur effects
        var renderTargetOriginalScale = RenderTargetCamera.orthographicSize;

        
        try
        {
            if (ScreenHelper.IsNarrower16_9())
            {
                // At 16:9 or wider, the size is a fixed 360. On narrower screens it is scaled by
                // OffScreenHeight over the screenshot height, so equal heights still give 360.
                RenderTargetCamera.orthographicSize = ((float)RenPyParser.Transforms.TransitionOffScreenTargetRenderer.OffScreenHeight / (float)Renpy.OffscreenRenderer.SaveScreenshot.height) * 360.0f;
            }
            else
            {
                RenderTargetCamera.orthographicSize = 360.0f;
                
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
            // After an exception, the size is logged and left at 0 for this render; the original
            // size is restored below either way.
            RenderTargetCamera.orthographicSize = 0.0f;
        }

        // Screenshot becomes not aspect-dependent
        Renpy.OffscreenRenderer.OffScreenRenderScene_16_9(RenderTargetCamera, Renpy.OffscreenRenderer.SaveScreenshot);

        RenderTargetCamera.orthographicSize = renderTargetOriginalScale;

        Renpy.Images.ToggleLayersOffscreen(s_ScreenShotIgnoreLayers);

        // Hide the UI elements again to get back to the in-game state
        if (uiWasActive)
        {
            screenManager.GameUICanvas.gameObject.SetActive(false);
        }

        SetUserInterfaceCamera(RenpyCameraType.Main);

        // Resets hidden state after the UI has been forcibly set active for the frame (set back to true)
        if (wasHidden)
        {
            windowManager.PanelHidden = true;
        }

        // Resets show front layer after front layer has been forcibly set active for the frame (set back to false)
        if (frontLayerWasActive)
        {
            Renpy.Images.HideLayer(s_FrontLayer);
        }

        return Renpy.OffscreenRenderer.SaveScreenshot;
    }

    /// <summary>
    /// Sets the canvas to match width on screens narrower than 16:9 and height otherwise, then aims
    /// the UI canvas at the chosen camera. Camera types other than the two handled leave the camera
    /// unchanged.
    /// </summary>
    public void SetUserInterfaceCamera(RenpyCameraType type)
    {
        var scaler = screenManager.GameUICanvas.GetComponent<UnityEngine.UI.CanvasScaler>();
        if (scaler != null)
        {
            if (ScreenHelper.IsNarrower16_9())
                scaler.matchWidthOrHeight = 0.0f;
            else
                scaler.matchWidthOrHeight = 1.0f;
        }

        switch (type)
        {
            case RenpyCameraType.Main:
                {
                    screenManager.GameUICanvas.worldCamera = MainCamera;
                    break;
                }
            case RenpyCameraType.OffScreenRenderTarget:
                {
                    screenManager.GameUICanvas.worldCamera = RenderTargetCamera;
                    break;
                }
        }
    }
}
