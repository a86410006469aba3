/*
 * Connects Unity's legacy Input API and the EventSystem to the Ren'Py runtime, deciding each frame
 * which input modality (controller, keyboard, touch or mouse) is active. Process runs the base
 * module, then CheckInputModality, which polls connected joysticks about once a second and
 * switches modality by priority. It then feeds either the debug console or the EventSystem with
 * throttled move, submit and cancel events. One keyboard InputState and at most one joypad
 * InputState track the script-registered buttons in m_RequestedButtonStates, and GetButtonState
 * merges the two. Modality changes also drive the glyph tooltip text, cursor visibility and
 * ModalityChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RenPyParser;
using RenPyParser.AssetManagement;
using RenpyParser;
using static RenpyStandardProxyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

public class RenpyInputManager : StandaloneInputModule
{
    public delegate void OnModalityChanged(RenpyInputModality newModality);

    public enum ControllerType
    {
        Invalid,
        Keyboard,
        Xbox,
        PS,
        Switch,
        Generic
    }

    public enum GlyphType
    {
        Select,
        Back,
        FaceButton_Extra1,
        FaceButton_Extra2,
        QuickMenu,
        Login
    }

    /// <summary>
    /// A value type, so code that changes an entry in an InputState list must copy it out, modify
    /// it and write it back.
    /// </summary>
    public struct ButtonState
    {
        public int ButtonId;
        public string ButtonLookupName;
        public bool Pressed;
        public bool PressedThisFrame;
        public bool ReleasedThisFrame;
    }
    
    private class Controller
    {
        /// <summary>
        /// Hash of the joystick name this controller was created from; CheckConnectedControllers
        /// compares it against the name at the stored index to tell whether a different device now
        /// sits in that slot.
        /// </summary>
        public readonly int nameHash;
        public readonly ControllerType type;

        /// <summary>
        /// Prefix shared by every axis name below, for example "Xbox-" plus the platform prefix, so
        /// the submit axis becomes that prefix followed by "-Submit".
        /// </summary>
        public readonly string deviceAxis;
        public readonly string submitInputAxis;
        public readonly string cancelInputAxis;
        public readonly string horizontalInputAxis;
        public readonly string verticalInputAxis;

        public Controller(int inNameHash, ControllerType inType, string inDeviceAxis)
        {
            nameHash = inNameHash;
            type = inType;
            deviceAxis = inDeviceAxis;

            submitInputAxis = inDeviceAxis + "-Submit";
            cancelInputAxis = inDeviceAxis + "-Cancel";

            horizontalInputAxis = inDeviceAxis + "-Horizontal";
            verticalInputAxis = inDeviceAxis + "-Vertical";
        }
    }

    [Serializable]
    public class ControllerTooltip
    {
        /// <summary>
        /// Each serialized entry supplies the glyph strings for one controller type; RefreshTooltip
        /// and GetControllerGlyph use the first entry whose type matches.
        /// </summary>
        public ControllerType type;
        public string tooltipMenuNavigationGlyphs;
        public string tooltipSelectGlyphs;
        public string tooltipBackGlyphs;
        public string tooltipExtra1Glyphs;
        public string tooltipExtra2Glyphs;
        public string tooltipQuickMenuGlyphs;
        public string tooltipLoginGlyphs;
    }

    [Serializable]
    public class ControllerTooltipContext
    {
        /// <summary>
        /// Keys are matched against the current tooltip context; empty strings make RefreshTooltip
        /// leave out that segment.
        /// </summary>
        public RenpyInputTooltipContext Context;
        public string tooltipMenuNavigationString = "";
        public string tooltipSelectString = "";
        public string tooltipBackString = "";
        public string tooltipExtraString = "";
    }

    private class InputState
    {
        /// <summary>
        /// Device axis prefix put in front of every registered button name, so one logical button
        /// maps to a different Input Manager entry per device.
        /// </summary>
        private readonly string ButtonsPrefix;
        private List<ButtonState> m_Buttons;

        public static int GetButtonCode(string buttonName)
        {
            // The id is the string's hash code, so the same name always gives the same id, and it
            // is the key shared with m_RequestedButtonStates.
            return buttonName.GetHashCode();
        }

        public List<ButtonState> ButtonStates => m_Buttons;

        public InputState(string buttonPrefix)
        {
            ButtonsPrefix = buttonPrefix;
            m_Buttons = new List<ButtonState>();
        }

        public void AddButtonToCheck(int buttonId, string buttonLookupName)
        {
            ButtonState bs;
            // A button that is already registered is skipped, so each id appears at most once in
            // the list.
            if (GetButtonState(buttonId, out bs))
            {
                return;
            }

            // The stored lookup name is prefix, dash, name; with prefix "Keyboard-P" and name
            // "Skip" Unity is polled for "Keyboard-P-Skip".
            m_Buttons.Add(new ButtonState
            {
                ButtonId = buttonId,
                ButtonLookupName = ButtonsPrefix + "-" + buttonLookupName,
                Pressed = false,
                PressedThisFrame = false,
            });
        }


        public void RemoveButtonToCheck(int buttonId)
        {
            // Removes only the first match, which is enough because AddButtonToCheck never adds a
            // duplicate id.
            int idx = -1;
            for (int i = 0; i < m_Buttons.Count; ++i)
            {
                if (buttonId == m_Buttons[i].ButtonId)
                {
                    idx = i;
                    break;
                }
            }

            if (idx != -1)
            {
                m_Buttons.RemoveAt(idx);
            }
        }


        public void UpdateRegisteredInputs()
        {
            // Must run once per frame after Unity updates input, since the this-frame flags are
            // only true on the frame the edge happened.
            for (int i = 0; i < m_Buttons.Count; ++i)
            {
                ButtonState bs = m_Buttons[i];
                bs.Pressed = Input.GetButton(bs.ButtonLookupName);
                bs.PressedThisFrame = Input.GetButtonDown(bs.ButtonLookupName);
                bs.ReleasedThisFrame = Input.GetButtonUp(bs.ButtonLookupName);
                // Writing the modified copy back is required because ButtonState is a struct.
                m_Buttons[i] = bs;
            }
        }

        public bool GetButtonState(int id, out ButtonState buttonState)
        {
            for (int i = 0; i < m_Buttons.Count; ++i)
            {
                if (id == m_Buttons[i].ButtonId)
                {
                    buttonState = m_Buttons[i];
                    return true;
                }
            }

            // On a miss the out value is a default state with every flag false.
            buttonState = new ButtonState();
            return false;
        }
    }

    private class DialogActionOK : IScreenAction
    {
        public void Execute()
        {
            // Hides the disconnect popup when its OK button is used.
            RenpyScreenManager.Instance.RequestHideScreen(RenpyScreenID.ControllerDisconnectedScreen);
        }
    }

    private const int k_InvalidControllerIndex = -1;
    /// <summary>
    /// Seconds between joystick scans in CheckConnectedControllers.
    /// </summary>
    private const float k_TimeBetweenControllerChecks = 1.0f;

    public event OnModalityChanged ModalityChangedEvent;

    /// <summary>
    /// The most recently awoken manager; Awake deactivates any previous one before replacing it.
    /// </summary>
    private static RenpyInputManager s_ActiveInstance;
    private static bool s_CallbacksInitialised;
    protected RenpyInputModality m_CurrentInputModality;

    public static RenpyInputManager Instance => s_ActiveInstance;
    public RenpyInputModality CurrentInputModality => m_CurrentInputModality;

    /// <summary>
    /// True for Mouse or Touch only; Controller and Keyboard are covered by the next property.
    /// </summary>
    public bool CurrentInputModalityIsMouseOrTouch => m_CurrentInputModality == RenpyInputModality.Mouse ||
                                                      m_CurrentInputModality == RenpyInputModality.Touch;

    public bool CurrentInputModalityIsKeyboardOrController =>
        m_CurrentInputModality == RenpyInputModality.Keyboard || m_CurrentInputModality == RenpyInputModality.Controller;

    public TMPro.TMP_SpriteAsset SpriteAsset => TooltipTextObject.spriteAsset;

    public TMPro.TextMeshProUGUI TooltipTextObject;

    protected Vector2 m_PreviousMousePosition = Vector2.zero;
    private float m_LastTimeCheckedControllers = -999.0f;

    //Keep track of the joysticks and keyboard in the inputmanagers so I can have different mechanics for types of input
    private int m_ActiveJoypadControllerIndex = k_InvalidControllerIndex;
    /// <summary>
    /// Stays null when no recognised joypad is connected; the axis-name helpers read it for every
    /// modality other than Keyboard, so callers check for null first.
    /// </summary>
    private Controller m_ActiveJoypadController;
    /// <summary>
    /// Created in the field initializer so the keyboard axis names exist before the constructor
    /// builds the keyboard input state.
    /// </summary>
    private Controller m_KeyboardController = CreateControllerFromDeviceName("Keyboard");

    // Quickly fix inputs for now, one keyboard and one joystick.
    private InputState m_ActiveJoypadInputState;
    /// <summary>
    /// Always present; the joypad state is rebuilt or nulled as devices come and go.
    /// </summary>
    private InputState m_KeyboardControllerState;
    /// <summary>
    /// Master list of script-requested buttons, id to plain name; every InputState is brought in
    /// line with it through UpdateAddedButtons and UpdateRemovedButtons.
    /// </summary>
    public Dictionary<int, string> m_RequestedButtonStates = new Dictionary<int, string>();

    /// <summary>
    /// When false, the keyboard submit button no longer counts as input that switches modality to
    /// Keyboard.
    /// </summary>
    private bool m_SubmitInputAllowedToChangeModality = true;

    public List<ControllerTooltip> TooltipsList = new List<ControllerTooltip>();
    public List<ControllerTooltipContext> TooltipContexts = new List<ControllerTooltipContext>();

    private ControllerType m_LastTooltipControllerType;
    private RenpyInputTooltipContext m_CurrentTooltipContext;

    private DialogActionOK m_DialogOK = new DialogActionOK();

    /// <summary>
    /// Starts at -1 so the timer check in CheckInputModality passes until IgnoreMouseMovement sets
    /// a real duration.
    /// </summary>
    private float timeToIgnoreMouseMovement = -1;
    private float ignoreMouseTimer = 0;
    
    public bool SubmitInputDetected => m_SubmitInputDetected;
    public bool CancelInputDetected => m_CancelInputDetected;
    
    //Previous move action counter, we want to count to see if we can do diagonal navigation in Ren'Py
    private float m_RenpyPrevActionTime;
    /// <summary>
    /// Last move vector that produced an event, compared by dot product to tell a held direction
    /// from a changed one.
    /// </summary>
    private Vector2 m_RenpyLastMoveVector;
    private MoveDirection m_RenpyNewMoveDirection;
    /// <summary>
    /// Number of move events sent in the current held direction; a value of 1 selects the longer
    /// repeat delay in GetMoveEvent.
    /// </summary>
    private int m_RenpyConsecutiveMoveCount;
    public MoveDirection NewMoveDirection => m_RenpyNewMoveDirection;

    //Used by input override system as input MoveDirection seems to always return None
    private bool m_SubmitInputDetected;
    /// <summary>
    /// Both flags are cleared at the start of each ProcessEventSystemInput and stay valid until the
    /// next one.
    /// </summary>
    private bool m_CancelInputDetected;

    private Vector2 m_NormalizedMousePosition;

    private static TMPro.TMP_SpriteAsset s_SpriteAsset;
    private static AssetBundle s_ToolTipBundle;

    public RenpyInputManager()
    {
        // Keyboard is the starting modality until CheckInputModality sees other input.
        m_CurrentInputModality = RenpyInputModality.Keyboard;

        m_KeyboardControllerState = new InputState(m_KeyboardController.deviceAxis);
    }


    public ControllerType GetControllerType()
    {
        if (m_ActiveJoypadController == null)
        {
            return ControllerType.Invalid;
        }

        return m_ActiveJoypadController.type;
    }

    public Vector2 GetNormalizedMousePosition()
    {
        // Divides by the screen size, so on a 1920x1080 screen a mouse at (960, 540) gives (0.5,
        // 0.5); the result is stored in a reused field.
        m_NormalizedMousePosition.x = (float) Input.mousePosition.x / (float) UnityEngine.Screen.width;
        m_NormalizedMousePosition.y = (float) Input.mousePosition.y / (float) UnityEngine.Screen.height;
        return m_NormalizedMousePosition;
    }


    /// <summary>
    /// These virtual wrappers let a subclass supply touch, key, mouse and axis data instead of the
    /// Input class.
    /// </summary>
    protected virtual int GetTouchCount()
    {
        return Input.touchCount;
    }

    protected virtual bool IsKeyDown(KeyCode key)
    {
        return Input.GetKeyDown(key);
    }

    protected virtual Vector2 GetMousePosition()
    {
        return Input.mousePosition;
    }

    protected virtual float GetAxisRaw(string axisName)
    {
        return Input.GetAxisRaw(axisName);
    }

    /// <summary>
    /// This should be used carefully as it could block any intentional input modality change by the user (e.g., user sees any widget as focused next frame, does not examine the screen and thinks it can take input on mouse or keyboard/controller)
    /// </summary>
    public void PreventSubmitFromChangingModality(bool Prevent)
    {
        // Stores the inverse, so passing true stops the keyboard submit button from switching
        // modality.
        m_SubmitInputAllowedToChangeModality = !Prevent;
    }

    public void ResetActiveInstance()
    {
        var currentModality = s_ActiveInstance.m_CurrentInputModality;

        if (s_ActiveInstance != null)
        {
            throw new Exception("Should only call RenpyInputManager.ResetActiveInstance when we've left DDLC to the Launcher'");
        }

        // Becomes the active instance again and reapplies the earlier modality, which updates the
        // tooltip and cursor.
        s_ActiveInstance = this;
        s_ActiveInstance.SetCurrentInputModality(currentModality);
    }

    private void Awake()
    {
        if (s_ActiveInstance != null)
        {
            // Only one manager stays live: the earlier instance's game object is turned off rather
            // than destroyed.
            s_ActiveInstance.gameObject.SetActive(false);
        }

        s_ActiveInstance = this;

        const string bundleBaseName = "desktopphone";
        string platform = PathHelpers.GetPlatformForAssetBundles(Application.platform).ToLower();

        // The bundle and sprite asset are static, so they are loaded once and reused by later
        // instances.
        if (!s_ToolTipBundle)
        {
            s_ToolTipBundle = ActiveAssetBundles.PerformLoadBundle(bundleBaseName + "_controllers");
            if (s_ToolTipBundle)
            {
                // The asset path is built from the bundle base name and the lowercased platform
                // name.
                s_SpriteAsset = s_ToolTipBundle.LoadAsset<TMPro.TMP_SpriteAsset>("Assets/DDLC/art/gui/controllers/" + bundleBaseName + "_controllers/" + platform + "_Controllers.asset");
            }
        }

        if (s_SpriteAsset != null && TooltipTextObject != null)
        {
            // Gives the tooltip text the sprite asset that holds the glyph sprites.
            TooltipTextObject.spriteAsset = s_SpriteAsset;
        }

        // Seeding the previous position stops the first frame from seeing a large jump and
        // switching to Mouse.
        m_PreviousMousePosition = GetMousePosition();
        m_LastTooltipControllerType = ControllerType.Invalid;

        if (TooltipTextObject)
        {
            //Ensure tooltip is not active at start
            TooltipTextObject.gameObject.SetActive(false);
        }

        // Calls the base module's Awake after the tooltip setup.
        base.Awake();
    }

    public override bool IsModuleSupported()
    {
        // Always reports support and activation so this module is used whatever the platform.
        return true;
    }

    public override bool ShouldActivateModule()
    {
        return true;
    }

    //Specific button function to Ren'Py, this handles adding buttons to the buttons to check list and updates inputs for them.
    public int AddButtonToCheck(string buttonLookupName)
    {
        // The name is recorded once in the master list, then pushed into both input states; the
        // joypad state is skipped while no joypad is present.
        int buttonCode = InputState.GetButtonCode(buttonLookupName);
        if (!m_RequestedButtonStates.ContainsKey(buttonCode))
        {
            m_RequestedButtonStates.Add(buttonCode, buttonLookupName);
        }

        UpdateAddedButtons(m_ActiveJoypadInputState);
        UpdateAddedButtons(m_KeyboardControllerState);
        // The returned code is the id to pass to GetButtonState and RemoveButtonToCheck.
        return buttonCode;
    }

    public void RemoveButtonToCheck(int buttonId)
    {
        // Removing an unknown id does nothing; the sync passes then drop every tracked button
        // missing from the master list.
        m_RequestedButtonStates.Remove(buttonId);
        UpdateRemovedButtons(m_ActiveJoypadInputState);
        UpdateRemovedButtons(m_KeyboardControllerState);
    }

    private void UpdateAddedButtons(InputState inputMethodState)
    {
        if (inputMethodState == null)
        {
            return;
        }

        foreach (var request in m_RequestedButtonStates)
        {
            // Each request is offered to the state, which ignores ids it already tracks, so
            // calling this repeatedly is harmless.
            int buttonCode = request.Key;
            var buttonName = request.Value;
            inputMethodState.AddButtonToCheck(buttonCode, buttonName);
        }
    }

    private void UpdateRemovedButtons(InputState inputMethodState)
    {
        if (inputMethodState == null)
        {
            return;
        }

        var buttonStates = inputMethodState.ButtonStates;
        int i = 0;
        // The index only advances when a button is kept, because removal shifts the next entry
        // into the current slot.
        while (i < buttonStates.Count)
        {
            int buttonCode = buttonStates[i].ButtonId;
            if (m_RequestedButtonStates.ContainsKey(buttonCode))
            {
                ++i;
                continue;
            }

            inputMethodState.RemoveButtonToCheck(buttonCode);
        }
    }

    public bool GetButtonState(int buttonId, out ButtonState buttonState)
    {
        bool ret = false;
        // Buttons that were never requested, or have been removed, report failure and an all-false
        // state.
        if (!m_RequestedButtonStates.ContainsKey(buttonId))
        {
            buttonState = new ButtonState();
            return ret;
        }

        bool keyboardSucceeded = m_KeyboardControllerState.GetButtonState(buttonId, out var keyboardState);
        var joyBtnStates = new ButtonState();
        // The joypad side only counts when a joypad is connected and its state tracks the button.
        bool joyPadSucceeded = m_ActiveJoypadController != null && m_ActiveJoypadInputState != null &&
            m_ActiveJoypadInputState.GetButtonState(buttonId, out joyBtnStates);

        if (keyboardSucceeded && !joyPadSucceeded)
        {
            buttonState = keyboardState;
        }
        else if (!keyboardSucceeded && joyPadSucceeded)
        {
            buttonState = joyBtnStates;
        }
        else
        {
            //bool is pressed?
            var tempButtonState = keyboardState;
            // From here both devices reported (or neither did); Pressed is true if either device
            // holds the button.
            tempButtonState.Pressed = keyboardState.Pressed || joyBtnStates.Pressed;

            //combine pressthisframe. keyboard get priority as there is some odd input glitch with both keyboard and controller
            if (tempButtonState.Pressed)
            {
                //ugh we don't want PressedThisFrame to equal true when button pressed on frame 10, false frame 11, true frame 12, and only 11 is the other initial true..   
                if (keyboardState.Pressed && joyBtnStates.Pressed)
                {
                    // When both devices hold the button, it counts as newly pressed only if both
                    // pressed it this frame, so a press on one device while the other is already
                    // held does not give a new press.
                    tempButtonState.PressedThisFrame = keyboardState.PressedThisFrame && joyBtnStates.PressedThisFrame;
                }
                else
                {
                    // With one device holding the button, its own new press is used, since the
                    // other device's flag is false.
                    tempButtonState.PressedThisFrame = keyboardState.PressedThisFrame || joyBtnStates.PressedThisFrame;
                }
                tempButtonState.ReleasedThisFrame = false;
            }
            else
            {
                tempButtonState.PressedThisFrame = false;
                // Released this frame only when neither device still holds it; for example
                // keyboard released while pad still held gives Pressed true and ReleasedThisFrame
                // false.
                tempButtonState.ReleasedThisFrame = keyboardState.ReleasedThisFrame || joyBtnStates.ReleasedThisFrame;
            }

            buttonState = tempButtonState;
        }
        // Succeeds if either device tracks the button.
        ret = keyboardSucceeded | joyPadSucceeded;

        return ret;
    }


    public override void Process()
    {
        // Standard module processing runs first; modality detection and the Ren'Py-specific
        // handling follow in the same frame.
        base.Process();

        CheckInputModality();
        // While the debug console is open, input goes only to it and the EventSystem path is
        // skipped.
        if (Renpy.IsInitialized() && Renpy.DebugConsole != null && Renpy.DebugConsole.Active)
        {
            ProcessDebugConsoleInput();
        }
        else
        {
            ProcessEventSystemInput();
        }
    }

    public bool CheckUnhandledClickOrSubmit(GameObject ignoreObject = null)
    {
        // Reads the submit flag from the last ProcessEventSystemInput, so it reports submit when
        // nothing (or only ignoreObject) is selected.
        if (SubmitInputDetected && (eventSystem.currentSelectedGameObject == null || eventSystem.currentSelectedGameObject == ignoreObject))
        {
            return true;
        }

        // A left mouse release that is not over any UI element counts as an unhandled click.
        if (CurrentInputModality == RenpyInputModality.Mouse && Input.GetMouseButtonUp(0) && !eventSystem.IsPointerOverGameObject() )
        {
            return true;
        }

        // Only the first touch is checked, and only on the frame it began.
        if (CurrentInputModality == RenpyInputModality.Touch && Input.touchCount > 0 && Input.touches[0].phase == TouchPhase.Began && !eventSystem.IsPointerOverGameObject(Input.touches[0].fingerId))
        {
            return true;
        }

        return false;
    }

    public bool InputRegisteredOnModality(RenpyInputModality modality)
    {
        // Controller input cannot be read without an active joypad, and the axis-name helpers
        // would have no controller to use.
        if (modality == RenpyInputModality.Controller && m_ActiveJoypadController == null)
        {
            return false;
        }

        var moveVector = GetRawMoveVector(modality);
        // A squared magnitude above 0.1 means a stick or key movement above roughly 0.32.
        if (moveVector.SqrMagnitude() > 0.1f)
        {
            return true;
        }

        // Keyboard submit can be blocked by PreventSubmitFromChangingModality; submit on other
        // modalities always counts.
        if (m_SubmitInputAllowedToChangeModality || modality != RenpyInputModality.Keyboard)
        {
            if (input.GetButtonDown(GetInputAxisNameForSubmit(modality)))
            {
                return true;
            }
        }

        if (input.GetButtonDown(GetInputAxisNameForCancel(modality)))
        {
            return true;
        }

        // The quick-menu axis comes from GetCurrentAxis, so it is the joypad's axis (or
        // "Generic-Windows") whatever modality is being tested.
        if (input.GetButtonDown(GetInputAxisNameForQuickMenu()))
        {
            return true;
        }

        return false;
    }
    
    public void Update()
    {
        // Counts up every frame; CheckInputModality compares it with the ignore duration.
        ignoreMouseTimer += Time.deltaTime;
    }

    public void IgnoreMouseMovement(float timeToIgnore)
    {
        // Restarts the timer, so mouse movement cannot switch modality for the next timeToIgnore
        // seconds.
        timeToIgnoreMouseMovement = timeToIgnore;
        ignoreMouseTimer = 0;
    }

    private void CheckInputModality()
    {
        // The joystick scan runs first so a device that was just connected or removed is taken
        // into account.
        CheckConnectedControllers();

        // Checks run in priority order: controller, then keyboard, then touch, then held left
        // mouse button, then mouse movement; only the first match changes modality.
        if (InputRegisteredOnModality(RenpyInputModality.Controller))
        {
            SetCurrentInputModality(RenpyInputModality.Controller);
        }
        else if (InputRegisteredOnModality(RenpyInputModality.Keyboard))
        {
            SetCurrentInputModality(RenpyInputModality.Keyboard);
        }
        else if (GetTouchCount() > 0)
        {
            SetCurrentInputModality(RenpyInputModality.Touch);
        }
        else if (Input.GetMouseButton(0))
        {
            SetCurrentInputModality(RenpyInputModality.Mouse);
        }
        else if (input.mousePresent)
        {
            const float sensitivity = 2f;
            var mousePosition = GetMousePosition();
            // The mouse must move more than 2 pixels (squared distance above 4) and the ignore
            // window must have passed.
            if ((m_PreviousMousePosition - mousePosition).sqrMagnitude > sensitivity * sensitivity && ignoreMouseTimer > timeToIgnoreMouseMovement)
            {
                SetCurrentInputModality(RenpyInputModality.Mouse);
            }

            // The previous position is only updated in this branch, on frames where no earlier
            // check matched.
            m_PreviousMousePosition = mousePosition;
        }
    }

    public void SetTooltipContext(RenpyInputTooltipContext context)
    {
        // The context is stored even for mouse or touch, so a later switch to keyboard or
        // controller shows the right tooltip.
        m_CurrentTooltipContext = context;

        if (m_CurrentInputModality == RenpyInputModality.Keyboard || m_CurrentInputModality == RenpyInputModality.Controller)
        {
            if (RefreshTooltip())
            {
                if (TooltipTextObject != null)
                {
                    TooltipTextObject.gameObject.SetActive(true);
                }
            }
            else if (TooltipTextObject != null)
            {
                TooltipTextObject.gameObject.SetActive(false);
            }
        }
    }

    private bool RefreshTooltip()
    {
        ControllerTooltipContext context = null;
        // The first context entry with a matching key is used.
        foreach (var c in TooltipContexts)
        {
            if (c.Context == m_CurrentTooltipContext)
            {
                context = c;
                break;
            }
        }

        if (context != null)
        {
            ControllerType controllerType;
            // Keyboard modality uses keyboard glyphs; any other modality needs an active joypad to
            // choose glyphs, or the tooltip is hidden.
            if (m_CurrentInputModality == RenpyInputModality.Keyboard)
            {
                controllerType = ControllerType.Keyboard;
            }
            else if (m_ActiveJoypadController != null)
            {
                controllerType = m_ActiveJoypadController.type;
            }
            else
            {
                return false;
            }

            foreach (var controllerTooltip in TooltipsList)
            {
                if (controllerTooltip.type == controllerType)
                {
                    if (TooltipTextObject != null)
                    {
                        // Segments are added in order navigation, select, back, extra, each as
                        // glyphs, a space and the localised string, with five spaces after the
                        // first two.
                        TooltipTextObject.text = "";

                        if (!string.IsNullOrEmpty(context.tooltipMenuNavigationString))
                        {
                            TooltipTextObject.text += controllerTooltip.tooltipMenuNavigationGlyphs + " " + Renpy.Text.GetLocalisedString(context.tooltipMenuNavigationString, LocalisedStringPostProcessing.None) + "     ";
                        }

                        if (!string.IsNullOrEmpty(context.tooltipSelectString))
                        {
                            TooltipTextObject.text = TooltipTextObject.text + controllerTooltip.tooltipSelectGlyphs + " " + Renpy.Text.GetLocalisedString(context.tooltipSelectString, LocalisedStringPostProcessing.None) + "     ";
                        }

                        if (!string.IsNullOrEmpty(context.tooltipBackString))
                        {
                            TooltipTextObject.text = TooltipTextObject.text + controllerTooltip.tooltipBackGlyphs + " " + Renpy.Text.GetLocalisedString(context.tooltipBackString, LocalisedStringPostProcessing.None);
                        }

                        if (!string.IsNullOrEmpty(context.tooltipExtraString))
                        {
                            // The extra segment is shown with the quick-menu glyphs, not the
                            // Extra1 or Extra2 glyphs.
                            TooltipTextObject.text = TooltipTextObject.text + controllerTooltip.tooltipQuickMenuGlyphs + " " + Renpy.Text.GetLocalisedString(context.tooltipExtraString, LocalisedStringPostProcessing.None);
                        }
                    }

                    m_LastTooltipControllerType = controllerType;
                    // Returns true only when both a context and a tooltip entry for this
                    // controller type were found.
                    return true;
                }
            }
        }

        return false;
    }

    public string GetControllerGlyph(GlyphType type)
    {
        ControllerType controllerType;
        // Unlike RefreshTooltip, Mouse also maps to keyboard glyphs; Touch falls through to the
        // joypad type when one is connected.
        if (m_CurrentInputModality == RenpyInputModality.Keyboard || m_CurrentInputModality == RenpyInputModality.Mouse)
        {
            controllerType = ControllerType.Keyboard;
        }
        else if (m_ActiveJoypadController != null)
        {
            controllerType = m_ActiveJoypadController.type;
        }
        else
        {
            // With no usable controller type, or no matching tooltip entry, an empty string is
            // returned.
            return "";
        }

        foreach (var controllerTooltip in TooltipsList)
        {
            if (controllerTooltip.type == controllerType)
            {
                switch (type)
                {
                    case GlyphType.Select: return controllerTooltip.tooltipSelectGlyphs;
                    case GlyphType.Back: return controllerTooltip.tooltipBackGlyphs;
                    case GlyphType.FaceButton_Extra1: return controllerTooltip.tooltipExtra1Glyphs;
                    case GlyphType.FaceButton_Extra2: return controllerTooltip.tooltipExtra2Glyphs;
                    case GlyphType.QuickMenu: return controllerTooltip.tooltipQuickMenuGlyphs;
                    case GlyphType.Login: return controllerTooltip.tooltipLoginGlyphs;
                    default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }
        }

        return "";
    }

    private void SetCurrentInputModality(RenpyInputModality modality)
    {
        // The event fires only on a real change, but the tooltip and cursor below are refreshed on
        // every call.
        if (m_CurrentInputModality != modality)
        {
            m_CurrentInputModality = modality;

            ModalityChangedEvent?.Invoke(modality);
        }

        // The tooltip is only shown for keyboard or controller, and only after Ren'Py is
        // initialised; otherwise it is hidden.
        if (Renpy.IsInitialized() && (modality == RenpyInputModality.Keyboard || modality == RenpyInputModality.Controller))
        {
            if (RefreshTooltip())
            {
                if (TooltipTextObject != null)
                {
                    TooltipTextObject.gameObject.SetActive(true);
                }
            }
            else if (TooltipTextObject != null)
            {
                TooltipTextObject.gameObject.SetActive(false);
            }
        }
        else if (TooltipTextObject != null)
        {
            TooltipTextObject.gameObject.SetActive(false);
        }

        // The cursor is shown for Mouse only; touch, keyboard and controller hide it.
        if (modality == RenpyInputModality.Mouse)
        {
            Cursor.visible = true;
        }
        else
        {
            Cursor.visible = false;
        }
    }

    public string GetCurrentAxis()
    {
        if (m_ActiveJoypadController == null)
        {
            // Fallback axis prefix used when no joypad is connected.
            return "Generic-Windows";
        }

        return m_ActiveJoypadController.deviceAxis;
    }

    private void CheckConnectedControllers()
    {
        //Query for we pad amount of updates/frames (Every 1s). We don't need to check this too often
        float time = Time.time;
        // Scans run at most once per k_TimeBetweenControllerChecks seconds of game time.
        if (time - m_LastTimeCheckedControllers < k_TimeBetweenControllerChecks)
        {
            return;
        }

        m_LastTimeCheckedControllers = time;

        string[] joystickNames = Input.GetJoystickNames();

        //Check if previous joystick has been disconnected
        if (m_ActiveJoypadController != null && (m_ActiveJoypadControllerIndex >= joystickNames.Length || m_ActiveJoypadController.nameHash != joystickNames[m_ActiveJoypadControllerIndex].GetHashCode()))
        {
            // The joypad is dropped when its slot no longer exists or now holds a device with a
            // different name.
            m_ActiveJoypadController = null;
            m_ActiveJoypadInputState = null;
            m_ActiveJoypadControllerIndex = k_InvalidControllerIndex;

            // Display popup if this happened while playing with a controller
            if (CurrentInputModality == RenpyInputModality.Controller)
            {
                // A popup is shown only if the player was using the controller when it went away.
                OpenControllerDisconnectedDialog();
            }
        }

        //Check if we have a new (first) joystick plugged in.
        if (m_ActiveJoypadController == null)
        {
            // Empty names, and names CreateControllerFromDeviceName does not accept, are skipped,
            // and the first usable joystick is taken.
            for (int i = 0; i < joystickNames.Length; ++i)
            {
                string controllerName = joystickNames[i];
                if (string.IsNullOrEmpty(controllerName))
                {
                    continue;
                }

                m_ActiveJoypadController = CreateControllerFromDeviceName(controllerName);
                if (m_ActiveJoypadController != null)
                {
                    m_ActiveJoypadInputState = new InputState(m_ActiveJoypadController.deviceAxis);
                    m_ActiveJoypadControllerIndex = i;
                    // The new joypad state is filled with every button already requested, so
                    // earlier registrations work on it at once.
                    UpdateAddedButtons(m_ActiveJoypadInputState);

                    if (CurrentInputModality != RenpyInputModality.Controller)
                    {
                        // If the player is not on Controller modality the new device is kept
                        // without changing modality.
                        break;
                    }

                    SetCurrentInputModality(RenpyInputModality.Controller);
                    return;
                }
            }
        }
    }

    private static Controller CreateControllerFromDeviceName(string deviceName)
    {
        ControllerType controllerType = ControllerType.Invalid;
        string controllerPrefix = "";

        if (deviceName == "Keyboard")
        {
            controllerType = ControllerType.Keyboard;
            controllerPrefix = "Keyboard";
        }
        else
        {
            // Console platforms pick the type from the platform alone; desktop platforms and
            // editors look at the device name; any other platform leaves the type Invalid.
            switch (Application.platform)
            {
                case RuntimePlatform.PS4:
                    controllerType = ControllerType.PS;
                    controllerPrefix = "PS4";
                    break;
                case RuntimePlatform.XboxOne:
                    controllerType = ControllerType.Xbox;
                    controllerPrefix = "Xbox";
                    break;
                case RuntimePlatform.Switch:
                    controllerType = ControllerType.Switch;
                    controllerPrefix = "Switch";
                    break;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                {
                    if (deviceName.Contains("Xbox"))
                    {
                        controllerType = ControllerType.Xbox;
                        controllerPrefix = "Xbox";
                    }
                    else if (deviceName == "Wireless Controller" || deviceName.Contains("Sony"))
                    {
                        controllerType = ControllerType.PS;
                        controllerPrefix = "DualShock";
                    }
                    else if (deviceName == "Pro Controller")
                    {
                        // This name is rejected, so the scan moves on to the next joystick.
                        controllerType = ControllerType.Invalid;
                    }
                    else
                    {
                        controllerType = ControllerType.Generic;
                        controllerPrefix = "Generic";
                    }

                    break;
                }
            }
        }

        if (controllerType != ControllerType.Invalid)
        {
            string platformPrefix = PathHelpers.GetPlatformForAssetBundles(Application.platform);
            // The device axis is the controller prefix, a dash and the asset-bundle platform name,
            // for example "DualShock-" followed by that platform name.
            return new Controller(deviceName.GetHashCode(), controllerType, controllerPrefix + "-" + platformPrefix);
        }

        return null;
    }


    //This is for when we play DDLC, we use the EventSystem which has many inputs that are covered by Ren'Py by default. 
    private void ProcessEventSystemInput()
    {
        //by default I just forward the input state querying while in some menus. Other input query's are still conducted, better to split input later.
        m_SubmitInputDetected = false;
        // Flags are cleared first so they only report presses from this frame.
        m_CancelInputDetected = false;
        m_RenpyNewMoveDirection = MoveDirection.None;

        //used to DEBUG certain inputs
        bool bForceShowDebugInput = false;

        //First try to get input events from the controller or keyboard
        if (m_CurrentInputModality == RenpyInputModality.Controller && m_ActiveJoypadController != null || m_CurrentInputModality == RenpyInputModality.Keyboard)
        {
            // A local flag set to false, so only the else branch runs as written.
            if (bForceShowDebugInput)
            {
                if (input.GetButtonDown("Xbox-XBoxOne-AnyUserConfirm"))
                {
                    m_SubmitInputDetected = true;
                    SendSubmitEventToSelectedObject();
                    m_SubmitInputDetected = false;
                }
            }
            else
            {
                if (input.GetButtonDown(GetInputAxisNameForSubmit(m_CurrentInputModality)))
                {
                    m_SubmitInputDetected = true;
                }

                if (input.GetButtonDown(GetInputAxisNameForCancel(m_CurrentInputModality)))
                {
                    m_CancelInputDetected = true;
                }

                if (eventSystem.sendNavigationEvents)
                {
                    // A move event goes to the selected object first; submit and cancel are sent
                    // only when the move was not used.
                    if (!SendMoveEventToSelectedObject())
                    {
                        SendSubmitEventToSelectedObject();
                    }
                }
            }
        }

        if (!bForceShowDebugInput)
        {
            // Registered buttons are polled after navigation, so GetButtonState reflects this
            // frame's input.
            if (m_ActiveJoypadInputState != null)
            {
                m_ActiveJoypadInputState.UpdateRegisteredInputs();
            }

            if (m_KeyboardControllerState != null)
            {
                m_KeyboardControllerState.UpdateRegisteredInputs();
            }
        }
    }

    public bool SubmitInputDetectedOnKeyboard()
    {
        // Checks the keyboard submit axis whatever the current modality.
        return input.GetButtonDown(GetInputAxisNameForSubmit(RenpyInputModality.Keyboard));
    }

    private void ProcessDebugConsoleInput()
    {
        // Only controller input is forwarded to the console; keyboard input is not routed through
        // this method.
        if (m_CurrentInputModality == RenpyInputModality.Controller && m_ActiveJoypadController != null)
        {
            if (input.GetButtonDown(GetInputAxisNameForSubmit(m_CurrentInputModality)))
            {
                //Send submit to debug console! Magic
                Renpy.DebugConsole.Submit();
            }


            //Handle Move input! Oh yeah. 
            AxisEventData axisEventData = GetMoveEvent();
            // Moves use the same throttling as menu navigation, and only real directions reach the
            // console.
            if (axisEventData != null && axisEventData.moveDir != MoveDirection.None)
            {
                Renpy.DebugConsole.Move(axisEventData);
            }
        }
    }

    //This was taken from 2017.3 implementation of the EventSystem's send submit and modified a little for 2017.2
    protected bool SendSubmitEventToSelectedObject()
    {
        // With nothing selected no event is sent and false is returned.
        if (eventSystem.currentSelectedGameObject == null)
        {
            return false;
        }

        var data = GetBaseEventData();
        // Submit and cancel are sent separately, so both can reach the same object in one frame.
        if (m_SubmitInputDetected)
        {
            ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.submitHandler);
        }

        if (m_CancelInputDetected)
        {
            ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.cancelHandler);
        }

        // Reports whether any handler marked the event as used.
        return data.used;
    }

    private Vector2 GetRawMoveVector(RenpyInputModality modality)
    {
        string horizontalAxisName = GetInputAxisNameForHorizontal(modality);
        string verticalAxisName = GetInputAxisNameForVertical(modality);

        Vector2 rawMoveVector = Vector2.zero;

        // Axis names depend on the modality, so a Controller query needs an active joypad.
        rawMoveVector.x = input.GetAxisRaw(horizontalAxisName);
        rawMoveVector.y = input.GetAxisRaw(verticalAxisName);

        //Sharper results for joystick and input, call button down if joystick reached 1.0f rather than checking while held at 1.0f
        if (input.GetButtonDown(horizontalAxisName))
        {
            // On the frame the axis first acts as a button press, a partial value is snapped to -1
            // or 1; for example 0.4 becomes 1.
            if (rawMoveVector.x < 0)
            {
                rawMoveVector.x = -1f;
            }

            if (rawMoveVector.x > 0)
            {
                rawMoveVector.x = 1f;
            }
        }

        if (input.GetButtonDown(verticalAxisName))
        {
            if (rawMoveVector.y < 0)
            {
                rawMoveVector.y = -1f;
            }

            if (rawMoveVector.y > 0)
            {
                rawMoveVector.y = 1f;
            }
        }

        return rawMoveVector;
    }

    //Updated GetAxis event with 2017.3 implementation of 2 directions & modified to work with Ren'pys button names.
    protected bool SendMoveEventToSelectedObject()
    {
        // A null event means no input or throttled input, and is reported as not used.
        var axisEventData = GetMoveEvent();
        if (axisEventData == null)
        {
            return false;
        }

        if (axisEventData.moveDir != MoveDirection.None)
        {
            ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, axisEventData, ExecuteEvents.moveHandler);
        }

        return axisEventData.used;
    }

    //For renpy we get Horizontal or Vertical input depending on the type of controller connected/input style. We also need to check for both axis input so diagonal movement and counters are handled
    //Also only 1 input is needed for vertical or horizontal as we can quickly switch to diagonal movement by pressing both buttons. Having way for both of them to register is more important.
    private AxisEventData GetMoveEvent()
    {
        // Unscaled time keeps menu navigation working while game time is paused or scaled.
        float curTime = Time.unscaledTime;

        Vector2 rawMoveVector = GetRawMoveVector(m_CurrentInputModality);
        if (Mathf.Approximately(rawMoveVector.x, 0.0f) && Mathf.Approximately(rawMoveVector.y, 0f))
        {
            //No input
            m_RenpyConsecutiveMoveCount = 0;
            // Letting go of all input resets the counter, so the next press starts with a full
            // first move.
            return null;
        }

        //WARNING: Hard coded value of > 0 for Dot input :(
        bool sameAsLastInput = Vector2.Dot(rawMoveVector, m_RenpyLastMoveVector) > 0;
        // A positive dot product means the new direction is within 90 degrees of the last one,
        // which counts as the same held input.
        if (sameAsLastInput && m_RenpyConsecutiveMoveCount == 1)
        {
            //Button hold, we check if the time in between input button presses is less than the repeat delay. If we do not return null here, button is held down (longer time in between for first move) or move action countdown is skipped which makes navigation more fast.
            if (curTime <= m_RenpyPrevActionTime + repeatDelay)
            {
                // After the first move of a held direction, the next one waits for the inherited
                // repeatDelay.
                return null;
            }
        }
        else
        {
            //Continuous button presses/(or other input changed) so we check for the input action speed rather than repeat delay
            if (curTime <= m_RenpyPrevActionTime + 1 / inputActionsPerSecond)
            {
                // Other moves wait 1 / inputActionsPerSecond seconds; at 10 actions per second
                // that is 0.1 s.
                return null;
            }
        }

        //Create axis event for the checks (up down left right etc)
        AxisEventData axisData = GetAxisEventData(rawMoveVector.x, rawMoveVector.y, 0.6f);

        // GetAxisEventData uses a 0.6 dead zone, so values below it on both axes give no direction
        // and reset the counter.
        if (axisData.moveDir != MoveDirection.None)
        {
            if (!sameAsLastInput)
            {
                // A changed direction restarts the count, so its second move waits for the repeat
                // delay again.
                m_RenpyConsecutiveMoveCount = 0;
            }

            m_RenpyConsecutiveMoveCount++;
            m_RenpyPrevActionTime = curTime;
            m_RenpyLastMoveVector = rawMoveVector;
        }
        else
        {
            m_RenpyConsecutiveMoveCount = 0;
        }

        // Exposed through NewMoveDirection for code that reads moves without the EventSystem.
        m_RenpyNewMoveDirection = axisData.moveDir;

        return axisData;
    }

    private string GetInputAxisNameForQuickMenu()
    {
        return GetCurrentAxis() + "-QuickMenu";
    }

    private string GetInputAxisNameForSubmit(RenpyInputModality modality)
    {
        // Every modality other than Keyboard uses the joypad's axis names, so these helpers need
        // an active joypad in those cases.
        return (modality != RenpyInputModality.Keyboard) ? m_ActiveJoypadController.submitInputAxis : m_KeyboardController.submitInputAxis;
    }

    private string GetInputAxisNameForCancel(RenpyInputModality modality)
    {
        return (modality != RenpyInputModality.Keyboard) ? m_ActiveJoypadController.cancelInputAxis : m_KeyboardController.cancelInputAxis;
    }

    private string GetInputAxisNameForHorizontal(RenpyInputModality modality)
    {
        return (modality != RenpyInputModality.Keyboard) ? m_ActiveJoypadController.horizontalInputAxis : m_KeyboardController.horizontalInputAxis;
    }

    private string GetInputAxisNameForVertical(RenpyInputModality modality)
    {
        return (modality != RenpyInputModality.Keyboard) ? m_ActiveJoypadController.verticalInputAxis : m_KeyboardController.verticalInputAxis;
    }

    private void OpenControllerDisconnectedDialog()
    {
        if (RenpyScreenManager.Instance)
        {
            // In-game, the disconnect screen is filled in with m_DialogOK, whose action hides it
            // again.
            var disconnectUI = RenpyScreenManager.Instance.GetScreen<ControllerDisconnectUI>(RenpyScreenID.ControllerDisconnectedScreen);
            disconnectUI.SetData(Renpy.Text.GetLocalisedString("Controller disconnected.", LocalisedStringPostProcessing.None),
                m_DialogOK, true, 0.5f, 0.5f, true);
            RenpyScreenManager.Instance.RequestShowScreen(disconnectUI);
        }
        else
        {
            // Without a screen manager, the launcher's own window shows the message, with the same
            // localised text for both arguments.
            Renpy.LauncherMain.ControllerDisconnectedWindow.ShowMessageDialog(Renpy.Text.GetLocalisedString("Controller disconnected.", LocalisedStringPostProcessing.None), 
                Renpy.Text.GetLocalisedString("Controller disconnected.", LocalisedStringPostProcessing.None));
        }
    }
}
