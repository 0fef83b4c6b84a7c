// Stand-in for the Unity engine (UnityEngine): Time, Random, Screen, Cursor, Application, QualitySettings, Debug, for running the mod outside the game.
using System;

namespace UnityEngine
{
    /// <summary>Game time, advanced by the host's frame loop (StubHost.Engine.Frame).</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>Seedable random numbers (InitState), as the host's tests need them repeatable.</summary>
    public static class Random
    {
        static System.Random rng = new System.Random(0);

        public static void InitState(int seed) => rng = new System.Random(seed);

        /// <summary>Between 0 and 1, both included.</summary>
        public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double a = rng.NextDouble() * Math.PI * 2, r = Math.Sqrt(rng.NextDouble());
                return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r));
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3((float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    /// <summary>Screen size; the host sets it (StubHost.Engine.SetScreen) and the mod may change it.</summary>
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }

    /// <summary>Quality settings: plain values that the mod reads and may change.</summary>
    public static class QualitySettings
    {
        public static string[] names { get; } = { "Low", "Medium", "High" };
        public static int GetQualityLevel() => level;
        static int level = 2;
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 100f;
        public static int shadowCascades { get; set; } = 4;
        public static int pixelLightCount { get; set; } = 4;
    }

    /// <summary>Named by the mod (a using alias); it calls nothing on it.</summary>
    public static class Debug
    {
    }
}
