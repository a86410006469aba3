/*
 * Turns one dollar-prefixed Python line into a compiled expression at construction: the text after
 * the first dollar sign is trimmed, audio assignments are rewritten to wrap their value, and the
 * result is compiled. If parsing or compiling throws, a warning is logged and a call to a
 * generated placeholder method is compiled instead.
 */
namespace RenpyParser
{
	using System;
	using System.Text.RegularExpressions;
	using UnityEngine;
	using SimpleExpressionEngine;

	[Serializable]
	public class OneLinePython : IScriptLine
	{
		public string PythonData
		{
			get;
			set;
		}

		public OneLinePythonType Type
		{
			get;
			set;
		}

		public CompiledExpression compiledExpression;

		private static readonly Regex audioAssignmentRegex = new Regex(@"(audio\.\w+)\s*=\s*(.+)", RegexOptions.Multiline);

		public string ToString()
		{
			return PythonData;
		}

		public OneLinePython(string pythonData)
		{
			PythonData = pythonData;

			Parse();
		}

		private CompiledExpression TryCompileExpression(string value)
		{
			// Parse errors propagate from here; Parse catches them.
			Node node = SimpleExpressionEngine.Parser.Parse(value);
			var expression = new CompiledExpression();
			node.Compile(expression);
			return expression;
		}

		void Parse()
		{
			// With no dollar sign IndexOf returns -1, so the whole text is used.
			int idIndex = PythonData.IndexOf("$", System.StringComparison.InvariantCulture);
			string val = PythonData.Substring(idIndex + 1).Trim();

			try
			{
				val = ForceCastingIfNeeded(val);
				compiledExpression = TryCompileExpression(val);
				Type = OneLinePythonType.CompiledExpression;
			}
			catch (Exception e)
			{
				Debug.LogWarning(e + "\n Error on " + PythonData);
				Type = OneLinePythonType.Unknown;
				var hash = PythonData.GetHashCode();
				// The name uses the absolute hash of the full line, so identical failing lines
				// share one placeholder.
				var methodName = $"_UnhandledExpression_{Mathf.Abs(hash)}";

				// Fake parse to get the method parsed so we don't crash del compiledExpression on the rest of the script
				compiledExpression = TryCompileExpression($"{methodName}()");
				Type = OneLinePythonType.CompiledExpression;
			}
		}

		private string ForceCastingIfNeeded(string str)
		{
			var val = str;

			if (str.StartsWith("audio"))
			{
				var match = audioAssignmentRegex.Match(str);
				if (match.Success)
				{
					var assignee = match.Groups[1].Value;
					var assigned = match.Groups[2].Value;
					// For example audio.t1 = "a.ogg" becomes audio.t1 =
					// ConvertToAudioData("a.ogg"); lines starting with audio that do not match the
					// regex pass through unchanged.
					val = assignee + " = ConvertToAudioData(" + assigned + ")";
				}
			}

			return val;
		}

		public enum OneLinePythonType
		{
			CompiledExpression = 0,
			Unknown
		}
	}
}
