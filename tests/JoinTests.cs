/*
 * Tests how castes follow pawns through the game's own moves: faction changes, guest status,
 * trades, caravans, kidnapping, transporters and maps being closed. A status change only queues
 * the pawn, and the caste is set on a later tick. For that reason almost every assertion comes
 * after Tick. The join rows map each join reason to a caste or to no caste. A membership records
 * its reason, and a pawn that leaves gets a former-caste record that a later rejoin can use.
 */
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using SeldeTor.Example;
using Verse;
using Xunit;

namespace SeldeTor.Tests
{
    /// <summary>Joining and leaving through the game's own moves, which the Harmony hooks watch.</summary>
    public class JoinTests
    {
        /// <summary>
        /// Two ticks by default, which these tests use to let the queued joins be processed.
        /// </summary>
        private static void Tick(int ticks = 2) => GameStart.Tick(ticks);

        /// <summary>
        /// SetGuestStatus must queue the pawn at once, while the caste only appears after a tick.
        /// Recruiting the prisoner then shows the pending label in the caste cell until the next
        /// tick. After that tick the pawn must be in Colonist with that caste's apparel policy,
        /// reason "newColonist" and a join message.
        /// </summary>
        [Fact]
        public void RecruitedPrisonerIsQueuedThenJoinsItsRowsCasteWithAMessage()
        {
            Host.NewGame();
            var raider = Host.Spawn("Ezra", Host.Pirates);
            raider.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
            Assert.True(JoinDefaults.IsQueued(raider));
            Tick();
            Assert.Same(Host.CasteNamed("Prisoner"), Host.Comp.CasteOf(raider));

            raider.SetFaction(Faction.OfPlayer);
            Assert.Equal("SeldeTor_CellPending".Translate(), PawnColumnWorker_SolvitroCaste.CellLabel(raider));
            Tick();
            var colonist = Host.CasteNamed("Colonist");
            Assert.Same(colonist, Host.Comp.CasteOf(raider));
            Assert.Same(colonist.ApparelPolicy, raider.outfits.CurrentApparelPolicy);
            Assert.Equal("newColonist", Host.Comp.MembershipOf(raider).reason);
            Assert.Contains(Messages.Recorded, m => m.text == "Ezra joined the Colonist caste.");
        }

        /// <summary>
        /// This toggles the DLC directly instead of calling Host.Restart, so the finally block must
        /// switch it off again for later tests. Enslaving an own colonist and buying an enemy's
        /// slave in the same tick must give the two reasons "newSlave" and "boughtSlave". Both must
        /// be announced in one combined message that lists the pawns.
        /// </summary>
        [Fact]
        public void WithIdeologyTheSlaveCasteIsSeededAndEnslavedAndBoughtSlavesJoinItInOneMessage()
        {
            ModLister.SetActive("Ludeon.RimWorld.Ideology", true);
            try
            {
                var game = Host.NewGame();
                var slave = Host.CasteNamed("Slave");
                Assert.Equal("Slave", slave.ApparelPolicy.label);
                Assert.Equal("Simple", slave.FoodPolicy.label);
                Assert.Equal("NoDrugs", slave.DrugPolicy.sourceDef.defName);

                var dax = Host.PawnNamed("Dax");
                dax.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Slave);
                var captive = Host.Spawn("Fenn", Host.Pirates);
                captive.guest.SetGuestStatus(Host.Pirates, GuestStatus.Slave);
                captive.PreTraded(TradeAction.PlayerBuys, Host.PawnNamed("Alice"), Host.Pirates);
                Tick();
                Assert.Same(slave, Host.Comp.CasteOf(dax));
                Assert.Equal("newSlave", Host.Comp.MembershipOf(dax).reason);
                Assert.Same(slave, Host.Comp.CasteOf(captive));
                Assert.Equal("boughtSlave", Host.Comp.MembershipOf(captive).reason);
                Assert.Same(slave.ApparelPolicy, captive.outfits.CurrentApparelPolicy);
                Assert.Single(Messages.Recorded, m => m.text == "2 pawns joined the Slave caste: Dax and Fenn.");
            }
            finally
            {
                ModLister.SetActive("Ludeon.RimWorld.Ideology", false);
            }
        }

        /// <summary>
        /// The game is built by hand because Host.NewGame calls Settings.Reset, which would undo
        /// seedStarterCastes = false. The finally block restores the default for later tests.
        /// </summary>
        [Fact]
        public void SeedingOffSeedsNothing()
        {
            Host.LoadMod();
            SeldeTorMod.Settings.seedStarterCastes = false;
            try
            {
                Current.Game = null;
                var game = new Game();
                Current.Game = game;
                game.InitPolicies();
                game.factionManager.Add("Colony", isPlayer: true);
                game.InitNewGame();
                Assert.Empty(Host.Comp.Castes);
                Assert.False(Host.Comp.StarterCastesSeeded);
            }
            finally
            {
                SeldeTorMod.Settings.seedStarterCastes = true;
            }
        }

        /// <summary>
        /// The row for boughtColonist is pointed at a new caste, so a bought pawn joins that caste
        /// rather than the seeded default. The newPrisoner row is set to NoCaste, so a captured
        /// pawn gets no membership at all and its cell shows the "none" label.
        /// </summary>
        [Fact]
        public void BoughtColonistTakesItsOwnRowAndARowOnNoCasteLeavesNone()
        {
            Host.NewGame();
            var traders = CasteManager.CreateCaste("Traded");
            CasteManager.SetJoinRow("boughtColonist", JoinRowMode.SpecificCaste, traders);
            CasteManager.SetJoinRow("newPrisoner", JoinRowMode.NoCaste);
            var bought = Host.Spawn("Gus", Host.Pirates);
            bought.PreTraded(TradeAction.PlayerBuys, Host.PawnNamed("Alice"), Host.Pirates);
            var captured = Host.Spawn("Hana", Host.Pirates);
            captured.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
            Tick();
            Assert.Same(traders, Host.Comp.CasteOf(bought));
            Assert.Equal("boughtColonist", Host.Comp.MembershipOf(bought).reason);
            Assert.Null(Host.Comp.MembershipOf(captured));
            Assert.Equal("SeldeTor_CellNone".Translate(), PawnColumnWorker_SolvitroCaste.CellLabel(captured));
        }

        /// <summary>
        /// A manual Assign made while the pawn waits in the queue must survive the tick that
        /// processes the queue. In the second half, the prisoner first receives the Prisoner
        /// caste's food policy. Once the newColonist row is set to NoCaste, recruiting ends the
        /// membership and the pawn's food policy falls back to the game default.
        /// </summary>
        [Fact]
        public void AHandPickAfterQueueingStandsAndAnAutoCasteTheRowNoLongerWantsIsWithdrawnAndReverted()
        {
            var game = Host.NewGame();
            var prisonerCaste = Host.CasteNamed("Prisoner");
            var picked = Host.Spawn("Ines", Host.Pirates);
            picked.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
            CasteManager.Assign(picked, Host.CasteNamed("Colonist"), false, JoinReason.Manual);
            Tick();
            Assert.Equal("Colonist", Host.Comp.CasteOf(picked).label);

            var auto = Host.Spawn("Jon", Host.Pirates);
            auto.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
            Tick();
            Assert.Same(prisonerCaste.FoodPolicy, auto.foodRestriction.CurrentFoodPolicy);
            CasteManager.SetJoinRow("newColonist", JoinRowMode.NoCaste);
            auto.SetFaction(Faction.OfPlayer);
            Tick();
            Assert.Null(Host.Comp.MembershipOf(auto));
            Assert.Same(game.foodRestrictionDatabase.DefaultFoodRestriction(), auto.foodRestriction.CurrentFoodPolicy);
        }

        /// <summary>
        /// Leaving ends the membership but keeps a former-caste record. Rejoining inside the window
        /// gives reason "previousCaste" and keeps the apparel the pawn wore before it left, not the
        /// caste's own. With formerCasteDays at 1, the second absence lasts longer than the window,
        /// so the rejoin counts as a new colonist and the caste's default outfit is applied.
        /// </summary>
        [Fact]
        public void AColonistWhoLeavesAndRejoinsWithinTheDaysGetsItsFormerCasteWithItsOwnValuesThenTheRowsCaste()
        {
            var game = Host.NewGame();
            var alice = Host.PawnNamed("Alice");
            var worker = game.outfitDatabase.AllOutfits.First(o => o.label == "Worker");
            alice.outfits.CurrentApparelPolicy = worker;
            alice.SetFaction(Host.Pirates);
            Tick();
            Assert.Null(Host.Comp.MembershipOf(alice));
            Assert.NotNull(Host.Comp.FormerOf(alice));

            alice.SetFaction(Faction.OfPlayer);
            Tick();
            Assert.Equal("previousCaste", Host.Comp.MembershipOf(alice).reason);
            Assert.Equal("Colonist", Host.Comp.CasteOf(alice).label);
            Assert.Same(worker, alice.outfits.CurrentApparelPolicy);

            SeldeTorMod.Settings.formerCasteDays = 1;
            alice.SetFaction(Host.Pirates);
            // One in-game day plus two ticks, so the time away is past the one-day limit and not
            // equal to it.
            Tick(GenDate.TicksPerDay + 2);
            alice.SetFaction(Faction.OfPlayer);
            Tick();
            Assert.Equal("newColonist", Host.Comp.MembershipOf(alice).reason);
            Assert.Same(game.outfitDatabase.DefaultOutfit(), alice.outfits.CurrentApparelPolicy);
        }

        /// <summary>
        /// Selling moves the pawn to the buyer's faction and ends its membership. The former record
        /// must carry the Colonist side. Buying the pawn back restores the caste with reason
        /// "previousCaste".
        /// </summary>
        [Fact]
        public void ASoldColonistLosesItsCasteAndBoughtBackGetsItAgain()
        {
            Host.NewGame();
            var bruno = Host.PawnNamed("Bruno");
            bruno.PreTraded(TradeAction.PlayerSells, Host.PawnNamed("Alice"), Host.Pirates);
            Tick();
            Assert.Same(Host.Pirates, bruno.Faction);
            Assert.Null(Host.Comp.MembershipOf(bruno));
            Assert.Equal(JoinSide.Colonist, Host.Comp.FormerOf(bruno).side);

            bruno.PreTraded(TradeAction.PlayerBuys, Host.PawnNamed("Alice"), Host.Pirates);
            Tick();
            Assert.Equal("Colonist", Host.Comp.CasteOf(bruno).label);
            Assert.Equal("previousCaste", Host.Comp.MembershipOf(bruno).reason);
        }

        /// <summary>
        /// The test asserts that a caravan member and a kidnapped pawn keep their caste, while a
        /// pawn that walks off the map loses it.
        /// </summary>
        [Fact]
        public void PawnsLeavingTheMapKeepTheirCasteOnlyWhileTheyMayComeBack()
        {
            var game = Host.NewGame();
            var chen = Host.PawnNamed("Chen");
            chen.ExitMap(true);
            Assert.True(chen.IsCaravanMember());
            var dax = Host.PawnNamed("Dax");
            dax.ExitMap(false);
            var bruno = Host.PawnNamed("Bruno");
            Host.Pirates.kidnapped.Kidnap(bruno, null);
            Tick();
            Assert.NotNull(Host.Comp.CasteOf(chen));
            Assert.Null(Host.Comp.MembershipOf(dax));
            Assert.NotNull(Host.Comp.CasteOf(bruno));

            var podded = Host.Spawn("Kai", Host.Pirates);
            var walking = Host.Spawn("Lu", Host.Pirates);
            var caravanned = Host.Spawn("Ota", Host.Pirates);
            foreach (var prisoner in new[] { podded, walking, caravanned }) prisoner.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
            Tick();
            caravanned.ExitMap(true); // the colony's prisoners travel in its caravans
            new ActiveTransporterInfo { parent = GameStart.Map }.Load(podded);
            // The home map is closed after one prisoner is loaded into a transporter and another
            // has left in a caravan. Only those two keep their caste, while the prisoner left
            // behind loses it.
            MapDeiniter.Deinit(GameStart.Map);
            Tick();
            Assert.NotNull(Host.Comp.CasteOf(podded));
            Assert.NotNull(Host.Comp.CasteOf(caravanned));
            Assert.Null(Host.Comp.MembershipOf(walking));
            Assert.NotNull(Host.Comp.CasteOf(Host.PawnNamed("Alice")));

            // A prisoner held on a second map keeps its caste until GravshipUtility.AbandonMap
            // removes that map.
            var outpost = game.AddMap();
            var held = GenSpawn.Spawn(PawnGenerator.GeneratePawn("Mo", Host.Pirates), outpost);
            held.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
            Tick();
            Assert.NotNull(Host.Comp.CasteOf(held));
            GravshipUtility.AbandonMap(outpost);
            Tick();
            Assert.Null(Host.Comp.MembershipOf(held));
        }

        /// <summary>
        /// A pawn that changed faction and was then killed, and a pawn destroyed outright, both
        /// keep their membership over a short tick. Only after SweepInterval ticks must all three
        /// memberships be gone, the discarded pawn's included.
        /// </summary>
        [Fact]
        public void TheSweepEndsAMembershipThatLeavingDidNotEnd()
        {
            Host.NewGame();
            var bruno = Host.PawnNamed("Bruno");
            bruno.SetFaction(Host.Pirates);
            bruno.Kill();
            var destroyed = Host.PawnNamed("Alice");
            var discarded = Host.PawnNamed("Chen");
            destroyed.Destroy();
            discarded.Discard();
            Tick();
            Assert.NotNull(Host.Comp.MembershipOf(bruno));
            Assert.NotNull(Host.Comp.MembershipOf(destroyed));
            Tick(GameComponent_SeldeTor.SweepInterval);
            Assert.Null(Host.Comp.MembershipOf(bruno));
            Assert.Null(Host.Comp.MembershipOf(destroyed));
            Assert.Null(Host.Comp.MembershipOf(discarded));
        }
    }
}
