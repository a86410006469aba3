/*
 * Holds the settings parsed for a script character (name, ctc and ctc_position, text prefix and
 * suffix, image, dynamic flag), and RenpyCharacter pairs them with a lookup key.
 */
using System;

namespace RenpyParser
{
	[Serializable]
	public struct CharacterData
	{
		public string name;
		public string ctc;
		public string ctc_position;
		public string what_prefix;
		public string what_suffix;
		public string image;
		public bool dynamic;

		/// <summary>
		/// Optional settings default to empty strings and dynamic defaults to false.
		/// </summary>
		public CharacterData(string name, bool dynamic = false, string ctc = "", string ctcPosition = "", string whatPrefix = "", string whatSuffix = "", string image = "")
		{
			this.name = "";
			this.name = name;
			this.dynamic = dynamic;
			this.ctc = ctc;
			ctc_position = ctcPosition;
			this.what_prefix = whatPrefix;
			this.what_suffix = whatSuffix;
			this.image = image;
		}
	}

	public class RenpyCharacter
	{
		public RenpyCharacter(string key, CharacterData value)
		{
			Key = key;
			Value = value;
		}

		public string Key { get; }
		public CharacterData Value { get; }
	}
}
