/*
 * Holds a target object and a function name, and keeps the target's type. After serialization
 * drops the target itself, FixTarget can reattach it by choosing a candidate of exactly that type.
 */
using System;

namespace SimpleExpressionEngine
{
    [System.Serializable]
    public class FunctionRedirect
    {
        /// <summary>
        /// Excluded from serialization, so it is null after deserialization until FixTarget runs.
        /// </summary>
        [System.NonSerialized] object m_target;
        Type m_targetType;
        string m_functionName;

        public FunctionRedirect(object target, string functionName)
        {
            m_target = target;
            // Requires a non-null target.
            m_targetType = target.GetType();
            m_functionName = functionName;
        }

        public object target{ get { return m_target; } }
        public string functionName{ get { return m_functionName; } }

        /// <summary>
        /// Picks the first candidate whose runtime type equals the stored type exactly; subclasses
        /// don't match. If nothing matches, it throws ArgumentException.
        /// </summary>
        public object FixTarget(object[] potentialTargets)
        {
            for (int i = 0, count = potentialTargets.Length; i < count; i++)
            {
                if (potentialTargets[i].GetType() == m_targetType)
                {
                    m_target = potentialTargets[i];
                    return potentialTargets[i];
                }
            }
            throw new ArgumentException(string.Format("FunctionRedirect: no valid target supplied of type '{0}' for function '{1}", m_targetType, functionName));
        }
    }
}
