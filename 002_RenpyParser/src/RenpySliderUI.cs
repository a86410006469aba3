/*
 * Keeps a slider whose player changes go to the preference set through PreferenceType, plus a
 * label whose colour and outlines follow CurrentDisplayStyle. Code writes values through Value,
 * which raises m_SettingValue so that OnValueChanged skips the preference write. SetTextColors and
 * SetOutlines store the per-style entries and redraw the label at once.
 */
using RenpyParser;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A Ren'Py styled preference slider (text speed, volumes): the player's changes are written to its preference.
public class RenpySliderUI : MonoBehaviour, IRenpyUISelectable
{
    public enum DisplayStyle
    {
        Idle,
        Hover,
        Selected,
    }

    [Header("Renpy Slider")]
    public Slider slider;
    public TextMeshProUGUI textObject;
    public RenpyOutlinesUI outlines;

    /// <summary>
    /// Indexed by (int)CurrentDisplayStyle: Idle 0, Hover 1, Selected 2; m_Outlines uses the same
    /// order.
    /// </summary>
    private Color[] m_TextColors = { Color.white, Color.white, Color.white };
    private RenpyOutlines[] m_Outlines = new RenpyOutlines[3];
    private RenpyOutlines m_AppliedOutlines;
    private PreferenceType m_PreferenceType;
    private bool m_SettingValue;

    void Start()
    {
        // The listener is added in Start, so values set before Start has run reach no handler.
        slider.onValueChanged.AddListener(OnValueChanged);
    }

    public string Text
    {
        set { textObject.text = value; }
    }

    public bool Visible
    {
        set { gameObject.SetActive(value); }
    }

    public PreferenceType PreferenceType
    {
        set { m_PreferenceType = value; }
    }

    public float Value
    {
        set
        {
            // The flag is up only around the assignment. The Slider calls OnValueChanged
            // synchronously while the value is set, and the flag makes that call skip the
            // preference write.
            m_SettingValue = true;
            slider.value = value;
            m_SettingValue = false;
        }
    }

    public DisplayStyle CurrentDisplayStyle { get; set; }

    // Changes while hidden (the menu setting the range up) are not the player's.
    void OnValueChanged(float value)
    {
        if (!m_SettingValue && gameObject.activeSelf)
        {
            Renpy.Preferences.SetPreference(m_PreferenceType, value);
        }
    }

    public void RefreshTextColor()
    {
        int style = (int)CurrentDisplayStyle;
        textObject.color = m_TextColors[style];
        // A null entry keeps whatever outlines are applied, and an entry equal to the applied one
        // is not created again.
        if (m_Outlines[style] != null && m_Outlines[style] != m_AppliedOutlines)
        {
            m_AppliedOutlines = m_Outlines[style];
            m_AppliedOutlines.CreateOutlines(textObject, outlines);
        }
    }

    public void EnableSelectable(bool enable)
    {
        slider.interactable = enable;
    }

    public Selectable GetSelectable()
    {
        return slider;
    }

    public void SetTextColors(Color textIdleColor, Color textHoverColor, Color textSelectedColor, Color textDisabledColor)
    {
        m_TextColors = new Color[] { textIdleColor, textHoverColor, textSelectedColor };
        RefreshTextColor();
    }

    public void SetOutlines(RenpyOutlines idle, RenpyOutlines hover, RenpyOutlines selected, RenpyOutlines disabled)
    {
        m_Outlines = new RenpyOutlines[] { idle, hover, selected };
        // Starts from the outlines the component already has, so the refresh below rebuilds only
        // if the style's entry differs from them.
        m_AppliedOutlines = outlines != null ? outlines.GetOutlines() : null;
        RefreshTextColor();
    }

    public RenpyOutlinesUI GetOutlinesUI()
    {
        return outlines;
    }

    public TextMeshProUGUI GetTextObjectUI()
    {
        return textObject;
    }
}
