/*
 * Builds the preferences screen from fixed lists of slider, toggle and group descriptions. Each
 * description is bound by index to a pre-placed widget, and the unused widgets are hidden. OnShow
 * runs Setup, shows the navigation screen and triggers game-menu unlocks. Setup pauses play
 * outside the main menu, or hides the main menu layer inside it, takes a copy of all preferences
 * and fills the widgets. OnHide undoes the pause or the layer hiding. Return closes the screen,
 * restores the previous menu and saves preferences. Update sends cancel input to the active group
 * first.
 */
using System;
using System.Collections.Generic;
using RenPyParser;
using RenPyParser.VGPrompter.DataHolders;
using RenpyParser;
using SimpleExpressionEngine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RenpyPreferencesMenuUI : RenpyScreenBehaviour
{
	[Header("Renpy Preferences")]
	public RenpySliderUI[] sliders;

	/// <summary>
	/// Each widget list needs at least as many elements as the entries Setup adds, otherwise the
	/// setup methods throw ArgumentOutOfRangeException.
	/// </summary>
	public List<RenpyToggleButtonUI> Toggles = new List<RenpyToggleButtonUI>();

	public List<RenpyNavigationGroupButtonUI> NavigationGroupButtons = new List<RenpyNavigationGroupButtonUI>();

	public RenpyButtonUI version;

	/// <summary>
	/// The scratch lists keep the unlocalised label keys in widget order, so SwitchLanguage can
	/// look the labels up again.
	/// </summary>
	private List<RenpyPreferencesMenuSliderUI> m_ScratchSliders = new List<RenpyPreferencesMenuSliderUI>();

	private List<RenpyPreferencesMenuCheckBoxUI> m_ScratchToggles = new List<RenpyPreferencesMenuCheckBoxUI>();

	private List<RenpyPreferencesNavigationGroupUI> m_ScratchGroups = new List<RenpyPreferencesNavigationGroupUI>();

	/// <summary>
	/// A copy of all preference values taken each time Setup runs.
	/// </summary>
	private Dictionary<int, float> prefs_backup;

	public RenpyNavigationGroupButtonUI DefaultSelectedNavigationGroup;

	public LanguageSelector languageSelector;

	private RenpyNavigationUI m_NavigationScreen;

	private RenpyContextDataProvider m_RenpyContextDataProvider = new RenpyContextDataProvider();

	/// <summary>
	/// Relies on entry i of each scratch list still being bound to widget i, as the setup methods
	/// arranged it.
	/// </summary>
	public void SwitchLanguage()
	{
		for (int i = 0; i < m_ScratchToggles.Count; i++)
		{
			Toggles[i].Text = Renpy.Text.GetLocalisedString(m_ScratchToggles[i].Text);
		}
		for (int j = 0; j < m_ScratchSliders.Count; j++)
		{
			sliders[j].Text = Renpy.Text.GetLocalisedString(m_ScratchSliders[j].Text);
		}
		for (int k = 0; k < m_ScratchGroups.Count; k++)
		{
			NavigationGroupButtons[k].textObject.text = Renpy.Text.GetLocalisedString(m_ScratchGroups[k].Text);
		}
	}

	/// <summary>
	/// Binds the first activeCount entries to sliders and hides the remaining ones. The value is
	/// set last, after minValue and maxValue, so a Unity slider clamps it to the new range rather
	/// than the old one.
	/// </summary>
	public static void SetupMenuSliders(List<RenpyPreferencesMenuSliderUI> entries, int activeCount, RenpySliderUI[] sliders)
	{
		if (activeCount > sliders.Length)
		{
			throw new ArgumentOutOfRangeException("There aren't enough sliders for the prefs menu");
		}
		for (int i = 0; i < activeCount; i++)
		{
			sliders[i].Visible = false;
			sliders[i].Text = Renpy.Text.GetLocalisedString(entries[i].Text);
			sliders[i].PreferenceType = entries[i].Pref;
			sliders[i].slider.minValue = entries[i].Min;
			sliders[i].slider.maxValue = entries[i].Max;
			sliders[i].Visible = true;
			sliders[i].Value = Renpy.Preferences.GetPreference(entries[i].Pref);
		}
		for (int j = activeCount; j < sliders.Length; j++)
		{
			sliders[j].Visible = false;
		}
	}

	/// <summary>
	/// Binds entries to toggles by index and sets each on state from IsPreferenceEnabled. An
	/// opposite preference is copied only when the entry has one.
	/// </summary>
	public static void SetupMenuToggles(List<RenpyPreferencesMenuCheckBoxUI> entries, List<RenpyToggleButtonUI> Toggles)
	{
		if (entries.Count > Toggles.Count)
		{
			throw new ArgumentOutOfRangeException("There aren't enough toggles for the prefs menu");
		}
		Debug.Log("entries = " + entries.Count + " Toggles = " + Toggles.Count);
		int i;
		for (i = 0; i < entries.Count; i++)
		{
			RenpyToggleButtonUI toggle = Toggles[i];
			toggle.Visible = true;
			toggle.Text = Renpy.Text.GetLocalisedString(entries[i].Text);
			toggle.PreferenceType = entries[i].Pref;
			Debug.Log(entries[i].Pref);
			if (entries[i].OppositePref.HasValue)
			{
				toggle.OppositePreferenceType = entries[i].OppositePref;
			}
			toggle.isOn = Renpy.Preferences.IsPreferenceEnabled(entries[i].Pref);
		}
		// Styling is skipped when there is no current context or the launcher is active. Otherwise
		// each used toggle gets a child of check_button whose borders are all zero.
		if (Renpy.CurrentContext != null && !Renpy.LauncherMain.IsLauncherActive())
		{
			Style checkButtonStyle = Renpy.CurrentContext.GetVariableObject("style.check_button") as Style;
			Style checkButtonTextStyle = Renpy.CurrentContext.GetVariableObject("style.check_button_text") as Style;
			Style toggleStyle = new Style();
			toggleStyle.SetParentStyle(checkButtonStyle);
			toggleStyle.SetPropertyFromValue(StylePropertyId.borders, new DataValue(new RenpyStandardProxyLib.Borders(0f, 0f, 0f, 0f)));
			for (int j = 0; j < entries.Count; j++)
			{
				RenpyToggleButtonUI button = Toggles[j];
				StyleHelper.ApplyButtonStyle(toggleStyle, checkButtonTextStyle, button);
			}
		}
		// The index continues from the entry count, so only the unused toggles are hidden.
		while (i < Toggles.Count)
		{
			Toggles[i].Visible = false;
			i++;
		}
	}

	/// <summary>
	/// Activates a group button per entry, sets its localised label and calls its OnShow, then
	/// deactivates the rest.
	/// </summary>
	private void SetupMenuGroups(List<RenpyPreferencesNavigationGroupUI> entries)
	{
		if (entries.Count > NavigationGroupButtons.Count)
		{
			throw new ArgumentOutOfRangeException("There aren't enough groups for the prefs menu");
		}
		int i;
		for (i = 0; i < entries.Count; i++)
		{
			RenpyNavigationGroupButtonUI groupButton = NavigationGroupButtons[i];
			groupButton.gameObject.SetActive(true);
			groupButton.textObject.text = Renpy.Text.GetLocalisedString(entries[i].Text);
			groupButton.OnShow();
		}
		while (i < NavigationGroupButtons.Count)
		{
			NavigationGroupButtons[i].gameObject.SetActive(false);
			i++;
		}
	}

	public void Setup()
	{
		if (!m_ScreenManager.InMainMenu)
		{
			UnityPS.PauseManager.Paused = true;
		}
		else
		{
			Renpy.Images.HideLayer(RenpyMainMenuUI.s_MainMenuLayerName);
		}
		// The copy is taken before any widget is filled.
		prefs_backup = Renpy.Preferences.GetPreferences();
		m_ScratchSliders.Clear();
		// Ranges: text speed 20 to 180, auto-forward 1 to 10 (matching RenpyPreferences' limits),
		// volumes 0 to 1. Volume sliders start from the scaled GetPreference value.
		m_ScratchSliders.Add(new RenpyPreferencesMenuSliderUI("Text Speed", PreferenceType.TextSpeed, 20f, 180f));
		m_ScratchSliders.Add(new RenpyPreferencesMenuSliderUI("Auto-Forward Time", PreferenceType.AutoForwardTime, 1f, 10f));
		m_ScratchSliders.Add(new RenpyPreferencesMenuSliderUI("Sound Volume", PreferenceType.SoundVolume, 0f, 1f));
		m_ScratchSliders.Add(new RenpyPreferencesMenuSliderUI("Music Volume", PreferenceType.MusicVolume, 0f, 1f));
		SetupMenuSliders(m_ScratchSliders, m_ScratchSliders.Count, sliders);
		m_ScratchToggles.Clear();
		m_ScratchToggles.Add(new RenpyPreferencesMenuCheckBoxUI("Skip Unseen Text", PreferenceType.SkipUnseenText));
		m_ScratchToggles.Add(new RenpyPreferencesMenuCheckBoxUI("Skip After Choices", PreferenceType.SkipAfterChoices));
		m_ScratchToggles.Add(new RenpyPreferencesMenuCheckBoxUI("Enable Content Warnings", PreferenceType.EnableContentWarnings));
		SetupMenuToggles(m_ScratchToggles, Toggles);
		m_ScratchGroups.Clear();
		m_ScratchGroups.Add(new RenpyPreferencesNavigationGroupUI("Skip Options"));
		m_ScratchGroups.Add(new RenpyPreferencesNavigationGroupUI("Text Options"));
		m_ScratchGroups.Add(new RenpyPreferencesNavigationGroupUI("Audio Options"));
		m_ScratchGroups.Add(new RenpyPreferencesNavigationGroupUI("Language"));
		m_ScratchGroups.Add(new RenpyPreferencesNavigationGroupUI("Display Options"));
		SetupMenuGroups(m_ScratchGroups);
	}

	/// <summary>
	/// Particle bursts are cleared first. languageSelector.Setup runs after Setup has filled the
	/// widgets.
	/// </summary>
	public override void OnShow()
	{
		RenpyStandardProxyLib.ParticleBurst.ForceKillAll();
		Setup();
		languageSelector.Setup();
		RenpyNavigationUI screen = m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
		// Update and Return use this stored navigation screen, so they depend on OnShow having
		// run.
		m_NavigationScreen = screen;
		m_ScreenManager.RequestShowScreen(screen);
		IContextAccess context = Renpy.CurrentContext;
		m_RenpyContextDataProvider.SetExectionContext(context);
		Renpy.UnlockSystem.TriggerByContext(UnlockInfo.UnlockContext.GameMenu, m_RenpyContextDataProvider);
	}

	/// <summary>
	/// Reverses Setup: unpauses outside the main menu, or shows the main menu layer again inside
	/// it.
	/// </summary>
	public override void OnHide()
	{
		if (!m_ScreenManager.InMainMenu)
		{
			UnityPS.PauseManager.Paused = false;
		}
		else
		{
			Renpy.Images.ShowLayer(RenpyMainMenuUI.s_MainMenuLayerName);
		}
		RenpyNavigationUI screen = m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
		if (screen != null)
		{
			m_ScreenManager.RequestHideScreen(screen);
		}
		// OnHide is called on every group button, active or not.
		foreach (RenpyNavigationGroupButtonUI navigationGroupButton in NavigationGroupButtons)
		{
			navigationGroupButton.OnHide();
		}
	}

	/// <summary>
	/// Hides this screen and restores the main menu or the navigation screen. It then awaits the
	/// save, so the caller continues while the save runs.
	/// </summary>
	public override async void Return()
	{
		_ = Renpy.CurrentContext;
		RequestHide();
		if (m_ScreenManager.InMainMenu)
		{
			RenpyMainMenuUI screen = m_ScreenManager.GetScreen<RenpyMainMenuUI>(RenpyScreenID.MainMenu);
			m_ScreenManager.RequestShowScreen(screen);
			// Focus goes to navigation button index 2, so the navigation screen must have at least
			// three buttons.
			EventSystem.current.SetSelectedGameObject(m_NavigationScreen.buttons[2].gameObject);
		}
		else
		{
			RenpyNavigationUI navigationScreen = m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
			if (navigationScreen != null)
			{
				navigationScreen.OnMenuClose();
			}
		}
		await Renpy.LauncherMain.SavePreferences();
	}

	public async void SavePreferencesOnLanguageChange()
	{
		await Renpy.LauncherMain.SavePreferences();
	}

	/// <summary>
	/// The version button uses a child of main_menu_version with #cccccc hover and selected
	/// colours. It shows Application.version and is interactable only when the debug console can
	/// open.
	/// </summary>
	public override void OnInitializeStyle()
	{
		Style sliderLabelStyle = Renpy.CurrentContext.GetVariableObject("style.slider_label_text") as Style;
		Style versionStyle = Renpy.CurrentContext.GetVariableObject("style.main_menu_version") as Style;
		Style versionButtonStyle = new Style();
		versionButtonStyle.SetParentStyle(versionStyle);
		versionButtonStyle.SetPropertyFromValue(StylePropertyId.hover_color, new DataValue("#cccccc"));
		versionButtonStyle.SetPropertyFromValue(StylePropertyId.selected_color, new DataValue("#cccccc"));
		RenpySliderUI[] sliderArray = sliders;
		foreach (RenpySliderUI slider in sliderArray)
		{
			StyleHelper.ApplySliderStyle(sliderLabelStyle, slider);
		}
		StyleHelper.ApplyButtonTextStyle(versionButtonStyle, version);
		version.Text = Application.version;
		if (!Renpy.DebugConsole.CanOpen)
		{
			version.Interactable = false;
		}
		foreach (RenpyNavigationGroupButtonUI navigationGroupButton in NavigationGroupButtons)
		{
			navigationGroupButton.OnInitializeStyle();
		}
	}

	/// <summary>
	/// Handles cancel only while no modal screen is active. An active group receives the cancel
	/// first, and only the first active one.
	/// </summary>
	public void Update()
	{
		if (Renpy.Input.CancelInputDetected && !m_ScreenManager.AnyModalScreensActive())
		{
			bool handled = false;
			foreach (RenpyNavigationGroupButtonUI navigationGroupButton in NavigationGroupButtons)
			{
				if (navigationGroupButton.Active)
				{
					navigationGroupButton.OnCancelInput();
					handled = true;
					break;
				}
			}
			// With no active group: Return when the navigation menu holds the selection, otherwise
			// focus navigation button 2 in the main menu or button 4 in game.
			if (!handled)
			{
				if (m_NavigationScreen.NavigationMenuCurrentlySelected())
				{
					Return();
				}
				else if (m_ScreenManager.InMainMenu)
				{
					EventSystem.current.SetSelectedGameObject(m_NavigationScreen.buttons[2].gameObject);
				}
				else
				{
					EventSystem.current.SetSelectedGameObject(m_NavigationScreen.buttons[4].gameObject);
				}
			}
		}
	}

	public void OpenDebugConsole()
	{
		Renpy.DebugConsole.Open();
	}

	/// <summary>
	/// Returns null when no default navigation group is assigned.
	/// </summary>
	public override Selectable GetDefaultSelectable()
	{
		return DefaultSelectedNavigationGroup?.buttonObject;
	}
}
