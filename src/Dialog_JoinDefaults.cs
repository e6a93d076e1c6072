/*
 * Draws a paused modal window with one row per way a pawn can arrive; each row's dropdown sets
 * which caste that kind of newcomer joins as. Rows come from JoinReason.Rows, filtered by
 * VisibleRows so the two slave rows appear only with Ideology, a stored non-NoCaste setting, or
 * living colony slaves. Button labels are rebuilt every frame from the game component's stored
 * rows, and picking a menu option passes the choice to CasteManager.SetJoinRow. Without the game
 * component, only the title and description are drawn.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace SeldeTor;

/// <summary>
/// Which caste each kind of newcomer joins as, one row per way of arriving.
/// </summary>
public class Dialog_JoinDefaults : Window
{
    private const float LabelWidth = 200f;
    private const float ButtonWidth = 160f;
    private const float RowHeight = 28f;
    /// <summary>
    /// RowStep exceeds RowHeight by 6, so consecutive 28-tall rows get a 6-pixel gap.
    /// </summary>
    private const float RowStep = 34f;

    public Dialog_JoinDefaults()
    {
        forcePause = true;
        doCloseX = true;
        doCloseButton = true;
        closeOnClickedOutside = true;
        absorbInputAroundWindow = true;
    }

    public override Vector2 InitialSize => new Vector2(406f, 470f);

    public override string CloseButtonText => "OK".Translate();

    /// <summary>
    /// The rows worth showing: the slave rows only when <see cref="ShowsSlaveRows"/> allows
    /// them, everything else always.
    /// </summary>
    public static List<string> VisibleRows()
    {
        // Evaluated once before the loop rather than once per row.
        bool slaves = ShowsSlaveRows();
        var rows = new List<string>();
        foreach (string reason in JoinReason.Rows)
            if (slaves || !IsSlaveRow(reason))
                rows.Add(reason);
        return rows;
    }

    public static bool IsSlaveRow(string reason) => reason == "boughtSlave" || reason == "newSlave";

    public static bool ShowsSlaveRows()
    {
        // With Ideology on, or when a slave row already has a setting or the
        // colony already holds slaves.
        if (ModsConfig.IdeologyActive)
            return true;

        var comp = GameComponent_SeldeTor.Instance;
        // A slave row already set to something other than NoCaste stays visible without Ideology,
        // so the setting can still be seen and changed.
        if (comp != null && JoinReason.Rows.Any(r => IsSlaveRow(r) && comp.GetRow(r).mode != JoinRowMode.NoCaste))
            return true;

        // The Current.Game check keeps the player-pawn query from running when no game is loaded.
        if (Current.Game != null && PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_OfPlayerFaction.Any(p => p.IsSlaveOfColony))
            return true;

        return false;
    }

    /// <summary>Shown only when the slave rows are visible without Ideology.</summary>
    public static string SlaveRowsNote()
    {
        // Null tells DoWindowContents to skip the note; it appears only when ShowsSlaveRows passed
        // for a reason other than Ideology.
        if (ModsConfig.IdeologyActive || !ShowsSlaveRows())
            return null;
        return "SeldeTor_JoinSlaveRowsNoIdeology".Translate();
    }

    public override void DoWindowContents(Rect inRect)
    {
        GameComponent_SeldeTor comp = GameComponent_SeldeTor.Instance;
        float y = 0f;

        using (new TextBlock(GameFont.Medium))
            Widgets.Label(inRect, ref y, "SeldeTor_JoinDefaultsTitle".Translate());
        Text.Font = GameFont.Small;
        Widgets.Label(inRect, ref y, "SeldeTor_JoinDefaultsDesc".Translate());

        // Only the title and description are drawn when the component is missing, since rows read
        // their state from it.
        if (comp == null)
            return;

        // This is only a warning; the rows below are still drawn and editable.
        if (!JoinDefaults.Active)
        {
            y += 4f;
            using (new TextBlock(ColorLibrary.RedReadable))
                Widgets.Label(inRect, ref y, "SeldeTor_JoinDefaultsOff".Translate());
        }

        if (comp.Castes.Count == 0)
        {
            y += 4f;
            using (new TextBlock(ColoredText.SubtleGrayColor))
                Widgets.Label(inRect, ref y, "SeldeTor_JoinDefaultsNoCastes".Translate());
        }

        y += 10f;
        // The anchor is set for the row labels and reset to UpperLeft afterwards, so the note and
        // later GUI drawing are not vertically centred.
        Text.Anchor = TextAnchor.MiddleLeft;
        foreach (string reason in VisibleRows())
            DoRow(inRect, ref y, reason);
        Text.Anchor = TextAnchor.UpperLeft;

        string note = SlaveRowsNote();
        if (note != null)
            using (new TextBlock(GameFont.Tiny, ColoredText.SubtleGrayColor))
                Widgets.Label(inRect, ref y, note);
    }

    private static void DoRow(Rect inRect, ref float y, string reason)
    {
        var rowRect = new Rect(inRect.x, y, inRect.width, RowHeight);
        var labelRect = new Rect(inRect.x, y, LabelWidth, RowHeight);
        var buttonRect = new Rect(inRect.xMax - ButtonWidth, y, ButtonWidth, RowHeight);

        if (Mouse.IsOver(rowRect))
            Widgets.DrawLightHighlight(rowRect);
        // Tooltip and label keys are built by appending the reason id, e.g. newSlave gives
        // SeldeTor_RowTip_newSlave and SeldeTor_Row_newSlave.
        TooltipHandler.TipRegionByKey(rowRect, DlcSupport.IdeologyKey("SeldeTor_RowTip_" + reason));

        Widgets.LabelFit(labelRect, ("SeldeTor_Row_" + reason).Translate());
        // The text is truncated to 12 pixels less than the button, so 148 of its 160 pixels, which
        // leaves padding inside the button.
        if (Widgets.ButtonText(buttonRect, RowButtonLabel(reason).Truncate(buttonRect.width - 12f)))
            Find.WindowStack.Add(new FloatMenu(RowMenu(reason)));

        y += RowStep;
    }

    public static string RowButtonLabel(string reason)
    {
        var comp = GameComponent_SeldeTor.Instance;
        if (comp == null)
            return "SeldeTor_NoCaste".Translate();

        JoinRow row = comp.GetRow(reason);
        // When HasCaste rejects the chosen caste, the label falls back to the "none" or NoCaste
        // text, so a stale choice never shows a stale name.
        return row.mode switch
        {
            JoinRowMode.DefaultCaste => comp.HasCaste(comp.DefaultCaste)
                ? "SeldeTor_DefaultCasteNamed".Translate(comp.DefaultCaste.label.Named("CASTE"))
                : "SeldeTor_DefaultCasteNone".Translate(),
            JoinRowMode.SpecificCaste => comp.HasCaste(row.caste) ? row.caste.label : "SeldeTor_NoCaste".Translate(),
            _ => "SeldeTor_NoCaste".Translate()
        };
    }

    public static List<FloatMenuOption> RowMenu(string reason)
    {
        // NoCaste and DefaultCaste always come first, ahead of the named castes.
        var options = new List<FloatMenuOption>
        {
            new FloatMenuOption("SeldeTor_NoCaste".Translate(), () => CasteManager.SetJoinRow(reason, JoinRowMode.NoCaste)),
            new FloatMenuOption(DefaultOptionLabel(), () => CasteManager.SetJoinRow(reason, JoinRowMode.DefaultCaste))
        };

        var comp = GameComponent_SeldeTor.Instance;
        if (comp != null)
            foreach (Caste c in comp.Castes.Where(x => x != null).OrderBy(x => x.label, System.StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.id))
            {
                Caste caste = c;
                options.Add(new FloatMenuOption(caste.label, () => CasteManager.SetJoinRow(reason, JoinRowMode.SpecificCaste, caste)));
            }

        return options;
    }

    /// <summary>
    /// Uses the same test as the DefaultCaste branch of RowButtonLabel, so the menu entry and the
    /// button show the same text.
    /// </summary>
    private static string DefaultOptionLabel()
    {
        var comp = GameComponent_SeldeTor.Instance;
        return comp != null && comp.HasCaste(comp.DefaultCaste)
            ? "SeldeTor_DefaultCasteNamed".Translate(comp.DefaultCaste.label.Named("CASTE"))
            : "SeldeTor_DefaultCasteNone".Translate();
    }
}
