/*
 * Raises the raw image's alpha from 0 to 1 over timeToFade seconds in a coroutine, then sets it to
 * exactly 1 and invokes the callback passed to Fade.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class LyricsFade : MonoBehaviour
{
    public float timeToFade;
    public RawImage image;

    public void Fade(Action fadeComplete)
    {
        StartCoroutine(StartFade(fadeComplete));
    }

    IEnumerator StartFade(Action fadeComplete)
    {
        // When timeToFade is zero or less, the loop is skipped and the callback runs at once,
        // inside the Fade call.
        for (float timer = 0; timer < timeToFade; timer += Time.deltaTime)
        {
            SetAlpha(Mathf.Lerp(0, 1, timer / timeToFade));
            yield return null;
        }

        SetAlpha(1);
        fadeComplete();
    }

    void SetAlpha(float alpha)
    {
        var color = image.color;
        color.a = alpha;
        image.color = color;
    }
}
