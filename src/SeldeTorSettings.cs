/*
 * Stores the mod's switches and the number of days for returning to a former caste, saved in the
 * mod settings. ExposeData gives each value the same default as its field, so keys missing from an
 * older settings file load as defaults. On load, formerCasteDays is clamped to 1..120. Reset
 * copies every field from a fresh instance, so the field initializers are the single source of the
 * defaults.
 */
using Verse;
using UnityEngine;

namespace SeldeTor
{
    /// <summary>Mod settings – Mod Settings ▸ SeldeTor.</summary>
    public class SeldeTorSettings : ModSettings
    {
        public const int DefaultFormerCasteDays = 60;
        public const int MinFormerCasteDays = 1;
        public const int MaxFormerCasteDays = 120;

        public bool enabled = true;                  // master switch
        public bool manageWorkPriorities = true;     // drive the work priorities of managed pawns
        public bool manageWeaponLoadout = true;      // drive the equipped weapon
        public bool enableJoinDefaults = true;
        public bool joinMessages = true;             // show the join line when a pawn is auto-assigned
        public bool revertOnLeave = true;
        public bool returnToPreviousCaste = true;
        public int formerCasteDays = DefaultFormerCasteDays; // …for this many days (1–120)
        public bool seedStarterCastes = true;
        public bool warnOverlaps = true;
        public bool showAssignColumn = true;         // add the Caste column to the Assign pawn table

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref enabled, "enabled", true);
            Scribe_Values.Look(ref manageWorkPriorities, "manageWorkPriorities", true);
            Scribe_Values.Look(ref manageWeaponLoadout, "manageWeaponLoadout", true);
            Scribe_Values.Look(ref enableJoinDefaults, "enableJoinDefaults", true);
            Scribe_Values.Look(ref joinMessages, "joinMessages", true);
            Scribe_Values.Look(ref revertOnLeave, "revertOnLeave", true);
            Scribe_Values.Look(ref returnToPreviousCaste, "returnToPreviousCaste", true);
            Scribe_Values.Look(ref formerCasteDays, "formerCasteDays", DefaultFormerCasteDays);
            Scribe_Values.Look(ref seedStarterCastes, "seedStarterCastes", true);
            Scribe_Values.Look(ref warnOverlaps, "warnOverlaps", true);
            Scribe_Values.Look(ref showAssignColumn, "showAssignColumn", true);

            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // For example, a stored 0 loads as 1 and a stored 500 loads as 120; values set
                // through the settings slider already stay in range.
                formerCasteDays = Mathf.Clamp(formerCasteDays, MinFormerCasteDays, MaxFormerCasteDays);
            }
        }

        public void Reset()
        {
            // A new instance is built only to read the initializer values; a new setting has to be
            // added here and in ExposeData to be reset and saved.
            var def = new SeldeTorSettings();
            enabled = def.enabled;
            manageWorkPriorities = def.manageWorkPriorities;
            manageWeaponLoadout = def.manageWeaponLoadout;
            enableJoinDefaults = def.enableJoinDefaults;
            joinMessages = def.joinMessages;
            revertOnLeave = def.revertOnLeave;
            returnToPreviousCaste = def.returnToPreviousCaste;
            formerCasteDays = def.formerCasteDays;
            seedStarterCastes = def.seedStarterCastes;
            warnOverlaps = def.warnOverlaps;
            showAssignColumn = def.showAssignColumn;
        }
    }
}
