/*
 * Loads the mod with the mod ids passed as arguments, starts a new game and prints what resulted.
 * The output covers the log, recorded messages, each caste's slot values, the join rows with their
 * button labels, each map pawn's side and caste cell, and the columns of every pawn table.
 * Settings are kept in a fixed folder under the system temp directory.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;

namespace SeldeTor.Example
{
    /// <summary>Starts the mod on the game's stand-in and prints what it did.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            LoadedModManager.ConfigFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "seldetor-example-config");
            GameStart.LoadMod(args);
            GameStart.NewGame();

            Console.WriteLine("== Log");
            Log.Entries.ForEach(Console.WriteLine);
            Console.WriteLine("== Messages");
            Messages.Recorded.ForEach(m => Console.WriteLine(m.text));
            var comp = GameComponent_SeldeTor.Instance;
            // The ?. lets the header print with an empty label when no default caste is set.
            Console.WriteLine("== Castes (default: " + comp.DefaultCaste?.label + ")");
            foreach (var caste in comp.Castes)
            {
                Console.WriteLine(caste.label + ":");
                foreach (var slot in CasteUtility.AllSlots)
                    Console.WriteLine("  " + CasteUtility.SlotLabel(slot) + ": " + CasteUtility.ValueLabel(slot, caste.GetSlot(slot)));
            }
            Console.WriteLine("== Join rows");
            foreach (var row in comp.JoinRows)
                Console.WriteLine(("SeldeTor_Row_" + row.reason).Translate() + ": " + Dialog_JoinDefaults.RowButtonLabel(row.reason));
            Console.WriteLine("== Pawns");
            foreach (var pawn in GameStart.Map.mapPawns.AllPawns)
                Console.WriteLine(pawn.LabelShort + " (" + JoinDefaults.SideOf(pawn) + "): " + PawnColumnWorker_SolvitroCaste.CellLabel(pawn));
            Console.WriteLine("== Tables");
            foreach (var table in CasteColumns.Tables)
                Console.WriteLine(table.defName + ": " + string.Join(", ", table.columns.Select(c => c.defName)));
        }
    }
}
