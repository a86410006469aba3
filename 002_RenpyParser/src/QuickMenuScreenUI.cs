/*
 * Quick-menu buttons that open screens only while a line waits for the player. buttons and
 * buttonScreens are matched by index, and every enable or disable call reruns RefreshInput, which
 * combines m_InputEnabled and m_SkipEnabled into what can be pressed and how Skip looks. Styles
 * come from style.quick_button and style.quick_button_text.
 */
using System;
using RenPyParser.VGPrompter.DataHolders;
using UnityEngine;
using UnityEngine.UI;

// The bar of quick buttons under the say window: each button opens its game menu screen; Skip and Auto are the say window's toggles.
public class QuickMenuScreenUI : RenpyScreenBehaviour
{
	[Header("Renpy Quick Menu")]
	public RenpyButtonUI[] buttons;

	/// <summary>
	/// buttons[i] opens buttonScreens[i], so both arrays need the same length and order; a button
	/// missing from buttons gives index -1 and the lookup throws.
	/// </summary>
	public RenpyScreenID[] buttonScreens;

	public RenpyToggleButtonUI[] toggles;

	/// <summary>
	/// Must carry a RenpyToggleButtonUI, which RefreshInput fetches on each call.
	/// </summary>
	public GameObject skipButton;

	public Button invisibleDefaultFocusButton;

	// True while a line waits for the player: only then do the buttons open a menu.
	public static bool DialogueAdvanced { get; set; }

	private bool m_InputEnabled = true;

	private bool m_SkipEnabled = true;

	public override void OnInitializeStyle()
	{
		Style buttonStyle = Renpy.CurrentContext.GetVariableObject("style.quick_button", false) as Style;
		Style buttonTextStyle = Renpy.CurrentContext.GetVariableObject("style.quick_button_text", false) as Style;
		foreach (RenpyButtonUI button in this.buttons)
		{
			StyleHelper.ApplyButtonStyle(buttonStyle, buttonTextStyle, button);
		}
		foreach (RenpyToggleButtonUI toggle in this.toggles)
		{
			StyleHelper.ApplyButtonStyle(buttonStyle, buttonTextStyle, toggle);
		}
	}

	public void OnButtonSelected(RenpyButtonUI button)
	{
		// Presses while no line waits or while input is off are ignored: no sound and no screen.
		if (!DialogueAdvanced || !this.m_InputEnabled)
		{
			return;
		}
		button.OnButtonConfirmed();
		this.m_ScreenManager.RequestShowScreen(this.buttonScreens[Array.IndexOf(this.buttons, button)]);
	}

	public void EnableSkipButton(bool enable)
	{
		this.m_SkipEnabled = enable;
		this.RefreshInput();
	}

	public void EnableInput()
	{
		this.m_InputEnabled = true;
		this.RefreshInput();
	}

	public void DisableInput()
	{
		this.m_InputEnabled = false;
		this.RefreshInput();
	}

	private void RefreshInput()
	{
		foreach (RenpyButtonUI button in this.buttons)
		{
			button.Interactable = this.m_InputEnabled;
		}
		foreach (RenpyToggleButtonUI toggle in this.toggles)
		{
			toggle.toggleObject.interactable = this.m_InputEnabled;
		}
		RenpyToggleButtonUI skip = this.skipButton.GetComponent<RenpyToggleButtonUI>();
		// Skip works only when both flags are true. Example: after EnableSkipButton(false),
		// DisableInput and then EnableInput, Skip stays disabled until EnableSkipButton(true).
		skip.enabled = this.m_InputEnabled && this.m_SkipEnabled;
		skip.toggleObject.interactable = skip.enabled;
		skip.CurrentDisplayStyle = skip.enabled ? RenpyButtonUI.ButtonDisplayStyle.Idle : RenpyButtonUI.ButtonDisplayStyle.Disabled;
		skip.RefreshTextColor();
	}

	public void RemoveButtonHighlights()
	{
		foreach (RenpyButtonUI button in this.buttons)
		{
			button.OnButtonUnfocussed();
		}
		foreach (RenpyToggleButtonUI toggle in this.toggles)
		{
			// Only toggles shown as hover go back to idle; one shown as selected keeps its look.
			if (toggle.CurrentDisplayStyle == RenpyButtonUI.ButtonDisplayStyle.Hover)
			{
				toggle.CurrentDisplayStyle = RenpyButtonUI.ButtonDisplayStyle.Idle;
				toggle.RefreshTextColor();
			}
		}
	}

	/// <summary>
	/// Default focus goes to invisibleDefaultFocusButton rather than to any button or toggle in the
	/// bar.
	/// </summary>
	public override Selectable GetDefaultSelectable()
	{
		return this.invisibleDefaultFocusButton;
	}
}
