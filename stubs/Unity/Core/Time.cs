// Stand-in for Unity's UnityEngine.Time: the clock that EngineHost.RunFrame advances.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static float scale = 1f;
        // The running game time, in a double: a float sum stops moving once a slow-motion frame is
        // below half its step (past ~512 s at a time scale of 0.001).
        internal static double running;

        public static float time { get { return (float)running; } }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        public static float timeScale
        {
            get { return scale; }
            set { scale = value < 0f ? 0f : value; }
        }
    }
}
