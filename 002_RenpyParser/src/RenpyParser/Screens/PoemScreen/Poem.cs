/*
 * Serializable record of a poem's author, title and text, plus the flags yuri_2 and yuri_3, which
 * both default to false.
 */
using System;

namespace RenPyParser.Screens.PoemScreen
{
	[Serializable]
	public class Poem
	{
		public string author;
		public string title;
		public string text;
		public bool yuri_2;
		public bool yuri_3;

		public Poem(string author, string title, string text, bool yuri_2=false, bool yuri_3=false)
		{
			this.author = author;
			this.title = title;
			this.text = text;
			this.yuri_2 = yuri_2;
			this.yuri_3 = yuri_3;
		}
	}
}
