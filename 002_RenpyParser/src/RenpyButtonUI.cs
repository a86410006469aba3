/*
 * Every change of look ends in RefreshTextColor, which maps the display style to a text colour, a
 * sprite and an outline set, and shows Disabled whenever the button can't be pressed. Focus from
 * selection or from the pointer sets Hover and plays the hover sound unless muteNextSelectedSound
 * was set; losing focus sets Idle. The activate sound plays only when a screen calls
 * OnButtonConfirmed while handling the click.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// A Ren'Py styled text button: sprites, text colours and outlines follow its display style; plays its hover and activate sounds.
// Screens handle the click (buttonObject.onClick -> e.g. RenpyNavigationUI.OnButtonSelected(this)).
public class RenpyButtonUI : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
{
    public enum ButtonDisplayStyle
    {
        Idle,
        Hover,
        Selected,
        Disabled,
    }

    [Header("Renpy Button")]
    public Button buttonObject;
    public TextMeshProUGUI textObject;
    public HorizontalOrVerticalLayoutGroup layout;
    public RenpyOutlinesUI outlines;

    /// <summary>
    /// The next focus plays no hover sound and clears this flag.
    /// </summary>
    [HideInInspector]
    public bool muteNextSelectedSound;

    protected Color textIdleColor = Color.white;
    protected Color textHoverColor = Color.white;
    protected Color textSelectedColor = Color.white;
    protected Color textDisabledColor = Color.white;
    protected RenpyOutlines idleOutlines;
    protected RenpyOutlines hoverOutlines;
    protected RenpyOutlines selectedOutlines;
    protected RenpyOutlines disabledOutlines;

    private Sprite m_IdleSprite;
    private Sprite m_HoverSprite;
    private Sprite m_SelectedSprite;
    private Sprite m_DisabledSprite;
    private AudioClip m_HoverSound;
    private AudioClip m_ActivateSound;
    /// <summary>
    /// The outline set last built on the text; RefreshTextColor rebuilds outlines only when the
    /// style's set is a different object.
    /// </summary>
    private RenpyOutlines m_AppliedOutlines;

    public string Text
    {
        set { textObject.text = value; }
    }

    public bool Visible
    {
        set { gameObject.SetActive(value); }
    }

    public object UserObject { get; set; }

    public bool Interactable
    {
        get { return buttonObject.interactable; }
        set
        {
            buttonObject.interactable = value;
            RefreshTextColor();
        }
    }

    /// <summary>
    /// Setting it changes nothing on screen until RefreshTextColor runs.
    /// </summary>
    public ButtonDisplayStyle CurrentDisplayStyle { get; set; }

    public void SetButtonSprites(Sprite idle, Sprite hover, Sprite selected, Sprite disabled)
    {
        m_IdleSprite = idle;
        m_HoverSprite = hover;
        m_SelectedSprite = selected;
        m_DisabledSprite = disabled;
        RefreshTextColor();
    }

    public void SetAudio(AudioClip hover, AudioClip activate)
    {
        m_HoverSound = hover;
        m_ActivateSound = activate;
    }

    public void SetTextColors(Color idle, Color hover, Color selected, Color disabled)
    {
        textIdleColor = idle;
        textHoverColor = hover;
        textSelectedColor = selected;
        textDisabledColor = disabled;
        RefreshTextColor();
    }

    public void SetOutlines(RenpyOutlines idle, RenpyOutlines hover, RenpyOutlines selected, RenpyOutlines disabled)
    {
        idleOutlines = idle;
        hoverOutlines = hover;
        selectedOutlines = selected;
        disabledOutlines = disabled;
        // Starts from what the outlines component holds now, so a style whose set is that same
        // object is not built again.
        m_AppliedOutlines = outlines != null ? outlines.GetOutlines() : null;
        RefreshTextColor();
    }

    // Shows the current display style; a button that can't be pressed shows its disabled look.
    public virtual void RefreshTextColor()
    {
        // Example: a button in Hover made non-interactable shows its disabled colour, yet
        // CurrentDisplayStyle stays Hover, so making it interactable again shows hover.
        ButtonDisplayStyle style = buttonObject.interactable ? CurrentDisplayStyle : ButtonDisplayStyle.Disabled;
        Color color = textIdleColor;
        RenpyOutlines styleOutlines = idleOutlines;
        Sprite sprite = m_IdleSprite;
        switch (style)
        {
            case ButtonDisplayStyle.Hover:
                color = textHoverColor;
                styleOutlines = hoverOutlines;
                sprite = m_HoverSprite;
                break;
            case ButtonDisplayStyle.Selected:
                color = textSelectedColor;
                styleOutlines = selectedOutlines;
                sprite = m_SelectedSprite;
                break;
            case ButtonDisplayStyle.Disabled:
                color = textDisabledColor;
                styleOutlines = disabledOutlines;
                sprite = m_DisabledSprite;
                break;
        }

        textObject.color = color;
        // A null sprite keeps the image the button already shows rather than clearing it.
        if (sprite != null && buttonObject.image != null)
        {
            buttonObject.image.sprite = sprite;
        }
        // A null outline set leaves the outlines already built on the text.
        if (styleOutlines != null && styleOutlines != m_AppliedOutlines)
        {
            m_AppliedOutlines = styleOutlines;
            styleOutlines.CreateOutlines(textObject, outlines);
        }
    }

    /// <summary>
    /// Plays only the activate sound; the screen that calls it does the work of the click.
    /// </summary>
    public virtual void OnButtonConfirmed()
    {
        if (m_ActivateSound != null)
        {
            Renpy.SoundSource.PlayGUI(m_ActivateSound);
        }
    }

    public void OnButtonUnfocussed()
    {
        CurrentDisplayStyle = ButtonDisplayStyle.Idle;
        RefreshTextColor();
    }

    void OnButtonFocussed()
    {
        // A button that can't be pressed ignores focus: no hover look, no sound, and
        // muteNextSelectedSound stays set for a later focus.
        if (!buttonObject.interactable)
        {
            return;
        }

        CurrentDisplayStyle = ButtonDisplayStyle.Hover;
        RefreshTextColor();

        if (muteNextSelectedSound)
        {
            muteNextSelectedSound = false;
        }
        else if (m_HoverSound != null)
        {
            Renpy.SoundSource.PlayGUI(m_HoverSound);
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        OnButtonFocussed();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        OnButtonUnfocussed();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        OnButtonFocussed();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // While the button is the EventSystem's selected object, the pointer leaving keeps its
        // hover look, so keyboard or controller focus stays visible.
        if (EventSystem.current.currentSelectedGameObject != gameObject)
        {
            OnButtonUnfocussed();
        }
    }
}
