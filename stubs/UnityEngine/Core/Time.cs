// Stand-in for the Unity engine (not the real engine): Time, a virtual clock advanced by EngineHost.Frame.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time, s_Unscaled;
        static float s_TimeScale = 1f;

        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = value < 0f ? 0f : value; }
        public static int frameCount { get; private set; }
        /// <summary>
        /// Returns the virtual unscaled clock that Advance moves forward, not the wall-clock time
        /// since startup that Unity gives.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Unscaled;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * s_TimeScale;
            s_Unscaled += dt;
            s_Time += deltaTime;
        }

        internal static void Reset()
        {
            s_Time = s_Unscaled = 0;
            deltaTime = unscaledDeltaTime = 0f;
            s_TimeScale = 1f;
            frameCount = 0;
        }
    }
}
