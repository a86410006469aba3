// Plays script sounds (with a queue and an end callback), GUI clips, one looping GUI clip and commentary clips.
using System;
using System.Collections.Generic;
using System.Globalization;
using RenPyParser.AssetManagement;
using RenpyParser;
using SimpleExpressionEngine;
using UnityEngine;

/// <summary>
/// Script sounds run one at a time through m_Sound. Begin starts one, then each frame Update checks
/// for its end, starts the next queued sound and runs the stored callback. GUI, looping GUI and
/// commentary clips each have their own AudioSource and do not touch the queue.
/// </summary>
public class SoundSource : MonoBehaviour, IPlaySounds
{
    private AudioSource m_Sound;
    private AudioSource m_GUI;
    private AudioSource m_GUILoop;
    private AudioSource m_Commentary;
    private bool m_Initialised;

    private RenpyAudioData m_Playing;
    /// <summary>
    /// True from Begin until Update finishes the entry or OnStop runs. OnQueue uses it to choose
    /// between queueing and starting at once.
    /// </summary>
    private bool m_HasSound;
    /// <summary>
    /// Seconds left of a silence entry, counted down by Update.
    /// </summary>
    private float m_Silence;
    /// <summary>
    /// Stop time in seconds, taken from the sound's To value; 0 means play until the clip stops by
    /// itself.
    /// </summary>
    private float m_End;
    private Action m_Next;
    private readonly Queue<RenpyAudioData> m_Queue = new Queue<RenpyAudioData>();
    private float m_GUILoopVolume = 1f;

    public RenpyAudioData Playing
    {
        get { return m_Playing; }
    }

    public float Pos
    {
        get { return m_HasSound && m_Sound.clip != null ? m_Sound.time : 0f; }
    }

    /// <summary>
    /// Called once the screens are ready; sounds asked for before that are dropped.
    /// </summary>
    public void Initialised()
    {
        if (m_Initialised)
        {
            return;
        }
        m_Sound = gameObject.AddComponent<AudioSource>();
        m_GUI = gameObject.AddComponent<AudioSource>();
        m_GUILoop = gameObject.AddComponent<AudioSource>();
        m_GUILoop.loop = true;
        m_Commentary = gameObject.AddComponent<AudioSource>();
        m_Initialised = true;
    }

    /// <summary>
    /// Replaces the queue and plays the sound; next runs when it has finished.
    /// </summary>
    public void OnPlay(RenpyAudioData play, IContext context, Action next = null)
    {
        if (!m_Initialised)
        {
            return;
        }
        // The sound being replaced does not run its callback, because Begin overwrites m_Next.
        m_Queue.Clear();
        Begin(play, context, next);
    }

    public void OnQueue(RenpyAudioData audio)
    {
        if (!m_Initialised)
        {
            return;
        }
        if (m_HasSound)
        {
            m_Queue.Enqueue(audio);
        }
        else
        {
            Begin(audio, null, null);
        }
    }

    /// <summary>
    /// Stops the sound and clears the queue, then runs next.
    /// </summary>
    public void OnStop(Action next = null)
    {
        m_Queue.Clear();
        m_Next = null;
        m_HasSound = false;
        m_Playing = RenpyAudioData.None;
        if (m_Sound != null)
        {
            m_Sound.Stop();
        }
        if (next != null)
        {
            next();
        }
    }

    public void PlayGUI(AudioClip clip)
    {
        if (!m_Initialised || clip == null)
        {
            return;
        }
        m_GUI.clip = clip;
        // Volume is read once per clip, so a preference change reaches the next clip, not the one
        // playing. A new GUI clip cuts off the previous one on this single source.
        m_GUI.volume = Volume(PreferenceType.SoundVolume);
        m_GUI.Play();
    }

    public void PlayGUILoop(AudioClip clip, float volume = 1f)
    {
        if (!m_Initialised)
        {
            return;
        }
        m_GUILoop.clip = clip;
        SetGUILoopVolume(volume);
        m_GUILoop.Play();
    }

    public void SetGUILoopVolume(float volume)
    {
        m_GUILoopVolume = volume;
        if (m_Initialised)
        {
            // The loop's own volume scales the preference: 0.5 with a sound volume of 0.8 gives
            // 0.4.
            m_GUILoop.volume = m_GUILoopVolume * Volume(PreferenceType.SoundVolume);
        }
    }

    public void StopLoopingAudio()
    {
        if (m_Initialised)
        {
            m_GUILoop.Stop();
        }
    }

    public void PlayDevCommentaryClip(string assetName)
    {
        if (!m_Initialised || !Renpy.IsInitialized() || Renpy.Resources == null)
        {
            return;
        }
        m_Commentary.Stop();
        m_Commentary.clip = Renpy.Resources.Load<AudioClip>(PathHelpers.SanitizePathToAddressableName(assetName), false);
        m_Commentary.volume = Volume(PreferenceType.DeveloperCommentaryVolume);
        m_Commentary.Play();
    }

    private void Begin(RenpyAudioData play, IContext context, Action next)
    {
        // GetTo and GetFrom always receive a context, even for queued sounds, which arrive with
        // null.
        context = context ?? NullContext.Null;
        m_Playing = play;
        m_Next = next;
        m_HasSound = true;
        m_Sound.Stop();
        m_Sound.clip = null;
        m_End = 0f;
        m_Silence = 0f;

        if (play.isSilence)
        {
            // A silence entry loads no clip. With a To of "2", Update counts two seconds down
            // before finishing it; an empty or unparsable To gives 0, which finishes on the next
            // frame.
            m_Silence = Seconds(play.GetTo(context));
            return;
        }

        if (Renpy.IsInitialized() && Renpy.Resources != null)
        {
            m_Sound.clip = Renpy.Resources.Load<AudioClip>(play.simpleAssetName, false);
        }
        if (m_Sound.clip == null)
        {
            Debug.LogWarning("No sound clip for " + play.path);
            // m_HasSound stays true with nothing playing, so the next Update finishes this entry
            // and moves on instead of waiting.
            return;
        }
        m_End = Seconds(play.GetTo(context));
        m_Sound.loop = play.Looping;
        m_Sound.volume = Volume(PreferenceType.SoundVolume);
        m_Sound.Play();
        // The start time is set after Play; a From of "1.5" starts the clip 1.5 seconds in.
        m_Sound.time = Seconds(play.GetFrom(context));
    }

    private void Update()
    {
        if (!m_HasSound)
        {
            return;
        }

        // A silence that has run out falls straight through to finishing. Otherwise a playing clip
        // goes on until it reaches m_End, so a looping clip with no To plays until OnStop or
        // OnPlay.
        if (m_Silence > 0f)
        {
            m_Silence -= Time.deltaTime;
            if (m_Silence > 0f)
            {
                return;
            }
        }
        else if (m_Sound.isPlaying && (m_End <= 0f || m_Sound.time < m_End))
        {
            return;
        }

        m_Sound.Stop();
        m_HasSound = false;
        m_Playing = RenpyAudioData.None;
        Action next = m_Next;
        m_Next = null;
        // The next queued sound starts before the callback runs, and it has no callback of its
        // own. A callback that calls OnPlay replaces it.
        if (m_Queue.Count > 0)
        {
            Begin(m_Queue.Dequeue(), null, null);
        }
        if (next != null)
        {
            next();
        }
    }

    private static float Volume(PreferenceType type)
    {
        return Renpy.IsInitialized() && Renpy.Preferences != null ? Renpy.Preferences.GetPreference(type) : 1f;
    }

    private static float Seconds(string text)
    {
        float value;
        // Invariant culture, so "1.5" reads as 1.5 under any system locale; anything unparsable
        // gives 0.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
    }
}
