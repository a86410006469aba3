/*
 * Declares internal contracts for script items that convert into a script-line wrapper, carry a
 * tagged condition, or produce interpolated text against a script.
 */
namespace RenpyParser
{
	using System.Runtime.Serialization.Formatters;
	using RenPyParser.VGPrompter.DataHolders;

	interface IWrappable
	{
		IScriptLine ToWrapper(RenpyScript renpyScript);
	}

	interface IConditional
	{
		string Tag { get; }

		System.Func<bool> Condition { get; set; }
		
		bool IsTrue { get; }
    }

	interface ITextual
    {
		bool ToInterpolate { get; }
		
        string GetInterpolatedText(string tag, RenpyScript renpyScript);
    }
}
