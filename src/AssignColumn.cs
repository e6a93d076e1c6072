using System;
using RimWorld;
using Verse;

namespace SeldeTor
{
    /// <summary>
    /// Normally the Caste column is shown in the Assign table via the XML patch.
    /// In case the game version handles that patch differently, this class also
    /// inserts the column into PawnTableDefOf.Assign directly, at runtime.
    /// The inserted column is the same def, so nothing is ever doubled up.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class AssignColumn
    {
        /// <summary>The column the Caste column is placed right before.</summary>
        public const string AnchorColumn = "HostilityResponse";

        static AssignColumn()
        {
            try
            {
                // With no settings loaded yet, the column is shown by default.
                bool show = SeldeTorMod.Settings == null || SeldeTorMod.Settings.showAssignColumn;
                PawnTableDef table = Table;
                // Computed before Apply runs, because Apply inserts the column and a later
                // Contains check would always pass. Only warns when the column is meant to be
                // shown.
                bool xmlMissing = show && table != null && table.columns != null && Column != null && !table.columns.Contains(Column);
                Apply(show);
                if (xmlMissing)
                {
                    Log.Warning("[SeldeTor] The XML patch did not place the Caste column in the Assign table; it was added in code instead.");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged rather than rethrown out of the static constructor.
                Log.Error("[SeldeTor] Setting up the Caste column failed: " + ex);
            }
        }

        /// <summary>The vanilla Assign table.</summary>
        public static PawnTableDef Table
        {
            get { return PawnTableDefOf.Assign; }
        }

        /// <summary>The Caste column def, or null if it did not load.</summary>
        public static PawnColumnDef Column
        {
            get { return DefDatabase<PawnColumnDef>.GetNamedSilentFail("SeldeTor_Caste"); }
        }

        /// <summary>Shows or hides the column in the Assign table. Returns true if the table was changed.</summary>
        public static bool Apply(bool show)
        {
            PawnTableDef table = Table;
            PawnColumnDef column = Column;
            if (table == null || table.columns == null || column == null)
            {
                return false;
            }

            if (!show)
            {
                // Removes every copy of the column, not just the first; returns false when none
                // was present.
                return table.columns.RemoveAll(c => c == column) > 0;
            }

            // Keeps the column from being inserted twice when the XML patch already placed it.
            if (table.columns.Contains(column))
            {
                return false;
            }

            int index = table.columns.FindIndex(c => c != null && c.defName == AnchorColumn);
            if (index < 0)
            {
                // No anchor column found: insert at position 1, or at 0 when the table is empty,
                // so Insert never gets an index past Count.
                index = Math.Min(1, table.columns.Count);
            }

            table.columns.Insert(index, column);
            return true;
        }
    }
}
