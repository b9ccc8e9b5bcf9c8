// Stand-in for UnityEngine core: Time, a fixed step of 1/60 s per frame (real time is simulated too, for reproducible runs).
namespace UnityEngine
{
    public static class Time
    {
        public const float FrameStep = 1f / 60f;
        private static double scaled, unscaled;

        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)scaled;
        public static float unscaledTime => (float)unscaled;
        public static float realtimeSinceStartup => (float)unscaled;
        public static double realtimeSinceStartupAsDouble => unscaled;

        /// <summary>
        /// Time moves only when Advance is called; in Unity it advances by itself every frame.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FrameStep;
            deltaTime = FrameStep * timeScale;
            scaled += deltaTime;
            unscaled += FrameStep;
        }

        internal static void Reset()
        {
            frameCount = 0; deltaTime = unscaledDeltaTime = 0f; scaled = unscaled = 0; timeScale = 1f;
        }
    }
}
