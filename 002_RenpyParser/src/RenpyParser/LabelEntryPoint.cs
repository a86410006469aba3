/*
 * Marks a label's entry: its root label, its own name, the start index and its call parameters,
 * all public and set once by the constructor; ToString returns the label name.
 */
namespace RenpyParser
{
	using System;

	/// <summary>
	/// Label entry point.
	/// </summary>
	[Serializable]
	public class LabelEntryPoint : IScriptLine
	{
		public string        rootLabel;
		public string        label;
		public int           startIndex;
		public RenpyCallParameter[] callParameters;

		public LabelEntryPoint(string rootLabel, string label, int startIndex, RenpyCallParameter[] callParameters)
		{
			this.rootLabel = rootLabel;
			this.label = label;
			this.startIndex = startIndex;
			// The parameter array is stored by reference and not checked, so it may be null.
			this.callParameters = callParameters;
		}

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents the current <see cref="LabelEntryPoint"/>.
		/// </summary>
		/// <returns>A <see cref="System.String" /> that represents the current <see cref="LabelEntryPoint"/>.</returns>
		public string ToString()
		{
			return label;
		}
	}
}
