// Stand-in for the game's defs (not the game's code): the def classes the mod reads, the
// DefDatabase the host fills, the [DefOf] classes bound from it, and a reader for a mod's
// Defs/*.xml.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;
using RimWorld;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = true)]
    public class MayRequireAttribute : Attribute
    {
        public string modId;
        public MayRequireAttribute(string modId) { this.modId = modId; }
    }

    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public ushort index;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        public static List<T> AllDefsListForReading => defs;
        public static IEnumerable<T> AllDefs => defs;
        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);
        /// <summary>
        /// A name that is not loaded gives null silently in this stub, while the game's GetNamed
        /// also logs an error for it.
        /// </summary>
        public static T GetNamed(string defName) => GetNamedSilentFail(defName);

        public static void Add(T def)
        {
            defs.RemoveAll(d => d.defName == def.defName);
            def.index = (ushort)(defs.Count == 0 ? 0 : defs.Max(d => d.index) + 1);
            defs.Add(def);
        }

        public static void Remove(T def) => defs.Remove(def);
    }

    public class PawnColumnDef : Def
    {
        public Type workerClass = typeof(PawnColumnWorker);
        public WorkTypeDef workType;
        public bool sortable;
        private PawnColumnWorker workerInt;

        public PawnColumnWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (PawnColumnWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public class PawnTableDef : Def
    {
        public List<PawnColumnDef> columns = new List<PawnColumnDef>();
    }

    [Flags]
    public enum WorkTags { None = 0, ManualSkilled = 2 }

    public class WorkTypeDef : Def
    {
        public string labelShort;
        public string gerundLabel;
        public bool visible = true;
        public bool alwaysStartActive;
        public WorkTags workTags;
        public int naturalPriority;
    }

    public class ThingDef : Def
    {
        public ApparelProperties apparel;
        public Texture2D uiIcon = new Texture2D();
    }

    public class ApparelProperties
    {
        public List<string> defaultOutfitTags;
    }

    public class MessageTypeDef : Def { }

    public class SoundDef : Def { }

    public class SpecialThingFilterDef : Def { }

    public class MutantDef : Def
    {
        public bool disableApparel;
        public bool disablePolicies;
        public bool consideredSubhuman;
    }

    /// <summary>Fills every [DefOf] class's fields from the DefDatabase, null where no def was loaded.</summary>
    public static class DefOfHelper
    {
        public static void RebindAllDefOfs()
        {
            // Only [DefOf] classes in the assembly that declares the DefOf attribute are bound
            // here, while the game binds those of every loaded assembly. A missing def becomes
            // null with no error, where the game reports one unless a MayRequire field belongs to
            // an inactive mod.
            foreach (var type in typeof(DefOf).Assembly.GetTypes().Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var database = typeof(DefDatabase<>).MakeGenericType(field.FieldType);
                    field.SetValue(null, database.GetMethod("GetNamedSilentFail").Invoke(null, new object[] { field.Name }));
                }
            }
        }
    }

    /// <summary>Reads a Defs folder: one element per def, named by its class, fields by name.</summary>
    public static class DirectXmlLoader
    {
        public static void LoadDefs(string folder)
        {
            if (!System.IO.Directory.Exists(folder)) return;
            foreach (var file in System.IO.Directory.GetFiles(folder, "*.xml", System.IO.SearchOption.AllDirectories))
            {
                // Each element becomes its own def; attributes such as ParentName or Abstract are
                // not read, unlike the game, which applies def inheritance.
                foreach (var element in XDocument.Load(file).Root.Elements())
                {
                    Type type = TypeByName(element.Name.LocalName);
                    var def = (Def)Activator.CreateInstance(type);
                    foreach (var child in element.Elements())
                    {
                        // A child naming no field is skipped without a word; the game's XML loader
                        // reports it as an error.
                        var field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        field?.SetValue(def, Parse(field.FieldType, child.Value.Trim()));
                    }
                    typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                }
            }
        }

        /// <summary>
        /// Applies a mod's Patches/*.xml to the game's defs, as the game does before it builds them:
        /// only PatchOperationInsert (xpath, value, order), on an XML view of the pawn tables' defName
        /// and columns that is read back once the patches ran.
        /// </summary>
        public static void ApplyPatches(string folder)
        {
            if (!System.IO.Directory.Exists(folder)) return;
            var tables = DefDatabase<PawnTableDef>.AllDefsListForReading;
            var view = new XDocument(new XElement("Defs", tables.Select(t => new XElement("PawnTableDef",
                new XElement("defName", t.defName), new XElement("columns", t.columns.Select(c => new XElement("li", c.defName)))))));
            foreach (var file in System.IO.Directory.GetFiles(folder, "*.xml", System.IO.SearchOption.AllDirectories))
            {
                foreach (var operation in XDocument.Load(file).Root.Elements("Operation"))
                {
                    string kind = (string)operation.Attribute("Class");
                    // Any other operation class throws here, while the game supports many patch
                    // operations.
                    if (kind != "PatchOperationInsert") throw new NotSupportedException("Patch operation " + kind);
                    string xpath = operation.Element("xpath").Value;
                    var targets = view.XPathSelectElements(xpath).ToList();
                    if (targets.Count == 0) Log.Error("Patch operation PatchOperationInsert(" + xpath + ") failed in " + file);
                    var value = operation.Element("value").Elements().ToList();
                    bool append = (string)operation.Element("order") == "Append";
                    foreach (var target in targets)
                    {
                        if (append) target.AddAfterSelf(value); else target.AddBeforeSelf(value);
                    }
                }
            }
            foreach (var element in view.Root.Elements())
            {
                var table = DefDatabase<PawnTableDef>.GetNamed(element.Element("defName").Value);
                // A column name with no loaded def becomes a null entry without an error, where
                // the game reports a failed cross-reference.
                table.columns = element.Element("columns").Elements().Select(li => DefDatabase<PawnColumnDef>.GetNamed(li.Value)).ToList();
            }
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(Type)) return TypeByName(text);
            if (type == typeof(string)) return text;
            // A def reference is looked up at once, so one whose def is loaded later stays null.
            // The game resolves cross-references only after every def is loaded.
            if (typeof(Def).IsAssignableFrom(type))
                return typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { text });
            // Lists and other complex field types are not handled here: Convert.ChangeType throws
            // for them, while the game's loader reads them.
            return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Type TypeByName(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name) ?? assembly.GetType("Verse." + name) ?? assembly.GetType("RimWorld." + name);
                if (type != null) return type;
            }
            throw new InvalidOperationException("No type named " + name);
        }
    }

    public static class DevelopmentalStageExtensions
    {
        public static bool Baby(this DevelopmentalStage stage) => (stage & (DevelopmentalStage.Newborn | DevelopmentalStage.Baby)) != 0;
    }

    /// <summary>
    /// The game's enum also has Child (4), which this stub lacks.
    /// </summary>
    [Flags]
    public enum DevelopmentalStage { Newborn = 1, Baby = 2, Adult = 8 }
}

namespace RimWorld
{
    using Verse;

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public class TimeAssignmentDef : Def
    {
        private Texture2D colorTexture;
        /// <summary>Blank, named after the def, so a drawn schedule reads as its assignments.</summary>
        public Texture2D ColorTexture => colorTexture ??= new Texture2D { name = defName };
    }

    public class DrugPolicyDef : Def { }

    public static class WorkTypeDefsUtility
    {
        public static IEnumerable<WorkTypeDef> WorkTypeDefsInPriorityOrder =>
            DefDatabase<WorkTypeDef>.AllDefsListForReading.OrderByDescending(d => d.naturalPriority).ToList();
    }

    [DefOf]
    public static class PawnTableDefOf
    {
        public static PawnTableDef Assign;
        public static PawnTableDef Restrict;
        public static PawnTableDef Work;
    }

    [DefOf]
    public static class TimeAssignmentDefOf
    {
        public static TimeAssignmentDef Anything;
        public static TimeAssignmentDef Work;
        public static TimeAssignmentDef Sleep;
        [MayRequire("Ludeon.RimWorld.Royalty")]
        public static TimeAssignmentDef Meditate;
    }

    [DefOf]
    public static class WorkTypeDefOf
    {
        [MayRequire("Ludeon.RimWorld.Biotech")]
        public static WorkTypeDef Childcare;
    }

    [DefOf]
    public static class ThingDefOf
    {
        public static ThingDef MedicineHerbal;
        public static ThingDef MedicineIndustrial;
        public static ThingDef MedicineUltratech;
    }

    [DefOf]
    public static class SpecialThingFilterDefOf
    {
        public static SpecialThingFilterDef AllowDeadmansApparel;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NeutralEvent;
        public static MessageTypeDef CautionInput;
        public static MessageTypeDef RejectInput;
    }

    [DefOf]
    public static class SoundDefOf
    {
        public static SoundDef Designate_DragStandard_Changed_NoCam;
    }

    /// <summary>The game's own defs, as the host makes them; a DLC's defs only while it is active.</summary>
    public static class GameDefs
    {
        /// <summary>Adds the game's defs that are missing and drops those of a DLC that is off; defs already loaded stay as they are.</summary>
        public static void Load()
        {
            void Keep<T>(T def, bool active) where T : Def
            {
                var loaded = DefDatabase<T>.GetNamedSilentFail(def.defName);
                if (!active && loaded != null) DefDatabase<T>.Remove(loaded);
                if (active && loaded == null) DefDatabase<T>.Add(def);
            }
            foreach (var (name, label, gerund, priority, selfCare) in new[]
            {
                ("Firefighter", "firefight", "fighting fires", 1400, false), ("Patient", "patient", "being a patient", 1350, true),
                ("Doctor", "doctor", "doctoring", 1300, false), ("Childcare", "childcare", "caring for children", 1250, false),
                ("Cooking", "cook", "cooking", 1100, false), ("Hunting", "hunt", "hunting", 1000, false),
                ("Construction", "construct", "constructing", 900, false), ("Growing", "grow", "growing", 800, false),
                ("Mining", "mine", "mining", 700, false), ("Crafting", "craft", "crafting", 600, false),
                ("Hauling", "haul", "hauling", 400, false), ("Cleaning", "clean", "cleaning", 300, false),
                ("Research", "research", "researching", 200, false),
            })
            {
                Keep(new WorkTypeDef
                {
                    defName = name, label = label, labelShort = label, gerundLabel = gerund, naturalPriority = priority,
                    alwaysStartActive = selfCare, workTags = selfCare ? WorkTags.None : WorkTags.ManualSkilled,
                    description = "The work of " + gerund + ".",
                }, name != "Childcare" || ModsConfig.BiotechActive);
            }
            foreach (var name in new[] { "Anything", "Work", "Joy", "Sleep", "Meditate" })
                Keep(new TimeAssignmentDef { defName = name, label = name.ToLowerInvariant() }, name != "Meditate" || ModsConfig.RoyaltyActive);
            foreach (var name in new[] { "NeutralEvent", "CautionInput", "RejectInput" })
                Keep(new MessageTypeDef { defName = name }, true);
            Keep(new SoundDef { defName = "Designate_DragStandard_Changed_NoCam" }, true);
            Keep(new SpecialThingFilterDef { defName = "AllowDeadmansApparel" }, true);
            foreach (var name in new[] { "MedicineHerbal", "MedicineIndustrial", "MedicineUltratech" })
                Keep(new ThingDef { defName = name, label = name.Substring(8).ToLowerInvariant() + " medicine" }, true);
            Keep(new ThingDef { defName = "Apparel_Collar", label = "slave collar", apparel = new ApparelProperties { defaultOutfitTags = new List<string> { "Slave" } } }, true);
            Keep(new ThingDef { defName = "Apparel_Parka", label = "parka", apparel = new ApparelProperties { defaultOutfitTags = new List<string> { "Worker" } } }, true);
            foreach (var (name, label) in new[] { ("SocialDrugs", "social drugs"), ("NoDrugs", "no drugs"), ("Unrestricted", "unrestricted") })
                Keep(new DrugPolicyDef { defName = name, label = label }, true);

            PawnColumnDef Column(string name, WorkTypeDef workType = null)
            {
                Keep(new PawnColumnDef { defName = name, label = name, workType = workType, workerClass = name == "Label" ? typeof(PawnColumnWorker_Label) : typeof(PawnColumnWorker) }, true);
                return DefDatabase<PawnColumnDef>.GetNamed(name);
            }
            if (DefDatabase<PawnTableDef>.AllDefsListForReading.Count == 0)
            {
                DefDatabase<PawnTableDef>.Add(new PawnTableDef { defName = "Assign", columns = new[] { "Label", "HostilityResponse", "MedicalCare", "ApparelPolicy", "FoodRestriction", "DrugPolicy", "ReadingPolicy" }.Select(n => Column(n)).ToList() });
                DefDatabase<PawnTableDef>.Add(new PawnTableDef { defName = "Restrict", columns = new[] { "Label", "Timetable", "AllowedArea" }.Select(n => Column(n)).ToList() });
                var work = new List<PawnColumnDef> { Column("Label"), Column("CopyPasteWorkPriorities") };
                work.AddRange(WorkTypeDefsUtility.WorkTypeDefsInPriorityOrder.Where(w => w.visible).Select(w => Column("WorkPriority_" + w.defName, w)));
                DefDatabase<PawnTableDef>.Add(new PawnTableDef { defName = "Work", columns = work });
            }
            DefOfHelper.RebindAllDefOfs();
        }
    }
}
