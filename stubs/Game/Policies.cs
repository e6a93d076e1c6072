// Stand-in for the game's policies and their databases (not the game's code).
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld
{
    public abstract class Policy : IExposable, ILoadReferenceable
    {
        public int id;
        public string label;

        protected Policy() { }
        protected Policy(int id, string label) { this.id = id; this.label = label; }

        protected abstract string LoadKey { get; }
        public abstract void CopyFrom(Policy other);

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref id, "id");
            Scribe_Values.Look(ref label, "label");
        }

        public string GetUniqueLoadID() => LoadKey + "_" + id;
        public override string ToString() => label;
    }

    public class ThingFilter : IExposable
    {
        private HashSet<string> allowed = new HashSet<string>();
        public void SetDisallowAll() => allowed.Clear();
        public void SetAllow(ThingDef def, bool allow) => Set(def.defName, allow);
        public void SetAllow(SpecialThingFilterDef def, bool allow) => Set(def.defName, allow);
        private void Set(string name, bool allow) { if (allow) allowed.Add(name); else allowed.Remove(name); }
        public void CopyAllowancesFrom(ThingFilter other) => allowed = new HashSet<string>(other.allowed);

        public void ExposeData()
        {
            var list = allowed.ToList();
            Scribe_Collections.Look(ref list, "allowed", LookMode.Value);
            allowed = new HashSet<string>(list ?? new List<string>());
        }
    }

    public class ApparelPolicy : Policy
    {
        public ThingFilter filter = new ThingFilter();
        public ApparelPolicy() { }
        protected override string LoadKey => "ApparelPolicy";
        public override void CopyFrom(Policy other) => filter.CopyAllowancesFrom(((ApparelPolicy)other).filter);
        public override void ExposeData() { base.ExposeData(); Scribe_Deep.Look(ref filter, "filter"); }
    }

    public class FoodPolicy : Policy
    {
        public ThingFilter filter = new ThingFilter();
        public FoodPolicy() { }
        protected override string LoadKey => "FoodPolicy";
        public override void CopyFrom(Policy other) => filter.CopyAllowancesFrom(((FoodPolicy)other).filter);
        public override void ExposeData() { base.ExposeData(); Scribe_Deep.Look(ref filter, "filter"); }
    }

    public class DrugPolicy : Policy
    {
        public DrugPolicyDef sourceDef;
        public DrugPolicy() { }
        protected override string LoadKey => "DrugPolicy";
        public override void CopyFrom(Policy other) => sourceDef = ((DrugPolicy)other).sourceDef;
        public override void ExposeData() { base.ExposeData(); Scribe_Defs.Look(ref sourceDef, "sourceDef"); }
    }

    public class ReadingPolicy : Policy
    {
        public ReadingPolicy() { }
        protected override string LoadKey => "ReadingPolicy";
        /// <summary>
        /// Copies nothing in this stub, unlike the game, whose reading policy copies its filters.
        /// </summary>
        public override void CopyFrom(Policy other) { }
    }

    /// <summary>One database of policies: the list, its default (the first), new and delete.</summary>
    public abstract class PolicyDatabase<T> : IExposable where T : Policy, new()
    {
        protected List<T> policies = new List<T>();
        public List<T> Policies => policies;

        protected T AddPolicy(string label)
        {
            var policy = new T { id = policies.Count == 0 ? 1 : policies.Max(p => p.id) + 1, label = label };
            policies.Add(policy);
            return policy;
        }

        public T MakeNewPolicy() => AddPolicy("Policy " + (policies.Count + 1));

        /// <summary>Deletes a policy; the pawns on it go to the default.</summary>
        public AcceptanceReport TryDelete(T policy)
        {
            if (policies.Count <= 1) return "Cannot delete the last policy.";
            policies.Remove(policy);
            if (Current.Game != null)
                foreach (var pawn in Current.Game.AllPawns) Replace(pawn, policy, policies[0]);
            return AcceptanceReport.WasAccepted;
        }

        protected abstract void Replace(Pawn pawn, T deleted, T replacement);

        public void ExposeData() => Scribe_Collections.Look(ref policies, "policies", LookMode.Deep);
    }

    public class OutfitDatabase : PolicyDatabase<ApparelPolicy>
    {
        public List<ApparelPolicy> AllOutfits => policies;
        /// <summary>
        /// An empty list gives null here, unlike the game, which first makes a new outfit and
        /// returns that.
        /// </summary>
        public ApparelPolicy DefaultOutfit() => policies.FirstOrDefault();
        public ApparelPolicy MakeNewOutfit() => MakeNewPolicy();
        public ApparelPolicy MakeNew(string labelKey, params string[] allowedTags)
        {
            var policy = AddPolicy(labelKey.Translate());
            foreach (var def in DefDatabase<ThingDef>.AllDefs.Where(d => d.apparel?.defaultOutfitTags?.Any(allowedTags.Contains) == true))
                policy.filter.SetAllow(def, true);
            return policy;
        }
        protected override void Replace(Pawn pawn, ApparelPolicy deleted, ApparelPolicy replacement)
        {
            if (pawn.outfits?.CurrentApparelPolicy == deleted) pawn.outfits.CurrentApparelPolicy = replacement;
        }
    }

    public class FoodRestrictionDatabase : PolicyDatabase<FoodPolicy>
    {
        public List<FoodPolicy> AllFoodRestrictions => policies;
        public FoodPolicy DefaultFoodRestriction() => policies.FirstOrDefault();
        public FoodPolicy MakeNew(string labelKey) => AddPolicy(labelKey.Translate());
        protected override void Replace(Pawn pawn, FoodPolicy deleted, FoodPolicy replacement)
        {
            if (pawn.foodRestriction?.CurrentFoodPolicy == deleted) pawn.foodRestriction.CurrentFoodPolicy = replacement;
        }
    }

    public class DrugPolicyDatabase : PolicyDatabase<DrugPolicy>
    {
        public List<DrugPolicy> AllPolicies => policies;
        public DrugPolicy DefaultDrugPolicy() => policies.FirstOrDefault();
        public DrugPolicy MakeNew(DrugPolicyDef def)
        {
            var policy = AddPolicy(def.label.CapitalizeFirst());
            policy.sourceDef = def;
            return policy;
        }
        protected override void Replace(Pawn pawn, DrugPolicy deleted, DrugPolicy replacement)
        {
            if (pawn.drugs?.CurrentPolicy == deleted) pawn.drugs.CurrentPolicy = replacement;
        }
    }

    public class ReadingPolicyDatabase : PolicyDatabase<ReadingPolicy>
    {
        public List<ReadingPolicy> AllReadingPolicies => policies;
        public ReadingPolicy DefaultReadingPolicy() => policies.FirstOrDefault();
        public ReadingPolicy MakeNew(string labelKey) => AddPolicy(labelKey.Translate());
        protected override void Replace(Pawn pawn, ReadingPolicy deleted, ReadingPolicy replacement)
        {
            if (pawn.reading?.CurrentPolicy == deleted) pawn.reading.CurrentPolicy = replacement;
        }
    }

    public struct AcceptanceReport
    {
        public bool Accepted;
        public string Reason;
        public static AcceptanceReport WasAccepted => new AcceptanceReport { Accepted = true };
        public static implicit operator AcceptanceReport(string reason) => new AcceptanceReport { Accepted = false, Reason = reason };
        public static implicit operator AcceptanceReport(TaggedString reason) => reason.RawText;
    }
}
