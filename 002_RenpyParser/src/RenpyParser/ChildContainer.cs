/*
 * Container whose parent block can be set only once: until then it keeps its own RenpyScript, and
 * afterwards it reads the script from the parent and refuses a new one.
 */
using System;

namespace RenpyParser
{
	[Serializable]
	public abstract class ChildContainer<T> : Container<T> where T : Line
	{
		[NonSerialized]
		private RenpyBlock _parent;
		public RenpyBlock Parent
		{
			get { return _parent; }
			set
			{
				// A second assignment throws even when given the same parent, while assigning null
				// before any parent is set leaves it open to be set later.
				if (_parent == null)
				{
					_parent = value;
				}
				else
				{
					throw new Exception("The Parent of a SubBlock cannot be changed!");
				}
			}
		}

		private RenpyScript _renpyScript = default;
		public override RenpyScript RenpyScript
		{
			get
			{
				if (_parent == null)
				{
					return _renpyScript;
				}
				else
				{
					return _parent.RenpyScript;
				}
			}
			set
			{
				if (_parent == null)
				{
					_renpyScript = value;
				}
				else
				{
					throw new Exception("RenpyScript is already derived from parent!");
				}
			}
		}
	}
}
