/*
 * Shows one poem on a paper image and waits until the player dismisses it. SetData must run first,
 * because OnShow reads the paper name and OnRefreshStyle reads the poem. OnShow shows the paper if
 * it is missing, records that a poem has been seen and labels the continue button for the current
 * input type. OnRefreshStyle fills, styles and sizes the text, then applies any per-author font
 * override. OnInput turns true once the button is clicked, submit is pressed, monkey testing runs
 * or the game is skipping. The modality handler is subscribed in OnShow and removed in OnHide.
 */
using System;
using System.Threading.Tasks;
using RenPyParser;
using RenPyParser.Images;
using RenPyParser.Screens.PoemScreen;
using RenPyParser.Transforms;
using RenPyParser.VGPrompter.DataHolders;
using RenpyParser;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityPS.Pool;

public class RenpyPoemUI : RenpyScreenBehaviour
{
	private static readonly float k_PaperWidth = 710f;

	/// <summary>
	/// Side margin beside the paper as a fraction of screen width, scaled by 0.8; with a width of
	/// 1280 this gives (1280 - 710) / 2 / 1280 * 0.8 ≈ 0.178.
	/// </summary>
	private static readonly float k_Threshold = (ApplyTransformData.k_Screen.x - k_PaperWidth) / 2f / ApplyTransformData.k_Screen.x * 0.8f;

	private Poem m_Poem;

	private string m_Paper;

	/// <summary>
	/// Set by ClickContinue and cleared in OnShow and OnHide, so a click on one poem cannot dismiss
	/// the next.
	/// </summary>
	private bool m_ButtonClicked;

	public TextMeshProUGUI text;

	public Scrollbar PoemScrollbar;

	public RectTransform ContentSize;

	public TextMeshProUGUI continueButtonText;

	public PoemStyleOverrideHolder styleOverrideHolder;

	public override void OnShow()
	{
		m_ButtonClicked = false;
		// The paper is shown on the "master" layer only when no image by that name exists yet, and
		// is then given z order 4.
		Renpy.Images.TryGetImage(m_Paper, out var img);
		if ((object)img == null)
		{
			m_ScreenManager.Show(m_Paper, "master");
			if (Renpy.Images.TryGetImage(m_Paper, out var img2))
			{
				img2.Ref.SetZOrder(4);
			}
		}
		_ = "[SELECT] " + Renpy.Text.GetLocalisedString("Continue");
		// Sets persistent.first_poem to 1 and saves persistent data at once, not at the next save.
		Renpy.CurrentContext.SetVariableFloat("persistent.first_poem", 1f);
		Renpy.Saves.SavePersistent();
		// Mouse and touch get the plain label; any other modality gets the controller Select glyph
		// in front of it.
		if (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse || Renpy.Input.CurrentInputModality == RenpyInputModality.Touch)
		{
			continueButtonText.text = Renpy.Text.GetLocalisedString("Continue");
		}
		else
		{
			continueButtonText.text = RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.Select) + " " + Renpy.Text.GetLocalisedString("Continue");
		}
		// OnHide removes this handler, so the label stops updating after the screen closes.
		Renpy.Input.ModalityChangedEvent += OnModalityChanged;
	}

	public void OnModalityChanged(RenpyInputModality modality)
	{
		if (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse || Renpy.Input.CurrentInputModality == RenpyInputModality.Touch)
		{
			continueButtonText.text = Renpy.Text.GetLocalisedString("Continue");
		}
		else
		{
			continueButtonText.text = RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.Select) + " " + Renpy.Text.GetLocalisedString("Continue");
		}
	}

	public override void OnRefreshStyle()
	{
		// Scrolls back to the top, because the previous poem's scroll position would otherwise
		// carry over.
		GetComponentInChildren<ScrollRect>(true).verticalNormalizedPosition = 1f;
		// This call is not awaited; it reads the scrollbar size a frame later, after the new text
		// has changed the layout.
		RefreshScrollbarStep();
		// Real newlines are turned into the two characters backslash and n, and this escaped text
		// is the string passed to the localisation lookup.
		string text = m_Poem.text.Trim().Replace("\n", "\\n");
		string title = string.Empty;
		// A title is looked up only when it has visible characters; untitled poems still begin
		// with the two line breaks.
		if (!string.IsNullOrEmpty(m_Poem.title) && !string.IsNullOrWhiteSpace(m_Poem.title))
		{
			title = Renpy.Text.GetLocalisedString(m_Poem.title);
		}
		this.text.text = title + "\n\n" + Renpy.Text.GetLocalisedString(text, LocalisedStringPostProcessing.ReplaceLineBreaks, "persistent", true);
		string name = GetTextStyle();
		// For example, a sayori poem reads the "style.sayori_text" variable.
		StyleHelper.ApplyTextStyle(Renpy.CurrentContext.GetVariableObject("style." + name) as Style, this.text);
		// The content height follows the styled text's preferred height, so the scroll area
		// matches the poem length.
		Vector2 preferredValues = this.text.GetPreferredValues();
		ContentSize.sizeDelta = new Vector2(0f, preferredValues.y);
		// The override is applied after the style, so its font replaces the styled one.
		PoemStyleOverrideHolder.PoemStyleOverride replacementStyle = styleOverrideHolder.GetReplacementStyle(m_Poem.author, Renpy.CurrentLanguage);
		if (replacementStyle != null)
		{
			// A size of zero or less keeps the styled font size; the font itself is assigned in
			// every case.
			if (replacementStyle.replacementFontSize > 0f)
			{
				this.text.fontSize = replacementStyle.replacementFontSize;
			}
			this.text.font = replacementStyle.replacementFont;
		}
	}

	/// <summary>
	/// Maps the author to a style name. yuri_2 is checked before yuri_3, so a poem with both flags
	/// gets yuri_text_2. Any other author throws.
	/// </summary>
	private string GetTextStyle()
	{
		if (m_Poem.author == "yuri" && m_Poem.yuri_2)
		{
			return "yuri_text_2";
		}
		if (m_Poem.author == "yuri" && m_Poem.yuri_3)
		{
			return "yuri_text_3";
		}
		if (m_Poem.author == "yuri" && !m_Poem.yuri_2 && !m_Poem.yuri_3)
		{
			return "yuri_text";
		}
		if (m_Poem.author == "sayori")
		{
			return "sayori_text";
		}
		if (m_Poem.author == "natsuki")
		{
			return "natsuki_text";
		}
		if (m_Poem.author == "monika")
		{
			return "monika_text";
		}
		throw new InvalidOperationException("Cannot determine Poem Text Style");
	}

	/// <summary>
	/// Picks how many discrete positions the scrollbar has from its handle size. Example: a size of
	/// 0.3 gives round(0.7 * 10) + 5 = 12 steps.
	/// </summary>
	private async void RefreshScrollbarStep()
	{
		// Task.Yield repeats until Time.frameCount moves on, so the size is read after at least
		// one frame has passed.
		int startFrame = Time.frameCount;
		while (Time.frameCount == startFrame)
		{
			await Task.Yield();
		}
		// A size of exactly 1 means all the text fits, so one step is enough; sizes above 0.9 and
		// 0.8 get 2 and 3 steps.
		if (PoemScrollbar.size == 1f)
		{
			PoemScrollbar.numberOfSteps = 1;
			return;
		}
		if (PoemScrollbar.size > 0.9f)
		{
			PoemScrollbar.numberOfSteps = 2;
			return;
		}
		if (PoemScrollbar.size > 0.8f)
		{
			PoemScrollbar.numberOfSteps = 3;
			return;
		}
		float remaining = 1f - PoemScrollbar.size;
		remaining *= 10f;
		PoemScrollbar.numberOfSteps = Mathf.RoundToInt(remaining) + 5;
	}

	public override void OnHide()
	{
		m_ButtonClicked = false;
		// Hides the paper shown in OnShow and also closes the dialog screen if it is open.
		m_ScreenManager.Hide(m_Paper);
		if (m_ScreenManager.IsScreenShowing(RenpyScreenID.DialogScreen))
		{
			m_ScreenManager.RequestHideScreen(RenpyScreenID.DialogScreen);
		}
		Renpy.Input.ModalityChangedEvent -= OnModalityChanged;
	}

	public override void Return()
	{
		RequestHide();
	}

	public override void OnInitializeStyle()
	{
	}

	public void SetData(object currentpoem, string paper)
	{
		m_Poem = (Poem)currentpoem;
		m_Paper = paper;
	}

	public void ClickContinue()
	{
		m_ButtonClicked = true;
	}

	/// <summary>
	/// The checks run in order: button click, submit press, monkey testing, then skipping state.
	/// </summary>
	public bool OnInput()
	{
		if (m_ButtonClicked)
		{
			return true;
		}
		if (Renpy.Input.SubmitInputDetected)
		{
			return true;
		}
		if (RenpyMainBase.MonkeyTestActive)
		{
			return true;
		}
		return Renpy.ContextControl.IsSkipping;
	}

	public override Selectable GetDefaultSelectable()
	{
		return PoemScrollbar;
	}
}
