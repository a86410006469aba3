/*
 * Defines a Unity asset that lists gallery pictures, each with text fields, an unlock condition
 * and id, a section, and sprite references for the full image and its thumbnail. Its serialization
 * callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GalleryConfiguration : ScriptableObject
{
    [Serializable]
    public class GalleryEntry : ISerializationCallbackReceiver
    {
        public string Name;
        public string EntryId;
        public string Description;
        public string UnlockCondition;
        public string Section;
        public UnityPS.SpriteAssetBundleRef ImageRef;
        public UnityPS.SpriteAssetBundleRef ImageThumbnailRef;
        public string UnlockId;

        // unity compatible.
        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
        }
    }

    public List<GalleryEntry> GalleryEntries;
}
