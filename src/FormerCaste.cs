using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SeldeTor;

/// <summary>
/// What a pawn had when it left its caste: the policies, medical care, loadout, schedule and work
/// priorities, plus which of them it keeps following the caste into.
/// </summary>
public class FormerCaste : IExposable
{
	/// <summary>Caste id at creation.</summary>
	public int casteId = -1;

	/// <summary>Its caste was removed.</summary>
	public bool casteless;

	/// <summary>
	/// Which side of the caste the pawn was on when it left; saved and shown by ToString.
	/// </summary>
	public JoinSide side;

	/// <summary>System assignment (game start, event).</summary>
	public bool auto;

	/// <summary>Ticks at departure (ordering only).</summary>
	public int tick;

	/// <summary>
	/// Policy references saved by reference; ExposeData nulls any policy gone from the game before
	/// writing it.
	/// </summary>
	public ApparelPolicy apparel;
	/// <summary>
	/// Medical care as an int, -1 when not recorded.
	/// </summary>
	public int medCare = -1;
	public FoodPolicy food;
	public DrugPolicy drug;
	public ReadingPolicy reading;
	/// <summary>
	/// Loadout id, -1 when none was recorded.
	/// </summary>
	public int loadoutId = -1;

	/// <summary>The non-work slots (and Loadout) the pawn wants to keep following the caste.</summary>
	public List<CasteSlot> followed = [];

	/// <summary>Its schedule hours when it left: the activity DefName per hour. Null when its caste
	/// did not manage the schedule.</summary>
	public List<string> schedule;

	/// <summary>Its work priorities when it left: work type DefName to priority. Null when its caste
	/// did not manage work.</summary>
	public Dictionary<string, int> work;

	/// <summary>The managed work types it wants to keep following the caste.</summary>
	public List<string> followedWork = [];

	/// <summary>The slots its caste managed when it left. Null when unknown (old save).</summary>
	public List<CasteSlot> managed;

	/// <summary>The work types its caste managed when it left. Null when its caste did not manage them.</summary>
	public List<string> listedWork;

	/// <summary>
	/// Parameterless constructor for loading; the fields keep their declared defaults until Scribe
	/// fills them.
	/// </summary>
	public FormerCaste()
	{
	}

	/// <summary>Records the caste the pawn left and how.</summary>
	public FormerCaste(int casteId, JoinSide side, bool auto, int tick)
	{
		this.casteId = casteId;
		this.side = side;
		this.auto = auto;
		this.tick = tick;
	}

	/// <summary>Whether the pawn keeps following the caste into this non-work slot.</summary>
	public bool Followed(CasteSlot slot) => followed?.Contains(slot) == true;

	/// <summary>Whether the pawn keeps following the caste into this managed work type.</summary>
	public bool FollowedWork(string defName) => followedWork?.Contains(defName) == true;

	/// <summary>Whether its caste managed this slot when the pawn left. Unknown (old save) counts
	/// as managed.</summary>
	public bool WasManaged(CasteSlot slot) => managed == null || managed.Contains(slot);

	/// <summary>Whether its caste managed this work type when the pawn left. Unknown (old save)
	/// counts as listed.</summary>
	public bool WasListed(string defName) => listedWork == null || listedWork.Contains(defName);

	/// <summary>
	/// Order matters: the legacy ids are read only while loading vars, and resolved in PostLoadInit
	/// after all references are set, so a reference found in the save wins over an old id.
	/// </summary>
	public void ExposeData()
	{
		// A policy deleted since it was recorded is saved as a plain "no policy".
		if (Scribe.mode == LoadSaveMode.Saving)
		{
			if (!CasteUtility.PolicyExists(apparel)) apparel = null;
			if (!CasteUtility.PolicyExists(food)) food = null;
			if (!CasteUtility.PolicyExists(drug)) drug = null;
			if (!CasteUtility.PolicyExists(reading)) reading = null;
		}

		// The -1 defaults here must match the field initializers, so a missing key reads back as
		// "no caste" and "no loadout" rather than zero.
		Scribe_Values.Look(ref casteId, "casteId", -1);
		Scribe_Values.Look(ref casteless, "casteless");
		Scribe_Values.Look(ref side, "side");
		Scribe_Values.Look(ref auto, "auto");
		Scribe_Values.Look(ref tick, "tick");

		Scribe_References.Look(ref apparel, "apparel");
		Scribe_References.Look(ref food, "food");
		Scribe_References.Look(ref drug, "drug");
		Scribe_References.Look(ref reading, "reading");
		// Older saves stored only the ids; they are read, never written back.
		if (Scribe.mode == LoadSaveMode.LoadingVars)
		{
			Scribe_Values.Look(ref legacyApparelId, "apparelId", -1);
			Scribe_Values.Look(ref legacyFoodId, "foodId", -1);
			Scribe_Values.Look(ref legacyDrugId, "drugId", -1);
			Scribe_Values.Look(ref legacyReadingId, "readingId", -1);
		}

		Scribe_Values.Look(ref medCare, "medCare", -1);
		Scribe_Values.Look(ref loadoutId, "loadoutId", -1);
		Scribe_Collections.Look(ref schedule, "schedule", LookMode.Value);
		Scribe_Collections.Look(ref work, "work", LookMode.Value, LookMode.Value);
		Scribe_Collections.Look(ref followed, "followed", LookMode.Value);
		Scribe_Collections.Look(ref followedWork, "followedWork", LookMode.Value);
		Scribe_Collections.Look(ref managed, "managed", LookMode.Value);
		Scribe_Collections.Look(ref listedWork, "listedWork", LookMode.Value);

		// Lists missing from an older save load as null; followed and followedWork are restored to
		// empty so Followed and FollowedWork keep working, while managed and listedWork stay null
		// to mean unknown.
		if (Scribe.mode == LoadSaveMode.PostLoadInit)
		{
			followed ??= [];
			followedWork ??= [];
			ResolveLegacyIds();
		}
	}

	/// <summary>Older saves stored only ids; resolve them once against the databases. An id with
	/// no matching policy stays null.</summary>
	private void ResolveLegacyIds()
	{
		// With no running game there are no databases to search; the ids are then kept for a later
		// call.
		Game game = Current.Game;
		if (game == null) return;

		if (apparel == null && legacyApparelId >= 0)
			apparel = game.outfitDatabase?.AllOutfits?.FirstOrDefault(p => p.id == legacyApparelId);
		if (food == null && legacyFoodId >= 0)
			food = game.foodRestrictionDatabase?.AllFoodRestrictions?.FirstOrDefault(p => p.id == legacyFoodId);
		if (drug == null && legacyDrugId >= 0)
			drug = game.drugPolicyDatabase?.AllPolicies?.FirstOrDefault(p => p.id == legacyDrugId);
		if (reading == null && legacyReadingId >= 0)
			reading = game.readingPolicyDatabase?.AllReadingPolicies?.FirstOrDefault(p => p.id == legacyReadingId);

		// Reset so a second PostLoadInit pass cannot resolve the ids again over a policy chosen
		// since.
		legacyApparelId = legacyFoodId = legacyDrugId = legacyReadingId = -1;
	}

	/// <summary>
	/// For logs only; not used in saving.
	/// </summary>
	public override string ToString()
		=> "FormerCaste(" + (casteless ? "no caste" : casteId.ToString()) + ", "
			+ side + ", tick " + tick + ")";

	// Loading-only (never written back): the ids dissolve to references in
	// ResolveLegacyIds.
	private int legacyApparelId = -1;
	private int legacyFoodId = -1;
	private int legacyDrugId = -1;
	private int legacyReadingId = -1;
}
