/*
 * Stores localised dialogue text grouped by label, each label mapping text ids to strings. It
 * survives Unity serialization by flattening this into a versioned list of per-label key and value
 * lists. As the localised text provider, it maps an English source string to its id by searching
 * the English Lines asset under the same label, then reads the current language's string with that
 * id. Lookups that miss either log an error and return the missing marker or return null or -1,
 * depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RenpyParser;
using UnityEngine;

namespace RenPyParser.VGPrompter.DataHolders
{
    public class Lines : ScriptableObject, ISerializationCallbackReceiver, ILocalisedTextProvider
    {
        /// <summary>
        /// Written on save; a stored version other than k_CurrentDataVersion leaves the table empty
        /// after load.
        /// </summary>
        [SerializeField]
        int DataVersion;
        Dictionary<string, Dictionary<int, string>> lines;

        public List<lineskvp> linesdict;
        private const int k_CurrentDataVersion = 1;
        public void OnBeforeSerialize()
        {
            if (lines != null)
            {
                DataVersion = k_CurrentDataVersion;

                linesdict = new List<lineskvp>();
                foreach (var kvp in lines)
                {
                    lineskvp textLine = new lineskvp();
                    textLine.label = kvp.Key;
                    textLine.keys = new List<int>();
                    textLine.values = new List<string>();
                    foreach (var kvp2 in kvp.Value)
                    {
                        
                        // Logs any id that already appears within the same label before it is
                        // added.
                        if (textLine.keys.Contains(kvp2.Key))
                        {
                            Debug.LogError($"String '{kvp2.Value}' has a collision with id {kvp2.Key}");
                        }
                        textLine.keys.Add(kvp2.Key);
                        textLine.values.Add(kvp2.Value);

                    }
                    linesdict.Add(textLine);
                }
            }
        }

        public void OnAfterDeserialize()
        {
            lines = new Dictionary<string, Dictionary<int, string>>();
            // Data saved under another version is not read at all, so lines stays an empty table.
            if (DataVersion == k_CurrentDataVersion)
            {
                for (int i = 0; i < linesdict.Count; i++)
                {
                    Dictionary<int, string> dic = new Dictionary<int, string>();
                    for (int j = 0; j != Math.Min(linesdict[i].keys.Count, linesdict[i].values.Count); j++)
                    {
                        dic.Add(linesdict[i].keys[j], linesdict[i].values[j]);
                    }
                    lines.Add(linesdict[i].label, dic);
                }

                // Once copied into the dictionary the flattened list is cleared, so the dictionary
                // holds the only copy until the next save.
                linesdict = new List<lineskvp>();
            }
        }

        public Dictionary<int, string>.ValueCollection GetAllStringsInLabel(string label)
        {
            if (!lines.ContainsKey(label))
            {
                // Returns null, not an empty collection, for an unknown label.
                return null;
            }
            return this.lines[label].Values;
        }

        public void Set(Dictionary<string, Dictionary<int, string>> lineData)
        {
            lines = lineData;
        }

        public void RemoveAllExcept(List<string> labels)
        {
            // Keys are copied first because removing from the dictionary while enumerating its
            // Keys would throw.
            List<string> keys = new List<string>(lines.Keys);

            foreach (string label in keys)
            {
                if (labels.Contains(label) == false)
                {
                    lines.Remove(label);
                }
            }
        }

        public bool HasEntry(string label, int textID)
        {
            if (Contains(label) && lines[label].ContainsKey(textID))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first argument names the label and the second the text id; either miss logs an error
        /// and yields "!MISSING".
        /// </summary>
        public string GetValue(string innerKey, int outerKey)
        {
            string value;
            if (!lines.ContainsKey(innerKey))
            {
                Debug.LogError($"Can't find string with inner: {innerKey} outer: {outerKey}");
                return k_MissingString;
            }

            if (!lines[innerKey].ContainsKey(outerKey))
            {
                Debug.LogError($"Can't find string with key {outerKey}");
                return k_MissingString;
            }

            value = lines[innerKey][outerKey];
            return value;
        }

        public void Init()
        {
            lines = new Dictionary<string, Dictionary<int, string>>();
            linesdict = new List<lineskvp>();
        }

        public Dictionary<string, Dictionary<int, string>> GetDictionary()
        {
            return lines;
        }

        public bool Contains(string label)
        {
            return lines.ContainsKey(label);
        }

        public void Add(string key, Dictionary<int, string> dict)
        {
            // Uses indexer assignment, so adding an existing label replaces its whole id table.
            lines[key] = dict;
        }

        public bool ContainsInnerKey(string outerkey, int innerkey)
        {
            if (lines.ContainsKey(outerkey))
            {
                if (lines[outerkey].ContainsKey(innerkey))
                {
                    return true;
                }
            }
            return false;
        }

        public string LineAtInnerKey(string outerkey, int innerkey)
        {
            if (lines.ContainsKey(outerkey) && lines[outerkey].ContainsKey(innerkey))
            {
                return lines[outerkey][innerkey];
            }
            return null;
        }

        public void SetValue(string outerkey, int innerkey, string value)
        {
            // Throws when the label is absent, since the inner table is fetched first.
            lines[outerkey][innerkey] = value;
        }

        public int FindHashFromEnglish(string originalString, string label, bool ignoreSymbols)
        {
            // Reads the English table through the static Renpy.EnglishText, so the search works
            // the same whichever instance it is called on; an unknown label gives -1.
            if (((Lines)Renpy.EnglishText).GetDictionary().TryGetValue(label, out Dictionary<int, string> dicToSearch))
            {
                foreach (var textKvp in dicToSearch)
                {
                    if (ignoreSymbols)
                    {
                        // With ignoreSymbols, the culture-aware comparison skips punctuation and
                        // whitespace, so "Hi!" matches "Hi"; the first match in the dictionary's
                        // enumeration order wins.
                        if (String.Compare(textKvp.Value, originalString, CultureInfo.CurrentCulture, CompareOptions.IgnoreSymbols) == 0)
                        {
                            return textKvp.Key;
                        }
                    }
                    else if (textKvp.Value == originalString)
                    {
                        return textKvp.Key;
                    }
                }
            }

            return -1;
        }

        public string GetLocalisedString(string originalString, LocalisedStringPostProcessing requiredProcessing, string label, bool ignoreSymbolsForEnglish = false)
        {
            // Null and empty strings come back unchanged in every language.
            if (originalString == "" || originalString == null)
            {
                return originalString;
            }

            if (Renpy.CurrentLanguage == ExtendedSystemLanguage.English)
            {
                // English needs no lookup; only the literal backslash-n pair is turned into a real
                // line break when asked.
                if (requiredProcessing == LocalisedStringPostProcessing.ReplaceLineBreaks)
                {
                    originalString = originalString.Replace("\\n", Environment.NewLine);
                }
                return originalString;
            }

            int hashForString = FindHashFromEnglish(originalString, label, ignoreSymbolsForEnglish);

            // An English string not found under the label gives "MISSING!" rather than the
            // "!MISSING" marker that GetValue returns.
            if (hashForString == -1)
            {
                return "MISSING!";
            }

            return GetLocalisedString(hashForString, requiredProcessing, label, ignoreSymbolsForEnglish);
        }

        public string GetLocalisedString(int originalStringID, LocalisedStringPostProcessing requiredProcessing, string label, bool ignoreSymbolsForEnglish)
        {
            // A missing label or id gives "!MISSING" here, which then goes through the same
            // line-break processing.
            string value = GetValue(label, originalStringID);

            if (requiredProcessing == LocalisedStringPostProcessing.ReplaceLineBreaks)
            {
                value = value.Replace("\\n", Environment.NewLine);
            }

            return value;
        }

        public string MissingString { get { return k_MissingString; } }

        private const string k_MissingString = "!MISSING";
    }
}
