/*
 * A library of script-callable methods; the execution context sets each one up with the context
 * control and the save locations before the script runs.
 */
namespace RenpyParser.ProxyLib
{
    public interface IRenpyProxyLib
    {
        void SetupProxyLib(IContextControl contextControl, ILoadSave loadSave);
    }
}
