/*
 * Shows a localised age notice. Awake sets the text and hides the object; RunAnimation fades the
 * canvas in over fadeTime seconds, holds it five seconds, then fades only the text out and raises
 * a completion flag. WaitUntilFinished polls that flag from a background task and hides the object
 * once it is set.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using System.Threading.Tasks;
using System.Threading;

public class DDLC_Over18 : MonoBehaviour
{
    public float fadeTime = 1;
    public CanvasGroup Over18Canvas;
    public TextMeshProUGUI textGUI;

    /// <summary>
    /// Marked volatile because the coroutine writes it while the polling task reads it on another
    /// thread.
    /// </summary>
    private volatile bool completed = false;

    void Awake()
    {
        textGUI.text = Renpy.Text.GetLocalisedString("All characters in this game are over the age of 18.", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
        gameObject.SetActive(false);
    }

    public void RunAnimation()
    {
        completed = false;
        Over18Canvas.alpha = 0;

        gameObject.SetActive(true);

        StartCoroutine(FadeIn());
    }

    public IEnumerator FadeIn()
    {
        var fade = 0f;
        while (fade < fadeTime)
        {
            Over18Canvas.alpha = fade / fadeTime;
            fade += Time.deltaTime;
            yield return null;
        }
        Over18Canvas.alpha = 1;
        // we wait a set amount of seconds before the text fades
        yield return new WaitForSeconds(5.0f);
        StartCoroutine(FadeOut());
    }

    public IEnumerator FadeOut()
    {
        var fade = fadeTime;
        while (fade >= 0)
        {
            textGUI.alpha = fade / fadeTime;
            fade -= Time.deltaTime;
            yield return null;
        }
        Over18Canvas.alpha = 0;
        // Restoring the text's alpha after hiding the canvas lets a later RunAnimation show the
        // text again.
        textGUI.alpha = 1;
        completed = true;
    }

    public async Task<bool> WaitUntilFinished()
    {
        await Task.Factory.StartNew(() =>
            {
                while (!this.completed)
                {
                    Thread.Sleep(100);
                }
                return;
            }
        );

        gameObject.SetActive(false);
  
        return this.completed;
    }
}
