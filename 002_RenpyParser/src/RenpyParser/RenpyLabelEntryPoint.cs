/*
 * Marks where a nested label starts inside its root label. The constructor builds a
 * LabelEntryPoint from the root label, the nested label name, its start index and its parameters.
 * ToWrapper returns it unchanged, and the line is always valid.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;

    [Serializable]
    public class RenpyLabelEntryPoint : Line, IWrappable
    {
        public string NestedLabelData;

        public LabelEntryPoint entryPoint;

        public RenpyLabelEntryPoint(string nestedLabelData, string rootLabel, string label, int startIndex, RenpyCallParameter[] parameters)
        {
            NestedLabelData = nestedLabelData;
            entryPoint = new LabelEntryPoint(rootLabel, label, startIndex, parameters);
        }

        public override bool IsValid()
        {
            return true;
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return entryPoint;
        }
    }
}
