/*
 * Selector items that switch between windowed and fullscreen mode and save the choice.
 * GetActiveItem returns the first item whose fullscreen flag matches the stored preference, or 0
 * without changing anything.
 */
using System;
using UnityEngine;
using UnityPS;

[CreateAssetMenu(menuName = "Selector Providers/Windowed Selector Provider")]
public class WindowedSelectorProvider : SelectorItemsProvider {
	
	[Serializable]
	public class WindowedSelectorItem : SelectorItem {
		public string englishText;
		public bool isFullscreen;

		public string GetLocalizedString() {
			return Renpy.Text.GetLocalisedString(englishText, RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
		}

		public void ItemSelected() {
			// Both calls below get the same 0.25-second window, so the forced selection and the
			// ignored mouse movement end together.
			float input_time = 0.25f;
			if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null) {
				ResolutionChangeReactor resReactor = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<ResolutionChangeReactor>();
				if (resReactor != null) {
					// Done only if the currently selected object has a ResolutionChangeReactor.
					resReactor.ForceCurrentSelected(input_time);
				}
			}
			Renpy.Input.IgnoreMouseMovement(input_time);
			// The mode is switched only after the selection and mouse handling above are set up.
			Screen.fullScreen = isFullscreen;
			Renpy.Preferences.SetPreference(RenpyParser.PreferenceType.Fullscreen, isFullscreen);
		}
	}

	public WindowedSelectorItem[] items;

	public override int GetActiveItem() {
		// Approximately is used because the preference is read as a float; anything not near 1
		// counts as windowed.
		bool fullscreen = Mathf.Approximately(Renpy.Preferences.GetPreference(RenpyParser.PreferenceType.Fullscreen), 1f);
		for (int i = 0; i < items.Length; i++) {
			if (items[i].isFullscreen == fullscreen) {
				return i;
			}
		}
		return 0;
	}

	public override SelectorItem[] GetSelectorItems() {
		return items;
	}
}
