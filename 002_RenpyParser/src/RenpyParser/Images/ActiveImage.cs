using System;
using System.Collections.Generic;
using RenPyParser.Sprites;
using RenPyParser.Transforms;
using RenpyParser;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using UnityPS;
using UnityPS.Pool;
using RenPyParser.VGPrompter.DataHolders;

namespace RenPyParser.Images
{
	public class ActiveImage : ITransformable
	{
        // The current transform state is what defines the sprite's rendering state currently.
        public CurrentTransform Transform { get; set; }
        public GameObject Object { get; private set; }
        public BlockRunner BlockRunner { get; }
        
        // The sort key needs to increment by the number of GameObjects to render to keep each sprite discrete and separate from the rest.
        public int SortKeyIncrement => Math.Max(1, Object.ChildCountRecursive());
        public PoolHandle<ActiveImage> Parent { get; private set; }
        
        public IEnumerable<PoolHandle<ActiveImage>> Children => m_Children;
        private List<PoolHandle<ActiveImage>> m_Children = new List<PoolHandle<ActiveImage>>();
        
        public string Name { get; private set; }
        public string Variant => CurrentShowCommand?.Variant;
        
        public RenpyParser.Show CurrentShowCommand { get; private set; }
        public float LastActionFrame { get; private set; }
        public bool IsHiding => BlockRunner.IsHiding();
        public bool Destroyed { get; private set; }

        public ActiveImage(string name, Layer layer, int? creationFrame = null)
        {
            Name = name;
            Transform = new CurrentTransform(layer);
            Parent = null;
            BlockRunner = new BlockRunner();
            LastActionFrame = creationFrame ?? Time.realtimeSinceStartup;
            Destroyed = false;

            if (Object == null)
            {
                Object = new GameObject(name);
                Object.transform.SetParent(layer.Object.transform);
                Object.SetActive(false);
            }
        }

        public void Allocated(string name, Layer layer, float? creationFrame = null)
        {
            Name = name;
            Transform.Layer = layer;
            Transform.Reset();
            LastActionFrame = creationFrame ?? Time.realtimeSinceStartup;
            Destroyed = false;

            if (Object == null)
            {
                Object = new GameObject();
            }
            Object.name = name;
            Object.transform.SetParent(layer.Object.transform);
        }

        /// <summary>
        /// Converts a resource name, i.e. ANNOUNCEMENT_ITEM_NAT_IDLE to one of our game objects. Most game objects are prefabs.
        /// </summary>
        /// <param name="assetName"></param>
        /// <returns></returns>
        public static GameObject GetAssetFor(string assetName)
        {
            return Renpy.Resources.Load<GameObject>(assetName, true);
        }

        public void Activate(string name, global::RenpyParser.Show show, Layer layer, PoolHandle<ActiveImage> parent = null)
        {
            CurrentShowCommand = show;
            Transform.Layer = layer;
            Parent = parent;
            Destroyed = false;

            if (CurrentShowCommand.HasZOrder && show.ZOrder != Transform.ZOrder)
            {
                SetZOrder(show.ZOrder);
            }
            ChangeAssetImmediate(name, parent != null ? parent.Ref.Object : layer.Object, parent != null);
            Object.SetActive(true);
        }

        public void ChangeBackgroundAsset(string name, Layer parentLayerHierarchy)
        {
            SetZOrder(0);
            ChangeAssetImmediate(name, parentLayerHierarchy.Object, false);
        }
        
        public void ChangeImageAsset(string name, Layer parentLayerHierarchy)
        {
            ChangeAssetImmediate(name, parentLayerHierarchy.Object, false);
        }

        public void SetZOrder(int value)
        {
            Transform.ZOrder = value;
            LastActionFrame = Time.realtimeSinceStartup;
        }
        
        public int GetZOrder()
        {
            return Transform.ZOrder;
        }
        
        private void ChangeAssetImmediate(string name, GameObject parent, bool force = false)
        {
            bool flipped = false;
            if (Object != null)
            {
                // This sprite showed before. Replace its sprite.
                if (!force)
                {
                    if (Object.name == name)
                    {
                        // Nothing to do, or sprite didn't really change.
                        return;
                    }

                    if (Name == name)
                    {
                        // Totally different (this can happen during game startup because no one stamps the name on the thing).
                        // Nothing to do, or sprite didn't really change.
                        return;
                    }
                }
                
                // Reparent children out to layer.
                foreach (var child in m_Children)
                {
                    child.Ref.HideImmediate();
                    child.Ref.Object.transform.SetParent(parent == Transform.Layer.Object ? parent.transform : parent.transform.parent);
                }
                
                string[] oldNameParts = Object.name.Split(' ');
                string[] newNameParts = name.Split(' ');
                flipped = oldNameParts.Length > 0 && newNameParts.Length > 0 && oldNameParts[0] == newNameParts[0];
                m_Children.Clear();
                
                // This sprite used to show, but it was attached to a parent. The parent is going away, so just kill it and allocate a new one.
                Object.DestroyChildren();
                Object.transform.SetParent(parent.transform, false);
                Object.name = name;
                Object.SetActive(true); // The previous one could have been hidden and ActiveImages can reuse these.
            }

            if (!flipped)
            {
                LastActionFrame = Time.realtimeSinceStartup;
            }
        }
        
        public void Hide(Action next = null)
        {
            DestroySprite();
            next?.Invoke();
        }
        
        /// <summary>
        /// Returns the ActiveImage back to nothing. Terminates all running routines (including transitions).
        /// </summary>
        public void HideImmediate()
        {
            DestroySprite();
        }

        private void DestroySprite(bool terminateCoroutines = true)
        {
            if (terminateCoroutines)
            {
                BlockRunner.StopAllCoroutines();
            }
            Destroyed = true;
            Object.SetActive(false);
        }

        public void Release()
        {
            DestroySprite();
            Object.name = ActiveImages.Unallocated;
            BlockRunner.Reset();
            Transform.Reset();
            m_Children.Clear();
            
            var tiledImage = Object.GetComponent<TiledImage>();
            if (tiledImage != null)
            {
                tiledImage.ClearTiles();
                tiledImage.XTile = 0;
                tiledImage.YTile = 0;
            }
            
            // Attachments won't really go away naturally since they're critical to the process and don't get released on their own.
            Object.DestroyChildren();
        }

        public void AddChild(PoolHandle<ActiveImage> image)
        {
            m_Children.Add(image);
        }
    }
}
