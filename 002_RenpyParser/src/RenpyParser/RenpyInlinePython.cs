/*
 * Wraps one inline Python statement. The constructor builds an InLinePython command from the code
 * and its parent label, and ToWrapper returns that same object each time.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;

    [Serializable]
    public class RenpyInlinePython : Line, IWrappable
    {
        public string PythonData { get; }

        [SerializeField]
        private InLinePython m_InlinePython;

        public RenpyInlinePython(string pythonData, string parentLabel)
        {
            PythonData = pythonData;
            m_InlinePython = new InLinePython(pythonData, parentLabel);
        }

        public override bool IsValid()
        {
            // Valid only for non-empty text that begins with "$", e.g. "$ x = 1"; text without the
            // prefix fails.
            return PythonData.Length > 0 && PythonData.StartsWith("$");
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return m_InlinePython;
        }

        public override bool SerialiseNextLine()
        {
            return false;
        }
    }
}
