/*
 * Parses the parenthesized argument list of a label, call or define line into parameters, each
 * with a name and an optional value compiled into a SimpleExpressionEngine expression.
 * ParseParameters matches the line with a regex, strips the outer parentheses, splits on top-level
 * commas with ExtractCommaSeparatedParameters, and splits each piece at a leading "name =" (not
 * "==") into name and value.
 */
using SimpleExpressionEngine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RenpyParser
{
	[Serializable]
	public class RenpyCallParameter
	{
		public string name;
		public bool hasPairValue;
		/// <summary>
		/// If "hasPairValue" is true, pre-processed string to make all logic operations, etc.
		/// If "hasPairValue" is false, value is contained into "name", so no need to evaluate the expression, except boolean, nil, etc. Valid values.
		/// </summary>
		public CompiledExpression expression;

		public RenpyCallParameter(string name, string value = null)
		{
			this.name = name;

			expression = null;
			hasPairValue = false;

			// If the value fails to parse, expression stays null and hasPairValue stays false; a
			// warning is logged instead of an exception being thrown.
			if (!string.IsNullOrEmpty(value))
			{
				try
				{
					Node parameterData = SimpleExpressionEngine.Parser.Parse(value);
					expression = new CompiledExpression();
					parameterData.Compile(expression);
					// A positional value, which has an empty name, is compiled but keeps
					// hasPairValue false.
					hasPairValue = !string.IsNullOrEmpty(name);
				}
				catch (Exception ex)
				{
					Debug.LogWarning($"Couldn't process parameter value '{value}' for parameter '{name}' {ex}");
				}
			}
		}

		public static readonly RenpyCallParameter[] Empty = new RenpyCallParameter[] { };
		/// <summary>
		/// An optional leading word, the captured name, an optional parenthesized group and an
		/// optional colon, e.g. "label start(a, b=2):" captures "start" and "(a, b=2)".
		/// </summary>
		private static readonly Regex labelRegex = new Regex(@"(?:\w+\s+)?(\w+)\s*(\(.*\))?:?", RegexOptions.Compiled);
		private static readonly Regex keywordRegex = new Regex(@"^\s*(\w+)\s*=(?!=)(.*)$", RegexOptions.Compiled | RegexOptions.Singleline);
		public static Tuple<string,RenpyCallParameter[]> ParseParameters(string labelLine, bool isCallParameter)
		{
			Match labelMatch = labelRegex.Match(labelLine);
			if (!labelMatch.Success)
			{
				throw new InvalidOperationException("Unable to determine call from " + labelLine);
			}

			RenpyCallParameter[] arguments = null;
			string parameterLabel = labelMatch.Groups[1].Value;
			if (labelMatch.Groups.Count > 2)
			{
				string parameterString = labelMatch.Groups[2].Value;
				// Arguments stay null when there is no list, for "()" of length 2, or when only
				// whitespace sits between the parentheses.
				if (!string.IsNullOrEmpty(parameterString) && parameterString.Length > 2)
				{
					parameterString = parameterString.Substring(1, parameterString.Length - 2).Trim();
					if (!string.IsNullOrEmpty(parameterString))
					{
						string[] parameters = ExtractCommaSeparatedParameters(parameterString);
						arguments = new RenpyCallParameter[parameters.Length];
						for (int i = 0; i < parameters.Length; i++)
						{
							Match keyMatch = keywordRegex.Match(parameters[i]);
							string[] keypair = keyMatch.Success ? new[] { keyMatch.Groups[1].Value, keyMatch.Groups[2].Value } : new[] { parameters[i] };
							if (keypair.Length >= 2) {
								arguments[i] = new RenpyCallParameter(keypair[0].Trim(), keypair[1].Trim());
							} else {
								//if its a call-parameter, carry onwards, else, it is a define-parameter and key without value needs "key = null"
								if (isCallParameter)
									arguments[i] = new RenpyCallParameter(string.Empty, keypair[0].Trim());
								else
									arguments[i] = new RenpyCallParameter(keypair[0].Trim(), null);
							}
								
						}
					}
				}
			}

			return new Tuple<string, RenpyCallParameter[]>(parameterLabel, arguments);
		}

		/// <summary>
		/// Extract comma separated parameters but don't extract them if they are within parenthesis, brackets, or quotes
		/// </summary>
		/// <param name="parametersStr"></param>
		/// <returns></returns>
		public static string[] ExtractCommaSeparatedParameters(string parametersStr)
		{
			// A stack of the closing characters still expected; inside quotes, brackets are not
			// tracked.
			Stack<char> endpoint = new Stack<char>();
			List<string> parameters = new List<string>();

			int c = 0;
			int i = 0;
			for (; i < parametersStr.Length; ++i)
			{
				// A backslash skips the next character, so an escaped quote or comma affects
				// neither nesting nor splitting.
				if (parametersStr[i] == '\\')
				{
					i++;
					continue;
				}
				if (endpoint.Count == 0 || (endpoint.Peek() != '"' && endpoint.Peek() != '\''))
				{
					switch (parametersStr[i])
					{
						case '(': { endpoint.Push(')'); continue; }
						case '[': { endpoint.Push(']'); continue; }
						case '"': { endpoint.Push('"'); continue; }
						case '\'': { endpoint.Push('\''); continue; }
					}
				}

				// While nested, only the expected closer pops and commas are ignored, e.g. "a,
				// f(b, c), 'd,e'" gives "a", " f(b, c)" and " 'd,e'", untrimmed.
				if (endpoint.Count > 0)
				{
					if (endpoint.Peek() == parametersStr[i])
					{
						endpoint.Pop();
					}
				}
				else if (parametersStr[i] == ',')
				{
					parameters.Add(parametersStr.Substring(c, i - c));
					c = i + 1;
				}
			}

			// The last piece is always added, so an empty input gives one empty string.
			parameters.Add(parametersStr.Substring(c, i - c));

			return parameters.ToArray();
		}
	}
}
