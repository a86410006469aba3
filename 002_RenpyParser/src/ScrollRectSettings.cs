/*
 * Asset listing ScrollRect movement values, with each entry matched by input modality and
 * optionally restricted to a list of runtime platforms.
 */
using UnityEngine.UI;
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu]
[System.Serializable]
public class ScrollRectSettings : ScriptableObject
{
    [System.Serializable]
    public struct SettingEntry
    {
        [Header("Match Options")]
        public RenpyInputModality inputModality;
        public bool requirePlatformMatch;
        public List<RuntimePlatform> runtimePlatforms;

        [Header("ScrollRect Settings")]
        public ScrollRect.MovementType movementType;
        public float elasticity;
        public bool inertia;
        public float decelerationRate;
        public float scrollSensitivity;

        /// <summary>
        /// Consulted only when requirePlatformMatch is set; true when the platform appears in the
        /// list.
        /// </summary>
        public bool RuntimePlatformMatch(RuntimePlatform platform)
        {
            return runtimePlatforms.Contains(platform);
        }
    }

    public List<SettingEntry> entries;
}
