/*
 * Shows a modal dialog that is either a yes/no confirmation or a single OK notice, runs the
 * caller's callback when the user answers, and then hides itself. ShowMessageDialog stores the
 * dialog type and callbacks, plays a sound and switches which buttons are visible. While the
 * window is active, Update polls submit and cancel input each frame, keeps keyboard or controller
 * focus on a visible button, and refreshes the highlight images. Button labels are localised at
 * Start and again on every language change.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RenpyLauncher
{
	public class DesktopConfirmationWindow : MonoBehaviour
	{
		public TextMeshProUGUI Message;

		public TextMeshProUGUI Header;

		public Button ConfirmButton;

		public Button CancelButton;

		public Button OKButton;

		public Image ConfirmSelected;

		public Image CancelSelected;

		public Image OKSelected;

		[Header("Localization")]
		public TextMeshProUGUI confirmText;

		public TextMeshProUGUI backText;

		public TextMeshProUGUI okText;

		private DesktopConfirmationType m_WindowType;

		private Action m_ConfirmAction;

		private Action m_CancelAction;

		private void Start()
		{
			SetupLocalization();
			// Re-runs localisation whenever the language changes after startup.
			Renpy.CurrentLanguageSet += CurrentLanguageSet;
		}

		public void CurrentLanguageSet(ExtendedSystemLanguage language)
		{
			SetupLocalization();
		}

		public void SetupLocalization()
		{
			confirmText.text = Renpy.Text.GetLocalisedString("Yes", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
			backText.text = Renpy.Text.GetLocalisedString("No", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
			// okText may be left unassigned, so it is null-checked. confirmText and backText must
			// always be assigned.
			if (okText != null)
			{
				okText.text = Renpy.Text.GetLocalisedString("OK", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
			}
		}

		/// <summary>
		/// The cancel callback is only stored for Confirm dialogs. For any type other than Confirm
		/// or OK, the buttons and m_CancelAction are left as the previous call set them.
		/// </summary>
		public void ShowMessageDialog(string message, string header, Action confirm, Action cancel = null, DesktopConfirmationType type = DesktopConfirmationType.Confirm)
		{
			m_WindowType = type;
			Message.text = message;
			Header.text = header;
			gameObject.SetActive(true);
			m_ConfirmAction = confirm;
			switch (type)
			{
			case DesktopConfirmationType.Confirm:
				LauncherMain.PlayDialogNotify();
				CancelButton.gameObject.SetActive(true);
				ConfirmButton.gameObject.SetActive(true);
				OKButton.gameObject.SetActive(false);
				m_CancelAction = cancel;
				break;
			case DesktopConfirmationType.OK:
				LauncherMain.PlayDialogError();
				CancelButton.gameObject.SetActive(false);
				ConfirmButton.gameObject.SetActive(false);
				OKButton.gameObject.SetActive(true);
				// In OK mode the cancel path also runs the confirm callback, so the single action
				// fires however the dialog is dismissed.
				m_CancelAction = confirm;
				break;
			}
			// Mouse users get no preselected button. Keyboard and controller users need a focused
			// button for submit input to act on.
			if (Renpy.Input.CurrentInputModality == RenpyInputModality.Controller || Renpy.Input.CurrentInputModality == RenpyInputModality.Keyboard)
			{
				if (type == DesktopConfirmationType.Confirm)
				{
					EventSystem.current.SetSelectedGameObject(ConfirmButton.gameObject);
				}
				else if (type == DesktopConfirmationType.OK)
				{
					EventSystem.current.SetSelectedGameObject(OKButton.gameObject);
				}
			}
			// Syncs the highlight images right away rather than waiting for the next Update.
			UpdateSelection();
		}

		public void HideMessageDialog()
		{
			gameObject.SetActive(false);
			// Only the confirm callback is cleared. m_CancelAction stays until the next
			// ShowMessageDialog overwrites it.
			m_ConfirmAction = null;
		}

		public void Confirm()
		{
			ConfirmInternal();
		}

		public void Cancel()
		{
			CancelInternal();
		}

		private void ConfirmInternal()
		{
			// Runs before hiding, so a callback that reopens this window through ShowMessageDialog
			// is closed again by the hide that follows.
			m_ConfirmAction?.Invoke();
			HideMessageDialog();
		}

		private void CancelInternal()
		{
			m_CancelAction?.Invoke();
			HideMessageDialog();
		}

		public void Update()
		{
			if (m_WindowType == DesktopConfirmationType.Confirm)
			{
				if (Renpy.Input.SubmitInputDetected)
				{
					// Submit cancels only when Cancel has focus. Any other selection, including
					// none, confirms.
					if (EventSystem.current.currentSelectedGameObject == CancelButton.gameObject)
					{
						CancelInternal();
					}
					else
					{
						ConfirmInternal();
					}
				}
				else if (CancelButton.gameObject.activeSelf && Renpy.Input.CancelInputDetected)
				{
					// Cancel input is honoured only while the Cancel button is visible.
					CancelInternal();
				}
				// If keyboard or controller focus has left both buttons and no selection change is
				// in progress, focus is pulled back to Confirm.
				if (!EventSystem.current.alreadySelecting && EventSystem.current.currentSelectedGameObject != ConfirmButton.gameObject && EventSystem.current.currentSelectedGameObject != CancelButton.gameObject && (Renpy.Input.CurrentInputModality == RenpyInputModality.Controller || Renpy.Input.CurrentInputModality == RenpyInputModality.Keyboard))
				{
					EventSystem.current.SetSelectedGameObject(ConfirmButton.gameObject);
				}
			}
			else if (m_WindowType == DesktopConfirmationType.OK)
			{
				// Either submit or cancel input confirms an OK dialog.
				if (Renpy.Input.SubmitInputDetected || Renpy.Input.CancelInputDetected)
				{
					ConfirmInternal();
				}
				if (!EventSystem.current.alreadySelecting && EventSystem.current.currentSelectedGameObject != OKButton.gameObject && (Renpy.Input.CurrentInputModality == RenpyInputModality.Controller || Renpy.Input.CurrentInputModality == RenpyInputModality.Keyboard))
				{
					EventSystem.current.SetSelectedGameObject(OKButton.gameObject);
				}
			}
			UpdateSelection();
		}

		/// <summary>
		/// Drives only the Confirm and Cancel highlight images; OKSelected is not changed here.
		/// Each flag is written only when it differs from its current value.
		/// </summary>
		private void UpdateSelection()
		{
			GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
			bool cancelSelected = currentSelectedGameObject == CancelButton.gameObject;
			bool confirmSelected = currentSelectedGameObject == ConfirmButton.gameObject;
			if (ConfirmSelected.enabled != confirmSelected)
			{
				ConfirmSelected.enabled = confirmSelected;
			}
			if (CancelSelected.enabled != cancelSelected)
			{
				CancelSelected.enabled = cancelSelected;
			}
		}
	}
}
