/*
 * The script's resources: while a label runs, the asset bundle named after it (when the known
 * label bundle list has one) is loaded in place of the previous label's bundle. Assets are served
 * from every loaded bundle. The active label is saved and restored with the game.
 */
namespace RenPyParser.AssetManagement
{
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using UnityEngine;

    public class ActiveLabelAssetBundles : IResources
    {
        private readonly ActiveAssetBundles m_Bundles;
        private readonly List<string> m_KnownLabelBundles;
        private string m_LabelBundle;

        public ActiveLabelAssetBundles(ActiveAssetBundles bundles, List<string> knownLabelBundles)
        {
            m_Bundles = bundles;
            m_KnownLabelBundles = knownLabelBundles;
        }

        public bool HasLabelAssetBundleLoaded => m_LabelBundle != null;
        public string LabelAssetBundleDepsPath => m_LabelBundle != null ? ActiveAssetBundles.GetBundlePath(m_LabelBundle) : null;
        public string ActiveLabel { get; private set; }
        public IEnumerable<string> ActiveBundles => m_Bundles.LoadedBundles;

        public void Init(string scriptPath)
        {
            UnloadAll();
            ActiveLabel = null;
        }

        public void Save(Stream stream, IFormatter formatter)
        {
            formatter.Serialize(stream, ActiveLabel ?? "");
        }

        public void Load(Stream stream, IFormatter formatter)
        {
            ChangeLabelSync((string)formatter.Deserialize(stream));
        }

        /// <summary>
        /// Bundles load synchronously, so the label is always ready on return.
        /// </summary>
        public bool ChangeLabel(string label)
        {
            ActiveLabel = label;
            string bundle = label.ToLowerInvariant();
            if (bundle != m_LabelBundle && m_KnownLabelBundles != null && m_KnownLabelBundles.Contains(bundle))
            {
                UnloadAll();
                m_Bundles.ApplyDesiredBundlesSync(new[] { bundle });
                m_LabelBundle = bundle;
            }
            return true;
        }

        public void ChangeLabelSync(string label)
        {
            ChangeLabel(label);
        }

        public void UnloadAll()
        {
            if (m_LabelBundle != null)
            {
                m_Bundles.UnloadBundles(new[] { m_LabelBundle });
                m_LabelBundle = null;
            }
        }

        public T Load<T>(string path, bool mustExist = true) where T : Object
        {
            foreach (string bundle in m_Bundles.LoadedBundles)
            {
                T asset = m_Bundles.Load<T>(bundle, path);
                if (asset != null)
                {
                    return asset;
                }
            }

            if (mustExist)
            {
                Debug.LogError("Asset not found in the loaded bundles: " + path);
            }
            return null;
        }

        public string AssetForBundle(string bundle)
        {
            return ActiveAssetBundles.GetBundlePath(bundle);
        }
    }
}
