using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SeldeTor
{
	/// <summary>
	/// The starter castes a new colony is seeded with, so the picker means something before you create your
	/// own.
	///
	///   - Colonist: the game's default apparel, food, drug and reading policies.
	///   - Slave, for Ideology: the "Slave" outfit policy, "Simple" food, "No Drugs" drugs, when those exist.
	///   - Prisoner: the game's "Simple" food policy.
	///
	/// When the player adds Ideology afterwards, the slave caste is added once and the slave join rows
	/// still without a caste point at it (AddSlaveCasteIfOwed).
	/// </summary>
	public static class StarterCastes
	{
		public const string NoDrugsSourceDef = "NoDrugs";

		/// <summary>
		/// With no settings loaded the seeding counts as on.
		/// </summary>
		private static bool SettingOn => SeldeTorMod.Settings == null || SeldeTorMod.Settings.seedStarterCastes;

		public static string ColonistLabel
		{
			get { return "SeldeTor_StarterColonist".Translate(); }
		}

		public static string SlaveLabel
		{
			get { return "SeldeTor_StarterSlave".Translate(); }
		}

		public static string PrisonerLabel
		{
			get { return "SeldeTor_StarterPrisoner".Translate(); }
		}

		/// <summary>The game's "Slave" outfit policy, found by label.</summary>
		public static ApparelPolicy SlaveOutfit()
		{
			// Matched by translated label, so a renamed policy is not found and its slot stays
			// unmanaged.
			return Current.Game?.outfitDatabase?.AllOutfits?.FirstOrDefault(o => o != null && o.label == "OutfitSlave".Translate());
		}

		/// <summary>The game's "Simple" food restriction.</summary>
		public static FoodPolicy SimpleFood()
		{
			return Current.Game?.foodRestrictionDatabase?.AllFoodRestrictions?.FirstOrDefault(f => f != null && f.label == "FoodRestrictionSimple".Translate());
		}

		/// <summary>The game's "No Drugs" policy (sourceDef NoDrugs).</summary>
		public static DrugPolicy NoDrugs()
		{
			// Matched by source def rather than label, so this one survives a rename.
			return Current.Game?.drugPolicyDatabase?.AllPolicies?.FirstOrDefault(d => d?.sourceDef != null && d.sourceDef.defName == NoDrugsSourceDef);
		}

		/// <summary>Whether a policy is the game's Slave outfit.</summary>
		public static bool IsSlaveOutfit(Policy policy)
		{
			return policy is ApparelPolicy && policy.label == "OutfitSlave".Translate();
		}

		/// <summary>Whether the Create slave outfit button makes sense: Ideology is active, there is a
		/// game to put it in and the outfit is missing.</summary>
		public static bool CanCreateSlaveOutfit
		{
			get
			{
				return ModsConfig.IdeologyActive && Current.Game?.outfitDatabase != null
					&& SlaveOutfit() == null;
			}
		}

		/// <summary>Adds the slave apparel policy: every apparel with Slave in its defaultOutfitTags,
		/// deadman's apparel disallowed. Returns the existing one when there already is one.</summary>
		public static ApparelPolicy CreateSlaveOutfit()
		{
			if (!ModsConfig.IdeologyActive)
			{
				return null;
			}

			var ready = SlaveOutfit();
			if (ready != null || Current.Game?.outfitDatabase == null)
			{
				return ready;
			}

			var policy = Current.Game.outfitDatabase.MakeNewOutfit();
			policy.label = "OutfitSlave".Translate();
			// Starts from nothing allowed so only Slave-tagged apparel ends up allowed.
			policy.filter.SetDisallowAll();
			if (SpecialThingFilterDefOf.AllowDeadmansApparel != null)
			{
				policy.filter.SetAllow(SpecialThingFilterDefOf.AllowDeadmansApparel, false);
			}

			foreach (var def in DefDatabase<ThingDef>.AllDefs)
			{
				if (def.apparel?.defaultOutfitTags != null && def.apparel.defaultOutfitTags.Contains("Slave"))
				{
					policy.filter.SetAllow(def, true);
				}
			}

			return policy;
		}

		/// <summary>Seeds the starter castes on a new game. True when it did.</summary>
		public static bool SeedNewGame(GameComponent_SeldeTor comp)
		{
			if (comp == null || !SettingOn || comp.StarterCastesSeeded)
			{
				return false;
			}

			// Existing castes mean the starters are skipped, but the seeded flag is still set so
			// this check is not made again.
			if (comp.Castes.Count > 0)
			{
				// A prepared save: the player's castes stand, the starters stay out of their way.
				comp.MarkStarterCastesSeeded();
				return false;
			}

			Seed(comp);
			return true;
		}

		/// <summary>Seeds the starters on a loaded game that was never seeded, by the same rules as a
		/// new game.</summary>
		public static bool SeedOnLoad(GameComponent_SeldeTor comp)
		{
			// Same guards as a new game, so a game already seeded or holding castes is left alone.
			return SeedNewGame(comp);
		}

		internal static void Seed(GameComponent_SeldeTor comp)
		{
			var game = Current.Game;

			// Colonist.
			var colonist = NewCaste(comp, ColonistLabel);
			// Each slot is set only when the game has that policy; otherwise the slot stays
			// unmanaged.
			SetIfFound(colonist, CasteSlot.Apparel, game?.outfitDatabase?.DefaultOutfit());
			SetIfFound(colonist, CasteSlot.Food, game?.foodRestrictionDatabase?.DefaultFoodRestriction());
			SetIfFound(colonist, CasteSlot.Drug, game?.drugPolicyDatabase?.DefaultDrugPolicy());
			SetIfFound(colonist, CasteSlot.Reading, game?.readingPolicyDatabase?.DefaultReadingPolicy());

			// Slave (Ideology only).
			var slave = ModsConfig.IdeologyActive ? NewSlaveCaste(comp) : null;

			// Prisoner.
			var prisoner = NewCaste(comp, PrisonerLabel);
			SetIfFound(prisoner, CasteSlot.Food, SimpleFood());

			// Join rows.
			comp.SetDefaultRaw(colonist);
			// These rows follow whatever the default caste is, set just above, rather than naming
			// the colonist caste.
			comp.SetRowRaw("boughtColonist", JoinRowMode.DefaultCaste, null);
			comp.SetRowRaw("newColonist", JoinRowMode.DefaultCaste, null);
			if (slave != null)
			{
				comp.SetRowRaw("boughtSlave", JoinRowMode.SpecificCaste, slave);
				comp.SetRowRaw("newSlave", JoinRowMode.SpecificCaste, slave);
			}

			comp.SetRowRaw("newPrisoner", JoinRowMode.SpecificCaste, prisoner);
			comp.MarkStarterCastesSeeded();
			// Without Ideology the slave caste is owed, so it can be added on a later load once
			// the DLC is active.
			comp.SetSlaveCasteOwed(slave == null);

			// Name what came out partially built: a missing policy means missing slots.
			var missing = new List<string>();
			if (slave != null)
			{
				missing.AddRange(MissingSlaveSlots(slave));
			}

			// The colonist caste is not checked; only the slave and prisoner slots are reported as
			// missing.
			if (!prisoner.IsManaged(CasteSlot.Food))
			{
				missing.Add(PrisonerLabel + ": " + CasteUtility.SlotLabel(CasteSlot.Food));
			}

			if (missing.Count > 0)
			{
				Log.Message("[SeldeTor] Starter castes added; policies not found (renamed or removed), left unmanaged: " + string.Join(", ", missing));
			}
		}

		/// <summary>The Slave caste on the game's slave policies; slots whose policy is missing stay unmanaged.</summary>
		private static Caste NewSlaveCaste(GameComponent_SeldeTor comp)
		{
			var slave = NewCaste(comp, SlaveLabel);
			SetIfFound(slave, CasteSlot.Apparel, SlaveOutfit());
			SetIfFound(slave, CasteSlot.Food, SimpleFood());
			SetIfFound(slave, CasteSlot.Drug, NoDrugs());
			return slave;
		}

		/// <summary>The slots the game's slave policies could not be found for, labelled for the log.</summary>
		private static IEnumerable<string> MissingSlaveSlots(Caste slave)
		{
			foreach (var slot in new[] { CasteSlot.Apparel, CasteSlot.Food, CasteSlot.Drug })
			{
				if (!slave.IsManaged(slot))
				{
					yield return SlaveLabel + ": " + CasteUtility.SlotLabel(slot);
				}
			}
		}

		/// <summary>Adds the Slave caste once, after Ideology appears on a later game load.</summary>
		public static Caste AddSlaveCasteIfOwed(GameComponent_SeldeTor comp)
		{
			if (comp == null || !comp.SlaveCasteOwed || !ModsConfig.IdeologyActive || !SettingOn)
			{
				return null;
			}

			// Cleared before the row check, so the offer is made once even when no row takes the
			// caste.
			comp.SetSlaveCasteOwed(false);

			// Only rows still unassigned; the player's choices stand.
			var targets = new[] { "boughtSlave", "newSlave" }.Where(r => comp.GetRow(r).mode == JoinRowMode.NoCaste).ToList();
			if (targets.Count == 0)
			{
				return null;
			}

			// An existing caste with the slave label is reused instead of adding a second one.
			var slave = comp.Castes.FirstOrDefault(c => c != null && c.label == SlaveLabel);
			if (slave == null)
			{
				if (SlaveOutfit() == null)
				{
					// Creates the outfit first so NewSlaveCaste finds it for the apparel slot.
					CreateSlaveOutfit();
				}

				slave = NewSlaveCaste(comp);
				var missing = MissingSlaveSlots(slave).ToList();
				if (missing.Count > 0)
				{
					Log.Message("[SeldeTor] Slave caste added; policies not found (renamed or removed), left unmanaged: " + string.Join(", ", missing));
				}
			}

			foreach (var row in targets)
			{
				comp.SetRowRaw(row, JoinRowMode.SpecificCaste, slave);
			}

			return slave;
		}

		public static void ShowSlaveCasteAddedMessage(Caste slave)
		{
			var text = "SeldeTor_StarterSlaveAddedMessage".Translate(slave.label.Named("CASTE"));
			// Deferred until the current long event finishes so the message shows once loading is
			// done.
			LongEventHandler.ExecuteWhenFinished(delegate
			{
				Messages.Message(text, MessageTypeDefOf.NeutralEvent);
			});
		}

		private static Caste NewCaste(GameComponent_SeldeTor comp, string label)
		{
			var caste = new Caste(comp.TakeNextId(), label);
			comp.AddCaste(caste);
			return caste;
		}

		private static void SetIfFound(Caste caste, CasteSlot slot, Policy policy)
		{
			// A policy that was deleted from the game is not assigned even when a reference to it
			// is still held.
			if (policy != null && CasteUtility.PolicyExists(policy))
			{
				caste.SetSlotRaw(slot, policy);
			}
		}

		public static void ShowSeededMessage(GameComponent_SeldeTor comp)
		{
			var text = SeededMessageText(comp);
			LongEventHandler.ExecuteWhenFinished(delegate
			{
				Messages.Message(text, MessageTypeDefOf.NeutralEvent);
			});
		}

		public static string SeededMessageText(GameComponent_SeldeTor comp)
		{
			var names = comp.Castes.Select(c => c.label).ToCommaList(true);
			return (CasteColumns.Shown ? "SeldeTor_StarterSeededMessage" : "SeldeTor_StarterSeededMessageNoColumn").Translate(names.Named("CASTES"));
		}
	}
}
