/*
 * Re-localizes a set of text boxes and action buttons on demand. Buttons flagged
 * invisibleWhenUsingMouse are hidden while the mouse is the input modality and shown and
 * re-localized otherwise.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityPS;

public class WindowBarTextRefresher : MonoBehaviour {
	[System.Serializable]
	public struct TextStringPair {
		public TextMeshProUGUI textBox;
		public string text;
	}

	[System.Serializable]
	public struct ButtonStringPair {
		public AppActionButtonExtension button;
		public string textToReplace;
		public bool invisibleWhenUsingMouse;
	}

	public List<ButtonStringPair> buttonFields;
	public List<TextStringPair> textFields;

	public void RefreshText() {
		// The structs are copies in foreach, but textBox is a reference, so the text assignment
		// still reaches the UI.
		foreach (TextStringPair textField in textFields) {
			textField.textBox.text = Renpy.Text.GetLocalisedString(textField.text, RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
		}
		foreach (ButtonStringPair buttonField in buttonFields) {
			if (buttonField.invisibleWhenUsingMouse && Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse) {
				buttonField.button.gameObject.SetActive(false);
				// A hidden button is not re-localized.
				continue;
			} else if (buttonField.invisibleWhenUsingMouse) {
				buttonField.button.gameObject.SetActive(true);
				buttonField.button.RefreshLocalization(buttonField.textToReplace);
				continue;
			}
			// Unflagged buttons keep their active state as it is and only get new text.
			buttonField.button.RefreshLocalization(buttonField.textToReplace);
		}
	}
}
