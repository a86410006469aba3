/*
 * Draws a random whole number from zero up to Range and stores it, as a float, in the context
 * variable randrangevalue each time Apply runs.
 */
using RenpyParser;
using SimpleExpressionEngine;
using System;
using UnityEngine;

namespace RenPyParser.VGPrompter.Script.Internal
{
    [Serializable]
    public class RenpySetRandomRange : Line, Transforms.IApply
    {
        [NonSerialized]
        public const string randomRangeVariableName = "randrangevalue";
        [NonSerialized]
        static DataValue s_ReusableRandomRange = new DataValue(0.0f);

        public int Range;

        public RenpySetRandomRange(int range)
        {
            Range = range;
        }

        public override bool IsValid()
        {
            return Range > 0;
        }

        public void Apply(IContext context)
        {
            // The int overload of Random.Range excludes its maximum, so Range 3 yields 0, 1 or 2.
            s_ReusableRandomRange.SetFloat(UnityEngine.Random.Range(0, Range));
            context.SetVariable(randomRangeVariableName, s_ReusableRandomRange);
        }
    }
}
