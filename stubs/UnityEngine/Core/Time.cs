// Stand-in for the Unity engine's Time (not Unity itself), driven by UnityHost's frame loop.
namespace UnityEngine
{
    public static class Time
    {
        internal static float frameTime, fixedTime, frameDelta, unscaledFrameTime, unscaledFrameDelta;
        internal static bool inFixedStep;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float time => inFixedStep ? fixedTime : frameTime;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float unscaledTime => unscaledFrameTime;
        public static float unscaledDeltaTime => unscaledFrameDelta;
        public static int frameCount { get; internal set; }
    }
}
