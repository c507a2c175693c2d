// Stand-in for the Unity engine: Time. Game time advances a fixed 1/30 s per frame (times timeScale).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal const float FrameStep = 1f / 30f;
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        static float scale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        internal static float levelLoadTime;

        public static float timeScale
        {
            get { return scale; }
            set { scale = value < 0f ? 0f : value; }
        }

        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        internal static void Reset()
        {
            time = 0f; deltaTime = 0f; unscaledTime = 0f; unscaledDeltaTime = 0f;
            frameCount = 0; levelLoadTime = 0f; scale = 1f; fixedDeltaTime = 0.02f;
        }

        internal static void Advance(double clock)
        {
            frameCount++;
            // The unscaled values also step by the fixed 1/30 s here, while in Unity they follow
            // the real time between frames.
            unscaledDeltaTime = FrameStep;
            unscaledTime += FrameStep;
            deltaTime = FrameStep * scale;
            time = (float)clock;
        }
    }
}
