/*
 * Holds embedded Python text and a function name built from the block label and the text's hash.
 */
namespace RenpyParser
{
	using System;
	using UnityEngine;

	[Serializable]
	public class InLinePython : IScriptLine
	{
		public string PythonData;
		public int hash;
		public string functionName;

		public string ToString()
		{
			return PythonData;
		}

		public InLinePython(string pythonData, string blockLabel)
		{
			PythonData = pythonData;
			hash = PythonData.GetHashCode();
			// Label "ch 1" becomes "ch_1_inlinepythonblock_" plus the absolute hash.
			functionName = string.Format("{0}_inlinepythonblock_{1}", blockLabel.Replace(" ", "_"), Mathf.Abs(hash));

			Parse();
		}

		void Parse()
		{
		}
	}
}
