/*
 * Harmony patches wrap the game's faction, guest-status, map-exit, map-close, gravship-abandon and
 * trade calls, take a JoinSnapshot before each call and compare the pawn's side afterwards. A move
 * onto the player's side is queued in JoinDefaults. A move off it records the former caste and
 * notes the leave, and a pawn judged gone for good has its membership ended. JoinScopes reasons
 * tell purchases, sales and departures apart: leave and trade prefixes may push a scope, and their
 * finalizers pop it, so nested faction or status changes inside the call see that reason. Failures
 * are caught and logged once per key.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace SeldeTor
{
    // The faction and guest facts of a pawn before a move, with the former
    // caste captured while the old side still held them.
    struct JoinSnapshot
    {
        /// <summary>
        /// False in a default snapshot, which Before returns for an unwatched pawn or a failed
        /// read; After then returns at once.
        /// </summary>
        public bool valid;
        public Faction faction;
        public bool hasGuest;
        public GuestStatus status;
        public Faction host;
        /// <summary>
        /// Filled only for a Colonist or Slave side, since Capture returns null for any other side.
        /// </summary>
        public FormerCaste former;

        public static JoinSnapshot Of(Pawn pawn)
        {
            Pawn_GuestTracker guest = pawn.guest;
            return new JoinSnapshot
            {
                valid = true,
                faction = pawn.Faction,
                hasGuest = guest != null,
                status = guest != null ? guest.guestStatusInt : GuestStatus.Guest,
                host = guest?.HostFaction
            };
        }

        /// <summary>
        /// Classify reads the player faction when Side is read, so the stored facts are judged
        /// against the current player faction.
        /// </summary>
        public JoinSide Side => JoinDefaults.Classify(faction, hasGuest, status, host);
    }

    static class JoinHooks
    {
        /// <summary>
        /// Keys stay until ResetLogOnce clears them; the set is static, not part of any game.
        /// </summary>
        static readonly HashSet<string> logged = new HashSet<string>();

        public static void LogOnce(string where, Exception e)
        {
            try
            {
                // HashSet.Add returns false for a key already present, so each where string logs
                // only its first exception; the empty catch keeps logging from throwing out of a
                // hook.
                if (logged.Add(where))
                    Log.Error("[SeldeTor] " + where + " failed (logged once per game): " + e?.ToString());
            }
            catch
            {
            }
        }

        public static void ResetLogOnce()
        {
            logged.Clear();
        }

        internal static bool Watching(Pawn pawn)
        {
            // Scribe.mode must be Inactive, so faction and status changes made while a save is
            // loaded or written are ignored.
            return pawn != null && Current.Game != null && Scribe.mode == LoadSaveMode.Inactive
                && pawn.RaceProps != null && pawn.RaceProps.Humanlike;
        }

        public static JoinSnapshot Before(Pawn pawn)
        {
            JoinSnapshot snapshot;
            try
            {
                if (!Watching(pawn)) return default;
                snapshot = JoinSnapshot.Of(pawn);
            }
            catch (Exception e)
            {
                LogOnce("Join snapshot", e);
                return default;
            }
            // Capture runs before the patched method, while the old side still holds the pawn;
            // CaptureFormer has its own try, so a failure here leaves a valid snapshot with a null
            // former.
            snapshot.former = CaptureFormer(pawn, snapshot.Side);
            return snapshot;
        }

        public static FormerCaste CaptureFormer(Pawn pawn, JoinSide side)
        {
            try
            {
                return JoinDefaults.Capture(pawn, side);
            }
            catch (Exception e)
            {
                LogOnce("Former caste snapshot", e);
                return null;
            }
        }

        public static void After(Pawn pawn, JoinSnapshot before)
        {
            if (!before.valid) return;
            try
            {
                JoinSide from = before.Side;
                JoinSide to = JoinSnapshot.Of(pawn).Side;
                // An unchanged side needs nothing, for example a colonist set to the player
                // faction again.
                if (from == to) return;
                string reason = JoinScopes.ReasonFor(pawn);
                // Inside a departure, nested moves are ignored here; AfterLeaving pops its scope
                // and then compares against the snapshot taken before leaving.
                if (reason == JoinScopes.Leaving) return;
                // For a sale, the trade finalizer records the former caste through AfterSale, so
                // only the leave is noted here.
                if (reason == JoinScopes.Sold)
                {
                    if (to == JoinSide.None) JoinDefaults.NoteLeft(pawn);
                    return;
                }
                // NoteFormer uses before.former when its side matches and captures again
                // otherwise.
                if ((from == JoinSide.Colonist || from == JoinSide.Slave)
                    && (to == JoinSide.None || to == JoinSide.Prisoner))
                    JoinDefaults.NoteFormer(pawn, from, before.former);
                // Example: a recruited prisoner goes from Prisoner to Colonist with no scope, so
                // it is queued with "status". A move to None instead notes the leave, and the next
                // ApplyQueue ends the membership if the pawn is still off the player's side.
                if (to != JoinSide.None) JoinDefaults.Enqueue(pawn, reason ?? JoinDefaults.StatusFallback);
                else JoinDefaults.NoteLeft(pawn);
            }
            catch (Exception e) { LogOnce("Join check", e); }
        }

        public static LeaveState BeforeLeaving(Pawn pawn)
        {
            LeaveState state = default;
            state.pawn = pawn;
            JoinSnapshot before = Before(pawn);
            if (!before.valid) return state;
            try
            {
                // A pawn off the player's side with no membership has nothing to track;
                // state.before stays invalid, so AfterLeaving only pops.
                if (before.Side == JoinSide.None && GameComponent_SeldeTor.Instance?.MembershipOf(pawn) == null)
                    return state;
                state.before = before;
                // Read before the exit, because a teleporting pawn or one boarding a transporter
                // is not left for good.
                state.travelling = pawn.teleporting || InTransporter(pawn);
                // The token is the stack depth after the push; Pop(token) removes this scope and
                // any pushed above it.
                state.token = JoinScopes.Push(JoinScopes.Leaving, pawn);
            }
            catch (Exception e) { LogOnce("Leaving snapshot", e); }
            return state;
        }

        public static void AfterLeaving(LeaveState state)
        {
            // Popping first means After sees only outer reasons, not this Leaving scope; a default
            // token of 0 pops nothing.
            JoinScopes.Pop(state.token);
            if (!state.before.valid) return;
            Pawn pawn = state.pawn;
            try
            {
                JoinSide before = state.before.Side;
                JoinSide after = JoinDefaults.SideOf(pawn);
                // A pawn left as a world pawn whose side changed, or who still counts as prisoner
                // or slave of another faction, is gone. A player-faction colonist with an
                // unchanged side falls through to After, which returns on the equal sides.
                if (after != JoinSide.None && LeftForGood(pawn, state)
                    && (after != before || pawn.Faction != Faction.OfPlayer))
                {
                    // The former caste is recorded under the side held before leaving.
                    JoinDefaults.NoteGone(pawn, before, state.before.former);
                    return;
                }
                // Otherwise this is the ordinary before-and-after comparison.
                After(pawn, state.before);
            }
            catch (Exception e) { LogOnce("Leaving check", e); }
        }

        public static List<LeaveState> BeforeMapClosed(Map map)
        {
            return BeforePawnsLeave(map?.mapPawns?.AllPawns);
        }

        public static List<LeaveState> BeforePawnsLeave(IEnumerable<Pawn> pawns)
        {
            List<LeaveState> states = null;
            try
            {
                if (pawns == null || Current.Game == null) return null;
                foreach (Pawn pawn in pawns.ToList())
                {
                    LeaveState state = BeforeLeaving(pawn);
                    // Only tracked pawns are kept; the result stays null when none is.
                    if (state.before.valid) (states ??= new List<LeaveState>()).Add(state);
                }
            }
            catch (Exception e) { LogOnce("Closing map snapshot", e); }
            return states;
        }

        public static void AfterMapClosed(List<LeaveState> states)
        {
            if (states == null || states.Count == 0) return;
            // Each BeforeLeaving pushed a Leaving scope on top of the last, so popping the first
            // token clears all of them before any After runs. Each later Pop in AfterLeaving then
            // finds its token beyond the stack and returns.
            JoinScopes.Pop(states[0].token);
            foreach (LeaveState state in states)
                AfterLeaving(state);
        }

        static bool InTransporter(Pawn pawn)
        {
            // AnyParentIs checks the pawn's holders, so a pawn carried in an active or travelling
            // transporter counts.
            return ThingOwnerUtility.AnyParentIs<ActiveTransporterInfo>(pawn)
                || ThingOwnerUtility.AnyParentIs<TravellingTransporters>(pawn);
        }

        static bool LeftForGood(Pawn pawn, LeaveState state)
        {
            // Caravans, transporters and kidnapping hold pawns as world pawns without ending their
            // tie to the colony, so each is excluded.
            return !state.travelling && !pawn.Spawned && !pawn.Dead && pawn.IsWorldPawn()
                && !pawn.IsCaravanMember() && !InTransporter(pawn) && !pawn.IsKidnapped();
        }

        public static void AfterSale(Pawn pawn, JoinSide before, FormerCaste former)
        {
            try
            {
                // The former caste is recorded only when the trade actually moved the pawn off the
                // player's side.
                if (JoinDefaults.SideOf(pawn) == JoinSide.None)
                    JoinDefaults.NoteFormer(pawn, before, former);
            }
            catch (Exception e) { LogOnce("Sale check", e); }
        }
    }

    // Faction moves: the snapshot before and the side after are compared.
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.SetFaction), new Type[] { typeof(Faction), typeof(Pawn) })]
    static class Patch_Pawn_SetFaction
    {
        public static void Prefix(Pawn __instance, out JoinSnapshot __state)
        {
            // Harmony hands the out __state from the prefix to the postfix of the same call.
            __state = JoinHooks.Before(__instance);
        }

        public static void Postfix(Pawn __instance, JoinSnapshot __state)
        {
            JoinHooks.After(__instance, __state);
        }
    }

    // Guest status moves: prisoner and slave changes.
    [HarmonyPatch(typeof(Pawn_GuestTracker), nameof(Pawn_GuestTracker.SetGuestStatus))]
    static class Patch_GuestTracker_SetGuestStatus
    {
        /// <summary>
        /// ___pawn is Harmony's injection of the tracker's pawn field.
        /// </summary>
        public static void Prefix(Pawn ___pawn, out JoinSnapshot __state)
        {
            __state = JoinHooks.Before(___pawn);
        }

        public static void Postfix(Pawn ___pawn, JoinSnapshot __state)
        {
            JoinHooks.After(___pawn, __state);
        }
    }

    // Departures: a pawn leaving the map may be leaving the colony for good.
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.ExitMap))]
    static class Patch_Pawn_ExitMap
    {
        public static void Prefix(Pawn __instance, out LeaveState __state)
        {
            __state = JoinHooks.BeforeLeaving(__instance);
        }

        /// <summary>
        /// The finalizer runs even when ExitMap throws; returning __exception leaves that exception
        /// thrown unchanged.
        /// </summary>
        public static Exception Finalizer(Exception __exception, LeaveState __state)
        {
            JoinHooks.AfterLeaving(__state);
            return __exception;
        }
    }

    // Map close passes all of the map's pawns to the world.
    [HarmonyPatch(typeof(MapDeiniter), "PassPawnsToWorld")]
    static class Patch_MapDeiniter_PassPawnsToWorld
    {
        public static void Prefix(Map map, out List<LeaveState> __state)
        {
            __state = JoinHooks.BeforeMapClosed(map);
        }

        public static Exception Finalizer(Exception __exception, List<LeaveState> __state)
        {
            JoinHooks.AfterMapClosed(__state);
            return __exception;
        }
    }

    // Abandoning a gravship map passes its spawned pawns to the world - the
    // same leave check, the same finalizer discipline.
    [HarmonyPatch(typeof(GravshipUtility), nameof(GravshipUtility.AbandonMap))]
    static class Patch_GravshipUtility_AbandonMap
    {
        public static void Prefix(Map map, out List<LeaveState> __state)
        {
            // Only spawned pawns are checked here, unlike map close, which takes all of the map's
            // pawns.
            __state = JoinHooks.BeforePawnsLeave(map?.mapPawns?.AllPawnsSpawned);
        }

        public static Exception Finalizer(Exception __exception, List<LeaveState> __state)
        {
            JoinHooks.AfterMapClosed(__state);
            return __exception;
        }
    }

    // A purchase is tagged with its reason; a sale records the pawn's former
    // caste once the pawn has left the player's side.
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.PreTraded))]
    static class Patch_Pawn_PreTraded
    {
        public static void Prefix(Pawn __instance, TradeAction action, out TradeState __state)
        {
            __state = default;
            try
            {
                // The Bought scope names this pawn, so the faction change inside the trade is
                // queued with "bought", which RowFor turns into the bought slave or bought
                // colonist row.
                if (action == TradeAction.PlayerBuys) __state.token = JoinScopes.Push(JoinScopes.Bought, __instance);
                else if (action == TradeAction.PlayerSells && JoinHooks.Watching(__instance))
                {
                    __state.selling = true;
                    __state.side = JoinDefaults.SideOf(__instance);
                    // The side and former caste are read before the trade moves the pawn.
                    __state.former = JoinHooks.CaptureFormer(__instance, __state.side);
                    __state.token = JoinScopes.Push(JoinScopes.Sold, __instance);
                }
            }
            catch (Exception e) { JoinHooks.LogOnce("Trade scope", e); }
        }

        // Pop must run from the finalizer so an exception does not strand a
        // scope for the next move to inherit.
        public static Exception Finalizer(Exception __exception, Pawn __instance, TradeState __state)
        {
            try
            {
                JoinScopes.Pop(__state.token);
                // The sale check runs only when the trade finished without an exception.
                if (__state.selling && __exception == null) JoinHooks.AfterSale(__instance, __state.side, __state.former);
            }
            catch (Exception e) { JoinHooks.LogOnce("Trade scope", e); }
            return __exception;
        }
    }
}
