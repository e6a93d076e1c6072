/*
 * Holds one caste's settings: references to four game policies, a medical care value, work
 * priorities keyed by work type def name, an optional hourly schedule, a start-from-nothing flag
 * and a loadout id. Roles are read and written through switches on CasteSlot: GetSlot returns the
 * stored value as an object, SetSlotRaw passes incoming values through the slot normalizers, and
 * IsManaged treats null, negative or empty values as "don't change". CopyFrom gives the copy its
 * own schedule list and priority dictionary but shares the policy references. ExposeData saves
 * every field and, after loading, puts out-of-range values back into the same forms SetSlotRaw
 * produces.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace SeldeTor
{
    /// <summary>
    /// A named policy group ("Castes" tab). Each role is either managed by the caste
    /// or left unchanged.
    /// </summary>
    public class Caste : Policy
    {
        /// <summary>The setting "don't change".</summary>
        public const int Unmanaged = -1;

        /// <summary>
        /// The four policies are references to existing policy objects and are saved by reference;
        /// a null reference leaves that role unmanaged.
        /// </summary>
        private ApparelPolicy apparelPolicy;
        private FoodPolicy foodPolicy;
        private DrugPolicy drugPolicy;
        private ReadingPolicy readingPolicy;
        private int medCare = Unmanaged; // numeric value of the MedicalCareCategory, -1 = don't change
        /// <summary>
        /// An empty dictionary means work is unmanaged (see IsManaged), so this field is kept
        /// non-null by SetSlotRaw and by the load step.
        /// </summary>
        private Dictionary<string, int> workPriorities = new Dictionary<string, int>();
        /// <summary>
        /// After loading, a schedule whose length is not exactly 24 is dropped to null, which
        /// switches it off.
        /// </summary>
        private List<string> schedule;  // null = off; else one entry per hour
        private bool workStartFromNothing = false;
        private int loadoutId = Unmanaged; // loadout id, -1 = don't change

        protected override string LoadKey => "SolvitroCaste";

        /// <summary>
        /// Parameterless constructor used when the save system creates the object before ExposeData
        /// fills it.
        /// </summary>
        public Caste() { }
        public Caste(int id, string label) : base(id, label) { }

        public ApparelPolicy ApparelPolicy => apparelPolicy;
        public FoodPolicy FoodPolicy => foodPolicy;
        public DrugPolicy DrugPolicy => drugPolicy;
        public ReadingPolicy ReadingPolicy => readingPolicy;

        public int MedCare => medCare;
        /// <summary>
        /// Any non-negative value maps to the category with that number and any negative value
        /// gives null, e.g. 2 gives (MedicalCareCategory)2 and -1 gives null.
        /// </summary>
        public MedicalCareCategory? MedCareCategory => medCare >= 0 ? (MedicalCareCategory)(byte)medCare : (MedicalCareCategory?)null;

        /// <summary>One entry per hour, or null if no schedule is enforced.</summary>
        public IReadOnlyList<string> Schedule => schedule;

        /// <summary>
        /// This is a read-only view of the live dictionary; SetSlotRaw replaces the instance, so a
        /// view held from before that call keeps showing the old priorities.
        /// </summary>
        public IReadOnlyDictionary<string, int> WorkPriorities => workPriorities;

        /// <summary>Work priorities start from zero ("work start from nothing").</summary>
        public bool WorkStartFromNothing => workStartFromNothing;

        /// <summary>Weapon loadout id, or <see cref="Unmanaged"/>.</summary>
        public int LoadoutId => loadoutId;

        /// <summary>Priority for a work type def name, or null if "don't change".</summary>
        public int? WorkPriorityOf(string workTypeDefName)
        {
            // The null check returns "don't change" for a null name instead of letting the
            // dictionary lookup throw on a null key.
            if (workTypeDefName != null && workPriorities.TryGetValue(workTypeDefName, out var p))
            {
                return p;
            }
            return null;
        }

        /// <summary>
        /// Returns the stored value itself; MedCare and Loadout come back as boxed ints and are
        /// never null, even when unmanaged.
        /// </summary>
        public object GetSlot(CasteSlot slot)
        {
            switch (slot)
            {
                case CasteSlot.Apparel:
                    return apparelPolicy;
                case CasteSlot.Food:
                    return foodPolicy;
                case CasteSlot.Drug:
                    return drugPolicy;
                case CasteSlot.Reading:
                    return readingPolicy;
                case CasteSlot.MedCare:
                    return medCare; // unmanaged when negative
                case CasteSlot.Schedule:
                    return schedule;
                case CasteSlot.Work:
                    // Empty priorities are reported as null ("don't change"); otherwise the live
                    // dictionary is returned, not a copy.
                    return workPriorities.Count > 0 ? workPriorities : null;
                case CasteSlot.Loadout:
                    return loadoutId;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether the role is managed. Empty work priorities, a negative loadout id
        /// and negative medical care are unmanaged.
        /// </summary>
        public bool IsManaged(CasteSlot slot)
        {
            // The int slots need explicit checks because the boxed values from GetSlot are never
            // null; the work slot is checked by count directly.
            switch (slot)
            {
                case CasteSlot.MedCare:
                    return medCare >= 0;
                case CasteSlot.Schedule:
                    return schedule != null;
                case CasteSlot.Work:
                    return workPriorities.Count > 0;
                case CasteSlot.Loadout:
                    return loadoutId >= 0;
                default:
                    // The policy slots, and any slot not listed, count as managed when GetSlot
                    // returns a non-null value.
                    return GetSlot(slot) != null;
            }
        }

        public bool AnyManaged()
        {
            // Stops at the first managed slot in CasteUtility.AllSlots; a caste with nothing set
            // returns false.
            foreach (var slot in CasteUtility.AllSlots)
            {
                if (IsManaged(slot)) { return true; }
            }
            return false;
        }

        /// <summary>Sets a role. Work priorities are stored as def names.</summary>
        internal void SetSlotRaw(CasteSlot slot, object value)
        {
            // A slot not listed here is ignored.
            switch (slot)
            {
                case CasteSlot.Apparel:
                    // The "as" casts mean null or a value of another type clears the policy to
                    // unmanaged instead of throwing.
                    apparelPolicy = value as ApparelPolicy;
                    break;
                case CasteSlot.Food:
                    foodPolicy = value as FoodPolicy;
                    break;
                case CasteSlot.Drug:
                    drugPolicy = value as DrugPolicy;
                    break;
                case CasteSlot.Reading:
                    readingPolicy = value as ReadingPolicy;
                    break;
                case CasteSlot.MedCare:
                    medCare = CasteUtility.ToMedCare(value);
                    break;
                case CasteSlot.Schedule:
                    schedule = ScheduleSlot.Normalize(value);
                    break;
                case CasteSlot.Work:
                    // If normalizing yields null, an empty dictionary is stored so the field stays
                    // non-null and the slot reads as unmanaged.
                    workPriorities = WorkSlot.Normalize(value) ?? new Dictionary<string, int>();
                    break;
                case CasteSlot.Loadout:
                    loadoutId = CasteUtility.ToLoadoutId(value);
                    break;
            }
        }

        internal void SetWorkStartFromNothingRaw(bool value)
        {
            workStartFromNothing = value;
        }

        public override void CopyFrom(Policy other)
        {
            // If other is not a Caste, nothing is copied and no error is raised.
            if (other is Caste o)
            {
                apparelPolicy = o.apparelPolicy;
                foodPolicy = o.foodPolicy;
                drugPolicy = o.drugPolicy;
                readingPolicy = o.readingPolicy;
                medCare = o.medCare;
                // The schedule and priorities are copied so that later edits to one caste do not
                // change the other; the policy objects stay shared.
                schedule = o.schedule == null ? null : new List<string>(o.schedule);
                workPriorities = new Dictionary<string, int>(o.workPriorities);
                workStartFromNothing = o.workStartFromNothing;
                loadoutId = o.loadoutId;
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref apparelPolicy, "apparelPolicy");
            Scribe_References.Look(ref foodPolicy, "foodPolicy");
            Scribe_References.Look(ref drugPolicy, "drugPolicy");
            Scribe_References.Look(ref readingPolicy, "readingPolicy");
            // The -1 defaults make saves without these keys load as unmanaged.
            Scribe_Values.Look(ref medCare, "medCare", -1);
            Scribe_Collections.Look(ref schedule, "schedule", LookMode.Value);
            Scribe_Collections.Look(ref workPriorities, "workPriorities", LookMode.Value, LookMode.Value);
            Scribe_Values.Look(ref workStartFromNothing, "workStartFromNothing", false);
            Scribe_Values.Look(ref loadoutId, "loadoutId", -1);

            // After loading, values pass through the same converters SetSlotRaw uses, e.g. a saved
            // schedule of 23 entries becomes null.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                medCare = CasteUtility.ToMedCare(medCare);
                // A save without the key may leave the dictionary null, which would break the
                // non-null rule used by IsManaged and WorkPriorityOf.
                if (workPriorities == null) { workPriorities = new Dictionary<string, int>(); }
                if (schedule != null && schedule.Count != 24) { schedule = null; }
                loadoutId = CasteUtility.ToLoadoutId(loadoutId);
            }
        }

        public override string ToString() => $"Caste({id}, {label})";
    }
}
