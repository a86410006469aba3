/*
 * Extracts a Python def's name and argument names from its text, whose second semicolon-separated
 * segment must be the def header.
 */
namespace RenpyParser
{
	using System;
	using UnityEngine;

	[Serializable]
	public class PythonDefinedMethod : IScriptLine
	{
		public string PythonData;
		public string functionName;
		public string[] argNames;
		public bool   hasReturnValue;

		public string ToString()
		{
			return PythonData;
		}

		public PythonDefinedMethod(string pythonData)
		{
			PythonData = pythonData;

			string[] splits = PythonData.Split(';');
			// Dropping four leading characters and the last one turns "def foo(a, b):" into
			// "foo(a, b)", giving name foo and arguments a and b; "def bar():" leaves no
			// arguments, so argNames is null.
			string methodNameAndParams = splits[1].Substring(4, splits[1].Length - 5);

			functionName = methodNameAndParams.Split('(')[0];

			int argsStart = methodNameAndParams.IndexOf('(');
			int argsEnd = methodNameAndParams.IndexOf(')') - 1;
			string methodArgs = methodNameAndParams.Substring(argsStart + 1, argsEnd - argsStart).Replace(" ", "");

			if (string.IsNullOrEmpty(methodArgs))
			{
				argNames = null;
			}
			else
			{
				argNames = methodArgs.Split(',');
			}

			hasReturnValue = PythonData.Contains("return");

			Parse();
		}

		void Parse()
		{
		}
	}
}
