/*
 * Serializable script line holding the channel and fadeout time for a stop command.
 */
using System;

namespace RenpyParser
{
	[Serializable]
	public class Stop : IScriptLine
	{
		public string PlayData { get; }

		public Channel Channel;
		public float fadeout;

		public string ToString()
		{
			return PlayData;
		}
	}
}
