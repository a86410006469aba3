/*
 * The names of the asset bundles that belong to a script label (a bundle is named after its label).
 */
using System.Collections.Generic;
using UnityEngine;

public class AssetBundleList : ScriptableObject
{
    public List<string> BundleList;
}
