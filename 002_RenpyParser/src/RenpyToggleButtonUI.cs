/*
 * Wraps a Toggle. A change the player makes writes the bound preference, writes the negated value
 * to the opposite preference if one is set, and plays the activate sound. Code sets the state
 * through isOn, whose m_SettingValue flag makes OnValueChanged skip those writes and the sound.
 * RefreshTextColor picks the colour, sprite and outlines from one style index. Select, deselect
 * and pointer events move CurrentDisplayStyle between Idle and Hover, unless it is Disabled.
 */
using RenpyParser;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// A Ren'Py styled check button (preference toggles, quick menu Skip/Auto). When bound to a preference the
// player's changes are written to it (and the opposite preference gets the other value). Shown Selected while on.
public class RenpyToggleButtonUI : MonoBehaviour, IRenpyUISelectable, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Renpy Toggle Button")]
    public Toggle toggleObject;
    public Selectable buttonObject;
    public TextMeshProUGUI textObject;
    public HorizontalOrVerticalLayoutGroup layout;
    public RenpyOutlinesUI outlines;

    private Color m_TextIdleColor = Color.white;
    private Color m_TextHoverColor = Color.white;
    private Color m_TextSelectedColor = Color.white;
    private Color m_TextDisabledColor = Color.white;
    /// <summary>
    /// Per-style arrays in idle, hover, selected, disabled order, indexed by the style's int value.
    /// A null entry leaves the current sprite or outlines in place.
    /// </summary>
    private RenpyOutlines[] m_Outlines = new RenpyOutlines[4];
    private Sprite[] m_Sprites = new Sprite[4];
    private RenpyOutlines m_AppliedOutlines;
    private AudioClip m_HoverSound;
    private AudioClip m_ActivateSound;

    /// <summary>
    /// Set only by the PreferenceType setter, so a toggle that never gets one writes no preference
    /// and only plays its sound.
    /// </summary>
    private bool m_HasPreference;
    private PreferenceType m_PreferenceType;
    private PreferenceType? m_OppositePreferenceType;
    private bool m_SettingValue;

    void Start()
    {
        // The listener is added in Start, so changes made before Start has run reach no handler.
        toggleObject.onValueChanged.AddListener(OnValueChanged);
    }

    public bool isOn
    {
        get { return toggleObject.isOn; }
        set
        {
            m_SettingValue = true;
            toggleObject.isOn = value;
            m_SettingValue = false;
            // Unity's Toggle raises onValueChanged only when the value actually changes. This
            // refresh also covers setting the same value again, and calls made before Start.
            RefreshTextColor();
        }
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
        set
        {
            m_PreferenceType = value;
            m_HasPreference = true;
        }
    }

    public PreferenceType? OppositePreferenceType
    {
        set { m_OppositePreferenceType = value; }
    }

    public RenpyButtonUI.ButtonDisplayStyle CurrentDisplayStyle { get; set; }

    void OnValueChanged(bool value)
    {
        if (!m_SettingValue)
        {
            if (m_HasPreference)
            {
                Renpy.Preferences.SetPreference(m_PreferenceType, value);
                // Example: turning the toggle on writes true to m_PreferenceType and false to the
                // opposite one; turning it off writes false and true.
                if (m_OppositePreferenceType.HasValue)
                {
                    Renpy.Preferences.SetPreference(m_OppositePreferenceType.Value, !value);
                }
            }

            if (m_ActivateSound != null)
            {
                Renpy.SoundSource.PlayGUI(m_ActivateSound);
            }
        }

        // Runs for code changes too, so the look tracks isOn either way.
        RefreshTextColor();
    }

    public void RefreshTextColor()
    {
        // Being on outranks every other style, Disabled included, so a toggle that is on always
        // draws with its selected entries.
        int style = (int)(toggleObject.isOn ? RenpyButtonUI.ButtonDisplayStyle.Selected : CurrentDisplayStyle);
        Color[] colors = { m_TextIdleColor, m_TextHoverColor, m_TextSelectedColor, m_TextDisabledColor };
        textObject.color = colors[style];
        // The sprite swap needs both a sprite for this style and an Image on buttonObject.
        if (m_Sprites[style] != null && buttonObject.image != null)
        {
            buttonObject.image.sprite = m_Sprites[style];
        }
        if (m_Outlines[style] != null && m_Outlines[style] != m_AppliedOutlines)
        {
            m_AppliedOutlines = m_Outlines[style];
            m_AppliedOutlines.CreateOutlines(textObject, outlines);
        }
    }

    public void SetButtonSprites(Sprite idle, Sprite hover, Sprite selected, Sprite disabled)
    {
        m_Sprites = new Sprite[] { idle, hover, selected, disabled };
        RefreshTextColor();
    }

    public void SetAudio(AudioClip hover, AudioClip activate)
    {
        m_HoverSound = hover;
        m_ActivateSound = activate;
    }

    public void EnableSelectable(bool enable)
    {
        toggleObject.interactable = enable;
    }

    public Selectable GetSelectable()
    {
        return toggleObject;
    }

    public void SetTextColors(Color textIdleColor, Color textHoverColor, Color textSelectedColor, Color textDisabledColor)
    {
        m_TextIdleColor = textIdleColor;
        m_TextHoverColor = textHoverColor;
        m_TextSelectedColor = textSelectedColor;
        m_TextDisabledColor = textDisabledColor;
        RefreshTextColor();
    }

    public void SetOutlines(RenpyOutlines idle, RenpyOutlines hover, RenpyOutlines selected, RenpyOutlines disabled)
    {
        m_Outlines = new RenpyOutlines[] { idle, hover, selected, disabled };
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

    // A disabled toggle (e.g. Skip when nothing may be skipped) keeps its disabled look while focussed.
    public void OnSelect(BaseEventData eventData)
    {
        if (CurrentDisplayStyle == RenpyButtonUI.ButtonDisplayStyle.Disabled)
        {
            return;
        }

        CurrentDisplayStyle = RenpyButtonUI.ButtonDisplayStyle.Hover;
        RefreshTextColor();
        if (m_HoverSound != null)
        {
            Renpy.SoundSource.PlayGUI(m_HoverSound);
        }
    }

    public void OnDeselect(BaseEventData eventData)
    {
        if (CurrentDisplayStyle != RenpyButtonUI.ButtonDisplayStyle.Disabled)
        {
            CurrentDisplayStyle = RenpyButtonUI.ButtonDisplayStyle.Idle;
            RefreshTextColor();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Pointer entry takes the same path as focus, hover sound included.
        OnSelect(eventData);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // While the object still holds focus from keys or a controller, moving the pointer off it
        // keeps the hover look.
        if (EventSystem.current.currentSelectedGameObject != gameObject)
        {
            OnDeselect(eventData);
        }
    }
}
