/*
 * Detects which mods from a fixed overlap list are running and turns them into warning text: a
 * paragraph for the settings tab and a one-time caution message per game. Active caches detection
 * on its first call and merges simulated package ids on every call. ShowMessageOnce filters by the
 * game component's record of warned ids, records the new ones and queues the message. Both paths
 * stay quiet when the warnOverlaps setting is off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using Verse;

namespace SeldeTor
{
    public static class OverlapWarnings
    {
        public static readonly OverlapMod[] Mods = new OverlapMod[]
        {
            new OverlapMod(Compat.BetterPawnControl, "Better Pawn Control", "SeldeTor_OverlapWhatBpc"),
            new OverlapMod(Compat.BetterPawnControlForked, "Better Pawn Control Forked", "SeldeTor_OverlapWhatBpc"),
            new OverlapMod(Compat.Defaults1trickPwnyta, "ModAuthorC's Defaults", "SeldeTor_OverlapWhatDefaults"),
            new OverlapMod(Compat.AutomaticSlaveOutfit, "Automatic Slave Outfit", "SeldeTor_OverlapWhatSlaveOutfit"),
            new OverlapMod(Compat.PrisonerDefaults, "PrisonerDefaults", "SeldeTor_OverlapWhatPrisoner"),
        };

        /// <summary>Package ids treated as active in addition to the detected ones.</summary>
        public static readonly HashSet<string> SimulatedActive = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Filled on the first Active call and never cleared here, so mod activity is checked once
        /// per run.
        /// </summary>
        private static List<OverlapMod> detected;

        public static List<OverlapMod> Active()
        {
            if (detected == null)
            {
                detected = Mods.Where(m => Compat.IsActive(m.PackageId)).ToList();
            }
            if (SimulatedActive.Count == 0)
            {
                return detected;
            }
            // Walking Mods instead of joining two lists keeps the fixed order and yields each mod
            // once, even when it is both detected and simulated.
            return Mods.Where(m => detected.Contains(m) || SimulatedActive.Contains(m.PackageId)).ToList();
        }

        /// <summary>The paragraph appended to the Settings tab blurb, or null when there is nothing to say.</summary>
        public static string SettingsText()
        {
            // Missing settings count as enabled, so warnings still appear before settings load.
            if (SeldeTorMod.Settings != null && !SeldeTorMod.Settings.warnOverlaps)
            {
                return null;
            }
            var mods = Active();
            // Null tells the caller to append nothing, not an empty paragraph.
            if (mods.Count == 0)
            {
                return null;
            }
            var sb = new StringBuilder();
            sb.Append("SeldeTor_OverlapSettingsIntro".Translate());
            foreach (var mod in mods)
            {
                sb.Append("\n- " + "SeldeTor_OverlapLine".Translate(mod.Name.Named("MOD"), mod.What.Named("WHAT")));
            }
            sb.Append("\n" + "SeldeTor_OverlapAdvice".Translate());
            return sb.ToString();
        }

        public static string MessageText(List<OverlapMod> mods)
        {
            // Null instead of empty text lets ShowMessageOnce skip queuing when every active mod
            // was already warned about.
            if (mods == null || mods.Count == 0)
            {
                return null;
            }
            var names = mods.Select(m => m.Name).ToCommaList();
            return "SeldeTor_OverlapMessage".Translate(names.Named("MODS"));
        }

        /// <summary>
        /// One-time caution message for overlapping mods that are active and not yet warned about.
        /// </summary>
        public static List<OverlapMod> ShowMessageOnce(GameComponent_SeldeTor comp)
        {
            var shown = new List<OverlapMod>();
            // Returns an empty list, never null, so callers can read Count directly.
            if (comp == null || (SeldeTorMod.Settings != null && !SeldeTorMod.Settings.warnOverlaps))
            {
                return shown;
            }
            foreach (var mod in Active())
            {
                if (!comp.OverlapWarned(mod.PackageId))
                {
                    shown.Add(mod);
                }
            }
            var message = MessageText(shown);
            if (message.NullOrEmpty())
            {
                return shown;
            }
            // Queued, not shown now.
            foreach (var mod in shown)
            {
                // Ids are recorded right away, so a second call before the queued message appears
                // finds nothing new and queues no duplicate.
                comp.MarkOverlapWarned(mod.PackageId);
            }
            // The message text is built now, and the closure keeps it until loading finishes.
            LongEventHandler.ExecuteWhenFinished(() => Messages.Message(message, MessageTypeDefOf.CautionInput, true));
            // The mods just warned about; empty when none were new.
            return shown;
        }
    }
}
