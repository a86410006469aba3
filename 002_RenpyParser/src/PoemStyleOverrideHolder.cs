/*
 * Returns the first override whose author list contains the poem author and whose language list
 * contains the current language, or null when none match both.
 */
using System;
using TMPro;
using UnityEngine;

public class PoemStyleOverrideHolder : ScriptableObject
{
	[Serializable]
	public class PoemStyleOverride
	{
		public string[] authors;

		public ExtendedSystemLanguage[] languages;

		public TMP_FontAsset replacementFont;

		public float replacementFontSize;
	}

	public PoemStyleOverride[] overrides;

	public PoemStyleOverride GetReplacementStyle(string poemAuthor, ExtendedSystemLanguage currentLanguage)
	{
		return Array.Find(overrides, (PoemStyleOverride item) => Array.FindIndex(item.authors, (string author) => author == poemAuthor) >= 0 && Array.FindIndex(item.languages, (ExtendedSystemLanguage language) => language == currentLanguage) >= 0);
	}
}
