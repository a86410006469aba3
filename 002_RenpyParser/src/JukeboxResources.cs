/*
 * Supplies music assets to JukeboxMusicPlayer through IResources. Init loads two named BGM
 * bundles, Load<T> searches them in list order, and UnloadAll releases them. The label, save and
 * load members do nothing, and ActiveBundles is always empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RenPyParser.AssetManagement;
using UnityEngine;

public class JukeboxResources : IResources {
    public bool HasLabelAssetBundleLoaded { get; }
    public string LabelAssetBundleDepsPath { get; }
    public string ActiveLabel { get; }

    private List<AssetBundle> m_BGMCoarseBundles;

    private static readonly string[] Empty = new string[0];
    public IEnumerable<string> ActiveBundles { get { return Empty; } }

    public string AssetForBundle(string bundle)
    {
        return string.Empty;
    }

    /// <summary>
    /// scriptPath is ignored.
    /// </summary>
    public void Init(string scriptPath) {
        m_BGMCoarseBundles = new List<AssetBundle>();
        m_BGMCoarseBundles.Add(ActiveAssetBundles.PerformLoadBundle("bgm-coarse"));
        m_BGMCoarseBundles.Add(ActiveAssetBundles.PerformLoadBundle("bgm-ddlcplus-coarse"));
    }

    public void Save(Stream stream, IFormatter formatter)
    {
    }

    public void Load(Stream stream, IFormatter formatter)
    {
    }

    public bool ChangeLabel(string label)
    {
        return true;
    }

    public void ChangeLabelSync(string label)
    {
    }

    public bool HasLoadedBGMMusic() {
        return m_BGMCoarseBundles != null && m_BGMCoarseBundles.Count > 0;
    }

    /// <summary>
    /// Unload(true) also destroys assets already loaded from the bundles; clearing the list makes
    /// HasLoadedBGMMusic return false.
    /// </summary>
    public void UnloadAll() {
        if(m_BGMCoarseBundles != null) {
            foreach (var assetBundle in m_BGMCoarseBundles) {
                assetBundle.Unload(true);
            }
            m_BGMCoarseBundles.Clear();
        }
    }

    /// <summary>
    /// mustExist is ignored. Returns null before Init or when no bundle has the path; when several
    /// bundles hold it, the first one wins.
    /// </summary>
    public T Load<T>(string path, bool mustExist = true) where T : Object {
        if(m_BGMCoarseBundles == null) {
            return null;
        }
        foreach(AssetBundle assetBundle in m_BGMCoarseBundles) {
            T result = assetBundle.LoadAsset<T>(path);
            if (result != null) {
                return result;
            }
        }
        return null;
    }
}
