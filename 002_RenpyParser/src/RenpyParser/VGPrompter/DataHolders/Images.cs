/*
 * Keeps a map from image key to image value that survives Unity serialization by being copied into
 * two parallel lists before saving and rebuilt from them after loading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenPyParser.VGPrompter.DataHolders
{
    public class Images : ScriptableObject, ISerializationCallbackReceiver
    {
        Dictionary<string, string> images;

        public List<string> imageKeys;
        public List<string> imageValues;
        public void OnBeforeSerialize()
        {
            // Without a map nothing is flattened, leaving the existing lists.
            if (images == null)
                return;
            imageKeys = new List<string>();
            imageValues = new List<string>();
            foreach (var kvp in images)
            {
                imageKeys.Add(kvp.Key);
                imageValues.Add(kvp.Value);
            }
        }
        public void OnAfterDeserialize()
        {
            images = new Dictionary<string, string>();
            // The rebuild pairs entries by index up to the shorter list; a repeated key throws
            // from Dictionary.Add.
            for (int i = 0; i != Math.Min(imageKeys.Count, imageValues.Count); i++)
            {
                images.Add(imageKeys[i], imageValues[i]);
            }
        }

        public Dictionary<string, string> GetImagesDictionary()
        {
            return images;
        }

        public void Set(Dictionary<string, string> imageData)
        {
            images = imageData;
        }
    }
}
