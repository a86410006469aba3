/*
 * A ScriptableObject asset that maps system languages to language suffixes and loads the matching
 * Lines asset from the bundle "lang" plus that suffix. GetLanguagePrefixFromSystem reads
 * Application.systemLanguage and resolves it through the Languages list. The Load methods build
 * bundle and asset names from the suffix and unload the bundle without unloading the Lines they
 * return.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleExpressionEngine;
using RenPyParser.AssetManagement;
using System;

namespace RenPyParser.VGPrompter.DataHolders
{
    [CreateAssetMenu(fileName = "SupportedLanguages", menuName = "SupportedLanguages")]
    public class SupportedLanguages : ScriptableObject
    {
        [System.Serializable]
        public class SystemLanguageToRenpyLanguage
        {
            public ExtendedSystemLanguage Language;
            public string RenpyLanguagePostfix = DefaultLanguage;
        }

        /// <summary>
        /// This value serves both as the fallback for unmapped languages and as the initial suffix
        /// of new entries.
        /// </summary>
        public static string DefaultLanguage = "en-us";
        public List<SystemLanguageToRenpyLanguage> Languages = new List<SystemLanguageToRenpyLanguage>();

        /// <summary>
        /// The first matching entry wins, so later duplicates are ignored. Unmatched languages get
        /// DefaultLanguage.
        /// </summary>
        public string GetLanuagePrefix(ExtendedSystemLanguage language)
        {
            string langPrefix = DefaultLanguage;

            foreach (SystemLanguageToRenpyLanguage lang in Languages)
            {
                if(language == lang.Language)
                {
                    return lang.RenpyLanguagePostfix;
                }
            }

            return langPrefix;
        }

        public string GetLanguagePrefixFromSystem()
        {
            ExtendedSystemLanguage lang = Application.systemLanguage;

            // Plain Chinese is treated as simplified, so a single list entry covers both.
            if (lang == ExtendedSystemLanguage.Chinese)
                lang = ExtendedSystemLanguage.ChineseSimplified;

            return GetLanuagePrefix(lang);
        }

        /// <summary>
        /// Example: the suffix "en-us" loads bundle "langen-us" and the asset whose name ends
        /// "Lines_en-us.asset". Returns null if the bundle does not load.
        /// </summary>
        public Lines LoadLinesFromSystemLanguage()
        {
            string langPrefix = GetLanguagePrefixFromSystem();
            AssetBundle bundle = ActiveAssetBundles.PerformLoadBundle("lang" + langPrefix);
            if (bundle)
            {
                Lines lines = bundle.LoadAsset<Lines>("Assets/DDLC/ScriptableObjects/Lines_" + langPrefix + ".asset");
                bundle.Unload(false);
                return lines;
            }

            return null;
        }

        public Lines LoadLinesForLanguagePrefix(string langPrefix)
        {
            string systemPrefix = GetLanguagePrefixFromSystem();
            AssetBundle bundle = ActiveAssetBundles.PerformLoadBundle("lang" + langPrefix);
            if (bundle)
            {
                Lines lines = bundle.LoadAsset<Lines>("Assets/DDLC/ScriptableObjects/Lines_" + langPrefix + ".asset");
                bundle.Unload(false);
                return lines;
            }

            return null;
        }

        /// <summary>
        /// Always loads the English bundle and passes the two reserved keys to RemoveAllExcept
        /// before returning. It then logs how many keys remain.
        /// </summary>
        public Lines LoadLinesForEnglishLookup()
        {
            string systemPrefix = GetLanguagePrefixFromSystem();
            AssetBundle bundle = ActiveAssetBundles.PerformLoadBundle("langen-us");
            if (bundle)
            {
                Lines lines = bundle.LoadAsset<Lines>("Assets/DDLC/ScriptableObjects/Lines_en-us.asset");
                bundle.Unload(false);

                List<string> reservedCachedKeys = new List<string>
                {
                    "persistent",
                    "poetrywords"
                };
                lines.RemoveAllExcept(reservedCachedKeys);
                Debug.Log("English Cache Size in terms of Keys: " + lines.GetDictionary().Count);
                return lines;
            }

            return null;
        }
    }
}
