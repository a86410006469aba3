// Replacement for the outside library UnityPS (written from its callers): the game-wide pause flag and the pause-aware waits.
using System;
using UnityEngine;

namespace UnityPS
{
    public static class PauseManager
    {
        public static bool Paused { get; set; }
        public static bool IsPaused => Paused;
    }

    // Waits waitTime seconds of unpaused game time. The timer starts at the first check after the previous wait
    // ended (or after a frame without a check, or when CoroutineManager sees it yielded), so one instance can be
    // yielded again (with a new waitTime).
    public class WaitForSecondsAndPause : CustomYieldInstruction
    {
        float m_Elapsed;
        int m_LastFrame = -1;

        public float waitTime { get; set; }

        public WaitForSecondsAndPause(float time) { waitTime = time; }

        // Adds this frame's unpaused time; true (and the timer rewound) once waitTime is reached.
        protected bool TimeUp()
        {
            if (m_LastFrame < 0 || Time.frameCount - m_LastFrame > 1) m_Elapsed = 0f;
            else if (m_LastFrame != Time.frameCount && !PauseManager.Paused) m_Elapsed += Time.deltaTime;
            m_LastFrame = Time.frameCount;
            bool up = m_Elapsed >= waitTime - 1e-6f;
            if (up) Reset();
            return up;
        }

        public override bool keepWaiting => !TimeUp();

        public override void Reset() { m_LastFrame = -1; }
    }

    // Ends after waitTime seconds of unpaused time, or earlier when the predicate is true while the game is not paused.
    public class WaitForSecondsOrInputAndPause : WaitForSecondsAndPause
    {
        readonly Func<bool> m_Input;

        public WaitForSecondsOrInputAndPause(float time, Func<bool> input) : base(time) { m_Input = input; }

        public override bool keepWaiting
        {
            get
            {
                if (!PauseManager.Paused && m_Input()) { Reset(); return false; }
                return !TimeUp();
            }
        }
    }

    // Ends when the predicate is true while the game is not paused.
    public class WaitForInputAndPause : CustomYieldInstruction
    {
        readonly Func<bool> m_Input;

        public WaitForInputAndPause(Func<bool> input) { m_Input = input; }

        public override bool keepWaiting => PauseManager.Paused || !m_Input();
    }
}
