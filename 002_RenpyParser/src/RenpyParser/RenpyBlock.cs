/*
 * A labelled list of lines: a script label, an image or transform block, or an init python block.
 * It is the unit of the callstack and of saving (by Label), the parent of nested containers, and
 * holds the label's call parameters and whether it has on show/hide/replace parts.
 */
namespace RenpyParser
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class RenpyBlock : Container<Line>
    {
        public string Label { get; }
        public bool IsMainLabel { get; }
        public RenpyBlockAttributes BlockAttributes { get; }

        public RenpyCallParameter[] callParameters;

        [NonSerialized]
        private RenpyScript m_RenpyScript;
        public override RenpyScript RenpyScript { get => m_RenpyScript; set => m_RenpyScript = value; }

        public bool HasShow => (BlockAttributes & RenpyBlockAttributes.Show) != 0;
        public bool HasHide => (BlockAttributes & RenpyBlockAttributes.Hide) != 0;
        public bool HasReplace => (BlockAttributes & RenpyBlockAttributes.Replace) != 0;

        public RenpyBlock(string label) : this(label, false, RenpyBlockAttributes.None, new List<Line>())
        {
        }

        public RenpyBlock(string label, bool isMainLabel, RenpyBlockAttributes attributes, List<Line> contents)
        {
            Label = label;
            IsMainLabel = isMainLabel;
            BlockAttributes = attributes;
            Contents = contents;
        }

        public override bool IsValid()
        {
            return !string.IsNullOrEmpty(Label) && Contents != null;
        }
    }
}
