/*
 * Fades a TextMeshPro label's colour toward a target colour every frame, using unscaled real time.
 * It normally follows the sibling button's state through onStateChanged, fading over 0.5 s to the
 * colour set for that state. Pulse jumps the target to a given colour and, once that fade
 * completes, Update fades back to the colour of the last recorded state. With ignoreStateChange
 * set, no listener is added and only explicit pulses change the colour.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(AppActionButtonExtension))]
    public class AppActionButtonExtensionColour : MonoBehaviour
    {
        public bool ignoreStateChange;
        public TextMeshProUGUI Label;

        AppActionButtonExtension m_AppActionButton;

        /// <summary>
        /// Fade state: the target colour, the start time and length of the current fade, whether a
        /// return fade should follow, and the state to return to.
        /// </summary>
        Color m_TargetColor;
        float m_LerpTime;
        float m_LerpLen;
        bool m_Pulse;
        SelectableState m_LastState;

        void Awake()
        {
            m_AppActionButton = GetComponent<AppActionButtonExtension>();

            if (!ignoreStateChange)
            {
                m_AppActionButton.onStateChanged.AddListener(OnStateChange);
                // The fade starts toward the button's normal colour; m_LerpLen stays at its
                // default until a state change or pulse sets it.
                m_TargetColor = m_AppActionButton.colors.normalColor;
            }
            else
            {
                // Without state tracking, the label keeps its current colour and later pulses use
                // 0.5 s fades.
                m_TargetColor = Label.color;
                m_LerpLen = 0.5f;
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

        /// <summary>
        /// Pulses toward an arbitrary colour and then returns to the last recorded state's colour;
        /// the return fade uses the same length.
        /// </summary>
        public void Pulse(Color targetColor, float pulseTime)
        {
            m_TargetColor = targetColor;
            m_LerpTime = Time.realtimeSinceStartup;
            m_LerpLen = pulseTime;
            m_Pulse = true;
        }

        Color GetColorForState(SelectableState selectionState)
        {
            // Fetched lazily because this can run before Awake, for example when Pulse is called
            // on an object that has never been active.
            if(m_AppActionButton == null)
            {
                m_AppActionButton = GetComponent<AppActionButtonExtension>();
            }

            switch (selectionState)
            {
                case SelectableState.Normal:
                    return m_AppActionButton.colors.normalColor;
                case SelectableState.Highlighted:
                    return m_AppActionButton.colors.highlightedColor;
                case SelectableState.Pressed:
                    return m_AppActionButton.colors.pressedColor;
                case SelectableState.Disabled:
                    return m_AppActionButton.colors.disabledColor;
                case SelectableState.Selected:
                    return m_AppActionButton.colors.selectedColor;
                default:
                    return Color.black;
            }

        }

        public void Pulse(SelectableState selectionState, float pulseTime = .15f, bool autoDetectPrevState = true, SelectableState overridePrevSelectableState = SelectableState.Normal)
        {
            m_TargetColor = GetColorForState(selectionState);

            // Unless overridden, the colour to return to is the normal colour if the button is
            // interactable and the disabled colour if it is not.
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

            // Update does not run while the component is inactive, so the target colour is applied
            // at once. The pulse flags are still set, and the return fade happens once the
            // component is enabled.
            if (!isActiveAndEnabled)
            {
                Label.color = m_TargetColor;
            }


            m_LerpTime = Time.realtimeSinceStartup;
            m_LerpLen = pulseTime;
            m_Pulse = true;
        }

        /// <summary>
        /// The state is recorded even when there is no label, so a later pulse returns to the
        /// correct colour; a state change also cancels any pending pulse return.
        /// </summary>
        void OnStateChange(SelectableState selectionState, bool instant)
        {
            Color targetColor = GetColorForState(selectionState);
            m_LastState = selectionState;

            if (Label == null)
            {
                return;
            }

            m_TargetColor = targetColor;
            m_LerpTime = Time.realtimeSinceStartup;
            m_LerpLen = 0.5f;
            m_Pulse = false;
        }

        void Update()
        {
            // The blend factor grows linearly from 0 to 1 over m_LerpLen. Because it blends from
            // the label's current colour rather than the starting colour, the fade eases out: with
            // a 0.5 s fade, after 0.25 s each frame moves the colour half the remaining distance.
            float lerp = Mathf.Clamp01(((Time.realtimeSinceStartup - m_LerpTime) / m_LerpLen));
            Label.color = Color.Lerp(Label.color, m_TargetColor, lerp);
            // When a pulse fade has (almost) completed, the timer restarts and the target becomes
            // the last state's colour, which gives the fade back.
            if (lerp > 0.999f && m_Pulse)
            {
                m_LerpTime = Time.realtimeSinceStartup;
                m_TargetColor = GetColorForState(m_LastState);
                m_Pulse = false;
            }
        }
    }

}
