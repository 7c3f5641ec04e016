/*
 * Stand-in for the Unity engine's math and input value types: Mathf (with Unity's rounding and
 * its relative Approximately), Vector2, Vector3, Rect, Color, Color32, and the key codes,
 * modifiers and IMGUI Event the UI and UI Toolkit events are built from.
 */
using System;

namespace UnityEngine
{
    /// <summary>Float math as Unity gives it.</summary>
    public static class Mathf
    {
        /// <summary>True when the two differ by less than a relative epsilon.</summary>
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }

        /// <summary>The absolute value.</summary>
        public static float Abs(float f) => Math.Abs(f);

        /// <summary><paramref name="value"/> kept within [min, max].</summary>
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        /// <summary>e raised to <paramref name="power"/>.</summary>
        public static float Exp(float power) => (float)Math.Exp(power);

        /// <summary>From a to b by t, t kept within [0, 1].</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);

        /// <summary>The larger.</summary>
        public static float Max(float a, float b) => a > b ? a : b;

        /// <summary>The larger.</summary>
        public static int Max(int a, int b) => a > b ? a : b;

        /// <summary>The smaller.</summary>
        public static float Min(float a, float b) => a < b ? a : b;

        /// <summary>Rounded to the nearest int, halves to even.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    /// <summary>A 2D vector.</summary>
    public struct Vector2
    {
        /// <summary>The components.</summary>
        public float x, y;

        /// <summary>Makes a vector.</summary>
        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>(0, 0).</summary>
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    /// <summary>A 3D vector.</summary>
    public struct Vector3
    {
        /// <summary>The components.</summary>
        public float x, y, z;
    }

    /// <summary>A rectangle by position and size.</summary>
    public struct Rect
    {
        /// <summary>Makes a rectangle.</summary>
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        /// <summary>The left edge.</summary>
        public float x { get; set; }

        /// <summary>The top edge.</summary>
        public float y { get; set; }

        /// <summary>The width.</summary>
        public float width { get; set; }

        /// <summary>The height.</summary>
        public float height { get; set; }

        /// <summary>The left edge.</summary>
        public float xMin => x;

        /// <summary>The right edge.</summary>
        public float xMax => x + width;
    }

    /// <summary>A colour with float channels from 0 to 1.</summary>
    public struct Color
    {
        /// <summary>The channels.</summary>
        public float r, g, b, a;

        /// <summary>Makes a colour.</summary>
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>The byte colour as floats.</summary>
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    /// <summary>A colour with byte channels.</summary>
    public struct Color32
    {
        /// <summary>The channels.</summary>
        public byte r, g, b, a;

        /// <summary>Makes a colour.</summary>
        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>From a to b by t, t kept within [0, 1].</summary>
        public static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            t = Mathf.Clamp(t, 0f, 1f);
            return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t),
                               (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
        }
    }

    /// <summary>Keyboard keys, with Unity's numbers.</summary>
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        Plus = 43,
        Minus = 45,
        Alpha0 = 48,
        Equals = 61,
        Keypad0 = 256,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        F2 = 283
    }

    /// <summary>Modifier keys held with a key or mouse event.</summary>
    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Control = 2
    }

    /// <summary>IMGUI event kinds.</summary>
    public enum EventType
    {
        ScrollWheel = 6
    }

    /// <summary>An IMGUI input event, used to build UI Toolkit events.</summary>
    public class Event
    {
        /// <summary>The kind of event.</summary>
        public EventType type { get; set; }

        /// <summary>The wheel or mouse movement.</summary>
        public Vector2 delta { get; set; }
    }
}
