/*
 * Turns evaluated transform data into Unity scene state on a GameObject and its children: scale,
 * rotation, screen position, anchor shift, additive material, alpha and sorting order. Apply runs
 * the steps in a fixed order because later steps read what earlier ones wrote. The anchor shift
 * measures sprites through the localScale that ApplyZoom sets, and it adds onto the position that
 * ApplyPosition has just assigned. ApplyAlpha reads the Alpha that ApplyAdditive may overwrite.
 * Positions are pixels on a 1280x720 screen centred on the origin, and the static lists are
 * scratch buffers shared by every call and emptied after each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenPyParser;
using RenPyParser.Images;
using RenPyParser.Sprites;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RenPyParser.Transforms{
    public static class ApplyTransformData{
        /// <summary>
        /// Reference screen size in pixels. It converts fractional positions to pixels and is the
        /// fallback size for layers, wipes and objects with nothing to measure.
        /// </summary>
        public static readonly Vector2Int k_Screen = new Vector2Int(1280, 720);
        static List<SpriteRenderer> m_SpriteRendererCache = new();
        static List<Canvas> m_CanvasCache = new();
        static Dictionary<long, Vector2> m_TmpCache = new();
        static List<TMP_Text> m_TMPTextCache = new();
        
        /// <summary>
        /// Memoises TMP preferred sizes per text component and string. The component hash fills the
        /// high 32 bits of the key and the string hash the low 32. The uint cast stops a negative
        /// string hash from sign-extending over the high half. Entries last until ClearCache.
        /// </summary>
        static Vector2 CheckCache(TMP_Text t, string s){
            int hash = s.GetHashCode();
            long key = (long)t.GetHashCode() << 32 | (uint)hash;
            if(m_TmpCache.ContainsKey(key)){
                return m_TmpCache[key];
            }
            m_TmpCache[key] = t.GetPreferredValues(s);
            
            return m_TmpCache[key];
        }

        public static void ClearCache(){
            m_TmpCache.Clear();
        }
        
        /// <summary>
        /// Zoom, rotation and position are written as absolute values, but the anchor shift is
        /// added to the position set just before it. ApplyPosition must therefore come before
        /// ApplyAnchor, or repeated calls would keep moving the object.
        /// </summary>
        public static void Apply(GameObject gameObject, CurrentTransform transform, bool applyLayer = false){
            ApplyZoom(gameObject, ref transform.Transform);
            ApplyRotate(gameObject, ref transform.Transform);
            ApplyPosition(gameObject, ref transform.Transform, ref transform.Layer.Transform.Transform);
            ApplyAnchor(gameObject, ref transform.Transform);
            ApplyAdditive(gameObject, ref transform.Transform);
            ApplyAlpha(gameObject, ref transform.Transform);
            ApplyLayer(gameObject, transform.SortKey, transform.Layer);
        }

        /// <summary>
        /// Gives each active SpriteRenderer, then each active Canvas, consecutive sorting orders
        /// from zOrder on the layer's sorting layer. Example: zOrder 10 with two sprites and one
        /// canvas gives 10, 11 and 12. Objects tagged Layer are left alone.
        /// </summary>
        public static void ApplyLayer(GameObject gameObject, int zOrder, Layer layer){
            if(gameObject.CompareTag("Layer")) return;
            int offset = 0;
            gameObject.GetComponentsInChildren(false, m_SpriteRendererCache);
            foreach(var spriteRenderer in m_SpriteRendererCache){
                spriteRenderer.sortingOrder = zOrder + offset;
                spriteRenderer.sortingLayerID = layer.Id;
                offset++;
            }
            m_SpriteRendererCache.Clear();
            gameObject.GetComponentsInChildren(false, m_CanvasCache);
            foreach(var canvas in m_CanvasCache){
                canvas.sortingOrder = zOrder + offset;
                canvas.sortingLayerID = layer.Id;
                offset++;
            }
            m_CanvasCache.Clear();
        }

        /// <summary>
        /// The result is the largest width and the largest height, each taken independently across
        /// active sprite renderers, with each size scaled by that renderer's own localScale.
        /// Example: sprites of 100x300 and 200x50 at scale 1 give 200x300.
        /// </summary>
        public static void GetSpriteSize(GameObject gameObject, ref Vector2 spriteSize){
            if(gameObject.CompareTag("Layer") || gameObject.CompareTag("Wipe")){
                spriteSize.x = k_Screen.x;
                spriteSize.y = k_Screen.y;
                return;
            }
            // Starts below any real size so that the first usable sprite wins both comparisons.
            spriteSize.x = float.MinValue;
            spriteSize.y = float.MinValue;
            bool hasValues = false;
            gameObject.GetComponentsInChildren(false, m_SpriteRendererCache);

            foreach(var spriteRenderer in m_SpriteRendererCache){
                if(!spriteRenderer.gameObject.activeInHierarchy) continue;

                if(spriteRenderer.sprite == null){
                    Debug.LogWarning($"Null sprite for {gameObject.name}");
                    continue;
                }
                Vector2 size = spriteRenderer.sprite.rect.size;
                size = Vector2.Scale(size, spriteRenderer.transform.localScale);
                if(size.x > spriteSize.x){
                    spriteSize.x = size.x;
                }
                if(size.y > spriteSize.y){
                    spriteSize.y = size.y;
                }
                hasValues = true;
            }
            m_SpriteRendererCache.Clear();
            // Text is measured only when no sprite was usable. Each text component overwrites the
            // result, so the last one in hierarchy order decides the size.
            if(hasValues == false){
                gameObject.GetComponentsInChildren(false, m_TMPTextCache);
                foreach(var tmpText in m_TMPTextCache){
                    Vector2 tmpSize = CheckCache(tmpText, tmpText.text);
                    spriteSize.x = tmpSize.x;
                    spriteSize.y = tmpSize.y;
                    hasValues = true;
                }
                m_TMPTextCache.Clear();
            }
            if(hasValues == false){
                spriteSize.x = k_Screen.x;
                spriteSize.y = k_Screen.y;
            }
        }

        /// <summary>
        /// Multiplies the measured size by the tile counts, treating counts below 1 as 1. Example:
        /// a 100x50 sprite with XTile 3 and YTile 0 gives 300x50.
        /// </summary>
        public static void GetTiledSpriteSize(GameObject gameObject, ref Vector2 spriteSize,
                                              ref RenpyTransformData transform){
            GetSpriteSize(gameObject, ref spriteSize);
            float xTile = Mathf.Max(1.0f, transform.XTile);
            float yTile = Mathf.Max(1.0f, transform.YTile);
            spriteSize.x *= xTile;
            spriteSize.y *= yTile;
        }

        /// <summary>
        /// Moves the object so that its anchor point, given as a fraction of the measured, tiled
        /// size and scaled by the zoom factors, falls on the position set earlier. Example: XAnchor
        /// 0, YAnchor 0, zoom 1 and a 200x100 sprite give offsetPos (0.5, 0.5) and a shift of
        /// (+100, -50), so the top-left corner sits on the position. An anchor of 0.5 gives no
        /// shift.
        /// </summary>
        public static void ApplyAnchor(GameObject gameObject, ref RenpyTransformData transform){
            var size = new Vector2(0, 0);
            GetTiledSpriteSize(gameObject, ref size, ref transform);
            var centerOffset = new Vector2(0.5f, 0.5f);
            var anchor = new Vector2(transform.XAnchor, transform.YAnchor);
            var offsetPos = (centerOffset - anchor);
            offsetPos *= new Vector2(transform.XZoom, transform.YZoom);
            // Y is negated because anchor fractions grow downward while Unity's y axis points up.
            Vector3 anchorPosition = new Vector3(offsetPos.x * size.x * 1.0f , -offsetPos.y * size.y * 1.0f, 0.0f);
            gameObject.transform.position += anchorPosition;
        }

        public static void ApplyZoom(GameObject gameObject, ref RenpyTransformData transform){
            Vector3 zoom = new Vector3(transform.XZoom, transform.YZoom, 1.0f);
            gameObject.transform.localScale = zoom;
        }

        /// <summary>
        /// The angle is negated because a positive z rotation in Unity turns counter-clockwise, so
        /// positive Rotate values turn the object clockwise.
        /// </summary>
        public static void ApplyRotate(GameObject gameObject, ref RenpyTransformData transform){
            gameObject.transform.localRotation = Quaternion.Euler(Vector3.forward * -transform.Rotate);
        }

        /// <summary>
        /// Maps fractional screen positions to pixels around the screen centre, then adds pixel
        /// offsets, with y flipped. Example: XPos 1 and YPos 0 give offsetPos (-0.5, 0.5) and
        /// position (640, 360), the top-right corner. XPos 0.5 and YPos 0.5 leave only (XOffset,
        /// -YOffset).
        /// </summary>
        public static void ApplyPosition(GameObject gameObject, ref RenpyTransformData transform, ref RenpyTransformData layerTransform)
        {
            Vector2 centerOffset = new Vector2(0.5f, 0.5f);
            Vector2 pos = new Vector2(transform.XPos, transform.YPos);
            Vector2 offsetPos = (centerOffset - pos);
            float xScale = 1.0f;
            float yScale = 1.0f;
            
            
            Vector3 position = new Vector3(
                -offsetPos.x * k_Screen.x * 1.0f * xScale + transform.XOffset * 1.0f * xScale,
                offsetPos.y * k_Screen.y * 1.0f * yScale + -transform.YOffset * 1.0f * yScale,
                0.0f);
            gameObject.transform.position = position;
            // Makes the result relative to the parent's world position, so the object must have a
            // parent here.
            gameObject.transform.position += gameObject.transform.parent.position;
        }

        /// <summary>
        /// Acts only when additive is set. It overwrites Alpha with half the additive amount
        /// (Additive 1 gives Alpha 0.5) and puts the shared additive material on the sprites.
        /// ApplyAlpha then uses this Alpha.
        /// </summary>
        public static void ApplyAdditive(GameObject gameObject, ref RenpyTransformData transform){
            if(!transform.HasAdditive) return;
            transform.Alpha = transform.Additive * 0.5f;
            gameObject.GetComponentsInChildren(m_SpriteRendererCache);
            for(int i = 0; i < m_SpriteRendererCache.Count; i++){
                m_SpriteRendererCache[i].sharedMaterial = Renpy.Materials.AdditiveSprite;
            }
            m_SpriteRendererCache.Clear();
        }

        /// <summary>
        /// Sprite alpha is Alpha times FixedAlpha (0.5 and 0.8 give 0.4), while text alpha uses
        /// Alpha alone. Only the alpha channel changes, so the tint colour is kept.
        /// </summary>
        public static void ApplyAlpha(GameObject gameObject, ref RenpyTransformData transform){
            if(gameObject.CompareTag("Layer")) return;
            gameObject.GetComponentsInChildren(m_SpriteRendererCache); 
            for(int i = 0; i < m_SpriteRendererCache.Count; i++){
                var spriteRenderer = m_SpriteRendererCache[i];
                var color = spriteRenderer.color;
                color.a = transform.Alpha * transform.FixedAlpha;
                spriteRenderer.color = color;
            }
            m_SpriteRendererCache.Clear();
            gameObject.GetComponentsInChildren(m_TMPTextCache);
            for(int i = 0; i < m_TMPTextCache.Count; i++){
                m_TMPTextCache[i].alpha = transform.Alpha;
            }
            m_TMPTextCache.Clear();
        }

        /// <summary>
        /// Builds a centred grid of copies of the object when tiling is requested; Apply does not
        /// call this. Counts are clamped to at least 1 and then rounded, so 2.4 becomes 2 and 0
        /// becomes 1. If an existing TiledImage already holds the same counts, nothing is rebuilt.
        /// </summary>
        public static void ApplyTile(GameObject gameObject, ref RenpyTransformData transform){
            var tiledImage = gameObject.GetComponent<TiledImage>();
            if(transform.HasXTile || transform.HasYTile){
                // Moves the object to the origin because the tile positions below are world
                // positions centred there.
                gameObject.transform.position = Vector3.zero;
                var size = new Vector2(0, 0);
                GetSpriteSize(gameObject, ref size);
                int xTiles = Mathf.RoundToInt(Mathf.Max(1.0f, transform.XTile));
                int yTiles = Mathf.RoundToInt(Mathf.Max(1.0f, transform.YTile));

                if(tiledImage != null){
                    if(tiledImage.XTile == xTiles && tiledImage.YTile == yTiles){
                        return;
                    }
                    

                    tiledImage.ClearTiles();
                    
                }else{
                    tiledImage = gameObject.AddComponent<TiledImage>();
                }
                
                tiledImage.XTile = xTiles;
                tiledImage.YTile = yTiles;
                var allSize = new Vector2
                              {
                                  x = size.x * xTiles,
                                  y = size.y * yTiles,
                              };
                Vector2 spriteSize = size;
                // This is the centre of the first tile, placed so the whole grid is centred.
                // Example: three 100-wide tiles give a total of 300 and a first x of -150 + 50 =
                // -100, so the tiles sit at -100, 0 and 100. Rows go downward.
                Vector2 offset = new Vector2
                                 {
                                     x = -allSize.x * 0.5f + spriteSize.x * 0.5f,
                                     y = allSize.y * 0.5f - spriteSize.y * 0.5f,
                                 };
                // Template copy parented under the object. Each extra tile is cloned from it, and
                // it is destroyed once the grid is built.
                var sprite = Object.Instantiate(gameObject, gameObject.transform, false);
                
                for(int x = 0; x < xTiles; x++){
                    for(int y = 0; y < yTiles; y++){
                        Vector3 pos = new Vector3
                                      {
                                          x = offset.x + x * spriteSize.x,
                                          y = offset.y - y  * spriteSize.y,
                                          z = 0,
                                      };
                        // The first grid slot moves child 0 into place instead of creating a new
                        // clone.
                        if(y == 0 && x == 0){
                            if(gameObject.transform.childCount > 0){
                                gameObject.transform.GetChild(0).position = pos;
                            }
                            continue;
                        }
                        var newGameObject = Object.Instantiate(sprite, gameObject.transform, false);
                        newGameObject.transform.position = pos;
                        tiledImage.AddTile(newGameObject);
                    }
                }
                
                Object.DestroyImmediate(sprite);
            }
        }
    }
}
