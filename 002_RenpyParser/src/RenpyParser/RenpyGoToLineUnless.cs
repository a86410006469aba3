/*
 * Holds a conditional jump to a line index, keeping both the condition source text and its
 * compiled form as serialisable fields.
 */
namespace RenpyParser
{
    using System;
    using SimpleExpressionEngine;

    [Serializable]
    public class RenpyGoToLineUnless : Line
    {
        public string conditionText;
        public int targetLine;

        public CompiledExpression compiledExpression;

        public RenpyGoToLineUnless(string conditionText, int targetLine)
        {
            TargetLine = targetLine;
            ConditionText = conditionText;
            // Compiled once when the line is built, so running the line needs no reparse; a
            // condition that cannot be parsed surfaces here, at parse time.
            CompiledExpression expr = SimpleExpressionEngine.Parser.Compile(conditionText);
            CompiledExpression = expr;
        }

        public override bool IsValid()
        {
            return true;
        }

        public int TargetLine { get => targetLine; set => targetLine = value; }
        public string ConditionText { get => conditionText; set => conditionText = value; }
        public CompiledExpression CompiledExpression { get => compiledExpression; set => compiledExpression = value; }
    }
}
