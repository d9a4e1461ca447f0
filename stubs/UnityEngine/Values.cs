// Stand-in for the Unity engine (not the engine itself): value types, maths, time, randomness and
// logging, only as far as the add-on uses them. Log lines go to the console and to Debug.Lines.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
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
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public class Texture : Object
    {
    }

    /// <summary>Nothing is drawn, so the pixels set are not kept.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class Transform : Component
    {
    }

    public class RectTransform : Transform
    {
        public Rect rect;
    }

    public static class Time
    {
        /// <summary>Seconds since the game started; the host's frame step moves it on.</summary>
        public static float time { get; set; }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();

        public static float value => (float)source.NextDouble();

        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }

    public static class Debug
    {
        /// <summary>Host side: every line logged so far.</summary>
        public static readonly List<string> Lines = new List<string>();

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);

        private static void Write(string level, object message)
        {
            string line = level + message;
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
