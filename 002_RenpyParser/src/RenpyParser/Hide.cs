/*
 * A hide line naming what it removes, with flags for whether the target is a screen and whether it
 * is the shorthand form, which defaults to false; ToString returns only the name.
 */
namespace RenpyParser
{
	using System;

	/// <summary>
	/// Hide.
	/// </summary>
	[Serializable]
	public class Hide : IScriptLine
	{
		public string Name;
		public bool IsScreen;
		public bool IsShortHand;

		public Hide(string name, bool isScreen, bool isShortHand = false)
		{
			Name = name;
			IsScreen = isScreen;
			IsShortHand = isShortHand;
		}

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents the current <see cref="Hide"/>.
		/// </summary>
		/// <returns>A <see cref="System.String" /> that represents the current <see cref="Hide"/>.</returns>
		public string ToString()
		{
			return Name;
		}
	}
}
