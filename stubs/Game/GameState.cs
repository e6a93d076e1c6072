// Stand-in for the game's state (not the game's code): the Game with its components, policy
// databases and tick manager, factions, maps, the world's pawns, caravans and transporters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    /// <summary>Something that holds things: a map, a caravan, a transporter, the world.</summary>
    public interface IThingHolder { IThingHolder ParentHolder { get; } }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void FinalizeInit() { }
        public virtual void StartedNewGame() { }
        public virtual void LoadedGame() { }
        public virtual void ExposeData() { }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        private static readonly WindowStack windowStack = new WindowStack();
        public static WindowStack WindowStack => windowStack;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static FactionManager FactionManager => Current.Game?.factionManager;
        public static World World => Current.Game?.World;
        public static WorldPawns WorldPawns => Current.Game?.World.worldPawns;
    }

    public class TickManager : IExposable
    {
        private int ticksGameInt;
        public int TicksGame => ticksGameInt;

        /// <summary>One tick: the time moves on, then every game component ticks.</summary>
        public void DoSingleTick()
        {
            ticksGameInt++;
            // The game's tick also advances maps and the world; this stub only counts the tick and
            // runs each component's tick.
            foreach (var component in Current.Game.components) component.GameComponentTick();
        }

        public void ExposeData() => Scribe_Values.Look(ref ticksGameInt, "ticksGame");
    }

    public class PlaySettings : IExposable
    {
        public bool useWorkPriorities = true;
        public MedicalCareCategory defaultCareForColonist = MedicalCareCategory.Best;
        public MedicalCareCategory defaultCareForPrisoner = MedicalCareCategory.HerbalOrWorse;
        public MedicalCareCategory defaultCareForSlave = MedicalCareCategory.HerbalOrWorse;

        public void ExposeData()
        {
            Scribe_Values.Look(ref useWorkPriorities, "useWorkPriorities", true);
            Scribe_Values.Look(ref defaultCareForColonist, "defaultCareForColonist", MedicalCareCategory.Best);
        }
    }

    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public TickManager tickManager = new TickManager();
        public PlaySettings playSettings = new PlaySettings();
        public FactionManager factionManager = new FactionManager();
        public World World = new World();
        public List<Map> Maps = new List<Map>();
        public OutfitDatabase outfitDatabase = new OutfitDatabase();
        public FoodRestrictionDatabase foodRestrictionDatabase = new FoodRestrictionDatabase();
        public DrugPolicyDatabase drugPolicyDatabase = new DrugPolicyDatabase();
        public ReadingPolicyDatabase readingPolicyDatabase = new ReadingPolicyDatabase();

        /// <summary>Makes one of every GameComponent subclass of the loaded assemblies, with the (Game) constructor.</summary>
        public Game()
        {
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes)
                         .Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
            {
                // A subclass without a constructor taking a Game makes Activator throw here,
                // ending the Game's construction. The game instead logs the failure and goes on
                // without that component.
                components.Add((GameComponent)Activator.CreateInstance(type, this));
            }
        }

        private static IEnumerable<Type> SafeTypes(System.Reflection.Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Host: the game's starting policies, as a new game has them.</summary>
        public void InitPolicies()
        {
            outfitDatabase.MakeNew("OutfitAnything", "Worker", "Slave");
            outfitDatabase.MakeNew("OutfitWorker", "Worker");
            if (ModsConfig.IdeologyActive) outfitDatabase.MakeNew("OutfitSlave", "Slave");
            foreach (var key in new[] { "FoodRestrictionLavish", "FoodRestrictionFine", "FoodRestrictionSimple", "FoodRestrictionPaste" })
                foodRestrictionDatabase.MakeNew(key);
            foreach (var def in DefDatabase<DrugPolicyDef>.AllDefs) drugPolicyDatabase.MakeNew(def);
            readingPolicyDatabase.MakeNew("ReadingPolicyAll");
            readingPolicyDatabase.MakeNew("ReadingPolicyTextbooks");
        }

        public Map AddMap()
        {
            var map = new Map { uniqueID = Maps.Count == 0 ? 0 : Maps.Max(m => m.uniqueID) + 1 };
            Maps.Add(map);
            return map;
        }

        /// <summary>Every pawn the game holds: on maps, in caravans and transporters, and in the world.</summary>
        public IEnumerable<Pawn> AllPawns => MapsCaravansAndTransportersPawns.Concat(World.worldPawns.AllPawns).Distinct();

        /// <summary>The pawns on maps, in caravans and in travelling transporters.</summary>
        public IEnumerable<Pawn> MapsCaravansAndTransportersPawns =>
            Maps.SelectMany(m => m.mapPawns.AllPawns)
                .Concat(World.caravans.SelectMany(c => c.pawns))
                .Concat(World.travellingTransporters.SelectMany(t => t.transporters.SelectMany(i => i.pawns)));

        /// <summary>Host: after a new game is made, as the game does.</summary>
        public void InitNewGame()
        {
            foreach (var component in components) component.FinalizeInit();
            foreach (var component in components) component.StartedNewGame();
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref tickManager, "tickManager");
            Scribe_Deep.Look(ref playSettings, "playSettings");
            Scribe_Collections.Look(ref factionManager.AllFactions, "factions", LookMode.Deep);
            Scribe_Deep.Look(ref outfitDatabase, "outfitDatabase");
            Scribe_Deep.Look(ref foodRestrictionDatabase, "foodRestrictionDatabase");
            Scribe_Deep.Look(ref drugPolicyDatabase, "drugPolicyDatabase");
            Scribe_Deep.Look(ref readingPolicyDatabase, "readingPolicyDatabase");
            Scribe_Deep.Look(ref World, "world");
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
            // Each saved component loads into the one of its class that this game already made.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                var node = Scribe.Write("components");
                foreach (var component in components)
                {
                    var li = new System.Xml.Linq.XElement("li");
                    node.Add(li);
                    Scribe.Deep(component, typeof(GameComponent), li, null);
                }
            }
            else
            {
                foreach (var li in Scribe.Child("components")?.Elements("li") ?? Enumerable.Empty<System.Xml.Linq.XElement>())
                {
                    var component = components.FirstOrDefault(c => c.GetType().FullName == (string)li.Attribute("Class"));
                    if (component != null) Scribe.Within(li, component.ExposeData);
                }
            }
        }
    }

    /// <summary>The host's save and load of the current game.</summary>
    public static class GameDataSaveLoader
    {
        public static void SaveGame(string file) => Scribe.SaveTo(file, "game", Current.Game);

        /// <summary>Loads a save into a new current Game, then its components' FinalizeInit and LoadedGame.</summary>
        public static Game LoadGame(string file)
        {
            var game = new Game();
            Current.Game = game;
            Scribe.LoadInto(file, "game", game);
            foreach (var component in game.components) component.FinalizeInit();
            foreach (var component in game.components) component.LoadedGame();
            return game;
        }
    }

    public static class GenDate
    {
        public const int TicksPerDay = 60000;
    }
}

namespace RimWorld
{
    using Verse;

    public class Faction : ILoadReferenceable, IExposable
    {
        public int loadID;
        public string name;
        public bool isPlayer;
        public KidnappedPawnsTracker kidnapped;

        public Faction() { kidnapped = new KidnappedPawnsTracker(); }

        public static Faction OfPlayer => OfPlayerSilentFail ?? throw new InvalidOperationException("No player faction.");
        public static Faction OfPlayerSilentFail => Find.FactionManager?.OfPlayer;
        public bool IsPlayer => isPlayer;

        public void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref isPlayer, "isPlayer");
            Scribe_Collections.Look(ref kidnapped.kidnappedPawns, "kidnapped", LookMode.Reference);
        }
        public string GetUniqueLoadID() => "Faction_" + loadID;
        public override string ToString() => name;
    }

    public class FactionManager
    {
        public List<Faction> AllFactions = new List<Faction>();
        public Faction OfPlayer => AllFactions.FirstOrDefault(f => f.isPlayer);

        public Faction Add(string name, bool isPlayer = false)
        {
            var faction = new Faction { loadID = AllFactions.Count, name = name, isPlayer = isPlayer };
            AllFactions.Add(faction);
            return faction;
        }
    }

    public class KidnappedPawnsTracker
    {
        public List<Pawn> kidnappedPawns = new List<Pawn>();

        /// <summary>The kidnapper carries the pawn off its map into the world.</summary>
        public void Kidnap(Pawn pawn, Pawn kidnapper)
        {
            kidnappedPawns.Add(pawn);
            pawn.ExitMap(false);
        }
    }

    public static class KidnapUtility
    {
        public static bool IsKidnapped(this Pawn pawn) =>
            Find.FactionManager?.AllFactions.Any(f => f.kidnapped.kidnappedPawns.Contains(pawn)) == true;
    }

    public static class QuestUtility
    {
        public static bool IsQuestLodger(this Pawn pawn) => pawn.questLodger;
    }

    public static class PawnsFinder
    {
        private static IEnumerable<Pawn> AllMapsCaravansAndTravellingTransporters_Alive =>
            Current.Game == null ? Enumerable.Empty<Pawn>() :
            Current.Game.MapsCaravansAndTransportersPawns.Where(p => !p.Dead).Distinct();

        public static List<Pawn> AllMapsCaravansAndTravellingTransporters_Alive_OfPlayerFaction =>
            AllMapsCaravansAndTravellingTransporters_Alive.Where(p => p.Faction != null && p.Faction == Faction.OfPlayerSilentFail).ToList();

        public static List<Pawn> AllMapsCaravansAndTravellingTransporters_Alive_PrisonersOfColony =>
            AllMapsCaravansAndTravellingTransporters_Alive.Where(p => p.IsPrisonerOfColony).ToList();
    }

    public static class ThingOwnerUtility
    {
        public static bool AnyParentIs<T>(Thing thing) where T : class, IThingHolder
        {
            for (var holder = thing.ParentHolder; holder != null; holder = holder.ParentHolder)
                if (holder is T) return true;
            return false;
        }
    }

    /// <summary>A transporter pod's contents.</summary>
    public class ActiveTransporterInfo : IThingHolder, IExposable
    {
        public List<Pawn> pawns = new List<Pawn>();

        public void ExposeData()
        {
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) foreach (var pawn in pawns) pawn.holder = this;
        }
        public IThingHolder parent;
        public IThingHolder ParentHolder => parent;

        /// <summary>A pawn boards: it leaves the map's ground but stays among the map's pawns while the transporter is there.</summary>
        public void Load(Pawn pawn)
        {
            pawn.DeSpawn();
            pawns.Add(pawn);
            pawn.holder = this;
            (parent as Map)?.mapPawns.AllPawns.Add(pawn);
        }
    }

    /// <summary>A group of transporters between two places.</summary>
    public class TravellingTransporters : IThingHolder, IExposable
    {
        public List<ActiveTransporterInfo> transporters = new List<ActiveTransporterInfo>();

        public void ExposeData()
        {
            Scribe_Collections.Look(ref transporters, "transporters", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) foreach (var transporter in transporters) transporter.parent = this;
        }
        public IThingHolder ParentHolder => Find.World;
    }

    public static class MapDeiniter
    {
        /// <summary>Every pawn of a map that closes goes to the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PassPawnsToWorld(Map map)
        {
            foreach (var pawn in map.mapPawns.AllPawnsSpawned)
            {
                pawn.DeSpawn();
                Find.WorldPawns.PassToWorld(pawn);
            }
        }

        public static void Deinit(Map map)
        {
            PassPawnsToWorld(map);
            Current.Game.Maps.Remove(map);
        }
    }

    public static class GravshipUtility
    {
        /// <summary>An abandoned map's spawned pawns go to the world, and the map is gone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AbandonMap(Map map)
        {
            foreach (var pawn in map.mapPawns.AllPawnsSpawned.ToList())
            {
                pawn.DeSpawn();
                Find.WorldPawns.PassToWorld(pawn);
            }
            Current.Game.Maps.Remove(map);
        }
    }
}

namespace RimWorld.Planet
{
    using System.Linq;
    using Verse;

    public class World : IThingHolder, IExposable
    {
        public WorldPawns worldPawns = new WorldPawns();
        public List<Caravan> caravans = new List<Caravan>();
        public List<TravellingTransporters> travellingTransporters = new List<TravellingTransporters>();
        public IThingHolder ParentHolder => null;

        public void ExposeData()
        {
            Scribe_Deep.Look(ref worldPawns, "worldPawns");
            Scribe_Collections.Look(ref caravans, "caravans", LookMode.Deep);
            Scribe_Collections.Look(ref travellingTransporters, "travellingTransporters", LookMode.Deep);
        }
    }

    public class WorldPawns : IThingHolder, IExposable
    {
        private List<Pawn> pawns = new List<Pawn>();

        public void ExposeData()
        {
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) foreach (var pawn in pawns) pawn.holder = this;
        }
        public List<Pawn> AllPawns => pawns;
        public bool Contains(Pawn pawn) => pawns.Contains(pawn) || Find.World.caravans.Any(c => c.pawns.Contains(pawn));
        public IThingHolder ParentHolder => Find.World;

        public void PassToWorld(Pawn pawn)
        {
            if (!pawns.Contains(pawn)) pawns.Add(pawn);
            pawn.holder = this;
        }

        public void Remove(Pawn pawn) => pawns.Remove(pawn);
    }

    public class Caravan : IThingHolder, IExposable
    {
        public List<Pawn> pawns = new List<Pawn>();

        public void ExposeData()
        {
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) foreach (var pawn in pawns) pawn.holder = this;
        }
        public IThingHolder ParentHolder => Find.World;
    }

    public static class WorldPawnsUtility
    {
        public static bool IsWorldPawn(this Pawn pawn) => Find.WorldPawns?.Contains(pawn) == true;
    }

    public static class CaravanUtility
    {
        public static bool IsCaravanMember(this Pawn pawn) => pawn.ParentHolder is Caravan;
    }
}
