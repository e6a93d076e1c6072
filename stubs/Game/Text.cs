// Stand-in for the game's text, translation, log and message services (not the game's code):
// keyed text comes from the Languages/<lang>/Keyed/*.xml files the host loads, plus the few game
// keys below; log lines and messages are recorded where the host can read them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RimWorld;

namespace Verse
{
    public struct TaggedString
    {
        private readonly string raw;
        public TaggedString(string raw) { this.raw = raw; }
        public string RawText => raw ?? "";
        // A null string that became a TaggedString (e.g. `c ? null : key.Translate()`) stays null.
        public static implicit operator string(TaggedString s) => s.raw;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => RawText;
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;
        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
        public static implicit operator NamedArgument(int value) => new NamedArgument(value, null);
        public static implicit operator NamedArgument(string value) => new NamedArgument(value, null);
    }

    public static class NamedArgumentUtility
    {
        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public class LoadedLanguage
    {
        public readonly Dictionary<string, string> keyedReplacements = new Dictionary<string, string>();
        public bool HaveTextForKey(string key) => key != null && keyedReplacements.ContainsKey(key);
    }

    public static class LanguageDatabase
    {
        public static LoadedLanguage defaultLanguage = NewEnglish();
        public static LoadedLanguage activeLanguage = defaultLanguage;

        // The game's own keys that the mod reads.
        private static LoadedLanguage NewEnglish()
        {
            var english = new LoadedLanguage();
            foreach (var (key, text) in new[]
            {
                ("OK", "OK"), ("CloseButton", "Close"), ("Confirm", "Confirm"), ("GoBack", "Go back"), ("Unchangeable", "Unchangeable"),
                ("ManageApparelPolicies", "Manage apparel policies"), ("ManageFoodPolicies", "Manage food policies"),
                ("ManageDrugPolicies", "Manage drug policies"), ("ManageReadingPolicies", "Manage reading policies"),
                ("OutfitAnything", "Anything"), ("OutfitWorker", "Worker"), ("OutfitSlave", "Slave"),
                ("FoodRestrictionLavish", "Lavish"), ("FoodRestrictionFine", "Fine"), ("FoodRestrictionSimple", "Simple"),
                ("FoodRestrictionPaste", "Paste"), ("ReadingPolicyAll", "All"), ("ReadingPolicyTextbooks", "Textbooks"),
                ("NewPolicy", "New"), ("DuplicatePolicy", "Duplicate"), ("DeletePolicy", "Delete"), ("SelectPolicy", "Select"),
                ("MakeDefault", "Make default"),
                ("MedicalCareCategory_NoCare", "No care"), ("MedicalCareCategory_NoMeds", "No medicine"),
                ("MedicalCareCategory_HerbalOrWorse", "Herbal or worse"), ("MedicalCareCategory_NormalOrWorse", "Normal or worse"),
                ("MedicalCareCategory_Best", "Best"),
            })
            {
                english.keyedReplacements[key] = text;
            }
            return english;
        }

        /// <summary>Host: reads every Keyed/*.xml of a language folder into the active language.</summary>
        public static void LoadKeyed(string keyedFolder)
        {
            if (!System.IO.Directory.Exists(keyedFolder)) return;
            foreach (var file in System.IO.Directory.GetFiles(keyedFolder, "*.xml"))
            {
                foreach (var e in System.Xml.Linq.XDocument.Load(file).Root.Elements())
                {
                    activeLanguage.keyedReplacements[e.Name.LocalName] = e.Value.Replace("\\n", "\n");
                }
            }
        }
    }

    public static class Translator
    {
        public static bool CanTranslate(this string key) => LanguageDatabase.activeLanguage.HaveTextForKey(key);

        public static TaggedString Translate(this string key)
        {
            return LanguageDatabase.activeLanguage.keyedReplacements.TryGetValue(key ?? "", out var text) ? text : key;
        }

        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string text = Translate(key);
            for (int i = 0; i < args.Length; i++)
            {
                string value = Show(args[i].arg);
                text = text.Replace("{" + i + "}", value);
                if (args[i].label != null)
                {
                    text = Regex.Replace(text, "\\{" + Regex.Escape(args[i].label) + "\\}", _ => value, RegexOptions.IgnoreCase);
                }
            }
            return text;
        }

        private static string Show(object arg) => arg switch
        {
            Pawn pawn => pawn.LabelShort,
            Def def => def.label,
            null => "",
            _ => arg.ToString(),
        };
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        public static string CapitalizeFirst(this string str) =>
            string.IsNullOrEmpty(str) ? str : char.ToUpperInvariant(str[0]) + str.Substring(1);

        public static string SplitCamelCase(this string str) => Regex.Replace(str ?? "", "(?<=[a-z])(?=[A-Z])", " ");

        /// <summary>Shortens to what fits in the width, at about 7 pixels a character.</summary>
        public static string Truncate(this string str, float width)
        {
            int fits = Math.Max(1, (int)(width / 7f));
            return str == null || str.Length <= fits ? str : str.Substring(0, Math.Max(0, fits - 3)) + "...";
        }

        public static TaggedString Truncate(this TaggedString str, float width) => str.RawText.Truncate(width);

        public static string ToCommaList(this IEnumerable<string> items, bool useAnd = false)
        {
            var list = items.Where(s => !s.NullOrEmpty()).ToList();
            if (list.Count < 2 || !useAnd) return string.Join(", ", list);
            return string.Join(", ", list.Take(list.Count - 1)) + (list.Count > 2 ? "," : "") + " and " + list[list.Count - 1];
        }
    }

    /// <summary>The game's log, recorded.</summary>
    public static class Log
    {
        public static readonly List<string> Entries = new List<string>();
        public static void Message(string text) => Add("Message", text);
        public static void Warning(string text) => Add("Warning", text);
        public static void Error(string text) => Add("Error", text);
        private static void Add(string level, string text)
        {
            lock (Entries) Entries.Add(level + ": " + text);
        }
    }

    /// <summary>Runs what is handed to it once the host finishes its current long event.</summary>
    public static class LongEventHandler
    {
        private static readonly List<Action> pending = new List<Action>();
        public static void ExecuteWhenFinished(Action action) => pending.Add(action);

        /// <summary>Host: the long event is over.</summary>
        public static void Finish()
        {
            var now = pending.ToList();
            pending.Clear();
            foreach (var action in now) action();
        }
    }

    public class LookTargets
    {
        /// <summary>
        /// The things passed in are dropped, so a message in this stub points at nothing. The
        /// game's LookTargets keeps them so that the player can jump to them from the message.
        /// </summary>
        public LookTargets(IEnumerable<Thing> things) { }
    }

    /// <summary>The game's messages on screen, recorded.</summary>
    public static class Messages
    {
        public class Shown
        {
            public string text;
            public MessageTypeDef type;
            public override string ToString() => text;
        }

        public static readonly List<Shown> Recorded = new List<Shown>();

        /// <summary>
        /// lookTargets and historical are ignored, and the message is only recorded. The game shows
        /// it on screen and keeps it in the message history when historical is true.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) =>
            Recorded.Add(new Shown { text = text, type = def });

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Message(text, null, def, historical);
    }
}
