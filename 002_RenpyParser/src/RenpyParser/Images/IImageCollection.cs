/*
 * Defines the saveable collection of shown images and their layers. It handles show, hide and
 * scene commands, looks up layers and pooled images by name, and hides, shows, stashes or destroys
 * layers either by name or all at once. Because it is ISaveable, it goes through the same Save,
 * Load and PostLoad steps as other saved objects.
 */
using RenPyParser.VGPrompter.DataHolders;
using SimpleExpressionEngine;

namespace RenPyParser.Images
{
    using UnityEngine;
    using RenpyParser;
    using System.Runtime.Serialization.Formatters;
    using RenPyParser.Transforms;
    using UnityPS.Pool;

    public interface IImageCollection : ISaveable
    {
        void OnShow(Show show, System.Action next = null);
        void OnHide(Hide hide, System.Action next = null);
        void OnScene(Scene scene);

        void OnDialogueContinued();
        bool TryGetLayer(string name,out Sprites.Layer layer);
        /// <summary>
        /// Images come back wrapped in a PoolHandle from UnityPS.Pool, and the bool result reports
        /// whether the name was found.
        /// </summary>
        bool TryGetImage(string name, out PoolHandle<ActiveImage> image);
        void Update();
        void HideAllLayers();
        void ToggleLayersOffscreen(string[] except = null);
        void MoveToStash();
        void ShowAllLayers();
        void HideLayerExcept(string[] layers);
        void HideLayer(string[] layers);
        void ShowLayer(string[] layers);
        void CleanupStashHierarchy();
        void DestroyLayerContents(string[] layers);
        void DestroyAllImmediate();
        void PostRender(bool showingNavigation);
    }
}
