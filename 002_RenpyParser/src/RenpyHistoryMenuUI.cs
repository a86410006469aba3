/*
 * Shows the dialogue history as one rich-text block in a scroll view, next to the navigation
 * screen. OnShow rebuilds the text from Renpy.HistoryManager, with each entry as a bold speaker
 * name plus localised, interpolated dialogue, and marks a rebuild as requested. Update waits until
 * the RenpyScrollRect reports a finished layout before scrolling. Outside the main menu the game
 * stays paused while the screen is visible. Cancel moves focus to the navigation menu, or returns
 * if that menu already has focus.
 */
using System.Linq;
using System.Text;
using RenpyParser;
using RenPyParser;
using RenPyParser.VGPrompter.DataHolders;
using SimpleExpressionEngine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityPS;

public class RenpyHistoryMenuUI : RenpyScreenBehaviour
{
	public override void OnShow()
	{
		if (!this.m_ScreenManager.InMainMenu)
		{
			PauseManager.Paused = true;
		}
		this.m_NavigationScreen = this.m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
		this.m_ScreenManager.RequestShowScreen(this.m_NavigationScreen);
		// The builder is reused between openings, so it is cleared first.
		this.m_Builder.Clear();
		foreach (RenpyHistoryEntry renpyHistoryEntry in Renpy.HistoryManager.HistoryLines)
		{
			if (!string.IsNullOrEmpty(renpyHistoryEntry.who))
			{
				this.m_Builder.Append("<b>");
				string localisedString = Renpy.Text.GetLocalisedString(renpyHistoryEntry.who, LocalisedStringPostProcessing.None, "persistent", false);
				// The speaker is localised unless it is the player's name variable or the lookup
				// returns a missing marker; in those cases the raw name is shown.
				if (renpyHistoryEntry.who != null && renpyHistoryEntry.who != "" && renpyHistoryEntry.who != Renpy.CurrentContext.GetVariableString("player") && localisedString != "MISSING!" && localisedString != "!MISSING")
				{
					this.m_Builder.Append(Renpy.Text.GetLocalisedString(renpyHistoryEntry.who, LocalisedStringPostProcessing.None, "persistent", false));
				}
				else
				{
					this.m_Builder.Append(renpyHistoryEntry.who);
				}
				this.m_Builder.Append(":</b> ");
			}
			// Entries with no literal text are looked up by whatID instead; both kinds are
			// localised under the entry's own label and then interpolated.
			if (renpyHistoryEntry.what == null)
			{
				this.m_Builder.AppendLine(Renpy.ContextControl.InterpolateText(Renpy.Text.GetLocalisedString(renpyHistoryEntry.whatID, LocalisedStringPostProcessing.None, renpyHistoryEntry.label, false)));
			}
			else
			{
				this.m_Builder.AppendLine(Renpy.ContextControl.InterpolateText(Renpy.Text.GetLocalisedString(renpyHistoryEntry.what, LocalisedStringPostProcessing.None, renpyHistoryEntry.label, false)));
			}
			this.m_Builder.Append("\n");
		}
		string text = this.m_Builder.ToString();
		if (!string.IsNullOrEmpty(text))
		{
			this.HistoryText.text = text;
		}
		else
		{
			// The leading newlines push the centred empty-history message down the view.
			this.HistoryText.text = "\n\n\n\n\n\n\n<align=\"center\">" + Renpy.Text.GetLocalisedString("History is currently empty", LocalisedStringPostProcessing.None, "persistent", false) + "</align>";
		}
		// Clearing the flag makes Update wait for a layout pass that includes the new text.
		this.HistoryScrollRect.LayoutHasBeenRebuilt = false;
		this.m_RebuildState = RenpyHistoryMenuUI.ScreenRebuildState.Requested;
		EventSystem.current.SetSelectedGameObject(this.HistoryScrollbar.gameObject);
	}

	public override void OnHide()
	{
		if (!this.m_ScreenManager.InMainMenu)
		{
			PauseManager.Paused = false;
		}
		RenpyNavigationUI screen = this.m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
		if (screen != null)
		{
			this.m_ScreenManager.RequestHideScreen(screen);
		}
	}

	public override void Return()
	{
		base.RequestHide();
		if (this.m_ScreenManager.InMainMenu)
		{
			RenpyMainMenuUI screen = this.m_ScreenManager.GetScreen<RenpyMainMenuUI>(RenpyScreenID.MainMenu);
			this.m_ScreenManager.RequestShowScreen(screen);
			return;
		}
		RenpyNavigationUI screen2 = this.m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
		if (screen2 != null)
		{
			screen2.OnMenuClose();
		}
	}

	public override void OnInitializeStyle()
	{
		Style style = Renpy.CurrentContext.GetVariableObject("style.say_dialogue", false) as Style;
		if (style == null)
		{
			style = (Renpy.CurrentContext.GetVariableObject("style.normal", false) as Style);
		}
		this.m_HistoryTextStyle = new Style();
		this.m_HistoryTextStyle.SetParentStyle(style);
		this.m_HistoryTextStyle.SetPropertyFromValue(StylePropertyId.align, new DataValue(-1f));
		this.m_HistoryTextStyle.SetPropertyFromValue(StylePropertyId.text_align, new DataValue(-1f));
		StyleHelper.ApplyOnlyTextStyle(this.m_HistoryTextStyle, this.HistoryText);
	}

	private void Update()
	{
		if (this.m_RebuildState == RenpyHistoryMenuUI.ScreenRebuildState.Requested && this.HistoryScrollRect.LayoutHasBeenRebuilt)
		{
			EventSystem.current.SetSelectedGameObject(this.HistoryScrollbar.gameObject);
			// Position (0, 0) scrolls to the bottom, where the most recently appended entries are.
			this.HistoryScrollRect.normalizedPosition = new UnityEngine.Vector2(0f, 0f);
			this.m_RebuildState = RenpyHistoryMenuUI.ScreenRebuildState.Idle;
		}
		// Cancel is ignored while a modal screen is active, so the modal screen handles it.
		if (Renpy.Input.CancelInputDetected && !this.m_ScreenManager.AnyModalScreensActive())
		{
			if (this.m_NavigationScreen.NavigationMenuCurrentlySelected())
			{
				this.Return();
				return;
			}
			EventSystem.current.SetSelectedGameObject(this.m_NavigationScreen.buttons[0].gameObject);
		}
	}

	public override Selectable GetDefaultSelectable()
	{
		return this.HistoryScrollbar;
	}

	public RenpyScrollRect HistoryScrollRect;

	public Scrollbar HistoryScrollbar;

	public TMPro.TextMeshProUGUI HistoryText;

	private RenpyNavigationUI m_NavigationScreen;

	private StringBuilder m_Builder = new StringBuilder();

	private Style m_HistoryTextStyle;

	private RenpyHistoryMenuUI.ScreenRebuildState m_RebuildState;

	private enum ScreenRebuildState
	{
		Idle,
		Requested
	}
}
