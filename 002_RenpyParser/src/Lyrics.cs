/*
 * Localises a lyrics text, sizes its font by language, and reveals it through a shader value on a
 * copied image material. On start and enable the image is moved to the last sibling, and again one
 * frame later, so it draws over its siblings. Show runs the reveal over timeToFullDisplay seconds.
 */
using RenpyParser;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class Lyrics : MonoBehaviour
{
    public Image image;

    [Space]
    public float timeToFullDisplay;

    public void Awake()
    {
        // The copy keeps "_T" changes from reaching other images that share the original material.
        image.material = new Material(image.material);
        SetFadeTimeValue(0);

        var text = GetComponent<TMPro.TextMeshProUGUI>();
        // Double hyphens in the localised string become single ones.
        text.text = Renpy.Text.GetLocalisedString(text.text).Replace("--", "-");

        switch(Renpy.CurrentLanguage)
        {
            case ExtendedSystemLanguage.Russian:
                text.fontSize = 35;
                break;
            case ExtendedSystemLanguage.Japanese:
            case ExtendedSystemLanguage.Korean:
            case ExtendedSystemLanguage.ChineseSimplified:
            case ExtendedSystemLanguage.ChineseTraditional:
                text.fontSize = 53;
                break;
            default:
                text.fontSize = 72;
                break;
        }
    }
    
    IEnumerator MakeImageLastSibling()
    {
        yield return null;

        image.transform.SetAsLastSibling();
    }

    void Start()
    {
        image.transform.SetAsLastSibling();
        StartCoroutine(MakeImageLastSibling());
    }

    private void OnEnable()
    {
        image.transform.SetAsLastSibling();
        StartCoroutine(MakeImageLastSibling());
    }

    public void Show()
    {
        StartCoroutine(LerpFade(timeToFullDisplay));
    }

    public void SetFadeTimeValue(float value)
    {
        // The input is clamped and inverted, so 0 writes 1 to "_T" and 1 writes 0.
        value = Mathf.Clamp01(1 - value);
        image.material.SetFloat("_T", value);
    }

    IEnumerator LerpFade(float duration)
    {
        float timer = 0;
        while(timer <= duration)
        {
            SetFadeTimeValue(Mathf.Lerp(0, 1, timer / duration));
            yield return null;
            timer += Time.deltaTime;
        }
        // The loop can stop short of the end, so the fully shown value is set exactly here.
        SetFadeTimeValue(1);
    }
}
