using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace SeldeTor
{
    /// <summary>
    /// Caste column on the Assign tab. Every row gets a dropdown of castes plus "No Caste" and
    /// "Reset to caste"; picking an option moves the pawn and applies what the caste forces.
    /// </summary>
    public class PawnColumnWorker_SolvitroCaste : PawnColumnWorker
    {
        public const string DefName = "SeldeTor_Caste";

        /// <summary>
        /// Height of the multi-line header area the top button (and, outside the Work tab, the
        /// Join-Defaults button) needs.
        /// </summary>
        public const int TopAreaHeight = 65;

        public const int MinCellWidth = 100;
        public const int OptimalCellWidth = 140;
        public const int MaxCellWidth = 160;

        private const float HeaderButtonHeight = 19f;
        private const float HeaderButtonGap = 2f;
        private const int SortAreaHeight = 25;

        private static AccessTools.FieldRef<PawnTable, PawnTableDef> tableDefField;
        private static bool tableDefFieldFailed;

        private static GameComponent_SeldeTor Comp => GameComponent_SeldeTor.Instance;

        /// <summary>
        /// The Manage Castes button (and, outside the Work tab, the Join Currently Selected
        /// Pawns into Defaults button). On the Work tab the button sits just above the
        /// sort-area strip.
        /// </summary>
        public override void DoHeader(Rect rect, PawnTable table)
        {
            base.DoHeader(rect, table);
            MouseoverSounds.DoRegion(rect);
            Rect buttonRect, defaultsRect = default;
            var onWorkTable = IsWorkTable(table);
            if (onWorkTable)
            {
                // On the Work tab the button sits one gap above the sort strip at the header's
                // bottom, so the header can stay compact.
                buttonRect = new Rect(rect.x, rect.yMax - CompactBottom(table) - HeaderButtonGap - HeaderButtonHeight, rect.width, HeaderButtonHeight);
            }
            else
            {
                // Outside the Work tab the two buttons sit at the top of the last TopAreaHeight
                // pixels: 19 + 2 + 19 = 40 of the 65.
                var areaTop = rect.y + (rect.height - TopAreaHeight);
                buttonRect = new Rect(rect.x, areaTop, rect.width, HeaderButtonHeight);
                defaultsRect = new Rect(rect.x, buttonRect.yMax + HeaderButtonGap, rect.width, HeaderButtonHeight);
            }
            using (new TextBlock(GameFont.Small))
            {
                if (Widgets.ButtonText(buttonRect, "SeldeTor_ManageCastesButton".Translate().Truncate(buttonRect.width - 4f), true, true, true))
                {
                    Find.WindowStack.Add(new Dialog_ManageCastes());
                }
                if (!onWorkTable && Widgets.ButtonText(defaultsRect, "SeldeTor_JoinDefaultsButton".Translate().Truncate(defaultsRect.width - 4f), true, true, true))
                {
                    Find.WindowStack.Add(new Dialog_JoinDefaults());
                }
            }
            TooltipHandler.TipRegion(buttonRect, "SeldeTor_ManageCastesButtonTip".Translate());
            if (!onWorkTable)
            {
                TooltipHandler.TipRegion(defaultsRect, DlcSupport.IdeologyKey("SeldeTor_JoinDefaultsButtonTip").Translate());
            }
        }

        public override int GetMinHeaderHeight(PawnTable table)
        {
            if (IsWorkTable(table))
            {
                // Sort strip plus one button with a gap above and below: with a 25 px strip, 25 +
                // ceil(19 + 4) = 48.
                return CompactBottom(table) + Mathf.CeilToInt(HeaderButtonHeight + 2f * HeaderButtonGap);
            }
            return Mathf.Max(base.GetMinHeaderHeight(table), TopAreaHeight);
        }

        private int CompactBottom(PawnTable table)
        {
            // At least the sort strip's height, even when the base header is shorter.
            return Mathf.Max(base.GetMinHeaderHeight(table), SortAreaHeight);
        }

        /// <summary>The tab a <see cref="PawnTable"/> renders, or null when it cannot be read.</summary>
        public static PawnTableDef TableDefOf(PawnTable table)
        {
            if (table == null || tableDefFieldFailed)
            {
                return null;
            }
            try
            {
                // The table's def is read through a field reference built once and reused. If it
                // fails, the failure flag stops later calls from retrying or logging again.
                tableDefField ??= AccessTools.FieldRefAccess<PawnTable, PawnTableDef>("def");
                return tableDefField(table);
            }
            catch (System.Exception e)
            {
                tableDefFieldFailed = true;
                Log.Warning("[SeldeTor] Could not read a pawn table's def; the Caste column uses its full header everywhere: " + e.Message);
                return null;
            }
        }

        public static bool IsWorkTable(PawnTable table)
        {
            // A null def, which is returned when the field cannot be read, never equals the Work
            // tab, so the full header is used.
            return TableDefOf(table) == PawnTableDefOf.Work;
        }

        /// <summary>
        /// Width range the Caste column can be resized within and the width it is created at.
        /// </summary>
        public override int GetMinWidth(PawnTable table)
        {
            return Mathf.Max(base.GetMinWidth(table), MinCellWidth);
        }

        public override int GetMaxWidth(PawnTable table)
        {
            // Max sits outside Min so the maximum never falls below the minimum, even if the base
            // maximum is under MinCellWidth.
            return Mathf.Max(GetMinWidth(table), Mathf.Min(base.GetMaxWidth(table), MaxCellWidth));
        }

        public override int GetOptimalWidth(PawnTable table)
        {
            return Mathf.Clamp(OptimalCellWidth, GetMinWidth(table), GetMaxWidth(table));
        }

        public override void DoCell(Rect rect, Pawn pawn, PawnTable table)
        {
            if (Comp == null || !CasteUtility.CanBeMember(pawn))
            {
                return;
            }
            // The cell is inset 2 px at the top and 4 px in width and height, so neighbouring
            // dropdowns do not touch.
            var cellRect = new Rect(rect.x, rect.y + 2f, rect.width - 4f, rect.height - 4f);
            var labelText = CellLabel(pawn);
            if (pawn.IsQuestLodger())
            {
                // A quest lodger cannot be reassigned to a caste, so its caste cell is not an
                // active dropdown.
                using (new TextBlock(TextAnchor.MiddleCenter))
                {
                    Widgets.Label(cellRect, labelText.Truncate(cellRect.width));
                }
                TooltipHandler.TipRegion(cellRect, "SeldeTor_CellLodgerTip".Translate());
                return;
            }
            // The dropdown label may read "pending" or carry a trailing asterisk, while the
            // selected text stays the plain caste label whenever a caste is set.
            var selectedText = Comp.CasteOf(pawn)?.label ?? labelText;
            Widgets.Dropdown(cellRect, pawn, ChoiceOf, MenuFor, labelText.Truncate(cellRect.width), null, selectedText, null, null, true);
            // The tooltip is registered only on hover, so the text builder runs just for the row
            // under the mouse.
            if (Mouse.IsOver(cellRect))
            {
                // The pawn rides in the key: one reused tooltip window belongs to one row.
                TooltipHandler.TipRegion(cellRect, () => CellTip(pawn), pawn.thingIDNumber ^ 2824796);
            }
        }

        public static string CellLabel(Pawn pawn)
        {
            if (pawn == null)
            {
                return "";
            }
            if (pawn.IsQuestLodger())
            {
                // Quest lodgers cannot be assigned to a caste.
                return "Unchangeable".Translate();
            }
            // A pending join-defaults change takes precedence over the current membership in the
            // cell label.
            if (IsPending(pawn))
            {
                return "SeldeTor_CellPending".Translate();
            }
            // No membership record means the pawn was never handled, which is not the same as
            // being explicitly casteless.
            var membership = Comp?.MembershipOf(pawn);
            if (membership == null)
            {
                return "SeldeTor_CellNone".Translate();
            }
            if (membership.caste == null)
            {
                return "SeldeTor_NoCaste".Translate();
            }
            // The asterisk marks a pawn with at least one slot that differs from its caste.
            return CasteManager.Overrides(pawn).Count > 0 ? membership.caste.label + "*" : membership.caste.label;
        }

        /// <summary>
        /// Tooltip text for a caste cell. Completes whatever the truncated cell might not show
        /// and lists the caste's choices that are overridden for this pawn.
        /// </summary>
        public static string CellTip(Pawn pawn)
        {
            var sb = new StringBuilder();
            var membership = Comp?.MembershipOf(pawn);
            if (IsPending(pawn))
            {
                sb.AppendLine("SeldeTor_CellPendingTip".Translate());
            }
            if (membership == null)
            {
                sb.AppendLine("SeldeTor_CellNoneTip".Translate());
            }
            else if (membership.caste == null)
            {
                // The reason string tells a pawn whose caste was deleted apart from one made
                // casteless on purpose.
                sb.AppendLine(membership.reason == "casteDeleted" ? "SeldeTor_CellCasteDeletedTip".Translate() : "SeldeTor_CellCastelessTip".Translate());
            }
            else
            {
                sb.AppendLine("SeldeTor_CellCasteTip".Translate(membership.caste.label));
                if (StarterCastes.IsSlaveOutfit(membership.caste.ApparelPolicy))
                {
                    sb.AppendLine("SeldeTor_SlaveOutfitCold".Translate());
                }
                var overrides = CasteManager.Overrides(pawn);
                if (overrides.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("SeldeTor_CellOverrides".Translate());
                    foreach (var slot in overrides)
                    {
                        sb.AppendLine("  " + OverrideLine(pawn, membership.caste, slot));
                    }
                }
            }
            sb.AppendLine();
            sb.Append("SeldeTor_CellHint".Translate());
            return sb.ToString();
        }

        /// <summary>
        /// One line of the tooltip's override list: what the pawn has versus what its caste
        /// sets, or the work types whose priorities differ from the caste's.
        /// </summary>
        public static string OverrideLine(Pawn pawn, Caste caste, CasteSlot slot)
        {
            if (slot == CasteSlot.Schedule)
            {
                return "SeldeTor_CellOverrideSchedule".Translate(CasteUtility.SlotLabel(slot));
            }
            if (slot == CasteSlot.Work)
            {
                // Each work type lists the pawn's effective priority first, then the priority its
                // caste sets.
                var redone = CasteManager.WorkOverrides(pawn).Select(def => (string)"SeldeTor_CellOverrideWorkType".Translate(WorkSlot.TypeLabel(def), WorkSlot.PriorityLabel(WorkSlot.Effective(pawn.workSettings.GetPriority(def))), WorkSlot.PriorityLabel(caste.WorkPriorityOf(def.defName))));
                return "SeldeTor_CellOverrideWork".Translate(CasteUtility.SlotLabel(slot), string.Join(", ", redone));
            }
            var current = CasteUtility.ValueLabel(slot, CasteUtility.CurrentValue(pawn, slot));
            var required = CasteUtility.ValueLabel(slot, caste.GetSlot(slot));
            return "SeldeTor_CellOverrideLine".Translate(CasteUtility.SlotLabel(slot), current, required);
        }

        /// <summary>
        /// Whether joining defaults has a pending change for this pawn.
        /// </summary>
        public static bool IsPending(Pawn pawn)
        {
            return JoinDefaults.WillChange(pawn);
        }

        /// <summary>
        /// The dropdown's current entry for a pawn: None without a membership, otherwise its
        /// caste or Casteless.
        /// </summary>
        public static CasteChoice ChoiceOf(Pawn pawn)
        {
            var membership = Comp?.MembershipOf(pawn);
            if (membership == null)
            {
                return new CasteChoice(CasteChoiceKind.None);
            }
            if (membership.caste != null)
            {
                return new CasteChoice(CasteChoiceKind.Caste, membership.caste);
            }
            return new CasteChoice(CasteChoiceKind.Casteless);
        }

        /// <summary>
        /// The dropdown's structural content, separated out so it can be verified without
        /// opening a window: "No Caste" first, one entry per caste by label, then the reset and
        /// edit entries.
        /// </summary>
        public static List<CasteMenuEntry> MenuEntries(Pawn pawn)
        {
            var entries = new List<CasteMenuEntry>();
            var comp = Comp;
            if (comp == null || pawn == null)
            {
                return entries;
            }
            entries.Add(new CasteMenuEntry
            {
                Choice = new CasteChoice(CasteChoiceKind.Casteless),
                Label = "SeldeTor_NoCaste".Translate(),
                Action = () => CasteManager.MakeCasteless(pawn, false, "manual"),
            });
            // Ties on label fall back to id, so castes with the same label keep a stable order
            // between frames.
            foreach (var caste in comp.Castes.Where(c => c != null).OrderBy(c => c.label, System.StringComparer.CurrentCultureIgnoreCase).ThenBy(c => c.id))
            {
                // Copied so each menu action captures its own caste.
                var local = caste;
                entries.Add(new CasteMenuEntry
                {
                    Choice = new CasteChoice(CasteChoiceKind.Caste, local),
                    Label = local.label,
                    Action = () => CasteManager.Assign(pawn, local, false, "manual"),
                });
            }
            var currentCaste = comp.CasteOf(pawn);
            entries.Add(new CasteMenuEntry
            {
                Choice = new CasteChoice(CasteChoiceKind.Reset),
                Label = "SeldeTor_MenuReset".Translate(),
                Action = currentCaste == null ? null : () => CasteManager.ResetToCaste(pawn),
            });
            entries.Add(new CasteMenuEntry
            {
                Choice = new CasteChoice(CasteChoiceKind.Edit),
                Label = "SeldeTor_MenuEdit".Translate() + "...",
                Action = () => Find.WindowStack.Add(new Dialog_ManageCastes(comp.CasteOf(pawn))),
            });
            return entries;
        }

        /// <summary>
        /// The dropdown body, built from <see cref="MenuEntries"/>. An entry without an action is
        /// shown disabled; every click is checked with <see cref="SkipWhilePainting"/> first.
        /// </summary>
        private static IEnumerable<Widgets.DropdownMenuElement<CasteChoice>> MenuFor(Pawn pawn)
        {
            foreach (var entry in MenuEntries(pawn))
            {
                var local = pawn;
                var choice = entry.Choice;
                var action = entry.Action;
                var element = new Widgets.DropdownMenuElement<CasteChoice>
                {
                    option = new FloatMenuOption(entry.Label, action == null ? null : () => { if (!SkipWhilePainting(local, choice, Widgets.Painting)) { action(); } }),
                    payload = choice,
                };
                yield return element;
            }
        }

        /// <summary>
        /// Whether a dropdown click must not run: while painting, picking the pawn's current
        /// caste or Casteless again would change nothing. Skipped choices leave the pawn's
        /// assignment untouched.
        /// </summary>
        public static bool SkipWhilePainting(Pawn pawn, CasteChoice choice, bool painting)
        {
            // Outside painting every click runs, even one that repeats the current choice.
            if (!painting || pawn == null)
            {
                return false;
            }
            var current = ChoiceOf(pawn);
            // Reset and Edit are never skipped. A None choice falls here too, so it always runs.
            if (choice.Kind != CasteChoiceKind.Caste && choice.Kind != CasteChoiceKind.Casteless)
            {
                return false;
            }
            return current.Equals(choice);
        }

        public override int Compare(Pawn a, Pawn b)
        {
            // A missing component makes both castes null, so every pair compares equal.
            return CompareCastes(Comp?.CasteOf(a), Comp?.CasteOf(b));
        }

        /// <summary>Label order, then id; pawns without a caste last.</summary>
        public static int CompareCastes(Caste x, Caste y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            if (x == null)
            {
                // Null sorts after any caste, so pawns without a caste go to the bottom.
                return 1;
            }
            if (y == null)
            {
                return -1;
            }
            var byLabel = string.Compare(x.label, y.label, System.StringComparison.CurrentCultureIgnoreCase);
            return byLabel != 0 ? byLabel : x.id.CompareTo(y.id);
        }
    }

    /// <summary>
    /// One entry of the dropdown. The payload is what the open-time chooser compares against
    /// the pawn's current assignment to mark the entry that changes nothing.
    /// </summary>
    public sealed class CasteMenuEntry
    {
        public CasteChoice Choice;
        public string Label;
        public System.Action Action;
    }
}
