/*
 * Wraps a prebuilt Function command, which ToWrapper returns unchanged. The line is valid only
 * when FunctionData is non-empty, and SerialiseNextLine returns false.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;
    using UnityEngine.Serialization;

    [Serializable]
    public class RenpyFunction : Line, IWrappable
    {
        public string FunctionData { get; }

        [SerializeField]
        private Function m_Function;

        public override bool IsValid()
        {
            return FunctionData.Length > 0;
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return m_Function;
        }

        public override bool SerialiseNextLine()
        {
            return false;
        }
    }
}
