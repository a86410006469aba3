/*
 * SetData stores the message and the two actions; OnRefreshStyle puts the message on screen.
 * Showing marks a modal window and focuses No, and hiding clears the mark. A press hides the
 * prompt and then runs the chosen action only if it is an IScreenAction.
 */
using System.Collections;
using RenpyParser;
using RenPyParser.VGPrompter.DataHolders;
using SimpleExpressionEngine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RenpyConfirmScreenUI : RenpyScreenBehaviour
{
	public override void OnInitializeStyle()
	{
		Style frameStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_frame", false) as Style;
		Style promptTextStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_prompt_text", false) as Style;
		Style buttonStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_button", false) as Style;
		Style buttonTextStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_button_text", false) as Style;
		// The two layout boxes are styled in code: both centred, with fixed spacing, rather than
		// from the script's styles.
		Style vboxStyle = new Style();
		vboxStyle.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(0.5f));
		vboxStyle.SetPropertyFromValue(StylePropertyId.yalign, new DataValue(0.5f));
		vboxStyle.SetPropertyFromValue(StylePropertyId.spacing, new DataValue(30f));
		Style hboxStyle = new Style();
		hboxStyle.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(0.5f));
		hboxStyle.SetPropertyFromValue(StylePropertyId.spacing, new DataValue(100f));
		StyleHelper.ApplyFrameStyle(frameStyle, this.frame, true, true);
		StyleHelper.ApplyHVBoxStyle(vboxStyle, this.vboxLayout, true, true, true);
		StyleHelper.ApplyHVBoxStyle(hboxStyle, this.hboxLayout, false, false, true);
		StyleHelper.ApplyTextStyle(promptTextStyle, this.text);
		StyleHelper.ApplyButtonStyle(buttonStyle, buttonTextStyle, this.yesButton);
		StyleHelper.ApplyButtonStyle(buttonStyle, buttonTextStyle, this.noButton);
		// The labels are localised again each time styles are initialised.
		this.yesButton.textObject.text = Renpy.Text.GetLocalisedString("Yes", LocalisedStringPostProcessing.None, "persistent", false);
		this.noButton.textObject.text = Renpy.Text.GetLocalisedString("No", LocalisedStringPostProcessing.None, "persistent", false);
		this.text.spriteAsset = RenpyInputManager.Instance.SpriteAsset;
	}

	public override void OnShow()
	{
		this.m_ScreenManager.SetModalWindowShowing(true);
		// No is selected now and again at the end of the frame, so whatever changes the selection
		// during the frame the prompt appears, No holds it afterwards.
		EventSystem.current.SetSelectedGameObject(this.noButton.gameObject);
		base.StartCoroutine(this.SelectButtonAtEndOfFrame());
	}

	public IEnumerator SelectButtonAtEndOfFrame()
	{
		yield return new WaitForEndOfFrame();
		EventSystem.current.SetSelectedGameObject(this.noButton.gameObject);
		yield break;
	}

	public override void OnHide()
	{
		// Pairs with OnShow: the modal mark lasts exactly as long as the prompt is shown.
		this.m_ScreenManager.SetModalWindowShowing(false);
	}

	/// <summary>
	/// Only stores; the message reaches the screen at OnRefreshStyle. An action may be any object,
	/// but only an IScreenAction runs.
	/// </summary>
	public void SetData(string messageStr, object yes_action, object no_action)
	{
		Debug.Log("Confirm Message: " + messageStr);
		this.messageStr = messageStr;
		this.yes_action = yes_action;
		this.no_action = no_action;
	}

	public override void OnRefreshStyle()
	{
		this.text.text = this.messageStr;
	}

	// Yes or No: hides the prompt, then runs that button's action (none: the prompt just closes).
	public void OnButtonSelected(RenpyButtonUI button)
	{
		button.OnButtonConfirmed();
		base.RequestHide();
		// The prompt is hidden before the action runs; any button other than yesButton counts as
		// No.
		RenpyStandardProxyLib.IScreenAction screenAction = ((button == this.yesButton) ? this.yes_action : this.no_action) as RenpyStandardProxyLib.IScreenAction;
		if (screenAction != null)
		{
			screenAction.Execute();
		}
	}

	public override Selectable GetDefaultSelectable()
	{
		return this.noButton.buttonObject;
	}

	[Header("Renpy Confirm Screen")]
	public RenpyFrameUI frame;

	public VerticalLayoutGroup vboxLayout;

	public HorizontalLayoutGroup hboxLayout;

	public TMPro.TextMeshProUGUI text;

	public RenpyButtonUI yesButton;

	public RenpyButtonUI noButton;

	private string messageStr;

	private object yes_action;

	private object no_action;
}
