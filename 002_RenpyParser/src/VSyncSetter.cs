/*
 * Two-state toggle for vertical sync, kept in step with the saved preference.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityPS;

public class VSyncSetter : MonoBehaviour {
	public Toggle toggle;

	public void OnEnable() {
		// On only when the stored value is exactly 1; any other count shows off.
		toggle.isOn = Renpy.Preferences.GetPreference(RenpyParser.PreferenceType.VSync) == 1f;
	}

	public void ToggleValueChanged(bool newValue) {
		if (newValue == true) {
			QualitySettings.vSyncCount = 1;
		} else {
			QualitySettings.vSyncCount = 0;
		}
		Renpy.Preferences.SetPreference(RenpyParser.PreferenceType.VSync, QualitySettings.vSyncCount);
	}
}
