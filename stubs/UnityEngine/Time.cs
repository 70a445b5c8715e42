// Stand-in for UnityEngine's Time (the engine can't be had here): the clock that the stand-in loop advances.
namespace UnityEngine
{
    public static class Time
    {
        private static float deltaTimeValue;

        internal static bool inFixedStep;

        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;

        // Inside FixedUpdate the frame's delta is the fixed step, as in the engine.
        public static float deltaTime
        {
            get => inFixedStep ? fixedDeltaTime * timeScale : deltaTimeValue;
            internal set => deltaTimeValue = value;
        }

        internal static void ResetClock()
        {
            time = fixedTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            deltaTimeValue = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }
}
