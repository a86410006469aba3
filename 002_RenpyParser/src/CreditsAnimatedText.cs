/*
 * Moves a text block from a start point to a center point, holds it there, then moves it to an end
 * point. Over the whole run, every TextMeshPro text fades in by a curve. StartAnimation turns the
 * percent positions into world points inside the given display bounds and sets the timing. Update
 * then drives motion and alpha until the total time elapses.
 */
using TMPro;
using UnityEngine;

public class CreditsAnimatedText : MonoBehaviour
{
    public TextMeshProUGUI[] texts;
    public Color fontColor;

    public Vector2 minPositionPercent;
    public Vector2 centerPositionPercent;
    public Vector2 maxPositionPercent;

    Vector3 minPosition;
    Vector3 maxPosition;
    Vector3 centerPosition;

    float minAlpha;
    float maxAlpha;

    float idleBound;
    float timer;

    RectTransform rectTransform;
    CreditsAnimationManager.AnimationSection section;

    public void Awake()
    {
        rectTransform = GetComponent<RectTransform>();

        SetFontAlpha(0);
    }

    public void Update()
    {
        // A non-positive total means no run is active; it starts at -1 and goes back to -1 when a
        // run completes.
        if (timeForAnimation <= 0)
            return;

        timer += Time.deltaTime;
        float timePercent = timer / timeForAnimation;
        if (timePercent > 1)
        {
            timeForAnimation = -1;
            timePercent = 1;
        }

        // There are three phases: moving in over timeToPositionIn, holding until idleBound, then
        // moving out over timeToPositionOut. For example, with a total of 10, in 2 and out 3, the
        // text moves from 0 to 2, holds from 2 to 7 and leaves from 7 to 10.
        if (timer < section.timeToPositionIn)
        {
            rectTransform.position = Vector3.LerpUnclamped(minPosition, centerPosition, section.positionInCurve.Evaluate(timer / section.timeToPositionIn));
        }
        else if (timer < idleBound)
        {
            rectTransform.position = centerPosition;
        }
        else
        {
            // On the final frame the fraction is forced to 1, so the out curve ends on its last
            // value.
            float lerpValue = timePercent >= 1 ? 1 : (timer - idleBound) / (timeForAnimation - idleBound);
            rectTransform.position = Vector3.LerpUnclamped(centerPosition, maxPosition, section.positionOutCurve.Evaluate(lerpValue));
        }

        SetFontAlpha(Mathf.Lerp(minAlpha, maxAlpha, section.alphaCurve.Evaluate(timePercent)));
    }

    float timeForAnimation = -1;
    public void StartAnimation(Bounds displayBounds, CreditsAnimationManager.AnimationSection section, float timeForAnimation)
    {
        // Each percent scales the bounds size from the minimum corner, so (0,0) is the bottom-left
        // and (1,1) the top-right of the display.
        minPosition = (Vector2)displayBounds.min + (Vector2)displayBounds.size * minPositionPercent;
        maxPosition = (Vector2)displayBounds.min + (Vector2)displayBounds.size * maxPositionPercent;
        centerPosition = (Vector2)displayBounds.min + (Vector2)displayBounds.size * centerPositionPercent;

        minAlpha = 0;
        maxAlpha = 1;
        SetFontAlpha(0);

        this.section = section;
        this.timeForAnimation = timeForAnimation;
        idleBound = timeForAnimation - section.timeToPositionOut;

        timer = 0;
    }

    [ContextMenu("Calculate Percents")]
    public void Test()
    {
        if (texts.Length == 0)
            return;

        var transform = texts[0].GetComponent<RectTransform>();

        Vector2 minCorner = Camera.main.ViewportToWorldPoint(Vector3.zero);
        Vector2 maxCorner = Camera.main.ViewportToWorldPoint(Vector3.one);

        Vector2 percentPosition = new Vector2(Normalize(transform.position.x, minCorner.x, maxCorner.x), Normalize(transform.position.y, minCorner.y, maxCorner.y));
        Debug.Log($"percent: ({percentPosition.x}, {percentPosition.y}) position: {transform.position}");
    }

    float Normalize(float value, float min, float max)
    {
        return (value - min) / (max - min);
    }

    void SetFontAlpha(float alpha)
    {
        // The alpha is written into fontColor itself, so it persists between calls.
        fontColor.a = alpha;

        foreach(var text in texts)
        {
            text.color = fontColor;
        }
    }
}
