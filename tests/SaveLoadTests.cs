/*
 * Checks that saving and loading keeps the mod's state, that loading repairs what a save holds,
 * and that settings survive the mod being constructed again. The first test renders the component
 * and every pawn to text with reflection before and after SaveAndLoad, and requires the two
 * strings to be equal. The other tests use SaveAndLoad's edit hook to change the saved XML before
 * loading. They then assert on what loading made of it and on the messages it recorded.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using SeldeTor.Example;
using Verse;
using Xunit;

namespace SeldeTor.Tests
{
    /// <summary>
    /// Dump checks cases in order. A string is caught before IEnumerable, since a string is also a
    /// sequence of chars. Defs and load-referenceable objects are caught before IEnumerable and the
    /// class case, so a reference prints as its defName or load id instead of a full copy of the
    /// other object. Dictionary entries are sorted ordinally, so the order of a hash table does not
    /// change the text; for example {b:1,a:2} prints as "{a:2,b:1}". Lists keep their order.
    /// </summary>
    public class SaveLoadTests
    {
        /// <summary>An object as text: its fields, with what it only refers to by load id.</summary>
        static string Dump(object o) => o switch
        {
            null => "null",
            string s => s,
            Def d => d.defName,
            ILoadReferenceable r => r.GetUniqueLoadID(),
            IDictionary d => "{" + string.Join(",", d.Keys.Cast<object>().Select(k => Dump(k) + ":" + Dump(d[k])).OrderBy(x => x, StringComparer.Ordinal)) + "}",
            IEnumerable e => "[" + string.Join(",", e.Cast<object>().Select(Dump)) + "]",
            _ when o.GetType().IsClass => Fields(o),
            _ => o.ToString(),
        };

        /// <summary>
        /// Prints the type name and every instance field, public and private, each through Dump. A
        /// private field that the save drops will therefore still show up as a difference.
        /// </summary>
        static string Fields(object o) => o.GetType().Name + "(" + string.Join(",", o.GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Select(f => f.Name + "=" + Dump(f.GetValue(o)))) + ")";

        /// <summary>What a save must keep: the mod's state and the pawns it writes to.</summary>
        static string State()
        {
            // Pawns are ordered by thingIDNumber, so the order they come back in after a load does
            // not change the text. The tick count is included so the comparison also covers the
            // game time.
            var c = Host.Comp;
            return string.Join("\n", c.Castes.Select(Fields).Concat(Current.Game.AllPawns.OrderBy(p => p.thingIDNumber).Select(Fields))) + Dump(new object[]
            {
                c.DefaultCaste, c.NextCasteId, c.Memberships, c.JoinRows, c.JoinQueue.Select(q => (q.pawn, q.reason, q.tick)), c.FormerCastes, c.FirstLoadMessageShown,
                c.StarterCastesSeeded, c.SlaveCasteOwed, c.OverlapWarned(OverlapWarnings.Mods[0].PackageId), Find.TickManager.TicksGame,
            });
        }

        /// <summary>
        /// Fills one caste with every slot, two work priorities, a loadout, the default flag, a
        /// join row and two members. One member leaves and returns, which leaves both a
        /// former-caste record and one queue entry. Another member dies, so one membership key
        /// belongs to a corpse.
        /// </summary>
        [Fact]
        public void SaveAndLoadKeepCastesMembershipsRowsQueueFormerCastesAndFlags()
        {
            Host.Restart(Compat.WeaponsTab, OverlapWarnings.Mods[0].PackageId);
            try
            {
                var game = Host.NewGame();
                var guard = CasteManager.CreateCaste("Guard");
                CasteManager.SetSlot(guard, CasteSlot.Apparel, game.outfitDatabase.AllOutfits[1]);
                CasteManager.SetSlot(guard, CasteSlot.Food, game.foodRestrictionDatabase.AllFoodRestrictions[2]);
                CasteManager.SetSlot(guard, CasteSlot.Drug, game.drugPolicyDatabase.AllPolicies[1]);
                CasteManager.SetSlot(guard, CasteSlot.Reading, game.readingPolicyDatabase.AllReadingPolicies[1]);
                CasteManager.SetSlot(guard, CasteSlot.MedCare, MedicalCareCategory.NoMeds);
                CasteManager.SetSlot(guard, CasteSlot.Schedule, Enumerable.Range(0, 24).Select(h => h < 8 ? "Sleep" : "Work").ToList());
                CasteManager.SetWorkPriority(guard, "Hunting", 1);
                CasteManager.SetWorkPriority(guard, "Cleaning", 0);
                CasteManager.SetWorkStartFromNothing(guard, true);
                CasteManager.SetSlot(guard, CasteSlot.Loadout, WeaponsTabReborn.LoadoutDictionary.AddLoadout("Pikes"));
                CasteManager.SetDefault(guard);
                CasteManager.SetJoinRow(JoinReason.BoughtColonist, JoinRowMode.SpecificCaste, guard);
                CasteManager.Assign(Host.PawnNamed("Alice"), guard, false, JoinReason.Manual);
                var chen = Host.PawnNamed("Chen");
                CasteManager.Assign(chen, guard, true, JoinReason.NewColonist);
                chen.SetFaction(game.factionManager.AllFactions[1]); // leaves: its former caste is recorded
                chen.SetFaction(Faction.OfPlayer);                   // comes back: queued
                Assert.NotNull(Host.Comp.FormerOf(chen));
                Assert.Single(Host.Comp.JoinQueue);
                Host.PawnNamed("Bruno").Kill(); // a dead member on the map keeps its caste
                var before = State();

                // The string comparison alone would accept copies of objects, so the Same and
                // Contains checks below require that the loaded references point at the loaded
                // game's own policy, pawn and corpse objects.
                var loaded = Host.SaveAndLoad();

                Assert.Equal(before, State());
                guard = Host.CasteNamed("Guard");
                Assert.Same(loaded.outfitDatabase.AllOutfits[1], guard.ApparelPolicy);
                Assert.Same(Host.PawnNamed("Chen"), Host.Comp.JoinQueue[0].pawn);
                Assert.Equal("Guard", PawnColumnWorker_SolvitroCaste.CellLabel(Host.PawnNamed("Alice"))); // its loadout came back too
                Assert.All(Host.Comp.Memberships.Keys, p => Assert.Contains(p, loaded.AllPawns.Append(loaded.Maps[0].corpses[0].InnerPawn)));
                Assert.Empty(Messages.Recorded); // first-load and overlap messages were shown before the save
            }
            finally
            {
                Host.Restart();
            }
        }

        /// <summary>
        /// The edit removes the apparel, drug and reading references from the former-caste record
        /// and adds an id element with 2 for all four kinds. The three policies without a reference
        /// must resolve by id to 2. Food keeps its saved reference and its own id, even though
        /// foodId also says 2.
        /// </summary>
        [Fact]
        public void FormerCasteOfAnOldVersionGetsItsPoliciesByIdAndASavedReferenceWins()
        {
            var game = Host.NewGame();
            var food = game.foodRestrictionDatabase.AllFoodRestrictions[3]; // id 4; the record also gets foodId 2
            CasteManager.SetSlot(Host.CasteNamed("Colonist"), CasteSlot.Food, food);
            var chen = Host.PawnNamed("Chen");
            chen.SetFaction(game.factionManager.AllFactions[1]);

            Host.SaveAndLoad(doc =>
            {
                var record = doc.Descendants("formerCastes").Single().Element("values").Element("li");
                foreach (var name in new[] { "apparel", "drug", "reading" }) record.Element(name)?.Remove();
                Assert.NotNull(record.Element("food"));
                foreach (var name in new[] { "apparel", "food", "drug", "reading" }) record.Add(new XElement(name + "Id", 2));
            });

            var former = Host.Comp.FormerOf(Host.PawnNamed("Chen"));
            var policies = new Policy[] { former.apparel, former.food, former.drug, former.reading };
            Assert.All(policies, p => Assert.True(CasteUtility.PolicyExists(p)));
            Assert.Equal(new[] { 2, food.id, 2, 2 }, policies.Select(p => p.id));
        }

        /// <summary>
        /// Removing the component's element stands for a save made without the mod. Loading must
        /// seed the two starter castes, record only the seeding message, and note the slave caste
        /// as owed while the DLC is off. With the DLC on, the next load adds a Slave caste with the
        /// starter outfit, points the new-slave row at it and records one message. A third load
        /// must neither add a second caste nor record any message.
        /// </summary>
        [Fact]
        public void LoadSeedsASaveNeverSeededAndAddsTheOwedSlaveCasteOnceIdeologyIsActive()
        {
            Host.NewGame();
            // A save from before the mod was added: no SeldeTor component in it.
            Host.SaveAndLoad(doc => doc.Descendants("li").Single(li => (string)li.Attribute("Class") == typeof(GameComponent_SeldeTor).FullName).Remove());
            Assert.Equal(new[] { "Colonist", "Prisoner" }, Host.Comp.Castes.Select(c => c.label));
            Assert.Equal(new[] { StarterCastes.SeededMessageText(Host.Comp) }, Messages.Recorded.Select(m => m.text));
            Assert.True(Host.Comp.SlaveCasteOwed);

            ModLister.SetActive("Ludeon.RimWorld.Ideology", true);
            try
            {
                Host.SaveAndLoad();
                var slave = Host.CasteNamed("Slave");
                Assert.Same(StarterCastes.SlaveOutfit(), slave.ApparelPolicy);
                Assert.Same(slave, Host.Comp.ResolveRow(JoinReason.NewSlave));
                Assert.Equal(new[] { "SeldeTor_StarterSlaveAddedMessage".Translate("Slave".Named("CASTE")).ToString() }, Messages.Recorded.Select(m => m.text));

                Host.SaveAndLoad();
                Assert.Single(Host.Comp.Castes, c => c.label == "Slave");
                Assert.Empty(Messages.Recorded);
            }
            finally { ModLister.SetActive("Ludeon.RimWorld.Ideology", false); }
        }

        /// <summary>
        /// The colonist caste's food policy is deleted before saving, and the new-prisoner row's
        /// caste reference is rewritten in the XML. Loading must unmanage the food slot and log the
        /// exact warning. It must also turn the row into NoCaste with a null caste.
        /// </summary>
        [Fact]
        public void LoadUnmanagesADeletedPolicyAndPutsARowOfAMissingCasteOnNoCaste()
        {
            var game = Host.NewGame();
            var colonist = Host.CasteNamed("Colonist");
            game.foodRestrictionDatabase.TryDelete(colonist.FoodPolicy);

            Host.SaveAndLoad(doc => doc.Descendants("joinRows").Single().Elements("li")
                .Single(li => li.Element("reason").Value == JoinReason.NewPrisoner).Element("caste").Value = "SolvitroCaste_99");

            Assert.False(Host.CasteNamed("Colonist").IsManaged(CasteSlot.Food));
            Assert.Contains("Warning: [SeldeTor] Caste \"Colonist\": Food (Lavish) no longer in the game. The slot is now unmanaged.", Log.Entries);
            var row = Host.Comp.JoinRows.Single(r => r.reason == JoinReason.NewPrisoner);
            Assert.Equal((JoinRowMode.NoCaste, null), (row.mode, row.caste));
        }

        /// <summary>
        /// Constructing SeldeTorMod again must read the written settings into a new Settings
        /// object. It must keep the two changed values and the default warnOverlaps of true. A
        /// written value of 500 must come back clamped to MaxFormerCasteDays.
        /// </summary>
        [Fact]
        public void SettingsWrittenAreReadAtTheNextStartWithFormerCasteDaysClamped()
        {
            Host.LoadMod();
            var mod = GameStart.Mod;
            var settings = SeldeTorMod.Settings;
            try
            {
                settings.Reset();
                settings.joinMessages = false;
                settings.formerCasteDays = 30;
                mod.WriteSettings();
                new SeldeTorMod(mod.Content);
                Assert.NotSame(settings, SeldeTorMod.Settings);
                Assert.Equal((false, true, 30), (SeldeTorMod.Settings.joinMessages, SeldeTorMod.Settings.warnOverlaps, SeldeTorMod.Settings.formerCasteDays));

                settings.formerCasteDays = 500;
                mod.WriteSettings();
                new SeldeTorMod(mod.Content);
                Assert.Equal(SeldeTorSettings.MaxFormerCasteDays, SeldeTorMod.Settings.formerCasteDays);
            }
            finally
            {
                // Restores the original settings object and writes the defaults back, so later
                // tests and later runs read defaults.
                SeldeTorMod.Settings = settings;
                settings.Reset();
                mod.WriteSettings();
            }
        }
    }
}
