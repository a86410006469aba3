/*
 * Two script line kinds: a window line that wraps to its stored Window, and a with line whose
 * compiled expression is later evaluated into a transition.
 */
namespace RenpyParser
{
	using System;
	using RenPyParser.Transforms;
	using SimpleExpressionEngine;

	[Serializable]
	public class RenpyWindow : Line, IWrappable
	{
		public string      WindowData;
		public Window      window;

		public override bool IsValid()
		{
			return WindowData.Length > 0;
		}

		public IScriptLine ToWrapper(RenpyScript renpyScript)
		{
			return window;
		}
	}

	[Serializable]
	public class RenpyWith : Line, IApply
	{
		public string   WithData;
		public CompiledExpression With;
		public        ITransition Transition { get; private set; }

		public RenpyWith(string withData, CompiledExpression with)
		{
			WithData = withData;
			With = with;
		}

		public override bool IsValid()
		{
			return WithData.Length > 0;
		}

		public void Apply(IContext context)
		{
			// Each Apply re-runs the expression in the given context and overwrites Transition,
			// which stays null until the first call.
			Transition = ExpressionRuntime.Execute(With, context).GetObjectAs<ITransition>();
		}
	}

}
