/*
 * Selector items that set the vertical-sync count and save it as a preference. GetActiveItem maps
 * the stored value to an item index; if no item matches, it applies and saves the first item's
 * count and returns 0.
 */
using System;
using UnityEngine;
using UnityPS;

[CreateAssetMenu(menuName = "Selector Providers/VSync Selector Provider")]
public class VSyncSelectorProvider : SelectorItemsProvider {
	
[Serializable]
	public class VSyncItem : SelectorItem {
		public string englishText;
		public int vSyncCount;

		public string GetLocalizedString() {
			return Renpy.Text.GetLocalisedString(englishText, RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
		}

		public void ItemSelected() {
			QualitySettings.vSyncCount = vSyncCount;
			// Saves the value read back from QualitySettings, not the field itself.
			Renpy.Preferences.SetPreference(RenpyParser.PreferenceType.VSync, QualitySettings.vSyncCount);
		}
	}

	public VSyncItem[] items;

	public override int GetActiveItem() {
		// Example: a stored value of 1 with items holding counts 0 and 1 returns index 1.
		int value = (int)Renpy.Preferences.GetPreference(RenpyParser.PreferenceType.VSync);
		for (int i = 0; i < items.Length; i++) {
			if (value == items[i].vSyncCount) {
				return i;
			}
		}
		QualitySettings.vSyncCount = items[0].vSyncCount;
		Renpy.Preferences.SetPreference(RenpyParser.PreferenceType.VSync, QualitySettings.vSyncCount);
		return 0;
	}

	public override SelectorItem[] GetSelectorItems() {
		return items;
	}
}
