using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SeldeTor;

// The Work slot works on the global priority numbers the game already stores
// in pawn.workSettings for every pawn (0-4) and every WorkTypeDef.
public static class WorkSlot
{
    // Game vocabulary: 0 = Off, 1 = Highest, 4 = Lowest.
    public const int Off = 0;
    public const int Highest = 1;
    public const int Lowest = 4;

    // Mods that manage work priorities themselves, in detection order:
    // package id and display name.
    public static readonly KeyValuePair<string, string>[] Managers =
    {
        new KeyValuePair<string, string>("Fluffy.WorkTab", "Work Tab"),
        new KeyValuePair<string, string>("freemapa.freewill", "Free Will"),
        new KeyValuePair<string, string>("freemapa.freewill.unstable", "Free Will"),
        new KeyValuePair<string, string>("LordKuper.WorkManager", "Work Manager"),
        new KeyValuePair<string, string>("LokiVKlokeNaAndoke.AutoPriorities", "AutoPriorities"),
        new KeyValuePair<string, string>("mnmr.workroles", "WorkRoles")
    };

    // Managers treated as active regardless of what is actually loaded.
    public static readonly HashSet<string> SimulatedActive = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase);

    private static string detectedManager;
    /// <summary>
    /// Set before the scan so a failing lookup is not retried on each call.
    /// </summary>
    private static bool detectionDone;

    // Which manager currently owns the priorities, or null. Loaded mods are
    // detected once.
    public static string ActiveManager()
    {
        if (!detectionDone)
        {
            detectionDone = true;
            detectedManager = Managers
                .Where(m => Compat.IsActive(m.Key))
                .Select(m => m.Value)
                .FirstOrDefault();
        }

        // A really loaded manager always wins over the simulated set.
        if (detectedManager != null)
        {
            return detectedManager;
        }

        if (SimulatedActive.Count == 0)
        {
            return null;
        }

        // Simulated managers follow the same detection order, so the first listed one is named.
        return Managers
            .Where(m => SimulatedActive.Contains(m.Key))
            .Select(m => m.Value)
            .FirstOrDefault();
    }

    public static bool SettingOn
    {
        // With no settings loaded yet, managing priorities counts as on.
        get { return SeldeTorMod.Settings == null || SeldeTorMod.Settings.manageWorkPriorities; }
    }

    public static bool Active
    {
        // The add-on only writes priorities itself while no other manager owns them.
        get { return SettingOn && ActiveManager() == null; }
    }

    // Whether the "Use work priorities" toggle is on; assumed on while no game
    // settings are bound.
    public static bool ManualPriorities
    {
        get
        {
            return Current.Game?.playSettings == null || Current.Game.playSettings.useWorkPriorities;
        }
    }

    // The number the game effectively acts on: the saved value when manual
    // priorities are on, 3 otherwise; 0 stays Off.
    public static int Effective(int priority)
    {
        // Negative input is treated as Off, not passed through.
        if (priority <= 0)
        {
            return Off;
        }

        // With manual priorities off the game treats every enabled type alike, so 1 and 4 both
        // become 3 and count as equal.
        return ManualPriorities ? priority : 3;
    }

    // Visible work types, in the game's own priority order.
    public static List<WorkTypeDef> Types()
    {
        return WorkTypeDefsUtility.WorkTypeDefsInPriorityOrder.Where(d => d.visible).ToList();
    }

    // null when the def is not loaded.
    public static WorkTypeDef Resolve(string defName)
    {
        if (defName.NullOrEmpty())
        {
            return null;
        }

        return DefDatabase<WorkTypeDef>.GetNamedSilentFail(defName);
    }

    // The def is not loaded because it belongs to a DLC that is inactive.
    public static bool IsDlcOff(string defName)
    {
        // A name that simply does not exist is not DLC-off; the DLC lookup must find an inactive
        // DLC for it.
        return !defName.NullOrEmpty()
            && Resolve(defName) == null
            && DlcSupport.InactiveDlcFor(typeof(WorkTypeDef), defName) != null;
    }

    // The whole saved list belongs to inactive DLC.
    public static bool AllDlcOff(IReadOnlyDictionary<string, int> values)
    {
        // An empty list is never "all DLC off", though All would be true on it.
        return values != null && values.Count > 0 && values.Keys.All(IsDlcOff);
    }

    // Whether a caste decides every work type outright: it starts from nothing
    // and names at least one loaded def.
    public static bool StripsOthers(IReadOnlyDictionary<string, int> values, bool startFromNothing)
    {
        // A caste naming only unloaded defs never strips, so it cannot turn off every work type
        // with nothing to replace them.
        return startFromNothing && values != null && values.Keys.Any(k => Resolve(k) != null);
    }

    // Only entries with a name and a settable value (0-4) survive. Null when
    // nothing usable is left.
    public static Dictionary<string, int> Normalize(object value)
    {
        // Any other value type yields null rather than throwing.
        if (value is not IEnumerable<KeyValuePair<string, int>> entries)
        {
            return null;
        }

        var result = new Dictionary<string, int>();
        foreach (var kv in entries)
        {
            // Out-of-range values such as 5 or -1 are dropped silently; duplicate names keep the
            // last value.
            if (kv.Key.NullOrEmpty() || kv.Value < WorkSlot.Off || kv.Value > WorkSlot.Lowest)
            {
                continue;
            }

            result[kv.Key] = kv.Value;
        }

        return result.Count == 0 ? null : result;
    }

    public static bool Fits(object value)
    {
        return value == null || value is IEnumerable<KeyValuePair<string, int>>;
    }

    public static bool HasWorkSettings(Pawn pawn)
    {
        return pawn?.workSettings != null && pawn.workSettings.EverWork;
    }

    public static bool CanDo(Pawn pawn, WorkTypeDef def)
    {
        return def != null && HasWorkSettings(pawn) && !pawn.WorkTypeIsDisabled(def);
    }

    // The effective state is compared, not the raw number. Types the pawn
    // cannot do always count as matching.
    public static bool Matches(Pawn pawn, string defName, int casteValue)
    {
        var def = Resolve(defName);

        // Disabled types or a missing def can never be set, so they must not make the pawn look
        // out of line.
        if (!CanDo(pawn, def))
        {
            return true;
        }

        return Effective(pawn.workSettings.GetPriority(def)) == Effective(casteValue);
    }

    public static bool MatchesAll(Pawn pawn, IReadOnlyDictionary<string, int> values)
    {
        // A null list or a pawn that never works is reported as not matching, unlike an empty
        // list, which matches.
        if (values == null || !HasWorkSettings(pawn))
        {
            return false;
        }

        foreach (var kv in values)
        {
            if (!Matches(pawn, kv.Key, kv.Value))
            {
                return false;
            }
        }

        return true;
    }

    // Every type the caste names that does not match, in the game's priority
    // order.
    public static List<WorkTypeDef> Differences(Pawn pawn, IReadOnlyDictionary<string, int> values)
    {
        var result = new List<WorkTypeDef>();

        if (values == null || !HasWorkSettings(pawn))
        {
            return result;
        }

        // Walking the game's order, not the dictionary, keeps the result sorted; unloaded names
        // never appear.
        foreach (var def in WorkTypeDefsUtility.WorkTypeDefsInPriorityOrder)
        {
            int desired;

            if (values.TryGetValue(def.defName, out desired) && !Matches(pawn, def.defName, desired))
            {
                result.Add(def);
            }
        }

        return result;
    }

    // Sets one type to exactly its value. With manual priorities on, the write
    // is skipped when the value is already set.
    public static bool WriteType(Pawn pawn, string defName, int value)
    {
        var def = Resolve(defName);

        if (!CanDo(pawn, def))
        {
            return false;
        }

        // Checked here too because callers may pass values that did not go through Normalize.
        if (value < WorkSlot.Off || value > WorkSlot.Lowest)
        {
            return false;
        }

        // With manual priorities off the raw stored number may still differ from the value, so the
        // write always goes through.
        if (!ManualPriorities || pawn.workSettings.GetPriority(def) != value)
        {
            pawn.workSettings.SetPriority(def, value);
        }

        return true;
    }

    // Types that always start active and carry no work tags.
    public static bool IsSelfCare(WorkTypeDef def)
    {
        return def != null && def.alwaysStartActive && def.workTags == WorkTags.None;
    }

    public static List<WorkTypeDef> SelfCareTypes()
    {
        return WorkTypeDefsUtility.WorkTypeDefsInPriorityOrder.Where(IsSelfCare).ToList();
    }

    // Writes the caste's types; when the caste strips others, every other def
    // except self-care goes to Off first.
    public static bool Write(Pawn pawn, IReadOnlyDictionary<string, int> values, bool startFromNothing)
    {
        if (!HasWorkSettings(pawn) || values == null || values.Count == 0)
        {
            return false;
        }

        bool wrote = false;

        // Strip first, then write, so the caste's own values are not turned Off again.
        if (StripsOthers(values, startFromNothing))
        {
            foreach (var def in DefDatabase<WorkTypeDef>.AllDefsListForReading)
            {
                // Self-care types stay on so stripping never turns off the basics a pawn starts
                // with.
                if (!values.ContainsKey(def.defName) && !IsSelfCare(def) && pawn.workSettings.GetPriority(def) != WorkSlot.Off)
                {
                    pawn.workSettings.SetPriority(def, WorkSlot.Off);
                }
            }

            // Stripping counts as a change even when every other type was already Off.
            wrote = true;
        }

        foreach (var kv in values)
        {
            if (WriteType(pawn, kv.Key, kv.Value))
            {
                wrote = true;
            }
        }

        return wrote;
    }

    // The caste's decision as plain data: null when the slot is not managed.
    // When the caste strips others, every other def except self-care is Off.
    public static Dictionary<string, int> Decided(Caste caste)
    {
        if (caste == null || !caste.IsManaged(CasteSlot.Work))
        {
            return null;
        }

        // A copy, so adding Off entries below leaves the caste's own list untouched.
        var values = new Dictionary<string, int>(caste.WorkPriorities);

        if (StripsOthers(caste.WorkPriorities, caste.WorkStartFromNothing))
        {
            foreach (var def in DefDatabase<WorkTypeDef>.AllDefsListForReading)
            {
                // Matches Write: the same defs Write turns Off appear here as Off.
                if (!values.ContainsKey(def.defName) && !IsSelfCare(def))
                {
                    values[def.defName] = Off;
                }
            }
        }

        return values;
    }

    // What the pawn currently holds, 0 included unless activeOnly. Null without
    // work settings.
    public static Dictionary<string, int> Of(Pawn pawn, bool activeOnly = false)
    {
        if (!HasWorkSettings(pawn))
        {
            return null;
        }

        var result = new Dictionary<string, int>();

        foreach (var def in DefDatabase<WorkTypeDef>.AllDefsListForReading)
        {
            int priority = pawn.workSettings.GetPriority(def);

            // With activeOnly, negative values are skipped along with 0.
            if (activeOnly && priority <= 0)
            {
                continue;
            }

            result[def.defName] = priority;
        }

        return result;
    }

    // Cycles leave alone (null) -> 1 -> ... -> 4 -> Off -> leave alone.
    public static int? Next(int? priority)
    {
        if (!priority.HasValue)
        {
            return Highest;
        }

        if (priority.Value == Off)
        {
            return null;
        }

        // Values above 4 also go to Off, e.g. 4 -> Off, 2 -> 3.
        return priority.Value >= Lowest ? Off : priority.Value + 1;
    }

    public static int? Previous(int? priority)
    {
        // The reverse of Next: leave alone -> Off -> 4 -> ... -> 1 -> leave alone.
        if (!priority.HasValue)
        {
            return Off;
        }

        if (priority.Value == Off)
        {
            return Lowest;
        }

        if (priority.Value > Highest)
        {
            return priority.Value - 1;
        }

        // 1 and anything below it go back to leave alone.
        return null;
    }

    public static string PriorityLabel(int? priority)
    {
        if (!priority.HasValue)
        {
            return "SeldeTor_WorkLeaveAloneShort".Translate();
        }

        if (priority.Value != Off)
        {
            return priority.Value.ToString();
        }

        return "SeldeTor_WorkOff".Translate();
    }

    public static string TypeLabel(WorkTypeDef def)
    {
        if (def == null)
        {
            return "";
        }

        // The short label is preferred; the full label fills in when it is empty.
        return (def.labelShort.NullOrEmpty() ? def.label : def.labelShort).CapitalizeFirst();
    }

    public static string TypeLabel(string defName)
    {
        var def = Resolve(defName);

        if (def == null)
        {
            // An unloaded def shows its raw name.
            return defName;
        }

        return TypeLabel(def);
    }

    // Loaded types in the game's priority order first, then the rest as saved.
    public static string Summary(IReadOnlyDictionary<string, int> values)
    {
        if (values == null || values.Count == 0)
        {
            return "SeldeTor_Unmanaged".Translate();
        }

        var parts = new List<string>();
        var shown = new HashSet<string>();

        // The set records which names were listed here so the second pass adds only unloaded ones,
        // once each.
        foreach (var def in WorkTypeDefsUtility.WorkTypeDefsInPriorityOrder)
        {
            int value;

            if (values.TryGetValue(def.defName, out value))
            {
                shown.Add(def.defName);
                parts.Add(TypeLabel(def) + " " + PriorityLabel(value));
            }
        }

        foreach (var kv in values)
        {
            if (!shown.Contains(kv.Key))
            {
                // Unloaded names are labelled by their DLC when one is inactive, otherwise shown
                // raw.
                parts.Add(IsDlcOff(kv.Key) ? DlcOffLabel(kv.Key, kv.Value) : kv.Key + " " + PriorityLabel(kv.Value));
            }
        }

        return string.Join(", ", parts);
    }

    public static List<string> DlcOffLabels(IReadOnlyDictionary<string, int> values)
    {
        var result = new List<string>();

        if (values == null)
        {
            return result;
        }

        // Sorted by name so the list reads the same each time, whatever the dictionary order.
        foreach (var kv in values.OrderBy(kv => kv.Key))
        {
            if (IsDlcOff(kv.Key))
            {
                result.Add(DlcOffLabel(kv.Key, kv.Value));
            }
        }

        return result;
    }

    private static string DlcOffLabel(string defName, int priority)
    {
        // The def name is split on capitals for display, e.g. "AnimalHandling" becomes "Animal
        // handling".
        string what = defName.SplitCamelCase().ToLowerInvariant().CapitalizeFirst();
        object dlc = DlcSupport.InactiveDlcFor(typeof(WorkTypeDef), defName);

        return "SeldeTor_NeedsDlc".Translate(
            (what + " " + PriorityLabel(priority)).Named("WHAT"),
            dlc.Named("DLC"));
    }
}
