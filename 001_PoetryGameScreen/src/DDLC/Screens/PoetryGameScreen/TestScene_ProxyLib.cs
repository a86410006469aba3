// WARNING! WARNING! WARNING!
//
// THIS IS NOT INTENDED TO BE USED AS FINAL GAME CODE! It exposes some internal game functionality to the Ren'Py
// runtime and is only for use for scene testing within the Editor. Please don't relying on this code remaining
// unchanged or available in later versions.
//
using System.Collections.Generic;
using RenpyParser;
using RenpyParser.ProxyLib;
using RenPyParser.VGPrompter.DataHolders;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Supplies the script-callable hooks declared by IRenpyProxyLib as a MonoBehaviour. The dialog,
/// confirm and name-input hooks forward to private helpers that fetch a screen from the context
/// control's screen manager, fill it and request that it be shown. Because those helpers read
/// m_ContextControl, SetupProxyLib has to run before any of them is called.
/// </summary>
public class TestScene_ProxyLib : MonoBehaviour, IRenpyProxyLib
{
	public void persistentsteam(string[] args)
	{
		UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
	}
	
	/// <summary>
	/// Both references are null until SetupProxyLib assigns them. Every NonGenned helper
	/// dereferences m_ContextControl immediately.
	/// </summary>
	private IContextControl m_ContextControl;
	private ILoadSave m_LoadSave;

    /// <summary>
    /// Runs the startup hooks in a fixed order: everything grouped under offset_minus2, then
    /// offset_minus1, then the two early blocks. The grouping helpers only set this sequence and
    /// hold no logic of their own.
    /// </summary>
    public void Awake()
    {
        offset_minus2(); offset_minus1();
		python_early_startuppythonblock_818401307();
		python_early_startuppythonblock_1998345541(); 
    }

    public void init_python_startuppythonblock_1835616429()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void offset_minus2()
    {
        init_python_startuppythonblock_1835616429();
        init_python_startuppythonblock_768741688();
        init_python_startuppythonblock_1052292213();
        init_python_startuppythonblock_136857355();
        init_python_startuppythonblock_291913029();
        init_python_startuppythonblock_287721775();
        init_python_startuppythonblock_253649909();
        init_python_startuppythonblock_923569617();
    }

    public void offset_minus1()
    {
        init_python_startuppythonblock_2030464497();
    }

    public void restore_all_characters()
    {
		UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void python_early_startuppythonblock_1998345541()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }
    
    public void init_python_startuppythonblock_2030464497()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }
    
    public void init_python_startuppythonblock_923569617()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void init_python_startuppythonblock_253649909()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void init_python_startuppythonblock_287721775()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void init_python_startuppythonblock_291913029()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void init_python_startuppythonblock_136857355()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void init_python_startuppythonblock_1052292213()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void start_main_inlinepythonblock_148827174()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void python_early_startuppythonblock_818401307()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void start_inlinepythonblock_148827174()
    {
        UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void FunctionParamsNoReturn(object name, object description)
    {
        UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    /// <summary>
    /// The "as" cast gives null, not an exception, when the name argument is not a string.
    /// </summary>
    public object FunctionParamsReturnName(object name, object description)
    {
        
        return (name as string);
    }

    public string FunctionParamsReturnDescription(string name, string description)
    {
        return description;
    }

    public object FunctionNoParamsReturn()
    {
        
        return "Hello";
    }

    public void FunctionNoParamsNoReturn()
    {
        Debug.Log("Calling FunctionNoParamsNoReturn()");
    }

    /// <summary>
    /// Returns the argument plus one, so an input of 4 yields 5. Plain int addition wraps silently
    /// at int.MaxValue.
    /// </summary>
    public int FunctionInt(int value)
    {
        return value + 1;
    }

    public void _UnhandledExpression_795442946()
    {
       UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public object yuripupils_function(object trans, object st, object at)
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
	    return "";
    }

    public void _UnhandledExpression_559427015()
    {
	   UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void init_python_startuppythonblock_768741688()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_choice(object items)
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_say(object who, object what)
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    /// <summary>
    /// Any boxed number is handed back boxed as a float; no time gives null.
    /// </summary>
    public object pause(object time = null)
    {
	    return time == null ? null : (object)System.Convert.ToSingle(time);
    }

    public void _screen_input(object prompt)
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_rigged_choice(object items)
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_quick_menu()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_navigation()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_main_menu()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_game_menu_m()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public object _screen_game_menu(object title, object scroll = null)
    { 
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
	    return "";
    }

    public void _screen_about()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }
	
	public void _screen_save()
	{
		UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
	}

	public void _screen_load()
	{
		UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
	}

	public void _screen_file_slots(object title)
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_preferences()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_history()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    /// <summary>
    /// This hook, _screen_dialog and _screen_confirm all pass their arguments straight to the
    /// matching NonGenned helper, which does the screen work.
    /// </summary>
    public void _screen_name_input(object message, object ok_action)
    { 
	    NonGenned__screen_name_input(message, ok_action);
    }

    public void _screen_dialog(object message, object ok_action)
    {
	    NonGenned__screen_dialog(message, ok_action);
    }

    public void _screen_confirm(object message, object yes_action, object no_action)
    {
	    NonGenned__screen_confirm(message, yes_action, no_action);
    }

    public void _screen_fake_skip_indicator()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_skip_indicator()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public void _screen_notify(object message)
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }

    public object FinishEnterName()
    { 
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
	    return "";
    }

    public object FileActionMod(object name, object page = null, object kwargs = null)
    { 
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
	    return "";
    }

    public void RigMouse()
    {
	    UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
    }
	
	/// <summary>
	/// Stores the two services first and only then drains the queue. Queued actions can therefore
	/// rely on m_ContextControl and m_LoadSave being set when they run.
	/// </summary>
	public void SetupProxyLib(IContextControl contextControl, ILoadSave loadSave)
	{
		m_LoadSave = loadSave;
		m_ContextControl = contextControl;
		DrainQueue();
	}
	
	/// <summary>
	/// A FIFO of deferred actions. It is emptied once, at the end of SetupProxyLib.
	/// </summary>
	private Queue<System.Action> m_Queue = new Queue<System.Action>();

	/// <summary>
	/// Dequeues before invoking each action. An action that enqueues another is still picked up in
	/// the same loop, because Count is checked again each pass.
	/// </summary>
	private void DrainQueue()
	{
		while (m_Queue.Count > 0)
		{
			m_Queue.Dequeue().Invoke();
		}
	}

	/// <summary>
	/// Gets the message-dialog screen, converts and localises the text, then passes it and the ok
	/// action to SetData before asking the manager to show the screen. The message must be a
	/// string; the cast gives null for anything else.
	/// </summary>
	private void NonGenned__screen_dialog(object message, object ok_action)
	{
			var sm = m_ContextControl.GetScreenManager();
			var dialog = sm.GetScreen<RenpyDialogScreenUI>(RenpyScreenID.DialogScreen);
			string ms = message as string;
			UnityEngine.Debug.Log("DLogue NonGennedSD:"+ms);
			// Each real line break becomes a backslash followed by n. Only then is the string
			// localised and interpolated, so the lookup sees the escaped form. The confirm helper
			// below follows the same steps.
			ms = ms.Replace("\n", "\\n");
			ms = Renpy.ContextControl.InterpolateText(Renpy.Text.GetLocalisedString(ms));
			dialog.SetData(ms, ok_action, true,
				0.5f, 0.5f, true);
			sm.RequestShowScreen(dialog);
	}
	
	private void NonGenned__screen_confirm(object message, object yes_action, object no_action)
	{
		var sm = m_ContextControl.GetScreenManager();
		var confirmScreen = sm.GetScreen<RenpyConfirmScreenUI>(RenpyScreenID.ConfirmScreen);
		string ms = message as string;
		UnityEngine.Debug.Log("CScreen NongennedSD:"+ms);
		ms = ms.Replace("\n", "\\n");
			ms = Renpy.ContextControl.InterpolateText(Renpy.Text.GetLocalisedString(ms));
		confirmScreen.SetData(ms, yes_action, no_action);
		sm.RequestShowScreen(confirmScreen);
	}
	
	/// <summary>
	/// Unlike the dialog and confirm helpers, this one passes the message to the screen exactly as
	/// given, with no newline conversion, localisation or interpolation.
	/// </summary>
	private void NonGenned__screen_name_input(object message, object ok_action)
	{
		var sm = m_ContextControl.GetScreenManager();
		var screen = sm.GetScreen<RenpyNameInputScreenUI>(RenpyScreenID.NameInputScreen);

		string ms = message as string;
		screen.SetData(ms, ok_action);
		sm.RequestShowScreen(screen);
	}
	
	/// <summary>
	/// Both nested classes take their parameters as plain objects and keep no state.
	/// </summary>
	public class RectCluster
	{
		public RectCluster(object theDisplayable, float numRects = 12f, float areaWidth = 30f, float areaHeight = 30f, string str = "Hello")
		{
			UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
		}

		public void add(object d)
		{
			UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
		}

		public object update(object st)
		{
			UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
			return "";
		}
	}
	
	public class TearPiece
	{
		public TearPiece(object startY, object endY, object offtimeMult, object ontimeMult, object offsetMin, object offsetMax)
		{
			UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
		}

		public void update(object st)
		{
			UnityEngine.Debug.LogError("Method not implemented. See comments on method stub for details");
		}
	}
}

namespace DDLC.Screens.PoetryGameScreen
{
	/// <summary>
	/// A serialisable asset that holds the prepared show instructions for the poetry screen.
	/// PoetryGameScreen passes each field's show member to ContextControl.Show when a sticker hop,
	/// the white flash or the glitch sticker has to appear.
	/// </summary>
	[System.Serializable]
    public class PoetryGameInstructions: ScriptableObject
    {
        public RenpyParser.RenpyShow White;
        public RenpyParser.RenpyShow SStickerHop;
        public RenpyParser.RenpyShow NStickerHop;
        public RenpyParser.RenpyShow YStickerHop;
        public RenpyParser.RenpyShow MStickerHop;
        public RenpyParser.RenpyShow YStickerCutHopg;
        public RenpyParser.RenpyShow YStickerCutHop;
        public RenpyParser.RenpyShow YStickerHopg;
        public RenpyParser.RenpyShow YStickerGlitchAtStickerGlitch;
    }
}
namespace DDLC.Screens.PoetryGameScreen
{
    /// <summary>
    /// Runs one round of the word-picking game. BeginPoetryGame resets state and shows the first
    /// page of ten words. Each OnWordSelected records the word, plays a response, adds the word's
    /// points to three running totals and either shows the next page or, after the twentieth pick,
    /// calls EndPoetryGame. EndPoetryGame fires unlocks, writes the winner and appeal values into
    /// the script context and hides the screen.
    /// </summary>
    public class PoetryGameScreen : RenpyScreenBehaviour
    {
        /// <summary>
        /// Assigned in the inspector. Awake takes the context control and the word pool from it.
        /// </summary>
        public RenpyMainBase RenpyMainBase;
        /// <summary>
        /// Replaced in Awake by the pool held on RenpyMainBase, so any value set in the inspector
        /// is overwritten.
        /// </summary>
        public PoetryWords PoetryWords;
        /// <summary>
        /// One-based count of the page being shown, running from 1 to ChosenWordsNeeded. When it
        /// passes 20, the game ends.
        /// </summary>
        private int Progress = 1;
        /// <summary>
        /// A working copy of the full word pool. Each normal word drawn is removed, so no word
        /// appears twice within one game.
        /// </summary>
        private List<PoetryWord> WordSelectionList;
        private IContextControl ContextControl;
        private Canvas _canvas;
        public QuickMenuScreenUI QuickMenu;
        public WordSelect[] PoetryWordLabels;
        public TextMeshProUGUI PoetryPageLabel;
        public GameObject TextParent;
        public Selectable DefaultSelectableButton;
        public PoetryGameInstructions PoetryGameInstructions;

        /// <summary>
        /// Number of picks per game, and also the length of m_SelectedWords.
        /// </summary>
        private const int ChosenWordsNeeded = 20;
        // game/poem_game.rpy :: PoemWordsPerPage = 10
        private const int WordsPerPage = 10;
        /// <summary>
        /// Used as a strict lower bound: a non-winning total below 29 marks the chapter's appeal as
        /// -1.
        /// </summary>
        private const int POEM_DISLIKE_THRESHOLD = 29;
        // game/script.rpy :: label poem_win :: $ poemappealchecker(45, float(2))
        private const int POEM_LIKE_THRESHOLD = 45;
        private const string SayouriName = "sayori";
        private const string NatsukiName = "natsuki";
        private const string YuriName = "yuri";

        /// <summary>
        /// Becomes true once the glitch word has been picked. After that, every pick takes the
        /// glitch-sound branch and no further glitch word is generated.
        /// </summary>
        private bool PoemGameGlitch;
        /// <summary>
        /// Makes sure the baa sound plays at most once per game, even though its random roll can
        /// come up again.
        /// </summary>
        private bool PlayedBaaEffect;
        /// <summary>
        /// Stops the poetry_slam unlock from being triggered more than once per game.
        /// </summary>
        private bool UnlockedPoetrySlam;


        // totals for the various characters, and effectively used as the criteria for poem winning ...

        private int sayouriTotal;
        private int natsukiTotal;
        private int yuriTotal;

        /// <summary>
        /// The word text of each pick, indexed by Progress - 1. It is passed to the finish unlock
        /// as the "words" value.
        /// </summary>
        private string[] m_SelectedWords;
        /// <summary>
        /// Set by BeginPoetryGame. EndPoetryGame measures the elapsed time for the speed unlock
        /// from it.
        /// </summary>
        private float m_startTime;
        /// <summary>
        /// Set by OnShow and zero before the first show. Update checks for a positive value, so the
        /// timer only runs once the screen has been shown.
        /// </summary>
        private float m_startSongTime;

        //Unlocking
        private UnlockIds m_UnlockIds;

        //Monkey
        private bool m_MonkeyTesterStarted;

        /// <summary>
        /// Static, so it is shared by every instance. It is set when the twentieth pick ends the
        /// game, and it blocks further picks until BeginPoetryGame clears it.
        /// </summary>
        public static bool Transitioning;

        public override bool Serialisable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Wires the context control and word pool from RenpyMainBase and caches the canvas toggled
        /// by OnShow and OnHide. It also looks up the speed unlock id once, so EndPoetryGame can
        /// trigger it by id.
        /// </summary>
        public void Awake()
        {
            ContextControl = this.RenpyMainBase;
            PoetryWords = RenpyMainBase.PoetryWords;
            _canvas = GetComponent<Canvas>();
            BuildUnlockIds();
        }

        /// <summary>
        /// Subscribes to language changes so the visible labels re-localise. OnDestroy removes the
        /// subscription again.
        /// </summary>
        public void OnEnable()
        {
            if (QuickMenu != null)
            {
                QuickMenu.RemoveButtonHighlights();
            }
            Renpy.CurrentLanguageSet -= RefreshLocalization;
            Renpy.CurrentLanguageSet += RefreshLocalization;
        }

        private void OnDestroy()
        {
            //Unsubscribe
            Renpy.CurrentLanguageSet -= RefreshLocalization;
        }

        /// <summary>
        /// Looks up the numeric id for speed_poetry once. EndPoetryGame later triggers it with that
        /// id, not by name.
        /// </summary>
        private void BuildUnlockIds()
        {
            m_UnlockIds.speed_poetry = UnlockInfo.GetUnlockId("speed_poetry");
        }

        /// <summary>
        /// Shows the canvas, marks dialogue as advanced and takes the quick menu's invisible
        /// default-focus button out of play. It also starts the timer that Update checks.
        /// </summary>
        public override void OnShow()
        {
            _canvas.enabled = true;
            QuickMenuScreenUI.DialogueAdvanced = true;
            QuickMenu.invisibleDefaultFocusButton.interactable = false;
            QuickMenu.invisibleDefaultFocusButton.gameObject.SetActive(false);

            m_startSongTime = Time.time;
        }

        
        /// <summary>
        /// Hides the canvas and word area, turns the window manager's skip toggle off and clears
        /// the multiple-transition skip flag.
        /// </summary>
        public override void OnHide()
        {
            RenpyStandardProxyLib.MultipleTransition.SkipMultipleTransitions = false;
            _canvas.enabled = false;
            TextParent.SetActive(false);
            RenpyMainBase.windowManager.skip.isOn = false;
        }
        
        /// <summary>
        /// Triggers poetry_slam once the screen has been shown for more than 122 seconds in a game
        /// where it has not already fired. For example, with m_startSongTime at 10, the trigger
        /// happens on the first frame where Time.time passes 132.
        /// </summary>
        public void Update()
        {
	        if (m_startSongTime > 0 && Time.time - m_startSongTime > 122 && !UnlockedPoetrySlam)
	        {
		        UnlockSystem.Instance.Trigger("poetry_slam", null);
		        UnlockedPoetrySlam = true;
	        }
        }

        /// <summary>
        /// Order matters here: the pool copy, the selection array and the flags must exist before
        /// ShowPage draws words. SetInitialVariables also resets Progress to 1, and ShowPage reads
        /// that value for the page label.
        /// </summary>
        public void BeginPoetryGame()
        {
	        // Clears the stash before a new round begins.
	        Renpy.ClearStash();
	        // Re-enables word picks, which the previous game's EndPoetryGame had blocked.
	        Transitioning = false;

	        // Copies the pool so that removing drawn words never shrinks the shared PoetryWords
	        // list.
	        WordSelectionList = new List<PoetryWord>(PoetryWords.poetryWords);
	        
	        // Allocates a fresh array each game, so the array handed to the previous finish unlock
	        // is never overwritten.
	        m_SelectedWords = new string[ChosenWordsNeeded];

	        m_startTime = Time.time;
	        
	        UnlockedPoetrySlam = false;

	        TextParent.SetActive(true);
	        SetInitialVariables();
            ShowPage();
        }

        /// <summary>
        /// Resets the page count, both glitch flags and the three point totals, then writes the
        /// shared context variables.
        /// </summary>
        public void SetInitialVariables()
        {
            Progress = 1;
            PoemGameGlitch = false;
            PlayedBaaEffect = false;

            sayouriTotal = 0;
            natsukiTotal = 0;
            yuriTotal = 0;
            
            SetInitialContextVariables();
        }

        /// <summary>
        /// Static, so it can write the round's starting values without an instance. Every call
        /// draws new random values.
        /// </summary>
        public static void SetInitialContextVariables()
        {
	        IContextAccess context = Renpy.CurrentContext;

	        // Random.value lies in [0, 1], so each of these times falls between 4 and 8. For
	        // example, 0.25 gives 5.
	        context.SetVariableFloat("sayoriTime", UnityEngine.Random.value * 4f + 4f);
	        context.SetVariableFloat("natsukiTime", UnityEngine.Random.value * 4f + 4f);
	        context.SetVariableFloat("yuriTime", UnityEngine.Random.value * 4f + 4f);
	        context.SetVariableFloat("monikaTime", UnityEngine.Random.value * 4f + 4f);
	        // The integer Random.Range excludes its upper bound, so each position is -1, 0 or 1.
	        context.SetVariableFloat("sayoriPos", (float) UnityEngine.Random.Range(-1, 2));
	        context.SetVariableFloat("natsukiPos", (float) UnityEngine.Random.Range(-1, 2));
	        context.SetVariableFloat("yuriPos", (float) UnityEngine.Random.Range(-1, 2));
	        context.SetVariableFloat("monikaPos", (float) UnityEngine.Random.Range(-1, 2));
	        context.SetVariableFloat("sayoriOffset", 0.0f);
	        context.SetVariableFloat("natsukiOffset", 0.0f);
	        context.SetVariableFloat("yuriOffset", 0.0f);
	        context.SetVariableFloat("monikaOffset", 0.0f);
	        context.SetVariableFloat("sayoriZoom", 1f);
	        context.SetVariableFloat("natsukiZoom", 1f);
	        context.SetVariableFloat("yuriZoom", 1f);
	        context.SetVariableFloat("monikaZoom", 1f);
        }

        /// <summary>
        /// Builds the page counter and fills every word label from one call to SelectWords. The
        /// labels array may hold at most WordsPerPage entries, because the list returned has
        /// exactly that many.
        /// </summary>
        private void ShowPage()
        {
            IContextAccess context = Renpy.CurrentContext;

            // Both values are stored as floats in the context and rounded to whole numbers here.
            int playthrough = Mathf.RoundToInt(context.GetVariableFloat("persistent.playthrough"));
            int chapter = Mathf.RoundToInt(context.GetVariableFloat("chapter"));

            string prompt;
            // In this one case, the counter shows Progress as a run of '1' characters. On page 3
            // the label reads 111/20; in all other cases it reads 3/20.
            if (playthrough == 2 && chapter == 2)
            {
                prompt = new string('1', Progress);
            }
            else
            {
                prompt = Progress.ToString();
            }
            
            // Words are drawn fresh on every call. Over twenty pages, up to 200 words are removed
            // from the pool, so WordSelectionList must hold at least that many.
            List<SelectableWord> words = SelectWords(playthrough, chapter);
            
            for (int i = 0; i < PoetryWordLabels.Length; i++)
            {
                PoetryWordLabels[i].SetWord(words[i]);
            }
            PoetryPageLabel.text = prompt + "/" + ChosenWordsNeeded;
        }

        /// <summary>
        /// Builds exactly WordsPerPage entries, and the playthrough decides which branch fills each
        /// one. Playthrough 3 makes a scrambled name worth no points. Playthrough 2 can produce one
        /// glitch word. Every other case takes a random word from the pool and removes it.
        /// </summary>
        private List<SelectableWord> SelectWords(int playthrough, int chapter)
        {
            List<SelectableWord> words = new List<SelectableWord>();
            while (words.Count < WordsPerPage)
            {
                SelectableWord selected;
                selected = new SelectableWord();
                // Every word on a playthrough-3 page is a scrambled copy of the localised name,
                // padded to six characters. All three favour values are zero, so the totals never
                // grow.
                if (playthrough == 3)
                {
                    StringBuilder st = new StringBuilder(Renpy.Text.GetLocalisedString("Monika", LocalisedStringPostProcessing.None));
                    string glitchSet = RenpyStandardProxyLib.GlitchText_nonunicode;
                    while (st.Length < 6) st.Append(" ");
                    // Each character is blanked with chance 1/5. Otherwise it is replaced with
                    // chance 1/5 by a character from the glitch set. That gives 4/25 overall, and
                    // the remaining 16/25 of characters stay unchanged.
                    for (int i = 0; i < st.Length; i++)
                    {
                        if (UnityEngine.Random.Range(0, 5) == 0)
                        {
                            st[i] = ' ';
                        }
                        else if (UnityEngine.Random.Range(0, 5) == 0)
                        {
                            st[i] = glitchSet[UnityEngine.Random.Range(0, glitchSet.Length)];
                        }
                    }

                    selected.Word.word = st.ToString();
                    selected.Word.sayouriFavour = 0;
                    selected.Word.natsukiFavour = 0;
                    selected.Word.yuriFavour = 0;
                    selected.GlitchWord = false;
                }
                else if (playthrough == 2 && !PoemGameGlitch && chapter >= 1 && Progress < ChosenWordsNeeded && UnityEngine.Random.Range(0, 401) == 0)
                {
                    // Reached only on playthrough 2, from chapter 1 onward, while no glitch has
                    // happened yet and before page 20, with odds of 1 in 401 per slot. Picking
                    // this word is what sets PoemGameGlitch.
                    selected.Word.word = RenpyStandardProxyLib.PerformGlitchText(80);
                    selected.Word.sayouriFavour = 0;
                    selected.Word.natsukiFavour = 0;
                    selected.Word.yuriFavour = 0;
                    selected.GlitchWord = true;
                }
                else
                {
                    // Integer Random.Range excludes its upper bound, so rng is always a valid
                    // index into the current list.
                    int rng = UnityEngine.Random.Range(0, WordSelectionList.Count);
                    selected.Word = WordSelectionList[rng];
                    selected.GlitchWord = false;
                    
                    // this is a weird hack but needed to get around the pipeline
                    // values don't matter from here since the poem words are preinterpolated and okay only
                    selected.Word.untranslatedWord = selected.Word.word;
                    selected.Word.word = Renpy.Text.GetLocalisedString(selected.Word.word, LocalisedStringPostProcessing.None, "poetrywords");
                    
                    // The word is removed only after being copied into selected, so later pages
                    // can never offer it again.
                    WordSelectionList.RemoveAt(rng);
                    
                }
                // Glitch and scrambled words are added too, so the loop always ends with exactly
                // ten entries.
                words.Add(selected);
            }

            return words;
        }

        /// <summary>
        /// The language argument is not used. Each label re-localises its own current word.
        /// </summary>
        public void RefreshLocalization(ExtendedSystemLanguage language)
        {
            for (var i = 0; i < PoetryWordLabels.Length; ++i)
            {
                PoetryWordLabels[i].RefreshWordLocalization();
            }
        }
        
        /// <summary>
        /// Records the pick, fires the per-word unlock, plays the response and adds the points. It
        /// then either advances to the next page or ends the game.
        /// </summary>
        public void OnWordSelected(WordSelect selectedWord)
        {
            // After the twentieth pick, EndPoetryGame sets this flag, so clicks made during the
            // hide transition have no effect.
            if (Transitioning)
            {
                return;
            }
            
            IContextAccess context = Renpy.CurrentContext;
            int playthrough = Mathf.RoundToInt(context.GetVariableFloat("persistent.playthrough"));
            int chapter = Mathf.RoundToInt(context.GetVariableFloat("chapter"));
            SelectableWord word = selectedWord.Word;
            // Progress is 1-based, so the first pick is stored at index 0 and the twentieth at
            // index 19.
            m_SelectedWords[Progress - 1] = word.Word.word;
            
            // The provider is shared and uses Dictionary.Add, which rejects a key that is already
            // present. It must be reset before each trigger.
            m_UnlockDataProvider.Reset();
            m_UnlockDataProvider.Add("word", new SimpleExpressionEngine.DataValue(word.Word.untranslatedWord));
            Renpy.UnlockSystem.TriggerByType(UnlockInfo.UnlockType.
                _06_POETRY_WORD, m_UnlockDataProvider);

            // The response runs before the totals change, so it judges the word by its own favour
            // values only.
            ShowSelectedWordResponse(word, playthrough, chapter);
            
            // Glitch and scrambled words carry zero favour, so picking them leaves all three
            // totals unchanged.
            sayouriTotal += word.Word.sayouriFavour;
            natsukiTotal += word.Word.natsukiFavour;
            yuriTotal += word.Word.yuriFavour;
            
            // Reaching 21 means twenty picks are done. The game then ends, and no new page is
            // drawn.
            ++Progress;
            if (Progress > ChosenWordsNeeded)
            {
                EndPoetryGame();
                
                return;
            }
            
            // Show the next page.
            ShowPage();
            // Runs after ShowPage, so the clicked label already holds its new word when OnSelect
            // is called on it.
            selectedWord.OnSelect(null);
        }

        /// <summary>
        /// Before the glitch, this picks a sticker and click sound that depend on playthrough,
        /// chapter and favour values. Once the glitch has happened, only random glitch sounds play.
        /// </summary>
        private void ShowSelectedWordResponse(SelectableWord word, int playthrough, int chapter)
        {
            IContextAccess context = Renpy.CurrentContext;
            // PoemGameGlitch is tested before the new word is checked. Picking the glitch word
            // therefore runs the branch below once, and from the next pick on the else branch
            // applies.
            if (!PoemGameGlitch)
            {
                if (word.GlitchWord)
                {
                    // Clears the master layer and shows the white flash and glitch sticker. The
                    // early return then skips the normal click sound and sticker hop for this
                    // pick.
                    PoemGameGlitch = true;
                    RenpyAudioData t4gAudio = context.GetVariableObjectAs<RenpyAudioData>("audio.t4g");
                    ContextControl.PlayAudio(t4gAudio, Channel.Sound, 0f);
                    UnlockSystem.Instance.Trigger("poem_glitch", null);
                    
                    ContextControl.ClearMasterLayer();
                    ContextControl.Show(PoetryGameInstructions.White.show);
                    ContextControl.Show(PoetryGameInstructions.YStickerGlitchAtStickerGlitch.show);
                    return;
                }
                //There are no sticker hops in postERC (third play).
                if (playthrough != 3)
                {
                    // The click sound path is read from the context variable each time, not
                    // cached.
                    string activate_sound = context.GetVariableString("gui.activate_sound");
                    ContextControl.PlayAudio(RenpyAudioData.CreateAudioData(activate_sound), Channel.Sound, 0f);
                    
                    // On playthrough 0, every character with a favour of at least 3 hops, so one
                    // word can show up to three stickers.
                    if (playthrough == 0)
                    {
				        if (word.Word.sayouriFavour >= 3)
                        {
					        ContextControl.Show(PoetryGameInstructions.SStickerHop.show);
				        }
				        if (word.Word.natsukiFavour >= 3)
				        {
					        ContextControl.Show(PoetryGameInstructions.NStickerHop.show);
				        }
				        if (word.Word.yuriFavour >= 3)
				        {
					        ContextControl.Show(PoetryGameInstructions.YStickerHop.show);
				        }
                    }
                    else
                    {
                        // Read once for this pick. It is written back below when the rare sticker
                        // appears, so that sticker can appear at most once across playthroughs.
                        bool seen_sticker = context.GetVariableBool("persistent.seen_sticker");

                        // These branches are tested in order and exactly one sticker shows. For
                        // example, a word with natsuki favour 2 and yuri favour 1 always shows
                        // Natsuki unless the 1-in-11 chance for MStickerHop comes up first on
                        // playthrough 2, chapter 2.
                        if (playthrough == 2 && chapter == 2 && UnityEngine.Random.Range(0, 11) == 0)
                        {
					        ContextControl.Show(PoetryGameInstructions.MStickerHop.show);
				        }
                        else if (word.Word.natsukiFavour > word.Word.yuriFavour) 
				        {
					        // On playthroughs other than 0, a tie, such as 2 against 2, falls
					        // through to the Yuri branches.
					        ContextControl.Show(PoetryGameInstructions.NStickerHop.show);
				        }
                        else if (playthrough == 2 && !seen_sticker && UnityEngine.Random.Range(0, 101) == 0 )
                        {
					        // The rare branch is reached only on playthrough 2, when the sticker
					        // has not been seen yet and a 1-in-101 roll succeeds. The chapter
					        // decides which of the two variants is shown.
					        if (chapter == 2)
					        {
						        ContextControl.Show(PoetryGameInstructions.YStickerCutHopg.show);
					        }
					        else
					        {
						        ContextControl.Show(PoetryGameInstructions.YStickerHopg.show);
					        }
					        // Setting this variable keeps the rare branch from running again on
					        // later picks.
					        context.SetVariableObject("persistent.seen_sticker", true);
				        }
				        else if (playthrough == 2 && chapter == 2)
				        {
					        // On playthrough 2, chapter 2, the default Yuri sticker is the cut
					        // variant.
					        ContextControl.Show(PoetryGameInstructions.YStickerCutHop.show);
				        }
				        else
				        {
					        ContextControl.Show(PoetryGameInstructions.YStickerHop.show);
				        }
                    }
                }
            }
            else
            {
                // rng is 0 to 10. A 0 plays baa the first time and the glitch click after that.
                // Values 1 to 5 play the glitch click, and 6 to 10 play nothing. That makes the
                // chance of some sound 6 in 11.
                int rng = UnityEngine.Random.Range(0, 11);
                if (rng == 0 && !PlayedBaaEffect)
                {
                    ContextControl.PlayAudio(RenpyAudioData.CreateAudioData("gui/sfx/baa.ogg"), Channel.Sound, 0f);
                    PlayedBaaEffect = true;
                }
                else if (rng <= 5)
                {
                    // Like the normal click sound, this path is read from the context each time.
                    string activate_sound_glitch = context.GetVariableString("gui.activate_sound_glitch");
                    ContextControl.PlayAudio(RenpyAudioData.CreateAudioData(activate_sound_glitch), Channel.Sound, 0f);
                }
            }
        }

        /// <summary>
        /// Blocks further picks, fires the achievement, finish and speed unlocks, writes the result
        /// into the context and hides the screen. The achievement checks run before the chapter-one
        /// bonus, so the bonus never counts toward them.
        /// </summary>
        private void EndPoetryGame()
        {
            Transitioning = true;
            IContextAccess context = Renpy.CurrentContext;
            int playthrough = Mathf.RoundToInt(context.GetVariableFloat("persistent.playthrough"));
            int chapter = Mathf.RoundToInt(context.GetVariableFloat("chapter"));

            //This earns you the achievement if you've got full perfect poem with one character.
            if (sayouriTotal >= 60)
            {
                // Each of the three totals is checked on its own, so one game could trigger more
                // than one of these unlocks.
                UnlockSystem.Instance.Trigger("perfect_poem_sayori", null);
            }
            
            if (natsukiTotal >= 60)
            {
                UnlockSystem.Instance.Trigger("perfect_poem_natsuki", null);
            }
            
            if (yuriTotal >= 60)
            {
                UnlockSystem.Instance.Trigger("perfect_poem_yuri", null);
            }
            
            // Adds 5 to the total of the character stored in ch1_choice, only on playthrough 0,
            // chapter 1. That can change the winner: for example, sayori 40 against yuri 43
            // becomes 45 against 43.
            if (playthrough == 0 && chapter == 1)
            {
                // If the value matches none of the three names, no bonus is added.
                string ch1_choice = context.GetVariableString("ch1_choice");
                if (ch1_choice == SayouriName) {

                    sayouriTotal += 5;

                } else if (ch1_choice == NatsukiName) {

                    natsukiTotal += 5;

                } else if (ch1_choice == YuriName) {

                    yuriTotal += 5;

                }
            }
            
            // Reset again because the previous Add used the key "word". The provider is cleared
            // between every trigger.
            m_UnlockDataProvider.Reset();
            m_UnlockDataProvider.Add("words", new SimpleExpressionEngine.DataValue(m_SelectedWords));
            Renpy.UnlockSystem.TriggerByType(UnlockInfo.UnlockType.
                _08_POETRY_FINISH, m_UnlockDataProvider);

            // Measured from BeginPoetryGame, not from OnShow.
            float duration = Time.time - m_startTime;
            m_UnlockDataProvider.Reset();
            m_UnlockDataProvider.Add("poem_time", new SimpleExpressionEngine.DataValue(duration));
            // Triggered by the numeric id that BuildUnlockIds cached.
            Renpy.UnlockSystem.Trigger(m_UnlockIds.speed_poetry, m_UnlockDataProvider);
            
            // Runs after the chapter-one bonus, so the winner and appeal values include those 5
            // points.
            WriteResultToContext(playthrough, chapter);
            
            // Hiding runs OnHide, which turns off the canvas and the word area.
            base.RequestHide();
        }

        /// <summary>
        /// Stores the winner only when poemwinner has a slot for the current chapter. The character
        /// appeal, all three poem-appeal arrays and the unlock check are updated under the same
        /// condition.
        /// </summary>
        private void WriteResultToContext(int playthrough, int chapter)
        {
            IContextAccess context = Renpy.CurrentContext;
            // The array is changed in place and then written back, so the context holds the
            // updated array.
            string[] poemwinner = context.GetVariableObjectAs<string[]>("poemwinner");
            string result = DetermineWinner(playthrough, chapter, sayouriTotal, natsukiTotal, yuriTotal);
            if (chapter < poemwinner.Length)
            {
                poemwinner[chapter] = result;
                context.SetVariableObject("poemwinner", poemwinner);
                // The appeal variable's name is built from the winner's first letter. A result of
                // "yuri" updates y_appeal, which is read as a float and increased by one.
                char initial = result[0];
                string character_appeal = initial + "_appeal";
                float appeal = context.GetVariableFloat(character_appeal);
                context.SetVariableFloat(character_appeal, appeal + 1);
                
                // Each call compares the winner name with that character's constant, so at most
                // one of the three counts as the winner.
                WriteCharacterPoemAppeal("s_poemappeal", chapter, sayouriTotal, result == SayouriName);
                WriteCharacterPoemAppeal("n_poemappeal", chapter, natsukiTotal, result == NatsukiName);
                WriteCharacterPoemAppeal("y_poemappeal", chapter, yuriTotal, result == YuriName);

                // The three appeal arrays are checked again after they have all been written.
                CheckPoemAppealsForUnlock();
            }
        }

        /// <summary>
        /// The parameters are not read; the method works from the instance totals directly. On
        /// playthrough 0 the highest total wins, and ties go to yuri first, then natsuki. For
        /// example, sayori 10, natsuki 12, yuri 12 gives yuri.
        /// </summary>
        private string DetermineWinner(int playthrough, int chapter, int sayouriPoints, int natsukiPoints, int yuriPoints)
        {
            string winner;
            if (playthrough == 0)
            {
                int max = Mathf.Max(Mathf.Max(sayouriTotal, natsukiTotal), yuriTotal);
                if (yuriTotal == max)
                {
                    winner = "yuri";
                }
                else if (natsukiTotal == max)
                {
                    winner = "natsuki";
                }
                else
                {
                    winner = "sayori";
                }
            }
            else
            {
                // Later playthroughs compare only natsuki and yuri, and a tie goes to yuri. For
                // example, 10 against 10 gives yuri.
                if (natsukiTotal > yuriTotal)
                {
                    winner = "natsuki";
                }
                else
                {
                    winner = "yuri";
                }
            }

            return winner;
        }

        /// <summary>
        /// Sets this chapter's appeal slot to 1 for the winner, to -1 for a total below 29, or to 1
        /// for a total above 45. A total from 29 to 45 leaves the existing value unchanged. The
        /// array must have a slot at the chapter index.
        /// </summary>
        private void WriteCharacterPoemAppeal(string variableName, int chapter, int pointTotal, bool isWinner)
        {
            IContextAccess context = Renpy.CurrentContext;
            float[] poemAppeal = context.GetVariableObjectAs<float[]>(variableName);
            if (isWinner)
            {
                poemAppeal[chapter] = 1;
            } 
            else if (pointTotal < POEM_DISLIKE_THRESHOLD)
            {
                // Checked before the like threshold. A losing total of 28 gives -1, and 46 gives
                // 1.
                poemAppeal[chapter] = -1;
            }
            else if (pointTotal > POEM_LIKE_THRESHOLD)
            {
                poemAppeal[chapter] = 1;
            }
            // Written back even when no branch changed a value.
            context.SetVariableObject(variableName, poemAppeal);
        }

        /// <summary>
        /// Returns true only when each character's array holds a 1 in some chapter. The n and y
        /// arrays must be at least as long as the s array, because all three are read with the same
        /// index.
        /// </summary>
        private bool CheckPoemAppealsForUnlock()
        {
            bool sayori = false;
            bool natsuki = false;
            bool yuri = false;
            
            IContextAccess context = Renpy.CurrentContext;
            var s_poemappeal = context.GetVariableObjectAs<float[]>("s_poemappeal");
            var n_poemappeal = context.GetVariableObjectAs<float[]>("n_poemappeal");
            var y_poemappeal = context.GetVariableObjectAs<float[]>("y_poemappeal");

            for (int i = 0; i < s_poemappeal.Length; i++)
            {
                if (s_poemappeal[i] == 1)
                {
                    sayori = true;
                }

                if (n_poemappeal[i] == 1)
                {
                    natsuki = true;
                }

                if (y_poemappeal[i] == 1)
                {
                    yuri = true;
                }
            }

            // For example, s [1,0], n [0,1] and y [-1,0] gives false, because yuri has no 1.
            bool allLiked = sayori && natsuki && yuri;
            return allLiked;
        }

        /// <summary>
        /// Sets up the quick menu's style and then applies the same refresh that a later style
        /// change would use.
        /// </summary>
        public override void OnInitializeStyle()
        {
            QuickMenu.OnInitializeStyle();
            OnRefreshStyle();
        }

        public override void OnRefreshStyle()
        {
            QuickMenu.OnRefreshStyle();
            RectTransform menuRect = QuickMenu.GetComponent<RectTransform>();
            // Keeps the quick menu's top edge 8 units above its anchor after every style refresh.
            menuRect.offsetMax = new Vector2(0f,8f);
        }

        /// <summary>
        /// Shared by every unlock trigger on this screen. Callers reset it before adding values.
        /// </summary>
        private UnlockDataProvider m_UnlockDataProvider = new UnlockDataProvider();
        
        /// <summary>
        /// The quick menu gets the manager before the base class stores it for this screen.
        /// </summary>
        public override void SetScreenManager(RenpyScreenManager manager)
        {
            QuickMenu.SetScreenManager(manager);
            base.SetScreenManager(manager);
        }

        /// <summary>
        /// The button that gets focus when the screen opens.
        /// </summary>
        public override Selectable GetDefaultSelectable()
        {
            return DefaultSelectableButton;
        }

        /// <summary>
        /// The glitch flag tells ShowSelectedWordResponse that picking this word starts the glitch
        /// sequence.
        /// </summary>
        public struct SelectableWord
        {
            public PoetryWord Word;
            public bool GlitchWord;
        }
        /// <summary>
        /// Holds the named values that an unlock expression can read during a single trigger call.
        /// </summary>
        private class UnlockDataProvider : UnlockSystem.IUnlockDataProvider
        {
            /// <summary>
            /// Returns false and a default value when the name was not added since the last Reset.
            /// </summary>
            public bool GetUnlockData(string variableName, out SimpleExpressionEngine.DataValue dataValue)
            {
                return m_DataValues.TryGetValue(variableName, out dataValue);
            } 
            
            public void Reset()
            {
                m_DataValues.Clear();
            }

            /// <summary>
            /// Dictionary.Add throws if the name is already present, so callers reset the provider
            /// between triggers.
            /// </summary>
            public void Add(string variableName, SimpleExpressionEngine.DataValue dataValue)
            {
                m_DataValues.Add(variableName, dataValue);
            }
            
            private readonly Dictionary<string, SimpleExpressionEngine.DataValue> m_DataValues =
                new Dictionary<string, SimpleExpressionEngine.DataValue>();
        }
        
        /// <summary>
        /// Holds the numeric unlock ids cached in Awake, so that lookups by name happen only once.
        /// </summary>
        private struct UnlockIds
        {
            public uint speed_poetry;
        }
    }
}
