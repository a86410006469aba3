/*
 * Shows a localised "Skipping" label followed by arrows that each loop through Out, FadingIn, In
 * and FadingOut on their own timers. Because each arrow has its own StartState, the arrows can be
 * staggered to run in sequence. Enabling the object restyles the label, and a CurrentLanguageSet
 * handler re-localises it; the handler is subscribed in Start and removed in OnDestroy.
 * ShowAndBeginAnimation activates the object and resets every arrow to its start state, and
 * HideAndEndAnimation deactivates it, which stops Update.
 */
using System.Collections.Generic;
using RenPyParser;
using RenpyParser;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RenpySkipAnimation : MonoBehaviour
{
	[System.Serializable]
	public class Arrow
	{
		public TextMeshProUGUI ArrowText;
		/// <summary>
		/// The state this arrow is reset to on show; giving arrows different start states offsets
		/// them within the cycle.
		/// </summary>
		public ArrowState StartState;

		/// <summary>
		/// Runtime state kept per arrow, hidden from the Inspector because SetArrowState overwrites
		/// it.
		/// </summary>
		[HideInInspector]
		public ArrowState State;
		[HideInInspector]
		public float Timer = 0.0f;
	}

	public enum ArrowState
	{
		Out,
		FadingIn,
		In,
		FadingOut
	}

	public TextMeshProUGUI AnimationText;

	/// <summary>
	/// Used by both fade states; with the defaults a full cycle takes 1.2 + 0.2 + 0.2 + 0.2 = 1.8
	/// s.
	/// </summary>
	public float FadingTime = 0.2f;
	public float HoldingInTime = 0.2f;
	public float HoldingOutTime = 1.2f;

	public float MinAlpha = 0.5f;
	public float MaxAlpha = 1.0f;

	public List<Arrow> Arrows = new List<Arrow>();

	void OnEnable()
	{
		OnRefreshStyle();
	}

	void Start()
	{
		Renpy.CurrentLanguageSet += OnCurrentLanguageSet;
	}

	void OnDestroy()
	{
		Renpy.CurrentLanguageSet -= OnCurrentLanguageSet;
	}

	// Update is called once per frame
	void Update()
	{
		foreach(Arrow arrow in Arrows)
		{
			// Each arrow's timer advances separately and is reset on every state change.
			arrow.Timer += Time.deltaTime;

			switch (arrow.State)
			{
				case ArrowState.Out:
					{
						// Holding states leave alpha at the value SetArrowState set on entry.
						if (arrow.Timer >= HoldingOutTime)
						{
							SetArrowState(arrow, ArrowState.FadingIn);
						}
						break;
					}
				case ArrowState.FadingIn:
					{
						if (arrow.Timer >= FadingTime)
						{
							SetArrowState(arrow, ArrowState.In);
						}
						else
						{
							// With the defaults, 0.1 s into a fade gives Lerp(0.5, 1, 0.5) = 0.75;
							// once the timer reaches FadingTime, SetArrowState snaps the alpha to
							// MaxAlpha.
							SetArrowAlpha(arrow, Mathf.Lerp(MinAlpha, MaxAlpha, arrow.Timer / FadingTime));
						}
						break;
					}
				case ArrowState.In:
					{
						if (arrow.Timer >= HoldingInTime)
						{
							SetArrowState(arrow, ArrowState.FadingOut);
						}
						break;
					}
				case ArrowState.FadingOut:
					{
						if (arrow.Timer >= FadingTime)
						{
							SetArrowState(arrow, ArrowState.Out);
						}
						else
						{
							SetArrowAlpha(arrow, Mathf.Lerp(MaxAlpha, MinAlpha, arrow.Timer / FadingTime));
						}
						break;

					}
			}
		}
	}

	public void OnCurrentLanguageSet(ExtendedSystemLanguage language)
	{
		AnimationText.text = Renpy.Text.GetLocalisedString("Skipping", LocalisedStringPostProcessing.None) + "\u00A0";

		// If the parent also has a TextMeshProUGUI, it gets the same localised string as the
		// label.
		TextMeshProUGUI logText = AnimationText.transform.parent.GetComponent<TextMeshProUGUI>();
		if (logText != null)
		{
			logText.text = Renpy.Text.GetLocalisedString("Skipping", LocalisedStringPostProcessing.None) + "\u00A0";
		}
		// Moving the parent to first sibling puts it first in draw and layout order among its
		// siblings.
		AnimationText.transform.parent.SetAsFirstSibling();
	}

	public void OnRefreshStyle()
	{
		AnimationText.text = Renpy.Text.GetLocalisedString("Skipping", LocalisedStringPostProcessing.None) + "\u00A0";
		RenPyParser.VGPrompter.DataHolders.Style baseStyle = Renpy.CurrentContext.GetVariableObject("style.skip_text") as RenPyParser.VGPrompter.DataHolders.Style;
		RenPyParser.VGPrompter.DataHolders.StyleHelper.ApplyOnlyTextStyle(baseStyle, AnimationText);

		AnimationText.transform.parent.SetAsFirstSibling();
	}

	public void ShowAndBeginAnimation()
	{
		gameObject.SetActive(true);

		foreach(Arrow arrow in Arrows)
		{
			SetArrowState(arrow, arrow.StartState);
		}
	}

	/// <summary>
	/// Entering a state sets the alpha that state starts from, so a fade always begins at a known
	/// value: MinAlpha for Out and FadingIn, MaxAlpha for In and FadingOut.
	/// </summary>
	void SetArrowState(Arrow arrow, ArrowState state)
	{
		switch(state)
		{
			case ArrowState.Out:
			case ArrowState.FadingIn:
				{
					SetArrowAlpha(arrow, MinAlpha);
					break;
				}
			case ArrowState.In:
			case ArrowState.FadingOut:
				{
					SetArrowAlpha(arrow, MaxAlpha);
					break;
				}
		}

		arrow.State = state;
		arrow.Timer = 0.0f;
	}

	void SetArrowAlpha(Arrow arrow, float alpha)
	{
		// Color is a struct, so it is copied, changed and assigned back.
		Color col = arrow.ArrowText.color;
		col.a = alpha;
		arrow.ArrowText.color = col;
	}

	public void HideAndEndAnimation()
	{
		gameObject.SetActive(false);
	}
}
