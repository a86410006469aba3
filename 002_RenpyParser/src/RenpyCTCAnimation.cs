/*
 * Pulses a click-to-continue image by moving its alpha and horizontal anchored position together.
 * ShowAndBeginAnimation activates the object and starts a first leg that goes from alpha 0 at
 * MinXOffset to alpha 1 at x 0. Update then eases each leg over AnimationTime seconds and flips
 * direction at the end of each one. Legs alternate between heading to MinAlpha/MinXOffset (eased
 * in) and back to MaxAlpha/MaxXOffset (eased out). The start and destination fields hold the
 * current leg's endpoints, and each finished leg's destination becomes the next leg's start.
 */
using RenPyParser.Transforms;
using UnityEngine;
using UnityEngine.UI;

public class RenpyCTCAnimation : MonoBehaviour
{
    public enum CTCAnimationState
    {
        FadingIn,
        FadingOut
    };

    public Image CTCImage;
    public RectTransform CTCImageTransform;

    /// <summary>
    /// X offset that every fade-in leg after the first ends at; the first leg ends at 0 instead.
    /// </summary>
    public float MaxXOffset = 0;
    public float AnimationTime = 0.75f;

    public float MinAlpha = 0.5f;
    public float MaxAlpha = 1.0f;
    public float MinXOffset = -5.0f;

    private float m_StartAlpha = 0.0f;
    private float m_StartXOffset = 0.0f;

    private float m_DestAlpha = 0.0f;
    private float m_DestXOffset = 0.0f;

    private CTCAnimationState m_State = CTCAnimationState.FadingIn;
    private float m_Timer = 0.0f;

    // Using gameObject.activeInHierarchy to allow for recursive setActive (icon that animates but parent this script is attached to is hidden)
    public bool IsVisible()
    {
        return gameObject.activeInHierarchy;
    }

    public void ShowAndBeginAnimation()
    {
        gameObject.SetActive(true);

        // The first leg always rises from fully transparent to alpha 1, not to MaxAlpha, so the
        // icon appears fully before it begins pulsing.
        m_StartAlpha = 0.0f;
        m_DestAlpha = 1.0f;

        SetImageAlpha(m_StartAlpha);

        m_StartXOffset = MinXOffset;
        m_DestXOffset = 0.0f;

        SetImageXPosition(m_StartXOffset);

        m_State = CTCAnimationState.FadingIn;
        m_Timer = 0.0f;
    }

    // Update is called once per frame
    void Update()
    {
        m_Timer += Time.deltaTime;

        // The eased fraction drives both Lerps, so alpha and position stay in step; with
        // AnimationTime 0.75 and a timer of 0.375 the raw fraction is 0.5 before easing.
        if (m_Timer < AnimationTime)
        {
            float normalized = 0.0f;
            switch (m_State)
            {
                case CTCAnimationState.FadingIn:
                    normalized = RenpyEasedTransform.EaseOut(m_Timer / AnimationTime);
                    break;
                case CTCAnimationState.FadingOut:
                    normalized = RenpyEasedTransform.EaseIn(m_Timer / AnimationTime);
                    break;
            }

            SetImageAlpha(Mathf.Lerp(m_StartAlpha, m_DestAlpha, normalized));
            SetImageXPosition(Mathf.Lerp(m_StartXOffset, m_DestXOffset, normalized));
        }
        else
        {
            // Snapping to the destination makes a leg end exactly on its target even when a frame
            // overshoots AnimationTime.
            SetImageAlpha(m_DestAlpha);
            SetImageXPosition(m_DestXOffset);

            // The finished leg's end becomes the next leg's start, so the values continue without
            // a jump.
            m_StartAlpha = m_DestAlpha;
            m_StartXOffset = m_DestXOffset;

            if (m_State == CTCAnimationState.FadingIn)
            {
                m_State = CTCAnimationState.FadingOut;
                m_DestAlpha = MinAlpha;
                m_DestXOffset = MinXOffset;
            }
            else
            {
                m_State = CTCAnimationState.FadingIn;
                m_DestAlpha = MaxAlpha;
                m_DestXOffset = MaxXOffset;
            }

            // Resetting to zero rather than subtracting AnimationTime drops any overshoot time
            // from the last frame.
            m_Timer = 0.0f;

        }
    }

    public void HideAndEndAnimation()
    {
        gameObject.SetActive(false);
    }

    private void SetImageAlpha(float alpha)
    {
        // Color is a struct, so it is copied, changed and assigned back; the same pattern sets
        // anchoredPosition below.
        Color col = CTCImage.color;
        col.a = alpha;
        CTCImage.color = col;
    }

    private void SetImageXPosition(float xPos)
    {
        Vector2 anchoredPos = CTCImageTransform.anchoredPosition;
        anchoredPos.x = xPos;
        CTCImageTransform.anchoredPosition = anchoredPos;
    }
}
