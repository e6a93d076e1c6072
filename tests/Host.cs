using System;
using System.IO;
using System.Linq;
using RimWorld;
using SeldeTor.Example;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeTor.Tests
{
    /// <summary>
    /// The game's side for the tests: the mod is loaded once per test run, as the example loads
    /// it; each test starts a new game from the example's start.
    /// </summary>
    public static class Host
    {
        private static bool loaded;

        /// <summary>What the log held right after the mod loaded.</summary>
        public static string[] StartLog { get; private set; }

        public static void LoadMod(params string[] activeMods)
        {
            if (loaded) return;
            LoadedModManager.ConfigFolder = Path.Combine(Path.GetTempPath(), "seldetor-tests-" + Guid.NewGuid().ToString("N"));
            GameStart.LoadMod(activeMods);
            StartLog = Log.Entries.ToArray();
            loaded = true;
        }

        /// <summary>A new game as the example starts it, with the settings at their defaults and a clean log.</summary>
        public static Game NewGame(int ticks = 3)
        {
            LoadMod();
            Find.WindowStack.Clear();
            SeldeTorMod.Settings.Reset();
            Log.Entries.Clear();
            Messages.Recorded.Clear();
            return GameStart.NewGame(ticks);
        }

        public static GameComponent_SeldeTor Comp => GameComponent_SeldeTor.Instance;

        public static Pawn PawnNamed(string name) => Current.Game.AllPawns.First(p => p.LabelShort == name);

        public static Caste CasteNamed(string label) => Comp.Castes.First(c => c.label == label);

        /// <summary>
        /// A new session with only these mods and DLC active beside this one: the game's defs
        /// follow the DLC, and the mod's once-a-session lookups of other mods are made again.
        /// </summary>
        public static void Restart(params string[] activeMods)
        {
            LoadMod();
            foreach (var mod in ModLister.ActiveMods.Where(m => m.PackageId != GameStart.Mod.Content.PackageId).ToList())
                ModLister.SetActive(mod.PackageId, false);
            GameStart.ActivateMods(activeMods);
            foreach (var (type, field, value) in new (System.Type, string, object)[]
            {
                (typeof(WeaponsTab), "modActive", null), (typeof(WeaponsTab), "bound", false), (typeof(WeaponsTab), "bindFailed", false),
                (typeof(WorkSlot), "detectionDone", false), (typeof(WorkSlot), "detectedManager", null), (typeof(OverlapWarnings), "detected", null),
            })
                HarmonyLib.AccessTools.Field(type, field).SetValue(null, value);
        }

        public static Faction Pirates => Current.Game.factionManager.AllFactions.First(f => !f.IsPlayer);

        /// <summary>A new pawn of a faction on the example's map.</summary>
        public static Pawn Spawn(string name, Faction faction) => GenSpawn.Spawn(PawnGenerator.GeneratePawn(name, faction), GameStart.Map);

        /// <summary>Closes every window, opens this one and draws a frame.</summary>
        public static T Open<T>(T window) where T : Window
        {
            Find.WindowStack.Clear();
            Find.WindowStack.Add(window);
            UIHost.Frame();
            return window;
        }

        /// <summary>Saves the game, lets the test edit the XML as another version might have written it, and loads it into a new game.</summary>
        public static Game SaveAndLoad(Action<System.Xml.Linq.XDocument> edit = null)
        {
            Directory.CreateDirectory(LoadedModManager.ConfigFolder); // this run's own folder
            var file = Path.Combine(LoadedModManager.ConfigFolder, "save.xml");
            GameDataSaveLoader.SaveGame(file);
            if (edit != null)
            {
                var doc = System.Xml.Linq.XDocument.Load(file);
                edit(doc);
                doc.Save(file);
            }
            Messages.Recorded.Clear();
            var game = GameDataSaveLoader.LoadGame(file);
            LongEventHandler.Finish();
            return game;
        }
    }
}
