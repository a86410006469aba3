/*
 * A container base whose children may be any Line, with a parent that can be set once.
 */
using System;

namespace RenpyParser
{
	[Serializable]
	public abstract class IterableContainer : ChildContainer<Line>
	{
	}
}
