/*
 * Block for python early code, made either from a label alone or from a label with its parsed
 * lines, passed to RenpyBlock with no extra attributes.
 */
namespace RenpyParser
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class RenpyPythonEarlyBlock : RenpyBlock
    {
        public RenpyPythonEarlyBlock(string label) : base(label)
        {
        }
                
        public RenpyPythonEarlyBlock(string label, List<Line> contents) : 
            base(label, false, RenpyBlockAttributes.None, contents)
        {         
        }
    }
}
