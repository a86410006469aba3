/*
 * After the base class refreshes the localized text, uppercases the target's text, skipping when
 * no target is assigned.
 */
using UnityEngine;

using RenPyParser;
using RenpyParser;
using TMPro;

public class CapitalizeLocalizeText : LocalizeText
{
    public override void RefreshText(ExtendedSystemLanguage language)
    {
        base.RefreshText(language);

        if (targetText == null)
        {
            return;
        }

        targetText.text = targetText.text.ToUpper();
    }
    
}
