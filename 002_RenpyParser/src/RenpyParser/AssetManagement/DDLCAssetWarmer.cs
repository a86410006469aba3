/*
 * Warms named sprites through the active resources, one per frame. The default warmers keep the
 * wipe image that the transitions load when they run.
 */
namespace RenPyParser.AssetManagement
{
    using System.Collections;
    using System.Collections.Generic;
    using RenPyParser.Assets;
    using UnityEngine;

    public class DDLCAssetWarmer : IAssetWarmer
    {
        public static IEnumerable<IAssetWarmer> DefaultDDLCAssetWarmers { get; } = new IAssetWarmer[]
        {
            new DDLCAssetWarmer("wipeleft"),
        };

        private readonly string[] m_AssetNames;

        public DDLCAssetWarmer(params string[] assetNames)
        {
            m_AssetNames = assetNames;
        }

        public IEnumerator Warm(List<Object> warmedObjects)
        {
            foreach (string assetName in m_AssetNames)
            {
                Sprite asset = Renpy.Resources.Load<Sprite>(assetName, false);
                if (asset != null)
                {
                    warmedObjects.Add(asset);
                }
                yield return null;
            }
        }
    }
}
