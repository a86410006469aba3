/*
 * Modal error dialog with a single OK button: ShowMessageDialog fills in the texts, activates the
 * object, plays an error sound, cancels any open confirmation window and focuses OK. While active,
 * LateUpdate hides it on submit or cancel input, forces focus back onto OK and keeps the highlight
 * image matching that focus. The OK label is localized at start and again whenever the language
 * changes.
 */
using RenpyLauncher;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityPS;

namespace RenpyLauncher
{
    public class LauncherControllerDisconnectedUI : MonoBehaviour
    {
        public TextMeshProUGUI Message;
        public TextMeshProUGUI Header;
        public Button OKButton;
        public Image OKSelected;
        public LauncherMain launcherMain;

        [Header("Localization")]
        public TextMeshProUGUI okText;

        private void Start()
        {
            SetupLocalization();
            Renpy.CurrentLanguageSet += CurrentLanguageSet;
        }

        public void CurrentLanguageSet(ExtendedSystemLanguage extendedSystemLanguage)
        {
            SetupLocalization();
        }

        public void SetupLocalization()
        {
            okText.text = Renpy.Text.GetLocalisedString("OK");
        }

        public void ShowMessageDialog(string message, string header)
        {
            Message.text = message;
            Header.text = header;
            gameObject.SetActive(true);

            LauncherMain.PlayDialogError();

            // Cancels an open confirmation window so that only this dialog remains on screen.
            if (launcherMain.ConfirmationWindow.gameObject.activeSelf)
                launcherMain.ConfirmationWindow.Cancel();

            OKButton.gameObject.SetActive(true);
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(OKButton.gameObject);
            UpdateSelection();
        }

        public void HideMessageDialog()
        {
            gameObject.SetActive(false);
        }

        public void OK()
        {
            OKInternal();
        }

        private void OKInternal()
        {
            HideMessageDialog();
        }

        public void LateUpdate()
        {
            if (Renpy.Input.SubmitInputDetected || Renpy.Input.CancelInputDetected)
            {
                OKInternal();
            }

            // Pulls focus back to OK whenever it has moved elsewhere, but not while the event
            // system is already in the middle of a selection.
            if (!UnityEngine.EventSystems.EventSystem.current.alreadySelecting && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != OKButton.gameObject)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(OKButton.gameObject);
            }

            UpdateSelection();
        }

        private void UpdateSelection()
        {
            // The highlight image is only written when its state actually changes.
            var selected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == OKButton.gameObject;
            
            if (OKSelected.enabled != selected)
                OKSelected.enabled = selected;
        }
    }
}
