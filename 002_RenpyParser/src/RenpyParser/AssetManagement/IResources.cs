/*
 * Defines asset loading tied to an active script label. Init takes a script path, ChangeLabel or
 * ChangeLabelSync switches the label, and the set of active bundles can be listed and mapped to an
 * asset.
 */
namespace RenPyParser.AssetManagement
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using UnityEngine;
    using System.Diagnostics.CodeAnalysis;
    using System.Collections.Generic;
    using RenpyParser.ProxyLib;
    using VGPrompter.DataHolders;

    public interface IResources
    {
        bool HasLabelAssetBundleLoaded { get; }
        string LabelAssetBundleDepsPath { get; }
        
        string ActiveLabel { get; }
        
        void Init(string scriptPath);
        void Save(Stream stream, IFormatter formatter);
        void Load(Stream stream, IFormatter formatter);

        bool ChangeLabel(string label);
        void ChangeLabelSync(string label);
        void UnloadAll();

        /// <summary>
        /// Object here resolves to UnityEngine.Object through the using directive, so T must be a
        /// Unity object, and mustExist defaults to true.
        /// </summary>
        T Load<T>(string path, bool mustExist = true) where T : Object;

        IEnumerable<string> ActiveBundles { get; }
        string AssetForBundle(string bundle);
    }
}
