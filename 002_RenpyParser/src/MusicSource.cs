// Plays Ren'Py music on the AudioSource beside it: from/to/loop points, fades, a queue, pause, save and load.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using RenPyParser.AssetManagement;
using RenpyParser;
using SimpleExpressionEngine;
using UnityEngine;

/// <summary>
/// Update is the only driver: OnPlay, OnQueue and OnStop only choose a track or set a fade speed,
/// and each frame Update applies the fade, counts the position and, at the end point, starts the
/// next queued track, jumps back to the loop point or stops.
/// </summary>
public class MusicSource : MonoBehaviour
{
    /// <summary>
    /// A track waiting to play: the audio definition plus the context its from, to and loop values
    /// are read in.
    /// </summary>
    private struct Track
    {
        public RenpyAudioData Audio;
        /// <summary>
        /// May be null; Begin then reads the values in NullContext.Null.
        /// </summary>
        public IContext Context;
    }

    private AudioSource m_Source;
    private RenpyAudioData m_Playing;
    private readonly Queue<Track> m_Queue = new Queue<Track>();
    /// <summary>
    /// End point in seconds from GetTo; 0, which includes text that does not parse, means Update
    /// uses the clip's full length.
    /// </summary>
    private float m_End;
    /// <summary>
    /// Where a loop jumps back to: the loop point of a looping definition, otherwise the start
    /// point the track began at.
    /// </summary>
    private float m_LoopStart;
    /// <summary>
    /// Grows only on frames where the source plays, so pauses are not counted; jumping back for a
    /// loop does not reset it.
    /// </summary>
    private float m_Pos;
    /// <summary>
    /// Multiplier from 0 to 1 on the music volume preference.
    /// </summary>
    private float m_Fade = 1f;
    /// <summary>
    /// Change of m_Fade per second: positive fades in until 1, negative fades out and stops the
    /// track at 0, and 0 means no fade. Example: a fadeout of 2 gives -0.5, so a track at full
    /// volume stops after 2 seconds.
    /// </summary>
    private float m_FadeSpeed;
    /// <summary>
    /// -1 forces the next ApplyVolume to write the volume, because no real volume equals it.
    /// </summary>
    private float m_AppliedVolume = -1f;
    private bool m_Paused;
    /// <summary>
    /// Set while a fade-out runs ahead of m_Pending; Update starts m_Pending with m_PendingFadeIn
    /// and m_PendingFrom once the fade reaches 0.
    /// </summary>
    private bool m_HasPending;
    private Track m_Pending;
    private float m_PendingFadeIn;
    private float m_PendingFrom;

    public IResources Resources { get; set; }

    /// <summary>
    /// Loops the track at its end even when its definition has no loop point.
    /// </summary>
    public bool IsJukeboxLooping { get; set; }

    public RenpyAudioData Playing
    {
        get { return m_Playing; }
    }

    /// <summary>
    /// Seconds played since the track started, loops included.
    /// </summary>
    public float Pos
    {
        get { return m_Pos; }
    }

    public bool IsPlaying
    {
        get { return m_Source != null && m_Source.isPlaying; }
    }

    /// <summary>
    /// Finds or adds the AudioSource on first use, which is Begin's; until then m_Source stays
    /// null, and Update and IsPlaying treat that as silence.
    /// </summary>
    private AudioSource Source
    {
        get
        {
            if (m_Source == null)
            {
                m_Source = GetComponent<AudioSource>();
                if (m_Source == null)
                {
                    m_Source = gameObject.AddComponent<AudioSource>();
                }
            }
            return m_Source;
        }
    }

    /// <summary>
    /// Replaces the queue with the track. What plays now fades out over fadeout seconds first;
    /// the track fades in over fadein seconds. A from of 0 or more overrides the start point.
    /// </summary>
    public void OnPlay(RenpyAudioData audio, IContext context, float fadein, float fadeout, float from = -1f)
    {
        // The queue is emptied first, so tracks queued earlier never play after this one.
        m_Queue.Clear();
        var track = new Track { Audio = audio, Context = context };
        // Only a track that is playing fades out; otherwise the new one starts at once. A second
        // OnPlay during the fade replaces the pending track, and the fade continues from the
        // current m_Fade.
        if (IsPlaying && fadeout > 0f)
        {
            m_Pending = track;
            m_PendingFadeIn = fadein;
            m_PendingFrom = from;
            m_HasPending = true;
            m_FadeSpeed = -1f / fadeout;
            return;
        }
        Begin(track, fadein, from);
    }

    public void OnQueue(RenpyAudioData audio, IContext context)
    {
        var track = new Track { Audio = audio, Context = context };
        // With no clip loaded the track starts at once without a fade; otherwise it waits until
        // the current track reaches its end point.
        if (m_Source == null || m_Source.clip == null)
        {
            Begin(track, 0f, -1f);
        }
        else
        {
            m_Queue.Enqueue(track);
        }
    }

    /// <summary>
    /// Clears the queue and stops, fading out over fadeout seconds unless immediate.
    /// </summary>
    public void OnStop(float fadeout, bool immediate)
    {
        m_Queue.Clear();
        // Drops a pending OnPlay, so the fade-out ends in silence.
        m_HasPending = false;
        if (!immediate && fadeout > 0f && IsPlaying)
        {
            m_FadeSpeed = -1f / fadeout;
            return;
        }
        StopNow();
    }

    public void Pause(bool paused)
    {
        // Pausing acts only while the source plays, and resuming only after this method paused it;
        // while m_Paused is set, Update changes neither the fade nor the position.
        if (paused && IsPlaying)
        {
            m_Source.Pause();
            m_Paused = true;
        }
        else if (!paused && m_Paused)
        {
            m_Source.UnPause();
            m_Paused = false;
        }
    }

    private void Begin(Track track, float fadein, float from)
    {
        IContext context = track.Context ?? NullContext.Null;
        AudioSource source = Source;
        source.Stop();
        source.loop = false;
        // The clip is looked up by its simple asset name; with no Resources set or no clip found,
        // the source is emptied and the track counts as stopped.
        source.clip = Resources != null ? Resources.Load<AudioClip>(track.Audio.simpleAssetName, false) : null;
        if (source.clip == null)
        {
            Debug.LogWarning("No music clip for " + track.Audio.path);
            StopNow();
            return;
        }

        // A from of 0 or more overrides the definition's start point; a start point that does not
        // parse gives 0.
        float start = from >= 0f ? from : Seconds(track.Audio.GetFrom(context));
        m_Playing = track.Audio;
        m_End = Seconds(track.Audio.GetTo(context));
        // Example: a looping definition with start 5 and loop 12 begins at 5 and jumps to 12 at
        // each end; a definition without a loop point, looped only by IsJukeboxLooping, jumps back
        // to 5.
        m_LoopStart = track.Audio.Looping ? Seconds(track.Audio.GetLoop(context)) : start;
        m_Pos = 0f;
        m_Paused = false;
        // A fadein of 0 plays at full volume at once; a fadein of 4 gives a speed of 0.25, so the
        // fade reaches 1 after four seconds.
        m_Fade = fadein > 0f ? 0f : 1f;
        m_FadeSpeed = fadein > 0f ? 1f / fadein : 0f;
        m_AppliedVolume = -1f;
        ApplyVolume();
        source.Play();
        source.time = start;
    }

    /// <summary>
    /// Resets to silence; the queue and m_HasPending are left as they are for the callers to
    /// handle.
    /// </summary>
    private void StopNow()
    {
        if (m_Source != null)
        {
            m_Source.Stop();
            m_Source.clip = null;
        }
        m_Playing = RenpyAudioData.None;
        m_Pos = 0f;
        m_Paused = false;
        m_Fade = 1f;
        m_FadeSpeed = 0f;
    }

    private void Update()
    {
        if (m_Source == null || m_Source.clip == null || m_Paused)
        {
            return;
        }

        if (m_FadeSpeed != 0f)
        {
            m_Fade = Mathf.Clamp01(m_Fade + m_FadeSpeed * Time.deltaTime);
            if (m_FadeSpeed < 0f && m_Fade <= 0f)
            {
                // The flag is read and cleared before StopNow and Begin, so the pending track
                // starts only once.
                bool hasPending = m_HasPending;
                m_HasPending = false;
                StopNow();
                if (hasPending)
                {
                    Begin(m_Pending, m_PendingFadeIn, m_PendingFrom);
                }
                return;
            }
            if (m_Fade >= 1f)
            {
                m_FadeSpeed = 0f;
            }
        }
        ApplyVolume();

        if (m_Source.isPlaying)
        {
            m_Pos += Time.deltaTime;
        }

        // The track has ended when the source stops by itself or passes the end point.
        float end = m_End > 0f ? m_End : m_Source.clip.length;
        if (m_Source.isPlaying && m_Source.time < end)
        {
            return;
        }

        // A queued track comes before looping, so queueing behind a looping track plays the queued
        // one when the loop next reaches its end.
        if (m_Queue.Count > 0)
        {
            Begin(m_Queue.Dequeue(), 0f, -1f);
        }
        else if (m_Playing.Looping || IsJukeboxLooping)
        {
            if (!m_Source.isPlaying)
            {
                m_Source.Play();
            }
            m_Source.time = m_LoopStart;
        }
        else
        {
            StopNow();
        }
    }

    /// <summary>
    /// Sets the volume only when it changes, so a player that sets the volume itself keeps it.
    /// </summary>
    private void ApplyVolume()
    {
        float volume = m_Fade * (Renpy.IsInitialized() && Renpy.Preferences != null ? Renpy.Preferences.GetPreference(PreferenceType.MusicVolume) : 1f);
        if (!Mathf.Approximately(volume, m_AppliedVolume))
        {
            Source.volume = volume;
            m_AppliedVolume = volume;
        }
    }

    private static float Seconds(string text)
    {
        float value;
        // Invariant culture, so "1.5" reads the same in every locale; null or text that does not
        // parse gives 0.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
    }

    /// <summary>
    /// Saves what plays; loading starts it again from its start point.
    /// </summary>
    public void Save(Stream stream, IFormatter formatter)
    {
        bool playing = m_Source != null && m_Source.clip != null;
        // Only the instruction text is saved, not the position; an empty string stands for
        // silence.
        formatter.Serialize(stream, playing ? m_Playing.instruction ?? string.Empty : string.Empty);
    }

    public void Load(Stream stream, IFormatter formatter)
    {
        var instruction = (string)formatter.Deserialize(stream);
        // Stops at once first, so loading a save made in silence also ends the current music; a
        // saved track then restarts without fades, in NullContext.Null.
        OnStop(0f, true);
        if (!string.IsNullOrEmpty(instruction))
        {
            OnPlay(RenpyAudioData.CreateAudioData(instruction), NullContext.Null, 0f, 0f);
        }
    }
}
