/*
 * Lets the player cycle through the supported languages with the arrows or with left and right
 * input while the apply button is selected, then commits the choice to preferences and the Renpy
 * runtime. The language list is built when the Language preference is reported through
 * PreferenceChanged, which also applies the saved language and then has Update drop the preference
 * listener on the next frame. The shown index lives in languageIterator, and the last applied
 * index is kept in a static field so a later Setup can resume from it. Language change and input
 * modality events keep the displayed name and apply label current.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using RenpyParser;

public class LanguageSelector : MonoBehaviour, IListenToPreferences
{
    [SerializeField]
    public UnityEngine.Events.UnityEvent refreshAction;
    public TextMeshProUGUI languageText;
    public TextMeshProUGUI applyText;
    public GameObject applyButton;
    public Button leftArrowButton, rightArrowButton;
    public Image border;

    private List<ExtendedSystemLanguage> languages;
    /// <summary>
    /// Index into languages of the language currently shown, which can differ from the applied one
    /// until ApplyLanguageChange runs.
    /// </summary>
    private int languageIterator;
    /// <summary>
    /// Set by PreferenceChanged so that Update unregisters this preference listener on the next
    /// frame rather than inside the callback.
    /// </summary>
    private bool needsToRemoveListener = false;
    /// <summary>
    /// Static, so it outlives this instance; Setup copies it back into languageIterator.
    /// </summary>
    private static int lastAppliedLanguageIterator;

    /// <summary>
    /// Shows the runtime's current language and resumes browsing from the last applied index.
    /// </summary>
    public void Setup()
    {
        Debug.Log("Last Iterator = " + lastAppliedLanguageIterator);
        ApplyLanguageToUI(Renpy.CurrentLanguage);
        languageIterator = lastAppliedLanguageIterator;
    }

    public void OnEnable()
    {
        if (border != null)
            border.enabled = false;
    }
    public void Awake()
    {
        needsToRemoveListener = false;
        // Registering here is what lets PreferenceChanged build the language list; every
        // subscription made here is undone in OnDestroy.
        Renpy.Preferences.AddListener(this);
        Renpy.CurrentLanguageSet += ApplyLanguageToUI;
        RenpyInputManager.Instance.ModalityChangedEvent += RefreshLanguageApplyButtonText;
    }

    public void OnDestroy()
    {
        Renpy.Preferences.RemoveListener(this);
        Renpy.CurrentLanguageSet -= ApplyLanguageToUI;
        RenpyInputManager.Instance.ModalityChangedEvent -= RefreshLanguageApplyButtonText;
    }

    private void ApplyLanguageToUI(ExtendedSystemLanguage language)
    {
        RefreshLanguageNameText(language);
        RefreshLanguageApplyButtonText(RenpyInputManager.Instance.CurrentInputModality);
        refreshAction.Invoke();
    }

    public void Update()
    {
        bool activeUnderController = false;
        if (needsToRemoveListener)
        {
            needsToRemoveListener = false;
            Renpy.Preferences.RemoveListener(this);
        }

        // The border and left or right handling are active only while the apply button holds the
        // event system selection.
        if (isActiveAndEnabled && EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject == applyButton)
        {
            activeUnderController = true;
            HandleInput();
        }

        SetControllerColors(activeUnderController);
    }

    private void HandleInput()
    {
        var direction = Renpy.Input.NewMoveDirection;

        if (direction == MoveDirection.Left)
        {
            PreviousLanguage();
        }
        else if (direction == MoveDirection.Right)
        {
            NextLanguage();
        }
    }

    public void ApplyLanguageChange()
    {
        Debug.Log("Changing language");
        // Remembered so that a new selector instance starts from the committed index.
        lastAppliedLanguageIterator = languageIterator;
        ///*This may need to change later, depending upon what number order the languages string preference gets in.*/
        float value = 1.5f + languageIterator;
        Renpy.Preferences.SetPreference(PreferenceType.Language, value);
        Renpy.ChangeLanguage(languages[languageIterator]);
    }

    public void PreviousLanguage()
    {
        if (languages.Count <= 0)
        {
            return;
        }
        // Wraps to the last entry below zero; only the shown name changes, and nothing is applied.
        languageIterator--;
        if (languageIterator < 0)
        {
            languageIterator = languages.Count - 1;
        }
        ExtendedSystemLanguage language = languages[languageIterator];
        RefreshLanguageNameText(language);
    }

    public void NextLanguage()
    {
        if (languages.Count <= 0)
        {
            return;
        }
        // Wraps to 0 past the end, so with 12 languages index 11 moves to 0.
        languageIterator++;
        if(languageIterator >= languages.Count)
        {
            languageIterator = 0;
        }
        ExtendedSystemLanguage language = languages[languageIterator];
        RefreshLanguageNameText(language);
    }

    string GetLanguageName(ExtendedSystemLanguage language)
    {
        string result = "";

        // Names are written in their own language; any language without a case, Chinese included,
        // shows MISSING! and logs a warning.
        switch (language)
        {
            case ExtendedSystemLanguage.English: result = "English"; break;
            case ExtendedSystemLanguage.French: result = "Français"; break;
            case ExtendedSystemLanguage.Italian: result = "Italiano"; break;
            case ExtendedSystemLanguage.German: result = "Deutsch"; break;
            case ExtendedSystemLanguage.Korean: result = "한국어"; break;
            case ExtendedSystemLanguage.ChineseSimplified: result = "简体中文"; break;
            case ExtendedSystemLanguage.ChineseTraditional: result = "繁體中文"; break;
            case ExtendedSystemLanguage.Japanese: result = "日本語"; break;
            case ExtendedSystemLanguage.Russian: result = "Русский"; break;
            case ExtendedSystemLanguage.Portuguese: result = "Português"; break;
            case ExtendedSystemLanguage.Spanish: result = "Español (España)"; break;
            case ExtendedSystemLanguage.SpanishLatinAmerica: result = "Español (Latinoamérica)"; break;
            default:
                result = "MISSING!";
                Debug.LogWarning("Missing language in language selector: " + language);
                break;
        }

        return result;
    }

    private void RefreshLanguageApplyButtonText(RenpyInputModality newModality)
    {
        string glyphString = "";
        // The select glyph prefix is added for every modality except mouse.
        if (newModality != RenpyInputModality.Mouse)
        {
            glyphString += RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.Select);
        }
        applyText.text = glyphString + Renpy.Text.GetLocalisedString("Apply", RenpyParser.LocalisedStringPostProcessing.None, "persistent");
    }

    private void RefreshLanguageNameText(ExtendedSystemLanguage language)
    {
        languageText.text = GetLanguageName(language);
    }

    public void SelectedStateChanged(SelectableState state, bool instant)
    {
        Debug.Log("Selected state changed to " + state);
        SetArrowColorsHighlighted(state == SelectableState.Selected);
    }

    private void SetArrowColorsHighlighted(bool highlighted)
    {
        // Both arrows receive the left arrow's colour block, with its normal colour swapped for
        // the highlighted or the disabled colour.
        ColorBlock highlightBlock = leftArrowButton.colors;
        highlightBlock.normalColor = highlighted ? highlightBlock.highlightedColor : highlightBlock.disabledColor;
        leftArrowButton.colors = highlightBlock;
        rightArrowButton.colors = highlightBlock;
    }

    void SetControllerColors(bool activeUnderController)
    {
        if (border == null)
        {
            return;
        }

        border.enabled = activeUnderController;
    }

    public void PreferenceChanged(PreferenceType pref, float value)
    {
        // Only the Language preference matters here.
        if(pref != PreferenceType.Language)
        {
            return;
        }
        languages = new List<ExtendedSystemLanguage>();
        bool preferenceLoaded = false;
        // A saved value takes precedence; without one, the loop below picks the index of the
        // current language.
        if (RenpyPreferences.PrefsVersionSupportsLanguages)
        {
            float savedValue = Renpy.Preferences.GetPreference(PreferenceType.Language);
            languageIterator = (int)savedValue;
            if (languageIterator != 0)
            {
                preferenceLoaded = true;
                languageIterator--; //-1 = item 0, 0 = none
            }
        }

        //do a for...in loop on supported languages.
        int count = 0;
        // Every supported language except Chinese is listed, and count tracks list positions only
        // while no preference was loaded.
        foreach (var language in Renpy.SupportedLanguages.Languages)
        {
            //Chinese is no longer supported, as it doesn't use Unicode. Skip it if it comes up.
            if (language.Language != ExtendedSystemLanguage.Chinese)
            {
                languages.Add(language.Language);

                if (!preferenceLoaded)
                {
                    if (Renpy.CurrentLanguage == language.Language)
                    {
                        languageIterator = count;
                    }
                    count++;
                }
            }
        }
        // Applies the chosen language immediately, then schedules removal of this listener and
        // records the index as applied.
        Renpy.ChangeLanguage(languages[languageIterator]);
        needsToRemoveListener = true;
        lastAppliedLanguageIterator = languageIterator;
    }
}
