/*
 * Drives the mod's caste windows by clicking, hovering and dragging on elements recorded from the
 * last drawn frame, then checks both game state and what is drawn next. Each test starts with
 * Host.NewGame, opens a window with Host.Open, and then acts through UIHost, which finds elements
 * by text, kind, a nearby label or a zero-based index. Assertions read the shared comp
 * (Host.Comp), the pawns' own settings and UIHost.LastFrame. The order of actions matters: a
 * dropdown or selector must be clicked before its options, and state changed outside the UI needs
 * UIHost.Frame before the screen shows it.
 */
using System.IO;
using System.Linq;
using RimWorld;
using SeldeTor.Example;
using Verse;
using Xunit;

namespace SeldeTor.Tests
{
    /// <summary>The mod's windows and the Caste column, driven by clicks on the stand-in's screen.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Looked up by defName on every read, so it only works after Host.NewGame has loaded the
        /// def database.
        /// </summary>
        private static WorkTypeDef Cooking => DefDatabase<WorkTypeDef>.GetNamed("Cooking");

        /// <summary>No brush of the schedule's selector covers an hour number or a schedule cell.</summary>
        internal static void AssertBrushesClearOfTheSchedule()
        {
            var brushes = UIHost.LastFrame.Where(e => e.kind == "brush").ToList();
            // && binds tighter than ||, so every texture counts whatever its text, while a label
            // counts only when its text parses as an integer, which matches the hour numbers.
            var schedule = UIHost.LastFrame.Where(e => e.kind == "texture" || e.kind == "label" && int.TryParse(e.text, out _)).ToList();
            // Without this, an empty brush list would let the DoesNotContain check pass with
            // nothing tested.
            Assert.NotEmpty(brushes);
            // Two rectangles overlap when each starts before the other ends on both axes, so edges
            // that only touch do not count. For example, a brush spanning x 0..50 and a cell
            // spanning 50..80 give 50 < 50, which is false, so they do not overlap.
            Assert.DoesNotContain(brushes, b => schedule.Any(s => s.rect.x < b.rect.xMax && b.rect.x < s.rect.xMax && s.rect.y < b.rect.yMax && b.rect.y < s.rect.yMax));
        }

        [Fact]
        public void ManageCastesEditsCastesAndReachesTheirMembers()
        {
            Host.NewGame();
            var colonist = Host.CasteNamed("Colonist");
            var alice = Host.PawnNamed("Alice");
            var bruno = Host.PawnNamed("Bruno");
            Host.Open(new Dialog_ManageCastes());

            UIHost.Click("New", "button");
            // With Colonist and Prisoner already present, New names the third caste Caste 3 and
            // makes it the selection shown on the selector button beside New.
            Assert.Equal("Caste 3", Host.Comp.Castes.Last().label);
            Assert.Equal("Caste 3", UIHost.Find(null, "button", near: "New").text);
            UIHost.Click("Caste 3", "button");
            UIHost.Click("Colonist", "option");
            // Switching the editor to Colonist shows its member count, which is 3 in the new game.
            Assert.True(UIHost.Shows("Members: 3"));

            // A policy picked from the dropdown reaches the members.
            UIHost.Click("Anything", "dropdown", near: "Apparel");
            UIHost.Click("Worker", "option");
            Assert.Equal("Worker", colonist.ApparelPolicy.label);
            Assert.Equal("Worker", bruno.outfits.CurrentApparelPolicy.label);
            Assert.Equal("Worker", UIHost.Find(null, "dropdown", near: "Apparel").text);
            // Only agreement between the caste and a member is checked here, not which category
            // the toggle lands on.
            UIHost.Click(null, "checkbox", near: "Medical care");
            Assert.Equal(colonist.MedCareCategory, bruno.playerSettings.medCare);
            UIHost.Click("Manage apparel policies", "image");
            Assert.IsType<Dialog_ManageApparelPolicies>(Find.WindowStack.Windows.Last());
            // nth: 1 picks the second X button on screen, which closes the apparel policy window
            // and leaves the caste editor in front.
            UIHost.Click("X", "button", nth: 1);

            // Hours painted by dragging the Joy brush across 12 to 14.
            AssertBrushesClearOfTheSchedule();
            UIHost.Click("Joy", "brush");
            // Pressing on hour 12 and releasing on hour 14 paints the inclusive range 12..14, so
            // three entries become Joy and hour 15 keeps its value. Texture 12 mapping to
            // Schedule[12] shows that nth is zero-based.
            UIHost.MoveTo(null, "texture", nth: 12);
            UIHost.Press();
            UIHost.DragTo(null, "texture", nth: 14);
            UIHost.Release();
            Assert.Equal(new[] { "Joy", "Joy", "Joy" }, colonist.Schedule.Skip(12).Take(3));
            Assert.NotEqual("Joy", colonist.Schedule[15]);
            // The member's timetable follows the caste, checked at hour 13 in the middle of the
            // painted range.
            Assert.Equal("Joy", bruno.timetable.GetAssignment(13).defName);
            Assert.Equal("Joy", UIHost.Find(null, "texture", nth: 13).text);

            // A priority cycled from nothing reaches every member; the next run carries only those
            // still on the caste's value.
            UIHost.Click("-", "button", near: "Cook");
            Assert.Equal(1, bruno.workSettings.GetPriority(Cooking));
            // Setting Bruno to 4 by hand makes him differ from the caste. When the priority then
            // runs 1, 2, 3, only Alice, who still matched, follows, while Bruno keeps 4.
            bruno.workSettings.SetPriority(Cooking, 4);
            Host.Open(new Dialog_ManageCastes(colonist));
            UIHost.Click("1", "button", near: "Cook");
            UIHost.Click("2", "button", near: "Cook");
            Assert.Equal(3, colonist.WorkPriorityOf("Cooking"));
            Assert.Equal(3, alice.workSettings.GetPriority(Cooking));
            Assert.Equal(4, bruno.workSettings.GetPriority(Cooking));

            // Apply to all, confirmed, overwrites what a member changed by hand.
            bruno.outfits.CurrentApparelPolicy = Current.Game.outfitDatabase.DefaultOutfit();
            // Apply to all changes nothing by itself, as the Anything check shows. Only Confirm
            // overwrites both the apparel policy and the Cooking priority.
            UIHost.Click("Apply to all", "button");
            Assert.Equal("Anything", bruno.outfits.CurrentApparelPolicy.label);
            UIHost.Click("Confirm", "button");
            Assert.Equal("Worker", bruno.outfits.CurrentApparelPolicy.label);
            Assert.Equal(3, bruno.workSettings.GetPriority(Cooking));

            // A pawn waiting for a caste is assigned by status once confirmed.
            var eve = GenSpawn.Spawn(PawnGenerator.GeneratePawn("Eve", Faction.OfPlayer), GameStart.Map);
            // Eve spawns without a caste, so a new frame is drawn to let the assign button show
            // the waiting count (1).
            UIHost.Frame();
            UIHost.Click("Assign by status (1)", "button");
            UIHost.Click("Confirm", "button");
            Assert.Same(colonist, Host.Comp.CasteOf(eve));
            // Once no pawn is waiting, the assign button is no longer drawn.
            Assert.False(UIHost.Shows("Assign by status"));

            // Make default, with its tip, then delete: members casteless, rows and default reset.
            var prisoner = Host.CasteNamed("Prisoner");
            UIHost.Click("Colonist", "button");
            UIHost.Click("Prisoner", "option");
            // Hovering the image yields exactly one tip, the translated text of its key.
            UIHost.MoveTo("Make default", "image");
            Assert.Equal(new[] { (string)"SeldeTor_MakeDefaultTip".Translate() }, UIHost.Tips());
            UIHost.Click("Make default", "image");
            Assert.Same(prisoner, Host.Comp.DefaultCaste);
            // Deleting the default caste leaves its members such as Dax with no caste and reason
            // CasteDeleted, sets the NewPrisoner join row to NoCaste, clears the default, and
            // resets the selector to Select.
            UIHost.Click("Delete", "button");
            Assert.DoesNotContain(prisoner, Host.Comp.Castes);
            var dax = Host.Comp.MembershipOf(Host.PawnNamed("Dax"));
            Assert.Null(dax.caste);
            Assert.Equal(JoinReason.CasteDeleted, dax.reason);
            Assert.Equal(JoinRowMode.NoCaste, Host.Comp.GetRow(JoinReason.NewPrisoner).mode);
            Assert.Null(Host.Comp.DefaultCaste);
            Assert.Equal("Select", UIHost.Find(null, "button", near: "New").text);
        }

        [Fact]
        public void CasteColumnPicksACasteAndMarksOverrides()
        {
            Host.NewGame();
            var bruno = Host.PawnNamed("Bruno");
            Host.Open(new MainTabWindow_PawnTable(PawnTableDefOf.Assign));
            // The Assign table header carries both the Manage castes and Join defaults buttons.
            Assert.True(UIHost.Shows("Manage castes") && UIHost.Shows("Join defaults"));

            UIHost.Click("Colonist", "dropdown", near: "Bruno");
            // The column menu lists No caste, then each caste in order, then Reset to caste and
            // Edit....
            Assert.Equal(new[] { "No caste", "Colonist", "Prisoner", "Reset to caste", "Edit..." },
                UIHost.LastFrame.Where(e => e.kind == "option").Select(e => e.text));
            UIHost.Click("Prisoner", "option");
            Assert.Same(Host.CasteNamed("Prisoner"), Host.Comp.CasteOf(bruno));
            // Joining Prisoner applies that caste's food policy straight away.
            Assert.Equal("Simple", bruno.foodRestriction.CurrentFoodPolicy.label);
            Assert.Equal("Prisoner", UIHost.Find(null, "dropdown", near: "Bruno").text);

            // Sorted by caste: Chen (Colonist) comes before Bruno (Prisoner).
            UIHost.Click("caste", "label");
            Assert.True(UIHost.Find("Chen").rect.y < UIHost.Find("Bruno").rect.y);

            // Setting No caste and then Colonist leaves Bruno in Colonist, ready for the override
            // checks below.
            UIHost.Click("Prisoner", "dropdown", near: "Bruno");
            UIHost.Click("No caste", "option");
            Assert.Equal("No caste", UIHost.Find(null, "dropdown", near: "Bruno").text);
            UIHost.Click("No caste", "dropdown", near: "Bruno");
            UIHost.Click("Colonist", "option");

            // A policy changed by hand marks the cell with * and shows in the tip; Reset undoes it.
            bruno.outfits.CurrentApparelPolicy = Current.Game.outfitDatabase.AllOutfits.First(p => p.label == "Worker");
            // The policy is changed outside the UI, so a frame must be drawn before the cell shows
            // the * mark.
            UIHost.Frame();
            UIHost.MoveTo("Colonist*", "dropdown", near: "Bruno");
            // The tip pairs the member's own value with the caste's value for each overridden
            // field.
            Assert.Contains("Apparel: Worker (caste: Anything)", Assert.Single(UIHost.Tips()));
            UIHost.Click("Colonist*", "dropdown", near: "Bruno");
            UIHost.Click("Reset to caste", "option");
            // Reset restores the caste's Anything policy, and the * mark disappears.
            Assert.Equal("Anything", bruno.outfits.CurrentApparelPolicy.label);
            Assert.Equal("Colonist", UIHost.Find(null, "dropdown", near: "Bruno").text);

            UIHost.Click("Colonist", "dropdown", near: "Bruno");
            UIHost.Click("Edit...", "option");
            Assert.IsType<Dialog_ManageCastes>(Find.WindowStack.Windows.Last());
            // Edit... opens the editor with Bruno's caste already selected.
            Assert.Equal("Colonist", UIHost.Find(null, "button", near: "New").text);

            // The Work table has the compact header: Manage castes only.
            Host.Open(new MainTabWindow_PawnTable(PawnTableDefOf.Work));
            Assert.False(UIHost.Shows("Join defaults"));
            UIHost.Click("Manage castes", "button");
            Assert.IsType<Dialog_ManageCastes>(Find.WindowStack.Windows.Last());
        }

        [Fact]
        public void JoinDefaultsRowsAreSetFromTheirMenus()
        {
            Host.NewGame();
            Host.Open(new Dialog_JoinDefaults());
            Assert.Equal(new[] { "Bought colonist", "New colonist", "New prisoner" },
                UIHost.LastFrame.Where(e => e.kind == "label" && e.rect.width == 200f).Select(e => e.text));

            UIHost.Click("Default (Colonist)", "button", near: "New colonist");
            // The menu names the current default inside Default (...), followed by each caste.
            Assert.Equal(new[] { "No caste", "Default (Colonist)", "Colonist", "Prisoner" },
                UIHost.LastFrame.Where(e => e.kind == "option").Select(e => e.text));
            UIHost.Click("Prisoner", "option");
            var row = Host.Comp.GetRow(JoinReason.NewColonist);
            // Picking a caste by name stores SpecificCaste together with that caste.
            Assert.Equal(JoinRowMode.SpecificCaste, row.mode);
            Assert.Same(Host.CasteNamed("Prisoner"), row.caste);
            Assert.Equal("Prisoner", UIHost.Find(null, "button", near: "New colonist").text);

            UIHost.Click("Prisoner", "button", near: "New prisoner");
            UIHost.Click("No caste", "option");
            Assert.Equal(JoinRowMode.NoCaste, Host.Comp.GetRow(JoinReason.NewPrisoner).mode);

            // With Ideology the slave rows show; once set they stay shown without it.
            ModLister.SetActive("Ludeon.RimWorld.Ideology", true);
            // The finally block turns Ideology back off even if a click throws, so later code does
            // not see it active.
            try
            {
                // The frame is redrawn so the slave rows appear with Ideology active.
                UIHost.Frame();
                UIHost.Click("No caste", "button", near: "New slave");
                UIHost.Click("Default (Colonist)", "option");
            }
            finally { ModLister.SetActive("Ludeon.RimWorld.Ideology", false); }
            Assert.Equal(JoinRowMode.DefaultCaste, Host.Comp.GetRow(JoinReason.NewSlave).mode);
            UIHost.Frame();
            Assert.Equal("Default (Colonist)", UIHost.Find(null, "button", near: "New slave").text);
            // Bought slave is shown as well, although only New slave was set.
            Assert.True(UIHost.Shows("Bought slave"));
        }

        [Fact]
        public void SettingsToggleSlideResetAndOpenTheCasteWindows()
        {
            Host.NewGame();
            var settings = SeldeTorMod.Settings;
            Host.Open(new Dialog_ModSettings(GameStart.Mod));

            UIHost.Click("Message when a newcomer joins a caste", "checkbox");
            Assert.False(settings.joinMessages);
            Assert.False(UIHost.Find("Message when a newcomer joins a caste").on);
            // Pressing at a quarter of the slider's width sets 31 days. The label text with 60
            // days identifies the slider by its value before the change.
            UIHost.MoveTo("Former caste kept for 60 days", "slider", xFraction: 0.25f);
            UIHost.Press();
            UIHost.Release();
            Assert.Equal(31, settings.formerCasteDays);
            UIHost.Click("Returning pawns get their former caste back", "checkbox");
            Assert.False(settings.returnToPreviousCaste);
            // Turning off former-caste return hides the former-caste slider.
            Assert.False(UIHost.Shows("Former caste kept"));

            UIHost.Click("Manage castes", "button");
            Assert.IsType<Dialog_ManageCastes>(Find.WindowStack.Windows.Last());
            UIHost.Click("X", "button");
            UIHost.Click("Join defaults", "button");
            Assert.IsType<Dialog_JoinDefaults>(Find.WindowStack.Windows.Last());
            // OK closes the Join defaults window and returns to the settings window.
            UIHost.Click("OK", "button");

            UIHost.Click("Reset to defaults", "button");
            // Reset restores all three settings, and the slider reappears because returning is on
            // again.
            Assert.True(settings.joinMessages && settings.returnToPreviousCaste);
            Assert.Equal(SeldeTorSettings.DefaultFormerCasteDays, settings.formerCasteDays);
            Assert.True(UIHost.Shows("Former caste kept for 60 days"));

            // Closing the window writes the settings.
            UIHost.Click("Enable castes", "checkbox");
            UIHost.Click("Close", "button");
            Assert.Equal(0, Find.WindowStack.Count);
            var file = LoadedModManager.SettingsFile(GameStart.Mod.Content.PackageId, nameof(SeldeTorMod));
            Assert.Contains("<enabled>False</enabled>", File.ReadAllText(file));
        }
    }
}
