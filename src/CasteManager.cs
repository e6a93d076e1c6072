using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SeldeTor;

/// <summary>
/// The operations the UI, patches and commands share. Castes are edited here; members are
/// assigned or un-assigned here; join rows are set here. Definition changes reapply to members
/// live.
/// </summary>
public static class CasteManager
{
	/// <summary>
	/// Null when no game is loaded; every public operation checks it and returns a no-op result.
	/// </summary>
	private static GameComponent_SeldeTor Comp => GameComponent_SeldeTor.Instance;

	/// <summary>
	/// Falls back to 0 when no tick manager exists, e.g. outside a running game.
	/// </summary>
	private static int Now => Find.TickManager?.TicksGame ?? 0;

	// -- Caste definition -------------------------------------------------------------------

	public static Caste CreateCaste(string label = null)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null) return null;
		int id = comp.TakeNextId();
		Caste caste = new(id, label.NullOrEmpty()
			? (string)"SeldeTor_NewCasteLabel".Translate(id)
			: label);
		comp.AddCaste(caste);
		return caste;
	}

	/// <summary>A full copy: settings via CopyFrom, no members (a caste's members are its own).</summary>
	public static Caste DuplicateCaste(Caste source)
	{
		// Comp is checked here because CreateCaste returns null without it, and CopyFrom on null
		// would throw.
		if (Comp == null || source is null) return null;
		Caste copy = CreateCaste();
		copy.CopyFrom(source);
		return copy;
	}

	/// <summary>Deletes a caste: its members become casteless, records of it as a former caste
	/// drop off, and join rows and the default pointing at it are reset.</summary>
	public static bool DeleteCaste(Caste caste)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || !comp.HasCaste(caste)) return false;

		// Formers of it drop off with it.
		comp.RemoveFormerCastesOf(caste.id);

		// Members that can no longer be members are dropped instead of being left casteless.
		foreach (Pawn pawn in comp.MembersOf(caste))
		{
			if (CasteUtility.CanBeMember(pawn))
				comp.SetMembership(pawn, new CasteMembership(null, false, JoinReason.CasteDeleted, Now));
			else
				comp.RemoveMembership(pawn);
		}

		// Rows are reset only after the memberships, so no row points at the caste once it is
		// removed.
		foreach (JoinRow row in comp.JoinRows)
			if (row.mode == JoinRowMode.SpecificCaste && row.caste == caste)
				comp.SetRowRaw(row.reason, JoinRowMode.NoCaste);

		if (comp.DefaultCaste == caste)
			comp.SetDefaultRaw(null);
		// Removed last: HasCaste, MembersOf and row checks above still need the caste to be
		// present.
		comp.RemoveCaste(caste);
		return true;
	}

	public static bool SetDefault(Caste caste)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || (caste != null && !comp.HasCaste(caste))) return false;
		comp.SetDefaultRaw(caste);
		return true;
	}

	/// <summary>
	/// Sets a slot value on a caste definition and writes it to the members that still follow the
	/// caste there. Returns the affected-member count.
	/// </summary>
	public static int SetSlot(Caste caste, CasteSlot slot, object newValue)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || !comp.HasCaste(caste)) return 0;
		if (!CasteUtility.FitsSlot(slot, newValue))
		{
			Log.Warning("[SeldeTor] " + newValue.GetType().Name + " does not fit the " + slot + " slot of " + caste.label + ".");
			return 0;
		}
		// Normalized before the existence and equality checks, so both compare the stored form.
		newValue = CasteUtility.NormalizeSlotValue(slot, newValue);
		// Policy slots only: the loadout is a WeaponsTab id, validated separately below.
		if (CasteUtility.IsPolicySlot(slot) && slot != CasteSlot.MedCare
			&& newValue != null && !CasteUtility.PolicyExists((Policy)newValue))
		{
			Log.Warning("[SeldeTor] Policy " + ((Policy)newValue).label + " is not in the game's database; "
				+ caste.label + " keeps its " + slot + " slot.");
			return 0;
		}
		if (slot == CasteSlot.Loadout && newValue is int loadoutId && loadoutId >= 0 && !WeaponsTab.Exists(loadoutId))
		{
			Log.Warning("[SeldeTor] Weapon loadout " + loadoutId + " is not one of Weapons Tab Reborn's loadouts; "
				+ caste.label + " keeps its loadout slot.");
			return 0;
		}

		object old = caste.GetSlot(slot);
		// Read before the change, so the very flip to managed carries this value to every
		// member.
		bool wasManaged = caste.IsManaged(slot);
		// An unchanged value writes nothing, even when it would make the slot managed.
		if (CasteUtility.SameValue(old, newValue)) return 0;

		caste.SetSlotRaw(slot, newValue);
		// The definition still changes while the mod is disabled; only the writes to members are
		// skipped.
		if (!caste.IsManaged(slot) || !SeldeTorMod.Enabled) return 0;
		if (slot == CasteSlot.Work)
			return SyncWork(comp, caste, old as IReadOnlyDictionary<string, int>);
		int affected = 0;
		foreach (Pawn pawn in comp.MembersOf(caste))
		{
			if (GameComponent_SeldeTor.IsGone(pawn) || !CasteUtility.CanUse(pawn, slot)) continue;
			// Members who changed the slot themselves keep their own value.
			if (wasManaged && !CasteUtility.Matches(pawn, slot, old)) continue;
			if (CasteUtility.WriteSlot(pawn, slot, newValue))
				affected++;
		}
		return affected;
	}

	/// <summary>
	/// Returns the number of members with at least one work type written, not the number of writes.
	/// </summary>
	private static int SyncWork(GameComponent_SeldeTor comp, Caste caste, IReadOnlyDictionary<string, int> oldValues)
	{
		int affected = 0;
		foreach (Pawn pawn in comp.MembersOf(caste))
		{
			if (GameComponent_SeldeTor.IsGone(pawn) || !CasteUtility.CanUse(pawn, CasteSlot.Work)) continue;
			bool counts = false;
			foreach (KeyValuePair<string, int> entry in caste.WorkPriorities)
			{
				// New types reach everyone; changed types only the pawns still on the old
				// priority; unchanged types are left alone.
				if (oldValues != null && oldValues.TryGetValue(entry.Key, out int old)
					&& (old == entry.Value || !WorkSlot.Matches(pawn, entry.Key, old))) continue;
				if (WorkSlot.WriteType(pawn, entry.Key, entry.Value)) counts = true;
			}
			if (counts) affected++;
		}
		return affected;
	}

	/// <summary>Sets or removes (null) one work type's priority on a caste definition.</summary>
	public static int SetWorkPriority(Caste caste, string workTypeDefName, int? priority)
	{
		if (caste == null || workTypeDefName.NullOrEmpty()) return 0;
		// Copied so the caste's own dictionary is never edited in place; SetSlot then sees old and
		// new as different objects.
		Dictionary<string, int> priorities = new(caste.WorkPriorities);
		if (priority.HasValue) priorities[workTypeDefName] = priority.Value;
		else priorities.Remove(workTypeDefName);
		return SetSlot(caste, CasteSlot.Work, priorities);
	}

	/// <summary>The members a work type's change would reach: those still on the caste's
	/// current priority for it, or every usable member when the caste lists no priority for
	/// it.</summary>
	public static List<Pawn> WorkFollowers(Caste caste, string workTypeDefName)
	{
		List<Pawn> followers = [];
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || !comp.HasCaste(caste) || workTypeDefName.NullOrEmpty()) return followers;
		int? priority = caste.WorkPriorityOf(workTypeDefName);
		foreach (Pawn pawn in comp.MembersOf(caste))
		{
			if (GameComponent_SeldeTor.IsGone(pawn) || !CasteUtility.CanUse(pawn, CasteSlot.Work)) continue;
			// A type the caste does not list reaches every usable member.
			if (!priority.HasValue || WorkSlot.Matches(pawn, workTypeDefName, priority.Value))
				followers.Add(pawn);
		}
		return followers;
	}

	/// <summary>The confirmed work-type change: the caste's priorities, then the given
	/// followers that are still members. Clearing (priority null) writes to nobody.</summary>
	public static int SetWorkPriority(Caste caste, string workTypeDefName, int? priority,
		IEnumerable<Pawn> followers)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || !comp.HasCaste(caste) || workTypeDefName.NullOrEmpty()) return 0;
		// Priorities outside 0..4 are refused before any change to the caste.
		if (priority.HasValue && (priority.Value < 0 || priority.Value > 4))
			return 0;

		Dictionary<string, int> priorities = new(caste.WorkPriorities);
		if (priority.HasValue) priorities[workTypeDefName] = priority.Value;
		else priorities.Remove(workTypeDefName);
		// Written raw, skipping SetSlot, so only the confirmed followers are written below and not
		// everyone on the old priority.
		caste.SetSlotRaw(CasteSlot.Work, WorkSlot.Normalize(priorities));

		if (!priority.HasValue || followers == null || !SeldeTorMod.Enabled) return 0;
		int affected = 0;
		foreach (Pawn pawn in followers)
		{
			// The follower list was chosen earlier; pawns that left the caste or stopped
			// qualifying since then are skipped.
			if (GameComponent_SeldeTor.IsGone(pawn) || comp.CasteOf(pawn) != caste
				|| !CasteUtility.CanUse(pawn, CasteSlot.Work)) continue;
			if (WorkSlot.WriteType(pawn, workTypeDefName, priority.Value))
				affected++;
		}
		return affected;
	}

	public static bool SetWorkStartFromNothing(Caste caste, bool value)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || !comp.HasCaste(caste)) return false;
		caste.SetWorkStartFromNothingRaw(value);
		return true;
	}

	// -- Assignment -------------------------------------------------------------------------

	/// <summary>Makes a pawn a member: its caste's values are written to the pawn now. A null
	/// caste makes it casteless. Returns whether a membership was made.</summary>
	public static bool Assign(Pawn pawn, Caste caste, bool auto, string reason)
	{
		if (caste is null) return MakeCasteless(pawn, auto, reason);

		GameComponent_SeldeTor comp = Comp;
		if (comp == null || !comp.HasCaste(caste) || !CasteUtility.CanBeMember(pawn)) return false;

		// A null reason is stored as Manual.
		comp.SetMembership(pawn, new CasteMembership(caste, auto, reason ?? JoinReason.Manual, Now));
		CasteUtility.Apply(pawn, caste);
		return true;
	}

	/// <summary>Makes a pawn casteless: no caste, no reapply.</summary>
	public static bool MakeCasteless(Pawn pawn, bool auto = false, string reason = JoinReason.Manual)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || !CasteUtility.CanBeMember(pawn)) return false;
		comp.SetMembership(pawn, new CasteMembership(null, auto, reason ?? JoinReason.Manual, Now));
		return true;
	}

	/// <summary>Writes the pawn's caste values over its manual changes to them.</summary>
	public static bool ResetToCaste(Pawn pawn)
	{
		Caste caste = Comp?.CasteOf(pawn);
		// Casteless pawns have nothing to reset to and return false.
		if (caste is null || !CasteUtility.CanBeMember(pawn)) return false;
		CasteUtility.Apply(pawn, caste);
		return true;
	}

	public static bool EndMembership(Pawn pawn)
	{
		GameComponent_SeldeTor comp = Comp;
		return comp != null && comp.RemoveMembership(pawn);
	}

	// -- Reset ------------------------------------------------------------------------------

	/// <summary>Living, playerful members of a caste, in membership order.</summary>
	public static List<Pawn> LiveMembers(Caste caste)
	{
		List<Pawn> live = [];
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || caste is null) return live;
		foreach (Pawn pawn in comp.MembersOf(caste))
			if (!pawn.Dead && CasteUtility.CanBeMember(pawn))
				live.Add(pawn);
		return live;
	}

	/// <summary>Applies the caste's values to every live member. Counts changed members.</summary>
	public static int ApplyToAll(Caste caste)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || !comp.HasCaste(caste) || !SeldeTorMod.Enabled) return 0;
		int count = 0;
		foreach (Pawn pawn in LiveMembers(caste))
			if (CasteUtility.Apply(pawn, caste).Count > 0) count++;
		return count;
	}

	/// <summary>The pawns an assign-by-status pass would assign right now: player-faction and
	/// prisoner pawns, living, with no membership and no queued choice, eligible, whose status
	/// row resolves to a caste.</summary>
	public static List<Pawn> PawnsToAssignByStatus()
	{
		List<Pawn> eligible = [];
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || Current.Game == null) return eligible;
		// A pawn can appear both as a player-faction pawn and as a prisoner; the set keeps it to
		// one visit.
		HashSet<Pawn> seen = [];
		foreach (Pawn pawn in PlayerSidePawns())
		{
			if (!seen.Add(pawn) || pawn.Dead || comp.MembershipOf(pawn) != null
				|| JoinDefaults.IsQueued(pawn) || !JoinDefaults.Eligible(pawn)
				|| !CasteUtility.CanBeMember(pawn)) continue;
			string row = JoinDefaults.RowFor("status", pawn);
			if (row != null && comp.ResolveRow(row) != null) eligible.Add(pawn);
		}
		return eligible;
	}

	// Player-faction pawns first, then the colony's prisoners.
	private static IEnumerable<Pawn> PlayerSidePawns()
	{
		// Copied with ToArray so changes to the pawn lists during enumeration do not break the
		// loop.
		foreach (Pawn pawn in PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_OfPlayerFaction.ToArray())
			yield return pawn;
		foreach (Pawn pawn in PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_PrisonersOfColony.ToArray())
			yield return pawn;
	}

	/// <summary>Assigns every pawn an assign pass would, each by its resolved status row. Counts
	/// the assignments; appends each assigned pawn to <paramref name="assigned"/> when given.</summary>
	public static int AssignByStatus(ICollection<Pawn> assigned = null)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null) return 0;
		int count = 0;
		foreach (Pawn pawn in PawnsToAssignByStatus())
		{
			// The row is resolved again here, so each pawn gets the caste the row resolves to at
			// assignment time.
			string row = JoinDefaults.RowFor("status", pawn);
			if (row is null) continue;
			Caste caste = comp.ResolveRow(row);
			// Auto is true and the row name is stored as the join reason.
			if (caste != null && Assign(pawn, caste, true, row))
			{
				count++;
				assigned?.Add(pawn);
			}
		}
		return count;
	}

	// -- Per-pawn reading (dialog info, not used by the patches) ----------------------------

	/// <summary>Managed slots where the pawn currently differs from its caste.</summary>
	public static List<CasteSlot> Overrides(Pawn pawn)
	{
		List<CasteSlot> overrides = [];
		Caste caste = Comp?.CasteOf(pawn);
		if (caste is null) return overrides;
		foreach (CasteSlot slot in CasteUtility.AllSlots)
			if (caste.IsManaged(slot) && CasteUtility.CanUse(pawn, slot) && !CasteUtility.Matches(pawn, slot, caste.GetSlot(slot)))
				overrides.Add(slot);
		return overrides;
	}

	/// <summary>The caste's managed work types the pawn currently differs on.</summary>
	public static List<WorkTypeDef> WorkOverrides(Pawn pawn)
	{
		Caste caste = Comp?.CasteOf(pawn);
		if (caste is null || !caste.IsManaged(CasteSlot.Work) || !CasteUtility.CanUse(pawn, CasteSlot.Work))
			return [];
		return WorkSlot.Differences(pawn, caste.WorkPriorities);
	}

	// -- Join rows --------------------------------------------------------------------------

	public static bool SetJoinRow(string reason, JoinRowMode mode, Caste caste = null)
	{
		GameComponent_SeldeTor comp = Comp;
		if (comp == null || reason.NullOrEmpty()) return false;
		if (mode == JoinRowMode.SpecificCaste && !comp.HasCaste(caste)) return false;
		comp.SetRowRaw(reason, mode, caste);
		return true;
	}

	/// <summary>Runs both slot checks on every caste.</summary>
	internal static void CheckSlots(GameComponent_SeldeTor comp)
	{
		if (comp == null) return;
		foreach (Caste caste in comp.Castes)
		{
			UnmanageMissingPolicies(caste);
			FixScheduleAndWork(caste);
		}
	}

	/// <summary>
	/// Clears a caste's policy slots whose policies no longer exist, and its loadout when that
	/// loadout is gone, with one warning per caste. Returns the cleared count.
	/// </summary>
	internal static int UnmanageMissingPolicies(Caste caste)
	{
		if (caste is null || Current.Game == null) return 0;
		List<string> names = null;
		foreach (CasteSlot slot in CasteUtility.PolicySlots)
		{
			// MedCare is an int level, so the Policy checks below do not apply to it.
			if (slot == CasteSlot.MedCare) continue; // medical care is not a policy object
			if (caste.GetSlot(slot) is Policy policy && !CasteUtility.PolicyExists(policy))
			{
				(names ??= []).Add(slot + " (" + policy.label + ")");
				caste.SetSlotRaw(slot, null);
			}
		}
		// Checked only when the loadout source is available, so a missing tab does not wipe
		// loadouts that still exist.
		if (caste.IsManaged(CasteSlot.Loadout) && !WeaponsTab.Exists(caste.LoadoutId) && WeaponsTab.Available)
		{
			(names ??= []).Add("weapon loadout (id " + caste.LoadoutId + ")");
			// -1 marks the slot as holding no loadout.
			caste.SetSlotRaw(CasteSlot.Loadout, -1);
		}
		if (names == null) return 0;

		Log.Warning("[SeldeTor] Caste \"" + caste.label + "\": " + string.Join(", ", names)
			+ " no longer in the game. The slot is now unmanaged.");
		return names.Count;
	}

	/// <summary>
	/// Turns schedule hours naming an activity no longer in the game into Anything, and drops
	/// work priorities on a work type the game has removed, with one warning each.
	/// </summary>
	internal static void FixScheduleAndWork(Caste caste)
	{
		if (caste is null) return;
		var schedule = caste.Schedule;
		if (schedule?.Any(n => !ScheduleSlot.IsKept(n)) == true)
		{
			List<string> dropped = schedule.Where(n => !ScheduleSlot.IsKept(n)).Distinct().ToList();
			// Re-setting a copy of the list is enough: SetSlotRaw turns the unknown names into
			// Anything.
			caste.SetSlotRaw(CasteSlot.Schedule, schedule.ToList()); // dropped names -> Anything
			Log.Warning("[SeldeTor] Caste \"" + caste.label + "\": time assignment " + string.Join(", ", dropped)
				+ " no longer in the game. Those schedule hours are now Anything.");
		}
		// Keys for a work type whose DLC is off are kept, so turning the DLC on again restores
		// them.
		if (caste.WorkPriorities.Keys.Any(k => WorkSlot.Resolve(k) == null && !WorkSlot.IsDlcOff(k)))
		{
			// Keys for DLC-off types survive; only truly removed defs drop.
			List<string> gone = caste.WorkPriorities.Keys.Where(k => WorkSlot.Resolve(k) == null && !WorkSlot.IsDlcOff(k)).ToList();
			Dictionary<string, int> kept = caste.WorkPriorities
				.Where(kv => !gone.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
			caste.SetSlotRaw(CasteSlot.Work, kept);
			Log.Warning("[SeldeTor] Caste \"" + caste.label + "\": work type " + string.Join(", ", gone)
				+ " no longer in the game. The caste leaves it alone now.");
		}
	}
}
