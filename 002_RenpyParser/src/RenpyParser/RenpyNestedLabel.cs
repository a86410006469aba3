/*
 * A label nested in a parent block that holds its own lines. The constructor splits the raw line
 * into the label name and its call parameters. It also keeps the raw text and records whether the
 * label was flagged as a contains label.
 */
namespace RenpyParser
{
    using System;

    [Serializable]
    class RenpyNestedLabel : ChildContainer<Line>
    {
        public string Label { get; }
        public string Line { get; }

        public bool IsContains { get; }

        public RenpyCallParameter[] Parameters { get; }

        public RenpyNestedLabel(string line, RenpyBlock parent, bool isContains = false)
        {
            Parent = parent;
            Line = line;

            IsContains = isContains;

            var defn = RenpyCallParameter.ParseParameters(line, false);

            Label = defn.Item1;
            Parameters = defn.Item2;

            InitializeContainer();
        }
    }
}
