/*
 * Holds a map from audio names to RenpyAudioData as a Unity asset. Unity cannot serialize a
 * Dictionary, so OnBeforeSerialize copies it into the parallel lists audioKeys and audioValues,
 * and OnAfterDeserialize rebuilds it from them. Lookups and additions go straight to the
 * dictionary, so Init or Set must have run, or the asset must have been deserialized, before they
 * are used.
 */
using RenpyParser;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenPyParser.VGPrompter.DataHolders
{
    public class AudioDefines : ScriptableObject, ISerializationCallbackReceiver
    {
        private Dictionary<string, RenpyAudioData> audioDefines;

        public List<string> audioKeys;
        public List<RenpyAudioData> audioValues;

        public void Init()
        {
            audioDefines = new Dictionary<string, RenpyAudioData>();
            audioKeys = new List<string>();
            audioValues = new List<RenpyAudioData>();
        }

        public void OnBeforeSerialize()
        {
            audioKeys = new List<string>();
            audioValues = new List<RenpyAudioData>();

            if (audioDefines == null)
            {
                audioDefines = new Dictionary<string, RenpyAudioData>();
            }

            foreach (var pair in audioDefines)
            {
                audioKeys.Add(pair.Key);
                audioValues.Add(pair.Value);
            }
        }

        public void OnAfterDeserialize()
        {
            audioDefines = new Dictionary<string, RenpyAudioData>();

            // Pairs are read only up to the shorter list, so extra keys or values are dropped, and
            // a repeated key makes Add throw.
            for (int i = 0; i != Math.Min(audioKeys.Count, audioValues.Count); i++)
            {
                audioDefines.Add(audioKeys[i], audioValues[i]);
            }
        }

        public void Set(Dictionary<string, RenpyAudioData> audio)
        {
            // Keeps the caller's dictionary itself, so later changes to it show up here.
            audioDefines = audio;
        }

        public RenpyAudioData GetValueForKey(string key)
        {
            // An unknown key throws KeyNotFoundException; use Contains first when the key may be
            // absent.
            return audioDefines[key];
        }

        public bool Contains(string key)
        {
            return audioDefines.ContainsKey(key);
        }

        public void Add(string key, RenpyAudioData value)
        {
            audioDefines.Add(key, value);
        }

        public Dictionary<string, RenpyAudioData> GetDictionary()
        {
            return audioDefines;
        }
    }
}
