/*
 * Holds one navigation menu item: its label, an active flag and an attached action.
 */
using System;

[Serializable]
public class RenpyNavigationEntryUI
{
	public RenpyNavigationEntryUI( string text, Action data, bool active )
	{
		Active = active;
		Text = text;
		UserData = data;
	}

	public bool Active { get; set; }
	public string Text { get; set; }
	/// <summary>
	/// The Action passed to the constructor is stored typed as object.
	/// </summary>
	public object UserData { get; set; }
}
