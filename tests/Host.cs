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

        /// <summary>Closes every window, opens this one and draws a frame.</summary>
        public static T Open<T>(T window) where T : Window
        {
            Find.WindowStack.Clear();
            Find.WindowStack.Add(window);
            UIHost.Frame();
            return window;
        }
    }
}
