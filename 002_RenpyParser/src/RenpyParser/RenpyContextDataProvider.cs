/*
 * Answers the unlock system's questions about script variables from an execution context.
 */
namespace RenpyParser
{
    using RenPyParser.VGPrompter.DataHolders;
    using SimpleExpressionEngine;

    public class RenpyContextDataProvider : UnlockSystem.IUnlockDataProvider
    {
        private IContextAccess m_Context;

        /// <summary>
        /// Can be called again at any time; each later lookup goes to the context that was set
        /// last.
        /// </summary>
        public void SetExectionContext(IContextAccess context)
        {
            m_Context = context;
        }

        /// <summary>
        /// Until a context is set, every variable counts as unresolved and gets a default
        /// DataValue. After that, the context's ResolveVariable gives both the result and the
        /// value.
        /// </summary>
        public bool GetUnlockData(string variableName, out DataValue dataValue)
        {
            if (m_Context == null)
            {
                dataValue = new DataValue();
                return false;
            }
            return m_Context.ResolveVariable(variableName, out dataValue);
        }
    }
}
