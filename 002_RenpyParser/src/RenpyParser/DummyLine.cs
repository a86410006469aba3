/*
 * A Line base that always passes validation, for lines with nothing to check.
 */
using System;

namespace RenpyParser
{
	[Serializable]
	public abstract class DummyLine : Line
	{
		public override bool IsValid()
		{
			return true;
		}
	}
}
