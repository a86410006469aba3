/*
 * Runs the dialogue window: it shows and hides the say panel through optional alpha transitions,
 * writes speaker and dialogue text through the typewriter component, and tracks skip, auto-forward
 * and click-to-continue state every frame. Say is the main entry point: it cleans and localises a
 * line, sets spacing and wrapping, plays focus transforms on speaker images, starts typing and
 * records the line as seen, after which Update raises "slow_done" once typing can proceed. Show
 * and Hide set m_State and start a transition through InitTransition; CompleteTransition settles
 * the canvas either at once or after RunTransition finishes. Initialise must run before any show,
 * hide or say, because it caches the Canvas and CanvasGroup and builds the fudged styles that
 * OnRefreshStyle reads. Save and Load use one fixed field order, while seen-line ids are persisted
 * on their own.
 */
using SimpleExpressionEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using TextTypewriterEffect;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RenPyParser.VGPrompter.DataHolders;
using RenPyParser.Images;
using RenPyParser.Transforms;
using RenpyParser;

[RequireComponent(typeof(Canvas), typeof(CanvasGroup))]
public class RenpyWindowManager : RenpyScreenBehaviour, IListenToPreferences
{
    /// <summary>
    /// Characters per second that Say passes to the typewriter when skipping is on and allowed, in
    /// place of the line's own speed; it is paired with SkipAutoForwardTime.
    /// </summary>
    public int SkipCharactersPerSecond = 4000;
    /// <summary>
    /// Mode set by window commands through Execute. In Auto, AutoShow and AutoHide act on the
    /// commands listed in config; Show and Hide pin the window. Load logs an error for any other
    /// value, including Invalid.
    /// </summary>
    public enum WindowManagerMode
    {
        Invalid,
        Hide,
        Show,
        Auto,
    }

    [Header("Renpy Say Menu")]
    public RectTransform whatPanel;
    public Image whatImage;
    public TextMeshProUGUI whatText;
    public RenpyFrameUI whoFrame;
    public TextMeshProUGUI whoText;
    public RectTransform whoTextRoot;

    /// <summary>
    /// Reveals the dialogue text; its canProceed flag gates the click-to-continue indicator, the
    /// "slow_done" event and GetInputOrAuto.
    /// </summary>
    public TextTypewriterEffect.TextTypewriterEffect tte;
    public RenpyToggleButtonUI auto;
    public RenpyToggleButtonUI skip;
    public QuickMenuScreenUI quickMenu;
    public bool QuickMenuEnabled;
    public RenpyDeveloperCommentary DeveloperCommentary;
    /// <summary>
    /// GetInputOrAuto treats this object being selected the same as nothing being selected, so a
    /// click still advances dialogue while it has focus.
    /// </summary>
    public GameObject InvisbleSelectedButton;

    /// <summary>
    /// Whether the current line had already been seen when Say read it, before Say marks it as
    /// seen; CanSkipDialog relies on this when skipping unseen text is off.
    /// </summary>
    bool m_LastHasEncounteredText;
    public RenpySkipAnimation SkipAnimation;
    public RenpyCTCAnimation CTCAnimation;
    /// <summary>
    /// Auto-forward time handed to the typewriter when a line starts in skip mode, instead of the
    /// auto-forward preference.
    /// </summary>
    public float SkipAutoForwardTime;

    /// <summary>
    /// Set at the end of Say and cleared by Update on the first frame the typewriter can proceed,
    /// so "slow_done" is raised once for each such wait.
    /// </summary>
    public bool m_WaitSayCompletion;

    /// <summary>
    /// Filled from the fudged dialogue style's slow_cps in OnRefreshStyle, 0 when that property is
    /// absent; Say passes it to the typewriter for lines that carry no cps of their own.
    /// </summary>
    int m_OverrideCharactersPerSecond;
    /// <summary>
    /// Last styles OnRefreshStyle applied; when both lookups return the same objects again, the
    /// refresh returns early. They are compared by reference, so editing a style object in place
    /// does not trigger a reapply.
    /// </summary>
    Style m_PreviousDialogueStyle;
    Style m_PreviousWindowStyle;
    /// <summary>
    /// Set by Say and RefreshLocalization from the language and the dialogue style's name, then
    /// pushed to both text components by OnRefreshStyle and its delayed coroutine.
    /// </summary>
    float m_CharacterSpacing;
    bool m_CTCEnabled;

    /// <summary>
    /// With true, skip is turned off and forceHeldSkipOff stops HoldToSkip from turning it back on;
    /// with false only the block is lifted and skip keeps whatever state it has.
    /// </summary>
    public void ForceHeldSkipOff(bool value)
    {
        if (value)
        {
            skip.isOn = false;
            forceHeldSkipOff = value;
        } else
        {
            forceHeldSkipOff = false;
        }
    }


    /// <summary>
    /// Hidden means the panel's GameObject is inactive. While it is hidden, SubmitInputDetected
    /// reports nothing and Update skips its auto, skip and indicator handling.
    /// </summary>
    public bool PanelHidden {
        get
        {
            return !whatPanel.gameObject.activeSelf;
        }
        set
        {
            whatPanel.gameObject.SetActive(!value);
        }
    }
    public override bool Serialisable
    {
        get { return true; }
    }

    public bool IsSkipping
    {
        get { return skip.isOn; }
    }

    /// <summary>
    /// True while skip was switched on by the hold-to-skip input rather than by the toggle button;
    /// HoldToSkip only switches off skip it started itself.
    /// </summary>
    public bool IsSkipBeingHeld {
        get { return m_SkipEnabledWithHoldToSkipKey; }
    }
    
    public bool IsAuto
    {
        get { return auto.isOn; }
    }

    /// <summary>
    /// Mirrored into tte.DismissEnabled by Initialise, SetDismissEnabled and Say; GetInputOrAuto
    /// never advances while it is false.
    /// </summary>
    public bool DismissEnabled
    {
        get;
        private set;
    }

    /// <summary>
    /// Starts in Auto, so AutoShow and AutoHide respond until a window command stores Show or Hide.
    /// </summary>
    WindowManagerMode m_Mode = WindowManagerMode.Auto;
    RenpyEncounteredDialog m_EncounteredDialog = new RenpyEncounteredDialog();

    /// <summary>
    /// Direction of the latest Show or Hide, set before any transition starts. CompleteTransition
    /// picks the final canvas state from it, and Load uses it to restore visibility in Auto mode.
    /// </summary>
    enum WindowManagerState
    {
        Hiding,
        Showing,
    }

    WindowManagerState m_State;

    /// <summary>
    /// Registry of seen lines, one int per line. Encountered with a collection replaces the whole
    /// set rather than merging, which is how LoadPersistent restores it.
    /// </summary>
    public class RenpyEncounteredDialog
    {
        public IEnumerable<int> AllEncountered { get { return m_Encountered; } }
        public bool HasEncountered(DialogueLine dialogueLine)
        {
            return m_Encountered.Contains(GetCombinationValue(dialogueLine));
        }

        public void Encountered(DialogueLine dialogueLine)
        {
            m_Encountered.Add(GetCombinationValue(dialogueLine));
        }

        public void Encountered(IEnumerable<int> textIds)
        {
            m_Encountered = new HashSet<int>(textIds);
        }

        /// <summary>
        /// Label hash multiplied by text id, e.g. a label hash of 7 and TextID 3 give 21. In C#'s
        /// default unchecked context a large product wraps around instead of throwing.
        /// </summary>
        int GetCombinationValue(DialogueLine dialogueLine)
        {
            return dialogueLine.Label.GetHashCode() * dialogueLine.TextID;
        }

        HashSet<int> m_Encountered = new HashSet<int>();
    }

    RenPyParser.Transforms.ITransition m_Transition;
    RenpyExecutionContext m_ExecContext;
    Canvas m_DialogueWindow;
    CanvasGroup m_DialogueWindowGroup;

    /// <summary>
    /// Passed to the typewriter as its submit check. It reports input only while the panel is
    /// visible and not on the frame a menu closed, so the input that closes a menu does not also
    /// advance the text.
    /// </summary>
    bool SubmitInputDetected()
    {
        if (PanelHidden == false && m_ReturnedFromMenuThisFrame == false)
        {
            return Renpy.Input.SubmitInputDetected;
        }

        return false;
    }

    /// <summary>
    /// Caches the Canvas and CanvasGroup that RequireComponent puts on this object, starts with the
    /// canvas disabled, registers for preference changes and builds the fudged styles. Show, Hide,
    /// Say and OnRefreshStyle all depend on this having run.
    /// </summary>
    public void Initialise(RenpyExecutionContext context)
    {
        Renpy.Preferences.AddListener(this);
        m_DialogueWindow = gameObject.GetComponent<Canvas>();
        m_DialogueWindow.enabled = false;
        m_DialogueWindowGroup = gameObject.GetComponent<CanvasGroup>();
        PanelHidden = false;
        m_ExecContext = context;
        tte.SetSubmitActionDelegate(SubmitInputDetected);

        RefreshWhoVisibility();

        // Reusable show command for HandleFocusTransition; only image name, transform and z-order
        // are rewritten on each call, the layer and parameters set here stay fixed.
        m_ScratchShow.TransformCallParameters = RenpyCallParameter.Empty;
        m_ScratchShow.Layer = "master";
        m_ScratchShow.AllowAutoFocus = true;

        DismissEnabled = true;
        tte.DismissEnabled = true;
        m_CTCEnabled = true;

        // Override styles: OnRefreshStyle gives each one a script style as parent, while the
        // properties set here stay on the override itself.
        m_FudgedWindowStyle = new Style();
        m_FudgedWindowStyle.SetPropertyFromValue(StylePropertyId.ysize, new DataValue(146f));

        m_FudgedDialogueStyle = new Style();
        m_FudgedDialogueStyle.SetPropertyFromValue(StylePropertyId.align, new DataValue(-1f));
        m_FudgedDialogueStyle.SetPropertyFromValue(StylePropertyId.text_align, new DataValue(-1f));

        m_FudgedNamebox = new Style();
        m_FudgedNamebox.SetPropertyFromValue(StylePropertyId.ypos, new DataValue(0f));

        m_FudgedNamebox_labelStyle = new Style();
    }

    /// <summary>
    /// Subscribes to language switches, registers the input buttons and starts loading persisted
    /// seen text; the load is not awaited, so Start returns before it finishes.
    /// </summary>
    void Start()
    {
        Renpy.CurrentLanguageSet += RefreshLocalization;
        Debug.Log("RWM Setup Language Switch");
        ConfigureInput();

        LoadAllPersistent();
    }

    /// <summary>
    /// async void: nothing waits for this, and an exception thrown during the load is not returned
    /// to any caller.
    /// </summary>
    async void LoadAllPersistent()
    {
        await Renpy.Saves.LoadPersistentSeenText();
    }

    /// <summary>
    /// Removes the handler so the static language event does not keep calling a destroyed window.
    /// </summary>
    void OnDestroy()
    {
        Renpy.CurrentLanguageSet -= RefreshLocalization;
        Debug.Log("RWM Disabled Language Switch");
    }

    /// <summary>
    /// Rebuilds the visible speaker and dialogue text for a new language from the values stored in
    /// Renpy.Current*, then applies the same post-processing as Say (quotes, spacing, italics,
    /// dashes). It ends with SetTextImmediate, so the new text appears in full instead of being
    /// typed out again.
    /// </summary>
    public void RefreshLocalization(ExtendedSystemLanguage language)
    {
        Debug.Log("ID: " + Renpy.CurrentWhatTextID + "\nWHO: " + Renpy.CurrentWhoText + "\nWHAT: " + Renpy.CurrentWhatText);

        string localizedtoptext = Renpy.Text.GetLocalisedString(Renpy.CurrentWhoText, LocalisedStringPostProcessing.None, "persistent", false);

        // The speaker label is replaced only when a speaker is stored, it is not the player-name
        // variable, and the lookup returned neither missing marker; otherwise whoText keeps its
        // current text.
        if (Renpy.CurrentWhoText != null && Renpy.CurrentWhoText != "" && Renpy.CurrentWhoText != Renpy.CurrentContext.GetVariableString("player") && localizedtoptext != "MISSING!" && localizedtoptext != "!MISSING")
        {
            whoText.text = localizedtoptext;
        }

        // The stored text string wins over the text id; when the string is null and the id is -1,
        // whatText keeps its current text unchanged.
        if (Renpy.CurrentWhatText != null)
        {
            string localized = Renpy.Text.GetLocalisedString(Renpy.CurrentWhatText, LocalisedStringPostProcessing.None, Renpy.CurrentLabel != null ? Renpy.CurrentLabel : Renpy.Resources.ActiveLabel, false);

            // For Korean the localised line goes through KoreanNameWithParticle together with the
            // player-name variable before interpolation.
            if (Renpy.CurrentLanguage == ExtendedSystemLanguage.Korean)
            {
                string playerName = Renpy.CurrentContext.GetVariableString("player");
                string textWithParticle = RenpyScript.KoreanNameWithParticle(localized, playerName);
                Debug.Log("Text with Particle: " + textWithParticle);
                localized = textWithParticle;
            }

            whatText.text = Renpy.ContextControl.InterpolateText(localized);
        } else if (Renpy.CurrentWhatTextID != -1)
        {
            string localized = Renpy.Text.GetLocalisedString(Renpy.CurrentWhatTextID, LocalisedStringPostProcessing.None, Renpy.CurrentLabel != null ? Renpy.CurrentLabel : Renpy.Resources.ActiveLabel, false);

            if (Renpy.CurrentLanguage == ExtendedSystemLanguage.Korean)
            {
                string playerName = Renpy.CurrentContext.GetVariableString("player");
                string textWithParticle = RenpyScript.KoreanNameWithParticle(localized, playerName);
                Debug.Log("Text with Particle: " + textWithParticle);
                localized = textWithParticle;
            }

            whatText.text = Renpy.ContextControl.InterpolateText(localized);
        }

        // Wraps the line in quotes when a speaker frame is showing, except in Japanese, which Say
        // also trims of quotes; e.g. Hi becomes "Hi".
        if (whoFrame.gameObject.activeSelf == true && Renpy.CurrentLanguage != ExtendedSystemLanguage.Japanese)
        {
            whatText.text = "\""+whatText.text+"\"";
        }

        Style wintext = Renpy.CurrentContext.GetVariableObject("style.say_dialogue", false) as Style;
        if (wintext == null)
        {
            wintext = Renpy.CurrentContext.GetVariableObject("style.normal", false) as Style;
        }
        // Only a dialogue style named "edited" gets extra spacing: 5 for the listed languages and
        // 20 for all others. Any other style, or none at all, gives 0.
        if (wintext != null && wintext.name == "edited")
        {
            if (Renpy.CurrentLanguage == ExtendedSystemLanguage.Russian ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.Chinese ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.ChineseSimplified ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.ChineseTraditional ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.Japanese ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.Korean)
            {
                m_CharacterSpacing = 5f;
            }
            else
            {
                m_CharacterSpacing = 20f;
            }


        }
        else
        {
            m_CharacterSpacing = 0f;
        }
        whatText.characterSpacing = m_CharacterSpacing;
        // The parent may hold a second text component; when it exists it receives the same spacing
        // so the two stay aligned.
        var upperTextMaybe = whatText.transform.parent.GetComponent<TextMeshProUGUI>();
        if (upperTextMaybe)
        {
            upperTextMaybe.characterSpacing = m_CharacterSpacing;
        }


        if (ReplaceItalics())
        {
            whatText.text = whatText.text.Replace("<i>", "<b>");
            whatText.text = whatText.text.Replace("</i>", "</b>");
        }

        // The double hyphen is replaced first, e.g. "wait--no" becomes "wait—no"; the spaced form
        // then consumes its spaces, so "a - b" becomes "a—b".
        whatText.text = whatText.text.Replace("--", "—");
        whatText.text = whatText.text.Replace(" - ", "—"); //just in case


        tte.SetTextImmediate(whatText.text);
    }

    /// <summary>
    /// With no expression and no config name, InitTransition finds no transition and Show completes
    /// at once. It does nothing when the canvas is already enabled at full alpha, apart from
    /// setting m_State.
    /// </summary>
    public void ImmediateShow()
    {
        Show(null, null);
    }

    public void SetDismissEnabled(bool enabled)
    {
        DismissEnabled = enabled;
        tte.DismissEnabled = DismissEnabled;
    }
    /// <summary>
    /// Same as ImmediateShow in reverse: the window hides at once, or only m_State changes when the
    /// canvas is already disabled or at zero alpha.
    /// </summary>
    public void ImmediateHide()
    {
        Hide(null, null);
    }
    
    /// <summary>
    /// The indicator is hidden before being enabled or disabled, so switching it off never leaves
    /// it on screen.
    /// </summary>
    public void SetCTCEnabled(bool enabled)
    {
        m_CTCEnabled = enabled;
        CTCAnimation.HideAndEndAnimation();
        CTCAnimation.enabled = enabled;
    }

    /// <summary>
    /// Clears toggles, indicators, tooltip and commentary, but leaves mode, state and text alone;
    /// Load calls it before reading saved values.
    /// </summary>
    public void ResetForNewGame()
    {
        auto.isOn = false;
        skip.isOn = false;
        SkipAnimation.HideAndEndAnimation();
        CTCAnimation.HideAndEndAnimation();
        Renpy.Input.SetTooltipContext(RenpyInputTooltipContext.Hidden);
		DeveloperCommentary.gameObject.SetActive(false);

    }

    /// <summary>
    /// The mode is stored before acting, so an Auto command does nothing visible now but lets later
    /// AutoShow and AutoHide respond. True means a transition is still running and
    /// CompleteTransition has not been called yet; RunTransition finishes it.
    /// </summary>
    public bool Execute(RenpyParser.Window command)
    {
        bool ret = false;

        if (command != null)
        {
            m_Mode = command.Mode;
            switch (m_Mode)
            {
                case RenpyWindowManager.WindowManagerMode.Auto:
                    break;

                case RenpyWindowManager.WindowManagerMode.Hide:
                    ret = Hide(command.Transition, "config.window_hide_transition");
                    break;

                case RenpyWindowManager.WindowManagerMode.Show:
                    ret = Show(command.Transition);
                    break;

                default:
                    Debug.LogError("Invalid window manager mode supplied: " + m_Mode);
                    break;
            }
        }

        return ret;
    }

    /// <summary>
    /// Copied from the line's SkipWait in Say and forced true by ImmediateSay; it lets
    /// GetInputOrAuto advance without input and keeps the click-to-continue indicator hidden.
    /// </summary>
    bool m_SkipWait;
    bool m_LastFrameAutoEnabled;
    bool m_LastFrameSkipEnabled;
    bool m_SkipEnabledWithHoldToSkipKey;
    bool forceHeldSkipOff;
    /// <summary>
    /// Set by OnLeaveMenu and cleared at the end of the next Update, blocking submit and advance
    /// for that one frame.
    /// </summary>
    bool m_ReturnedFromMenuThisFrame;

    /// <summary>
    /// Registers both buttons and keeps their ids in static fields shared by all instances; until
    /// this runs both ids are -1.
    /// </summary>
    public static void ConfigureInput()
    {
        var input = Renpy.Input;
        m_HoldToSkipKeyId = input.AddButtonToCheck("HoldToSkip");
        m_ToggleDialogueBoxKeyId = input.AddButtonToCheck("ToggleDialogueBox");
    }

    /// <summary>
    /// Called every Update. If skip was turned off elsewhere while the held flag was still set, the
    /// flag is cleared first, so a later release cannot switch off skip that the toggle started.
    /// </summary>
    public void HoldToSkip()
    {
        if (skip.isOn == false && m_SkipEnabledWithHoldToSkipKey == true)
        {
            m_SkipEnabledWithHoldToSkipKey = false;
        }

        var input = Renpy.Input;
        RenpyInputManager.ButtonState buttonState = new RenpyInputManager.ButtonState();
        bool SkipInputCheckActive = true;
        // A hold is not accepted while the game UI is hidden, the click-to-continue indicator is
        // disabled, or a trigger axis is still latched from revealing the dialogue, so the press
        // that reveals the window does not also start skipping.
        if(RenpyScreenManager.Instance.GameUICanvas.enabled == false || CTCAnimation.enabled == false || IsTriggerInputForDialog == true)
        {
            SkipInputCheckActive = false;
        }

        if (RenpyScreenManager.Instance.InMainMenu == false && skip.enabled == true && CanSkipDialog() == true && forceHeldSkipOff == false)
        {
            if (input.CurrentInputModality == RenpyInputModality.Controller)
            {
                // trigger returns values from 1 to -1. by default it's as -1 with no pressing the key, 1 - pressed.
                float axisValue = Input.GetAxis(RenpyInputManager.Instance.GetCurrentAxis() + "-HoldToSkip");
                // The 0.8 start and 0.2 stop thresholds leave a dead band: a reading of 0.5
                // neither starts nor stops skipping, so a half-pressed trigger keeps the current
                // state.
                if(axisValue > 0.8f & SkipInputCheckActive == true)
                {
                    skip.isOn = true;
                    m_SkipEnabledWithHoldToSkipKey = true;
                }

                if (axisValue < 0.2f & m_SkipEnabledWithHoldToSkipKey == true)
                {
                    skip.isOn = false;
                }
            }
            else if (input.GetButtonState(m_HoldToSkipKeyId, out buttonState))
            {
                // Keyboard and mouse use the press edge to start and the button being up to stop;
                // stopping still applies only to skip started by holding.
                if (buttonState.PressedThisFrame & SkipInputCheckActive == true)
                {
                    skip.isOn = true;
                    m_SkipEnabledWithHoldToSkipKey = true;

                }

                if (buttonState.Pressed == false && m_SkipEnabledWithHoldToSkipKey == true)
                {
                    skip.isOn = false;
                }

            }
        }
    }

    /// <summary>
    /// -1 until ConfigureInput registers the buttons.
    /// </summary>
    static int m_HoldToSkipKeyId = -1;
    static int m_ToggleDialogueBoxKeyId = -1;
    /// <summary>
    /// Axis that last revealed the hidden dialogue. It is cleared once that axis reads exactly 0,
    /// so IsTriggerInputForDialog stays true while the trigger is still held.
    /// </summary>
    static string m_ShowDialogTriggerAxis;
    public static bool IsTriggerInputForDialog {
        get {
            return !string.IsNullOrEmpty( m_ShowDialogTriggerAxis );
        }
    }

    /// <summary>
    /// Static backing behind an instance property, so every instance shares it. It becomes true
    /// when the dialogue is hidden and goes back to false through dialogBox at the end of a frame
    /// in which the game UI is shown.
    /// </summary>
    static bool m_IsDialogHidden = false;
    public bool IsDialogHidden
    {
        get
        {
            return m_IsDialogHidden;
        }
        set
        {
            m_IsDialogHidden = value;
        }
    }

    /// <summary>
    /// Runs every Update after a chain of guards: poem screens, an empty player variable, a
    /// disabled indicator, a window still fading, or an inactive quick menu all leave visibility
    /// alone. Each hide path returns straight away, so the press that hides cannot also reveal in
    /// the same frame.
    /// </summary>
    public void ToggleDialogueBoxVisibility()
    {
        var input = Renpy.Input;
        RenpyInputManager.ButtonState buttonState = new RenpyInputManager.ButtonState();
        
        if(RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.PoemGameScreen) == true)
        {
            return;
        }
        
        if (RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.PoemScreen) == true)
        {
            return;
        }

        if (Renpy.CurrentContext.GetVariableString("player").Equals(""))
        {
            return;
        }

        if (CTCAnimation.isActiveAndEnabled == false)
        {
            return;
        } 
        
        // Only a fully visible window can be toggled; during a fade alpha is below 1 and the input
        // is ignored.
        if(m_DialogueWindowGroup.alpha < 1f)
        {
            return;
        }

        if(quickMenu.isActiveAndEnabled == false)
        {
            return;
        }

        if (RenpyScreenManager.Instance.InMainMenu == false)
        {

            if (input.CurrentInputModality == RenpyInputModality.Mouse)
            {
                if (input.input.GetMouseButtonDown(1) && RenpyScreenManager.Instance.GameUICanvas.enabled == true) // hide on right click pressing.
                {
                    RenpyScreenManager.Instance.GameUICanvas.enabled = false;
                    m_IsDialogHidden = true;
                    EventSystem.current.SetSelectedGameObject(quickMenu.invisibleDefaultFocusButton.gameObject);
                    return;
                }
            }

            if (input.GetButtonState(m_ToggleDialogueBoxKeyId, out buttonState) && RenpyScreenManager.Instance.GameUICanvas.enabled == true && buttonState.PressedThisFrame) // hide on user keybind pressing.
            {
                RenpyScreenManager.Instance.GameUICanvas.enabled = false;
                m_IsDialogHidden = true;
                EventSystem.current.SetSelectedGameObject(quickMenu.invisibleDefaultFocusButton.gameObject);
                return;
            }

            // show on any pressing if hidden.
            if (RenpyScreenManager.Instance.GameUICanvas.enabled == false) // if window is hidden
            {
                // check any joystick button press
                for (int i = 0; i < 20; i++)
                {
                    if (Input.GetKeyDown("joystick button " + i))
                    {
                        RenpyScreenManager.Instance.GameUICanvas.enabled = true;
                        return;
                    }
                }

                // return PS4 touchpad to dialog
                const int PS4_TOUCHPAD_MAX_VALUE = 4; // PS4 Controller has some axs with the same values.
                const int PS4_TOUCHPAD_MIN_VALUE = 5; // it means that it doesn't matter if he moves the right axis or pressing the touchpad.
                // so, any other controller works well. BUT we'll ignore this value.
                int axsNegIndex = 0;
                int axsPosIndex = 0;
                axsNegIndex = PS4_TOUCHPAD_MAX_VALUE;
                axsPosIndex = PS4_TOUCHPAD_MIN_VALUE;
                // Reads the axes named "3th Axis" through "10th Axis". A reading of exactly 1 or
                // -1 reveals the UI and latches that axis, except -1 on axes 4 or 5, which is
                // ignored. The loop does not stop early, so the last matching axis is the one
                // latched.
                for(int i = 3; i < 11; i++) // from 3 to 10 axs
                {
                    string currAxis = i + "th Axis";

                    float val = Input.GetAxis(currAxis);
                    if (val == 1 || val == -1) // if the axis value is 1 or -1 (fully pressed the trigger)
                    { 
                        if(val < -0.9f && (i == axsNegIndex || i == axsPosIndex)) 
                        {
                            // do nothing. it means that PS4 users can't open/close dialogs by pressing L2/R2 buttons.
                        } 
                        else
                        {
                            RenpyScreenManager.Instance.GameUICanvas.enabled = true;
                            m_ShowDialogTriggerAxis = currAxis;
                        } 
                    }
                }

                // detect up or down on mouse button / any key
                if (!Input.GetMouseButtonDown(0) && (Input.GetMouseButtonUp(0) || Input.anyKeyDown))
                {
                    RenpyScreenManager.Instance.GameUICanvas.enabled = true;
                    return;
                }
            }
            else // if the dialog window is already enabled.
            {
                if(IsTriggerInputForDialog == true)
                {
                    if (Input.GetAxis(m_ShowDialogTriggerAxis) == 0f)
                    {
                        m_ShowDialogTriggerAxis = "";
                    }
                }
            }
        }
    }
    /// <summary>
    /// Started on every frame the game UI canvas is enabled, so several copies can be pending at
    /// once; each only writes false after that frame has finished.
    /// </summary>
    IEnumerator dialogBox()
    {
        yield return new WaitForEndOfFrame();   // wait for 1 frame, don't have this part of the script run until after the whole Update section has completed

        m_IsDialogHidden = false;
    }


    /// <summary>
    /// Order matters: input handling first, then config.skipping sync, then edge detection against
    /// last frame's auto and skip values, then the indicator and "slow_done". The last-frame values
    /// are stored at the end so the next frame can detect changes.
    /// </summary>
    public void Update()
    {
        HoldToSkip();

        ToggleDialogueBoxVisibility();

        if (RenpyScreenManager.Instance.GameUICanvas.enabled == true)
        {
            StartCoroutine(dialogBox());
        }

        if (skip.isOn == true && Renpy.CurrentContext.GetVariableBool("config.allow_skipping") == false) {
            skip.isOn = false;
        }

        if (skip.isOn == true && Renpy.CurrentContext.GetVariableBool("config.skipping") == false)
        {
            // config.skipping mirrors the skip toggle, set to true when skip is on and to null
            // rather than false when it is off.
            Renpy.CurrentContext.SetVariableObject("config.skipping", true);
        }
        else if (skip.isOn == false && Renpy.CurrentContext.GetVariableBool("config.skipping"))
        {
            Debug.Log("config.skipping Set To False");
            Renpy.CurrentContext.SetVariableObject("config.skipping", null);
        }

        if (PanelHidden == false && m_State == WindowManagerState.Showing)
        {
            // Auto must already have been on last frame before a click cancels it, so the click
            // that enabled it does not cancel it too; clicks handled by the invisible default
            // focus button are not counted.
            if (auto.isOn == true && m_LastFrameAutoEnabled)
            {
                bool userClicked = Renpy.Input.CheckUnhandledClickOrSubmit(quickMenu.invisibleDefaultFocusButton.gameObject);
                if (userClicked == true)
                {
                    auto.isOn = false;
                }
            }
            else if (auto.isOn == false && m_LastFrameAutoEnabled)
            {
                // On the frame auto goes off, the typewriter's auto-forward delay is reset to 0.
                tte.SetNewAutoForwardTime(0);
            }

            if (skip.isOn == true && m_LastFrameSkipEnabled)
            {
                bool forceSkipOff = false;

                // Skip is cancelled by an unhandled click or submit, by config disallowing it, or
                // by any controller or keyboard input while the choice menu is not active; in
                // mouse modality only a click cancels.
                if (Renpy.Input.CheckUnhandledClickOrSubmit(null) || Renpy.CurrentContext.GetVariableBool("config.allow_skipping") == false)
                {
                    forceSkipOff = true;
                }
                else
                {
                    var inputModality = Renpy.Input.CurrentInputModality;
                    if (inputModality == RenpyInputModality.Controller || inputModality == RenpyInputModality.Keyboard)
                    {
                        if (Renpy.Input.InputRegisteredOnModality(inputModality) && !RenpyScreenManager.Instance.GetScreen<RenpyChoiceMenuUI>(RenpyScreenID.ChooseScreen).isActiveAndEnabled)
                        {
                            forceSkipOff = true;
                        }
                    }
                }

                if (forceSkipOff == true)
                {
                    skip.isOn = false;
                    SkipAnimation.HideAndEndAnimation();
                }
            }
            else if (skip.isOn == true && m_LastFrameSkipEnabled == false)
            {
                tte.ShowTextImmediately();
                SkipAnimation.ShowAndBeginAnimation();
                CTCAnimation.HideAndEndAnimation();
            }
            else if (skip.isOn == false && m_LastFrameSkipEnabled)
            {
                SkipAnimation.HideAndEndAnimation();
            }

            // The indicator appears only once typing can proceed, with auto, skip and skip-wait
            // all off and the indicator enabled.
            if (CTCAnimation.IsVisible() == false && tte.canProceed && auto.isOn == false && skip.isOn == false && m_SkipWait == false && m_CTCEnabled == true)
            {
                CTCAnimation.ShowAndBeginAnimation();
            }
        }

        // Outside the panel check, so "slow_done" is still raised while the panel is hidden.
        if (m_WaitSayCompletion && tte.canProceed)
        {
            Renpy.CurrentContext.HandleDialogEvent("slow_done");
            m_WaitSayCompletion = false;
        }

        m_LastFrameAutoEnabled = auto.isOn;
        m_LastFrameSkipEnabled = skip.isOn;
        m_ReturnedFromMenuThisFrame = false;
    }

    public void DisableSkipAndAuto()
    {
        auto.isOn = false;
        DisableSkip();
    }

    public void DisableSkip()
    {
        skip.isOn = false;

    }

    /// <summary>
    /// Returns false unless the mode is Auto and the command appears in config.window_auto_show.
    /// With clearText false, the text from before the window was hidden stays visible when it
    /// returns.
    /// </summary>
    public bool AutoShow(string command, bool clearText = true)
    {
        bool ret = false;
        
        ret = CheckAutoCommand("config.window_auto_show", command);
        if (ret == true)
        {
            ret = Show(null, "config.window_show_transition", clearText);
        }

        return ret;
    }
    
    /// <summary>
    /// Mirrors AutoShow with config.window_auto_hide and the hide transition default.
    /// </summary>
    public bool AutoHide(string command)
    {
        bool ret = false;

        ret = CheckAutoCommand("config.window_auto_hide", command);
        if (ret == true)
        {
            ret = Hide(null, "config.window_hide_transition");
        }

        return ret;
    }

    /// <summary>
    /// m_State becomes Showing even when there is nothing to do. A disabled canvas is restyled and
    /// enabled at alpha 0 before the transition, so it fades in from 0; an enabled canvas mid-fade,
    /// say at alpha 0.4, skips that setup and fades from 0.4 to 1. With no transition, or one that
    /// finishes immediately, CompleteTransition sets alpha to 1 at once.
    /// </summary>
    bool Show(CompiledExpression expression, string configDefault = "config.window_show_transition", bool clearText = true)
    {
        bool ret = false;
        m_State = WindowManagerState.Showing;
        if (m_DialogueWindow.enabled == false || m_DialogueWindowGroup.alpha < 1)
        {

            if (m_DialogueWindow.enabled == false)
            {
                OnRefreshStyle();
                m_DialogueWindow.enabled = true;
                m_DialogueWindowGroup.alpha = 0.0f;
                if (clearText)
                {
                    if (tte != null)
                    {
                        tte.ClearText();
                    }
                    whoText.text = "";
                }
                RefreshWhoVisibility();

                if (QuickMenuEnabled == true)
                {
                    quickMenu.RequestShow();
                    EnableInput();
                }
            }


            ret = InitTransition(expression, configDefault, 1.0f);
            if (ret == false)
            {
                CompleteTransition();
            }
        }
        return ret;
    }

    public void DisableInput()
    {
        quickMenu.DisableInput();
    }

    public void EnableInput()
    {
        quickMenu.EnableInput();
    }

    /// <summary>
    /// Hides the panel and blocks quick-menu input; OnLeaveMenu undoes both.
    /// </summary>
    public void OnEnterMenu()
    {
        PanelHidden = true;
        DisableInput();
    }

    /// <summary>
    /// Skipping needs config.allow_skipping and an enabled quick menu, plus either the
    /// skip-unseen-text preference or the current line having been seen before.
    /// </summary>
    bool CanSkipDialog()
    {
        return Renpy.CurrentContext.GetVariableBool("config.allow_skipping") && QuickMenuEnabled && (Renpy.Preferences.IsPreferenceEnabled(PreferenceType.SkipUnseenText) || m_LastHasEncounteredText);
    }

    /// <summary>
    /// Besides undoing OnEnterMenu, it marks this frame so the closing input cannot advance
    /// dialogue, and checks the skip permission the way Say does, switching skip off and disabling
    /// its button when it fails.
    /// </summary>
    public void OnLeaveMenu()
    {
        PanelHidden = false;
        m_ReturnedFromMenuThisFrame = true;
        QuickMenuEnabled = true;
        EnableInput();
        if (CanSkipDialog())
        {
            quickMenu.EnableSkipButton(true);
        }
        else
        {
            skip.isOn = false;
            quickMenu.EnableSkipButton(false);
        }
    }

    /// <summary>
    /// Coroutine for transitions that did not finish immediately; it does nothing when no
    /// transition is stored, for example right after Load clears it.
    /// </summary>
    public IEnumerator RunTransition()
    {
        if(m_Transition != null)
        {
            yield return m_Transition.Update(gameObject, null);
            CompleteTransition();
        }
    }

    /// <summary>
    /// While post-load execution is running, InitTransition is not called at all and the window
    /// hides at once through CompleteTransition.
    /// </summary>
    bool Hide(CompiledExpression expression, string configDefault = "config.window_hide_transition")
    {
        bool ret = false;
        m_State = WindowManagerState.Hiding;

        if (m_DialogueWindow.enabled == true && m_DialogueWindowGroup.alpha > 0)
        {
            ret = Renpy.ContextControl.IsExecutingPostLoad() == false && InitTransition(expression, configDefault, 0.0f);
            if (ret == false)
            {
                CompleteTransition();
            }
        }

        return ret;
    }

    /// <summary>
    /// An expression with instructions takes precedence over the config variable; any result that
    /// is not an ITransition means no transition. The transition fades from the current alpha to
    /// the target, and a false return tells the caller to complete the change itself.
    /// </summary>
    bool InitTransition(CompiledExpression expression, string config, float target)
    {
        m_Transition = null;

        if (expression != null && expression.instructions.Count > 0)
        {
            DataValue value = ExpressionRuntime.Execute(expression, m_ExecContext);
            m_Transition = value.IsObject<ITransition>() ? value.GetObjectAs<ITransition>() : null;
        }
        else if (string.IsNullOrEmpty(config) == false)
        {
            object transitionValue = m_ExecContext.GetVariableObject(config, false);
            m_Transition = transitionValue as ITransition;
        }

        if(m_Transition != null)
        {
            m_Transition.Apply(m_ExecContext);
            m_Transition.FromValue = m_DialogueWindowGroup.alpha;
            m_Transition.ToValue = target;
            return m_Transition.Immediate(gameObject, null);
        }

        return false;
    }

    /// <summary>
    /// Applies the end state for m_State. Hiding disables the canvas and hides the quick menu,
    /// indicators, tooltip and commentary; Showing forces alpha to 1 and restarts the skip
    /// indicator when skip is on.
    /// </summary>
    void CompleteTransition()
    {
        switch (m_State)
        {
            case WindowManagerState.Hiding:
                m_DialogueWindow.enabled = false;
                quickMenu.RequestHide();
                SkipAnimation.HideAndEndAnimation();
                CTCAnimation.HideAndEndAnimation();
                Renpy.Input.SetTooltipContext(RenpyInputTooltipContext.Hidden);
                DeveloperCommentary.Hide(true);
                break;
            case WindowManagerState.Showing:
                m_DialogueWindow.enabled = true;
                m_DialogueWindowGroup.alpha = 1;
                CTCAnimation.HideAndEndAnimation();
                if (skip.isOn)
                {
                    SkipAnimation.ShowAndBeginAnimation();
                }
                DeveloperCommentary.Hide(false);
                break;
        }
    }

    /// <summary>
    /// Exact match against a string array in config, and only in Auto mode: with ["say", "menu"],
    /// "say" returns true and "scene" returns false. A missing context, an empty command or a
    /// missing array all return false.
    /// </summary>
    bool CheckAutoCommand(string config, string command)
    {
        if(m_Mode == WindowManagerMode.Auto)
        {
            if((m_ExecContext != null) && string.IsNullOrEmpty(command) == false)
            {
                string[] commands = m_ExecContext.GetVariableObjectAs<string[]>(config);
                return (commands != null) && (System.Array.IndexOf(commands, command) >= 0);
            }
        }

        return false;
    }

    /// <summary>
    /// Character of the previous Say, empty when that line had no character; it decides whose image
    /// is unfocused next.
    /// </summary>
    string m_LastSpeaker = string.Empty;
    /// <summary>
    /// Last character whose image actually received a focus transform, used for unfocusing when the
    /// previous line had no character.
    /// </summary>
    string m_LastFocusedSpeaker = string.Empty;

    /// <summary>
    /// Keyed by the image's current transform block name: a speaking character whose image uses a
    /// key here is reshown with the mapped transform. AutoUnFocusTransitions below is the exact
    /// reverse mapping.
    /// </summary>
    static Dictionary<string, string> AutoFocusTransitions = new Dictionary<string, string>
    {
        // Normal
        { "t41", "f41" },
        { "t42", "f42" },
        { "t43", "f43" },
        { "t44", "f44" },

        // Normal - DDLC Plus Exclusive
        { "t31", "f31" },
        { "t32", "f32" },
        { "t33", "f33" },

        // Happy
        { "t21", "f21" },
        { "t22", "f22" },

        // Medium - DDLC Plus Exclusive
        { "t11", "f11" }
    };

    static Dictionary<string, string> AutoUnFocusTransitions = new Dictionary<string, string>
    {
        // Normal
        { "f41", "t41" },
        { "f42", "t42" },
        { "f43", "t43" },
        { "f44", "t44" },

        // Normal - DDLC Plus Exclusive
        { "f31", "t31" },
        { "f32", "t32" },
        { "f33", "t33" },

        // Happy
        { "f21", "t21" },
        { "f22", "t22" },

        // Medium - DDLC Plus Exclusive
        { "f11", "t11" }
    };


    /// <summary>
    /// Shared command object, rewritten by each HandleFocusTransition call before it is passed to
    /// ContextControl.Show.
    /// </summary>
    RenpyParser.Show m_ScratchShow = new Show("");

    /// <summary>
    /// SetWhatText stores the text id first, so RefreshLocalization can rebuild this line later;
    /// interpolation runs before the italic and dash replacements, so interpolated values are also
    /// rewritten.
    /// </summary>
    public void Say(string tag, string character, DialogueLine dialogueLine)
    {
        Renpy.SetWhatText(dialogueLine.TextID, dialogueLine.Label);
        dialogueLine.Text = Renpy.ContextControl.InterpolateText(dialogueLine.Text);

        if (ReplaceItalics())
        {
            dialogueLine.Text = dialogueLine.Text.Replace("<i>", "<b>");
            dialogueLine.Text = dialogueLine.Text.Replace("</i>", "</b>");
        }

        dialogueLine.Text = dialogueLine.Text.Replace("--", "—");
        dialogueLine.Text = dialogueLine.Text.Replace(" - ", "—"); //just in case

        // Japanese lines lose quotes, spaces and line breaks at both ends, matching
        // RefreshLocalization, which adds no quotes in Japanese.
        if (Renpy.CurrentLanguage == ExtendedSystemLanguage.Japanese)
        {
            char[] charsToTrim = {'\"', ' ', '\r', '\n'};
            dialogueLine.Text = dialogueLine.Text.Trim(charsToTrim);
        }

        //Content Warning Glitch Starter
        if (dialogueLine.TextID == 491918977 || dialogueLine.TextID == 647248739)
        {
            Renpy.SetGlitching(true);
        }

        // Same lookup and spacing rule as RefreshLocalization: a style named "edited" gives 5 or
        // 20 depending on language, any other style 0.
        Style sayDialogue = Renpy.CurrentContext.GetVariableObject("style.say_dialogue", false) as Style;
        if (sayDialogue == null)
        {
            sayDialogue = Renpy.CurrentContext.GetVariableObject("style.normal", false) as Style;
        }

        if (sayDialogue != null && sayDialogue.name == "edited")
        {
            if (Renpy.CurrentLanguage == ExtendedSystemLanguage.Russian ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.Chinese ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.ChineseSimplified ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.ChineseTraditional ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.Japanese ||
            Renpy.CurrentLanguage == ExtendedSystemLanguage.Korean) 
            {
                m_CharacterSpacing = 5f;
            }
            else
            {
                m_CharacterSpacing = 20f;
            }
            
            
        }
        else
        {
            m_CharacterSpacing = 0f;
        }


        // Glitch mode is consumed within the same call: it is cleared at once and the line is
        // shown with auto-size and wrapping off on both text components.
        if (Renpy.IsGlitching == true)
        {
            Renpy.SetGlitching(false);

            whatText.enableAutoSizing = false;
            whatText.enableWordWrapping = false;
            whatText.characterSpacing = m_CharacterSpacing;
            var upperTextMaybe = whatText.transform.parent.GetComponent<TextMeshProUGUI>();
            if(upperTextMaybe)
            {
                upperTextMaybe.enableAutoSizing = false;
                upperTextMaybe.enableWordWrapping = false;
                upperTextMaybe.characterSpacing = m_CharacterSpacing;
            }

            //Content Warning Glitch Edit
            if (dialogueLine.TextID == 647248739) {
                // Only this id gets wrapping back; auto-size stays off for it.
                whatText.enableWordWrapping = true;
                if (upperTextMaybe)
                {
                    upperTextMaybe.enableWordWrapping = true;
                }
            }
        }
        else
        {
            // Ordinary lines restore auto-size and wrapping that an earlier glitch line turned
            // off.
            whatText.enableAutoSizing = true;
            whatText.enableWordWrapping = true;
            whatText.characterSpacing = m_CharacterSpacing;
            var upperTextMaybe = whatText.transform.parent.GetComponent<TextMeshProUGUI>();
            if (upperTextMaybe)
            {
                upperTextMaybe.enableAutoSizing = true;
                upperTextMaybe.enableWordWrapping = true;
                upperTextMaybe.characterSpacing = m_CharacterSpacing;
            }
        }

        Debug.Log("Character: " + character);
        Debug.Log("Tag: " + tag);

        // With a character set, the tag's first letter is upper-cased before storing and lookup,
        // e.g. "mc" becomes "Mc". The localised name is used unless the lookup returns "MISSING!".
        if (character != null && character != "")
        {
            string uppertag = tag.Substring(0, 1).ToUpper();
            tag = tag.Substring(1, tag.Length - 1);
            Renpy.SetWhoText(uppertag + tag);

            string character_localized = Renpy.Text.GetLocalisedString(uppertag + tag, LocalisedStringPostProcessing.None, "persistent", false);

            if (character_localized != "MISSING!")
            {
                tag = character_localized;
            }
        }
        else
        {
            Renpy.SetWhoText(tag);

            string nametag_localized = Renpy.Text.GetLocalisedString(tag, LocalisedStringPostProcessing.None, "persistent", false);
            if (nametag_localized != "MISSING!")
            {
                tag = nametag_localized;
            }
        }

        tte.DismissEnabled = DismissEnabled;
        CTCAnimation.HideAndEndAnimation();
        // Read before Encountered is called at the end of this method, so a line seen for the
        // first time reports false here.
        m_LastHasEncounteredText = m_EncounteredDialog.HasEncountered(dialogueLine);

        bool canSkip = CanSkipDialog();
        if (canSkip)
        {
            quickMenu.EnableSkipButton(true);
        }
        else
        {
            skip.isOn = false;
            quickMenu.EnableSkipButton(false);
        }

        // When the speaker changes, the previous speaker's image (or the last focused one if the
        // previous line had no speaker) gets its unfocus transform at z-order 2, and the new
        // speaker's image its focus transform at z-order 3. If A speaks and then B, A's image is
        // unfocused and B's focused.
        if (character != m_LastSpeaker)
        {
            string speakerUnFocus = !string.IsNullOrEmpty(m_LastSpeaker) ? m_LastSpeaker : m_LastFocusedSpeaker;
            if (string.IsNullOrEmpty(speakerUnFocus) == false && speakerUnFocus != character)
            {
                HandleFocusTransition(speakerUnFocus, AutoUnFocusTransitions, 2);
            }

            if (string.IsNullOrEmpty(character) == false)
            {
                if(HandleFocusTransition(character, AutoFocusTransitions, 3))
                {
                    m_LastFocusedSpeaker = character;
                }
            }
        }
        m_LastSpeaker = character;
        m_SkipWait = dialogueLine.SkipWait;

        OnRefreshStyle();

        Renpy.ContextControl.SetDismissEnabled(true);

        Renpy.CurrentContext.HandleDialogEvent("begin");
        m_WaitSayCompletion = true;

        float AutoFT = Renpy.Preferences.GetPreference(PreferenceType.AutoForwardTime);
        whoText.text = tag;
        // Speed choice: skip types at SkipCharactersPerSecond through the last character; a cps
        // multiplier scales the default, e.g. 40 times 2 gives 80; an absolute cps is used as
        // given; otherwise the style's slow_cps override applies. The auto-forward delay is passed
        // only while auto is on.
        if (canSkip && skip.isOn)
        {
            tte.StartText(dialogueLine.Text, SkipCharactersPerSecond, dialogueLine.CpsStartIndex, dialogueLine.Text.Length - 1, dialogueLine.ImmediateUntil, dialogueLine.WaitIndicesAndTimes, SkipAutoForwardTime);
        }
        else if (dialogueLine.HasCps)
        {
            if (dialogueLine.IsCpsMultiplier)
            {
                tte.StartText(dialogueLine.Text, tte.DefaultCharactersPerSecond * dialogueLine.Cps, dialogueLine.CpsStartIndex, dialogueLine.CpsEndIndex, dialogueLine.ImmediateUntil, dialogueLine.WaitIndicesAndTimes, auto.isOn ? AutoFT : 0);
            }
            else
            {
                tte.StartText(dialogueLine.Text, dialogueLine.Cps, dialogueLine.CpsStartIndex, dialogueLine.CpsEndIndex, dialogueLine.ImmediateUntil, dialogueLine.WaitIndicesAndTimes, auto.isOn ? AutoFT : 0);
            }
        }
        else
        {
            tte.StartText(dialogueLine.Text, dialogueLine.ImmediateUntil, dialogueLine.WaitIndicesAndTimes, auto.isOn ? AutoFT : 0, m_OverrideCharactersPerSecond);
        }
        // Marked as seen only after the seen check above and after typing started.
        m_EncounteredDialog.Encountered(dialogueLine);
        RefreshWhoVisibility();
    }

    /// <summary>
    /// Succeeds only for a shown image that is not hiding, allows auto focus, and has a transform
    /// block name found in the given map; it then reshows the image with the mapped transform at
    /// the given z-order.
    /// </summary>
    bool HandleFocusTransition(string name, Dictionary<string, string> transitions, int zorder)
    {
        if (Renpy.Images.TryGetImage(name, out UnityPS.Pool.PoolHandle<ActiveImage> handle) && handle.Ref.IsHiding == false && handle.Ref.BlockRunner.TransformAllowAutoFocus)
        {
            string assetKey = handle.Ref.BlockRunner.TransformBlockName;
            if(string.IsNullOrEmpty(assetKey) == false && transitions.TryGetValue(assetKey, out var transition))
            {
                Debug.LogFormat("Play automatic transition show on '{0}' from '{1}' -> to '{2}' ", name, assetKey, transition);

                m_ScratchShow.ImageName = name;
                m_ScratchShow.TransformName = transition;
                m_ScratchShow.HasZOrder = true;
                m_ScratchShow.ZOrder = zorder;
                Renpy.ContextControl.Show(m_ScratchShow);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clears the main text, the parent text component if present, and the typewriter's own copy,
    /// so nothing reappears on the next typewriter update.
    /// </summary>
    public void EmptyWhatText()
    {
        whatText.text = "";

        var upperTextMaybe = whatText.transform.parent.GetComponent<TextMeshProUGUI>();
        if (upperTextMaybe)
        {
            upperTextMaybe.text = "";
        }

        tte.SetTextImmediate("");
    }

    /// <summary>
    /// With four or fewer seen ids nothing is written, so the stream gets no entry; otherwise the
    /// whole set is written as one List&lt;int&gt;.
    /// </summary>
    public void SavePersistent(Stream stream, IFormatter formatter)
    {
        if(m_EncounteredDialog.AllEncountered.Count() <= 4)
        {
            return;
        }

        formatter.Serialize(stream, new List<int>(m_EncounteredDialog.AllEncountered));
    }

    /// <summary>
    /// Expects the single List&lt;int&gt; written by SavePersistent and replaces the seen set with
    /// it.
    /// </summary>
    public void LoadPersistent(Stream stream, IFormatter formatter)
    {
        m_EncounteredDialog.Encountered((List<int>)formatter.Deserialize(stream));
    }

    /// <summary>
    /// Sets both texts directly without typing. m_SkipWait being true lets GetInputOrAuto advance
    /// without any input, and the speaker is localised without a missing-marker check.
    /// </summary>
    public void ImmediateSay(string tag, string text)
    {
        if (tag != null && tag != "")
        {
            Renpy.SetWhoText(tag);

            tag = Renpy.Text.GetLocalisedString(tag, LocalisedStringPostProcessing.None, "persistent", false);
        }
        Renpy.SetWhatText(text, Renpy.Resources.ActiveLabel);
        text = Renpy.Text.GetLocalisedString(text, LocalisedStringPostProcessing.None, "persistent", false);

        tte.DismissEnabled = DismissEnabled;
        m_SkipWait = true;
        OnRefreshStyle();
        whoText.text = tag;
        whatText.text = text;
        RefreshWhoVisibility();
    }

    /// <summary>
    /// The name frame follows whether whoText has text, so it must be called after whoText changes.
    /// </summary>
    private void RefreshWhoVisibility()
    {
        bool shouldShowWho = !string.IsNullOrEmpty(whoText.text);
        whoFrame.gameObject.SetActive(shouldShowWho);
    }

    /// <summary>
    /// Returns false while the dialogue is hidden by the toggle or the skip button has focus;
    /// otherwise advancing needs a finished line, dismiss enabled and no menu just closed.
    /// </summary>
    public bool GetInputOrAuto()
    {
        if (IsDialogHidden == true)
        {
            return false;
        }

        if (EventSystem.current.currentSelectedGameObject == quickMenu.skipButton)
        {
            return false;
        }

        bool isEnabled = (EventSystem.current.currentSelectedGameObject == null || EventSystem.current.currentSelectedGameObject == InvisbleSelectedButton);
        
        // && binds tighter than ||, so a click counts only when nothing or the invisible button is
        // selected, while auto, skip or skip-wait advance regardless of what is selected.
        return m_ReturnedFromMenuThisFrame == false && tte.canProceed == true && DismissEnabled == true && (tte.UserClicked() && isEnabled|| auto.isOn || skip.isOn || m_SkipWait);
    }

    public override void OnInitializeStyle()
    {
        // The quick menu is initialised before this window's own styles are applied.
        quickMenu.OnInitializeStyle();
        OnRefreshStyle();

    }

    public override void SetScreenManager(RenpyScreenManager manager)
    {
        // The quick menu receives the manager before the base class stores it.
        quickMenu.SetScreenManager(manager);
        base.SetScreenManager(manager);
    }

    /// <summary>
    /// Override styles created in Initialise and re-parented in OnRefreshStyle.
    /// </summary>
    Style m_FudgedWindowStyle;
    Style m_FudgedDialogueStyle;
    Style m_FudgedNamebox;
    Style m_FudgedNamebox_labelStyle;

    // Obtained from RenPy.say_menu_text_filter. Consolidated here because it's used in two locations and directly
    // mirrors the definition.
    bool ReplaceItalics()
    {
        // True for Japanese, Korean and the three Chinese variants; callers then swap <i> tags for
        // <b>.
        var language = Renpy.CurrentLanguage;
        return language == ExtendedSystemLanguage.Chinese
                || language == ExtendedSystemLanguage.Japanese
                || language == ExtendedSystemLanguage.Korean
                || language == ExtendedSystemLanguage.ChineseSimplified
                || language == ExtendedSystemLanguage.ChineseTraditional;
    }
    

    /// <summary>
    /// Looks up the window and dialogue styles with fallbacks and returns early when both are
    /// unchanged. Otherwise it re-parents the override styles, sizes the name label, applies
    /// everything to the UI, and repeats the apply one frame later through StupidCoroutine.
    /// </summary>
    public override void OnRefreshStyle()
    {
        Style window = Renpy.CurrentContext.GetVariableObject("style.say_window", false) as Style;
        if (window == null)
        {
            window = Renpy.CurrentContext.GetVariableObject("style.window", false) as Style;
        }

        Style sayDialogue = Renpy.CurrentContext.GetVariableObject("style.say_dialogue", false) as Style;
        if (sayDialogue == null)
        {
            sayDialogue = Renpy.CurrentContext.GetVariableObject("style.normal", false) as Style;
        }

        if (m_PreviousDialogueStyle == sayDialogue && m_PreviousWindowStyle == window)
        {
            return;
        }

        m_PreviousDialogueStyle = sayDialogue;
        m_PreviousWindowStyle = window;

        Style namebox = Renpy.CurrentContext.GetVariableObject("style.namebox", false) as Style;
        Style nameboxTextStyle = Renpy.CurrentContext.GetVariableObject("style.namebox_label", false) as Style;
        

        // Background
        m_FudgedWindowStyle.SetParentStyle(window);

        
        // A dialogue style with no parent gets style.default as parent, set on the script's own
        // style object.
        if (sayDialogue.GetParentStyle() == null)
        {
            Style defaultStyle = Renpy.CurrentContext.GetVariableObject("style.default", false) as Style;
            sayDialogue.SetParentStyle(defaultStyle);
        }
        m_FudgedDialogueStyle.SetParentStyle(sayDialogue);
        
        // Namebox
        m_FudgedNamebox.SetParentStyle(namebox);
        namebox.GetPropertyValueAsFloat(StylePropertyId.xsize, out float xsize);
        namebox.GetPropertyValueAsFloat(StylePropertyId.ysize, out float ysize);
        namebox.GetPropertyValueAsObject(StylePropertyId.padding, out object paddingobj);
        int[] padding = paddingobj as int[];

        m_FudgedNamebox_labelStyle.SetParentStyle(nameboxTextStyle);
        // The label box is the name box minus padding: with xsize 200, ysize 50 and padding [10,
        // 5, 10, 5] the label becomes 180 by 40, indices 0 and 2 taken from width and 1 and 3 from
        // height.
        m_FudgedNamebox_labelStyle.SetPropertyFromValue(StylePropertyId.xsize, new DataValue(xsize - padding[0] - padding[2]));
        m_FudgedNamebox_labelStyle.SetPropertyFromValue(StylePropertyId.ysize, new DataValue(ysize - padding[1] - padding[3]));

        // The name text root sits at y 45 on WebGL, macOS and tvOS players and at y 35 elsewhere.
        if(Application.platform == RuntimePlatform.WebGLPlayer || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.tvOS)
        {
            whoTextRoot.anchoredPosition = new Vector2(3, 45);
        }
        else
        {
            whoTextRoot.anchoredPosition = new Vector2(3, 35);
        }

        StyleHelper.ApplyFrameStyle(m_FudgedNamebox, whoFrame, false, false);
        StyleHelper.ApplyTextStyle(m_FudgedNamebox_labelStyle, whoText);

        StyleHelper.ApplyRectTransformStyle(m_FudgedWindowStyle, whatPanel, true);
        StyleHelper.ApplyImageStyle(m_FudgedWindowStyle, whatImage);
        StyleHelper.ApplyTextStyle(m_FudgedDialogueStyle, whatText);

        // Started on the screen manager rather than this component, so the delayed reapply does
        // not depend on this object being active.
        RenpyScreenManager.Instance.StartCoroutine(StupidCoroutine());

        quickMenu.OnRefreshStyle();
        quickMenu.GetComponent<RectTransform>().offsetMax = new Vector2(0, 8);

        // Reset to 0 first, so removing slow_cps from the style also removes the override.
        m_OverrideCharactersPerSecond = 0;
        if (m_FudgedDialogueStyle.GetPropertyValueAsFloat(StylePropertyId.slow_cps, out float slow_cps))
        {
            m_OverrideCharactersPerSecond = (int)slow_cps;
        }
        
        whatText.characterSpacing = m_CharacterSpacing;
        var upperTextMaybe = whatText.transform.parent.GetComponent<TextMeshProUGUI>();
        if (upperTextMaybe)
        {
            upperTextMaybe.characterSpacing = m_CharacterSpacing;
        }
    }

    /// <summary>
    /// Waits one frame, then repeats the same apply steps as OnRefreshStyle using the styles
    /// already parented there.
    /// </summary>
    public IEnumerator StupidCoroutine()
    {
        yield return null;


        StyleHelper.ApplyRectTransformStyle(m_FudgedWindowStyle, whatPanel, true);
        StyleHelper.ApplyImageStyle(m_FudgedWindowStyle, whatImage);
        StyleHelper.ApplyTextStyle(m_FudgedDialogueStyle, whatText);

        StyleHelper.ApplyFrameStyle(m_FudgedNamebox, whoFrame, false, false);
        StyleHelper.ApplyTextStyle(m_FudgedNamebox_labelStyle, whoText);

        quickMenu.OnRefreshStyle();
        quickMenu.GetComponent<RectTransform>().offsetMax = new Vector2(0, 8);

        m_OverrideCharactersPerSecond = 0;
        if (m_FudgedDialogueStyle.GetPropertyValueAsFloat(StylePropertyId.slow_cps, out float slow_cps))
        {
            m_OverrideCharactersPerSecond = (int)slow_cps;
        }

        whatText.characterSpacing = m_CharacterSpacing;
        var upperTextMaybe = whatText.transform.parent.GetComponent<TextMeshProUGUI>();
        if (upperTextMaybe)
        {
            upperTextMaybe.characterSpacing = m_CharacterSpacing;
        }
    }

    /// <summary>
    /// Write order is mode, state, two speakers, auto, speaker text, then the typewriter and
    /// commentary; Load reads in exactly this order. Null strings are written as empty.
    /// </summary>
    public override void Save(Stream stream, IFormatter formatter)
    {
        formatter.Serialize(stream, m_Mode);
        formatter.Serialize(stream, m_State);
        formatter.Serialize(stream, m_LastSpeaker ?? string.Empty);
        formatter.Serialize(stream, m_LastFocusedSpeaker ?? string.Empty);
        formatter.Serialize(stream, auto.isOn);
        formatter.Serialize(stream, whoText.text ?? string.Empty);

        tte.Save(stream, formatter);
        DeveloperCommentary.Save(stream, formatter);

    }

    /// <summary>
    /// Resets first, then reads in Save's order, restores visibility at once (Auto uses the saved
    /// state), and reads the typewriter and commentary last because the stream is read in sequence.
    /// </summary>
    public override void Load(Stream stream, IFormatter formatter)
    {
        ResetForNewGame();
        QuickMenuEnabled = true;
        m_Transition = null;

        m_Mode = (WindowManagerMode)formatter.Deserialize(stream);
        m_State = (WindowManagerState)formatter.Deserialize(stream);
        m_LastSpeaker = (string)formatter.Deserialize(stream);
        m_LastFocusedSpeaker = (string)formatter.Deserialize(stream);
        auto.isOn = (bool)formatter.Deserialize(stream);
        whoText.text = (string)formatter.Deserialize(stream);
        RefreshWhoVisibility();

        switch (m_Mode)
        {
            case WindowManagerMode.Hide:
                ImmediateHide();
                break;
            case WindowManagerMode.Show:
                ImmediateShow();
                break;
            case WindowManagerMode.Auto:
                if (m_State == WindowManagerState.Showing)
                {
                    ImmediateShow();
                }
                else
                {
                    ImmediateHide();
                }
                break;
            default:
                Debug.LogError("Invalid window manager mode serialised: " + m_Mode);
                break;
        }

        tte.Load(stream, formatter);
        DeveloperCommentary.Load(stream, formatter);
    }

    public void PreferenceChanged(PreferenceType pref, float value)
    {
        switch(pref)
        {
            case PreferenceType.TextSpeed:
                // The preference value is truncated to an int, e.g. 37.9 becomes 37.
                tte.DefaultCharactersPerSecond = (int)value;
                break;
            case PreferenceType.AutoForwardTime:
                // A new auto-forward time takes effect only while auto is on; otherwise the
                // typewriter's value is set to 0.
                tte.AutoForwardTime = auto.isOn ? value : 0;
                if (auto.isOn)
                {
                    tte.SetNewAutoForwardTime(value);
                }
                break;
            case PreferenceType.EnableContentWarnings:
                Renpy.CurrentContext.SetVariableFloat("persistent.content_warnings_enabled", value);
                break;
        }
    }
}
