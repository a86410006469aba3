/*
 * Loads an image by key into a scene object as a transform step. Immediate removes a lone existing
 * child and creates a fresh instance of the key's asset. It swaps in a language-specific sprite
 * for certain keys, names the instance after the key and reapplies the current transform. Update
 * yields nothing, so the whole step finishes inside Immediate, and Apply has nothing to evaluate.
 */
namespace RenpyParser
{
    using System;
    using System.Collections;
    using RenPyParser;
    using RenPyParser.Transforms;
    using SimpleExpressionEngine;
    using UnityEngine;
    using UnityPS;
    using IDisplayable = RenPyParser.Transforms.IDisplayable;
    using ITransform = RenPyParser.Transforms.ITransform;

    [Serializable]
    public class RenpyLoadImage : Line, IDisplayable, ITransform, IApply
    {
        public string key;
        public string fullImageDetails;

        public RenpyLoadImage(string key, string fullImageDetails)
        {
            this.key = key;
            this.fullImageDetails = fullImageDetails;
        }

        public bool Complete
        {
            get; private set;
        }

        public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
        {
            // Complete is false only while the static overload does the work.
            Complete = false;
            Immediate(gameObject, currentTransform, key);
            Complete = true;
            return false;
        }

        public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
        {
            yield break;
        }

        public void Apply(IContext context)
        {
            // On this occasion we don't need to apply any context-dependent information
            // any more than we already have at interpreting time
            return;
        }

        public static void Immediate(GameObject gameObject, CurrentTransform currentTransform, string key)
        {
            // Runs before instantiation, so the new instance is never the child being removed.
            GameObjectHelpers.DestroyChildIfOnlyChild(gameObject);
            GameObject instance = GameObject.Instantiate(RenPyParser.Images.ActiveImage.GetAssetFor(key), gameObject.transform);

            // Example: key "poem_special_original" with prefix "en" becomes "poem_special_en";
            // every occurrence of "original" in the key is replaced.
            if (key.Contains("poem_special") || key.Contains("poem_end"))
            {
                string languagePrefix = Renpy.GetCurrentLanguagePrefix();
                string newKey = key.Replace("original", languagePrefix);
                ReplaceSprite(instance, newKey);
            }

            // Any key containing "bsod" gets the sprite "bsod_" plus the prefix, whatever else the
            // key holds; a key matching both checks is swapped twice, and the bsod sprite wins.
            if (key.Contains("bsod"))
            {
                string newKey = "bsod_" + Renpy.GetCurrentLanguagePrefix();
                ReplaceSprite(instance, newKey);
            }

            // Set after any sprite swap, so the object is named by the original key, not the
            // language key.
            instance.name = key;

            // Runs once the new instance exists, so the transform is applied with the new image in
            // place.
            ApplyTransformData.Apply(gameObject, currentTransform, false);
        }

        private static void ReplaceSprite(GameObject instance, string languageKey)
        {
            // If the language sprite cannot be loaded, the instance keeps the sprite it was
            // created with; only the first SpriteRenderer found on the instance or its children is
            // changed.
            Sprite newSprite = Renpy.Resources.Load<Sprite>(languageKey, false);
            if (instance != null && newSprite != null)
            {
                SpriteRenderer spriteRenderer = instance.GetComponentInChildren<SpriteRenderer>();
                if (spriteRenderer != null)
                {
                    spriteRenderer.sprite = newSprite;
                }
            }
        }
    }
}
