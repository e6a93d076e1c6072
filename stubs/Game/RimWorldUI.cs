// Stand-in for the game's own screens that the mod builds on or opens (not the game's code): the
// policy manager, the policy editors, the pawn tables and the schedule brushes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace RimWorld
{
    /// <summary>
    /// The game's policy manager: a list of policies to select from, New, Duplicate, Delete and
    /// Make default, the title and tip, then the selected policy's contents.
    /// </summary>
    public abstract class Dialog_ManagePolicies<T> : Window where T : Policy
    {
        protected const float TopAreaHeight = 116f;
        private T policyInt;

        protected Dialog_ManagePolicies(T policy)
        {
            policyInt = policy;
            forcePause = true;
            doCloseX = true;
            doCloseButton = true;
            absorbInputAroundWindow = true;
        }

        protected T SelectedPolicy
        {
            get => policyInt;
            set => policyInt = value;
        }

        protected abstract string TitleKey { get; }
        protected abstract string TipKey { get; }
        protected abstract T CreateNewPolicy();
        protected abstract List<T> GetPolicies();
        protected abstract T GetDefaultPolicy();
        protected abstract void SetDefaultPolicy(T policy);
        protected abstract AcceptanceReport TryDeletePolicy(T policy);
        protected abstract void DoContentsRect(Rect rect);

        public override Vector2 InitialSize => new Vector2(700f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            float y = 0f;
            using (new TextBlock(GameFont.Medium)) Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), TitleKey.Translate());
            y = 36f;
            if (!TipKey.NullOrEmpty())
                using (new TextBlock(GameFont.Tiny)) Widgets.Label(inRect, ref y, TipKey.Translate());

            if (Widgets.ButtonText(new Rect(0f, 74f, 200f, 32f), SelectedPolicy?.label ?? "SelectPolicy".Translate()))
            {
                var options = GetPolicies().Select(p => new FloatMenuOption(p.label, () => SelectedPolicy = p)).ToList();
                if (options.Count > 0) Find.WindowStack.Add(new FloatMenu(options));
            }
            if (Widgets.ButtonText(new Rect(210f, 74f, 100f, 32f), "NewPolicy".Translate()))
                SelectedPolicy = CreateNewPolicy();
            if (SelectedPolicy != null && Widgets.ButtonText(new Rect(320f, 74f, 100f, 32f), "DuplicatePolicy".Translate()))
            {
                var copy = CreateNewPolicy();
                copy.CopyFrom(SelectedPolicy);
                SelectedPolicy = copy;
            }
            if (SelectedPolicy != null && Widgets.ButtonText(new Rect(430f, 74f, 100f, 32f), "DeletePolicy".Translate()))
            {
                var report = TryDeletePolicy(SelectedPolicy);
                if (report.Accepted) SelectedPolicy = null;
                else Messages.Message(report.Reason, MessageTypeDefOf.RejectInput, false);
            }
            if (SelectedPolicy != null && GetDefaultPolicy() != SelectedPolicy
                && Widgets.ButtonImage(new Rect(inRect.xMax - 32f - 126f, inRect.y + 74f, 32f, 32f), TexButton.Rename, true, "MakeDefault".Translate()))
                SetDefaultPolicy(SelectedPolicy);

            DoContentsRect(new Rect(0f, TopAreaHeight, inRect.width, inRect.height - TopAreaHeight - CloseButSize.y - 10f));
        }
    }

    /// <summary>The game's editor of one kind of policy, on its database.</summary>
    public abstract class Dialog_ManageGamePolicies<T> : Dialog_ManagePolicies<T> where T : Policy, new()
    {
        protected Dialog_ManageGamePolicies(T policy) : base(policy) { }
        protected abstract PolicyDatabase<T> Database { get; }
        protected override string TipKey => "";
        protected override T CreateNewPolicy() => Database.MakeNewPolicy();
        protected override List<T> GetPolicies() => Database.Policies;
        protected override T GetDefaultPolicy() => GetPolicies().FirstOrDefault();
        /// <summary>
        /// Make default has no effect in this stub, and GetDefaultPolicy above just takes the first
        /// policy in the list; the game's dialogs change which policy is the default when this
        /// button is used.
        /// </summary>
        protected override void SetDefaultPolicy(T policy) { }
        protected override AcceptanceReport TryDeletePolicy(T policy) => Database.TryDelete(policy);
        /// <summary>
        /// Draws nothing for the selected policy; the game's policy dialogs draw that policy's own
        /// settings in this area.
        /// </summary>
        protected override void DoContentsRect(Rect rect) { }
    }

    public class Dialog_ManageApparelPolicies : Dialog_ManageGamePolicies<ApparelPolicy>
    {
        public Dialog_ManageApparelPolicies(ApparelPolicy policy) : base(policy) { }
        protected override string TitleKey => "ManageApparelPolicies";
        protected override PolicyDatabase<ApparelPolicy> Database => Current.Game.outfitDatabase;
    }

    public class Dialog_ManageFoodPolicies : Dialog_ManageGamePolicies<FoodPolicy>
    {
        public Dialog_ManageFoodPolicies(FoodPolicy policy) : base(policy) { }
        protected override string TitleKey => "ManageFoodPolicies";
        protected override PolicyDatabase<FoodPolicy> Database => Current.Game.foodRestrictionDatabase;
    }

    public class Dialog_ManageDrugPolicies : Dialog_ManageGamePolicies<DrugPolicy>
    {
        public Dialog_ManageDrugPolicies(DrugPolicy policy) : base(policy) { }
        protected override string TitleKey => "ManageDrugPolicies";
        protected override PolicyDatabase<DrugPolicy> Database => Current.Game.drugPolicyDatabase;
    }

    public class Dialog_ManageReadingPolicies : Dialog_ManageGamePolicies<ReadingPolicy>
    {
        public Dialog_ManageReadingPolicies(ReadingPolicy policy) : base(policy) { }
        protected override string TitleKey => "ManageReadingPolicies";
        protected override PolicyDatabase<ReadingPolicy> Database => Current.Game.readingPolicyDatabase;
    }

    /// <summary>The schedule brushes: one button per time assignment the game has.</summary>
    public static class TimeAssignmentSelector
    {
        public static TimeAssignmentDef selectedAssignment = TimeAssignmentDefOf.Work;

        public static void DrawTimeAssignmentSelectorGrid(Rect rect)
        {
            var defs = DefDatabase<TimeAssignmentDef>.AllDefsListForReading;
            // Two brushes a row, every row inside the rect.
            float width = rect.width / 2f, height = rect.height / Math.Max(1, (defs.Count + 1) / 2);
            for (int i = 0; i < defs.Count; i++)
            {
                var button = new Rect(rect.x + (i % 2) * width, rect.y + (i / 2) * height, width, height);
                var element = UIHost.Record("brush", button, defs[i].label.CapitalizeFirst());
                element.on = defs[i] == selectedAssignment;
                if (UIHost.Pressed(button)) selectedAssignment = defs[i];
            }
        }
    }

    public class PawnColumnWorker
    {
        public PawnColumnDef def;

        /// <summary>The column's label at the header's bottom.</summary>
        public virtual void DoHeader(Rect rect, PawnTable table) =>
            Widgets.Label(new Rect(rect.x, rect.yMax - 25f, rect.width, 25f), def.label);

        public virtual void DoCell(Rect rect, Pawn pawn, PawnTable table) { }
        public virtual int GetMinHeaderHeight(PawnTable table) => 25;
        public virtual int GetMinWidth(PawnTable table) => 40;
        public virtual int GetMaxWidth(PawnTable table) => 1000000;
        public virtual int GetOptimalWidth(PawnTable table) => GetMinWidth(table);
        public virtual int Compare(Pawn a, Pawn b) => 0;
    }

    public class PawnColumnWorker_Label : PawnColumnWorker
    {
        public override void DoCell(Rect rect, Pawn pawn, PawnTable table) => Widgets.Label(rect, pawn.LabelShortCap);
        public override int GetMinWidth(PawnTable table) => 160;
        public override int Compare(Pawn a, Pawn b) => string.Compare(a.LabelShort, b.LabelShort, StringComparison.CurrentCulture);
    }

    /// <summary>
    /// A tab's table of pawns: a header per column, a row per pawn; a click on a sortable column's
    /// header that no widget took sorts by it, a second click reverses.
    /// </summary>
    public class PawnTable
    {
        private const float RowHeight = 30f;
        private readonly PawnTableDef def;
        private readonly Func<IEnumerable<Pawn>> pawnsGetter;
        private PawnColumnDef sortByColumn;
        private bool sortDescending;

        public PawnTable(PawnTableDef def, Func<IEnumerable<Pawn>> pawnsGetter)
        {
            this.def = def;
            this.pawnsGetter = pawnsGetter;
        }

        public List<Pawn> PawnsListForReading
        {
            get
            {
                var pawns = pawnsGetter().ToList();
                if (sortByColumn == null) return pawns;
                var sorted = pawns.OrderBy(p => p, Comparer<Pawn>.Create(sortByColumn.Worker.Compare)).ToList();
                if (sortDescending) sorted.Reverse();
                return sorted;
            }
        }

        public void SortBy(PawnColumnDef column, bool descending)
        {
            sortByColumn = column;
            sortDescending = descending;
        }

        public void PawnTableOnGUI(Vector2 position)
        {
            var columns = def.columns;
            float headerHeight = columns.Max(c => c.Worker.GetMinHeaderHeight(this));
            float x = position.x;
            foreach (var column in columns)
            {
                // Each column gets its optimal width, and rows are not clipped or scrolled. The
                // game's PawnTable fits column widths to the space it has and scrolls when there
                // are more rows than fit.
                float width = column.Worker.GetOptimalWidth(this);
                var rect = new Rect(x, position.y, width, headerHeight);
                column.Worker.DoHeader(rect, this);
                if (column.sortable && UIHost.Pressed(rect)) SortBy(column, sortByColumn == column && !sortDescending);
                x += width;
            }
            float y = position.y + headerHeight;
            foreach (var pawn in PawnsListForReading)
            {
                x = position.x;
                foreach (var column in columns)
                {
                    float width = column.Worker.GetOptimalWidth(this);
                    column.Worker.DoCell(new Rect(x, y, width, RowHeight), pawn, this);
                    x += width;
                }
                y += RowHeight;
            }
        }
    }

    /// <summary>A main tab (Assign, Restrict, Work): the table of the colony's pawns and prisoners.</summary>
    public class MainTabWindow_PawnTable : Window
    {
        private readonly PawnTable table;

        public MainTabWindow_PawnTable(PawnTableDef def)
        {
            table = new PawnTable(def, () => PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_OfPlayerFaction
                .Concat(PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_PrisonersOfColony).Distinct());
        }

        public override Vector2 InitialSize => new Vector2(1900f, 700f);
        public override void DoWindowContents(Rect inRect) => table.PawnTableOnGUI(new Vector2(0f, 0f));
    }
}
