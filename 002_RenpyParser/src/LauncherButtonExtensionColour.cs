/*
 * Animates a label's colour to match its button's selection state, with separate colour sets for
 * mouse and for controller or keyboard input. State changes from AppActionButtonExtension set a
 * target colour that is reached over half a second. Pulse instead flashes toward a colour and,
 * once that colour is reached, eases back to the colour of the remembered state. Update drives
 * every transition from real time, so the animation keeps running when the time scale is zero.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(AppActionButtonExtension))]
public class LauncherButtonExtensionColour : MonoBehaviour
{
    /// <summary>
    /// When set, no state listener is added, and the initial target is the label's current colour.
    /// </summary>
    public bool ignoreStateChange;
    public TextMeshProUGUI Label;

    [Header("Controller / Keyboard")]
    public Color normalColor;

    public Color highlightedColor;
    public Color pressedColor;
    public Color selectedColor;
    public Color disabledColor;

    [Header("Mouse")]
    public Color normalColorMouse;

    public Color highlightedColorMouse;
    public Color pressedColorMouse;
    public Color selectedColorMouse;
    public Color disabledColorMouse;

    private AppActionButtonExtension m_AppActionButton;

    private Color m_TargetColor;
    private float m_LerpTime;
    private float m_LerpLen;

    private bool m_Pulse;

    /// <summary>
    /// State whose colour a pulse returns to once its target is reached.
    /// </summary>
    private SelectableState m_LastState;

    void Awake()
    {
        m_AppActionButton = GetComponent<AppActionButtonExtension>();
        if (!ignoreStateChange)
        {
            m_AppActionButton.onStateChanged.AddListener(OnStateChange);

            m_TargetColor = normalColor;
        }
        else
        {
            m_TargetColor = Label != null ? Label.color : normalColor;
        }
        m_LerpTime = Time.realtimeSinceStartup;
    }

    void OnDestroy()
    {
        if (!ignoreStateChange)
        {
            m_AppActionButton.onStateChanged.RemoveListener(OnStateChange);
        }

        Label = null;
    }

    public void Pulse(Color targetColor, float pulseTime)
    {
        m_TargetColor = targetColor;
        m_LerpTime = Time.realtimeSinceStartup;
        m_LerpLen = pulseTime;
        m_Pulse = true;
    }

    private Color GetColorForState(SelectableState selectionState)
    {
        // Looked up on demand in case Awake has not run yet.
        if (m_AppActionButton == null)
        {
            m_AppActionButton = GetComponent<AppActionButtonExtension>();
        }

        switch (selectionState)
        {
            case SelectableState.Normal:
                if(Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse)
                    return normalColorMouse;
                return normalColor;

            case SelectableState.Highlighted:
                if (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse)
                    return highlightedColorMouse;
                return highlightedColor;

            case SelectableState.Pressed:
                if (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse)
                    return pressedColorMouse;
                return pressedColor;

            case SelectableState.Disabled:
                if (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse)
                    return disabledColorMouse;
                return disabledColor;
            case SelectableState.Selected:
                if (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse)
                    return selectedColorMouse;
                else
                    return selectedColor;
            // Any other state yields black.
            default:
                return Color.black;
        }
    }

    public void Pulse(SelectableState selectionState, float pulseTime = 0.15f, bool autoDetectPrevState = true, SelectableState overridePrevSelectableState = SelectableState.Normal)
    {
        m_TargetColor = GetColorForState(selectionState);
        // By default the return state is Normal for an interactable button and Disabled otherwise.
        if (autoDetectPrevState)
        {
            if (m_AppActionButton.interactable)
            {
                m_LastState = SelectableState.Normal;
            }
            else
            {
                m_LastState = SelectableState.Disabled;
            }
        }
        else
        {
            m_LastState = overridePrevSelectableState;
        }

        // Update does not run while inactive, so the label takes the target colour at once.
        if (!isActiveAndEnabled)
        {
            Label.color = m_TargetColor;
        }

        m_LerpTime = Time.realtimeSinceStartup;
        m_LerpLen = pulseTime;
        m_Pulse = true;
    }

    private void OnStateChange(SelectableState selectionState, bool instant)
    {
        Color color = GetColorForState(selectionState);
        m_LastState = selectionState;

        if (Label == null)
        {
            return;
        }
        m_TargetColor = color;
        m_LerpTime = Time.realtimeSinceStartup;
        // A state change cancels any pulse, so the label settles on this colour without returning.
        m_LerpLen = 0.5f;
        m_Pulse = false;
    }

    void Update()
    {
        if (Label == null)
        {
            return;
        }

        // The factor is the fraction of m_LerpLen elapsed in real time, and each frame blends from
        // the label's current colour, so with a 0.15 s pulse the factor is 0.5 after 0.075 s and
        // the label moves half its remaining distance that frame.
        float lerpAmt = Mathf.Clamp01((Time.realtimeSinceStartup - m_LerpTime) / m_LerpLen);
        Label.color = Color.Lerp(Label.color, m_TargetColor, lerpAmt);

        // When the factor reaches about 1, a pulse restarts the timer toward the remembered
        // state's colour with the same length, and then stops pulsing.
        if (lerpAmt > 0.999f)
        {
            if (m_Pulse)
            {
                m_LerpTime = Time.realtimeSinceStartup;
                m_TargetColor = GetColorForState(m_LastState);
                m_Pulse = false;
            }
        }
    }
}
