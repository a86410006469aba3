/*
 * Runs jukebox playback over two playlists: AllTracks, rebuilt from TrackListInfo in Start, and a
 * custom playlist that is saved as track ids. m_CurrentTrack picks a playlist and position, with
 * -1 meaning none; the public controls change it and m_PlayerState, then forward to
 * JukeboxMusicPlayer. Each frame, Update fades the volume near a track's end, notices when the
 * source has stopped on its own and moves to the next unlocked track or stops, and adds to the
 * total play time. OnEnable must run before playback, because it gives the music player the
 * resources it loads from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RenpyParser;
using UnityEngine;

public class JukeboxPlayer : MonoBehaviour, IListenToPreferences {
    public enum PlayerState
    {
        Stopped = 0,
        Playing,
        Paused
    }

    public enum Playlist
    {
        AllTracks = 0,
        CustomPlaylist
    }

    /// <summary>
    /// This is a struct, so GetCurrentTrack hands out a copy that does not follow later changes.
    /// </summary>
    public struct CurrentTrack
    {
        public const int k_InvalidTrack = -1;
        public Playlist Playlist;
        public int Position;

        public bool CurrentTrackValid() {
            return Position != k_InvalidTrack;
        }
    }

    /// <summary>
    /// Sized from the last enum value, which gives 2; this only holds while CustomPlaylist remains
    /// the last member.
    /// </summary>
    public const int k_PlaylistTypeCount = (int)Playlist.CustomPlaylist + 1;

    public JukeBoxTrackListInfo TrackListInfo;

    JukeboxResources m_JukeBoxResources;
    JukeboxMusicPlayer m_MusicPlayer;
    AudioSource[] m_AudioSources;
    /// <summary>
    /// Entries stay null until GetPlaylist creates them.
    /// </summary>
    List<JukeBoxTrackListInfo.TrackInfo>[] m_Playlists = new List<JukeBoxTrackListInfo.TrackInfo>[k_PlaylistTypeCount];

    CurrentTrack m_CurrentTrack;
    PlayerState m_PlayerState;

    float m_AudioSourceVolume = 1f;
    /// <summary>
    /// Fade multiplier from 0 to 1, applied on top of m_AudioSourceVolume.
    /// </summary>
    float m_FadeProgress = 1.0f;
    bool m_LoopCurrentTrack;
    // This exists to stop flicker issues around pausing and resuming a quick looping track
    // Ie it will pause, resume, then be informed that the sound source has stopped playing before it has been 
    // updated by the unity audio system
    bool m_MusicSourceResumed = false;

    public bool LoopCurrentTrack {
        get { return m_LoopCurrentTrack; }
    }

    public PlayerState GetPlayerState() {
        return m_PlayerState;
    }

    public CurrentTrack GetCurrentTrack() {
        return m_CurrentTrack;
    }

    public float GetCurrentTrackProgress() {
        return m_MusicPlayer.GetPosIncludingLoops();
    }

    /// <summary>
    /// Returns null when no track is selected or the position is past the end of its playlist.
    /// </summary>
    public JukeBoxTrackListInfo.TrackInfo GetCurrentTrackEntry() {
        if(!m_CurrentTrack.CurrentTrackValid()) {
            return null;
        }

        List<JukeBoxTrackListInfo.TrackInfo> playlist = GetPlaylist(m_CurrentTrack.Playlist);
        if(m_CurrentTrack.Position >= playlist.Count) {
            return null;
        }

        return playlist[m_CurrentTrack.Position];
    }

    /// <summary>
    /// Creates the list on first use, so this never returns null.
    /// </summary>
    public List<JukeBoxTrackListInfo.TrackInfo> GetPlaylist(Playlist playlist) {

        if (m_Playlists[(int)playlist] == null) {
            m_Playlists[(int)playlist] = new List<JukeBoxTrackListInfo.TrackInfo>();
        }

        return m_Playlists[(int)playlist];
    }

    public int GetPlaylistLength(Playlist playlist) {
        return GetPlaylist(playlist).Count;
    }

    /// <summary>
    /// Starts at AllTracks position 0 when nothing is selected, and wraps to 0 when the position is
    /// past the end, such as position 3 in a 3-track playlist; lock state is not checked here.
    /// </summary>
    public void Play() {
        if (!m_CurrentTrack.CurrentTrackValid()) {
            m_CurrentTrack.Playlist = Playlist.AllTracks;
            m_CurrentTrack.Position = 0;
        } else if(m_CurrentTrack.Position >= GetPlaylistLength(m_CurrentTrack.Playlist)) {
            m_CurrentTrack.Position = 0;
        }

        Play(m_CurrentTrack.Position, m_CurrentTrack.Playlist);
    }

    /// <summary>
    /// Stops first so the previous track ends before the position changes; the state becomes
    /// Playing before the source starts.
    /// </summary>
    public void Play(int index, Playlist playlist) {
        Stop();
        m_CurrentTrack.Playlist = playlist;
        m_CurrentTrack.Position = index;

        m_PlayerState = PlayerState.Playing;
        StartAudioSource(GetCurrentTrackEntry());
    }

    public void SetLooping(bool looping) {
        m_LoopCurrentTrack = looping;
        m_MusicPlayer.SetLooping(looping);
    }

    /// <summary>
    /// Toggles between Playing and Paused and ignores Stopped. Resuming sets m_MusicSourceResumed
    /// so that Update's end-of-track check skips the source this frame, before it reports playing
    /// again.
    /// </summary>
    public void Pause() {
        if (m_PlayerState == PlayerState.Paused) {
            m_MusicSourceResumed = true;
            m_MusicPlayer.Pause(false);
            m_PlayerState = PlayerState.Playing;
        } else if(m_PlayerState == PlayerState.Playing) {
            m_MusicPlayer.Pause(true);
            m_PlayerState = PlayerState.Paused;
        }
    }

    public void Stop() {
        StopAudioSource();
        m_PlayerState = PlayerState.Stopped;
    }

    public void SkipForward() {
        // Read before Stop, which always sets Stopped; a player that was playing or paused then
        // plays the new track.
        bool stopped = m_PlayerState == PlayerState.Stopped? true: false;
        Stop();

        AdvanceCurrentTrack(true);

        if (!stopped) {
            Play();
        }
    }

    public void SkipBackward() {
        bool stopped = m_PlayerState == PlayerState.Stopped ? true : false;
        Stop();

        // Moves to the previous unlocked track, wrapping past position 0 to the end.
        StepBackCurrentTrack(true);

        if (!stopped) {
            Play();
        }
    }

    public void Awake() {
        m_MusicPlayer = GetComponent<JukeboxMusicPlayer>();
        m_AudioSources = GetComponents<AudioSource>();
        // The struct's default Position of 0 would look valid, so it starts out invalid.
        m_CurrentTrack.Position = CurrentTrack.k_InvalidTrack;
    }

    /// <summary>
    /// When Renpy is initialized, registers for preference changes and applies the current music
    /// volume at once.
    /// </summary>
    public void Start() {
        PopulateTracklisting();
        if (Renpy.IsInitialized() && Renpy.Preferences != null) {
            Renpy.Preferences.AddListener(this);
            PreferenceChanged(PreferenceType.MusicVolume, Renpy.Preferences.GetPreference(PreferenceType.MusicVolume));
        }
    }

    public void PreferenceChanged(PreferenceType pref, float value) {
        if(pref != PreferenceType.MusicVolume) {
            return;
        }

        foreach (AudioSource source in m_AudioSources) {
            // Keeps any fade in effect: a fade of 0.5 with a preference of 0.8 sets the volume to
            // 0.4.
            source.volume = (m_FadeProgress * value);
        }
        m_AudioSourceVolume = value;
    }

    public void OnEnable() {
        // Creates a fresh resources object on each enable; OnDisable unloads its bundles and drops
        // it.
        m_JukeBoxResources = new JukeboxResources();
        m_JukeBoxResources.Init("");

        m_MusicPlayer.Resources = m_JukeBoxResources;
    }

    public void OnDisable() {
        m_MusicPlayer.Resources = null;
        m_JukeBoxResources.UnloadAll();
        m_JukeBoxResources = null;
    }

    void Update() {
        if (m_CurrentTrack.CurrentTrackValid()) {
            if (m_PlayerState != PlayerState.Stopped) {
                HandleFadeOut();
            }

            // Check for track ending
            if (!m_MusicSourceResumed && m_PlayerState == PlayerState.Playing && !m_MusicPlayer.IsPlaying) {
                // A looping track replays the same position; otherwise the search wraps, so it
                // fails only when the playlist has no unlocked track.
                bool shouldPlayNext = true;
                if (!m_LoopCurrentTrack) {
                    shouldPlayNext = AdvanceCurrentTrack(true);
                }

                if (shouldPlayNext) {
                    Play(m_CurrentTrack.Position, m_CurrentTrack.Playlist);
                } else {
                    m_PlayerState = PlayerState.Stopped;
                    // Clearing the position makes Update skip all checks until something is played
                    // again.
                    m_CurrentTrack.Position = CurrentTrack.k_InvalidTrack;
                }
            }

            if (m_MusicPlayer.IsPlaying && m_PlayerState == PlayerState.Playing) {
                // Track the total jukebox play time
                UnlockSystem.Instance.AddTotalJukeboxPlayTime(Time.deltaTime);
            }
        }

        // Cleared every frame, so a resume suppresses the end-of-track check for only one frame.
        m_MusicSourceResumed = false;
    }

    /// <summary>
    /// Writes the custom playlist as a uint array of TrackId values, in order and including
    /// duplicates.
    /// </summary>
    public void SaveLauncher(Stream stream, IFormatter formatter) {
        List<JukeBoxTrackListInfo.TrackInfo> playlistInfo = GetPlaylist(Playlist.CustomPlaylist);
        uint[] allowlist = new uint[playlistInfo.Count];

        for(int i =0; i < playlistInfo.Count; ++i) {
            allowlist[i] = playlistInfo[i].TrackId;
        }

        formatter.Serialize(stream, allowlist);
    }

    public void LoadLauncher(Stream stream, IFormatter formatter) {
        // Cleared first, so a failed read leaves only the tracks added before the failure.
        GetPlaylist(Playlist.CustomPlaylist).Clear();

        try {
            uint[] allowlist = (uint[])formatter.Deserialize(stream);
            for(int i = 0; i < allowlist.Length; ++i) {
                uint traceId = allowlist[i];

                // Takes the first track with a matching id and refreshes its lock state; ids with
                // no match are dropped.
                for(int t = 0; t < TrackListInfo.TrackList.Length; ++t) {
                    JukeBoxTrackListInfo.TrackInfo trackInfo = TrackListInfo.TrackList[t];
                    if(trackInfo.TrackId == traceId) {
                        trackInfo.UpdateTrackLockState();
                        AddTrackListingEntryToPlaylist(trackInfo, Playlist.CustomPlaylist);
                        break;
                    }
                }
            }
        } catch(Exception ex) {
            Debug.LogWarning(string.Format("Couldn't load custom playlist for Jukebox from save {0}", ex));
        }
    }

    private void PopulateTracklisting() {
        JukeBoxTrackListInfo.TrackInfo[] trackList = TrackListInfo.TrackList;

        // Rebuilt in asset order with fresh lock states, so repeated calls do not duplicate
        // entries.
        GetPlaylist(Playlist.AllTracks).Clear();

        // Go through and set up the tracking via the id (There are probably more efficient ways on the app side in how data is traccked)
        for (int i = 0; i < trackList.Length; ++i) {
            JukeBoxTrackListInfo.TrackInfo trackInfo = trackList[i];
            trackInfo.UpdateTrackLockState();
            AddTrackListingEntryToPlaylist(trackInfo, Playlist.AllTracks);
        }
    }

    private void AddTrackListingEntryToPlaylist(JukeBoxTrackListInfo.TrackInfo trackInfo, Playlist playlist) {
        GetPlaylist(playlist).Add(trackInfo);
    }

    public void AddToCustomPlaylist(JukeBoxTrackListInfo.TrackInfo trackInfo) {
        AddTrackListingEntryToPlaylist(trackInfo, Playlist.CustomPlaylist);
    }

    public void RemoveFromCustomPlaylist(int index) {
        List<JukeBoxTrackListInfo.TrackInfo> playlist = GetPlaylist(Playlist.CustomPlaylist);
        // An index of -1, or one past the end, is ignored.
        if (index == -1 || index >= playlist.Count) {
            return;
        }

        if(m_CurrentTrack.Playlist == Playlist.CustomPlaylist) {
            if(m_CurrentTrack.Position == index) {
                // Stop playing and reset position as the track we're playing has been removed
                Stop();
                m_CurrentTrack.Position = CurrentTrack.k_InvalidTrack;
            } else if(m_CurrentTrack.Position >= index) {
                // Need to decrement the position as the index has shifted down
                --m_CurrentTrack.Position;
            }
        }

        playlist.RemoveAt(index);
    }

    /// <summary>
    /// Scales the volume by the time left. With Length 120, TrackFadeout 5 and position 117, twd is
    /// 3, so fade progress is 0.6 and the volume is 0.6 times the preference.
    /// </summary>
    void HandleFadeOut() {
        // Manual fade out on each playing track
        if (m_MusicPlayer.IsPlaying && m_CurrentTrack.CurrentTrackValid()) {
            JukeBoxTrackListInfo.TrackInfo trackInfo = GetCurrentTrackEntry();

            // By default if we have a track then we're in a normal fade out
            float fadeOutDuration = trackInfo.TrackFadeout;
            float workingPos = m_MusicPlayer.GetPosIncludingLoops();
            float twd = trackInfo.Length - workingPos;
            float fulllvolume = m_AudioSourceVolume;
            if (twd < fadeOutDuration) {
                m_FadeProgress = twd / fadeOutDuration;
                fulllvolume = m_FadeProgress * m_AudioSourceVolume;
            } else {
                m_FadeProgress = 1;
            }

            // Update the audiosources
            for (int i = 0; i < m_AudioSources.Length; ++i) {
                m_AudioSources[i].volume = fulllvolume;
            }
        }
    }

    void StartAudioSource(JukeBoxTrackListInfo.TrackInfo trackInfo ) {
        m_MusicPlayer.Play(trackInfo);
    }

    void StopAudioSource() {
        if (m_MusicPlayer.IsPlaying) {
            m_MusicPlayer.Stop();
        }
    }

    /// <summary>
    /// Steps forward until it finds an unlocked entry, wrapping with a modulo; for example, length
    /// 4 at position 3 moves to 0. The steps bound ends the search after one full pass, and an
    /// empty playlist returns false at once without a modulo by zero. Without wrap, it returns
    /// false at the last entry and leaves Position where the search stopped.
    /// </summary>
    bool AdvanceCurrentTrack(bool wrap) {
        int length = GetPlaylistLength(m_CurrentTrack.Playlist);
        int steps = 0;

        for(;;) {
            if (steps++ >= length || (!wrap && ( m_CurrentTrack.Position + 1 ) >= length)) {
                return false;
            }

            m_CurrentTrack.Position = (m_CurrentTrack.Position + 1) % length;

            if(GetPlaylist(m_CurrentTrack.Playlist)[m_CurrentTrack.Position].Unlocked) {
                break;
            }
        }

        return true;
    }

    /// <summary>
    /// Works like AdvanceCurrentTrack but backward: position 0 wraps to length - 1, and without
    /// wrap it returns false at position 0.
    /// </summary>
    public bool StepBackCurrentTrack(bool wrap) {
        int length = GetPlaylistLength(m_CurrentTrack.Playlist);
        int steps = 0;

        for(;;) {
            if (steps++ >= length || (!wrap && m_CurrentTrack.Position <= 0)) {
                return false;
            }

            if (m_CurrentTrack.Position <= 0) {
                m_CurrentTrack.Position = length - 1;
            } else {
                --m_CurrentTrack.Position;
            }

            if(GetPlaylist(m_CurrentTrack.Playlist)[m_CurrentTrack.Position].Unlocked) {
                break;
            }
        }

        return true;
    }
}
