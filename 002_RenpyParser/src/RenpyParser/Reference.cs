/*
 * Pairs a tag with a UnityEvent, both fixed at construction; ToString shows the tag after a
 * REFERENCE: prefix.
 */
namespace RenpyParser
{
	using UnityEngine.Events;

	public class Reference : IScriptLine
	{
		public Reference(string tag, UnityEvent action)
		{
			Tag = tag;
			Action = action;
		}

		public UnityEvent Action
		{
			get;
			private set;
		}

		public string Tag
		{
			get;
			private set;
		}

		public string ToString()
		{
			return "REFERENCE: " + Tag;
		}
	}
}
