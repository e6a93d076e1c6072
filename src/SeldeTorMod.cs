/*
 * SeldeTorMod loads the settings into a static field, draws the settings window, and raises
 * SettingsChanged after the settings are written, so listeners such as the caste column code
 * re-apply them at once. SeldeTorStartup creates one Harmony instance at startup and patches each
 * type in the assembly that carries a HarmonyPatch attribute in its own try block. Each failing
 * class is logged and counted while the others are still applied, and one summary line reports the
 * totals.
 */
using System;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace SeldeTor
{
    public class SeldeTorMod : Mod
    {
        /// <summary>
        /// Static so other code can read it; it is null until the constructor runs, and Enabled
        /// treats null as switched on.
        /// </summary>
        public static SeldeTorSettings Settings;

        /// <summary>Fires after the settings are written.</summary>
        public static event Action SettingsChanged;

        /// <summary>False when the player switched the mod off in the settings.</summary>
        public static bool Enabled => Settings == null || Settings.enabled;

        public SeldeTorMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<SeldeTorSettings>();
        }

        public override string SettingsCategory() => "SeldeTor";

        public override void WriteSettings()
        {
            // The base call writes the settings first, so listeners see the saved values; any
            // exception they throw is logged and not passed on.
            base.WriteSettings();
            try
            {
                SettingsChanged?.Invoke(); // pick up changed settings immediately
            }
            catch (Exception e)
            {
                Log.Error("[SeldeTor] Re-applying settings failed: " + e);
            }
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var s = Settings;
            // The checkboxes below edit the settings object directly through ref.
            var list = new Listing_Standard { maxOneColumn = true };
            list.Begin(inRect);

            list.CheckboxLabeled("SeldeTor_SettingEnabled".Translate(), ref s.enabled,
                "SeldeTor_SettingEnabledTip".Translate());

            list.CheckboxLabeled("SeldeTor_SettingWorkPriorities".Translate(), ref s.manageWorkPriorities,
                "SeldeTor_SettingWorkPrioritiesTip".Translate());
            // The gold notice appears only when WorkSlot.ActiveManager returns a string, and it
            // names that string.
            if (WorkSlot.ActiveManager() is string manager)
            {
                using (new TextBlock(ColorLibrary.Gold))
                {
                    list.Label("SeldeTor_WorkManagerActive".Translate(manager));
                }
            }

            // The loadout checkbox is drawn only when WeaponsTab.ModActive is true.
            if (WeaponsTab.ModActive)
            {
                list.CheckboxLabeled("SeldeTor_SettingWeaponLoadout".Translate(), ref s.manageWeaponLoadout,
                    "SeldeTor_SettingWeaponLoadoutTip".Translate());
            }

            list.GapLine();
            list.CheckboxLabeled("SeldeTor_SettingJoinDefaults".Translate(), ref s.enableJoinDefaults,
                DlcSupport.IdeologyKey("SeldeTor_SettingJoinDefaultsTip").Translate());
            list.CheckboxLabeled("SeldeTor_SettingJoinMessages".Translate(), ref s.joinMessages,
                "SeldeTor_SettingJoinMessagesTip".Translate());
            list.CheckboxLabeled("SeldeTor_SettingRevertOnLeave".Translate(), ref s.revertOnLeave,
                "SeldeTor_SettingRevertOnLeaveTip".Translate());
            list.CheckboxLabeled("SeldeTor_SettingReturnToPrevious".Translate(), ref s.returnToPreviousCaste,
                DlcSupport.IdeologyKey("SeldeTor_SettingReturnToPreviousTip").Translate());

            // The slider appears only while returning to a former caste is on; its float result is
            // rounded to whole days, e.g. 59.6 becomes 60, within 1 to 120.
            if (s.returnToPreviousCaste)
            {
                s.formerCasteDays = Mathf.RoundToInt(list.SliderLabeled(
                    "SeldeTor_SettingFormerCasteDays".Translate(s.formerCasteDays), s.formerCasteDays,
                    SeldeTorSettings.MinFormerCasteDays, SeldeTorSettings.MaxFormerCasteDays, 0.6f,
                    "SeldeTor_SettingFormerCasteDaysTip".Translate()));
            }

            list.CheckboxLabeled(DlcSupport.IdeologyKey("SeldeTor_SettingSeedStarter").Translate(), ref s.seedStarterCastes,
                DlcSupport.IdeologyKey("SeldeTor_SettingSeedStarterTip").Translate());

            // The property pattern matches only a non-null note, which SeedStarterNote returns
            // only when Ideology is inactive.
            if (SeedStarterNote() is { } seedStarterNote)
            {
                using (new TextBlock(GameFont.Tiny, ColoredText.SubtleGrayColor))
                {
                    list.Label(seedStarterNote);
                }
            }

            list.GapLine();
            list.CheckboxLabeled("SeldeTor_SettingWarnOverlaps".Translate(), ref s.warnOverlaps,
                "SeldeTor_SettingWarnOverlapsTip".Translate());
            var overlapsText = OverlapWarnings.SettingsText();
            // The overlap text is shown only when it is not empty.
            if (!overlapsText.NullOrEmpty())
            {
                using (new TextBlock(ColorLibrary.Gold))
                {
                    list.Label(overlapsText);
                }
            }

            list.GapLine();
            list.CheckboxLabeled("SeldeTor_SettingShowAssignColumn".Translate(), ref s.showAssignColumn,
                "SeldeTor_SettingShowAssignColumnTip".Translate());

            // The window buttons need a running game and its game component instance.
            if (Current.Game != null && GameComponent_SeldeTor.Instance != null)
            {
                list.Gap(6f);
                list.Label("SeldeTor_SettingOpenWindows".Translate());
                if (list.ButtonText("SeldeTor_ManageCastesButton".Translate()))
                {
                    Find.WindowStack.Add(new Dialog_ManageCastes());
                }

                if (list.ButtonText("SeldeTor_JoinDefaultsTitle".Translate()))
                {
                    Find.WindowStack.Add(new Dialog_JoinDefaults());
                }
            }

            if (ShowsNoIdeologyNote)
            {
                list.GapLine();
                list.Label("SeldeTor_SettingNoIdeology".Translate());
            }

            list.Gap();
            if (list.ButtonText("SeldeTor_SettingsReset".Translate()))
            {
                // Reset only restores the defaults in memory; it does not write the settings
                // itself.
                s.Reset();
            }

            list.End();
        }

        /// <summary>True when Ideology is not active.</summary>
        public static bool ShowsNoIdeologyNote => !ModsConfig.IdeologyActive;

        public static string SeedStarterNote() =>
            ModsConfig.IdeologyActive ? null : (string)"SeldeTor_SettingSeedStarterSlaveNote".Translate();
    }

    [StaticConstructorOnStartup]
    public static class SeldeTorStartup
    {
        public const string HarmonyId = "solvitro.castes";

        public static readonly Harmony Harmony;

        static SeldeTorStartup()
        {
            Harmony = new Harmony(HarmonyId);
            int patched = 0, failed = 0;
            // Each patch class is processed on its own, so one failure does not stop the remaining
            // classes.
            foreach (var type in typeof(SeldeTorStartup).Assembly.GetTypes())
            {
                // Because inherit is false, only types that declare HarmonyPatch themselves are
                // patched.
                if (!type.IsDefined(typeof(HarmonyPatch), inherit: false)) { continue; }
                try
                {
                    Harmony.CreateClassProcessor(type).Patch();
                    patched++;
                }
                catch (Exception e)
                {
                    failed++;
                    Log.Error("[SeldeTor] Patch " + type.Name + " failed: " + e);
                }
            }
            Log.Message("[SeldeTor] " + patched + " patches applied" + (failed > 0 ? ", " + failed + " failed" : ""));
        }
    }
}
