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
		Style style = Renpy.CurrentContext.GetVariableObject("style.confirm_frame", false) as Style;
		Style style2 = Renpy.CurrentContext.GetVariableObject("style.confirm_prompt_text", false) as Style;
		Style style3 = Renpy.CurrentContext.GetVariableObject("style.confirm_button", false) as Style;
		Style style4 = Renpy.CurrentContext.GetVariableObject("style.confirm_button_text", false) as Style;
		Style style5 = new Style();
		style5.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(0.5f));
		style5.SetPropertyFromValue(StylePropertyId.yalign, new DataValue(0.5f));
		style5.SetPropertyFromValue(StylePropertyId.spacing, new DataValue(30f));
		Style style6 = new Style();
		style6.SetParentStyle(style2);
		style6.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(0.5f));
		Style style7 = new Style();
		style7.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(0.5f));
		style7.SetPropertyFromValue(StylePropertyId.spacing, new DataValue(100f));
		StyleHelper.ApplyFrameStyle(style, this.frame, true, true);
		StyleHelper.ApplyHVBoxStyle(style5, this.vboxLayout, true, true, true);
		StyleHelper.ApplyHVBoxStyle(style7, this.hboxLayout, false, false, true);
		StyleHelper.ApplyTextStyle(style2, this.text);
		StyleHelper.ApplyButtonStyle(style3, style4, this.button);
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
		Style style = Renpy.CurrentContext.GetVariableObject("style.confirm_frame", false) as Style;
		style.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(this.xalign));
		style.SetPropertyFromValue(StylePropertyId.yalign, new DataValue(this.yalign));
		StyleHelper.ApplyFrameStyle(style, this.frame, true, true);
		if (!this.displayButton)
		{
			this.button.enabled = false;
			this.button.Visible = false;
			this.hboxLayout.gameObject.SetActive(false);
			Style style2 = Renpy.CurrentContext.GetVariableObject("style.confirm_prompt_text", false) as Style;
			Style style3 = new Style();
			style3.SetParentStyle(style2);
			style3.SetPropertyFromValue(StylePropertyId.size, new DataValue(18f));
			StyleHelper.ApplyTextStyle(style3, this.text);
			return;
		}
		StyleHelper.ApplyTextStyle(Renpy.CurrentContext.GetVariableObject("style.confirm_prompt_text", false) as Style, this.text);
		this.button.enabled = true;
		this.button.Visible = true;
		this.hboxLayout.gameObject.SetActive(true);
	}

	public void OnButtonSelected()
	{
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
