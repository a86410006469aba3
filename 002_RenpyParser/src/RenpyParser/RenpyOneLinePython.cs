/*
 * Wraps one line of Python as a OneLinePython command built in the constructor, and ToWrapper
 * returns that same object. The line is valid only if the code is non-empty and starts with "$",
 * as in "$ score += 1".
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;
    using UnityEngine.Serialization;

    [Serializable]
    public class RenpyOneLinePython : Line, IWrappable
    {
        public string PythonData { get; }

        [SerializeField]
        private OneLinePython m_OneLinePython;

        public RenpyOneLinePython(string pythonData)
        {
            PythonData = pythonData;
            m_OneLinePython = new OneLinePython(pythonData);
        }

        public override bool IsValid()
        {
            return PythonData.Length > 0 && PythonData.StartsWith("$");
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return m_OneLinePython;
        }

        public override bool SerialiseNextLine()
        {
            return false;
        }
    }
}
