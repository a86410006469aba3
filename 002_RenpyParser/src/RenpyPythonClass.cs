/*
 * Builds a PythonClass from a script's raw class lines once; ToWrapper returns that same instance
 * whatever script it is given.
 */
using RenpyParser;
using static RenpyParser.Line;

public class RenpyPythonClass : RenpyParser.Line, IWrappable
{
    private PythonClass m_PythonClass;

    public RenpyPythonClass(string[] pythonData)
    {
        m_PythonClass = new PythonClass(pythonData);
    }

    public IScriptLine ToWrapper(RenpyScript renpyScript)
    {
        return m_PythonClass;
    }
}
