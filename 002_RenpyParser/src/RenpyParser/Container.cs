/*
 * Base for script lines that hold child lines in a Contents list. Validate requires a non-empty
 * list and validates every child before the line itself. Prime walks the children and prepares
 * each according to its concrete type: it resolves conditions, menu choices, goto targets and
 * eased transforms, and recurses into nested containers.
 */
using System;
using System.Collections.Generic;

namespace RenpyParser
{
	[Serializable]
	public abstract class Container<T> : Line where T : Line
	{
		public abstract RenpyScript RenpyScript { get; set; }

		public List<T> Contents { get; set; }

		/// <summary>
		/// Count and IsEmpty both treat a null Contents as empty.
		/// </summary>
		public int Count
		{
			get
			{
				if (Contents == null)
				{
					return 0;
				}

				return Contents.Count;
			}
		}

		public virtual bool IsEmpty
		{
			get
			{
				return Contents == null || Contents.Count == 0;
			}
		}

		/// <summary>
		/// Subclass constructors call this to create the list; otherwise Contents stays null.
		/// </summary>
		public void InitializeContainer()
		{
			Contents = new List<T>();
		}

		public override void Validate()
		{
			if (Contents == null || Contents.Count == 0)
			{
				throw new Exception("Empty container '" + ToString() + "'!");
			}
			foreach (T content in Contents)
			{
				content.Validate();
			}
			base.Validate();
		}

		public virtual void Prime()
		{
			if (Contents == null)
			{
				RenpyScript.Logger.Log("Null contents!");
			}
			foreach (T con in Contents)
			{
				// The checks run in order, so a Conditional is handled by its own Prime, which
				// resolves its condition, before the general IterableContainer branch is reached.
				if (con is Conditional)
				{
					(con as Conditional).Prime();
				}
				else if (con is RenpyMenuChoice)
				{
					(con as RenpyMenuChoice).Prime();
				}
				else if (con is RenpyGoTo)
				{
					(con as RenpyGoTo).SetTarget(RenpyScript);
				}
				else if (con is RenpyMenu)
				{
					(con as RenpyMenu).Prime();
				}
				else if (con is RenpyIfElse)
				{
					(con as RenpyIfElse).Prime();
				}
				else if (con is RenPyParser.Transforms.RenpyEasedTransform)
				{
					(con as RenPyParser.Transforms.RenpyEasedTransform).Prime();
				}
				//unified all containers code
				else if (con is IterableContainer)
				{
					// Any other IConditional container gets its condition from its tag here,
					// before its own children are primed.
					if (con is IConditional)
					{
						var ifelseif_else=(con as IConditional);
						ifelseif_else.Condition = RenpyScript.GetCondition(ifelseif_else.Tag);
					}
					(con as IterableContainer).Prime();

				}
			}
		}

	}
}
