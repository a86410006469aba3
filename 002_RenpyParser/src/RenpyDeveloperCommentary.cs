/*
 * Shows developer commentary text and a play-audio button on a separate canvas, styled from Ren'Py
 * style variables, and saves and restores that UI state. OnRefreshStyle runs on Start, styles the
 * text, button and panel, and leaves the canvas hidden. Hide closes the canvas temporarily and
 * later reopens it only if the DeveloperCommentary preference is on. Save and Load must stay in
 * matching order: active flag, displayed text, last seen text, then audio tag.
 */
using System.Runtime.Serialization;
using RenPyParser;
using RenpyParser;
using RenPyParser.VGPrompter.DataHolders;
using SimpleExpressionEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RenpyDeveloperCommentary : MonoBehaviour, IListenToPreferences
{
	public Canvas DeveloperCommentaryCanvas;
	public HorizontalOrVerticalLayoutGroup PanelLayout;
	public TextMeshProUGUI CommentaryText;
	public RenpyButtonUI PlayAudioButton;

	private Lines m_DeveloperCommentaryLines;

	static char[] m_StripChars = { '"', ' ' };

	private string m_LastSeenText = "";

	private string m_CurrentAudioTag = "";

	/// <summary>
	/// Records that Hide(true) closed the canvas, so Hide(false) reopens only what Hide itself
	/// closed.
	/// </summary>
	private bool m_Hidden = false;

	void Start()
	{
		OnRefreshStyle();
	}

	void OnDestroy()
	{
	}

	public void PreferenceChanged(PreferenceType pref, float value)
	{
	}

	public void Hide(bool shouldHide)
	{
		// Acts only when the canvas is active; hiding an already hidden canvas leaves m_Hidden
		// false, so a later Hide(false) does not show it.
		if (shouldHide && DeveloperCommentaryCanvas.gameObject.activeSelf)
		{
			DeveloperCommentaryCanvas.gameObject.SetActive(false);
			m_Hidden = true;
		}
		else if (!shouldHide && m_Hidden)
		{
			m_Hidden = false;
			// Reopening checks the preference again, so a preference turned off while hidden keeps
			// the canvas closed.
			DeveloperCommentaryCanvas.gameObject.SetActive(Renpy.Preferences.IsPreferenceEnabled(PreferenceType.DeveloperCommentary));

		}
	}

	public void PlayAudio()
	{
	}

	public void OnRefreshStyle()
	{
		Style say_style = Renpy.CurrentContext.GetVariableObject("style.say_dialogue") as Style;
		// A new style parented to say_dialogue inherits its text properties and overrides only
		// align and text_align.
		Style adjusted_style = new Style();
		adjusted_style.SetParentStyle(say_style);
		adjusted_style.SetPropertyFromValue(StylePropertyId.align, new DataValue(-1.0f));
		adjusted_style.SetPropertyFromValue(StylePropertyId.text_align, new DataValue(-1.0f));
		StyleHelper.ApplyOnlyTextStyle(adjusted_style, CommentaryText);

		Style button_style = Renpy.CurrentContext.GetVariableObject("style.quick_button") as Style;
		Style button_text = Renpy.CurrentContext.GetVariableObject("style.quick_button_text") as Style;
		StyleHelper.ApplyButtonStyle(button_style, button_text, PlayAudioButton);

		// This style has no parent; it sets spacing 8 and places the button row centred
		// horizontally and near the bottom, at yalign 0.95.
		Style inter_ui_buttons_style = new Style();
		inter_ui_buttons_style.SetPropertyFromValue(StylePropertyId.spacing, new DataValue(8.0f));
		inter_ui_buttons_style.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(0.5f));
		inter_ui_buttons_style.SetPropertyFromValue(StylePropertyId.yalign, new DataValue(0.95f));
		StyleHelper.ApplyHVBoxStyle(inter_ui_buttons_style, PanelLayout, true, true, true);

		// Every restyle leaves the canvas hidden whatever its previous state.
		DeveloperCommentaryCanvas.gameObject.SetActive(false);
	}

	public void OnNewText(string text, bool parseAudioTag = true)
	{
	}

	public void Save(System.IO.Stream stream, IFormatter formatter)
	{
		// Active State
		formatter.Serialize(stream, DeveloperCommentaryCanvas.gameObject.activeSelf);

		formatter.Serialize(stream, CommentaryText.text);

		formatter.Serialize(stream, m_LastSeenText);
		formatter.Serialize(stream, m_CurrentAudioTag);
	}

	public void Load(System.IO.Stream stream, IFormatter formatter)
	{
		bool enabled = (bool)formatter.Deserialize(stream);

		// The saved active flag is honoured only if the preference is still enabled at load time.
		DeveloperCommentaryCanvas.gameObject.SetActive(enabled && Renpy.Preferences.IsPreferenceEnabled(PreferenceType.DeveloperCommentary));

		CommentaryText.text = (string)formatter.Deserialize(stream);

		m_LastSeenText = (string)formatter.Deserialize(stream);
		m_CurrentAudioTag = (string)formatter.Deserialize(stream);

		// The play button is shown only when the restored audio tag is non-empty.
		PlayAudioButton.gameObject.SetActive(!string.IsNullOrEmpty(m_CurrentAudioTag));
	}
}
