using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

public class MailTitlebarComponent : MonoBehaviour 
{
    public Button BackButton;
	public GameObject BackButtonSeparator;
    public Button CloseButton;

	private UnityAction m_BackButtonSelect;
	private UnityAction m_CloseButtonSelect;
	private UnityAction m_CurrentButtonAction;

	private bool isBack;

	void CloseButtonSelect()
	{
		m_CurrentButtonAction.Invoke ();
	}

    public void Setup(UnityAction backButtonSelect, UnityAction closeButtonSelect)
    {
		m_BackButtonSelect = backButtonSelect;
		m_CloseButtonSelect = closeButtonSelect;
		m_CurrentButtonAction = closeButtonSelect;

        if (BackButton)
        {
            BackButton.onClick.AddListener(backButtonSelect);
        }
        if (CloseButton)
        {
            CloseButton.onClick.AddListener(CloseButtonSelect);
        }
    }

	public void SetBackButton()
	{
		isBack = true;

		if (BackButton == null)
		{
			var backButtonComponent = CloseButton.GetComponentInChildren<TextMeshProUGUI> ();
			backButtonComponent.text = "←";

			//Set current action for back button function
			m_CurrentButtonAction = m_BackButtonSelect;
		}
		else //Set back button active if back button assigned
		{
			BackButton.gameObject.SetActive (true);
		}
	}

	public void SetCloseButton()
	{
		isBack = false;

		if (BackButton == null)
		{
			var backButtonComponent = CloseButton.GetComponentInChildren<TextMeshProUGUI>();
			backButtonComponent.text = "×";

			//Set current action for back button function
			m_CurrentButtonAction = m_CloseButtonSelect;
		}
		else //Set back button inactive if back button is assigned
		{
			BackButton.gameObject.SetActive (false);
		}
	}

	/// <summary>
	/// We need to refresh the back button so it correctly handles the localization for the title bar of the mail app
	/// Back and Close don't have the same text strings to display so if we don't refresh it, it will show the wrong string
	/// for when we change the language or start the game
	/// </summary>
	public void RefreshLocalization()
	{
		if (isBack)
		{
			SetBackButton();
		}
		else
		{
			SetCloseButton();
		}
	}
}
