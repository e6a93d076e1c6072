// Stand-in for the game's saving and loading (not the game's code): objects write themselves to
// an XML file through ExposeData and load back in the game's three passes (LoadingVars,
// ResolvingCrossRefs, PostLoadInit); references are saved as load ids and resolved in the second.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement cur;
        private static readonly Dictionary<string, ILoadReferenceable> loaded = new Dictionary<string, ILoadReferenceable>();
        private static readonly Dictionary<object, XElement> nodes = new Dictionary<object, XElement>(ReferenceEqualityComparer.Instance);

        public static void SaveTo(string file, string rootName, IExposable root)
        {
            var element = new XElement(rootName);
            try
            {
                mode = LoadSaveMode.Saving;
                cur = element;
                root.ExposeData();
            }
            finally { Reset(); }
            new XDocument(element).Save(file);
        }

        public static void LoadInto(string file, string rootName, IExposable root)
        {
            var element = XDocument.Load(file).Root;
            if (element.Name.LocalName != rootName) throw new InvalidOperationException(file + " holds no " + rootName);
            try
            {
                foreach (var pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    cur = element;
                    root.ExposeData();
                }
            }
            finally { Reset(); }
        }

        private static void Reset()
        {
            mode = LoadSaveMode.Inactive;
            cur = null;
            loaded.Clear();
            nodes.Clear();
        }

        internal static XElement Child(string label) => cur?.Element(label);

        internal static XElement Write(string label, object content = null)
        {
            var element = new XElement(label, content);
            cur.Add(element);
            return element;
        }

        internal static void Within(XElement node, Action action)
        {
            var outer = cur;
            cur = node;
            try { action(); } finally { cur = outer; }
        }

        /// <summary>Writes or reads one deep object at a node; later passes find it by its node again.</summary>
        internal static object Deep(object target, Type type, XElement node, object[] ctorArgs)
        {
            switch (mode)
            {
                case LoadSaveMode.Saving:
                    if (target.GetType() != type) node.SetAttributeValue("Class", target.GetType().FullName);
                    Within(node, ((IExposable)target).ExposeData);
                    return target;
                case LoadSaveMode.LoadingVars:
                    var cls = (string)node.Attribute("Class");
                    var made = target ?? Activator.CreateInstance(cls == null ? type : DirectXmlLoader.TypeByName(cls), ctorArgs?.Length > 0 ? ctorArgs : null);
                    nodes[made] = node;
                    Within(node, ((IExposable)made).ExposeData);
                    if (made is ILoadReferenceable referenceable) loaded[referenceable.GetUniqueLoadID()] = referenceable;
                    return made;
                default:
                    if (target != null && nodes.TryGetValue(target, out var known)) Within(known, ((IExposable)target).ExposeData);
                    return target;
            }
        }

        internal static object Resolve(string id) => id != null && loaded.TryGetValue(id, out var found) ? found : null;

        internal static string Format(object value) => value switch
        {
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Parse(Type type, string text)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            // Only strings, enums and the types Convert.ChangeType handles are parsed here. The
            // game's own parsing also reads its own value types, such as IntVec3 and Color, which
            // this stub would reject.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>One item of a collection, as saved under its li node.</summary>
        internal static void SaveItem(XElement li, object item, LookMode lookMode, Type type)
        {
            switch (lookMode)
            {
                case LookMode.Value: li.Value = Format(item); break;
                case LookMode.Def: li.Value = ((Def)item).defName; break;
                case LookMode.Reference: li.Value = ((ILoadReferenceable)item).GetUniqueLoadID(); break;
                case LookMode.Deep: Deep(item, type, li, null); break;
            }
        }

        internal static object LoadItem(XElement li, LookMode lookMode, Type type, object[] ctorArgs)
        {
            switch (lookMode)
            {
                case LookMode.Value: return Parse(type, li.Value);
                case LookMode.Def: return typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { li.Value });
                case LookMode.Deep: return Deep(null, type, li, ctorArgs);
                default: return null;
            }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null && (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue)))
                    Scribe.Write(label, Scribe.Format(value));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Child(label);
                value = node == null ? defaultValue : (T)Scribe.Parse(typeof(T), node.Value);
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null) Scribe.Write(label, value.defName);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Child(label);
                value = node == null ? null : DefDatabase<T>.GetNamedSilentFail(node.Value);
            }
        }
    }

    public static class Scribe_References
    {
        /// <summary>
        /// saveDestroyedThings is ignored in this stub, while the game uses it to decide whether a
        /// destroyed thing is still written as a reference.
        /// </summary>
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee != null) Scribe.Write(label, refee.GetUniqueLoadID());
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                refee = (T)Scribe.Resolve(Scribe.Child(label)?.Value);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target != null) Scribe.Deep(target, typeof(T), Scribe.Write(label), ctorArgs);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Child(label);
                target = node == null ? default : (T)Scribe.Deep(null, typeof(T), node, ctorArgs);
            }
            else if (target != null)
            {
                Scribe.Deep(target, typeof(T), null, ctorArgs);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            switch (Scribe.mode)
            {
                case LoadSaveMode.Saving:
                    var node = Scribe.Write(label);
                    if (list == null) { node.SetAttributeValue("IsNull", "True"); return; }
                    foreach (var item in list)
                    {
                        var li = new XElement("li");
                        node.Add(li);
                        if (item == null) li.SetAttributeValue("IsNull", "True");
                        else Scribe.SaveItem(li, item, lookMode, typeof(T));
                    }
                    break;
                case LoadSaveMode.LoadingVars:
                    var loadNode = Scribe.Child(label);
                    if (loadNode == null || (string)loadNode.Attribute("IsNull") == "True") { list = null; return; }
                    list = loadNode.Elements("li").Select(li => (string)li.Attribute("IsNull") == "True" ? default : (T)Scribe.LoadItem(li, lookMode, typeof(T), ctorArgs)).ToList();
                    break;
                case LoadSaveMode.ResolvingCrossRefs when lookMode == LookMode.Reference:
                    var refNode = Scribe.Child(label);
                    if (refNode != null && list != null)
                    {
                        list = refNode.Elements("li").Select(li => (T)Scribe.Resolve(li.Value)).ToList();
                    }
                    break;
                default:
                    if (lookMode == LookMode.Deep && list != null)
                        foreach (var item in list) if (item != null) Scribe.Deep(item, typeof(T), null, ctorArgs);
                    break;
            }
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            List<K> keys = null;
            List<V> values = null;
            Look(ref dict, label, keyLookMode, valueLookMode, ref keys, ref values);
        }

        /// <summary>
        /// logNullErrors and saveDestroyedThings are ignored in this stub. A pair whose key comes
        /// back null is dropped silently in the loop below, while the game can log an error for
        /// null entries.
        /// </summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode,
            ref List<K> keysWorkingList, ref List<V> valuesWorkingList, bool logNullErrors = true, bool saveDestroyedThings = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) { Scribe.Write(label).SetAttributeValue("IsNull", "True"); return; }
                keysWorkingList = dict.Keys.ToList();
                valuesWorkingList = dict.Values.ToList();
            }
            XElement node = Scribe.Child(label);
            if (Scribe.mode == LoadSaveMode.Saving) node = Scribe.Write(label);
            if (node == null || (string)node.Attribute("IsNull") == "True")
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars) dict = null;
                return;
            }
            var keys = keysWorkingList;
            var values = valuesWorkingList;
            Scribe.Within(node, () =>
            {
                Look(ref keys, "keys", keyLookMode);
                Look(ref values, "values", valueLookMode);
            });
            keysWorkingList = keys;
            valuesWorkingList = values;
            bool ready = Scribe.mode == LoadSaveMode.LoadingVars && keyLookMode != LookMode.Reference && valueLookMode != LookMode.Reference
                         || Scribe.mode == LoadSaveMode.ResolvingCrossRefs && (keyLookMode == LookMode.Reference || valueLookMode == LookMode.Reference);
            if (ready)
            {
                dict = new Dictionary<K, V>();
                for (int i = 0; i < Math.Min(keys?.Count ?? 0, values?.Count ?? 0); i++)
                    if (keys[i] != null) dict[keys[i]] = values[i];
            }
            if (Scribe.mode == LoadSaveMode.Saving || Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                keysWorkingList = null;
                valuesWorkingList = null;
            }
        }
    }
}
