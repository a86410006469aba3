/*
 * Tracks every displayed image as a pooled ActiveImage handle in one flat list, alongside named
 * Layer objects, and turns show, scene and hide statements into allocations, reparenting and
 * releases on them. Construction puts the scratch layer on the offscreen hierarchy, builds the
 * pool and allocates the permanent scratch and wipe images; DestroyAllImmediate, Save and PostLoad
 * all exclude those two. Update runs each frame: it drops destroyed images, sorts the remaining
 * initialized images by z-order and then by LastActionFrame, assigns cumulative sort keys and
 * applies transforms. For transitions, layers can move between the onscreen, offscreen and stash
 * hierarchies together with their cameras. Save and Load write and read the layer names and then a
 * fixed sequence of fields per image, and that sequence must match in both methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RenpyParser;
using RenPyParser.Sprites;
using RenPyParser.Transforms;
using UnityEngine;
using RenPyParser.VGPrompter.DataHolders;
using static RenpyStandardProxyLib;
using UnityEngine.Assertions;
using UnityEngine.Serialization;
using UnityPS;
using UnityPS.Pool;

namespace RenPyParser.Images
{
    /// <summary>
    /// Container for all of an Active View's images. Includes the scratch space image for build-and-swap operations.
    /// Supports position tracking for images to aid in statement evaluators.
    /// </summary>
    public class ActiveImages : IImageCollection, RenpyParser.ISaveable
    {
        /// <summary>
        /// Holds every allocated handle, scratch and wipe included; all lookups by name scan this
        /// list in order.
        /// </summary>
        private readonly List<PoolHandle<ActiveImage>> m_Images = new List<PoolHandle<ActiveImage>>(50);
        /// <summary>
        /// Rebuilt by UpdateSortKeys on each Update and reused across frames rather than
        /// reallocated.
        /// </summary>
        private readonly List<PoolHandle<ActiveImage>> m_SortedImagesScratch = new List<PoolHandle<ActiveImage>>(50);
        
        /// <summary>
        /// Passed to the pool as its size argument.
        /// </summary>
        public const int MaxImages = 50;
        private Pool<ActiveImage> m_ImagePool;

        /// <summary>
        /// Layers are added on demand by GetLayerHierarchyGameObject and never removed, and Save
        /// writes them in this order.
        /// </summary>
        private readonly List<Layer> m_Layers = new List<Layer>();
        private readonly GameObject m_OnScreenHierarchy;
        private readonly GameObject m_OffScreenHierarchy;
        private readonly GameObject m_StashHierarchy;
        private readonly Camera m_OnScreenCamera;
        private readonly Camera m_OffScreenCamera;
        private readonly Camera m_StashCamera;

        /// <summary>
        /// Flipped by ToggleLayersOffscreen to decide which hierarchy and camera the next toggle
        /// targets.
        /// </summary>
        private bool m_OnScreen = true;
        
        public const string ScratchName = "scratch";
        public const string WipeName = "wipe";
        public const string Unallocated = "unallocated";
        
        /// <summary>
        /// Both go through GetImage, so reading them throws InvalidOperationException if the image
        /// is not in m_Images.
        /// </summary>
        private PoolHandle<ActiveImage> Wipe => GetImage(WipeName);
        private PoolHandle<ActiveImage> Scratch => GetImage(ScratchName);
        
        /// <summary>
        /// Shares the other instance's hierarchies and cameras but builds its own layers, pool,
        /// scratch and wipe images; it does not copy that instance's images or layers.
        /// </summary>
        public ActiveImages(ActiveImages cloneActiveImages)
        {
            m_OnScreenHierarchy = cloneActiveImages.m_OnScreenHierarchy;
            m_OffScreenHierarchy = cloneActiveImages.m_OffScreenHierarchy;
            m_OnScreenCamera = cloneActiveImages.m_OnScreenCamera;
            m_OffScreenCamera = cloneActiveImages.m_OffScreenCamera;
            m_StashCamera = cloneActiveImages.m_StashCamera;
            m_StashHierarchy = cloneActiveImages.m_StashHierarchy;
            
            // The scratch layer is created before the pool exists, because CreateLayer does not
            // need the pool.
            var stageLayer = GetLayerHierarchyGameObject(ScratchName);
            stageLayer.ChangeHierarchy(m_OffScreenHierarchy, m_OffScreenCamera);
            
            // Pooled images are created named Unallocated on the stage layer, and each one's
            // Release runs when it goes back to the pool.
            m_ImagePool = new Pool<ActiveImage>(() => new ActiveImage(Unallocated, stageLayer), image => image.Release(), MaxImages);
            // Allocated has already named the object "scratch", so ChangeAssetImmediate returns
            // early; the net effect is a z-order of 0 with a fresh LastActionFrame.
            AllocateImage(ScratchName, stageLayer).Ref.ChangeBackgroundAsset(ScratchName, stageLayer);

            var transitionLayer = GetLayerHierarchyGameObject("transitions");
            var wipeHandle = AllocateImage(WipeName, transitionLayer);
            wipeHandle.Ref.ChangeBackgroundAsset(WipeName, transitionLayer);
            // Unity throws when a tag is assigned that is not defined in the project's tag list.
            wipeHandle.Ref.Object.tag = "Wipe";

            // Populate existing layers, i.e. screens, as empty hierarchies so we can pull them later.
            var screensLayer = GetLayerHierarchyGameObject("screens");
        }

        /// <summary>
        /// previousScreenHierarchy and stashCamera become the stash target used by MoveToStash.
        /// </summary>
        public ActiveImages(GameObject onScreenHierarchy, GameObject offScreenHierarchy, GameObject previousScreenHierarchy, Camera onScreenCamera, Camera offScreenCamera, Camera stashCamera)
        {
            m_OnScreenHierarchy = onScreenHierarchy;
            m_OffScreenHierarchy = offScreenHierarchy;
            m_StashHierarchy = previousScreenHierarchy;
            m_OnScreenCamera = onScreenCamera;
            m_OffScreenCamera = offScreenCamera;
            m_StashCamera = stashCamera;
            
            var stageLayer = GetLayerHierarchyGameObject(ScratchName);
            stageLayer.ChangeHierarchy(m_OffScreenHierarchy, m_OffScreenCamera);
            
            // Setup image Pool
            m_ImagePool = new Pool<ActiveImage>(() => new ActiveImage(Unallocated, stageLayer), image => image.Release(), MaxImages);
            AllocateImage(ScratchName, stageLayer).Ref.ChangeBackgroundAsset(ScratchName, stageLayer);
            
            // Prepare for wipes
            var transitionLayer = GetLayerHierarchyGameObject("transitions");
            var wipeHandle = AllocateImage(WipeName, transitionLayer);
            wipeHandle.Ref.ChangeBackgroundAsset(WipeName, transitionLayer);
            wipeHandle.Ref.Object.tag = "Wipe";

            // Populate existing layers, i.e. screens, as empty hierarchies so we can pull them later.
            var screensLayer = GetLayerHierarchyGameObject("screens");
        }

        /// <summary>
        /// ApplyBehind runs first so that the z-order it writes onto the show statement is in place
        /// before Activate reads it. An image that is already on screen is reused by name;
        /// otherwise a new one is allocated on the statement's layer.
        /// </summary>
        public void OnShow(RenpyParser.Show show, Action next = null)
        {
            // Show x behind y (y must be onscreen already).
            ApplyBehind(show);

            var layerHierarchy = GetLayerHierarchyGameObject(show.Layer);
            if (!TryGetImage(show.Name, out var showHandle))
            {
                showHandle = AllocateImage(show.Name, layerHierarchy);
            }
            
            // When the named parent is not found, the image is shown as a top-level image on its
            // layer.
            if (show.HasParent && TryGetImage(show.Parent, out var parentHandle))
            {
                parentHandle.Ref.AddChild(showHandle);
                // With a parent, Activate forces the asset change and places the object under the
                // parent's GameObject.
                showHandle.Ref.Activate(show.AssetName, show, layerHierarchy, parentHandle);
            }
            else
            {
                showHandle.Ref.Activate(show.AssetName, show, layerHierarchy);
            }
        }
        
        /// <summary>
        /// The new image takes the z-order of the image named in "behind", and every image on that
        /// layer at or above that order moves up by one, the behind image included. For example,
        /// with the behind image at 3 and another at 5, the show gets 3 and the others become 4 and
        /// 6. Nothing happens if the behind image is absent.
        /// </summary>
        private void ApplyBehind(RenpyParser.Show show)
        {
            if (show.HasBehind && TryGetImage(show.Behind, out var behindHandle))
            {
                show.ZOrder = behindHandle.Ref.GetZOrder();
            
                // Adjust all other images at that order that are on TOP of the orders to the front.
                foreach (var image in m_Images)
                {
                    if (ReferenceEquals(image.Ref.Transform.Layer, behindHandle.Ref.Transform.Layer))
                    {
                        int zOrder = image.Ref.GetZOrder();
                        
                        // Only going to grab orders that are in front of the one we're cutting in front of.
                        if (zOrder >= show.ZOrder)
                        {
                            image.Ref.SetZOrder(zOrder + 1);
                        }
                    }
                }
            }
        }

        public void PostRender(bool showingNavigation)
        {
            foreach (var image in m_Images)
            {
                image.Ref.BlockRunner.PostRender(showingNavigation);
            }
        }

        /// <summary>
        /// The scene image is looked up and allocated under the scene's layer name but is always
        /// placed in the "master" layer hierarchy. Its asset name joins layer and image, so layer
        /// "master" with image "bg room" gives "master bg room". Each layer name therefore reuses
        /// one scene image.
        /// </summary>
        public void OnScene(RenpyParser.Scene scene)
        {
            var layer = GetLayerHierarchyGameObject("master");
            string name = $"{scene.Layer} {scene.Image}";
            if (!TryGetImage(scene.Layer, out var handle))
            {
                handle = AllocateImage(scene.Layer, layer);
            }
            handle.Ref.ChangeBackgroundAsset(name, layer);
        }

        /// <summary>
        /// ActiveImage.Hide runs the callback right after deactivating the image, so the children
        /// are hidden and the image is released before next runs. next is not invoked when the
        /// image is missing or already hiding.
        /// </summary>
        public void OnHide(RenpyParser.Hide hide, Action next = null)
        {
            if (TryGetImage(hide.Name, out var image))
            {
                if (!image.Ref.IsHiding)
                {
                    image.Ref.Hide(() =>
                    {
                        HideChildren(image);
                        ReleaseImage(image);
                        next?.Invoke();
                    });
                }
                
            }
            else
            {
                Debug.LogWarning($"ERROR: ActiveImage {hide.Name} does not exist");
            }
        }

        /// <summary>
        /// Each child that is not already hiding is hidden and released on its own; ReleaseImage
        /// would also release children recursively.
        /// </summary>
        private void HideChildren(PoolHandle<ActiveImage> image)
        {
            foreach (var child in image.Ref.Children)
            {
                if (!child.Ref.IsHiding)
                {
                    child.Ref.Hide(() => ReleaseImage(child));
                }
            }
        }

        /// <summary>
        /// Wipe and scratch are fetched before the loop because m_Images is cleared afterwards and
        /// GetImage could no longer find them; the list is rebuilt with only wipe and then scratch.
        /// </summary>
        public void DestroyAllImmediate()
        {
            // Keep this around since otherwise, we can get a leak when trying to build transitions.
            var wipe = Wipe;
            var scratch = Scratch;
            foreach (var image in m_Images)
            {
                if (!ReferenceEquals(image.Ref, wipe.Ref) && !ReferenceEquals(image.Ref, scratch.Ref))
                {
                    image.Ref.HideImmediate();
                    ReleaseImage(image);
                }
            }
            
            m_Images.Clear();
            m_Images.Add(wipe);
            m_Images.Add(scratch);
        }

        public void HideAllLayers()
        {
            foreach (var layer in m_Layers)
            {
                layer.Object.SetActive(false);
            }
        }

        /// <summary>
        /// After the layers are reactivated, every image's stored transform is applied to its
        /// GameObject again.
        /// </summary>
        public void ShowAllLayers()
        {
            foreach (var layer in m_Layers)
            {
                layer.Object.SetActive(true);
            }

            // Layers have the same transform datastore.
            foreach (var image in m_Images)
            {
                ApplyTransformData.Apply(image.Ref.Object, image.Ref.Transform, false);
            }
        }

        /// <summary>
        /// Any name that does not match an existing layer creates a new, empty layer, here and in
        /// HideLayer and ShowLayer.
        /// </summary>
        public void HideLayerExcept(string[] layers)
        {
            HideAllLayers();
            foreach (string layerName in layers)
            {
                var layer = GetLayerHierarchyGameObject(layerName);
                layer.Object.SetActive(true);
            }
        }

        public void HideLayer(string[] layers)
        {
            foreach (string layerName in layers)
            {
                var layer = GetLayerHierarchyGameObject(layerName);
                layer.Object.SetActive(false);
            }
        }

        public void ShowLayer(string[] layers)
        {
            foreach (string layerName in layers)
            {
                var layer = GetLayerHierarchyGameObject(layerName);
                layer.Object.SetActive(true);
            }
        }

        /// <summary>
        /// Only images whose GameObject sits directly under the layer object are hidden;
        /// RemoveDestroyed then releases them and removes them from m_Images.
        /// </summary>
        public void DestroyLayerContents(string[] layers)
        {
            foreach (var name in layers)
            {
                var layer = GetLayerHierarchyGameObject(name).Object;
                foreach (var image in m_Images)
                {
                    if (image.Ref.Object != null && image.Ref.Object.transform.parent.gameObject == layer)
                    {
                        image.Ref.HideImmediate();
                    }
                }
            }
            RemoveDestroyed();
        }

        private Layer GetLayerHierarchyGameObject(string layer)
        {
            if (TryGetLayer(layer, out var layerHierarchy))
            {
                return layerHierarchy;
            }

            return CreateLayer(layer);
        }

        /// <summary>
        /// Destroyed images are removed first so that released handles never receive sort keys.
        /// Keys are cumulative: if the first sorted image has a SortKeyIncrement of 3, it gets 0
        /// and the next image gets 3.
        /// </summary>
        public void Update()
        {
            RemoveDestroyed();
            UpdateSortKeys();
            
            // Layers should NOT have sort keys, but the images in the layers should be supported. 
            int sortKey = 0;
            for (int i = 0; i < m_SortedImagesScratch.Count; i++)
            {
                var image = m_SortedImagesScratch[i];
                
                // Sprites not initialized are typically on their way out or haven't been prepped for rendering yet.
                if (image.Ref.Transform.Initialized)
                {
                    image.Ref.Transform.SortKey = sortKey;
                    sortKey += image.Ref.SortKeyIncrement;
                    ApplyTransformData.Apply(image.Ref.Object, image.Ref.Transform, false);
                }
            }
            
            // Layers get their transforms applied but no sort key.
            foreach (var layer in m_Layers)
            {
                if (layer.Transform.Initialized)
                {
                    ApplyTransformData.Apply(layer.Object, layer.Transform, false);
                }
            }
        }

        /// <summary>
        /// Iterating backwards keeps RemoveAt from skipping the element that moves into the freed
        /// index.
        /// </summary>
        private void RemoveDestroyed()
        {
            for (int i = m_Images.Count - 1; i >= 0; i--)
            {
                var image = m_Images[i];
                
                if (image.Ref.Destroyed)
                {
                    ReleaseImage(image);
                    m_Images.RemoveAt(i);
                }
            }
        }

        // Releases ephemeral/temporary graphical resources back to their pools.
        private void ReleaseImage(PoolHandle<ActiveImage> poolHandle)
        {
            // The Allocated check stops a second release, for example when OnHide has already
            // released an image and RemoveDestroyed later meets the same handle, which stays in
            // m_Images with Destroyed set. Children must be released before the parent, because
            // the pool's release callback runs ActiveImage.Release, which clears the child list.
            if (poolHandle.Allocated)
            {
                // Parent mandates lifecycle. 
                foreach (var child in poolHandle.Ref.Children)
                {
                    ReleaseImage(child);
                }
                
                m_ImagePool.Release(poolHandle);
            }
        }

        /// <summary>
        /// Throws instead of returning null when no image has that name.
        /// </summary>
        private PoolHandle<ActiveImage> GetImage(string image)
        {
            if (TryGetImage(image, out var handle))
            {
                return handle;
            }

            throw new InvalidOperationException("Cannot locate image " + image);
        }

        /// <summary>
        /// Returns the first handle in list order whose Name matches, or false with a null handle.
        /// </summary>
        public bool TryGetImage(string name, out PoolHandle<ActiveImage> image)
        {
            foreach (var poolHandle in m_Images)
            {
                if (poolHandle.Ref.Name == name)
                {
                    image = poolHandle;
                    return true;
                }
            }

            image = null;
            return false;
        }

        public bool TryGetLayer(string name, out Layer layer)
        {
            foreach (var l in m_Layers)
            {
                if (l.Name == name)
                {
                    layer = l;
                    return true;
                }
            }

            layer = null;
            return false;
        }

        /// <summary>
        /// Does not check for duplicates; callers test TryGetLayer first. The new layer starts
        /// under the onscreen hierarchy with its own BlockRunner.
        /// </summary>
        private Layer CreateLayer(string name)
        {
            var layerBlockRunner = new BlockRunner();
            var layer = new Layer(name, m_OnScreenHierarchy, layerBlockRunner);
            m_Layers.Add(layer);
            return layer;
        }

        /// <summary>
        /// With creationFrame null, Allocated uses the current realtimeSinceStartup; Load passes
        /// the saved value so that ties in sort order are preserved.
        /// </summary>
        private PoolHandle<ActiveImage> AllocateImage(string name, Layer layer, float? creationFrame = null)
        {
            var handle = m_ImagePool.Allocate();
            handle.Ref.Allocated(name, layer, creationFrame);
            m_Images.Add(handle);
            return handle;
        }

        /// <summary>
        /// Populates a sorted list of ActiveView ActiveImages from the flat list.
        /// </summary>
        private void UpdateSortKeys()
        {
            m_SortedImagesScratch.Clear();
            foreach (var poolHandle in m_Images)
            {
                if (poolHandle.Ref.Transform.Initialized)
                {
                    m_SortedImagesScratch.Add(poolHandle);
                }
            }

            // Sorts ascending by z-order, then by LastActionFrame, so the image acted on most
            // recently draws last among equal orders. Two images at z 0 with frames 1.5 and 4.2
            // sort as 1.5 first. List.Sort is not stable, so images that match on both keys have
            // no fixed order.
            m_SortedImagesScratch.Sort((x,y) =>
            {
                var xImage = x.Ref;
                var yImage = y.Ref;

                int value = xImage.GetZOrder().CompareTo(yImage.GetZOrder());
                if (value == 0)
                {
                    return xImage.LastActionFrame.CompareTo(yImage.LastActionFrame);
                }
                return value;
            });
        }

        /// <summary>
        /// Flips all onscreen GameObjects into the offscreen hierarchy for rendering. Used for transitions because the transitions
        /// expect the sprites to &quot;flip&quot; positions off screen.
        /// </summary>
        public void ToggleLayersOffscreen(string[] except = null)
        {
            // The first call targets the offscreen hierarchy and the next call targets the
            // onscreen one again. The flag flips even if every layer is excluded.
            var hierarchy = m_OnScreen ? m_OffScreenHierarchy : m_OnScreenHierarchy;
            var camera = m_OnScreen ? m_OffScreenCamera : m_OnScreenCamera;
            
            m_OnScreen = !m_OnScreen;
            
            foreach (var layer in m_Layers)
            {
                // The transitions and scratch layers never move here, and neither does any layer
                // named in except.
                if (layer.Name != "transitions" && layer.Name != ScratchName)
                {
                    if (except == null || Array.IndexOf(except, layer.Name) < 0)
                    {
                        layer.ChangeHierarchy(hierarchy, camera);
                    }
                }
            }
        }

        /// <summary>
        /// Sends all layers to the stash world. Typically used to save the state during a transition, where a &quot;render&quot; frame
        /// is needed to fully capture the screen prior to transition anim start.
        /// </summary>
        public void MoveToStash()
        {
            // Unlike the toggle, this moves every layer to the stash, transitions and scratch
            // included.
            foreach (var layer in m_Layers)
            {
                layer.ChangeHierarchy(m_StashHierarchy, m_StashCamera);
            }
            
            foreach (var image in m_Images)
            {
                // Released handles can still sit in m_Images until the next RemoveDestroyed, so
                // they are skipped.
                if (image.Allocated)
                {
                    // Avoid logic errors involving writing multiple transforms since matrices are reference types.
                    if (!image.Ref.IsHiding)
                    {
                        image.Ref.Transform = new CurrentTransform(image.Ref.Transform);
                    }
                }
            }
        }

        /// <summary>
        /// Empties the stash hierarchy, except for any non-sprite refs.
        /// </summary>
        public void CleanupStashHierarchy()
        {
            // Destroys every direct child of the stash hierarchy; Unity defers Destroy to the end
            // of the frame, so these children still exist until then.
            foreach (Transform child in m_StashHierarchy.transform)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        public void OnDialogueContinued()
        {
            foreach (var activeImage in m_Images)
            {
                activeImage.Ref.BlockRunner.OnDialogueContinued();
            }
        }

        /// <summary>
        /// Writes the layer count and layer names first, then the image count and each image's
        /// fields, in exactly the order Load reads them.
        /// </summary>
        public void Save(Stream stream, IFormatter formatter)
        {
            // Layers
            formatter.Serialize(stream, m_Layers.Count);
            foreach (var layer in m_Layers)
            {
                formatter.Serialize(stream, layer.Name);
            }

            int serializer = m_Images.Count;
            
            var wipe = Wipe;    // transitions/wipe, which starts off invisible but gets set to visible sometimes by automation (.tag=wipe)
            var scratch = Scratch; // transitions/scratch, used by certain transitions (and never deallocated, but hidden).

            // Wipe and scratch are skipped by the loop below, so the written count leaves out both
            // of them to match.
            if (wipe != null)
            {
                serializer--;
            }

            if (scratch != null)
            {
                serializer--;
            }
            
            // Images
            formatter.Serialize(stream, serializer);
            foreach (var pooledImage in m_Images)
            {
                if (!ReferenceEquals(pooledImage, wipe) && !ReferenceEquals(pooledImage, scratch))
                {
                    formatter.Serialize(stream, pooledImage.Ref.LastActionFrame);
                    formatter.Serialize(stream, pooledImage.Ref.Name);
                    formatter.Serialize(stream, pooledImage.Ref.Object?.name ?? string.Empty);

                    // Override for solids.
                    var firstChild = string.Empty;
                    var color = string.Empty;
                    // Each child overwrites the previous values, so the loop ends with the name of
                    // the last child and the colour of the last child that has a SpriteRenderer.
                    foreach (Transform child in pooledImage.Ref.Object.transform)
                    {
                        firstChild = child.name;
                        var spriteRenderer = child.gameObject.GetComponent<SpriteRenderer>();
                        if (spriteRenderer != null)
                        {
                            // ToHtmlStringRGB drops alpha; alpha is saved separately as FixedAlpha
                            // and put back on load.
                            color = $"#{ColorUtility.ToHtmlStringRGB(spriteRenderer.color)}";
                        }
                    }

                    formatter.Serialize(stream, firstChild);
                    formatter.Serialize(stream, color);
                    formatter.Serialize(stream, pooledImage.Ref.Transform.Transform.FixedAlpha);
                    formatter.Serialize(stream, pooledImage.Ref.Transform.Initialized);
                    formatter.Serialize(stream, pooledImage.Ref.GetZOrder());
                    formatter.Serialize(stream, pooledImage.Ref.Transform.Layer.Name);
                    formatter.Serialize(stream, pooledImage.Ref.Transform.Transform.Applied);
                    formatter.Serialize(stream, pooledImage.Ref.Object.activeInHierarchy);
                    pooledImage.Ref.BlockRunner.Save(stream, formatter);
                }
            }
        }

        /// <summary>
        /// Saved layers are created if missing, and existing layers are kept. After the count is
        /// read, DestroyAllImmediate leaves only wipe and scratch, and each saved image is then
        /// reallocated with its saved LastActionFrame.
        /// </summary>
        public void Load(Stream stream, IFormatter formatter, RenpyExecutionContext context, Blocks blocks)
        {
            // Layers
            int layers = (int) formatter.Deserialize(stream);
            for (int i = 0; i < layers; i++)
            {
                string layer = (string) formatter.Deserialize(stream);
                if (!TryGetLayer(layer, out var layerHierarchy))
                {
                    CreateLayer(layer);
                }
            }

            // Images
            int images = (int) formatter.Deserialize(stream);
            DestroyAllImmediate();
            for (int i = 0; i < images; i++)
            {
                float lastActionFrame = (float) formatter.Deserialize(stream);
                
                string name = (string) formatter.Deserialize(stream);
                string assetName = (string) formatter.Deserialize(stream);
                string firstChildName = (string) formatter.Deserialize(stream);
                string colorData = (string) formatter.Deserialize(stream);

                float fixedAlpha = (float) formatter.Deserialize(stream);
                bool initialized = (bool) formatter.Deserialize(stream);
                int zOrder = (int) formatter.Deserialize(stream);
                string layer = (string) formatter.Deserialize(stream);
                
                var transformData = (RenpyAppliedTransformData) formatter.Deserialize(stream);
                bool activeInHierarchy = (bool) formatter.Deserialize(stream);
                
                PoolHandle<ActiveImage> handle;
                Layer layerHierarchy = GetLayerHierarchyGameObject(layer);
                
                if (!TryGetImage(name, out handle))
                {
                    handle = AllocateImage(name, layerHierarchy, lastActionFrame);
                }

                // The saved active state is set before the asset is restored.
                handle.Ref.Object.SetActive(activeInHierarchy);
                if (!string.IsNullOrEmpty(assetName))
                {
                    handle.Ref.ChangeImageAsset(assetName, layerHierarchy);
                    handle.Ref.Transform.Transform.Applied = transformData;
                    handle.Ref.SetZOrder(zOrder);
                    handle.Ref.Transform.Initialized = initialized;

                    // A child named "Solid" rebuilds the image as a solid colour. A parsed
                    // "#RRGGBB" string has full alpha, so the saved alpha replaces it. If parsing
                    // fails, no solid is built.
                    if (firstChildName == "Solid")
                    {
                        // This is definitely a solid.
                        if (ColorUtility.TryParseHtmlString(colorData, out var color))
                        {
                            color.a = fixedAlpha;
                            Solid.Immediate(handle.Ref.Object, handle.Ref.Transform, color);
                        }
                    }
                    else
                    {
                        // REALLY hacky way to see if it has children that all need to be repopulated.
                        if (!string.IsNullOrEmpty(firstChildName))
                        {
                            // A failed rebuild is only logged, so the loop keeps reading and the
                            // rest of the stream stays aligned with the following images.
                            try
                            {
                                RenpyLoadImage.Immediate(handle.Ref.Object, handle.Ref.Transform, firstChildName);
                            }
                            catch (Exception e)
                            {
                                Debug.LogWarning(string.Format("Failed to repopulate image from save: {0}", e));
                            }
                        }
                    }
                }
                else
                {
                    // An empty asset name marks the image destroyed, so the next Update's
                    // RemoveDestroyed releases it.
                    handle.Ref.HideImmediate();
                }
                // This runs for every image, hidden ones included, so the BlockRunner data that
                // Save wrote is always consumed from the stream.
                handle.Ref.BlockRunner.Load(stream, formatter, handle.Ref, context, blocks);
            }
        }

        public void PostLoad()
        {
            var wipe = Wipe;    // transitions/wipe, which starts off invisible but gets set to visible sometimes by automation (.tag=wipe)
            var scratch = Scratch; // transitions/scratch, used by certain transitions (and never deallocated, but hidden).
            
            // Called after Load; wipe and scratch are skipped as in Save, because their
            // BlockRunners are not saved or loaded.
            foreach (var pooledImage in m_Images)
            {
                if (!ReferenceEquals(pooledImage, wipe) && !ReferenceEquals(pooledImage, scratch))
                {
                    pooledImage.Ref.BlockRunner.PostLoad();
                }
            }
        }
    }
}
