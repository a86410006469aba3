/*
 * Wraps Python code run at startup, building a StartupPython command with a normalised parent
 * label and a priority. Labels of the form "python early N" and "init python N" are shortened to
 * "python early" and "init python". Any other label is kept as it is, with priority 0.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;

    [Serializable]
    public class RenpyStartupPython : Line, IWrappable
    {
        public string PythonData { get; }

        [SerializeField]
        private StartupPython m_StartupPython;

        public RenpyStartupPython(string pythonData, string parentLabel)
        {
            PythonData = pythonData;
            int priority = 0;
            // Example: "init python 10" fails this first parse, then matches below, so it becomes
            // "init python" with priority 10.
            if (int.TryParse(parentLabel.Replace("python early ", ""), out priority))
            {
                parentLabel = "python early";
            }

            else if (int.TryParse(parentLabel.Replace("init python ", ""), out priority))
            {
                parentLabel = "init python";
            }

            m_StartupPython = new StartupPython(pythonData, parentLabel, priority);
        }

        public override bool IsValid()
        {
            // Valid only when the code is non-empty and begins with "$".
            return PythonData.Length > 0 && PythonData.StartsWith("$");
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return m_StartupPython;
        }

    }
}
