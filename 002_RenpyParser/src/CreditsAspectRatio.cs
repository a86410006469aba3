/*
 * One frame after Awake, picks the AspectRatioFitter mode by comparing the fitter's ratio with the
 * screen's. A frame later it stretches the anchors over the parent and centers the pivot.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class CreditsAspectRatio : MonoBehaviour
{
    public void Awake()
    {
        StartCoroutine(Wait());
    }

    IEnumerator Wait()
    {
        yield return null;

        var aspect = GetComponent<AspectRatioFitter>();
        
        float screenAspectRatio = (float)Screen.width / Screen.height;

        var aspectMode = AspectRatioFitter.AspectMode.HeightControlsWidth;

        // Width controls height when the fitter's ratio is wider than the screen or within 0.1 of
        // it. For example, a ratio of 2.0 on a 16:9 screen (about 1.78) gives WidthControlsHeight.
        if (aspect.aspectRatio > screenAspectRatio || Mathf.Abs(aspect.aspectRatio - screenAspectRatio) < 0.1f)
        {
            aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
        }

        aspect.aspectMode = aspectMode;

        yield return null;

        var rectTransform = GetComponent<RectTransform>();
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
    }
}
