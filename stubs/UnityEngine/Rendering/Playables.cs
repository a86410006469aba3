// Stand-in for the Unity engine (not the real engine): UnityEngine.Playables.PlayableDirector as a timer on the game clock.
namespace UnityEngine.Playables
{
    // Plays nothing; time runs from 0 and holds at duration. duration stands for the timeline asset's length (the host sets it).
    public class PlayableDirector : Behaviour
    {
        double m_Time;
        float m_Clock;
        bool m_Playing;

        public double duration { get; set; }

        public double time
        {
            get { Advance(); return m_Time; }
            set { Advance(); m_Time = value; }
        }

        public void Play() { Advance(); m_Playing = true; }
        public void Pause() { Advance(); m_Playing = false; }
        public void Stop() { Advance(); m_Playing = false; m_Time = 0; }

        void Advance()
        {
            float now = Time.time;
            if (m_Playing) m_Time = System.Math.Min(duration, m_Time + (now - m_Clock));
            m_Clock = now;
        }
    }
}
