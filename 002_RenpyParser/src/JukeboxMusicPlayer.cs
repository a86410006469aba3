/*
 * Wraps a MusicSource for the jukebox. Play resets the counters and starts the track's audio data,
 * Update samples the playback position while audio plays, and the other members forward to the
 * source.
 */
using UnityEngine;
using RenPyParser.AssetManagement;
using RenPyParser;
using SimpleExpressionEngine;

public class JukeboxMusicPlayer : MonoBehaviour
{
    private float m_PlayTime;
    private int m_LoopsCompleted;

    /// <summary>
    /// Forwards to musicSource, which must be assigned before this is set.
    /// </summary>
    public IResources Resources
    {
        get { return musicSource.Resources; }
        set { musicSource.Resources = value; }
    }

    public MusicSource musicSource;

    private JukeBoxTrackListInfo.TrackInfo m_TrackInfo;
    private bool m_LoopCurrentTrack;

    public bool IsPlaying {
        get { return musicSource.IsPlaying; }
    }

    public void Awake() {
        m_PlayTime = 0;
        m_LoopsCompleted = 0;
    }

    public void Update() {
        if(!musicSource.IsPlaying || m_TrackInfo == null) {
            return;
        }
        
        m_PlayTime = musicSource.Pos;
    }

    public void Play(JukeBoxTrackListInfo.TrackInfo trackInfo) {
        m_TrackInfo = trackInfo;
        
        m_PlayTime = 0;
        m_LoopsCompleted = 0;

        musicSource.OnPlay(trackInfo.PlayAudioData, SimpleExpressionEngine.NullContext.Null, 0, 0, -1);
    }

    public void Stop() {
        musicSource.OnStop(0, true);
        m_PlayTime = 0;
    }

    /// <summary>
    /// Returns the position last sampled in Update; Play and Stop reset it to 0, and it holds its
    /// value while paused.
    /// </summary>
    public float GetPosIncludingLoops() {
        return m_PlayTime;
    }

    public void Pause(bool paused) {
        musicSource.Pause(paused);
    }

    public void SetLooping(bool looping) {
        m_LoopCurrentTrack = looping;
        musicSource.IsJukeboxLooping = looping;
    }
}
