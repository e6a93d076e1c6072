// Stand-in for the game's screen and input (not the game's code): every frame the host draws the
// open windows, and each widget records what it draws (kind, rect in screen space, text) instead of
// rendering it. The host moves the mouse onto an element found by its text in the last frame,
// presses, drags and releases, and the widget under a left press acts as the game's does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Verse
{
    public static class UIHost
    {
        public static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

        public class Element
        {
            public string kind;
            public Rect rect;
            public Rect clip;
            public string text;
            public bool enabled = true;
            public bool? on;
            public Func<string> tip;
            public bool Visible => clip.Contains(rect.center);
            public override string ToString() =>
                kind + " " + rect + " " + (on == null ? "" : on.Value ? "[x] " : "[ ] ") + text + (enabled ? "" : " (disabled)");
        }

        private struct Group
        {
            public Vector2 origin;
            public Rect clip;
        }

        /// <summary>What the last frame drew.</summary>
        public static List<Element> LastFrame = new List<Element>();
        private static List<Element> drawing = new List<Element>();
        private static readonly Stack<Group> groups = new Stack<Group>();

        /// <summary>The mouse, in screen space.</summary>
        public static Vector2 MousePosition = new Vector2(-1f, -1f);
        private static Window current;
        private static Window input;

        private static Group Top => groups.Count > 0 ? groups.Peek() : new Group { clip = new Rect(0f, 0f, ScreenSize.x, ScreenSize.y) };

        public static Rect ToScreen(Rect local) => new Rect(local.x + Top.origin.x, local.y + Top.origin.y, local.width, local.height);

        public static bool MouseOver(Rect local) =>
            (current == null || current == input) && ToScreen(local).Contains(MousePosition) && Top.clip.Contains(MousePosition);

        /// <summary>A left press on this rect, taken by the first widget under it.</summary>
        public static bool Pressed(Rect local)
        {
            if (Event.current.type != EventType.MouseDown || Event.current.button != 0 || !MouseOver(local)) return false;
            Event.current.Use();
            return true;
        }

        public static Element Record(string kind, Rect local, string text)
        {
            var element = new Element { kind = kind, rect = ToScreen(local), clip = Top.clip, text = text };
            drawing.Add(element);
            return element;
        }

        internal static void ForgetTips(Rect screen) =>
            drawing.RemoveAll(e => e.kind == "tip" && e.rect.x == screen.x && e.rect.y == screen.y && e.rect.width == screen.width && e.rect.height == screen.height);

        public static void BeginGroup(Rect local, Vector2 shift = default)
        {
            var screen = ToScreen(local);
            var clip = Top.clip;
            var x = Math.Max(screen.x, clip.x);
            var y = Math.Max(screen.y, clip.y);
            var newClip = new Rect(x, y, Math.Max(0f, Math.Min(screen.xMax, clip.xMax) - x), Math.Max(0f, Math.Min(screen.yMax, clip.yMax) - y));
            groups.Push(new Group { origin = new Vector2(screen.x - shift.x, screen.y - shift.y), clip = newClip });
        }

        public static void EndGroup() => groups.Pop();

        /// <summary>Draws one frame of every open window with the given event.</summary>
        public static List<Element> Frame(EventType type = EventType.Repaint, float delta = 0f)
        {
            Event.current = new Event { type = type, button = 0, delta = new Vector2(0f, delta) };
            var windows = Verse.Find.WindowStack.Windows.ToList();
            // The top window under the mouse takes the input, unless a window above absorbs the input around it.
            input = null;
            for (int i = windows.Count - 1; i >= 0; i--)
            {
                if (windows[i].windowRect.Contains(MousePosition)) { input = windows[i]; break; }
                if (windows[i].absorbInputAroundWindow) break;
            }
            if (type == EventType.MouseDown && windows.Count > 0 && windows[windows.Count - 1] != input && windows[windows.Count - 1].closeOnClickedOutside)
                windows[windows.Count - 1].Close();
            drawing = new List<Element>();
            foreach (var window in windows)
            {
                if (!window.IsOpen) continue;
                current = window;
                groups.Clear();
                BeginGroup(window.windowRect);
                try { window.WindowOnGUI(); }
                finally { current = null; groups.Clear(); }
            }
            Event.current = new Event { type = EventType.Repaint };
            LastFrame = drawing;
            return LastFrame;
        }

        /// <summary>The element with this text (of this kind, in the row of the element with the text near), in the last frame.</summary>
        public static Element Find(string text, string kind = null, string near = null, int nth = 0)
        {
            IEnumerable<Element> found = LastFrame.Where(e => e.kind != "tip" && (kind == null || e.kind == kind) && (text == null || e.text == text));
            if (near != null)
            {
                var anchor = Find(near);
                found = found.Where(e => e.rect.y < anchor.rect.yMax && e.rect.yMax > anchor.rect.y);
            }
            var list = found.ToList();
            if (list.Count <= nth) throw new InvalidOperationException("Nothing on screen reads \"" + text + "\"" + (kind == null ? "" : " (" + kind + ")") + ":\n" + Screen());
            return list[nth];
        }

        public static bool Shows(string text) => LastFrame.Any(e => e.kind != "tip" && e.text != null && e.text.Contains(text));

        /// <summary>Moves the mouse onto an element (scrolling it into view first) and draws a frame.</summary>
        public static Element MoveTo(string text, string kind = null, string near = null, int nth = 0, float xFraction = 0.5f)
        {
            var element = Find(text, kind, near, nth);
            for (int i = 0; i < 20 && !element.Visible; i++)
            {
                MousePosition = element.clip.center;
                Frame(EventType.ScrollWheel, element.rect.center.y - element.clip.center.y);
                Frame();
                element = Find(text, kind, near, nth);
            }
            MousePosition = new Vector2(element.rect.x + element.rect.width * xFraction, element.rect.center.y);
            Frame();
            return Find(text, kind, near, nth);
        }

        public static void Press()
        {
            Input.buttons[0] = true;
            Frame(EventType.MouseDown);
        }

        public static void Release()
        {
            Input.buttons[0] = false;
            Frame(EventType.MouseUp);
            Frame();
        }

        /// <summary>With the button held, moves onto another element and draws the drag, a frame every few pixels on the way.</summary>
        public static void DragTo(string text, string kind = null, string near = null, int nth = 0)
        {
            var element = Find(text, kind, near, nth);
            var from = MousePosition;
            var to = element.rect.center;
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(to.x - from.x), Math.Abs(to.y - from.y)) / 8f));
            for (int i = 1; i <= steps; i++)
            {
                MousePosition = new Vector2(from.x + (to.x - from.x) * i / steps, from.y + (to.y - from.y) * i / steps);
                Frame(EventType.MouseDrag);
            }
        }

        public static void Click(string text, string kind = null, string near = null, int nth = 0, float xFraction = 0.5f)
        {
            MoveTo(text, kind, near, nth, xFraction);
            Press();
            Release();
        }

        /// <summary>The tooltips under the mouse in the last frame.</summary>
        public static List<string> Tips() =>
            LastFrame.Where(e => e.kind == "tip" && e.rect.Contains(MousePosition) && e.clip.Contains(MousePosition)).Select(e => e.tip()).ToList();

        /// <summary>The last frame as text, one element a line.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var element in LastFrame.Where(e => e.kind != "tip" && (e.kind != "texture" || e.text != null) && e.Visible)) sb.AppendLine(element.ToString());
            return sb.ToString();
        }
    }
}
