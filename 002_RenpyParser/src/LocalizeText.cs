/*
 * Replaces a TextMeshPro label's text with a localised version of the text it held at Awake, and
 * does so again whenever the current language changes while enabled. An object named "PartText" is
 * handled specially: its first child shows a part number, and for the Chinese languages a whole
 * "Part 1" or "Part 2" key is localised instead and the child is hidden. PostSetTextAction and
 * PostSetTextEvent run after each update.
 */
using System;
using RenpyParser;
using UnityEngine;

public class LocalizeText : MonoBehaviour
{
	private void Awake()
	{
		if (this.targetText == null)
		{
			this.targetText = base.GetComponent<TMPro.TextMeshProUGUI>();
		}
		if (this.targetText != null)
		{
			if (base.gameObject.name == "PartText")
			{
				// PartText must have at least one child, since GetChild(0) is read
				// unconditionally.
				this.numberStringObj = base.transform.GetChild(0).gameObject;
				string b = "";
				if (this.numberStringObj)
				{
					TMPro.TextMeshProUGUI component = this.numberStringObj.GetComponent<TMPro.TextMeshProUGUI>();
					if (component)
					{
						b = component.text;
					}
				}
				if (b != "")
				{
					// Any number text other than "1" counts as part 2; empty text leaves
					// partString null, so the plain path is used.
					if (b == "1")
					{
						this.partString = "Part 1";
					}
					else
					{
						this.partString = "Part 2";
					}
				}
			}
			// The Awake text is kept as the source key, so every refresh localises from it and not
			// from an already translated value.
			this.englishString = this.targetText.text;
		}
	}

	private void OnEnable()
	{
		Renpy.CurrentLanguageSet += new Action<ExtendedSystemLanguage>(this.OnCurrentLanguageSet);
		this.RefreshText(Renpy.CurrentLanguage);
	}

	private void OnDisable()
	{
		Renpy.CurrentLanguageSet -= new Action<ExtendedSystemLanguage>(this.OnCurrentLanguageSet);
	}

	private void OnCurrentLanguageSet(ExtendedSystemLanguage language)
	{
		this.RefreshText(language);
	}

	public virtual void RefreshText(ExtendedSystemLanguage language)
	{
		if (this.targetText == null)
		{
			return;
		}
		// A non-null partString is set only for PartText objects whose child had text.
		if (this.partString != null)
		{
			if (Renpy.CurrentLanguage == ExtendedSystemLanguage.ChineseSimplified || Renpy.CurrentLanguage == ExtendedSystemLanguage.ChineseTraditional || Renpy.CurrentLanguage == ExtendedSystemLanguage.Chinese)
			{
				this.targetText.text = Renpy.Text.GetLocalisedString(this.partString, this.stringPostProcessing, this.label, false);
				this.numberStringObj.SetActive(false);
			}
			else
			{
				this.targetText.text = Renpy.Text.GetLocalisedString(this.englishString, this.stringPostProcessing, this.label, false);
				this.numberStringObj.SetActive(true);
			}
		}
		else
		{
			this.targetText.text = Renpy.Text.GetLocalisedString(this.englishString, this.stringPostProcessing, this.label, false);
		}
		Action<LocalizeText> postSetTextAction = this.PostSetTextAction;
		if (postSetTextAction != null)
		{
			postSetTextAction.Invoke(this);
		}
		UnityEngine.Events.UnityEvent postSetTextEvent = this.PostSetTextEvent;
		if (postSetTextEvent == null)
		{
			return;
		}
		postSetTextEvent.Invoke();
	}

	public string label = "persistent";

	public TMPro.TextMeshProUGUI targetText;

	[NonSerialized]
	public string englishString;

	private string partString;

	private GameObject numberStringObj;

	public LocalisedStringPostProcessing stringPostProcessing;

	public Action<LocalizeText> PostSetTextAction;

	public UnityEngine.Events.UnityEvent PostSetTextEvent;
}
