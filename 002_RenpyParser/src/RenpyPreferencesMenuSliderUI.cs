/*
 * Describes one preferences-menu slider: its label text, the preference it edits and its value
 * range.
 */
using RenpyParser;

public class RenpyPreferencesMenuSliderUI
{
	public string Text { get; set; }

	public PreferenceType Pref { get; set; }

	public float Min { get; set; }

	public float Max { get; set; }

	public RenpyPreferencesMenuSliderUI(string text, PreferenceType data, float min, float max)
	{
		Text = text;
		Pref = data;
		Min = min;
		Max = max;
	}
}
