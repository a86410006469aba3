/*
 * Builds the target text as three lines: the before text, the localised translateText and the
 * after text. It rebuilds on enable and whenever the current language changes, and stays
 * subscribed only while enabled.
 */
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

public class LocalizeCreditsNames : MonoBehaviour
{
    public TextMeshProUGUI targetText;

    [Space]
    [TextArea]
    public string beforeText;
    public string translateText;
    [TextArea]
    public string afterText;
    
    private void OnEnable()
    {
        Renpy.CurrentLanguageSet += OnCurrentLanguageSet;
        RefreshText();
    }

    private void OnDisable()
    {
        // Unsubscribing keeps the static event from calling into a disabled or destroyed
        // component.
        Renpy.CurrentLanguageSet -= OnCurrentLanguageSet;
    }

    void OnCurrentLanguageSet(ExtendedSystemLanguage language)
    {
        RefreshText();
    }

    void RefreshText()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append(beforeText);
        sb.Append('\n');
        sb.Append(Renpy.Text.GetLocalisedString(translateText));
        sb.Append('\n');
        sb.Append(afterText);

        targetText.text = sb.ToString();
    }
}
