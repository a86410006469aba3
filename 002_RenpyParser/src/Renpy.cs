/*
 * Holds the game's shared runtime services in one static instance and exposes them through static
 * properties, so callers reach saves, images, text, preferences and the rest without passing
 * references around. One of three Initialize overloads must run before any property that reads the
 * instance. Each overload builds a new instance, carrying over the text provider and preferences
 * from any previous one, and the full overload also carries over the language and English
 * provider. The text and English-lookup providers come from a SupportedLanguages asset that is
 * loaded lazily from an asset bundle and cached statically. Language changes and execution resets
 * are announced through two static delegates.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Object = UnityEngine.Object;

using RenPyParser;
using RenPyParser.Characters;
using RenPyParser.Achievements;
using RenPyParser.Images;
using RenPyParser.Transforms;
using RenPyParser.AssetManagement;
using RenPyParser.VGPrompter.DataHolders;

using RenpyParser;
using RenpyParser.ProxyLib;
using RenpyLauncher;

using UnityPS;

using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.SceneManagement;

//------------------------------------------------------------------------------------
//	Renpy
//------------------------------------------------------------------------------------
public class Renpy
{
    #region Private Vars
    private IResources m_Resources = null;
    private IContextAccess m_CurrentContext = null;
    private IContextControl m_ContextControl = null;
    private ISaveManager m_SaveManager = null;
	private ICharacters m_Characters = null;
    private IImageCollection m_ImageCollection = null;
    /// <summary>
    /// Null until MoveToStash hands it the previous on-screen collection; ClearStash sets it back
    /// to null.
    /// </summary>
    private IImageCollection m_StashImageCollection = null;
    private RenpyHistoryManager m_HistoryManager = null;
    private IPreferences m_Preferences = null;
    private IPlaySounds m_SoundSource = null;
    /// <summary>
    /// Provider for the current language; ChangeLanguage swaps it without touching the English
    /// provider below.
    /// </summary>
    private RenpyParser.ILocalisedTextProvider m_TextProvider = null;
	/// <summary>
	/// English lookup provider; under an English starting language Initialize(LauncherMain) builds
	/// it as a trimmed copy of the current provider.
	/// </summary>
	private RenpyParser.ILocalisedTextProvider m_EnglishTextProvider = null;
	/// <summary>
	/// Stays English with the short constructor until the LauncherMain overload or the full
	/// constructor overwrites it.
	/// </summary>
	private ExtendedSystemLanguage m_currentLanguage = ExtendedSystemLanguage.English;
    private UnlockSystem m_UnlockSystem = null;
    private IDebugConsole m_DebugConsole = null;
    private TransitionOffScreenTargetRenderer m_OffscreenRenderer = null;
    private LauncherMain m_LauncherMain = null;
    private bool m_IsGlitching = false;
    private string m_CurrentWhoText = null;
    private string m_CurrentWhatText = null;
    /// <summary>
    /// Stays -1 until SetWhatText(int) runs; the string overload leaves it at its previous value.
    /// </summary>
    private int m_CurrentWhatTextID = -1;
    private string m_CurrentLabel = null;

    /// <summary>
    /// The single live instance. Every Initialize overload replaces it, and most static getters
    /// dereference it, so they throw NullReferenceException before the first Initialize.
    /// </summary>
    private static Renpy s_Renpy = null;
    /// <summary>
    /// Cached SupportedLanguages asset shared by the three provider getters and
    /// GetCurrentLanguagePrefix; it is kept when the instance is rebuilt.
    /// </summary>
    private static SupportedLanguages s_SupportedLanguages = null;

    /// <summary>
    /// Both bundle trackers are created by Initialize(RenpyMainBase) and kept across later calls;
    /// the unload and load helpers below assume they exist.
    /// </summary>
    private static ActiveLabelAssetBundles s_ActiveLabelAssetBundles = null;
	private static ActiveAssetBundles s_ActiveAssetBundles = null;
    #endregion
    //------------------------------------------------------------------------------------
    #region Members
    //------------------------------------------------------------------------------------
    //	Is Initialized
    //------------------------------------------------------------------------------------
    public static bool IsInitialized()
    {
        // True after any Initialize overload, including the short one that leaves most services
        // null.
        return s_Renpy != null;
    }

    //------------------------------------------------------------------------------------
    //	Initialize
    //------------------------------------------------------------------------------------
    public static void Initialize()
    {
        // Values are read from the previous instance, if any, before it is replaced, so a
        // re-initialization keeps the loaded text and the user's preferences while every other
        // service ends up null.
        var textProvider = s_Renpy == null ? GetTextProvider() : s_Renpy.m_TextProvider;
        var preferences  = s_Renpy == null ? new RenpyPreferences() : s_Renpy.m_Preferences;
        
        s_Renpy = new Renpy(textProvider, preferences, null);
    }
    public static void Initialize(LauncherMain launcher)
    {
        var textProvider = s_Renpy == null ? GetTextProvider() : s_Renpy.m_TextProvider;
        var preferences  = s_Renpy == null ? new RenpyPreferences() : s_Renpy.m_Preferences;
        
        s_Renpy = new Renpy(textProvider, preferences, launcher);
        // Application.systemLanguage replaces the English default as the starting language; a
        // plain Chinese value is narrowed to ChineseSimplified just below.
        s_Renpy.m_currentLanguage = Application.systemLanguage;

        AchievementSystem.Initialize();
        
		if(s_Renpy.m_currentLanguage == ExtendedSystemLanguage.Chinese)
			s_Renpy.m_currentLanguage = ExtendedSystemLanguage.ChineseSimplified;

        // For English the lookup provider is derived from the active provider rather than loaded:
        // it is cast to Lines (InvalidCastException for any other type), cloned with
        // Lines.Instantiate, the clone is passed the two prefixes through RemoveAllExcept, and its
        // remaining key count is logged.
        if (CurrentLanguage == ExtendedSystemLanguage.English)
		{
			Lines engLines = (Lines)s_Renpy.m_TextProvider;
			s_Renpy.m_EnglishTextProvider = Lines.Instantiate(engLines);
			List<string> storeBlockedPrefixes = new List<string>(new string[]{"persistent","poetrywords"});
			((Lines)s_Renpy.m_EnglishTextProvider).RemoveAllExcept(storeBlockedPrefixes);
			Debug.Log($"English Cache Size in terms of Keys: {((Lines)s_Renpy.m_EnglishTextProvider).GetDictionary().Count}");
		}
        else
        {
		    // Any other language loads the dedicated English lookup lines from the
		    // SupportedLanguages asset.
		    s_Renpy.m_EnglishTextProvider = GetEnglishLookupTextProvider();
        }
        // Raised only after the language and both providers are set; the null-conditional call
        // makes it a no-op when nothing is subscribed.
        CurrentLanguageSet?.Invoke(s_Renpy.m_currentLanguage);
    }
    public static void ChangeLanguage(ExtendedSystemLanguage language)
    {
		// Requires an existing instance. Only the current-language provider is reloaded, by
		// looking up the language's prefix; the English lookup provider keeps whatever Initialize
		// gave it.
		s_Renpy.m_TextProvider = GetTextProviderForPrefix(language);
        s_Renpy.m_currentLanguage = language;
        CurrentLanguageSet?.Invoke(s_Renpy.m_currentLanguage);
    }

    /// <summary>
    /// Full initialization: unlike the other overloads it fills every service, wiring the save
    /// manager, images, sounds and renderers to the objects held by renpyMain.
    /// </summary>
    public static void Initialize(RenpyMainBase renpyMain)
    {
        IDebugConsole debugConsole = new MockDebugConsole();

        // An empty unlock list is registered only when no UnlockSystem exists yet, so an existing
        // one and its entries are reused.
        if (UnlockSystem.Instance == null)
        {
            UnlockSystem.Initialize(new UnlockInfo[0]);
        }
        AchievementSystem.Initialize();

        ISaveManager saveManager = new SaveManager(renpyMain);

		// The system language is used only on a first initialization; later calls keep the
		// previous instance's language through the last constructor argument.
		var language = (Application.systemLanguage);

		if (language == ExtendedSystemLanguage.Chinese)
        {
			language = ExtendedSystemLanguage.ChineseSimplified;
        }

		// Both bundle trackers are created on the first call and reused afterwards, so a later
		// renpyMain's known label bundle list is not applied.
		if(s_ActiveAssetBundles == null)
        {
			s_ActiveAssetBundles = new ActiveAssetBundles();
        }

		if(s_ActiveLabelAssetBundles == null)
        {
			s_ActiveLabelAssetBundles = new ActiveLabelAssetBundles(s_ActiveAssetBundles, renpyMain.KnownLabelAssetBundles.BundleList);
        }

        // All arguments, including the ternaries on s_Renpy, are evaluated before the assignment,
        // so they read the previous instance; the stash collection starts out null.
        s_Renpy = new Renpy(s_ActiveLabelAssetBundles,
            saveManager,
            new RenPyParser.Characters.Characters(),
            new ActiveImages(
                renpyMain.OnScreenHierarchy,
                renpyMain.OffScreenHierarchy,
                renpyMain.StashHiearchy,
                renpyMain.MainCamera,
                renpyMain.RenderTargetCamera,
                renpyMain.StashCamera),
            new RenpyHistoryManager(),
            s_Renpy == null ? new RenpyPreferences() : s_Renpy.m_Preferences,
            renpyMain.soundSource,
            s_Renpy != null ? s_Renpy.m_TextProvider : GetTextProvider(),
            UnlockSystem.Instance,
            debugConsole,
            new TransitionOffScreenTargetRenderer(
                renpyMain.MainCamera,
                renpyMain.OffScreenCamera,
                renpyMain.StashCamera,
                renpyMain.OnFetchImage),
            renpyMain.LauncherMain,
            s_Renpy == null ? GetEnglishLookupTextProvider() : s_Renpy.m_EnglishTextProvider,
        s_Renpy == null ? language : s_Renpy.m_currentLanguage);


        // These run after s_Renpy is assigned because DebugConsole and Saves are static properties
        // that read the new instance.
        DebugConsole.Initialise();
        Saves.Initialise();
		VirtualFileSystem.Instance.OnRenpyInit();
	}

    public static RenpyParser.ILocalisedTextProvider GetTextProvider()
    {
        if (s_SupportedLanguages == null)
        {
            // Loads the SupportedLanguages asset on first use; Unload(false) frees the bundle
            // while keeping the loaded asset alive.
            var bundle = ActiveAssetBundles.PerformLoadBundle("supportedlanguages");

            if (bundle)
            {
                s_SupportedLanguages = bundle.LoadAsset<SupportedLanguages>("Assets/RenPyParser/Translation/SupportedLanguages.asset");
                bundle.Unload(false);
            }
        }

        // Picks lines by the system language, independent of CurrentLanguage.
        return s_SupportedLanguages.LoadLinesFromSystemLanguage();
    }
    
    public static RenpyParser.ILocalisedTextProvider GetEnglishLookupTextProvider()
    {
        if (s_SupportedLanguages == null)
        {
            var bundle = ActiveAssetBundles.PerformLoadBundle("supportedlanguages");

            if (bundle)
            {
                s_SupportedLanguages = bundle.LoadAsset<SupportedLanguages>("Assets/RenPyParser/Translation/SupportedLanguages.asset");
                bundle.Unload(false);
            }
        }

        // Same lazy asset load as GetTextProvider; only this final call differs.
        return s_SupportedLanguages.LoadLinesForEnglishLookup();
    }

    public static RenpyParser.ILocalisedTextProvider GetTextProviderForPrefix(ExtendedSystemLanguage language)
    {
        if (s_SupportedLanguages == null)
        {
            var bundle = ActiveAssetBundles.PerformLoadBundle("supportedlanguages");

            if (bundle)
            {
                s_SupportedLanguages = bundle.LoadAsset<SupportedLanguages>("Assets/RenPyParser/Translation/SupportedLanguages.asset");
                bundle.Unload(false);
            }
        }
        
        // Fallback when the language has no entry: for example, a language missing from Languages
        // loads the en-us lines. When several entries match, the first one wins.
        var prefix = "en-us";

        foreach(var entry in s_SupportedLanguages.Languages)
        {
            if(entry.Language == language)
            {
                prefix = entry.RenpyLanguagePostfix;
                break;
            }
        }


        return s_SupportedLanguages.LoadLinesForLanguagePrefix(prefix);
    }

    public static void ResetExecutionVariables()
    {
        // Runs whatever handlers were added to ExecutionVariablesReset; nothing happens if there
        // are none.
        ExecutionVariablesReset?.Invoke();
    }
    //------------------------------------------------------------------------------------
    //	Set
    //------------------------------------------------------------------------------------
    public static void SetCurrentContext(IContextAccess context, IContextControl control)
    {
        // Both halves of the current context are replaced together, and the getters return them as
        // set, including null.
        s_Renpy.m_CurrentContext = context;
        s_Renpy.m_ContextControl = control;
    }
    public static void SetWhoText(string value)
    {
        s_Renpy.m_CurrentWhoText = value;
    }
    public static void SetWhatText(string value, string label)
    {
        // Sets the text and label but leaves CurrentWhatTextID at its last value.
        s_Renpy.m_CurrentWhatText = value;
        s_Renpy.m_CurrentLabel = label;
    }
    public static void SetWhatText(int value, string label)
    {
        // Clearing the string means CurrentWhatText is null whenever the line was given by ID.
        s_Renpy.m_CurrentWhatText = null;
        s_Renpy.m_CurrentWhatTextID = value;
        s_Renpy.m_CurrentLabel = label;
    }
    public static void SetGlitching(bool value)
    {
        s_Renpy.m_IsGlitching = value;
    }
    /// <summary>
    /// A public static delegate field rather than an event, so any code can invoke or overwrite it;
    /// Initialize and ChangeLanguage invoke it.
    /// </summary>
    public static System.Action<ExtendedSystemLanguage> CurrentLanguageSet;

	public static System.Action ExecutionVariablesReset;

    //------------------------------------------------------------------------------------
    public static string GetCurrentLanguagePrefix()
    {
        // Needs s_SupportedLanguages to be loaded, which the provider getters do on a first
        // initialization.
        return s_SupportedLanguages.GetLanuagePrefix(CurrentLanguage);
    }

    public static CultureInfo GetCurrentCultureInfo()
    {
        // Creates a new CultureInfo on each call from the prefix; any prefix not listed, including
        // null, falls through to en-US.
        switch (GetCurrentLanguagePrefix())
        {
            case "en-us":
                return new CultureInfo("en-US");
            case "fr-fr":
                return new CultureInfo("fr-FR");
            case "de-de":
                return new CultureInfo("de-DE");
            case "zh-cn":
                return new CultureInfo("zh-CN");
            case "ja":
                return new CultureInfo("ja-JP");
            case "ko":
                return new CultureInfo("ko-KR");
            case "zh-tw":
                return new CultureInfo("zh-TW");
            case "pyc":
                return new CultureInfo("ru-RU");
            case "pt-br":
                return new CultureInfo("pt-BR");
            case "it-it":
                return new CultureInfo("it-IT");
            case "spa":
                return new CultureInfo("es-ES");
            case "spa-m9":
                return new CultureInfo("es-MX");
            default:
                return new CultureInfo("en-US");
        }
    }
    //------------------------------------------------------------------------------------
    //	Get
    //------------------------------------------------------------------------------------
    public static IContextAccess CurrentContext
    {
        get { return s_Renpy.m_CurrentContext; }
    }
    public static IContextControl ContextControl
    {
        get { return s_Renpy.m_ContextControl; }
    }
    public static ISaveManager Saves
    {
        get { return s_Renpy.m_SaveManager; }
    }
    public static IResources Resources
    {
        get { return s_Renpy.m_Resources; }
    }
    public static IFileSystem FileSystem
    {
        // Served by VirtualFileSystem.Instance rather than the instance; Input and Materials below
        // work the same way, so these three never touch s_Renpy.
        get { return VirtualFileSystem.Instance; }
    }
	public static ICharacters Characters
	{
		get { return s_Renpy.m_Characters; }
	}
    public static IImageCollection Images
    {
        get { return s_Renpy.m_ImageCollection; }
    }
    public static IImageCollection StashImages
    {
        // Null until MoveToStash has run.
        get { return s_Renpy.m_StashImageCollection; }
    }
    public static IPreferences Preferences
    {
        get { return s_Renpy.m_Preferences; }
    }
    public static IPlaySounds SoundSource
    {
        get { return s_Renpy.m_SoundSource; }
    }
	public static ILocalisedTextProvider Text
	{
		get { return s_Renpy.m_TextProvider; }
	}
	public static ILocalisedTextProvider EnglishText
	{
		get {
            return s_Renpy.m_EnglishTextProvider;
        }
	}
	public static ExtendedSystemLanguage CurrentLanguage
	{
		get {
            return s_Renpy.m_currentLanguage;
        }
	}
    public static SupportedLanguages SupportedLanguages
    {
        // Null until one of the provider getters has loaded it.
        get { return s_SupportedLanguages; }
    }
    public static bool IsGlitching
    {
        get { return s_Renpy.m_IsGlitching; }
    }
    public static string CurrentWhoText
    {
        get { return s_Renpy.m_CurrentWhoText; }
    }
    public static string CurrentWhatText
    {
        get { return s_Renpy.m_CurrentWhatText; }
    }
    public static int CurrentWhatTextID
    {
        get { return s_Renpy.m_CurrentWhatTextID; }
    }
    public static string CurrentLabel
    {
        get { return s_Renpy.m_CurrentLabel; }
    }
    public static RenpyInputManager Input
    {
        get { return RenpyInputManager.Instance; }
    }

    public static RenpyMaterials Materials
    {
        get { return RenpyMaterials.Instance; }
    }

    public static RenpyHistoryManager HistoryManager
    {
        get { return s_Renpy.m_HistoryManager; }
    }
    public static UnlockSystem UnlockSystem
    {
        get { return s_Renpy.m_UnlockSystem; }
    }
    public static TransitionOffScreenTargetRenderer OffscreenRenderer
    {
        get { return s_Renpy.m_OffscreenRenderer; }
    }
    public static LauncherMain LauncherMain
    {
        get { return s_Renpy.m_LauncherMain; }
    }
    public static IDebugConsole DebugConsole
    {
        get { return s_Renpy.m_DebugConsole; }
    }
    #endregion
    //------------------------------------------------------------------------------------
    #region Private Functions
    //------------------------------------------------------------------------------------
    //	Constructor
    //------------------------------------------------------------------------------------
    private Renpy(RenpyParser.ILocalisedTextProvider textProvider,
        IPreferences preferences,
        LauncherMain launcher)
    {
		m_TextProvider = textProvider;
        m_Preferences = preferences;
        m_LauncherMain = launcher;
    }
    private Renpy(IResources resources,
                 ISaveManager saveManager, 
                 ICharacters characters,
                 IImageCollection imageCollection,
                 RenpyHistoryManager historyManager,
                 IPreferences preferences,
                 IPlaySounds soundSource,
                     RenpyParser.ILocalisedTextProvider textProvider,
                 UnlockSystem unlockSystem,
                 IDebugConsole debugConsole,
                 TransitionOffScreenTargetRenderer offscreenRenderer,
                 LauncherMain launcherMain,
                     RenpyParser.ILocalisedTextProvider englishTextProvider,
                    ExtendedSystemLanguage currentLanguage)
    {
        m_Resources = resources;
        m_SaveManager = saveManager;
		m_Characters = characters;
        m_ImageCollection = imageCollection;
        m_StashImageCollection = null;
        m_HistoryManager = historyManager;
        m_Preferences = preferences;
        m_SoundSource = soundSource;
		m_TextProvider = textProvider;
        m_UnlockSystem = unlockSystem;
        m_DebugConsole = debugConsole;
        m_OffscreenRenderer = offscreenRenderer;
        m_LauncherMain = launcherMain;
        m_EnglishTextProvider = englishTextProvider;
		m_currentLanguage = currentLanguage;

		// Lets the instance release resources when a scene unloads; see OnSceneUnloaded.
		SceneManager.sceneUnloaded += OnSceneUnloaded;

		// Switches off Unity's automatic garbage collection each time a full instance is built.
		GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
	}
    //------------------------------------------------------------------------------------
    //	Clear
    //------------------------------------------------------------------------------------
    public static void ClearStash()
    {
        // Destroys the stashed images immediately and cleans up the stash hierarchy before
        // dropping the reference; with no stash it only assigns null.
        if (s_Renpy.m_StashImageCollection != null)
        {
            s_Renpy.m_StashImageCollection.DestroyAllImmediate();
            s_Renpy.m_StashImageCollection.CleanupStashHierarchy();
        }
        s_Renpy.m_StashImageCollection = null;
    }
    public static void MoveToStash(bool triggerRender = true)
    {
        // Any earlier stash is destroyed first, so at most one stashed collection exists at a
        // time.
        ClearStash();

        // The current on-screen collection becomes the stash, and a fresh ActiveImages built from
        // it becomes the new on-screen collection; the as-cast passes null if the collection is
        // not an ActiveImages.
        s_Renpy.m_StashImageCollection = s_Renpy.m_ImageCollection;
        s_Renpy.m_StashImageCollection.MoveToStash();

        s_Renpy.m_ImageCollection = new ActiveImages(s_Renpy.m_StashImageCollection as ActiveImages);
        
        if (triggerRender)
        {
            // Renders the stashed images through the offscreen renderer unless the caller opts
            // out.
            Renpy.OffscreenRenderer.RenderStash();
        }
    }

	public static void ForceUnloadAssetBundles()
    {
		// Depends on the static bundle trackers created by Initialize(RenpyMainBase); label
		// bundles are unloaded before the known bundles.
		s_ActiveLabelAssetBundles.UnloadAll();
		s_ActiveAssetBundles.ForceUnloadKnownBundles();
	}

	public static void LoadPermanentAssetBundles()
	{
		s_ActiveAssetBundles.LoadPermanentBundles();
	}
    #endregion


    //------------------------------------------------------------------------------------
    #region Internals
    //------------------------------------------------------------------------------------
    //	Events
    //------------------------------------------------------------------------------------
    private void OnSceneUnloaded(UnityEngine.SceneManagement.Scene current)
    {
        // Resources and the offscreen renderer are released only when the unloaded scene has this
        // name; they are reached through the static properties, so they act on the current
        // s_Renpy.
        if (current.name == "DDLCMain")
        {
            Resources.UnloadAll();
            OffscreenRenderer.Release();
        }
        // Unsubscribes after the first unload of any scene, so the handler runs at most once per
        // instance.
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
    }
    #endregion
    //------------------------------------------------------------------------------------
}
