// Stand-in for the Unity engine (not the real engine): AudioClip as data and AudioSource as a timer on the game clock (no sound is made).
namespace UnityEngine
{
    public class AudioClip : Object
    {
        AudioClip() { }

        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };

        // Length read from a WAV header when the file is one; anything else (or a missing file) is 0 seconds long.
        internal static AudioClip FromBytes(string name, byte[] data)
        {
            var clip = new AudioClip { name = name };
            if (data != null && data.Length >= 12 && System.Text.Encoding.ASCII.GetString(data, 0, 4) == "RIFF")
            {
                int byteRate = 0;
                for (int p = 12; p + 8 <= data.Length;)
                {
                    string id = System.Text.Encoding.ASCII.GetString(data, p, 4);
                    int size = System.BitConverter.ToInt32(data, p + 4);
                    if (id == "fmt " && p + 20 <= data.Length) byteRate = System.BitConverter.ToInt32(data, p + 16);
                    if (id == "data" && byteRate > 0) { clip.length = (float)size / byteRate; break; }
                    p += 8 + size + (size & 1);
                }
            }
            return clip;
        }
    }

    // time advances with the game clock while playing; without loop, playback stops (time back to 0) once a frame passes the clip's end.
    public class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        float m_Time, m_Clock;
        bool m_Playing, m_Paused;

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }

        public AudioClip clip
        {
            get => m_Clip;
            set { Advance(); m_Clip = value; }
        }

        public float time
        {
            get { Advance(); return m_Time; }
            set { Advance(); m_Time = value; }
        }

        public bool isPlaying { get { Advance(); return m_Playing && !m_Paused; } }

        public void Play()
        {
            Advance();
            if (m_Clip == null) return;
            m_Playing = true;
            m_Paused = false;
            m_Time = 0f;
        }

        public void Stop()
        {
            Advance();
            m_Playing = false;
            m_Paused = false;
            m_Time = 0f;
        }

        public void Pause() { Advance(); m_Paused = true; }
        public void UnPause() { Advance(); m_Paused = false; }

        void Advance()
        {
            float now = Time.time;
            if (m_Playing && !m_Paused && m_Clip != null && now > m_Clock)
            {
                m_Time += now - m_Clock;
                float length = m_Clip.length;
                if (m_Time >= length)
                {
                    if (!loop) { m_Playing = false; m_Time = 0f; }
                    else m_Time = length > 0f ? m_Time % length : 0f;
                }
            }
            m_Clock = now;
        }
    }
}
