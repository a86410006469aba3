using System;

namespace RenpyParser
{
	[Serializable]
	public class StartupPython : IScriptLine
	{
		public string	PythonData;			// keep as a string for now
		public int		hash;				// used to generate functionName
		public string	functionName;		// Function name that we will create for this block, to add to the nodeData list

		// An optional offset that the caller may use to override how line numbers are calculated when parsing commands - used by translations system.
		private int	offset;
		
		public string ToString()
		{
			return PythonData;
		}

		public StartupPython(string pythonData, string blockLabel, int offset = 0)
		{
			PythonData = pythonData;
			hash = PythonData.GetHashCode();
			functionName = string.Format("{0}_startuppythonblock_{1}", blockLabel.Replace(" ", "_"), UnityEngine.Mathf.Abs(hash));
			this.offset = offset;
			Parse();
		}

		private void Parse()
		{
			// We actually parse this at launch
			return;
		}
	}
}
