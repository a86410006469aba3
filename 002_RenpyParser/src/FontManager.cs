/*
 * Builds a static name-to-font table from the first FontManager's inspector list when it wakes.
 * The static getters then serve every caller from that table. A second manager logs an error and
 * leaves the table as it was. Duplicate names keep the last one listed. Before any Awake, or for
 * an unknown name, the getters throw.
 */
using RenpyLauncher;
using RenpyParser;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

public class FontManager : MonoBehaviour
{
    [System.Serializable]
    public struct FontAsset
    {
        public string Name;
        public TMP_FontAsset Asset;
    }

    public List<FontAsset> Fonts;

    static Dictionary<string, FontAsset> s_FontLookup;

    private void Awake()
    {
        if (s_FontLookup == null)
        {
            s_FontLookup = new Dictionary<string, FontAsset>();
            foreach (var font in Fonts)
            {
                s_FontLookup[font.Name] = font;
            }
        }
        else
        {
            Debug.LogError("We seem to have two font managers.");
        }
    }

    public static TMP_FontAsset GetFontAsset(string name)
    {
        return s_FontLookup[name].Asset;
    }

    public static Material GetFontMaterial(string name)
    {
        return s_FontLookup[name].Asset.material;
    }
}
