/*
 * Shows a modal message with either a lone confirm button or a confirm and cancel pair, and runs
 * an async callback before hiding itself. ShowMessageDialog stores the callbacks and picks the
 * layout. Button clicks and submit or cancel input in Update both reach ConfirmInternal or
 * CancelInternal, which await the callback and then reset the dialog. UpdateSelection keeps a
 * highlight image on whichever button the event system has selected.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;



public class LauncherMessageDialog : MonoBehaviour {

	public TextMeshProUGUI Message;
	public Button SoloConfirmButton;
	public Button ConfirmButton;
	public Button CancelButton;
	public Image SoloConfirmSelected;
	public Image ConfirmSelected;
	public Image CancelSelected; 

    [Header("Localization")]
    public TextMeshProUGUI soloConfirmText;
    public TextMeshProUGUI confirmText;
    public TextMeshProUGUI backText;

	Func<Task> m_ConfirmAction;
	Func<Task> m_CancelAction;

    void Start()
    {
        SetupLocalization();
    }

    public void SetupLocalization()
    {
        confirmText.text = Renpy.Text.GetLocalisedString(
            "Confirm",
            RenpyParser.LocalisedStringPostProcessing.None,
            "persistent");
        backText.text = Renpy.Text.GetLocalisedString(
            "Cancel",
            RenpyParser.LocalisedStringPostProcessing.None,
            "persistent");
        soloConfirmText.text = Renpy.Text.GetLocalisedString(
            "Confirm",
            RenpyParser.LocalisedStringPostProcessing.None,
            "persistent");
    }

    /// <summary>
    /// The solo button stands in whenever the paired confirm button is hidden, which happens when
    /// no cancel callback was given.
    /// </summary>
    public Button ActiveConfirmButton
	{
		get {
			if (ConfirmButton.gameObject.activeSelf == false)
				return SoloConfirmButton;
			return ConfirmButton;
		}
	}

	public Image ActiveConfirmSelected
	{
		get {
			if (ConfirmButton.gameObject.activeSelf == false)
				return SoloConfirmSelected;
			return ConfirmSelected;
		}
	}

	public LauncherMessageType MessageType { get; private set; }

	public void ShowMessageDialog(string message, Func<Task> confirm, Func<Task> cancel = null, LauncherMessageType type = LauncherMessageType.Confirm)
	{
        SetupLocalization();
		MessageType = type;
		Message.text = message;
		gameObject.SetActive(true);
		m_ConfirmAction = confirm;
		m_CancelAction = cancel;

		// A null cancel callback gives the one-button layout.
		bool hasCancel = m_CancelAction != null;

		CancelButton.gameObject.SetActive (hasCancel);
		ConfirmButton.gameObject.SetActive(hasCancel);
		SoloConfirmButton.gameObject.SetActive(!hasCancel);

		if (Renpy.Input.CurrentInputModality == RenpyInputModality.Controller ||
            Renpy.Input.CurrentInputModality == RenpyInputModality.Keyboard
        ) 
		{
			// Keyboard and controller users start on Cancel when it exists, so submitting right
			// away cancels instead of confirming.
			EventSystem.current.SetSelectedGameObject (hasCancel ? CancelButton.gameObject : ActiveConfirmButton.gameObject);
		}

		UpdateSelection ();
	}

	public void HideMessageDialog()
	{
		gameObject.SetActive(false);
		m_ConfirmAction = null;
		m_CancelAction = null;
		MessageType = LauncherMessageType.None;
	}

	/// <summary>
	/// Public entry points for UI buttons; they return nothing but still await the callback before
	/// the dialog hides.
	/// </summary>
	public async void Confirm()
	{
		await ConfirmInternal();
	}

	public async void Cancel()
	{
		await CancelInternal();
	}

	async Task ConfirmInternal()
	{
		if(m_ConfirmAction != null)
		{
			await m_ConfirmAction();
		}
		// The dialog hides only after the callback has finished.
		HideMessageDialog();
	}

	async Task CancelInternal()
	{
		if(m_CancelAction != null)
		{
			await m_CancelAction();
		}
		HideMessageDialog();
	}

	public async void Update()
	{
		if (Renpy.Input.SubmitInputDetected)
		{
			// Submit cancels only when Cancel is shown and selected; in every other case,
			// including when nothing is selected, it confirms.
			if (CancelButton.gameObject.activeSelf && EventSystem.current.currentSelectedGameObject == CancelButton.gameObject)
				await CancelInternal();
			else
				await ConfirmInternal();
		}
		else if (CancelButton.gameObject.activeSelf && Renpy.Input.CancelInputDetected)
		{
			await CancelInternal();
		}

		UpdateSelection();
	}

	void UpdateSelection()
	{
		var selected = EventSystem.current.currentSelectedGameObject;
		bool selectCancel = (selected == CancelButton.gameObject);
		bool selectConfirm = (selected == ActiveConfirmButton.gameObject);
		// The images are changed only when their state differs.
		if(ActiveConfirmSelected.enabled != selectConfirm)
		{
			ActiveConfirmSelected.enabled = selectConfirm;
		}
		if(CancelSelected.enabled != selectCancel)
		{
			CancelSelected.enabled = selectCancel;
		}
	}

}
