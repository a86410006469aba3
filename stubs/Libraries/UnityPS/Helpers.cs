// Replacement for the outside library UnityPS (written from its callers): hashing, GameObject hierarchy helpers and the serialized sprite reference.
using System;
using System.Text;
using UnityEngine;

namespace UnityPS
{
    public static class HashUtility
    {
        // 32-bit FNV-1a over the UTF-8 bytes of the text (a null text hashes like an empty one).
        public static uint FNV_1a(string text)
        {
            uint hash = 2166136261;
            if (text == null) return hash;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                hash ^= b;
                hash *= 16777619;
            }
            return hash;
        }

        public static uint FNV_1a(StringBuilder text) => FNV_1a(text?.ToString());
    }

    public static class GameObjectHelpers
    {
        // Children are detached at once and destroyed at the end of the frame.
        public static void DestroyChildren(this GameObject gameObject)
        {
            Transform t = gameObject.transform;
            for (int i = t.childCount - 1; i >= 0; i--) DestroyChild(t.GetChild(i));
        }

        public static void DestroyChildIfOnlyChild(this GameObject gameObject)
        {
            if (gameObject.transform.childCount == 1) DestroyChild(gameObject.transform.GetChild(0));
        }

        // Number of descendants at every depth.
        public static int ChildCountRecursive(this GameObject gameObject)
        {
            int count = 0;
            Transform t = gameObject.transform;
            for (int i = 0; i < t.childCount; i++) count += 1 + t.GetChild(i).gameObject.ChildCountRecursive();
            return count;
        }

        static void DestroyChild(Transform child)
        {
            child.SetParent(null, false);
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    [Serializable]
    public class SpriteAssetBundleRef
    {
        public string AssetBundleName;
        public string AssetName;

        public bool HasImage() => !string.IsNullOrEmpty(AssetName);

        public Sprite Load(AssetBundle assetBundle) => assetBundle.LoadAsset<Sprite>(AssetName);
    }
}
