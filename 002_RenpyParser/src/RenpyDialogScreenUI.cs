/*
 * Shows a confirm-style message box with an optional OK button. ShowDialogScreen fetches the
 * single dialog screen from the screen manager, stores the message, action, alignment and modal
 * flag through SetData, then requests a show. OnRefreshStyle applies those stored values to the
 * frame, text and button. Pressing the button hides the screen and runs the stored action if it is
 * a screen action. While shown, the modal flag is passed to the screen manager, and it is cleared
 * on hide.
 */
using System.Collections;
using RenpyParser;
using RenPyParser.VGPrompter.DataHolders;
using SimpleExpressionEngine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RenpyDialogScreenUI : RenpyScreenBehaviour
{
	public static void ShowDialogScreen(string message, object ok_action, bool showButton = true, float xalign = 0.5f, float yalign = 0.5f, bool modal = true)
	{
		RenpyScreenManager screenManager = Renpy.ContextControl.GetScreenManager();
		RenpyDialogScreenUI renpyDialogScreenUI = screenManager.GetScreen<RenpyDialogScreenUI>(RenpyScreenID.DialogScreen);
		renpyDialogScreenUI.SetData(message, ok_action, showButton, xalign, yalign, modal);
		screenManager.RequestShowScreen(renpyDialogScreenUI);
	}

	public override void OnInitializeStyle()
	{
		// The as-casts give null when a context variable is missing or is not a Style.
		Style frameStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_frame", false) as Style;
		Style promptTextStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_prompt_text", false) as Style;
		Style buttonStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_button", false) as Style;
		Style buttonTextStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_button_text", false) as Style;
		// The layouts are styled in code: the vertical box is centred with 30 spacing, and the
		// button row is centred with 100 spacing.
		Style vboxStyle = new Style();
		vboxStyle.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(0.5f));
		vboxStyle.SetPropertyFromValue(StylePropertyId.yalign, new DataValue(0.5f));
		vboxStyle.SetPropertyFromValue(StylePropertyId.spacing, new DataValue(30f));
		Style centredPromptTextStyle = new Style();
		centredPromptTextStyle.SetParentStyle(promptTextStyle);
		centredPromptTextStyle.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(0.5f));
		Style hboxStyle = new Style();
		hboxStyle.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(0.5f));
		hboxStyle.SetPropertyFromValue(StylePropertyId.spacing, new DataValue(100f));
		StyleHelper.ApplyFrameStyle(frameStyle, this.frame, true, true);
		StyleHelper.ApplyHVBoxStyle(vboxStyle, this.vboxLayout, true, true, true);
		StyleHelper.ApplyHVBoxStyle(hboxStyle, this.hboxLayout, false, false, true);
		StyleHelper.ApplyTextStyle(promptTextStyle, this.text);
		StyleHelper.ApplyButtonStyle(buttonStyle, buttonTextStyle, this.button);
		// The button caption is localised from the "OK" key under the persistent label.
		this.button.textObject.text = Renpy.Text.GetLocalisedString("OK", LocalisedStringPostProcessing.None, "persistent", false);
		this.text.spriteAsset = RenpyInputManager.Instance.SpriteAsset;
	}

	public void SetSpriteAsset(TMPro.TMP_SpriteAsset spriteAsset)
	{
		this.text.spriteAsset = spriteAsset;
	}

	public override void OnShow()
	{
		this.m_ScreenManager.SetModalWindowShowing(this.modal);
		if (this.displayButton)
		{
			// Selection is set now and again after the frame ends, so the button stays selected
			// even if something else changes the selection during this frame.
			EventSystem.current.SetSelectedGameObject(this.button.gameObject);
			base.StartCoroutine(this.SelectButtonAtEndOfFrame());
		}
	}

	public IEnumerator SelectButtonAtEndOfFrame()
	{
		yield return new WaitForEndOfFrame();
		EventSystem.current.SetSelectedGameObject(this.button.gameObject);
		yield break;
	}

	public override void OnHide()
	{
		this.m_ScreenManager.SetModalWindowShowing(false);
	}

	public void SetData(string messageStr, object ok_action, bool displayButton = true, float xalign = 0.5f, float yalign = 0.5f, bool modal = true)
	{
		Debug.Log("DLogue Message: " + messageStr);
		this.messageStr = messageStr;
		this.ok_action = ok_action;
		this.xalign = xalign;
		this.yalign = yalign;
		this.displayButton = displayButton;
		this.modal = modal;
	}

	public override void OnRefreshStyle()
	{
		this.modalbackground.SetActive(this.modal);
		this.text.text = this.messageStr;
		Style frameStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_frame", false) as Style;
		// The alignment stored by SetData is written into the confirm frame style before it is
		// reapplied to the frame.
		frameStyle.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(this.xalign));
		frameStyle.SetPropertyFromValue(StylePropertyId.yalign, new DataValue(this.yalign));
		StyleHelper.ApplyFrameStyle(frameStyle, this.frame, true, true);
		// Without a button, the button row is hidden and the prompt uses a child of the prompt
		// style at size 18. The other path reapplies the normal prompt style so that a previous
		// small size does not carry over.
		if (!this.displayButton)
		{
			this.button.enabled = false;
			this.button.Visible = false;
			this.hboxLayout.gameObject.SetActive(false);
			Style promptTextStyle = Renpy.CurrentContext.GetVariableObject("style.confirm_prompt_text", false) as Style;
			Style smallPromptTextStyle = new Style();
			smallPromptTextStyle.SetParentStyle(promptTextStyle);
			smallPromptTextStyle.SetPropertyFromValue(StylePropertyId.size, new DataValue(18f));
			StyleHelper.ApplyTextStyle(smallPromptTextStyle, this.text);
			return;
		}
		StyleHelper.ApplyTextStyle(Renpy.CurrentContext.GetVariableObject("style.confirm_prompt_text", false) as Style, this.text);
		this.button.enabled = true;
		this.button.Visible = true;
		this.hboxLayout.gameObject.SetActive(true);
	}

	public void OnButtonSelected()
	{
		// The hide is requested before the action runs; an ok_action that is not an IScreenAction,
		// including null, only closes the dialog.
		base.RequestHide();
		RenpyStandardProxyLib.IScreenAction screenAction = this.ok_action as RenpyStandardProxyLib.IScreenAction;
		if (screenAction != null)
		{
			screenAction.Execute();
		}
	}

	public override Selectable GetDefaultSelectable()
	{
		return this.button.buttonObject;
	}

	[Header("Renpy Dialog Screen")]
	public RenpyFrameUI frame;

	public VerticalLayoutGroup vboxLayout;

	public HorizontalLayoutGroup hboxLayout;

	public TMPro.TextMeshProUGUI text;

	public RenpyButtonUI button;

	public GameObject modalbackground;

	private string messageStr;

	private object ok_action;

	private float xalign;

	private float yalign;

	private bool displayButton;
}
