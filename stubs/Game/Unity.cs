// Stand-in for the parts of UnityEngine that the mod calls (not Unity): plain value types, and
// input and drawing that only record what the host sets and what is drawn (see UIHost).
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#}, {height:0.#})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public class Object
    {
        public string name;
    }

    /// <summary>Textures are blank: nothing is rendered.</summary>
    public class Texture2D : Object { }

    public enum EventType { MouseDown, MouseUp, MouseDrag, ScrollWheel, Repaint, Used }

    /// <summary>The event of the current frame, as the host sets it.</summary>
    public class Event
    {
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        public int button;
        public Vector2 delta;
        public void Use() => type = EventType.Used;
    }

    /// <summary>Button state as the host holds it.</summary>
    public static class Input
    {
        public static bool[] buttons = new bool[3];
        public static bool GetMouseButton(int button) => buttons[button];
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static void DrawTexture(Rect rect, Texture2D texture) => Verse.UIHost.Record("texture", rect, texture?.name);
    }
}
