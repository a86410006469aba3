/*
 * ShowChoiceMenu stores the entries and asks to be shown; OnRefreshStyle then fills one button per
 * entry, and a press stores the entry in Selected and asks to be hidden. While shown, a language
 * change rewrites the texts. Keyboard or controller focus starts on the first choice, or on the
 * last one in a rigged menu.
 */
using System;
using System.Collections.Generic;
using RenPyParser.VGPrompter.DataHolders;
using UnityEngine;
using UnityEngine.UI;

public class RenpyChoiceMenuUI : RenpyScreenBehaviour
{
	[Header("Renpy Choice Menu")]
	public VerticalLayoutGroup vboxLayout;

	public RenpyButtonUI[] buttons;

	// The entry the player picked; null until a button of the menu now showing is pressed.
	public RenpyChoiceEntryUI Selected { get; private set; }

	private List<RenpyChoiceEntryUI> m_Entries;

	/// <summary>
	/// How many entries are shown; buttons from this index on are hidden.
	/// </summary>
	private int m_Count;

	private bool m_Interact;

	private bool m_Rigged;

	public void ShowChoiceMenu(List<RenpyChoiceEntryUI> entries, int count, bool interact, bool rigged = false)
	{
		if (count > buttons.Length)
		{
			// Thrown before any state changes, so a menu already shown keeps its entries.
			throw new ArgumentOutOfRangeException("There aren't enough buttons for the choice menu");
		}
		this.Selected = null;
		this.m_Entries = entries;
		this.m_Count = count;
		this.m_Interact = interact;
		this.m_Rigged = rigged;
		base.RequestShow();
	}

	public override void OnInitializeStyle()
	{
		Style buttonStyle = Renpy.CurrentContext.GetVariableObject("style.choice_button", false) as Style;
		Style buttonTextStyle = Renpy.CurrentContext.GetVariableObject("style.choice_button_text", false) as Style;
		foreach (RenpyButtonUI button in this.buttons)
		{
			StyleHelper.ApplyButtonStyle(buttonStyle, buttonTextStyle, button);
		}
	}

	// Fills one button per entry (a menu without interaction only shows its choices) and wraps keyboard navigation.
	public override void OnRefreshStyle()
	{
		// With no entries nothing is shown.
		int count = (this.m_Entries != null) ? this.m_Count : 0;
		for (int i = 0; i < this.buttons.Length; i++)
		{
			RenpyButtonUI button = this.buttons[i];
			button.Visible = i < count;
			if (i >= count)
			{
				continue;
			}
			button.Text = this.m_Entries[i].Text;
			button.UserObject = this.m_Entries[i];
			button.Interactable = this.m_Interact;
			button.CurrentDisplayStyle = RenpyButtonUI.ButtonDisplayStyle.Idle;
			button.RefreshTextColor();
			// Up and down wrap around the shown buttons. Example with count 3: button 0 goes up to
			// (0 + 2) % 3 = 2 and down to 1, and button 2 goes down to 0. Only reached with count
			// at least 1, so the modulo never divides by 0.
			RenpyNavigationUI.SetNavigation(button.buttonObject, Navigation.Mode.Explicit,
				this.buttons[(i + count - 1) % count].buttonObject, this.buttons[(i + 1) % count].buttonObject, null, null, true);
		}
	}

	// With a keyboard or controller the focus goes to the choices (the quick menu may hold it).
	public override void OnShow()
	{
		// Subscribed only while shown; OnHide removes the handler.
		Renpy.CurrentLanguageSet += this.OnCurrentLanguageSet;
		// Needs count above 0, because GetDefaultSelectable returns null for an empty menu.
		if (Renpy.Input.CurrentInputModalityIsKeyboardOrController && this.m_Count > 0)
		{
			UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(this.GetDefaultSelectable().gameObject);
		}
	}

	public override void OnHide()
	{
		Renpy.CurrentLanguageSet -= this.OnCurrentLanguageSet;
	}

	private void OnCurrentLanguageSet(ExtendedSystemLanguage language)
	{
		for (int i = 0; i < this.m_Count; i++)
		{
			RenpyChoiceEntryUI entry = this.m_Entries[i];
			// Entries without a localizer keep their text; every shown button is rewritten either
			// way.
			if (entry.GetLocalizedString != null)
			{
				entry.Text = entry.GetLocalizedString();
			}
			this.buttons[i].Text = entry.Text;
		}
	}

	public void OnButtonSelected(RenpyButtonUI button)
	{
		button.OnButtonConfirmed();
		// UserObject holds the entry OnRefreshStyle put on this button.
		this.Selected = (RenpyChoiceEntryUI)button.UserObject;
		base.RequestHide();
	}

	// A rigged menu puts the focus on its last choice.
	public override Selectable GetDefaultSelectable()
	{
		if (this.m_Count == 0)
		{
			return null;
		}
		// Example: a rigged menu of 3 focuses buttons[2], any other focuses buttons[0].
		return this.buttons[this.m_Rigged ? (this.m_Count - 1) : 0].buttonObject;
	}

	public override void UnfocusSelectables()
	{
		foreach (RenpyButtonUI button in this.buttons)
		{
			button.OnButtonUnfocussed();
		}
	}
}
