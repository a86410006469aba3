/*
 * Serializable script line carrying a window manager mode and a compiled transition expression.
 */
using System;

namespace RenpyParser
{
	[Serializable]
	public class Window : IScriptLine
	{
		public RenpyWindowManager.WindowManagerMode Mode;
		public SimpleExpressionEngine.CompiledExpression Transition;

		public string ToString()
		{
			return string.Format("WINDOW {0} {1}", Mode, Transition);
		}
	}
}
