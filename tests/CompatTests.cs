/*
 * Checks how the mod reacts to its own settings and to other mods and DLC in the session. Each
 * test picks the active mods through Host.Restart, starts a new game and drives the mod's windows
 * through UIHost. It then asserts on the pawn tables, the pawns, the log and the recorded
 * messages. Any test that restarts with extra mods restarts again with none in a finally block, so
 * a failed assertion still hands the next test a session with only this mod active. Host.NewGame
 * resets the shared static settings to their defaults before each game.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using WeaponsTabReborn;
using Xunit;

namespace SeldeTor.Tests
{
    /// <summary>Settings that apply at once, other mods found by their ids, and DLC that come and go.</summary>
    public class CompatTests
    {
        /// <summary>
        /// Each flip of the setting is followed by WriteSettings, and nothing else runs between
        /// that call and the assertion. Off, no table in CasteColumns.Tables may hold the column.
        /// On, Assert.Single requires exactly one copy in each table, so turning the column back on
        /// must not add a second one.
        /// </summary>
        [Fact]
        public void TurningTheColumnOffAndOnInTheSettingsChangesTheTablesAtOnce()
        {
            Host.NewGame();
            var column = DefDatabase<PawnColumnDef>.GetNamed("SeldeTor_Caste");
            SeldeTorMod.Settings.showAssignColumn = false;
            Example.GameStart.Mod.WriteSettings();
            Assert.All(CasteColumns.Tables, t => Assert.DoesNotContain(column, t.columns));
            SeldeTorMod.Settings.showAssignColumn = true;
            Example.GameStart.Mod.WriteSettings();
            Assert.All(CasteColumns.Tables, t => Assert.Single(t.columns, column));
        }

        /// <summary>
        /// Picks a loadout for the caste through the caste dialog's dropdown beside the loadout
        /// slot. The test reads the choice back twice: from the caste, and from a member through
        /// the loadout mod's own lookup. Both must return the id that AddLoadout gave.
        /// </summary>
        [Fact]
        public void WeaponsTabRebornLoadoutsReachMembersAndARemovedLoadoutIsUnmanaged()
        {
            Host.Restart(Compat.WeaponsTab);
            try
            {
                Host.NewGame();
                int rifles = LoadoutDictionary.AddLoadout("Rifles");
                var colonist = Host.CasteNamed("Colonist");
                Host.Open(new Dialog_ModSettings(Example.GameStart.Mod));
                Assert.True(UIHost.Shows("SeldeTor_SettingWeaponLoadout".Translate()));
                Host.Open(new Dialog_ManageCastes(colonist));
                UIHost.Click("SeldeTor_Unmanaged".Translate(), "dropdown", near: "SeldeTor_SlotLoadout".Translate());
                UIHost.Click("Rifles", "option");
                Assert.Equal(rifles, colonist.LoadoutId);
                Assert.Equal(rifles, LoadoutDictionary.BPC_GetLoadoutId(Host.PawnNamed("Alice")));

                // After the loadout is removed in the other mod, the test draws one frame before
                // asserting. By then the caste's loadout slot must be unmanaged, and the log must
                // hold a warning that quotes the removed id.
                LoadoutDictionary.RemoveLoadout(rifles);
                UIHost.Frame();
                Assert.False(colonist.IsManaged(CasteSlot.Loadout));
                Assert.Contains(Log.Entries, e => e.StartsWith("Warning") && e.Contains("weapon loadout (id " + rifles + ")"));
            }
            finally
            {
                // Host.Restart clears WeaponsTab's cached modActive, bound and bindFailed fields,
                // so the lines after the finally block see detection run again. ModActive must
                // then be false, and the caste dialog must no longer draw the loadout slot.
                Host.Restart();
            }
            Host.NewGame();
            Assert.False(WeaponsTab.ModActive);
            Host.Open(new Dialog_ManageCastes(Host.CasteNamed("Colonist")));
            Assert.False(UIHost.Shows("SeldeTor_SlotLoadout".Translate()));
        }

        /// <summary>
        /// With the work priority manager active, setting Cooking to 1 on the caste and applying it
        /// to every member still leaves the member at priority 3. The caste's work values therefore
        /// do not reach the pawn. Both the settings window and the caste dialog must draw the same
        /// note, which names the manager.
        /// </summary>
        [Fact]
        public void AWorkPriorityManagerTurnsTheWorkSlotOffAndIsNamed()
        {
            Host.Restart("Fluffy.WorkTab");
            try
            {
                Host.NewGame();
                var alice = Host.PawnNamed("Alice");
                var colonist = Host.CasteNamed("Colonist");
                CasteManager.SetWorkPriority(colonist, "Cooking", 1);
                CasteManager.ApplyToAll(colonist);
                Assert.Equal(3, alice.workSettings.GetPriority(DefDatabase<WorkTypeDef>.GetNamed("Cooking")));
                var note = "SeldeTor_WorkManagerActive".Translate("Work Tab").ToString();
                Host.Open(new Dialog_ModSettings(Example.GameStart.Mod));
                Assert.True(UIHost.Shows(note));
                Host.Open(new Dialog_ManageCastes(colonist));
                Assert.True(UIHost.Shows(note));
            }
            finally
            {
                Host.Restart();
            }
        }

        /// <summary>
        /// Two overlapping mods are active. The settings text must name one of them, and starting
        /// the game must record exactly one CautionInput message naming the other. SaveAndLoad
        /// clears the recorded messages before it loads, so the final assertion sees only what
        /// loading recorded, and loading must record no caution.
        /// </summary>
        [Fact]
        public void OverlappingModsAreNamedInTheSettingsAndCautionedOncePerSave()
        {
            Host.Restart(Compat.BetterPawnControl, Compat.PrisonerDefaults);
            try
            {
                Host.NewGame();
                Assert.Contains("Better Pawn Control", OverlapWarnings.SettingsText());
                Assert.Single(Messages.Recorded, m => m.type == MessageTypeDefOf.CautionInput && m.text.Contains("PrisonerDefaults"));
                Host.SaveAndLoad();
                Assert.DoesNotContain(Messages.Recorded, m => m.type == MessageTypeDefOf.CautionInput);
            }
            finally
            {
                Host.Restart();
            }
        }

        /// <summary>
        /// While both DLC are active, the test paints hour 7 with a DLC time assignment and gives
        /// the caste a priority for a DLC work type. It saves the game, then loads that save in a
        /// session with neither DLC.
        /// </summary>
        [Fact]
        public void ScheduleHoursAndWorkTypesOfAnInactiveDlcAreKeptNamedAndForgotten()
        {
            // A fresh Guid ("N" gives 32 hex digits) makes the file name unique, so concurrent
            // runs cannot overwrite each other's save. The file sits outside the per-run config
            // folder that SaveAndLoad uses.
            var save = Path.Combine(Path.GetTempPath(), "seldetor-dlc-" + System.Guid.NewGuid().ToString("N") + ".xml");
            Host.Restart("Ludeon.RimWorld.Royalty", "Ludeon.RimWorld.Biotech");
            try
            {
                Host.NewGame();
                var colonist = Host.CasteNamed("Colonist");
                Dialog_ManageCastes.PaintHour(colonist, 7, TimeAssignmentDefOf.Meditate);
                CasteManager.SetWorkPriority(colonist, "Childcare", 2);
                Assert.Same(TimeAssignmentDefOf.Meditate, Host.PawnNamed("Alice").timetable.times[7]);
                Host.Open(new Dialog_ManageCastes(colonist));
                Assert.Contains(UIHost.LastFrame, e => e.kind == "brush" && e.text == "Meditate");
                WindowTests.AssertBrushesClearOfTheSchedule();
                GameDataSaveLoader.SaveGame(save);
            }
            finally
            {
                Host.Restart();
            }
            // The load happens after the no-DLC restart. The caste must keep "Meditate" at hour 7
            // as a plain string and keep Childcare at 2. The dialog must stop offering a Meditate
            // brush, and each DLC note must name its DLC.
            GameDataSaveLoader.LoadGame(save);
            var caste = Host.CasteNamed("Colonist");
            Host.Open(new Dialog_ManageCastes(caste));
            Assert.DoesNotContain(UIHost.LastFrame, e => e.kind == "brush" && e.text == "Meditate");
            Assert.Equal("Meditate", caste.Schedule[7]);
            Assert.Equal(2, caste.WorkPriorityOf("Childcare"));
            Assert.Contains("Royalty", Dialog_ManageCastes.ScheduleDlcNote(caste));
            Assert.Contains("Biotech", Dialog_ManageCastes.WorkDlcNote(caste));
            Dialog_ManageCastes.PaintHour(caste, 12, TimeAssignmentDefOf.Work); // the members still follow the caste
            Assert.All(CasteManager.LiveMembers(caste), p => Assert.Same(TimeAssignmentDefOf.Work, p.timetable.times[12]));
            var bruno = Host.PawnNamed("Bruno");
            // The caste still stores "Meditate" at hour 7, yet resetting a member writes Anything
            // there. The stored name has no def in this session.
            CasteManager.ResetToCaste(bruno);
            Assert.Same(TimeAssignmentDefOf.Anything, bruno.timetable.times[7]);
            // ForgetDlcOffWork returns 1, the single DLC work type set earlier, and drops that
            // priority. The schedule entry at hour 7 is left as it was.
            Assert.Equal(1, Dialog_ManageCastes.ForgetDlcOffWork(caste));
            Assert.Null(caste.WorkPriorityOf("Childcare"));
            Assert.Equal("Meditate", caste.Schedule[7]);
        }
    }
}
