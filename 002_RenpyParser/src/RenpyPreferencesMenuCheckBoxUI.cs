/*
 * Describes one preferences-menu toggle: its label key, the preference it edits and an optional
 * opposite preference. OppositePref stays null unless the three-argument constructor is used.
 */
using RenpyParser;

public class RenpyPreferencesMenuCheckBoxUI
{
	public readonly string Text;

	public readonly PreferenceType Pref;

	public readonly PreferenceType? OppositePref;

	public RenpyPreferencesMenuCheckBoxUI(string inText, PreferenceType inType)
	{
		Text = inText;
		Pref = inType;
	}

	public RenpyPreferencesMenuCheckBoxUI(string inText, PreferenceType inType, PreferenceType inOppositeType)
	{
		Text = inText;
		Pref = inType;
		OppositePref = inOppositeType;
	}
}
