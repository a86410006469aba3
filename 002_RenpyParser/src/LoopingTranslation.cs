using UnityEngine;

// Moves the object from where it starts to ToPosition over TranslationTime seconds, then starts over (scrolling menu background).
public class LoopingTranslation : MonoBehaviour
{
    public Vector3 ToPosition;
    public float TranslationTime;

    private Vector3 m_StartPosition;
    private float m_Timer;

    void Start()
    {
        m_StartPosition = transform.localPosition;
    }

    void Update()
    {
        if (TranslationTime <= 0f)
        {
            return;
        }

        m_Timer = (m_Timer + Time.deltaTime) % TranslationTime;
        transform.localPosition = Vector3.Lerp(m_StartPosition, ToPosition, m_Timer / TranslationTime);
    }
}
