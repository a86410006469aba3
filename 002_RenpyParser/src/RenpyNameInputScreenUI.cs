/*
 * Drives a modal name-entry screen: a prompt, a text field limited to 12 letters, hyphens or
 * apostrophes, and an OK button that is enabled only while the field is non-empty.
 * OnInitializeStyle applies the Ren'Py styles and hooks up validation, SetData supplies the prompt
 * and the action, and OnRefreshStyle shows the prompt text. Update routes submit, cancel and key
 * presses, and keeps focus on either the field or the button. Confirming stores the entry in the
 * "player" variable, runs the OK action and hides the screen; LateUpdate clips the displayed text
 * every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using RenPyParser.VGPrompter.DataHolders;
using RenPyParser;
using SimpleExpressionEngine;
using TMPro;
using UnityPS.Platform;

public class RenpyNameInputScreenUI : RenpyScreenBehaviour
{

	[Header("Renpy Name Input Screen")]

	public RenpyFrameUI frame;
	public VerticalLayoutGroup vboxLayout;
	public HorizontalLayoutGroup hboxLayout;
	public TextMeshProUGUI text;
	public TextMeshProUGUI inputRestrictionsMessage;
	public TMP_InputField inputField;
	public TextMeshProUGUI inputDisplayText;
	public RenpyButtonUI button;
	
	string messageStr;
	string subMessageStr;
	/// <summary>
	/// Runs on confirm only if it is a RenpyStandardProxyLib.IScreenAction; any other object is
	/// ignored.
	/// </summary>
	object ok_action;
	/// <summary>
	/// Found in OnInitializeStyle as the first child of the display text's outline root; LateUpdate
	/// resets its offsets every frame.
	/// </summary>
	RectTransform caretRectTransform;
	Style m_ConfirmButtonStyle;
	Style m_ConfirmButtonTextStyle;
	bool m_ShowVirtualKeyboard;

	public override void OnInitializeStyle()
	{
		Style frame_style = Renpy.CurrentContext.GetVariableObject( "style.confirm_frame", false ) as Style;
		Style text_style = Renpy.CurrentContext.GetVariableObject( "style.confirm_prompt_text", false ) as Style;
		m_ConfirmButtonStyle = Renpy.CurrentContext.GetVariableObject( "style.confirm_button", false ) as Style;
		m_ConfirmButtonTextStyle = Renpy.CurrentContext.GetVariableObject( "style.confirm_button_text", false ) as Style;
		Style input_style = Renpy.CurrentContext.GetVariableObject( "style.input", false ) as Style;

		// On Android and iOS the frame moves to 20% from the top, which presumably keeps it clear
		// of the on-screen keyboard.
		if ( Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer )
		{
			frame_style.SetPropertyFromValue( StylePropertyId.yalign, new DataValue( 0.2f ) );
		}

		Style box_style = new Style();
		box_style.SetPropertyFromValue( StylePropertyId.xalign, new DataValue( 0.5f ) );
		box_style.SetPropertyFromValue( StylePropertyId.yalign, new DataValue( 0.5f ) );
		box_style.SetPropertyFromValue( StylePropertyId.spacing, new DataValue( 30f ) );
		
		Style text_box_style = new Style();
		text_box_style.SetParentStyle( text_style );
		text_box_style.SetPropertyFromValue( StylePropertyId.xalign, new DataValue( 0.5f ) );

		Style button_box_style = new Style();
		button_box_style.SetPropertyFromValue( StylePropertyId.xalign, new DataValue( 0.5f ) );
		button_box_style.SetPropertyFromValue( StylePropertyId.spacing, new DataValue( 100f ) );

		StyleHelper.ApplyFrameStyle( frame_style, frame, true, true );
		// The same box style sets both the vertical and the horizontal layout: centred, with 30
		// units of spacing.
		StyleHelper.ApplyHVBoxStyle( box_style, vboxLayout, true, true, true );
		StyleHelper.ApplyHVBoxStyle( box_style, hboxLayout, true, true, true );
		StyleHelper.ApplyTextStyle( text_style, text );
		StyleHelper.ApplyTextStyle( text_style, inputRestrictionsMessage );
		StyleHelper.ApplyButtonStyle( m_ConfirmButtonStyle, m_ConfirmButtonTextStyle, button );

		vboxLayout.childForceExpandHeight = true;
		vboxLayout.childForceExpandWidth = true;

		// An input style with no parent falls back to style.default, so any properties it does not
		// set are inherited from there.
		if ( input_style.GetParentStyle() == null)
		{
			Style default_style = Renpy.CurrentContext.GetVariableObject( "style.default", false ) as Style;
			input_style.SetParentStyle( default_style );
		}

		StyleHelper.ApplyInputStyle( input_style, inputField );
		
		inputField.onValidateInput = new TMP_InputField.OnValidateInput( ValidateInput );
		inputField.onValueChanged.AddListener(OnValueChanged);
		button.textObject.text = Renpy.Text.GetLocalisedString( "OK" );
		EventSystem.current.SetSelectedGameObject( button.gameObject );
		// The field's character limit and the visible-character caps all use k_MaxLength (12), so
		// typed text and what is shown stay the same length.
		inputField.characterLimit = k_MaxLength;
		inputDisplayText.maxVisibleCharacters = k_MaxLength;
		var inputParent = inputDisplayText.transform.parent.GetComponent<TextMeshProUGUI>();
		if ( inputParent )
		{
			inputParent.maxVisibleCharacters = k_MaxLength;
		}
		
		caretRectTransform = inputDisplayText.GetComponent<RenpyOutlinesUI>().rootTransform.GetChild(0).GetComponent<RectTransform>();
		
		// Sets the button's starting state from the current text: an empty field leaves OK
		// disabled.
		OnValueChanged(inputField.text);
		
	}

	public void RefreshLocalization()
	{
		button.textObject.text = Renpy.Text.GetLocalisedString( "OK" );
		var buttonParent = button.textObject.transform.parent.GetComponent<TextMeshProUGUI>();
		if ( buttonParent )
		{
			buttonParent.text = Renpy.Text.GetLocalisedString( "OK" );
		}
	}

	void OnValueChanged( string changed )
	{
		bool oldInteractable = button.Interactable;
		button.Interactable = EntryValid();

		// The button style is applied again only when interactability actually changes, so the
		// enabled or disabled look is updated without restyling on every keystroke.
		if ( oldInteractable!=button.Interactable )
		{
			StyleHelper.ApplyButtonStyle( m_ConfirmButtonStyle, m_ConfirmButtonTextStyle, button );
		}
	}

	/// <summary>
	/// TMP_InputField treats a returned '\0' as a rejected character. Letters, '-' and '\'' pass
	/// through unchanged, so "Anne-Marie" is accepted while the '2' in "R2" is dropped.
	/// </summary>
	static char ValidateInput( string text, int charIndex, char addedChar )
	{
		if ( !char.IsLetter( addedChar ) && addedChar != '-' && addedChar != '\'' )
		{
			return '\0';
		}
		return addedChar;
	}

	bool EntryValid()
	{
		return inputField.text.Length > 0;
	}

	public void SetData( string messageStr, object ok_action )
	{
		this.messageStr = messageStr;
		this.ok_action = ok_action;
	}
	
	public override void OnRefreshStyle()
	{
		text.text = messageStr;
		if ( subMessageStr != null )
		{
			inputRestrictionsMessage.text = subMessageStr;
		}
	}

	/// <summary>
	/// Does nothing while the field is empty. Otherwise it writes the text to the Ren'Py "player"
	/// variable before running the OK action, so the action can read the new name, and then hides
	/// the screen.
	/// </summary>
	public void OnButtonSelected()
	{
		if ( !EntryValid() )
		{
			return;
		}

		if ( button != null )
		{
			button.OnButtonConfirmed();
		}
		Renpy.CurrentContext.SetVariableString( "player", inputField.text);

		var actionScript = ok_action as RenpyStandardProxyLib.IScreenAction;
		if ( actionScript!=null )
		{
			actionScript.Execute();
		}
	
		RequestHide();
	}

	public override void OnShow()
	{
		inputField.Select();
		inputField.ActivateInputField();
		m_ScreenManager.SetModalWindowShowing( true );

		if ( !RenpyMainBase.MonkeyTestActive  )
		{
			UseVirtualKeyboard();
		}
	}

	/// <summary>
	/// Always returns false, so the branch at the Update submit check that opens the platform
	/// keyboard is never taken.
	/// </summary>
	bool UseVirtualKeyboard()
	{
		return false;
	}

	void ShowVirtualKeyboard()
	{
		PlatformManager.VirtualKeyboard.Show( messageStr,inputField.text, (uint) k_MaxLength, OnInputReceived );
	}

	public override void OnHide()
	{
		m_ScreenManager.SetModalWindowShowing( false );
	}

	const int k_MaxLength = 12;
	/// <summary>
	/// inputFieldWasFocused is written at the end of each Update, so during the cancel check it
	/// still holds the focus state from the previous frame.
	/// </summary>
	int currentTextLength = 0;
	int previousTextLength = 0;
	bool inputFieldWasFocused = false;

	public void Update()
	{
		if ( m_ShowVirtualKeyboard )
		{
			m_ShowVirtualKeyboard = false;
			ShowVirtualKeyboard();
		}
		else
		{
			// Space is excluded, presumably so typing a space while the field is focused does not
			// count as confirming.
			if ( ( Renpy.Input.SubmitInputDetected || Renpy.Input.SubmitInputDetectedOnKeyboard() ) && !Input.GetKeyDown( KeyCode.Space ) )
			{
				//handle virtual keyboard 
				if ( UseVirtualKeyboard() && EventSystem.current.currentSelectedGameObject == inputField.gameObject )
				{
					ShowVirtualKeyboard();
				}
				else if ( EventSystem.current.currentSelectedGameObject == button.gameObject )
				{
					OnButtonSelected();
				}
			}
			else if ( Input.anyKeyDown && Input.inputString.Length > 0 )
			{
				inputField.Select();
				inputField.ActivateInputField();
			}
		}

		// Selection is forced back to the input field whenever it is on neither the field nor the
		// button, for example after a click elsewhere.
		if ( EventSystem.current.currentSelectedGameObject != inputField.gameObject && 
		        EventSystem.current.currentSelectedGameObject != button.gameObject )
		{
			EventSystem.current.SetSelectedGameObject( inputField.gameObject );
		}

		if ( Renpy.Input.CancelInputDetected )
		{
			bool bRequestHideScreen = false;
			// On desktop, cancel closes the screen only if the field was not focused on the
			// previous frame, so the first Escape just leaves the field. On Switch, cancel always
			// closes the screen; on other platforms it does nothing here.
			switch(Application.platform)
			{
			case RuntimePlatform.OSXEditor:
			case RuntimePlatform.OSXPlayer:
			case RuntimePlatform.WindowsPlayer:
			case RuntimePlatform.WindowsEditor:
				if(!inputFieldWasFocused)
				{
					bRequestHideScreen = true;
				}
				break;
			case RuntimePlatform.Switch:
				bRequestHideScreen = true;
				break;
			}
			
			if(bRequestHideScreen)
			{
				RenpyScreenManager.Instance.RequestHideScreen( this );
			}
		}

		if ( Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer )
		{
			if ( EventSystem.current.currentSelectedGameObject == inputField.gameObject && inputField.text.Length > 0 )
			{
				if ( Renpy.Input.NewMoveDirection == MoveDirection.Down || Renpy.Input.SubmitInputDetected )
				{
					// Selection moves to OK at the end of the frame, after the input field has
					// finished handling this frame's event.
					StartCoroutine( SelectOKButtonEndOfFrame() );
				}
			}
		}
		
		inputFieldWasFocused = inputField.isFocused;
	}

	IEnumerator SelectOKButtonEndOfFrame()
	{
		yield return new WaitForEndOfFrame();
		EventSystem.current.SetSelectedGameObject( button.gameObject );
	}

	void LateUpdate()
	{
		// The display text is clipped to k_MaxLength + 1 = 13 characters, and the parent text, if
		// present, mirrors the same clipped string.
		if( inputDisplayText.text.Length>=k_MaxLength+1)
		{
			inputDisplayText.text = inputDisplayText.text.Substring(0,k_MaxLength+1);
		}
		var inputParent = inputDisplayText.transform.parent.GetComponent<TextMeshProUGUI>();
		if ( inputParent )
		{
			if ( inputDisplayText.text.Length > k_MaxLength+1 )
				inputParent.text = inputDisplayText.text.Substring(0,k_MaxLength+1);
			else
				inputParent.text = inputDisplayText.text;
		}
		
		// Zeroing both offsets stretches the text and caret rects over their parents every frame,
		// undoing any offset the input field applied.
		inputField.textComponent.rectTransform.offsetMin = new Vector2(0,0);
		inputField.textComponent.rectTransform.offsetMax = new Vector2(0,0);
		
		caretRectTransform.offsetMin = new Vector2(0,0);
		caretRectTransform.offsetMax = new Vector2(0,0);
	}

	public override Selectable GetDefaultSelectable()
	{
		return inputField;
	}

	/// <summary>
	/// Keeps only the characters ValidateInput accepts, then truncates to 12. For example,
	/// "Jo3hn-Paul Smith" becomes "John-PaulSmith" (14 characters) and then "John-PaulSmi".
	/// Selection moves to OK only when the result is non-empty.
	/// </summary>
	void OnInputReceived( string result )
	{
		string validResult = "";
		for ( int i = 0; i < result.Length; i++ )
		{
			char validChar = ValidateInput(result, i, result.ToCharArray()[i]);
			if ( validChar != '\0' )
			{
				validResult += validChar.ToString();
			}
		}
		result = validResult;

		string date = result.Length > k_MaxLength ? result.Substring( 0, k_MaxLength ) : result;
		inputField.text = date;
		OnValueChanged( date );

		if ( button.Interactable )
		{
			EventSystem.current.SetSelectedGameObject( button.gameObject );
		}
	}
}
