/*
 * Places the "SeldeTor_Caste" pawn column in the Assign, Restrict and Work tables, or removes it,
 * following showAssignColumn. The static constructor subscribes to SeldeTorMod.SettingsChanged so
 * later setting changes re-apply. At startup it also notes which tables lacked the column, applies
 * it, and logs those table names as a warning. ApplyTo inserts at the first anchor it finds, else
 * at the first work-type column, else at index 1; ApplyToSchedule first tries the slot right after
 * Timetable. The column def is looked up by name on each access, and every apply method does
 * nothing when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace SeldeTor
{
    /// <summary>
    /// Caste column on three pawn tables:
    ///     Assign: after HostilityResponse, else first column with a WorkType.
    ///     Restrict: after Timetable, else at AllowedArea.
    ///     Work: at CopyPasteWorkPriorities.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class CasteColumns
    {
        public const string AnchorColumn = "HostilityResponse";
        public const string ScheduleAfter = "Timetable";
        public static readonly string[] ScheduleAnchors = { "AllowedArea" };
        public static readonly string[] WorkAnchors = { "CopyPasteWorkPriorities" };

        static CasteColumns()
        {
            // defensive in case the PatchOperations did not place the column
            try
            {
                // Null settings count as "shown", both here and in the check below.
                SeldeTorMod.SettingsChanged += () => ApplyAll(SeldeTorMod.Settings == null || SeldeTorMod.Settings.showAssignColumn);
                bool shown = SeldeTorMod.Settings == null || SeldeTorMod.Settings.showAssignColumn;
                // The missing list must be built before ApplyAll, because afterwards the column is
                // in place and the check would find nothing.
                var missing = new List<string>();
                foreach (var table in Tables)
                {
                    // Nothing is recorded while the column is hidden, so the warning only appears
                    // when the column was meant to show.
                    if (shown && table?.columns != null && Column != null && !table.columns.Contains(Column)) { missing.Add(table.defName); }
                }

                ApplyAll(shown);

                if (missing.Count > 0)
                {
                    Log.Warning("[SeldeTor] The XML patches did not place the Caste column in " + string.Join(", ", missing) + "; it was added in code instead.");
                }
            }
            catch (Exception e)
            {
                Log.Error("[SeldeTor] Setting up the Caste column failed: " + e);
            }
        }

        public static PawnTableDef Table => PawnTableDefOf.Assign;

        public static PawnTableDef ScheduleTable => PawnTableDefOf.Restrict;

        public static PawnTableDef WorkTable => PawnTableDefOf.Work;

        public static IEnumerable<PawnTableDef> Tables
        {
            get
            {
                yield return Table;
                yield return ScheduleTable;
                yield return WorkTable;
            }
        }

        public static PawnColumnDef Column => DefDatabase<PawnColumnDef>.GetNamedSilentFail("SeldeTor_Caste");

        /// <summary>True if the column is currently placed in the Assign table.</summary>
        public static bool Shown => Column is PawnColumnDef c && Table?.columns != null && Table.columns.Contains(c);

        /// <summary>
        /// Adds or removes the column in the pawn table. Returns true if the table changed.
        /// </summary>
        public static bool Apply(bool show) => ApplyTo(Table, show, new[] { AnchorColumn });
        /// <summary>
        /// The single "|" evaluates all three calls, so every table is updated; "||" would skip the
        /// later tables once one returned true.
        /// </summary>
        public static bool ApplyAll(bool show) => Apply(show) | ApplyToSchedule(show) | ApplyTo(WorkTable, show, WorkAnchors);

        public static bool ApplyToSchedule(bool show)
        {
            var table = ScheduleTable;
            var column = Column;
            // A missing table, column list or column def changes nothing and returns false.
            if (table?.columns == null || column == null) { return false; }
            if (show && !table.columns.Contains(column))
            {
                int anchor = table.columns.FindIndex(c => c != null && c.defName == ScheduleAfter);
                // For example, Timetable at index 3 puts the column at 4. Without Timetable, or
                // when hiding, ApplyTo handles the rest, including removal.
                if (anchor >= 0) { table.columns.Insert(anchor + 1, column); return true; }
            }
            return ApplyTo(table, show, ScheduleAnchors);
        }

        public static bool ApplyTo(PawnTableDef table, bool show, params string[] anchors)
        {
            var column = Column;
            if (table?.columns == null || column == null) { return false; }
            // Hiding removes every copy of the column and reports true only if at least one was
            // removed.
            if (!show) { return table.columns.RemoveAll(c => c == column) > 0; }
            // An existing column is left where it is, so the column is never added twice.
            if (table.columns.Contains(column)) { return false; }

            int position = -1;
            foreach (string anchor in anchors)
            {
                // Anchors are tried in the given order, and the first one found wins; inserting at
                // its index places the column directly before it.
                position = table.columns.FindIndex(c => c != null && c.defName == anchor);
                if (position >= 0) { break; }
            }
            if (position < 0)
            {
                position = table.columns.FindIndex(c => c?.workType != null); // first work-priority column
            }
            if (position < 0)
            {
                // This gives 0 for an empty table and 1 otherwise.
                position = Math.Min(1, table.columns.Count); // right after Pawn
            }
            table.columns.Insert(position, column);
            return true;
        }
    }
}
