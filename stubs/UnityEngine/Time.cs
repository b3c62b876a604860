// Stand-in for UnityEngine (Unity engine): Time, driven by EngineLoop.RunFrame (simulated clock, realtime included). Only what the mod, the host and the tests use.
namespace UnityEngine
{
    public static class Time
    {
        private static double s_Time, s_FixedTime, s_Unscaled;
        private static float s_DeltaTime;

        public static float time => (float)timeAsDouble;

        public static double timeAsDouble => inFixedTimeStep ? s_FixedTime : s_Time;

        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : s_DeltaTime;

        public static float fixedTime => (float)s_FixedTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float unscaledTime => (float)s_Unscaled;

        /// <summary>
        /// Adds up the simulated frame deltas, just as unscaledTime does, and reads no real clock
        /// as Unity does. So it stays fixed for the length of a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Unscaled;

        public static int frameCount { get; private set; }

        public static bool inFixedTimeStep { get; private set; }

        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame(float deltaTime)
        {
            frameCount++;
            s_Unscaled += deltaTime;
            s_DeltaTime = deltaTime * timeScale;
            s_Time += s_DeltaTime;
        }

        internal static bool BeginFixedStep()
        {
            if (fixedDeltaTime <= 0f || s_FixedTime + fixedDeltaTime > s_Time + 1e-6)
                return false;
            s_FixedTime += fixedDeltaTime;
            inFixedTimeStep = true;
            return true;
        }

        internal static void EndFixedStep() => inFixedTimeStep = false;

        internal static void Reset()
        {
            s_Time = s_FixedTime = s_Unscaled = 0;
            s_DeltaTime = 0f;
            frameCount = 0;
            inFixedTimeStep = false;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
