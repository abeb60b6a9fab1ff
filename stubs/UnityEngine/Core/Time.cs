// Stand-in for Unity's Time. Every frame advances a fixed step (1/Application.targetFrameRate when that is
// above 0, else 1/60 s), so runs repeat exactly; timeScale scales time and deltaTime, the unscaled values
// ignore it. realtimeSinceStartup is the real clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double timeD, unscaledTimeD;

        public static float time => (float)timeD;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)unscaledTimeD;
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            float step = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60f;
            unscaledDeltaTime = step;
            deltaTime = step * timeScale;
            unscaledTimeD += step;
            timeD += deltaTime;
            frameCount++;
        }

        internal static void ResetClock()
        {
            timeD = unscaledTimeD = 0;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }
}
