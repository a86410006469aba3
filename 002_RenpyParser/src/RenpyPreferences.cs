/*
 * Keeps every preference as a float in a static dictionary keyed by the integer value of
 * PreferenceType, filled with defaults by the constructor. SetPreference writes a value and
 * reports it to each registered listener. Volume reads go through GetPreference, which scales
 * them. Save writes a version number and then the dictionary. Load accepts only a matching
 * version, then pushes every value to the listeners and applies VSync. A listener that registers
 * receives the full set of values at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RenpyParser;
using UnityEngine;

public class RenpyPreferences : IPreferences
{
	private const float k_TextSpeedDefault = 50f;

	private const float k_AutoForwardTimeDefault = 3f;

	private const float k_MusicVolumeDefault = 0.7f;

	private const float k_SoundVolumeDefault = 0.7f;

	public const float AutoForwardTimeMin = 1f;

	public const float AutoForwardTimeMax = 10f;

	/// <summary>
	/// Load ignores any stored data whose leading version number differs from this one.
	/// </summary>
	private static int k_PreferencesVersion = 6;

	/// <summary>
	/// Static, so the static helpers share it, and each new instance's constructor replaces it with
	/// defaults.
	/// </summary>
	private static Dictionary<int, float> preferenceVariables;

	private List<IListenToPreferences> listeners;

	/// <summary>
	/// Language preferences are supported from version 5 onward.
	/// </summary>
	public static bool PrefsVersionSupportsLanguages => k_PreferencesVersion >= 5;

	public RenpyPreferences()
	{
		listeners = new List<IListenToPreferences>();
		preferenceVariables = new Dictionary<int, float>();
		Array values = Enum.GetValues(typeof(PreferenceType));
		foreach (object item in values)
		{
			SetPreferenceToDefaultValue((PreferenceType)item);
		}
	}

	/// <summary>
	/// Booleans are stored as 1 or 0. An enum member with no case here logs a warning and is stored
	/// as 0.
	/// </summary>
	public static void SetPreferenceToDefaultValue(PreferenceType preferenceType)
	{
		int key = (int)preferenceType;
		float value = 0f;
		switch (preferenceType)
		{
		case PreferenceType.TextSpeed:
			value = 50f;
			break;
		case PreferenceType.AutoForwardTime:
			value = 3f;
			break;
		case PreferenceType.EnableContentWarnings:
			value = 0f;
			break;
		case PreferenceType.MusicVolume:
			value = 0.7f;
			break;
		case PreferenceType.SoundVolume:
			value = 0.7f;
			break;
		case PreferenceType.DeveloperCommentaryVolume:
			value = 0.7f;
			break;
		case PreferenceType.MuteAll:
			value = 0f;
			break;
		case PreferenceType.DeveloperCommentary:
			value = 0f;
			break;
		case PreferenceType.SkipUnseenText:
			value = 0f;
			break;
		case PreferenceType.SkipAfterChoices:
			value = 0f;
			break;
		case PreferenceType.Window:
			value = 0f;
			break;
		case PreferenceType.Fullscreen:
			value = 1f;
			break;
		case PreferenceType.VSync:
			value = 1f;
			break;
		case PreferenceType.DeveloperCommentaryAutoplayAudio:
			value = 0f;
			break;
		default:
			Debug.LogWarning("No default value has been set up for PreferenceType." + preferenceType + ". The default value will be 0");
			break;
		}
		preferenceVariables[key] = value;
	}

	/// <summary>
	/// The new listener gets every current value immediately, so it does not have to wait for a
	/// change.
	/// </summary>
	public void AddListener(IListenToPreferences listener)
	{
		listeners.Add(listener);
		NotifyPreferenceListenerAllPreferences(listener);
	}

	public void RemoveListener(IListenToPreferences listener)
	{
		listeners.Remove(listener);
	}

	public float GetPreference(PreferenceType pref)
	{
		// The three volumes are multiplied by one minus the value stored under key 9. A value of 1
		// there gives 0, and 0 leaves them unchanged, e.g. 0.7 * (1 - 0) = 0.7.
		if (pref == PreferenceType.SoundVolume || pref == PreferenceType.MusicVolume || pref == PreferenceType.DeveloperCommentaryVolume)
		{
			return preferenceVariables[(int)pref] * (1f - preferenceVariables[9]);
		}
		return preferenceVariables[(int)pref];
	}

	public bool IsPreferenceEnabled(PreferenceType pref)
	{
		// Only a value strictly above 0 counts as enabled.
		return preferenceVariables[(int)pref] > 0f;
	}

	/// <summary>
	/// Returns a copy, so the caller's dictionary does not change with later edits.
	/// </summary>
	public Dictionary<int, float> GetPreferences()
	{
		return new Dictionary<int, float>(preferenceVariables);
	}

	/// <summary>
	/// Listeners receive the value read back through GetPreference, so volume listeners get the
	/// scaled level, not the raw one.
	/// </summary>
	public void SetPreference(PreferenceType pref, float value)
	{
		preferenceVariables[(int)pref] = value;
		foreach (IListenToPreferences listener in listeners)
		{
			listener?.PreferenceChanged(pref, GetPreference(pref));
		}
		// Changing MuteAll also sends all three volume values again, as read through
		// GetPreference, to every non-null listener.
		if (pref != PreferenceType.MuteAll)
		{
			return;
		}
		foreach (IListenToPreferences muteListener in listeners)
		{
			if (muteListener != null)
			{
				muteListener.PreferenceChanged(PreferenceType.SoundVolume, GetPreference(PreferenceType.SoundVolume));
				muteListener.PreferenceChanged(PreferenceType.MusicVolume, GetPreference(PreferenceType.MusicVolume));
				muteListener.PreferenceChanged(PreferenceType.DeveloperCommentaryVolume, GetPreference(PreferenceType.DeveloperCommentaryVolume));
			}
		}
	}

	public void SetPreference(PreferenceType pref, bool value)
	{
		SetPreference(pref, value ? 1f : 0f);
	}

	/// <summary>
	/// Load reads the values back in this order: the int version first, then the dictionary.
	/// </summary>
	public void Save(Stream stream, IFormatter formatter)
	{
		formatter.Serialize(stream, k_PreferencesVersion);
		formatter.Serialize(stream, preferenceVariables);
	}

	public void Load(Stream stream, IFormatter formatter)
	{
		try
		{
			// On a version mismatch, the current values stay and no listener is notified.
			if ((int)formatter.Deserialize(stream) == k_PreferencesVersion)
			{
				// The assignment happens only after deserialising succeeds, so a failed read
				// leaves the previous dictionary in place.
				preferenceVariables = (Dictionary<int, float>)formatter.Deserialize(stream);
				NotifyAllPreferenceListeners(listeners);
				// The stored VSync float is cast straight to the vSyncCount integer.
				QualitySettings.vSyncCount = (int)GetPreference(PreferenceType.VSync);
			}
		}
		catch (Exception ex)
		{
			// Any read or cast failure is logged and otherwise ignored.
			Debug.LogWarning(string.Format("Invalid preferences format. Ignoring load. {0}", ex));
		}
	}

	private static void NotifyAllPreferenceListeners(IEnumerable<IListenToPreferences> toNotify)
	{
		foreach (IListenToPreferences item in toNotify)
		{
			NotifyPreferenceListenerAllPreferences(item);
		}
	}

	/// <summary>
	/// Keys missing from a loaded file are added with their defaults before the listener is told.
	/// This repairs the shared dictionary for later reads.
	/// </summary>
	private static void NotifyPreferenceListenerAllPreferences(IListenToPreferences listener)
	{
		Array values = Enum.GetValues(typeof(PreferenceType));
		foreach (PreferenceType item in values)
		{
			if (!preferenceVariables.TryGetValue((int)item, out var value))
			{
				Debug.LogWarning("RenpyPreferences; failed to find preference: " + item + " in static Dictionary; preferenceVariables.Count: " + preferenceVariables.Count + "\nThe preference may not exist in the loaded preference file. It will be added to preferenceVariables and initialized to its default value.");
				SetPreferenceToDefaultValue(item);
				value = preferenceVariables[(int)item];
			}
			listener.PreferenceChanged(item, value);
		}
	}

	/// <summary>
	/// When the actual fullscreen state differs from the stored preference, the preference is
	/// updated to match and saved asynchronously.
	/// </summary>
	public static void CheckForFullscreenPreferenceChange()
	{
		bool fullScreen = Screen.fullScreen;
		bool fullscreenPreference = Mathf.Approximately(Renpy.Preferences.GetPreference(PreferenceType.Fullscreen), 1f);
		if (fullScreen != fullscreenPreference)
		{
			Renpy.Preferences.SetPreference(PreferenceType.Fullscreen, fullScreen);
			Renpy.LauncherMain.SavePreferencesAsyncInCoroutine();
		}
	}
}
