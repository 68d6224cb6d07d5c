// Stand-in for the Unity engine: Vector2, Vector3, Color, Rect, Mathf, Random, Time and Debug logging.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    [Serializable]
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    [Serializable]
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new Color(1f, 0f, 0f, 1f);

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color yellow => new Color(1f, 0.92f, 0.016f, 1f);
    }

    [Serializable]
    public struct Rect
    {
        internal Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }

        public float y { get; }

        public float width { get; }

        public float height { get; }

        public float xMin => x;

        public float xMax => x + width;

        public float yMin => y;

        public float yMax => y + height;

        internal Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);

        internal bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);

        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float Max(float a, float b) => a > b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;

        public static float Min(float a, float b) => a < b ? a : b;

        public static float Sin(float f) => (float)Math.Sin(f);

        /// Hermite ease between from and to (3t^2 - 2t^3 on a clamped t).
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    /// One seeded generator, so runs repeat (reseeded by EnginePlayer.Reset).
    public static class Random
    {
        private static System.Random generator = new System.Random(12345);

        internal static void Reseed() => generator = new System.Random(12345);

        /// In [0, 1].
        public static float value => (float)generator.NextDouble();

        /// Between min and max, both included.
        public static float Range(float min, float max) => min + (max - min) * value;

        /// From min up to but not including max (min when max is not above it).
        public static int Range(int min, int max) => max <= min ? min : generator.Next(min, max);
    }

    public static class Time
    {
        /// Every simulated frame is the same fixed step.
        public static float deltaTime => EnginePlayer.FrameSeconds;
    }

    /// Unity's numbering: a message shows when its type is at or below the filter.
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3
    }

    public sealed class Logger
    {
        internal Logger()
        {
        }

        public LogType filterLogType { get; set; } = LogType.Log;
    }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new Logger();

        /// The stand-in is a release player, never a development build.
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, "", message);

        public static void LogWarning(object message) => Write(LogType.Warning, "warning: ", message);

        /// <summary>
        /// Internal here, so the program cannot call it, while Unity's Debug.LogError is public.
        /// </summary>
        internal static void LogError(object message) => Write(LogType.Error, "error: ", message);

        private static void Write(LogType type, string prefix, object message)
        {
            if ((int)type <= (int)unityLogger.filterLogType)
            {
                Console.WriteLine(prefix + message);
            }
        }
    }
}
