/*
 * Holds a play line's raw text, which ToString returns, plus public channel, asset and fade-in and
 * fade-out fields.
 */
namespace RenpyParser
{
	using System;

	/// <summary>
	/// Play.
	/// </summary>
	[Serializable]
	public class Play : IScriptLine
	{
		public string PlayData
		{
			get;
			private set;
		}

		public Channel Channel;
		public string  Asset;
		public float   fadein;
		public float   fadeout;

		public string ToString()
		{
			return PlayData;
		}
	}
}
