/*
 * Checks the result of loading the mod and starting the example's game. The start log must report
 * six patches and hold no warning or error, and Pawn.SetFaction must carry a Harmony patch. The
 * caste column must sit once at a fixed place in the Assign, Restrict and Work tables. Two starter
 * castes must exist with the game's default policies or chosen ones, and each starting pawn must
 * be placed by its status, with the first-load message recorded.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace SeldeTor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAppliesPatchesPlacesColumnSeedsCastesAndAssignsByStatus()
        {
            Host.LoadMod();
            var game = Host.NewGame();
            Assert.Contains("Message: [SeldeTor] 6 patches applied", Host.StartLog);
            Assert.DoesNotContain(Host.StartLog, e => e.StartsWith("Warning") || e.StartsWith("Error"));
            Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(typeof(Pawn).GetMethod(nameof(Pawn.SetFaction))));
            var column = DefDatabase<PawnColumnDef>.GetNamed("SeldeTor_Caste");
            Assert.Equal(typeof(PawnColumnWorker_SolvitroCaste), column.workerClass);
            foreach (var table in new[] { PawnTableDefOf.Assign, PawnTableDefOf.Restrict, PawnTableDefOf.Work })
                Assert.Single(table.columns, column);
            // The column must sit right before HostilityResponse in Assign, right after Timetable
            // in Restrict, and right before CopyPasteWorkPriorities in Work.
            Assert.Equal("HostilityResponse", PawnTableDefOf.Assign.columns[PawnTableDefOf.Assign.columns.IndexOf(column) + 1].defName);
            Assert.Equal("Timetable", PawnTableDefOf.Restrict.columns[PawnTableDefOf.Restrict.columns.IndexOf(column) - 1].defName);
            Assert.Equal("CopyPasteWorkPriorities", PawnTableDefOf.Work.columns[PawnTableDefOf.Work.columns.IndexOf(column) + 1].defName);

            var colonist = Host.CasteNamed("Colonist");
            var prisoner = Host.CasteNamed("Prisoner");
            Assert.Equal(new[] { "Colonist", "Prisoner" }, Host.Comp.Castes.Select(c => c.label));
            Assert.Same(game.outfitDatabase.DefaultOutfit(), colonist.ApparelPolicy);
            Assert.Same(game.foodRestrictionDatabase.DefaultFoodRestriction(), colonist.FoodPolicy);
            Assert.Same(game.drugPolicyDatabase.DefaultDrugPolicy(), colonist.DrugPolicy);
            Assert.Same(game.readingPolicyDatabase.DefaultReadingPolicy(), colonist.ReadingPolicy);
            Assert.Equal("Simple", prisoner.FoodPolicy.label);
            // The prisoner caste manages food with the Simple policy but leaves apparel unmanaged.
            Assert.False(prisoner.IsManaged(CasteSlot.Apparel));
            Assert.Same(colonist, Host.Comp.DefaultCaste);

            // The three starting colonists must join Colonist, and the starting prisoner must join
            // Prisoner and already wear that caste's food policy.
            foreach (var name in new[] { "Alice", "Bruno", "Chen" })
                Assert.Same(colonist, Host.Comp.CasteOf(Host.PawnNamed(name)));
            var dax = Host.PawnNamed("Dax");
            Assert.Same(prisoner, Host.Comp.CasteOf(dax));
            Assert.Same(prisoner.FoodPolicy, dax.foodRestriction.CurrentFoodPolicy);
            Assert.Contains(Messages.Recorded, m => m.text == "SeldeTor_FirstLoadMessage".Translate());
        }
    }
}
