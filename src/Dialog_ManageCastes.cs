using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace SeldeTor {
    /// <summary>
    /// The caste manager window, built on vanilla's policy manager. Each selected caste gets an
    /// editor with policy rows, a 24-hour schedule grid and a work priority grid. A footer shows
    /// the member count and an apply-to-all button.
    /// </summary>
    public class Dialog_ManageCastes : Dialog_ManagePolicies<Caste> {
        private const float RowHeight = 32f;
        private const float RowGap = 6f;
        private const float SlotLabelWidth = 110f;
        private const float IconSize = 24f;
        private const float Gap = 8f;
        private const float AssignByStatusWidth = 200f;
        private const float CreateButtonWidth = 180f;
        private const float FooterHeight = 30f;
        private const float ScrollBarWidth = 16f;
        // The value column starts to the right of the slot label and its
        // checkbox.
        private const float ValueX = SlotLabelWidth + IconSize + Gap;
        private const float SmallButtonHeight = 26f;
        private const float MinBrushWidth = 64f;
        private const float MaxBrushWidth = 96f;
        private const float BrushHeight = 28f;
        private const float HourLabelHeight = 16f;
        private const float HourCellHeight = 24f;
        // Work priorities fill a 3-column grid.
        private const int WorkColumns = 3;
        private const float WorkRowHeight = 26f;
        private const float WorkButtonWidth = 44f;
        // The texture for each care level, indexed by MedicalCareCategory.
        private static Texture2D[] medCareIcons;
        // Whether the current drag started with a press inside the schedule
        // grid.
        private static bool schedulePaintStarted;
        private Vector2 scrollPosition;

        /// <summary>
        /// Opens with no caste selected.
        /// </summary>
        public Dialog_ManageCastes() : this(null) {
        }

        private float contentHeight = 600f;

        private readonly WorkCycle workCycle = new WorkCycle();

        public Dialog_ManageCastes(Caste caste) : base(caste) {
        }

        protected override string TitleKey => "SeldeTor_ManageCastesTitle";
        protected override string TipKey => "SeldeTor_ManageCastesTip";

        public override Vector2 InitialSize => new Vector2(860f, 700f);

        private static GameComponent_SeldeTor Comp => GameComponent_SeldeTor.Instance;

        public override void DoWindowContents(Rect inRect) {
            GameComponent_SeldeTor comp = Comp;

            // Slots are checked before anything reads the caste, so both the selection check below
            // and vanilla's draw see the result.
            CasteManager.CheckSlots(comp);

            // A caste deleted since last frame would leave the editor on a
            // phantom; drop the selection before vanilla draws it.
            if (SelectedPolicy != null && (comp == null || !comp.HasCaste(SelectedPolicy))) {
                SelectedPolicy = null;
            }

            base.DoWindowContents(inRect);
            DoMakeDefaultTip(inRect);
            DoAssignByStatusButton(inRect, workCycle);
        }

        // A tip over vanilla's "Make Default" button while the selected caste
        // is not the default.
        private void DoMakeDefaultTip(Rect inRect) {
            if (SelectedPolicy == null || GetDefaultPolicy() == SelectedPolicy) {
                return;
            }

            Rect cell = MakeDefaultButtonRect(inRect);
            if (!Mouse.IsOver(cell)) {
                return;
            }

            // Clears any tip already registered on the cell, so only this one shows.
            TooltipHandler.ClearTooltipsFrom(cell);
            TooltipHandler.TipRegion(cell, "SeldeTor_MakeDefaultTip".Translate());
        }

        // Vanilla's "Make Default" button rect.
        public static Rect MakeDefaultButtonRect(Rect inRect) {
            // These fixed offsets from the top-right of inRect only track vanilla's button while
            // vanilla's layout stays the same. The tip is placed over this rect, and it lands in
            // the wrong spot if the offsets drift.
            return new Rect(
                inRect.xMax - RowHeight - 126f,
                inRect.y + 74f,
                RowHeight,
                RowHeight);
        }

        // The bottom-left button that sorts waiting pawns into castes by
        // status, shown only while there are any.
        private static void DoAssignByStatusButton(Rect inRect, WorkCycle cycle) {
            if (Comp == null) {
                return;
            }

            // The button appears only while some pawns are waiting. The count is shown on the
            // button, in the tip and in the confirmation.
            int pending = CasteManager.PawnsToAssignByStatus().Count;
            if (pending == 0) {
                return;
            }

            Rect button = new Rect(inRect.x, inRect.yMax - Window.CloseButSize.y,
                AssignByStatusWidth, Window.CloseButSize.y);

            if (Widgets.ButtonText(button, "SeldeTor_AssignByStatus".Translate(pending))) {
                Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                    AssignByStatusConfirmText(pending),
                    () => {
                        int done = AssignByStatus(cycle);
                        Messages.Message("SeldeTor_AssignByStatusDone".Translate(done), MessageTypeDefOf.NeutralEvent, false);
                    }, true));
            }

            TooltipHandler.TipRegion(button, AssignByStatusTipKey().Translate(pending));
        }

        public static string AssignByStatusTipKey() {
            return Dialog_JoinDefaults.ShowsSlaveRows()
                ? "SeldeTor_AssignByStatusTip"
                : DlcSupport.IdeologyKey("SeldeTor_AssignByStatusTip");
        }

        public static int AssignByStatus(WorkCycle cycle) {
            var joined = new List<Pawn>();
            // CasteManager fills the joined list with the pawns it placed. The return value is the
            // count.
            int count = CasteManager.AssignByStatus(joined);

            // Newly joined pawns also follow the work change in progress.
            cycle?.AddJoined(joined);

            return count;
        }

        public static string AssignByStatusConfirmText(int count) {
            return "SeldeTor_AssignByStatusConfirm".Translate(count.Named("COUNT"));
        }

        protected override Caste CreateNewPolicy() => CasteManager.CreateCaste(null);

        /// <summary>
        /// With no game component, one shared empty list stands in. Vanilla then shows no castes.
        /// </summary>
        protected override List<Caste> GetPolicies() => Comp?.Castes ?? NoCastes;

        private static readonly List<Caste> NoCastes = new List<Caste>();

        protected override Caste GetDefaultPolicy() => Comp?.DefaultCaste;

        protected override void SetDefaultPolicy(Caste policy) => CasteManager.SetDefault(policy);

        protected override AcceptanceReport TryDeletePolicy(Caste policy) {
            if (CasteManager.DeleteCaste(policy)) {
                return AcceptanceReport.WasAccepted;
            }

            // Deletion failure is reported with the caste's label, or an empty label when there is
            // none.
            return "SeldeTor_DeleteFailed".Translate(policy?.label ?? "");
        }

        protected override void DoContentsRect(Rect rect) {
            Caste caste = SelectedPolicy;
            if (caste == null) {
                return;
            }

            Rect footer = new Rect(rect.x, rect.yMax - FooterHeight, rect.width, FooterHeight);
            Rect scrollRect = new Rect(rect.x, rect.y, rect.width, footer.y - Gap - rect.y);
            // The content is never shorter than the viewport. Its height comes from the previous
            // frame's DoSlots, so a layout change scrolls correctly one frame later. The first
            // frame uses the starting 600.
            Rect content = new Rect(0f, 0f, scrollRect.width - ScrollBarWidth, Mathf.Max(contentHeight, scrollRect.height));

            Widgets.BeginScrollView(scrollRect, ref scrollPosition, content);
            // DoSlots both draws and measures. Its return value sizes the next frame's scroll
            // view.
            contentHeight = DoSlots(content.width, caste, workCycle);
            Widgets.EndScrollView();

            DoFooter(footer, caste, workCycle);
        }

        // The selected caste's editor: one row per policy slot, then the
        // schedule and the work grid. Returns the content height.
        private static float DoSlots(float width, Caste caste, WorkCycle cycle) {
            float y = 0f;

            foreach (CasteSlot slot in CasteUtility.PolicySlots) {
                DoSlotRow(new Rect(0f, y, width, RowHeight), caste, slot, true, null);
                y += RowHeight + RowGap;
            }

            // Offers a starter slave outfit while the caste leaves apparel
            // unmanaged.
            if (!caste.IsManaged(CasteSlot.Apparel) && StarterCastes.CanCreateSlaveOutfit) {
                Rect createRect = new Rect(ValueX, y, CreateButtonWidth, 26f);
                if (Widgets.ButtonText(createRect, "SeldeTor_CreateSlaveOutfit".Translate())) {
                    ApparelPolicy starter = StarterCastes.CreateSlaveOutfit();
                    if (starter != null) {
                        CasteManager.SetSlot(caste, CasteSlot.Apparel, starter);
                    }
                }
                TooltipHandler.TipRegion(createRect, "SeldeTor_CreateSlaveOutfitTip".Translate());
                y += RowHeight;
            }

            if (StarterCastes.IsSlaveOutfit(caste.ApparelPolicy)) {
                y = DoNote(width, y, "SeldeTor_SlaveOutfitCold".Translate(), ColorLibrary.Gold);
            }

            // The weapons slot is shown only while its mod is active.
            if (ShowsLoadoutRow) {
                y = DoLoadoutRow(width, y, caste);
            }

            y += 8f;
            y = DoSchedule(width, y, caste);

            y += 16f;
            y = DoWork(width, y, caste, cycle);

            y += 16f;
            y = DoNote(width, y, "SeldeTor_ManagerHint".Translate(), Color.gray);

            return y;
        }

        // A line of help text at the grid's left edge, returning the row below.
        private static float DoNote(float width, float y, string text, Color color) {
            using (new TextBlock(GameFont.Tiny, color)) {
                float height = Text.CalcHeight(text, width);
                Widgets.Label(new Rect(0f, y, width, height), text);
                return y + height + 4f;
            }
        }

        private static void DoFooter(Rect footer, Caste caste, WorkCycle cycle) {
            List<Pawn> members = CasteManager.LiveMembers(caste);

            Rect applyRect = new Rect(footer.xMax - CreateButtonWidth, footer.y, CreateButtonWidth, footer.height);
            Rect countRect = new Rect(footer.x, footer.y, applyRect.x - footer.x - Gap, footer.height);

            using (new TextBlock(TextAnchor.MiddleLeft)) {
                Widgets.Label(countRect, "SeldeTor_MemberCount".Translate(members.Count));
            }

            // Nothing to apply without members or with a caste that manages
            // nothing.
            if (members.Count == 0 || !AppliesAnything(caste)) {
                return;
            }

            if (Widgets.ButtonText(applyRect, "SeldeTor_ApplyToAll".Translate())) {
                // The confirmation runs later, so it captures its own reference to the caste.
                Caste local = caste;
                Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                    ApplyToAllConfirmText(local, members.Count),
                    () => {
                        CasteManager.ApplyToAll(local);
                        // Applying to all members overwrites their work settings. The current
                        // run's followers would then be stale, so the cycle is ended.
                        cycle.End();
                    }, true));
            }

            TooltipHandler.TipRegion(applyRect, "SeldeTor_ApplyToAllTip".Translate());
        }

        // Whether applying this caste would change anything: some slot is
        // managed, and work counts only while some of its work types are
        // available.
        public static bool AppliesAnything(Caste caste) {
            // A managed work slot whose every work type belongs to an inactive DLC would change
            // nothing, so it does not count.
            return caste != null && CasteUtility.AllSlots.Any(slot =>
                caste.IsManaged(slot) && (slot != CasteSlot.Work || !WorkSlot.AllDlcOff(caste.WorkPriorities)));
        }

        public static string ApplyToAllConfirmText(Caste caste, int count) {
            return "SeldeTor_ApplyToAllConfirm".Translate(
                caste.label.Named("CASTE"),
                count.Named("COUNT"));
        }

        // One slot's row: a checkbox (1:1 with `caste.IsManaged(slot)`, the
        // owner's "manage this for this caste" toggle) and a value widget
        // beside it. `active == false` renders the whole row greyed out with
        // a disabled checkbox and a non-interactive value label - the stored
        // choice lies dormant.
        private static void DoSlotRow(Rect row, Caste caste, CasteSlot slot, bool active, string note) {
            // The 24-pixel checkbox is centred in the row. In a 32-pixel row it sits 4 pixels
            // down.
            float checkY = row.y + (row.height - IconSize) / 2f;

            Rect labelRect = new Rect(row.x, row.y, SlotLabelWidth, row.height);
            Rect checkRect = new Rect(labelRect.xMax, checkY, IconSize, IconSize);
            Rect buttonRect = new Rect(row.xMax - IconSize, checkY, IconSize, IconSize);
            // The value widget fills the space between the checkbox and the editor button. For a
            // 700-wide row it runs from x 142 to 668, a width of 526.
            Rect valueRect = new Rect(checkRect.xMax + Gap, row.y + 2f, 0f, row.height - 4f);
            valueRect.xMax = buttonRect.x - Gap;

            if (Mouse.IsOver(row)) {
                Widgets.DrawHighlight(row);
            }

            using (new TextBlock(TextAnchor.MiddleLeft, active ? Color.white : Color.gray)) {
                Widgets.Label(labelRect, CasteUtility.SlotLabel(slot).Truncate(labelRect.width));
            }

            bool managed = caste.IsManaged(slot);
            bool before = managed;
            Widgets.Checkbox(checkRect.x, checkRect.y, ref managed, IconSize, disabled: !active);
            TooltipHandler.TipRegion(checkRect, "SeldeTor_ManagedTip".Translate());
            // A disabled checkbox writes nothing, even if the ref value changed. SetManaged runs
            // only on a real toggle.
            if (active && managed != before) {
                SetManaged(caste, slot, managed);
            }

            string value = CasteUtility.ValueLabel(slot, caste.GetSlot(slot)).CapitalizeFirst();

            if (!active) {
                using (new TextBlock(TextAnchor.MiddleLeft, Color.gray)) {
                    Widgets.Label(valueRect, value.Truncate(valueRect.width));
                }

                // The note shows as a tip over the whole greyed row, as well as any line drawn
                // under it by the caller.
                if (!GenText.NullOrEmpty(note)) {
                    TooltipHandler.TipRegion(row, note);
                }
                return;
            }

            switch (slot) {
                case CasteSlot.MedCare:
                    Widgets.Dropdown(valueRect, caste,
                        c => c.MedCare,
                        c => MedCareMenu(c), value.Truncate(valueRect.width));
                    break;

                case CasteSlot.Loadout:
                    Widgets.Dropdown(valueRect, caste,
                        c => c.LoadoutId,
                        c => LoadoutMenu(c), value.Truncate(valueRect.width));
                    TooltipHandler.TipRegion(row, "SeldeTor_LoadoutTip".Translate());
                    break;

                default:
                    Widgets.Dropdown(valueRect, caste,
                        c => c.GetSlot(slot) as Policy,
                        c => PolicyMenu(c, slot), value.Truncate(valueRect.width));

                    // Only the four policy slots have an editor. EditorTip returns null for the
                    // others.
                    if (Widgets.ButtonImage(buttonRect, TexButton.Rename, true, EditorTip(slot))) {
                        OpenPolicyEditor(slot, caste.GetSlot(slot) as Policy);
                    }
                    break;
            }
        }

        // Whether the weapons (loadout) slot is offered at all.
        public static bool ShowsLoadoutRow => WeaponsTab.ModActive;

        // The row lies dormant whenever the game will not apply it - the tab
        // is missing or the setting is off. Both notes name their own one, so
        // the owner knows where to switch it on before expecting the weapons
        // to land.
        private static float DoLoadoutRow(float width, float y, Caste caste) {
            string note = null;
            if (!WeaponsTab.Available) {
                note = "SeldeTor_LoadoutUnavailable".Translate();
            } else if (!WeaponsTab.SettingOn) {
                note = "SeldeTor_LoadoutSettingOff".Translate();
            }
            // The row is active only when neither note applies. The note then explains the greyed
            // row.
            DoSlotRow(new Rect(0f, y, width, RowHeight), caste, CasteSlot.Loadout, note is null, note);

            y += RowHeight + RowGap;
            if (note != null) {
                    y = DoNote(width, y, note, Color.gray);
            }
            return y;
        }

        private static string EditorTip(CasteSlot slot) {
            switch (slot) {
                case CasteSlot.Apparel:
                    return "ManageApparelPolicies".Translate();
                case CasteSlot.Food:
                    return "ManageFoodPolicies".Translate();
                case CasteSlot.Drug:
                    return "ManageDrugPolicies".Translate();
                case CasteSlot.Reading:
                    return "ManageReadingPolicies".Translate();
                default:
                    return null;
            }
        }

        private static IEnumerable<Widgets.DropdownMenuElement<Policy>> PolicyMenu(Caste caste, CasteSlot slot) {
            yield return new Widgets.DropdownMenuElement<Policy>
            {
                option = new FloatMenuOption("SeldeTor_Unmanaged".Translate(), () => CasteManager.SetSlot(caste, slot, null)),
                payload = null,
            };

            foreach (Policy policy in PoliciesFor(slot)) {
                Policy local = policy;
                yield return new Widgets.DropdownMenuElement<Policy>
                {
                    option = new FloatMenuOption(local.label, () => CasteManager.SetSlot(caste, slot, local)),
                    payload = local,
                };
            }
        }

        private static IEnumerable<Widgets.DropdownMenuElement<int>> MedCareMenu(Caste caste) {
            yield return new Widgets.DropdownMenuElement<int>
            {
                option = new FloatMenuOption("SeldeTor_Unmanaged".Translate(), () => CasteManager.SetSlot(caste, CasteSlot.MedCare, null)),
                payload = -1,
            };

            // The loop covers every care level from 0 up to and including Best. The entry index is
            // also the payload compared by the dropdown.
            for (int care = 0; care <= (int)MedicalCareCategory.Best; care++) {
                MedicalCareCategory local = (MedicalCareCategory)care;
                yield return new Widgets.DropdownMenuElement<int>
                {
                    // Each care level carries its own icon.
                    option = new FloatMenuOption(
                        MedicalCareUtility.GetLabel(local).CapitalizeFirst(),
                        () => CasteManager.SetSlot(caste, CasteSlot.MedCare, local),
                        MedCareIcon(local),
                        Color.white),
                    payload = care,
                };
            }
        }

        // The Unmanaged entry plus one entry per loadout.
        private static IEnumerable<Widgets.DropdownMenuElement<int>> LoadoutMenu(Caste caste) {
            yield return new Widgets.DropdownMenuElement<int>
            {
                option = new FloatMenuOption("SeldeTor_Unmanaged".Translate(), () => CasteManager.SetSlot(caste, CasteSlot.Loadout, -1)),
                payload = -1,
            };

            foreach (KeyValuePair<int, string> loadout in WeaponsTab.Loadouts()) {
                int id = loadout.Key;
                yield return new Widgets.DropdownMenuElement<int>
                {
                    option = new FloatMenuOption(loadout.Value, () => CasteManager.SetSlot(caste, CasteSlot.Loadout, id)),
                    payload = id,
                };
            }
        }

        // Each care level's own texture, so the menu reads like vanilla's
        // medical care button.
        private static Texture2D MedCareIcon(MedicalCareCategory care) {
            if (medCareIcons == null) {
                // The entries follow the order of MedicalCareCategory from its first value up to
                // Best, since the care value indexes this array. A missing texture or def leaves a
                // null entry, which shows an option without an icon.
                medCareIcons = new[] {
                    ContentFinder<Texture2D>.Get("UI/Icons/Medical/NoCare", false),
                    ContentFinder<Texture2D>.Get("UI/Icons/Medical/NoMeds", false),
                    ThingDefOf.MedicineHerbal?.uiIcon,
                    ThingDefOf.MedicineIndustrial?.uiIcon,
                    ThingDefOf.MedicineUltratech?.uiIcon,
                };
            }

            int index = (int)care;
            // Out-of-range values give no icon instead of throwing.
            return index >= 0 && index < medCareIcons.Length ? medCareIcons[index] : null;
        }

        // Opens vanilla's policy manager on the slot's current policy.
        private static void OpenPolicyEditor(CasteSlot slot, Policy policy) {
            switch (slot) {
                case CasteSlot.Apparel:
                    Find.WindowStack.Add(new Dialog_ManageApparelPolicies(policy as ApparelPolicy));
                    break;
                case CasteSlot.Food:
                    Find.WindowStack.Add(new Dialog_ManageFoodPolicies(policy as FoodPolicy));
                    break;
                case CasteSlot.Drug:
                    Find.WindowStack.Add(new Dialog_ManageDrugPolicies(policy as DrugPolicy));
                    break;
                case CasteSlot.Reading:
                    Find.WindowStack.Add(new Dialog_ManageReadingPolicies(policy as ReadingPolicy));
                    break;
            }
        }

        // The caste's schedule: the brush selector, an hour header, one cell
        // per hour painted with the selected brush, then buttons to copy from
        // a pawn or to stop managing it. Returns the y under the grid.
        private static float DoSchedule(float width, float y, Caste caste) {
            bool managed = caste.IsManaged(CasteSlot.Schedule);

            using (new TextBlock(TextAnchor.MiddleLeft, managed ? Color.white : Color.gray)) {
                Widgets.Label(new Rect(0f, y, SlotLabelWidth, BrushHeight), CasteUtility.SlotLabel(CasteSlot.Schedule));
            }

            // The brush selector, sized to the panel width.
            float brushWidth = BrushWidthFor(width);
            // The selector is given two brush widths across.
            TimeAssignmentSelector.DrawTimeAssignmentSelectorGrid(new Rect(ValueX, y, brushWidth * 2f, 58f));

            y += 58f + RowGap;

            // The hour numbers, one over each cell.
            float cellWidth = (width - ValueX) / 24f;
            using (new TextBlock(GameFont.Tiny, TextAnchor.UpperCenter)) {
                for (int hour = 0; hour < 24; hour++) {
                    Widgets.Label(new Rect(ValueX + hour * cellWidth, y, cellWidth, HourLabelHeight), hour.ToString());
                }
            }

            y += HourLabelHeight;

            // An unmanaged schedule is drawn as the default, greyed out below. The list is indexed
            // 0 to 23, so it must hold 24 entries.
            IReadOnlyList<string> hours = caste.Schedule ?? ScheduleSlot.Default();

            TimeAssignmentDef brush = TimeAssignmentSelector.selectedAssignment;
            Rect band = new Rect(ValueX, y, cellWidth * 24f, HourCellHeight);
            Event current = Event.current;
            // The raw button state is read as well as events. This lets a release outside the
            // window still end the drag.
            bool mouseDown = Input.GetMouseButton(0);
            // Paints only during a drag that started on the grid.
            bool painting = SchedulePaintAllowed(ref schedulePaintStarted, current.type,
                current.button, Mouse.IsOver(band), mouseDown);

            for (int hour = 0; hour < 24; hour++) {
                Rect cell = new Rect(ValueX + hour * cellWidth, y, cellWidth, HourCellHeight).ContractedBy(1f);
                TimeAssignmentDef assignment = ScheduleSlot.Resolve(hours[hour]);

                GUI.color = managed ? Color.white : new Color(1f, 1f, 1f, 0.35f);
                GUI.DrawTexture(cell, assignment.ColorTexture);
                GUI.color = Color.white;

                // No click noise while dragging a brush across the grid -
                // every cell boundary would otherwise play the button sound.
                if (!mouseDown) {
                    MouseoverSounds.DoRegion(cell);
                }

                if (Mouse.IsOver(cell)) {
                    Widgets.DrawBox(cell, 2);

                    // PaintsHour skips cells that already hold the brush. Holding still over a
                    // cell then neither rewrites the schedule nor repeats the sound.
                    if (painting && PaintsHour(caste, hour, brush)) {
                        PaintHour(caste, hour, brush);

                        // One sound for every hour actually changed.
                        SoundDefOf.Designate_DragStandard_Changed_NoCam.PlayOneShotOnCamera();
                    }
                }
            }

            TooltipHandler.TipRegion(band, managed ? "SeldeTor_ScheduleTip".Translate() : "SeldeTor_ScheduleUnmanagedTip".Translate());
            y += HourCellHeight;

            Rect copyRect = new Rect(ValueX, y, 150f, 26f);
            if (Widgets.ButtonText(copyRect, "SeldeTor_ScheduleCopyFromPawn".Translate())) {
                Find.WindowStack.Add(new FloatMenu(CopyFromPawnOptions(caste)));
            }
            TooltipHandler.TipRegion(copyRect, "SeldeTor_ScheduleCopyFromPawnTip".Translate());

            // Stops managing the schedule.
            Rect clearRect = new Rect(copyRect.xMax + 8f, y, 120f, 26f);
            // The button is greyed out when unmanaged, and a click also requires the slot to be
            // managed. An unmanaged slot is never written again.
            if (Widgets.ButtonText(clearRect, "SeldeTor_Unmanaged".Translate(), true, true, managed) && managed) {
                CasteManager.SetSlot(caste, CasteSlot.Schedule, null);
            }
            TooltipHandler.TipRegion(clearRect, "SeldeTor_ScheduleLeaveAloneTip".Translate());

            y += 26f;

            // Names the assignments whose DLC is off.
            string dlcOff = ScheduleDlcNote(caste);
            if (dlcOff != null) {
                y = DoNote(width, y + 4f, dlcOff, Color.gray);
            }

            return y;
        }

        public static string ScheduleDlcNote(Caste caste) {
            List<string> missing = ScheduleSlot.DlcOffLabels(caste?.Schedule);
            return missing.Count == 0 ? null : "SeldeTor_ScheduleDlcOffNote".Translate(missing.ToCommaList(true).Named("LIST"));
        }

        public static string WorkDlcNote(Caste caste) {
            List<string> missing = WorkSlot.DlcOffLabels(caste?.WorkPriorities);
            return missing.Count == 0 ? null : "SeldeTor_WorkDlcOffNote".Translate(missing.ToCommaList(true).Named("LIST"));
        }

        // Whether this gesture owns the grid: it starts with a press over the
        // grid and ends with the button. The flag decides rather than whether
        // the button is merely still down, so a drag that started elsewhere
        // does not paint the grid.
        public static bool SchedulePaintAllowed(ref bool started, EventType type, int button, bool overGrid, bool buttonHeld) {
            // A left press decides ownership by where it lands: over the grid it starts painting,
            // elsewhere it blocks painting. A release, or the button no longer being held (such as
            // a release the window never saw), ends the gesture.
            if (type == EventType.MouseDown && button == 0) {
                started = overGrid;
            } else if (!buttonHeld || (type == EventType.MouseUp && button == 0)) {
                started = false;
            }
            return started;
        }

        public static float BrushWidthFor(float width) {
            int brushCount = ModsConfig.RoyaltyActive ? 5 : 4;
            // For example, a 600-wide panel with 4 brushes gives (600 - 142) / 4 = 114.5, which is
            // clamped to 96. A 350-wide panel gives 52, which is raised to 64. Royalty adds a
            // fifth brush.
            return Mathf.Clamp((width - ValueX) / brushCount, MinBrushWidth, MaxBrushWidth);
        }

        // One option per pawn whose schedule can be copied.
        private static List<FloatMenuOption> CopyFromPawnOptions(Caste caste) {
            var options = new List<FloatMenuOption>();

            foreach (Pawn pawn in SchedulePawns()) {
                Pawn local = pawn;
                options.Add(new FloatMenuOption(local.LabelShortCap,
                    () => CopyScheduleFrom(caste, local)));
            }

            if (options.Count == 0) {
                options.Add(new FloatMenuOption("SeldeTor_ScheduleNoPawns".Translate(), null));
            }

            return options;
        }

        // Humanlike, non-prisoner pawns of the player's faction - on maps, in
        // caravans or travelling - that have a timetable of their own.
        public static List<Pawn> SchedulePawns() {
            // Without a game there are no pawns to list.
            if (Current.Game == null) {
                return new List<Pawn>();
            }

            return PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_OfPlayerFaction
                .Where(p => p.RaceProps != null && p.RaceProps.Humanlike && !p.IsPrisoner && ScheduleSlot.HasTimetable(p))
                .OrderBy(p => p.LabelShort)
                .ToList();
        }

        // 0 when there is no caste or nothing to copy.
        public static int CopyScheduleFrom(Caste caste, Pawn pawn) {
            string[] hours = ScheduleSlot.Of(pawn);
            // A null from ScheduleSlot.Of leaves the caste unchanged and returns 0.
            return caste != null && hours != null ? CasteManager.SetSlot(caste, CasteSlot.Schedule, hours) : 0;
        }

        // Would painting this brush on this hour be a change to the caste?
        // A drag sweeps the cell under it every update, so a cell already
        // holding the brush is left alone.
        public static bool PaintsHour(Caste caste, int hour, TimeAssignmentDef brush) {
            // With no stored schedule, every brush counts as a change. The first paint creates the
            // caste's own schedule.
            return caste != null && brush != null && hour >= 0 && hour < 24
                && (caste.Schedule == null || caste.Schedule[hour] != brush.defName);
        }

        // Paints a single cell's time assignment on the caste's own schedule.
        public static int PaintHour(Caste caste, int hour, TimeAssignmentDef def) {
            if (caste == null || def == null || hour < 0 || hour >= 24) {
                return 0;
            }

            // A copy is edited rather than the caste's list, so the change reaches the caste only
            // through SetSlot. When the schedule is unmanaged, the default is the starting point.
            List<string> hours = caste.Schedule?.ToList() ?? ScheduleSlot.Default();
            hours[hour] = def.defName;
            return CasteManager.SetSlot(caste, CasteSlot.Schedule, hours);
        }

        // The work grid: one priority button per work type, in three columns.
        // Returns the y under the grid.
        private static float DoWork(float width, float y, Caste caste, WorkCycle cycle) {
            bool managed = WorkSlot.Active;
            using (new TextBlock(TextAnchor.MiddleLeft, managed ? Color.white : Color.gray)) {
                Widgets.Label(new Rect(0f, y, SlotLabelWidth, BrushHeight), CasteUtility.SlotLabel(CasteSlot.Work));
            }

            // The caste's start-from-nothing switch, usable while the work
            // slot is active.
            Rect startRect = new Rect(ValueX, y + 2f, Mathf.Min(260f, width - ValueX), SmallButtonHeight - 2f);
            bool startFromNothing = caste.WorkStartFromNothing;
            bool before = startFromNothing;
            // The switch is disabled while the work slot is inactive, and then nothing is written.
            Widgets.CheckboxLabeled(startRect, "SeldeTor_WorkStartFromNothing".Translate(), ref startFromNothing, disabled: !managed);
            if (managed && startFromNothing != before) {
                CasteManager.SetWorkStartFromNothing(caste, startFromNothing);
            }
            // A fixed id and a lazy text function build the tip only when it is shown.
            TooltipHandler.TipRegion(startRect, () => StartFromNothingTip(), 6240801);
            y += startRect.height + 2f;

            string note = WorkNote();
            if (note != null) {
                    y = DoNote(width, y, note, managed ? Color.gray : ColorLibrary.Gold);
            }

            List<WorkTypeDef> types = WorkSlot.Types();
            float cellWidth = width / WorkColumns;
            for (int i = 0; i < types.Count; i++) {
                WorkTypeDef def = types[i];
                // Cells fill row by row. For example, i = 4 goes to column 1 of row 1.
                Rect cell = new Rect((i % WorkColumns) * cellWidth, y + (i / WorkColumns) * WorkRowHeight, cellWidth - Gap, 24f);
                Rect buttonRect = new Rect(cell.xMax - WorkButtonWidth, cell.y, WorkButtonWidth, cell.height);
                Rect labelRect = new Rect(cell.x + 4f, cell.y, buttonRect.x - cell.x - 6f, cell.height);

                int? priority = caste.WorkPriorityOf(def.defName);

                // Hover highlight.
                if (Mouse.IsOver(cell)) {
                    Widgets.DrawHighlight(cell);
                }

                using (new TextBlock(TextAnchor.MiddleLeft, managed && priority != null ? Color.white : Color.gray)) {
                    Widgets.Label(labelRect, WorkSlot.TypeLabel(def).Truncate(labelRect.width));
                }

                if (managed) {
                    if (Widgets.ButtonText(buttonRect, WorkSlot.PriorityLabel(priority))) {
                        cycle.Click(caste, def);
                    }
                } else {
                    using (new TextBlock(TextAnchor.MiddleCenter, Color.gray)) {
                        Widgets.Label(buttonRect, WorkSlot.PriorityLabel(priority));
                    }
                }

                if (Mouse.IsOver(cell)) {
                    WorkTypeDef local = def;
                    TooltipHandler.TipRegion(cell,
                        () => "SeldeTor_WorkTypeTip".Translate(
                            (local.gerundLabel ?? local.label).CapitalizeFirst().Named("WORK"),
                            (local.description ?? "").Named("DESC")),
                        local.index ^ 0x3A71C4);
                }
            }

            // Ceiling division means a partial last row still takes height. For example, 10 types
            // give 4 rows.
            int rows = (types.Count + WorkColumns - 1) / WorkColumns;
            y += rows * WorkRowHeight;

            // Work types whose DLC is off, with a button to forget them.
            string dlcOff = WorkDlcNote(caste);
            if (dlcOff != null) {
                y = DoNote(width, y + 4f, dlcOff, Color.gray);

                Rect forgetRect = new Rect(ValueX, y, 150f, 26f);
                if (Widgets.ButtonText(forgetRect, "SeldeTor_WorkDlcOffForget".Translate(), true, true, managed) && managed) {
                    ForgetDlcOffWork(caste);
                }
                TooltipHandler.TipRegion(forgetRect, "SeldeTor_WorkDlcOffForgetTip".Translate());
                y += 26f;
            }

            return y;
        }

        // Drops the caste's priorities for work types whose DLC is off and
        // returns how many were dropped - 0 when there were none.
        public static int ForgetDlcOffWork(Caste caste) {
            if (caste == null) {
                return 0;
            }

            // Only priorities for work types whose DLC is active are kept.
            Dictionary<string, int> decisions = caste.WorkPriorities
                .Where(kv => !WorkSlot.IsDlcOff(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            int forgotten = caste.WorkPriorities.Count - decisions.Count;
            // Nothing is written when no priority was dropped.
            if (forgotten > 0) {
                CasteManager.SetSlot(caste, CasteSlot.Work, decisions);
            }
            return forgotten;
        }

        public static string WorkNote() {
            if (!WorkSlot.SettingOn) {
                return "SeldeTor_WorkSettingOff".Translate();
            }

            string manager = WorkSlot.ActiveManager();
            if (manager != null) {
                return "SeldeTor_WorkManagerActive".Translate(manager);
            }

            // Notes are checked in order: setting off, another work manager in charge, then manual
            // priorities off. No note means the grid applies as shown.
            return WorkSlot.ManualPriorities ? null : "SeldeTor_WorkManualOff".Translate();
        }

        // The tip names the self-care work types that are kept.
        public static string StartFromNothingTip() => "SeldeTor_WorkStartFromNothingTip".Translate(
            GenText.ToCommaList(
                WorkSlot.SelfCareTypes().Select(t => WorkSlot.TypeLabel(t)), true).Named("KEPT"));

        // One click of the work control with a fresh cycle.
        public static int CycleWork(Caste caste, WorkTypeDef def, bool forward = true) =>
            new WorkCycle().Click(caste, def, forward);

        // Successive clicks on one caste's work type: the pawns that followed
        // the caste's value at the first click keep following it.
        public sealed class WorkCycle {
            private Caste caste;
            private string defName;
            private int? lastValue;
            private List<Pawn> followers;

            public int Click(Caste target, WorkTypeDef def, bool forward = true) {
                if (target == null || def == null) {
                    return 0;
                }

                int? was = target.WorkPriorityOf(def.defName);

                // Another caste or work type, or a value changed elsewhere
                // since the last click, starts a new run.
                if (followers == null || caste != target || defName != def.defName || lastValue != was) {
                    caste = target;
                    defName = def.defName;

                    // Everyone already on the old value, taken before the
                    // owner's own decision changes anyone.
                    followers = CasteManager.WorkFollowers(target, def.defName);
                }

                int? value = forward ? WorkSlot.Next(was) : WorkSlot.Previous(was);
                // This is compared against the stored value on the next click to detect outside
                // edits.
                lastValue = value;
                // The same followers list is passed on every click of a run. Pawns that matched
                // the first value keep moving with the caste, even though they no longer match
                // after the first change.
                return CasteManager.SetWorkPriority(target, def.defName, value, followers);
            }

            /// <summary>
            /// Clearing followers forces the next click to take a fresh follower list. lastValue is
            /// left as is, but a null followers list already restarts the run.
            /// </summary>
            public void End() {
                caste = null;
                defName = null;
                followers = null;
            }

            // Adds newly joined pawns that follow the current run; returns
            // how many were added.
            public int AddJoined(IEnumerable<Pawn> joined) {
                // Only runs in progress absorb new pawns. With no run there is no followers list
                // to add to.
                if (followers == null || caste == null || joined == null) {
                    return 0;
                }

                // A joined pawn is added only if it currently follows the caste's value, and only
                // once. So a repeated join adds nothing.
                List<Pawn> members = CasteManager.WorkFollowers(caste, defName);
                int absorbed = 0;

                foreach (Pawn pawn in joined) {
                    if (pawn != null && members.Contains(pawn) && !followers.Contains(pawn)) {
                        followers.Add(pawn);
                        absorbed++;
                    }
                }

                return absorbed;
            }
        }

        public static IEnumerable<Policy> PoliciesFor(CasteSlot slot) {
            if (Current.Game == null) {
                yield break;
            }

            // Each database's list is viewed as base Policy. A missing database gives null and
            // ends the sequence.
            IEnumerable<Policy> items = slot switch {
                CasteSlot.Apparel => Current.Game.outfitDatabase?.AllOutfits,
                CasteSlot.Food => (IEnumerable<Policy>)Current.Game.foodRestrictionDatabase?.AllFoodRestrictions,
                CasteSlot.Drug => (IEnumerable<Policy>)Current.Game.drugPolicyDatabase?.AllPolicies,
                CasteSlot.Reading => (IEnumerable<Policy>)Current.Game.readingPolicyDatabase?.AllReadingPolicies,
                _ => null,
            };

            if (items == null) {
                yield break;
            }

            foreach (Policy policy in items) {
                // Null entries are skipped, so menus and callers only get real policies.
                if (policy != null) {
                    yield return policy;
                }
            }
        }

        // What checking the box writes into a previously-unmanaged slot - the
        // game's own default for that slot.
        public static object DefaultValue(CasteSlot slot) {
            Game game = Current.Game;
            if (game == null) {
                return null;
            }

            return slot switch {
                CasteSlot.Apparel => game.outfitDatabase?.DefaultOutfit(),
                CasteSlot.Food => game.foodRestrictionDatabase?.DefaultFoodRestriction(),
                CasteSlot.Drug => game.drugPolicyDatabase?.DefaultDrugPolicy(),
                CasteSlot.Reading => game.readingPolicyDatabase?.DefaultReadingPolicy(),
                CasteSlot.MedCare => (int)(game.playSettings?.defaultCareForColonist ?? MedicalCareCategory.Best),
                CasteSlot.Schedule => ScheduleSlot.Default(),
                CasteSlot.Loadout => WeaponsTab.DefaultLoadoutId(),
                _ => null,
            };
        }

        // The row's check box: true picks up the game's own default for this
        // slot, false drops back to "leave this alone" - the same
        // `CasteManager.SetSlot(..., null)` the policy dropdown's own
        // "Unmanaged" entry already makes.
        public static int SetManaged(Caste caste, CasteSlot slot, bool managed) {
            // Setting the state the slot already has is a no-op and returns 0.
            if (caste == null || caste.IsManaged(slot) == managed) {
                return 0;
            }

            if (!managed) {
                return CasteManager.SetSlot(caste, slot, null);
            }

            object value = DefaultValue(slot);
            // When the game gives no default, the slot stays unmanaged. This happens with no game
            // loaded or for a slot with no default here.
            return value != null ? CasteManager.SetSlot(caste, slot, value) : 0;
        }

        // Queues the first-load message for when loading finishes, only while
        // the caste columns are shown.
        public static bool ShowFirstLoadMessage() {
            if (!CasteColumns.Shown) {
                return false;
            }

            string text = "SeldeTor_FirstLoadMessage".Translate();
            // The text is translated now and shown once loading finishes. It is marked historical
            // so it stays in the message log.
            LongEventHandler.ExecuteWhenFinished(() => Messages.Message(text, MessageTypeDefOf.NeutralEvent, historical: true));
            return true;
        }
    }
}
