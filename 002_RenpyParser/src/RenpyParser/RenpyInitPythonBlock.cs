/*
 * Block for init python code, built either from a label plus priority text or from a label and its
 * parsed lines.
 */
namespace RenpyParser
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class RenpyInitPythonBlock : RenpyBlock
    {
        private int offset;

        /// <summary>
        /// Example: "init python" with "5" gives the label "init python 5"; offset must be an
        /// integer string, or int.Parse throws.
        /// </summary>
        public RenpyInitPythonBlock(string label, string offset) : base(label + " " + offset)
        {
                    this.offset = int.Parse(offset);
        }

        public RenpyInitPythonBlock(string label, List<Line> contents) : base(label, false, RenpyBlockAttributes.None, contents)
        {
        }
    }
}
