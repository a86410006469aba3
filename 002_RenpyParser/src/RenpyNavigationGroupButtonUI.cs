/*
 * Turns a navigation button into a gate for the selectable controls nested beneath it. With mouse
 * or touch input the group is held open: its children are enabled and the group button itself is
 * made non-interactable. With other input modalities the children stay disabled until the button
 * is confirmed. Confirming opens the group and selects its first interactable child, and
 * OnCancelInput closes it and returns focus to the button. RefreshTextColor mirrors the button's
 * display state onto a background highlight's alpha and onto child sliders and toggle buttons.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;
using RenPyParser.VGPrompter.DataHolders;

public class RenpyNavigationGroupButtonUI : RenpyButtonUI
{
    /// <summary>
    /// Filled in Awake from every descendant at any depth, in depth-first order; nothing else in
    /// this class adds to it.
    /// </summary>
    List<IRenpyUISelectable> m_ChildSelectables = new List<IRenpyUISelectable>();
    bool m_GroupActive = false;
    /// <summary>
    /// True while input is mouse or touch. In that mode the group is held open, and confirm and
    /// cancel do not toggle it.
    /// </summary>
    bool m_ModalityEnableOverride = false;

    public float FocussedAlpha = 0.15f;
    public float SelectedAlpha = 0.4f;
    public Image BackgroundHighlight;
    public float IdleAlpha;

    public bool Active
    {
        get { return m_GroupActive; }
    }

    void Awake()
    {
        m_ChildSelectables.Clear();
        FindSelectablesInChildren(transform);
    }

    /// <summary>
    /// Depth-first walk that inspects only the children and their descendants, never the button's
    /// own object.
    /// </summary>
    void FindSelectablesInChildren(Transform parent)
    {
        foreach (Transform child in parent)
        {
            IRenpyUISelectable selectable = child.GetComponent<IRenpyUISelectable>();
            if (selectable != null)
            {
                m_ChildSelectables.Add(selectable);
            }

            FindSelectablesInChildren(child);
        }
    }

    /// <summary>
    /// Applies the current modality at once, then follows later changes. Each call adds a
    /// subscription, so each OnShow must be paired with an OnHide.
    /// </summary>
    public void OnShow()
    {
        OnModalityChanged(Renpy.Input.CurrentInputModality);
        Renpy.Input.ModalityChangedEvent += OnModalityChanged;
    }

    public void OnHide()
    {
        Renpy.Input.ModalityChangedEvent -= OnModalityChanged;
    }

    public void OnInitializeStyle()
    {
        var parentStyle = Renpy.CurrentContext.GetVariableObject("style.navigation_button_text") as Style;
        var groupStyle = new Style();
        groupStyle.SetParentStyle(parentStyle);
        groupStyle.SetPropertyFromValue(StylePropertyId.size, new SimpleExpressionEngine.DataValue(28f));

        StyleHelper.ApplyOnlyTextStyle(groupStyle, textObject);
        StyleHelper.ApplyButtonColoursAndOutlineStyle(groupStyle, this);
        StyleHelper.ApplyButtonAudioStyle(Renpy.CurrentContext.GetVariableObject("style.navigation_button") as Style, this);

        // The button is made non-interactable while its group is open. Copying the idle colour and
        // outlines into the disabled ones keeps it from looking greyed out then.
        textDisabledColor = textIdleColor;
        disabledOutlines = idleOutlines;
    }

    void OnModalityChanged(RenpyInputModality newModality)
    {
        m_ModalityEnableOverride = newModality == RenpyInputModality.Mouse || newModality == RenpyInputModality.Touch;
        SetGroupActive(m_ModalityEnableOverride);
    }

    public override void OnButtonConfirmed()
    {
        base.OnButtonConfirmed();

        // In mouse or touch mode the group is already open, so confirming does nothing beyond the
        // base behaviour.
        if (!m_ModalityEnableOverride)
        {
            SetGroupActive(true);

            foreach (IRenpyUISelectable selectable in m_ChildSelectables)
            {
                // Selects the first interactable child in discovery order and skips null entries;
                // if none is interactable, selection is left unchanged.
                if (selectable != null && selectable.GetSelectable().interactable)
                {
                    EventSystem.current.SetSelectedGameObject(selectable.GetSelectable().gameObject);
                    break;
                }
            }
        }
    }

    public override void RefreshTextColor()
    {
        base.RefreshTextColor();
        
        //Set the style of the sliders according to the current display style
        RenpySliderUI.DisplayStyle childStyle = RenpySliderUI.DisplayStyle.Idle;
        // Idle, Hover and Selected set the highlight alpha to IdleAlpha, FocussedAlpha and
        // SelectedAlpha. Any other style leaves the alpha as it is, and children then get Idle.
        switch (CurrentDisplayStyle)
        {
            case (ButtonDisplayStyle.Idle):
                childStyle = RenpySliderUI.DisplayStyle.Idle;
                var idleColour = BackgroundHighlight.color;
                idleColour.a = IdleAlpha;
                BackgroundHighlight.color = idleColour;
                break;
            case (ButtonDisplayStyle.Hover):
                childStyle = RenpySliderUI.DisplayStyle.Hover;
                var focussedColour = BackgroundHighlight.color;
                focussedColour.a = FocussedAlpha;
                BackgroundHighlight.color = focussedColour;
                break;
            case (ButtonDisplayStyle.Selected):
                childStyle = RenpySliderUI.DisplayStyle.Selected;
                var selectedColour = BackgroundHighlight.color;
                selectedColour.a = SelectedAlpha;
                BackgroundHighlight.color = selectedColour;
                break;
            default:
                break;
        }

        foreach (IRenpyUISelectable selectable in m_ChildSelectables)
        {
            // Only sliders and toggle buttons follow the group's style; other selectables are left
            // alone.
            RenpySliderUI slider = selectable as RenpySliderUI;
            RenpyToggleButtonUI toggleButton = selectable as RenpyToggleButtonUI;

            if (slider != null)
            {
                slider.CurrentDisplayStyle = childStyle;
                slider.RefreshTextColor();
            }
            else if (toggleButton != null)
            {
                ButtonDisplayStyle childButtonStyle = CurrentDisplayStyle;

                // Toggle buttons use Selected to represent an active toggle option.
                // Make sure if a group is active that we don't highlight that option as in focus.
                if (CurrentDisplayStyle == ButtonDisplayStyle.Selected)
                {
                    childButtonStyle = ButtonDisplayStyle.Idle;
                }

                toggleButton.CurrentDisplayStyle = childButtonStyle;
                toggleButton.RefreshTextColor();
            }
        }
    }

    private void SetGroupActive(bool activate)
    {
        foreach(IRenpyUISelectable child in m_ChildSelectables)
        {
            child.EnableSelectable(activate);
        }

        m_GroupActive = activate;
        // The group button and its children are never selectable at the same time: enabling the
        // children disables the button, and the reverse.
        buttonObject.interactable = !activate;

        //Reset our focus if we're forcing this group to be enabled
        if (m_ModalityEnableOverride)
        {
            // A forced-open group never shows a hover or selected state on its own button.
            CurrentDisplayStyle = ButtonDisplayStyle.Idle;
            RefreshTextColor();

            var innerHighlightColour = BackgroundHighlight.color;
            innerHighlightColour.a = IdleAlpha;
            BackgroundHighlight.color = innerHighlightColour;
        }

        //Update the tooltips to engine button navigation
        if (activate)
        {
            Renpy.Input.SetTooltipContext(RenpyInputTooltipContext.InnerNavigation);
        }
        else
        {
            Renpy.Input.SetTooltipContext(RenpyInputTooltipContext.NavigationButtons);
        }
    }

    /// <summary>
    /// Only a group opened by confirm can be closed here; with mouse or touch input the group stays
    /// open.
    /// </summary>
    public void OnCancelInput()
    {
        //Bail out of in-group navigation
        if (m_GroupActive && !m_ModalityEnableOverride)
        {
            SetGroupActive(false);
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }
}
