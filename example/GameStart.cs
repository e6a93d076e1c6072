using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using Verse;

namespace SeldeTor.Example
{
    /// <summary>
    /// The game's part in starting the mod, on the stand-in: load the mod folder, build
    /// SeldeTorMod, run the startup classes, make a game and start it as a new game.
    /// </summary>
    public static class GameStart
    {
        public static SeldeTorMod Mod { get; private set; }
        public static Map Map { get; private set; }

        /// <summary>The mod folder: the first folder up from here that holds About/About.xml.</summary>
        public static string ModFolder()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) return dir.FullName;
            throw new DirectoryNotFoundException("No mod folder above " + AppContext.BaseDirectory);
        }

        /// <summary>The game loads: active mods and DLC named, the game's defs, then the mod and its startup classes.</summary>
        public static SeldeTorMod LoadMod(params string[] activeMods)
        {
            ActivateMods(activeMods);
            LoadedModManager.LoadMod(ModFolder(), typeof(SeldeTorMod).Assembly);
            Mod = LoadedModManager.RunningMods.OfType<SeldeTorMod>().Last();
            LoadedModManager.RunStaticConstructors(typeof(SeldeTorMod).Assembly);
            return Mod;
        }

        /// <summary>The active mods and DLC (Weapons Tab Reborn's assembly loaded with it), and the game's defs for them.</summary>
        public static void ActivateMods(params string[] activeMods)
        {
            foreach (var id in activeMods)
            {
                ModLister.SetActive(id, true);
                if (string.Equals(id, Compat.WeaponsTab, StringComparison.OrdinalIgnoreCase)) Assembly.Load("WeaponsTabReborn");
            }
            GameDefs.Load();
        }

        /// <summary>A new game: the player's colony with three colonists and a prisoner on one map, started and ticked.</summary>
        public static Game NewGame(int ticks = 3)
        {
            var game = new Game();
            Current.Game = game;
            game.InitPolicies();
            var colony = game.factionManager.Add("Colony", isPlayer: true);
            var pirates = game.factionManager.Add("Pirates");
            Map = game.AddMap();
            foreach (var name in new[] { "Alice", "Bruno", "Chen" })
                GenSpawn.Spawn(PawnGenerator.GeneratePawn(name, colony), Map);
            var prisoner = GenSpawn.Spawn(PawnGenerator.GeneratePawn("Dax", pirates), Map);
            prisoner.guest.SetGuestStatus(colony, GuestStatus.Prisoner);
            game.InitNewGame();
            LongEventHandler.Finish();
            Tick(ticks);
            return game;
        }

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }
    }
}
