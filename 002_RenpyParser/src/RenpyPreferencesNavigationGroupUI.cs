/// <summary>
/// Holds the label text of one preferences-menu navigation group.
/// </summary>
public class RenpyPreferencesNavigationGroupUI
{
	public readonly string Text;

	public RenpyPreferencesNavigationGroupUI(string inText)
	{
		Text = inText;
	}
}
