using RenpyParser.ProxyLib;
using UnityEngine;

/// <summary>
/// The script library of the scene "DDLCMain": RenpyMainBase looks it up as the component named
/// after the scene plus "_ProxyLib" and hands it to the execution context beside the standard
/// library, which serves every call the shipped script and the screens make, so it holds no hooks yet.
/// </summary>
public class DDLCMain_ProxyLib : MonoBehaviour, IRenpyProxyLib
{
	public void SetupProxyLib(IContextControl contextControl, ILoadSave loadSave)
	{
	}
}
