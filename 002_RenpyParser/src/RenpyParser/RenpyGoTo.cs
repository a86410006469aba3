/*
 * Represents a jump or call to a label, parsed from the script line. For "call expression ..." or
 * "jump expression ..." lines, the target is compiled into an expression and the label is cleared.
 * Otherwise a call line has its parameters parsed and its label trimmed back to the name before
 * the first parenthesis. The line is valid only once Target is set.
 */
namespace RenpyParser
{
    using System;
    using System.Text.RegularExpressions;
    using SimpleExpressionEngine;

    [Serializable]
    public class RenpyGoTo : Line
    {
        /// <summary>
        /// Group 1 captures everything after "expression" and the whitespace, e.g. "jump expression
        /// next_label" yields "next_label".
        /// </summary>
        private static readonly Regex callExpressionRegex = new Regex(@"(?:call|jump)\s+expression\s+(.+)", RegexOptions.Compiled);

        public string targetLabel;
        public bool isCall;

        public CompiledExpression targetExpression;

        public RenpyCallParameter[] callParameters;

        private RenpyBlock block;

        public RenpyGoTo(string target_label, bool is_call, string line=null)
        {
            TargetLabel = target_label;
            IsCall = is_call;

            // Without the raw line, only the given label and call flag are kept.
            if (line != null)
            {
                Match expressionMatch = callExpressionRegex.Match(line);

                if (expressionMatch.Success)
                {
                    Node parsedExpression = SimpleExpressionEngine.Parser.Parse(expressionMatch.Groups[1].Value);
                    targetExpression = new CompiledExpression();
                    parsedExpression.Compile(targetExpression);
                    // The label is cleared, so only targetExpression names the target.
                    targetLabel = string.Empty;
                }
                else
                {
                    if (IsCall)
                    {
                        Tuple<string, RenpyCallParameter[]> defns = RenpyCallParameter.ParseParameters(line.Trim(), true);

                        callParameters = defns.Item2;

                        // Since this is a parameter call we need to trim the label
                        int parameterStart = TargetLabel.IndexOf('(');
                        // Example: "route_a(1, 2)" becomes "route_a"; with no parenthesis, or one
                        // at index 0, the label stays as it was.
                        if (parameterStart > 0)
                        {
                            TargetLabel = TargetLabel.Substring(0, parameterStart).Trim();
                        }
                    }
                }
            }
        }

        public RenpyBlock Target { get; set; }

        public string GetTargetLabel()
        {
            return targetLabel;
        }

        public void SetTarget(RenpyScript renpyScript)
        {
        }

        /// <summary>
        /// A jump whose label was never resolved to a block fails validation.
        /// </summary>
        public override bool IsValid()
        {
            return Target != null;
        }


        public bool IsCall { get => isCall; set => isCall = value; }
        public string TargetLabel { get => targetLabel; set => targetLabel = value; }
    }
}
