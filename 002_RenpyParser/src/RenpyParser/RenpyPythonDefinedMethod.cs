/*
 * Wraps Python code that defines a method, building a PythonDefinedMethod in the constructor and
 * returning that same object from ToWrapper. Like the other Python lines, it is valid only when
 * the text is non-empty and starts with "$".
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;

    [Serializable]
    public class RenpyPythonDefinedMethod : Line, IWrappable
    {
        public string PythonData { get; }

        [SerializeField]
        private PythonDefinedMethod m_pythonDefinedMethod;

        public RenpyPythonDefinedMethod(string pythonData)
        {
            PythonData = pythonData;
            m_pythonDefinedMethod = new PythonDefinedMethod(pythonData);
        }

        public override bool IsValid()
        {
            return PythonData.Length > 0 && PythonData.StartsWith("$");
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return m_pythonDefinedMethod;
        }
    }
}
