/*
 * String-slicing helpers that consume text up to a separator, optionally returning the part before
 * it.
 */
using System;

namespace RenpyParser
{
	public static class StringChomps
	{
		/// <summary>
		/// Returns everything after the first ordinal match of c. For example, "12:abc" with ":"
		/// gives "abc".
		/// </summary>
		public static string ChompUntil(this string input, string c)
		{
			return input.Substring(input.IndexOf(c, StringComparison.Ordinal) + c.Length);
		}

		/// <summary>
		/// Parses the text before c as an int: "12:abc" with ":" sets outResult to 12 and returns
		/// "abc".
		/// </summary>
		public static string ChompIntUntil(this string input, string c, out int outResult)
		{
			outResult = int.Parse(input.Substring(0, input.IndexOf(c, StringComparison.Ordinal)));

			return input.ChompUntil(c);
		}

		public static string ChompStringUntil(this string input, string c, out string outResult)
		{
			outResult = input.Substring(0, input.IndexOf(c, StringComparison.Ordinal));

			return input.ChompUntil(c);
		}

		/// <summary>
		/// Counts pieces, not separators: "a,b" with ',' gives 2.
		/// </summary>
		public static int CountChomps(this string input, char c)
		{
			return input.Split(c).Length;
		}

		private static char[] m_StripChars = { '\"', ' ' };

		/// <summary>
		/// Only the first two characters are compared, so only a two-character start separator can
		/// match. For example, "&lt;&lt;x&gt;&gt; \"hi\"" with "&lt;&lt;" and "&gt;&gt;" yields
		/// asset "x" and line "hi\"".
		/// </summary>
		public static void ExtractAssetAndString(string stringToParse, string startSeperator, string endSeperator, out string asset, out string line)
		{
			asset= "";
			line = "";
			if (!string.IsNullOrEmpty(stringToParse) && stringToParse.Length >= 2 && stringToParse.Substring(0, 2) == startSeperator)
			{
				// Extract the Expression name if present
				stringToParse = stringToParse.Substring(2, stringToParse.Length - 2);
				stringToParse = stringToParse.ChompStringUntil(endSeperator, out asset);
				line = stringToParse.TrimStart(m_StripChars);
			}
			else
			{
				line = stringToParse;
			}
		}
	}
}
