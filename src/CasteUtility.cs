/*
 * Maps each caste slot onto a pawn's policies, medical care, timetable, work priorities or
 * loadout, and reads or writes it. Apply pushes a caste's managed slots onto a pawn. Snapshot
 * records the pawn's own values, and what already matched, before a caste is assigned. Restore and
 * RestoreWork later use that record to pick, per slot and per work type, either the caste's value
 * or the pawn's own value. Policies that have left their database are never written, and the
 * affected caste is told once, after the loop, to give them up.
 */
namespace SeldeTor;

using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

public static class CasteUtility
{
    /// <summary>
    /// Apply, Snapshot and Restore all walk slots in this order, so the five policy-like slots are
    /// handled before Schedule, Work and Loadout.
    /// </summary>
    public static readonly CasteSlot[] AllSlots =
    {
        CasteSlot.Apparel, CasteSlot.Food, CasteSlot.Drug, CasteSlot.Reading, CasteSlot.MedCare,
        CasteSlot.Schedule, CasteSlot.Work, CasteSlot.Loadout,
    };

    public static readonly CasteSlot[] PolicySlots = { CasteSlot.Apparel, CasteSlot.Food, CasteSlot.Drug, CasteSlot.Reading, CasteSlot.MedCare };

    /// <summary>
    /// Compares enum values, so it is true for MedCare and every slot declared before it in
    /// CasteSlot. MedCare holds an int rather than a Policy, which is why callers exclude it before
    /// calling PolicyExists.
    /// </summary>
    public static bool IsPolicySlot(CasteSlot slot) => slot <= CasteSlot.MedCare;

    /// <summary>Own faction and prisoners of the colony.</summary>
    public static bool IsPlayerSide(Pawn pawn)
        => pawn != null && (pawn.Faction == Faction.OfPlayer || pawn.IsPrisonerOfColony);

    /// <summary>
    /// Membership needs a humanlike pawn on the player side that the game component does not report
    /// as gone. Dead pawns are not excluded here.
    /// </summary>
    public static bool CanBeMember(Pawn pawn)
        => pawn != null
        && !GameComponent_SeldeTor.IsGone(pawn)
        && pawn.RaceProps != null
        && pawn.RaceProps.Humanlike
        && IsPlayerSide(pawn);

    /// <summary>
    /// Gives null for non-mutants, so the `?.flag == true` checks below come out false for them.
    /// </summary>
    private static MutantDef MutantDefFor(Pawn pawn) => pawn.IsMutant ? pawn.mutant.Def : null;

    // A loaded mutant whose def is missing exposes a null Def.
    internal static bool IsMutantWithoutDef(Pawn pawn) => pawn != null && pawn.IsMutant && pawn.mutant.Def == null;

    /// <summary>
    /// Quest lodgers, prisoners and mutants whose def disables policies keep no policies of their
    /// own.
    /// </summary>
    private static bool CanTakeOwnPolicies(Pawn pawn)
        => !pawn.IsQuestLodger() && !pawn.IsPrisoner && !PoliciesDisabled(pawn);

    /// <summary>
    /// Unlike IsPlayerSide, this accepts only pawns of the player faction, so prisoners are
    /// excluded twice: here and by CanTakeOwnPolicies.
    /// </summary>
    private static bool IsColonistOrSlave(Pawn pawn)
        => pawn.Faction == Faction.OfPlayer
            && pawn.RaceProps != null && pawn.RaceProps.Humanlike
            && CanTakeOwnPolicies(pawn);

    /// <summary>
    /// Work and Loadout depend on their WorkSlot and WeaponsTab switches. Every other slot is
    /// always active.
    /// </summary>
    public static bool SlotActive(CasteSlot slot) => slot switch
    {
        CasteSlot.Work => WorkSlot.Active,
        CasteSlot.Loadout => WeaponsTab.Active,
        _ => true,
    };

    public static bool CanUse(Pawn pawn, CasteSlot slot)
    {
        // Dead pawns still count; a pawn destroyed without dying, or a mutant
        // with no Def, does not.
        if (pawn == null || (pawn.Destroyed && !pawn.Dead) || IsMutantWithoutDef(pawn)) return false;

        switch (slot)
        {
            case CasteSlot.Apparel:
                // `!= true` lets non-mutants through (null def) and refuses only mutants whose def
                // disables apparel.
                return pawn.outfits != null && CanTakeOwnPolicies(pawn) && MutantDefFor(pawn)?.disableApparel != true;
            case CasteSlot.Drug:
                return pawn.drugs != null && CanTakeOwnPolicies(pawn);
            case CasteSlot.Reading:
                return pawn.reading != null && CanTakeOwnPolicies(pawn);
            case CasteSlot.Food:
                // Food skips CanTakeOwnPolicies, so prisoners and quest lodgers can still take a
                // food policy. Babies and policy-disabled mutants cannot.
                return pawn.foodRestriction != null && pawn.foodRestriction.Configurable
                    && !pawn.DevelopmentalStage.Baby() && !PoliciesDisabled(pawn);
            case CasteSlot.MedCare:
                // Medical care has no faction or policy check. Any flesh pawn with player settings
                // qualifies.
                return pawn.playerSettings != null && pawn.RaceProps != null && pawn.RaceProps.IsFlesh;
            case CasteSlot.Schedule:
                // Subhuman mutants get no timetable slot even when they have a timetable.
                return ScheduleSlot.HasTimetable(pawn) && CanTakeOwnPolicies(pawn) && !IsSubhumanMutant(pawn);
            case CasteSlot.Work:
                return WorkSlot.Active && WorkSlot.HasWorkSettings(pawn) && IsColonistOrSlave(pawn);
            case CasteSlot.Loadout:
                return WeaponsTab.Active && IsColonistOrSlave(pawn);
            default:
                return false;
        }
    }

    internal static bool PoliciesDisabled(Pawn pawn) => MutantDefFor(pawn)?.disablePolicies == true;

    private static bool IsSubhumanMutant(Pawn pawn) => MutantDefFor(pawn)?.consideredSubhuman == true;

    /// <returns>The value to store - policies as references, the rest as
    /// copied values; null when the pawn has nothing for the slot.</returns>
    public static object CurrentValue(Pawn pawn, CasteSlot slot)
    {
        if (pawn == null) return null;
        switch (slot)
        {
            case CasteSlot.Apparel: return pawn.outfits?.CurrentApparelPolicy;
            case CasteSlot.Food: return pawn.foodRestriction?.CurrentFoodPolicy;
            case CasteSlot.Drug: return pawn.drugs?.CurrentPolicy;
            case CasteSlot.Reading: return pawn.reading?.CurrentPolicy;
            // Boxed as int rather than the enum, so SameValue compares it by value with stored
            // caste values.
            case CasteSlot.MedCare: return pawn.playerSettings == null ? null : (int)pawn.playerSettings.medCare;
            case CasteSlot.Schedule: return ScheduleSlot.Of(pawn);
            case CasteSlot.Work: return WorkSlot.Of(pawn, true);
            // The conditional needs a common type, so null is typed as int? and boxes to a plain
            // null.
            case CasteSlot.Loadout: return CanUse(pawn, CasteSlot.Loadout) ? WeaponsTab.LoadoutOf(pawn) : (int?)null;
            default: return null;
        }
    }

    /// <summary>Reference equality for policies so two database entries sharing
    /// a label stay distinct; value equality for the stored copies.</summary>
    public static bool SameValue(object a, object b)
    {
        // Boxed ints are compared by value: two separate boxes of 2 are equal, although
        // ReferenceEquals would say no.
        if (a is int ai && b is int bi) return ai == bi;
        // Schedules must agree entry by entry and in order.
        if (a is IReadOnlyList<string> ah && b is IReadOnlyList<string> bh) return ah.SequenceEqual(bh);
        // Work maps are equal only with the same keys and the same priorities. For example,
        // {Cooking:3} and {Cooking:3, Hauling:1} differ on Count alone.
        if (a is IReadOnlyDictionary<string, int> ad && b is IReadOnlyDictionary<string, int> bd)
            return ad.Count == bd.Count && ad.All(kv => bd.TryGetValue(kv.Key, out var v) && v == kv.Value);
        return ReferenceEquals(a, b);
    }

    /// <summary>True when the pawn already has what the caste asks of this slot.</summary>
    public static bool Matches(Pawn pawn, CasteSlot slot, object casteValue) => slot switch
    {
        CasteSlot.Schedule => ScheduleSlot.Matches(pawn, casteValue as IReadOnlyList<string>),
        CasteSlot.Work => WorkSlot.MatchesAll(pawn, casteValue as IReadOnlyDictionary<string, int>),
        CasteSlot.Loadout => casteValue is int id && WeaponsTab.LoadoutOf(pawn) == id,
        _ => SameValue(CurrentValue(pawn, slot), casteValue),
    };

    /// <summary>
    /// Returns the slots actually written. The list is empty when the mod is disabled, an argument
    /// is null or the pawn is gone.
    /// </summary>
    public static List<CasteSlot> Apply(Pawn pawn, Caste caste)
    {
        var touched = new List<CasteSlot>();
        if (!SeldeTorMod.Enabled || pawn == null || caste == null || GameComponent_SeldeTor.IsGone(pawn)) return touched;

        var unmanageMissing = false;
        foreach (var slot in AllSlots)
        {
            if (!caste.IsManaged(slot)) continue;
            var value = caste.GetSlot(slot);

            // A deleted policy is not written; the caste gives the slot up.
            if (IsPolicySlot(slot) && slot != CasteSlot.MedCare && !PolicyExists(value as Policy))
            {
                unmanageMissing = true;
                continue;
            }

            // Existence is checked only when the pawn can use the slot, so a pawn without loadout
            // support never makes the caste drop its loadout.
            if (slot == CasteSlot.Loadout && CanUse(pawn, slot) && !WeaponsTab.Exists(caste.LoadoutId))
            {
                unmanageMissing = true; // deleted out from under it
                continue;
            }

            // Work is written from the caste's own priority map and start-from-nothing flag, not
            // from GetSlot. WriteSlot would pass false for that flag.
            var wrote = slot == CasteSlot.Work
                ? CanUse(pawn, slot) && WorkSlot.Write(pawn, caste.WorkPriorities, caste.WorkStartFromNothing)
                : WriteSlot(pawn, slot, value);
            // Only successful writes are reported. A pawn unable to use a slot, or a value of the
            // wrong type, leaves the slot out.
            if (wrote) touched.Add(slot);
        }
        // Unmanaged once for all missing slots.
        if (unmanageMissing) CasteManager.UnmanageMissingPolicies(caste);
        return touched;
    }

    /// <returns>false when the pawn cannot use the slot or the value does not fit it.</returns>
    internal static bool WriteSlot(Pawn pawn, CasteSlot slot, object value)
    {
        // CanUse has already checked the component each case dereferences below, such as outfits
        // for Apparel or playerSettings for MedCare.
        if (!CanUse(pawn, slot)) return false;
        switch (slot)
        {
            case CasteSlot.Apparel:
                if (value is not ApparelPolicy op) return false;
                pawn.outfits.CurrentApparelPolicy = op;
                return true;
            case CasteSlot.Food:
                if (value is not FoodPolicy fp) return false;
                pawn.foodRestriction.CurrentFoodPolicy = fp;
                return true;
            case CasteSlot.Drug:
                if (value is not DrugPolicy dp) return false;
                pawn.drugs.CurrentPolicy = dp;
                return true;
            case CasteSlot.Reading:
                if (value is not ReadingPolicy rp) return false;
                pawn.reading.CurrentPolicy = rp;
                return true;
            case CasteSlot.MedCare:
            {
                var medCare = ToMedCare(value);
                if (medCare < 0) return false;
                // ToMedCare yields only 0 to 4 or -1, so after the check the byte cast cannot
                // wrap.
                pawn.playerSettings.medCare = (MedicalCareCategory)(byte)medCare;
                return true;
            }
            case CasteSlot.Schedule: return ScheduleSlot.Write(pawn, value as IReadOnlyList<string>);
            case CasteSlot.Work: return WorkSlot.Write(pawn, value as IReadOnlyDictionary<string, int>, false);
            case CasteSlot.Loadout:
            {
                var id = ToLoadoutId(value);
                // An id below 0 is rejected before the loadout is set. Whether the loadout exists
                // is left to the caller.
                return id >= 0 && WeaponsTab.SetLoadout(pawn, id);
            }
            default: return false;
        }
    }

    /// <summary>Records the pawn's own values before a caste is assigned, and
    /// which of the caste's slots and work types the pawn already matched.</summary>
    internal static void Snapshot(Pawn pawn, Caste caste, FormerCaste record)
    {
        if (pawn == null || record == null) return;
        // Stores which slots and which work types the caste covered at this moment. Restore and
        // RestoreWork use this to spot slots and types the caste took on later.
        record.managed = caste == null ? new List<CasteSlot>() : AllSlots.Where(caste.IsManaged).ToList();
        record.listedWork = caste == null ? new List<string>() : caste.WorkPriorities.Keys.ToList();
        foreach (var slot in AllSlots)
        {
            // Slots the pawn cannot use leave their record fields unchanged and are never marked
            // as followed.
            if (!CanUse(pawn, slot)) continue;
            switch (slot)
            {
                case CasteSlot.Apparel: record.apparel = pawn.outfits.CurrentApparelPolicy; break;
                case CasteSlot.Food: record.food = pawn.foodRestriction.CurrentFoodPolicy; break;
                case CasteSlot.Drug: record.drug = pawn.drugs.CurrentPolicy; break;
                case CasteSlot.Reading: record.reading = pawn.reading.CurrentPolicy; break;
                case CasteSlot.MedCare: record.medCare = (int)pawn.playerSettings.medCare; break;
                case CasteSlot.Schedule: record.schedule = ScheduleSlot.Of(pawn)?.ToList(); break;
                case CasteSlot.Work: record.work = WorkSlot.Of(pawn, false); break;
                // -1 stands for "no loadout", and OwnValue treats any negative id as nothing to
                // restore.
                case CasteSlot.Loadout: record.loadoutId = WeaponsTab.LoadoutOf(pawn) ?? -1; break;
            }
            // Work is left out here because it is tracked per work type in followedWork below.
            if (caste != null && caste.IsManaged(slot) && slot != CasteSlot.Work && Matches(pawn, slot, caste.GetSlot(slot)))
                record.followed.Add(slot);
        }
        // Each decided work type the pawn already has at the caste's priority is remembered.
        // RestoreWork then hands back the caste's value for that type instead of the pawn's own.
        var decided = WorkSlot.Decided(caste);
        if (decided != null && CanUse(pawn, CasteSlot.Work))
            foreach (var kv in decided)
                if (WorkSlot.Matches(pawn, kv.Key, kv.Value))
                    record.followedWork.Add(kv.Key);
    }

    /// <summary>What to put back into a slot the caste gives up - the own value
    /// when it had one and still exists, otherwise null.</summary>
    internal static object OwnValue(FormerCaste record, CasteSlot slot) => slot switch
    {
        CasteSlot.Apparel => PolicyExists(record.apparel) ? record.apparel : null,
        CasteSlot.Food => PolicyExists(record.food) ? record.food : null,
        CasteSlot.Drug => PolicyExists(record.drug) ? record.drug : null,
        CasteSlot.Reading => PolicyExists(record.reading) ? record.reading : null,
        CasteSlot.MedCare => ToMedCare(record.medCare) >= 0 ? record.medCare : null,
        CasteSlot.Schedule => record.schedule is { Count: 24 }
            ? ScheduleSlot.Normalize(record.schedule)
            : null,
        CasteSlot.Loadout => record.loadoutId >= 0 ? record.loadoutId : null,
        _ => null,
    };

    /// <summary>Writes back the slots the previous caste manages, and those the
    /// other caste manages where the pawn is on what it asks.</summary>
    internal static void Restore(Pawn pawn, Caste previous, Caste away, FormerCaste record)
    {
        // Does nothing when the mod is disabled, any required argument is null or the pawn is
        // gone.
        if (!SeldeTorMod.Enabled || pawn == null || record == null || GameComponent_SeldeTor.IsGone(pawn)) return;
        var unmanageMissing = false;

        foreach (var slot in AllSlots)
        {
            // Slots the pawn cannot use are never touched, whichever caste manages them.
            if (!CanUse(pawn, slot)) continue;
            if (slot == CasteSlot.Work) { RestoreWork(pawn, previous, away, record); continue; }
            var own = OwnValue(record, slot);

            object back;
            if (previous != null && previous.IsManaged(slot))
            {
                // The caste's value when the pawn followed it, when the slot was
                // not managed at the snapshot, or when there is no own value;
                // otherwise the own value.
                var stored = record.Followed(slot) || !record.WasManaged(slot) || own == null;
                // For example, if the pawn had its own apparel policy, did not follow the caste at
                // the snapshot and the slot was managed then, its own policy goes back.
                back = stored ? previous.GetSlot(slot) : own;
            }
            else if (away != null && away.IsManaged(slot) && Matches(pawn, slot, away.GetSlot(slot)))
            {
                back = own; // the pawn is on what the other caste asks for this slot
            }
            else continue;

            // No own value and no caste value means the slot is left as it is.
            if (back == null) continue;
            if (IsPolicySlot(slot) && slot != CasteSlot.MedCare && !PolicyExists(back as Policy))
            {
                unmanageMissing = true; // the policy is gone
                continue;
            }
            if (slot == CasteSlot.Loadout && !WeaponsTab.Exists(ToLoadoutId(back)))
            {
                unmanageMissing = true;
                continue;
            }
            // Writing only on a mismatch avoids rewriting a slot that already holds the value.
            if (!Matches(pawn, slot, back)) WriteSlot(pawn, slot, back);
        }
        // Missing ones are unmanaged once on the previous caste.
        if (unmanageMissing && previous != null) CasteManager.UnmanageMissingPolicies(previous);
    }

    // Work is restored per work type rather than over the whole dictionary.
    private static void RestoreWork(Pawn pawn, Caste previous, Caste away, FormerCaste record)
    {
        // The previous caste's decided work types are written back, and the other caste's are only
        // undone.
        var asked = WorkSlot.Decided(previous);
        var left = WorkSlot.Decided(away);
        // Nothing to hand back on this end: leave them alone completely.
        if (asked == null && left == null) return;

        foreach (var def in DefDatabase<WorkTypeDef>.AllDefsListForReading)
        {
            var type = def.defName;
            var own = 0;
            // A work type missing from the record counts as having no own value, with own left at
            // 0.
            var hadOwn = record.work != null && record.work.TryGetValue(type, out own);

            int target;
            var kept = false;
            if (asked != null && asked.TryGetValue(type, out var value))
            {
                // A type the previous caste lists now but did not list at the snapshot was never
                // the pawn's choice, so the caste's value wins.
                var newlyListed = previous.WorkPriorities.ContainsKey(type) && !record.WasListed(type);
                kept = record.FollowedWork(type) || newlyListed || !hadOwn;
                // For example, own Cooking 2, caste asks 1, the pawn was not on 1 at the snapshot
                // and Cooking was listed then: kept is false and the target is 2.
                target = kept ? value : own;
            }
            else if (left != null && hadOwn && left.TryGetValue(type, out var leftwith) && WorkSlot.Matches(pawn, type, leftwith))
                target = own;
            else continue;

            // A kept caste value is also written while ManualPriorities is false, even when
            // Matches already reports it.
            if (!WorkSlot.Matches(pawn, type, target) || (kept && !WorkSlot.ManualPriorities))
                WorkSlot.WriteType(pawn, type, target);
        }
    }

    /// <summary>
    /// Checks whether the policy is still in its list in the current game's database. The result is
    /// false with no game loaded, a null policy, a missing list or any other Policy subtype.
    /// </summary>
    public static bool PolicyExists(Policy policy)
    {
        var db = Current.Game;
        if (policy == null || db == null) return false;
        return policy switch
        {
            ApparelPolicy ap => db.outfitDatabase?.AllOutfits?.Contains(ap) == true,
            FoodPolicy f => db.foodRestrictionDatabase?.AllFoodRestrictions?.Contains(f) == true,
            DrugPolicy d => db.drugPolicyDatabase?.AllPolicies?.Contains(d) == true,
            ReadingPolicy r => db.readingPolicyDatabase?.AllReadingPolicies?.Contains(r) == true,
            _ => false,
        };
    }

    /// <summary>Accepts the enum, a boxed byte or an int.</summary>
    public static int ToMedCare(object value)
    {
        var raw = value switch
        {
            MedicalCareCategory m => (int)m,
            int i => i,
            byte b => b,
            _ => -1,
        };
        // Anything outside 0 to 4, or of another type, becomes -1. For example, byte 2 gives 2,
        // int 7 gives -1 and a string gives -1.
        return raw is >= 0 and <= 4 ? raw : -1;
    }

    /// <summary>Does not check that the loadout exists.</summary>
    public static int ToLoadoutId(object value) => value is int id && id >= 0 ? id : -1;

    /// <summary>null fits everything (it clears the slot).</summary>
    public static bool FitsSlot(CasteSlot slot, object value) => value == null || slot switch
    {
        CasteSlot.Apparel => value is ApparelPolicy,
        CasteSlot.Food => value is FoodPolicy,
        CasteSlot.Drug => value is DrugPolicy,
        CasteSlot.Reading => value is ReadingPolicy,
        CasteSlot.MedCare => value is int || value is MedicalCareCategory || value is byte,
        CasteSlot.Schedule => ScheduleSlot.Fits(value),
        CasteSlot.Work => WorkSlot.Fits(value),
        CasteSlot.Loadout => value is int,
        _ => false,
    };

    /// <summary>
    /// MedCare and Loadout become plain ints, with -1 when invalid. Schedule and Work go to their
    /// own normalizers, and policies pass through unchanged.
    /// </summary>
    public static object NormalizeSlotValue(CasteSlot slot, object value) => slot switch
    {
        CasteSlot.MedCare => ToMedCare(value),
        CasteSlot.Schedule => ScheduleSlot.Normalize(value),
        CasteSlot.Work => WorkSlot.Normalize(value),
        CasteSlot.Loadout => ToLoadoutId(value),
        _ => value,
    };

    /// <summary>
    /// The translation key is built from the enum name, for example SeldeTor_SlotApparel.
    /// </summary>
    public static string SlotLabel(CasteSlot slot) => $"SeldeTor_Slot{slot}".Translate();

    /// <summary>
    /// MedCare and Loadout show the unmanaged label for invalid values. A valid loadout id without
    /// a name is shown through the unknown-loadout text with the id filled in.
    /// </summary>
    public static string ValueLabel(CasteSlot slot, object value) => slot switch
    {
        CasteSlot.MedCare => ToMedCare(value) is var raw && raw >= 0
            ? ((MedicalCareCategory)(byte)raw).GetLabel()
            : "SeldeTor_Unmanaged".Translate().ToString(),
        CasteSlot.Schedule => ScheduleSlot.Summary(value as IReadOnlyList<string>),
        CasteSlot.Work => WorkSlot.Summary(value as IReadOnlyDictionary<string, int>),
        CasteSlot.Loadout => ToLoadoutId(value) is var id && id >= 0
            ? WeaponsTab.NameOf(id) ?? "SeldeTor_LoadoutUnknown".Translate(id).ToString()
            : "SeldeTor_Unmanaged".Translate().ToString(),
        _ => (value as Policy)?.label ?? "SeldeTor_Unmanaged".Translate().ToString(),
    };
}
