// Stand-in for the game's things and pawns (not the game's code): a pawn with the trackers the
// mod reads and writes, and the moves it patches, which change the game's state for real and are
// not inlined, so the patches run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public class Thing : ILoadReferenceable, IExposable
    {
        private static int nextId = 1;
        /// <summary>
        /// Ids come from a static counter as each object is constructed, unlike the game, which
        /// hands out thing ids through its unique id manager when a thing is made.
        /// </summary>
        public int thingIDNumber = nextId++;
        public string def = "Human";
        public IThingHolder holder;
        private bool destroyed, discarded;

        public string ThingID => def + thingIDNumber;
        public Map Map => holder as Map;
        public bool Spawned => holder is Map;
        public bool Destroyed => destroyed;
        public bool Discarded => discarded;
        public IThingHolder ParentHolder => holder;
        public string GetUniqueLoadID() => "Thing_" + ThingID;

        public virtual void Destroy()
        {
            DeSpawn();
            destroyed = true;
        }

        public void Discard()
        {
            Destroy();
            discarded = true;
        }

        /// <summary>Leaves whatever holds it.</summary>
        public void DeSpawn()
        {
            switch (holder)
            {
                case Map map: map.mapPawns.AllPawns.Remove(this as Pawn); break;
                case Caravan caravan: caravan.pawns.Remove(this as Pawn); break;
                case WorldPawns world: world.Remove(this as Pawn); break;
                case ActiveTransporterInfo transporter:
                    transporter.pawns.Remove(this as Pawn);
                    (transporter.parent as Map)?.mapPawns.AllPawns.Remove(this as Pawn);
                    break;
            }
            holder = null;
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref def, "def");
            Scribe_Values.Look(ref destroyed, "destroyed");
            Scribe_Values.Look(ref discarded, "discarded");
            if (Scribe.mode == LoadSaveMode.LoadingVars) nextId = Math.Max(nextId, thingIDNumber + 1);
        }
    }

    public class Map : IThingHolder, ILoadReferenceable, IExposable
    {
        public int uniqueID;
        public MapPawns mapPawns = new MapPawns();
        public List<Corpse> corpses = new List<Corpse>();

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Collections.Look(ref mapPawns.AllPawns, "pawns", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) foreach (var pawn in mapPawns.AllPawns) pawn.holder = this;
            Scribe_Collections.Look(ref corpses, "corpses", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) foreach (var corpse in corpses) corpse.holder = this;
        }
        public IThingHolder ParentHolder => Find.World;
        public string GetUniqueLoadID() => "Map_" + uniqueID;
    }

    public class MapPawns
    {
        /// <summary>The map's pawns: spawned, or held in a transporter on the map.</summary>
        public List<Pawn> AllPawns = new List<Pawn>();
        public List<Pawn> AllPawnsSpawned => AllPawns.Where(p => p.Spawned).ToList();
    }

    public static class GenSpawn
    {
        public static Pawn Spawn(Pawn pawn, Map map)
        {
            pawn.DeSpawn();
            map.mapPawns.AllPawns.Add(pawn);
            pawn.holder = map;
            return pawn;
        }
    }

    public class RaceProperties
    {
        public bool Humanlike = true;
        public bool IsFlesh = true;
    }

    /// <summary>A dead pawn's body on a map; it holds the pawn, in the save too.</summary>
    public class Corpse : Thing
    {
        public Pawn InnerPawn;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref InnerPawn, "innerPawn");
            if (Scribe.mode == LoadSaveMode.LoadingVars && InnerPawn != null) InnerPawn.Corpse = this;
        }
    }

    public class Pawn : Thing
    {
        public string name;
        private Faction factionInt;
        public RaceProperties RaceProps = new RaceProperties();
        public DevelopmentalStage DevelopmentalStage = DevelopmentalStage.Adult;
        public bool questLodger;
        public bool teleporting;
        public Pawn_MutantTracker mutant;
        public Pawn_GuestTracker guest;
        public Pawn_OutfitTracker outfits;
        public Pawn_FoodRestrictionTracker foodRestriction;
        public Pawn_DrugPolicyTracker drugs;
        public Pawn_ReadingPolicyTracker reading;
        public Pawn_PlayerSettings playerSettings;
        public Pawn_TimetableTracker timetable;
        public Pawn_WorkSettings workSettings;
        public HashSet<string> disabledWork = new HashSet<string>();
        private bool dead;
        public Corpse Corpse;

        public Pawn()
        {
            guest = new Pawn_GuestTracker(this);
            outfits = new Pawn_OutfitTracker();
            foodRestriction = new Pawn_FoodRestrictionTracker();
            drugs = new Pawn_DrugPolicyTracker();
            reading = new Pawn_ReadingPolicyTracker();
            playerSettings = new Pawn_PlayerSettings(this);
            timetable = new Pawn_TimetableTracker();
            workSettings = new Pawn_WorkSettings(this);
        }

        public Faction Faction => factionInt;
        public string LabelShort => name;
        public string LabelShortCap => name.CapitalizeFirst();
        public bool Dead => dead;
        public bool IsMutant => mutant != null;
        public bool IsPrisoner => guest != null && guest.IsPrisoner;
        public bool IsPrisonerOfColony => IsPrisoner && guest.HostFaction != null && guest.HostFaction == Faction.OfPlayerSilentFail;
        public bool IsSlave => guest != null && guest.IsSlave;
        public bool IsSlaveOfColony => IsSlave && Faction != null && Faction == Faction.OfPlayerSilentFail;
        public bool WorkTypeIsDisabled(WorkTypeDef def) => disabledWork.Contains(def.defName);
        public override string ToString() => name;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref name, "name");
            Scribe_References.Look(ref factionInt, "faction");
            Scribe_Values.Look(ref DevelopmentalStage, "developmentalStage", DevelopmentalStage.Adult);
            Scribe_Values.Look(ref questLodger, "questLodger");
            Scribe_Values.Look(ref dead, "dead");
            var disabled = disabledWork.ToList();
            Scribe_Collections.Look(ref disabled, "disabledWork", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars) disabledWork = new HashSet<string>(disabled ?? new List<string>());
            guest.ExposeData();
            Scribe_References.Look(ref outfits.CurrentApparelPolicy, "apparelPolicy");
            Scribe_References.Look(ref foodRestriction.CurrentFoodPolicy, "foodPolicy");
            Scribe_References.Look(ref drugs.CurrentPolicy, "drugPolicy");
            Scribe_References.Look(ref reading.CurrentPolicy, "readingPolicy");
            Scribe_Values.Look(ref playerSettings.medCare, "medCare", MedicalCareCategory.Best, true);
            Scribe_Collections.Look(ref timetable.times, "timetable", LookMode.Def);
            // An hour whose assignment is not loaded (a DLC that is off) becomes Anything, as in the game.
            if (Scribe.mode == LoadSaveMode.LoadingVars) timetable.times = timetable.times.Select(t => t ?? TimeAssignmentDefOf.Anything).ToList();
            Scribe_Collections.Look(ref workSettings.priorities, "workPriorities", LookMode.Value, LookMode.Value);
        }

        /// <summary>Joins another faction. A prisoner or slave that joins the player is freed of that status.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFaction(Faction newFaction, Pawn recruiter = null)
        {
            factionInt = newFaction;
            if (newFaction != null && newFaction.IsPlayer && IsPrisoner) guest.SetGuestStatusRaw(null, GuestStatus.Guest);
            else if (newFaction != null && !newFaction.IsPlayer && guest.HostFaction != null && guest.HostFaction.IsPlayer && IsSlave)
                guest.SetGuestStatusRaw(null, GuestStatus.Guest);
        }

        internal void SetFactionRaw(Faction faction) => factionInt = faction;

        /// <summary>Leaves its map: into a caravan when allowed (the player's pawns and prisoners), else to the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitMap(bool allowedToJoinOrCreateCaravan)
        {
            if (!Spawned) throw new InvalidOperationException(name + " is not on a map.");
            DeSpawn();
            if (allowedToJoinOrCreateCaravan && (Faction != null && Faction.IsPlayer || IsPrisonerOfColony))
            {
                // A new caravan is made on every exit here, unlike the game, which can also put
                // the pawn into a caravan that is already there.
                var caravan = new Caravan();
                Find.World.caravans.Add(caravan);
                caravan.pawns.Add(this);
                holder = caravan;
            }
            else
            {
                Find.WorldPawns.PassToWorld(this);
            }
        }

        /// <summary>
        /// A trade of this pawn: bought, it joins the player (as a slave where it was one); sold,
        /// it goes to the trader's faction and the world.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreTraded(TradeAction action, Pawn playerNegotiator, Faction trader)
        {
            if (action == TradeAction.PlayerBuys)
            {
                if (IsSlave) guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Slave);
                else SetFaction(Faction.OfPlayer, playerNegotiator);
                if (!Spawned && playerNegotiator?.Map != null) { DeSpawn(); GenSpawn.Spawn(this, playerNegotiator.Map); }
            }
            else if (action == TradeAction.PlayerSells)
            {
                bool slave = IsSlave;
                if (IsPrisoner) guest.SetGuestStatusRaw(null, GuestStatus.Guest);
                SetFaction(trader);
                if (slave) guest.SetGuestStatusRaw(trader, GuestStatus.Slave);
                DeSpawn();
                Find.WorldPawns.PassToWorld(this);
            }
        }

        /// <summary>Dies; a pawn on a map leaves a corpse there.</summary>
        public void Kill()
        {
            dead = true;
            var map = Map;
            if (map != null)
            {
                DeSpawn();
                Corpse = new Corpse { InnerPawn = this, def = "Corpse" };
                Corpse.holder = map;
                map.corpses.Add(Corpse);
            }
        }
    }

    public class Pawn_MutantTracker
    {
        public MutantDef Def;
    }
}

namespace RimWorld
{
    using Verse;

    public enum GuestStatus : byte { Guest, Prisoner, Slave }

    public enum TradeAction { PlayerBuys, PlayerSells }

    public enum MedicalCareCategory : byte { NoCare, NoMeds, HerbalOrWorse, NormalOrWorse, Best }

    public static class MedicalCareUtility
    {
        public static string GetLabel(this MedicalCareCategory cat) => ("MedicalCareCategory_" + cat).Translate();
    }

    public class Pawn_GuestTracker
    {
        private Pawn pawn;
        public GuestStatus guestStatusInt;
        private Faction hostFactionInt;

        public Pawn_GuestTracker(Pawn pawn) { this.pawn = pawn; }

        public Faction HostFaction => hostFactionInt;
        public bool IsPrisoner => hostFactionInt != null && guestStatusInt == GuestStatus.Prisoner;
        public bool IsSlave => guestStatusInt == GuestStatus.Slave;

        /// <summary>Becomes a guest, prisoner or slave of a host; a slave of the player joins the player's faction.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGuestStatus(Faction newHost, GuestStatus guestStatus = GuestStatus.Guest)
        {
            SetGuestStatusRaw(newHost, guestStatus);
            if (guestStatus == GuestStatus.Slave && newHost != null) pawn.SetFactionRaw(newHost);
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref guestStatusInt, "guestStatus");
            Scribe_References.Look(ref hostFactionInt, "hostFaction");
        }

        internal void SetGuestStatusRaw(Faction newHost, GuestStatus guestStatus)
        {
            hostFactionInt = newHost;
            guestStatusInt = guestStatus;
        }
    }

    public class Pawn_OutfitTracker { public ApparelPolicy CurrentApparelPolicy; }
    public class Pawn_FoodRestrictionTracker { public FoodPolicy CurrentFoodPolicy; public bool Configurable = true; }
    public class Pawn_DrugPolicyTracker { public DrugPolicy CurrentPolicy; }
    public class Pawn_ReadingPolicyTracker { public ReadingPolicy CurrentPolicy; }

    public class Pawn_PlayerSettings
    {
        private readonly Pawn pawn;
        public MedicalCareCategory medCare = MedicalCareCategory.Best;
        public Pawn_PlayerSettings(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Back to the game's default care for the pawn's status.</summary>
        public void ResetMedicalCare()
        {
            var settings = Current.Game?.playSettings;
            if (settings == null) return;
            medCare = pawn.IsPrisoner ? settings.defaultCareForPrisoner : pawn.IsSlave ? settings.defaultCareForSlave : settings.defaultCareForColonist;
        }
    }

    public class Pawn_TimetableTracker
    {
        public List<TimeAssignmentDef> times = new List<TimeAssignmentDef>();

        public Pawn_TimetableTracker()
        {
            for (int hour = 0; hour < 24; hour++)
                times.Add(hour <= 5 || hour >= 22 ? TimeAssignmentDefOf.Sleep : TimeAssignmentDefOf.Anything);
        }

        public TimeAssignmentDef GetAssignment(int hour) => times[hour];
        public void SetAssignment(int hour, TimeAssignmentDef def) => times[hour] = def;
    }

    public class Pawn_WorkSettings
    {
        private readonly Pawn pawn;
        public Dictionary<string, int> priorities = new Dictionary<string, int>();
        public bool EverWork = true;

        public Pawn_WorkSettings(Pawn pawn)
        {
            this.pawn = pawn;
            foreach (var def in DefDatabase<WorkTypeDef>.AllDefs) priorities[def.defName] = 3;
        }

        public int GetPriority(WorkTypeDef def) => priorities.TryGetValue(def.defName, out var p) ? p : 0;

        public void SetPriority(WorkTypeDef def, int priority)
        {
            if (priority != 0 && pawn.WorkTypeIsDisabled(def)) throw new InvalidOperationException(pawn + " cannot do " + def);
            priorities[def.defName] = priority;
        }
    }

    /// <summary>The host's pawn maker: a pawn of a faction with the game's default policies.</summary>
    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(string name, Faction faction)
        {
            var pawn = new Pawn { name = name };
            pawn.SetFactionRaw(faction);
            var game = Current.Game;
            pawn.outfits.CurrentApparelPolicy = game?.outfitDatabase.DefaultOutfit();
            pawn.foodRestriction.CurrentFoodPolicy = game?.foodRestrictionDatabase.DefaultFoodRestriction();
            pawn.drugs.CurrentPolicy = game?.drugPolicyDatabase.DefaultDrugPolicy();
            pawn.reading.CurrentPolicy = game?.readingPolicyDatabase.DefaultReadingPolicy();
            pawn.playerSettings.ResetMedicalCare();
            return pawn;
        }
    }
}
