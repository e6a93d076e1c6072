namespace SeldeTor;

/// <summary>
/// The origins a pawn can enter the game with, in UI order.
/// </summary>
public static class JoinReason
{
	/// <summary>
	/// These strings are stored in memberships and rows, so changing one breaks matching with
	/// existing saves.
	/// </summary>
	public const string BoughtSlave = "boughtSlave";
	public const string BoughtColonist = "boughtColonist";
	public const string NewColonist = "newColonist";
	public const string NewSlave = "newSlave";
	public const string NewPrisoner = "newPrisoner";
	public const string Manual = "manual";
	public const string CasteDeleted = "casteDeleted";
	public const string PreviousCaste = "previousCaste";

	/// <summary>The five configurable origin rows, in UI order.</summary>
	public static readonly string[] Rows =
	[
		BoughtSlave, BoughtColonist, NewColonist, NewSlave, NewPrisoner,
	];

	/// <summary>Whether the reason is one of the configurable rows.</summary>
	public static bool IsRow(string reason)
	{
		// Linear search; there are only five rows. A null or unknown reason returns false.
		for (int i = 0; i < Rows.Length; i++)
			if (Rows[i] == reason) return true;
		return false;
	}
}
