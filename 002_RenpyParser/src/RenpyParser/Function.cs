/*
 * Holds a function line's raw text and name; ToString returns the raw text.
 */
namespace RenpyParser
{
	using System;

	[Serializable]
	public class Function : IScriptLine
	{
		public string FunctionData;
		public string FunctionName;

		public string ToString()
		{
			return FunctionData;
		}
	}
}
