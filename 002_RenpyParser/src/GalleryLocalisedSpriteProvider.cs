/*
 * Loads a gallery sprite from an asset bundle, preferring a variant for the current or given
 * language and falling back to the plain asset.
 */
using UnityEngine;
using UnityEngine.UI;
using static RenpyParser.Line;
using UnityPS;
using TMPro;

public class GalleryLocalisedSpriteProvider
{
    public static Sprite GetLocalisedSprite(AssetBundle assetBundle, SpriteAssetBundleRef spriteRef)
    {
        return GetLocalisedSprite(assetBundle, spriteRef.AssetName, Renpy.GetCurrentLanguagePrefix());
    }

    public static Sprite GetLocalisedSprite(AssetBundle assetBundle, string assetName, string languagePrefix)
    {
        // For example, asset "cg1" with prefix "fr" is first looked up as "cg1_fr"; only if no
        // such sprite exists is "cg1" itself loaded.
        var localisedSpriteName = assetName + "_" + languagePrefix;
        var sprite = assetBundle.LoadAsset<Sprite>(localisedSpriteName);

        if (sprite != null) return sprite;

        return assetBundle.LoadAsset<Sprite>(assetName);
    }
}
