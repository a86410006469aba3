/*
 * Represents a labelled ON block as a container of nested script lines, optionally tied to a
 * parent block, always valid, and printed with its label.
 */
using System;

namespace RenpyParser.RenpyParser
{
    [Serializable]
    class RenpyOn : IterableContainer
    {
        public readonly string Label;

        public RenpyOn(string label)
        {
            Label = label;
            InitializeContainer();
        }

        public RenpyOn(string label, RenpyBlock parent) : this(label)
        {
            Parent = parent;
        }

        public override bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Declared with new, so it hides object.ToString; calls through an object reference still
        /// use the inherited version.
        /// </summary>
        public new string ToString()
        {
            return "ON " + Label + ": ";
        }
    }
}
