// Stand-in for the game's windows and widgets (not the game's code): they record what they draw
// through UIHost and act on the host's mouse input as the game's do.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static float LineHeight => Font == GameFont.Tiny ? 16f : Font == GameFont.Medium ? 30f : 22f;

        public static float CalcHeight(string text, float width)
        {
            // The wrapped height is estimated at a fixed 7 units of width per character, split
            // only at explicit newlines, unlike the game, which measures the text with the current
            // font's style.
            int perLine = Math.Max(1, (int)(width / 7f));
            return (text ?? "").Split('\n').Sum(line => Math.Max(1, (line.Length + perLine - 1) / perLine)) * LineHeight;
        }
    }

    /// <summary>Sets the font, color or anchor for a block and puts them back after it.</summary>
    public struct TextBlock : IDisposable
    {
        private readonly GameFont font;
        private readonly Color color;
        private readonly TextAnchor anchor;

        public TextBlock(GameFont newFont) : this(newFont, null, null) { }
        public TextBlock(Color newColor) : this(null, newColor, null) { }
        public TextBlock(TextAnchor newAnchor) : this(null, null, newAnchor) { }
        public TextBlock(GameFont newFont, Color newColor) : this(newFont, newColor, null) { }
        public TextBlock(GameFont newFont, TextAnchor newAnchor) : this(newFont, null, newAnchor) { }
        public TextBlock(TextAnchor newAnchor, Color newColor) : this(null, newColor, newAnchor) { }

        private TextBlock(GameFont? newFont, Color? newColor, TextAnchor? newAnchor)
        {
            font = Text.Font;
            color = GUI.color;
            anchor = Text.Anchor;
            if (newFont.HasValue) Text.Font = newFont.Value;
            if (newColor.HasValue) GUI.color = newColor.Value;
            if (newAnchor.HasValue) Text.Anchor = newAnchor.Value;
        }

        public void Dispose()
        {
            Text.Font = font;
            GUI.color = color;
            Text.Anchor = anchor;
        }
    }

    public static class ColorLibrary
    {
        public static readonly Color Gold = new Color(1f, 0.84f, 0f);
        public static readonly Color RedReadable = new Color(1f, 0.4f, 0.4f);
    }

    public static class ColoredText
    {
        public static readonly Color SubtleGrayColor = new Color(0.6f, 0.6f, 0.6f);
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => UIHost.MouseOver(rect);
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip)
        {
            if (!tip.NullOrEmpty()) UIHost.Record("tip", rect, null).tip = () => tip;
        }

        public static void TipRegion(Rect rect, Func<string> textGetter, int uniqueId) => UIHost.Record("tip", rect, null).tip = textGetter;

        public static void TipRegionByKey(Rect rect, string key) => TipRegion(rect, key.Translate());

        public static void ClearTooltipsFrom(Rect rect)
        {
            // Only this frame's tips are drawn so far; the ones on the rect go.
            UIHost.ForgetTips(UIHost.ToScreen(rect));
        }
    }

    public static class TexButton
    {
        public static readonly Texture2D Rename = new Texture2D();
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>
        /// itemPath and reportFailure are ignored: every call gives a new blank texture, or null
        /// for any T that a texture can't be cast to, whereas the game loads the content found at
        /// the path.
        /// </summary>
        public static T Get(string itemPath, bool reportFailure = true) => new Texture2D() as T;
    }

    public static class Widgets
    {
        /// <summary>True while a paintable dropdown's drag is painting its choice across cells.</summary>
        public static bool Painting;

        public class DropdownMenuElement<Payload>
        {
            public FloatMenuOption option;
            public Payload payload;
        }

        public static void Label(Rect rect, string label) => UIHost.Record("label", rect, label);

        public static void Label(Rect rect, ref float curY, string label)
        {
            float height = Text.CalcHeight(label, rect.width);
            Label(new Rect(rect.x, curY, rect.width, height), label);
            curY += height;
        }

        /// <summary>
        /// Draws as a plain Label, unlike the game's LabelFit, which shrinks the font so that the
        /// label fits the rect.
        /// </summary>
        public static void LabelFit(Rect rect, string label) => Label(rect, label);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            UIHost.Record("button", rect, label).enabled = active;
            return active && UIHost.Pressed(rect);
        }

        public static bool ButtonImage(Rect butRect, Texture2D tex, bool doMouseoverSound = true, string tooltip = null)
        {
            UIHost.Record("image", butRect, tooltip);
            TooltipHandler.TipRegion(butRect, tooltip);
            return UIHost.Pressed(butRect);
        }

        /// <summary>
        /// paintable is ignored here, so a drag across several checkboxes toggles only one under
        /// the press and doesn't paint the rest as the game does.
        /// </summary>
        public static void Checkbox(float x, float y, ref bool checkOn, float size = 24f, bool disabled = false, bool paintable = false)
        {
            var rect = new Rect(x, y, size, size);
            var element = UIHost.Record("checkbox", rect, null);
            element.enabled = !disabled;
            if (!disabled && UIHost.Pressed(rect)) checkOn = !checkOn;
            element.on = checkOn;
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled = false)
        {
            var element = UIHost.Record("checkbox", rect, label);
            element.enabled = !disabled;
            if (!disabled && UIHost.Pressed(rect)) checkOn = !checkOn;
            element.on = checkOn;
        }

        public static float HorizontalSlider(Rect rect, float value, float min, float max, string label)
        {
            UIHost.Record("slider", rect, label);
            bool held = Event.current.type == EventType.MouseDrag && Input.GetMouseButton(0);
            if ((held && UIHost.MouseOver(rect)) || UIHost.Pressed(rect))
            {
                var local = UIHost.MousePosition.x - UIHost.ToScreen(rect).x;
                value = Mathf.Clamp(min + (max - min) * local / rect.width, min, max);
            }
            return value;
        }

        public static void Dropdown<Target, Payload>(Rect rect, Target target, Func<Target, Payload> getPayload,
            Func<Target, IEnumerable<DropdownMenuElement<Payload>>> menuGenerator, string buttonLabel = null,
            Texture2D buttonIcon = null, string dragLabel = null, Texture2D dragIcon = null, Action dropdownOpened = null,
            bool paintable = false)
        {
            UIHost.Record("dropdown", rect, buttonLabel);
            if (UIHost.Pressed(rect))
            {
                var options = menuGenerator(target).Select(e => e.option).ToList();
                if (options.Count > 0) Find.WindowStack.Add(new FloatMenu(options));
                dropdownOpened?.Invoke();
            }
        }

        /// <summary>
        /// These record nothing and draw nothing, unlike the game, which draws the highlight or
        /// box, so they never appear in the host's frame.
        /// </summary>
        public static void DrawHighlight(Rect rect) { }
        public static void DrawLightHighlight(Rect rect) { }
        public static void DrawBox(Rect rect, int thickness = 1) { }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            if (Event.current.type == EventType.ScrollWheel && UIHost.MouseOver(outRect))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + Event.current.delta.y, 0f, Math.Max(0f, viewRect.height - outRect.height));
                Event.current.Use();
            }
            UIHost.BeginGroup(outRect, scrollPosition);
        }

        public static void EndScrollView() => UIHost.EndGroup();
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
        /// <summary>
        /// The icon and its color are dropped, unlike the game's option, which keeps them to draw
        /// beside the label.
        /// </summary>
        public FloatMenuOption(string label, Action action, Texture2D itemIcon, Color iconColor) : this(label, action) { }
        public bool Disabled => action == null;
    }

    /// <summary>A menu at the mouse: choosing an option runs its action and closes the menu.</summary>
    public class FloatMenu : Window
    {
        private const float OptionHeight = 30f;
        public readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
            closeOnClickedOutside = true;
        }

        protected override float Margin => 0f;
        public override Vector2 InitialSize => new Vector2(300f, OptionHeight * options.Count);

        protected override void SetInitialSizeAndPosition()
        {
            var size = InitialSize;
            windowRect = new Rect(Math.Min(UIHost.MousePosition.x, UIHost.ScreenSize.x - size.x),
                Math.Min(UIHost.MousePosition.y, UIHost.ScreenSize.y - size.y), size.x, size.y);
        }

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                var rect = new Rect(0f, i * OptionHeight, inRect.width, OptionHeight);
                var option = options[i];
                UIHost.Record("option", rect, option.Label).enabled = !option.Disabled;
                if (UIHost.Pressed(rect) && !option.Disabled)
                {
                    Close();
                    option.action();
                }
            }
        }
    }

    public abstract class Window
    {
        public Rect windowRect;
        public bool forcePause;
        public bool doCloseX;
        public bool doCloseButton;
        public bool closeOnClickedOutside;
        public bool absorbInputAroundWindow;
        public static readonly Vector2 CloseButSize = new Vector2(120f, 40f);

        protected virtual float Margin => 18f;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public virtual string CloseButtonText => "CloseButton".Translate();
        public bool IsOpen => Find.WindowStack.IsOpen(this);

        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() { }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }

        protected virtual void SetInitialSizeAndPosition()
        {
            var size = InitialSize;
            windowRect = new Rect((UIHost.ScreenSize.x - size.x) / 2f, (UIHost.ScreenSize.y - size.y) / 2f, size.x, size.y);
        }

        internal void Open() => SetInitialSizeAndPosition();

        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);

        /// <summary>Draws the window: its contents, then its close button and close X.</summary>
        internal void WindowOnGUI()
        {
            var inRect = new Rect(0f, 0f, windowRect.width - Margin * 2f, windowRect.height - Margin * 2f);
            UIHost.BeginGroup(new Rect(Margin, Margin, inRect.width, inRect.height));
            try
            {
                Text.Font = GameFont.Small;
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = Color.white;
                DoWindowContents(inRect);
                if (doCloseButton && IsOpen && Widgets.ButtonText(new Rect(inRect.width / 2f - CloseButSize.x / 2f, inRect.height - CloseButSize.y, CloseButSize.x, CloseButSize.y), CloseButtonText))
                    Close();
            }
            finally { UIHost.EndGroup(); }
            if (doCloseX && IsOpen && Widgets.ButtonText(new Rect(windowRect.width - 22f, 4f, 18f, 18f), "X"))
                Close();
        }
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();
        public IList<Window> Windows => windows.AsReadOnly();
        public int Count => windows.Count;

        public void Add(Window window)
        {
            window.PreOpen();
            window.Open();
            windows.Add(window);
            window.PostOpen();
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!windows.Contains(window)) return false;
            window.PreClose();
            windows.Remove(window);
            window.PostClose();
            return true;
        }

        public bool IsOpen(Window window) => windows.Contains(window);

        /// <summary>Host: closes every window.</summary>
        public void Clear()
        {
            foreach (var window in windows.ToList()) TryRemove(window);
        }
    }

    /// <summary>A message with a confirm button that runs an action.</summary>
    public class Dialog_MessageBox : Window
    {
        public string text;
        public Action confirmedAct;

        public static Dialog_MessageBox CreateConfirmation(string text, Action confirmedAct, bool destructive = false, string title = null) =>
            new Dialog_MessageBox { text = text, confirmedAct = confirmedAct, absorbInputAroundWindow = true };

        public override Vector2 InitialSize => new Vector2(640f, 300f);

        public override void DoWindowContents(Rect inRect)
        {
            float y = 0f;
            Widgets.Label(inRect, ref y, text);
            var half = inRect.width / 2f - 10f;
            if (Widgets.ButtonText(new Rect(0f, inRect.height - 35f, half, 35f), "GoBack".Translate()))
                Close();
            if (Widgets.ButtonText(new Rect(inRect.width - half, inRect.height - 35f, half, 35f), "Confirm".Translate()))
            {
                Close();
                confirmedAct?.Invoke();
            }
        }
    }

    /// <summary>The game's mod settings window: the mod draws its contents; closing writes the settings.</summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
            doCloseButton = true;
            forcePause = true;
        }

        public override Vector2 InitialSize => new Vector2(900f, 1000f);

        public override void DoWindowContents(Rect inRect)
        {
            using (new TextBlock(GameFont.Medium)) Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f - CloseButSize.y));
        }

        public override void PreClose() => mod.WriteSettings();
    }

    /// <summary>A column of widgets laid out from the top of a rect.</summary>
    public class Listing_Standard
    {
        public bool maxOneColumn;
        public float verticalSpacing = 2f;
        private Rect listingRect;
        private float curY;

        public void Begin(Rect rect)
        {
            listingRect = rect;
            curY = 0f;
            UIHost.BeginGroup(rect);
        }

        public void End() => UIHost.EndGroup();

        private Rect GetRect(float height)
        {
            var rect = new Rect(0f, curY, listingRect.width, height);
            curY += height + verticalSpacing;
            return rect;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;
        /// <summary>
        /// Only moves down by the gap, like Gap, unlike the game, which also draws a line across
        /// the middle of the gap.
        /// </summary>
        public void GapLine(float gapHeight = 12f) => curY += gapHeight;

        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            var rect = GetRect(Text.CalcHeight(label, listingRect.width));
            Widgets.Label(rect, label);
            TooltipHandler.TipRegion(rect, tooltip);
            return rect;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            var rect = GetRect(Text.CalcHeight(label, listingRect.width - 24f));
            Widgets.CheckboxLabeled(rect, label, ref checkOn);
            TooltipHandler.TipRegion(rect, tooltip);
        }

        public bool ButtonText(string label, string highlightTag = null, float widthPct = 1f)
        {
            var rect = GetRect(30f);
            rect.width *= widthPct;
            return Widgets.ButtonText(rect, label);
        }

        public float SliderLabeled(string label, float val, float min, float max, float labelPct = 0.5f, string tooltip = null)
        {
            var rect = GetRect(30f);
            var labelRect = new Rect(rect.x, rect.y, rect.width * labelPct, rect.height);
            Widgets.Label(labelRect, label);
            TooltipHandler.TipRegion(rect, tooltip);
            return Widgets.HorizontalSlider(new Rect(labelRect.xMax, rect.y, rect.width - labelRect.width, rect.height), val, min, max, label);
        }
    }
}

namespace Verse.Sound
{
    public static class MouseoverSounds
    {
        /// <summary>
        /// Empty: nothing is played or recorded, unlike the game, which plays a sound when the
        /// mouse enters the region.
        /// </summary>
        public static void DoRegion(Rect rect) { }
    }

    /// <summary>Sounds are silent.</summary>
    public static class SoundStarter
    {
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) { }
    }
}

namespace Verse
{
    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - margin * 2f, rect.height - margin * 2f);
    }
}
