/*
 * Serializable script line naming an unlock type, an unlock name and a numeric id; ToString
 * renders it as an UNLOCK command.
 */
using System;
using UnityEngine;

namespace RenpyParser
{
	[Serializable]
	public class Unlock : IScriptLine
	{
		public UnlockInfo.UnlockType UnlockType;
		public string				UnlockName;
		public uint					UnlockId;

		public Unlock(string unlockData)
		{
		}

		public string ToString()
		{
			if (UnlockType != default(UnlockInfo.UnlockType))
				return "UNLOCK " + UnlockType.ToString();

			return "UNLOCK " + UnlockType.ToString() + " " + UnlockName;
		}
	}
}
