/*
 * Defines the player preference keys and the store that holds them, with each value read back as a
 * float so that numeric settings and on/off switches share one form. A listener registers with the
 * store and receives a preference together with its float value through PreferenceChanged. The
 * whole set can be written to or read from a stream through a supplied IFormatter.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace RenpyParser
{
    /// <summary>
    /// These members have no explicit values, so they take ids by position from 0, and reordering
    /// them changes each member's integer value.
    /// </summary>
    public enum PreferenceType
    {
        TextSpeed,
        AutoForwardTime,
        MusicVolume,
        SoundVolume,
        DeveloperCommentary,
        SkipUnseenText,
        SkipAfterChoices,
        Window,
        Fullscreen,
        MuteAll,
        DeveloperCommentaryVolume,
        DeveloperCommentaryAutoplayAudio,
        EnableContentWarnings,
        Language,
        VSync,
    }

    public interface IListenToPreferences
    {
        void PreferenceChanged(PreferenceType pref, float value);
    }

    public interface IPreferences
    {
        float GetPreference(PreferenceType pref);
        bool IsPreferenceEnabled(PreferenceType pref);
        Dictionary<int, float> GetPreferences();
        void SetPreference(PreferenceType pref, float value);
        void SetPreference(PreferenceType pref, bool value);
        void Save(Stream stream, IFormatter formatter);
        void Load(Stream stream, IFormatter formatter);
        void AddListener(IListenToPreferences listener);
        void RemoveListener(IListenToPreferences listener);
    }
}
