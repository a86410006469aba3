/*
 * Holds a table from character key to CharacterData as a Unity asset, flattening it into two
 * parallel public lists before serialization and rebuilding it after load. Callers either fill it
 * through Init and Add or hand over a whole dictionary with Set, then look entries up by key,
 * mainly through TryGetCharacterImage.
 */
using System;
using System.Collections.Generic;
using RenpyParser;

namespace RenPyParser.VGPrompter.DataHolders
{
    public class Characters : UnityEngine.ScriptableObject, UnityEngine.ISerializationCallbackReceiver
    {
        Dictionary<string, RenpyParser.CharacterData> characters;

        public List<string> characterKeys;
        public List<RenpyParser.CharacterData> characterValues;
        public void OnBeforeSerialize()
        {
            // When the dictionary was never built the lists are left as they are, so previously
            // serialized data survives.
            if (characters != null)
            {
                characterKeys = new List<string>();
                characterValues = new List<RenpyParser.CharacterData>();
                foreach (var kvp in characters)
                {
                    characterKeys.Add(kvp.Key);
                    characterValues.Add(kvp.Value);
                }
            }
        }
        public void OnAfterDeserialize()
        {
            characters = new Dictionary<string, CharacterData>();
            // Pairs keys and values by index and stops at the shorter list; a repeated key makes
            // Dictionary.Add throw.
            for (int i = 0; i != Math.Min(characterKeys.Count, characterValues.Count); i++)
            {
                characters.Add(characterKeys[i], characterValues[i]);
            }
        }

        public void Set(Dictionary<string, RenpyParser.CharacterData> characterDatas)
        {
            characters = characterDatas;
        }

        public bool Contains(string characterKey)
        {
            return characters.ContainsKey(characterKey);
        }

        public RenpyParser.CharacterData GetValue(string characterKey)
        {
            return characters[characterKey];
        }

        public void Init()
        {
            characters = new Dictionary<string, CharacterData>();
            characterKeys = new List<string>();
            characterValues = new List<CharacterData>();
        }

        public void Add(string key, CharacterData value)
        {
            characters.Add(key, value);
        }

        public Dictionary<string, CharacterData> GetDictionary()
        {
            return characters;
        }

        public bool TryGetCharacterImage(ref string lineTag, out string characterImage)
        {
            characterImage = "";

            // On a hit the tag passed in by reference is replaced with the character's name; on a
            // miss it keeps its value and the image stays empty.
            if (Contains(lineTag))
            {
                CharacterData data = GetValue(lineTag);

                lineTag = data.name;
                characterImage = data.image;

                return true;
            }

            return false;
        }
    }
}
