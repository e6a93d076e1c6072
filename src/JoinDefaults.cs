using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace SeldeTor
{
    // Join defaults: a pawn that moves onto the player's side is queued, and
    // on the next apply receives either its former caste or the caste the
    // matching row names.
    public static class JoinDefaults
    {
        // The reason used when no hook named a more specific one.
        public const string StatusFallback = "status";

        static GameComponent_SeldeTor Comp => GameComponent_SeldeTor.Instance;

        static int Now => Find.TickManager?.TicksGame ?? 0;

        // The master switch and the feature toggle.
        public static bool Active => SeldeTorMod.Enabled
                                     && (SeldeTorMod.Settings == null || SeldeTorMod.Settings.enableJoinDefaults);

        // Read live - never captured in a snapshot.
        static bool ReturnToPrevious => SeldeTorMod.Settings == null
                                        || SeldeTorMod.Settings.returnToPreviousCaste;

        static int FormerCasteDays => SeldeTorMod.Settings?.formerCasteDays ?? 60;

        // ---- the fact of a join, and the options around it ----

        public static JoinSide SideOf(Pawn pawn)
        {
            if (pawn == null) return JoinSide.None;
            Pawn_GuestTracker guest = pawn.guest;
            return Classify(pawn.Faction, guest != null,
                guest != null ? guest.guestStatusInt : GuestStatus.Guest,
                guest != null ? guest.HostFaction : null);
        }

        // Pure arithmetic over the facts a pawn shows. A prisoner is a guest
        // whose status is prisoner and whose host is the player's.
        internal static JoinSide Classify(Faction faction, bool hasGuest,
            GuestStatus status, Faction host)
        {
            Faction playerFaction = Faction.OfPlayerSilentFail;
            if (playerFaction == null) return JoinSide.None;
            // The host has to be the player, so a prisoner held by another faction counts as None.
            bool prisoner = hasGuest && status == GuestStatus.Prisoner && host == playerFaction;
            if (faction == playerFaction)
            {
                // Slave status outranks prisoner for a pawn already in the player's faction.
                if (hasGuest && status == GuestStatus.Slave) return JoinSide.Slave;
                return prisoner ? JoinSide.Prisoner : JoinSide.Colonist;
            }
            return prisoner ? JoinSide.Prisoner : JoinSide.None;
        }

        public static bool Eligible(Pawn pawn)
        {
            return pawn != null && pawn.RaceProps != null && pawn.RaceProps.Humanlike
                && !pawn.DevelopmentalStage.Baby() && !QuestUtility.IsQuestLodger(pawn)
                && !CasteUtility.IsMutantWithoutDef(pawn) && !CasteUtility.PoliciesDisabled(pawn);
        }

        // True for any reason other than the fallback.
        public static bool IsSpecific(string reason)
        {
            return !reason.NullOrEmpty() && reason != StatusFallback;
        }

        // ---- the reason actually applied ----

        public static string RowFor(string reason, Pawn pawn)
        {
            JoinSide side = SideOf(pawn);
            // A purchase that ends up neither slave nor colonist falls through to the side's own
            // row.
            if (reason == "bought")
            {
                if (side == JoinSide.Slave) return "boughtSlave";
                if (side == JoinSide.Colonist) return "boughtColonist";
            }
            else if (JoinReason.IsRow(reason)) return reason;
            switch (side)
            {
                case JoinSide.Colonist: return "newColonist";
                case JoinSide.Slave: return "newSlave";
                case JoinSide.Prisoner: return "newPrisoner";
                default: return null;
            }
        }

        // ---- previous caste: remember on leave, restore on a free rejoin ----

        public static bool FormerExpired(FormerCaste record, int now)
        {
            // For example, with the default 60 days a record stamped at tick 0 expires after tick
            // 60 * TicksPerDay. A missing record counts as expired.
            return record == null || now - record.tick > FormerCasteDays * GenDate.TicksPerDay;
        }

        // Built while the previous side still holds the pawn.
        internal static FormerCaste Capture(Pawn pawn, JoinSide side)
        {
            if (side != JoinSide.Colonist && side != JoinSide.Slave) return null;
            GameComponent_SeldeTor comp = Comp;
            var membership = comp?.MembershipOf(pawn);
            // A membership whose caste was deleted is not remembered, so no record points at a
            // missing caste id.
            if (membership == null || (membership.caste != null && !comp.HasCaste(membership.caste))) return null;
            // Casteless records keep id -1 and are told apart by the flag, never by the id.
            var record = new FormerCaste(membership.caste?.id ?? -1, side, membership.auto, Now) { casteless = membership.caste == null };
            CasteUtility.Snapshot(pawn, membership.caste, record);
            return record;
        }

        internal static void NoteFormer(Pawn pawn, JoinSide side, FormerCaste captured = null)
        {
            if (side != JoinSide.Colonist && side != JoinSide.Slave) return;
            GameComponent_SeldeTor comp = Comp;
            if (comp == null || pawn == null) return;
            // A snapshot taken on a different side is thrown away and a fresh one is captured,
            // because the record has to match the side the pawn left.
            FormerCaste record = captured != null && captured.side == side ? captured : Capture(pawn, side);
            if (record == null) return;
            // The tick is stamped at the moment of leaving, not at capture, so expiry counts from
            // the departure.
            record.tick = Now;
            comp.SetFormer(pawn, record);
        }

        // A record that is still fresh, matches the pawn's current side and
        // names a caste that still exists.
        public static FormerCaste UsableFormer(Pawn pawn)
        {
            if (!ReturnToPrevious || pawn == null) return null;
            GameComponent_SeldeTor comp = Comp;
            FormerCaste record = comp?.FormerOf(pawn);
            if (record == null || FormerExpired(record, Now)) return null;
            JoinSide side = SideOf(pawn);
            if (side != JoinSide.Colonist && side != JoinSide.Slave) return null;
            if (record.side != side) return null;
            if (!record.casteless && comp.CasteById(record.casteId) == null) return null;
            return record;
        }

        // The former caste a rejoin would restore.
        public static Caste PreviousCasteFor(Pawn pawn)
        {
            FormerCaste record = UsableFormer(pawn);
            return record != null && !record.casteless ? Comp.CasteById(record.casteId) : null;
        }

        // ---- the queue ----

        public static QueuedJoin QueuedFor(Pawn pawn)
        {
            GameComponent_SeldeTor comp = Comp;
            if (comp == null || pawn == null) return null;
            IList<QueuedJoin> q = comp.JoinQueue;
            for (int i = 0; i < q.Count; i++)
                if (q[i] != null && q[i].pawn == pawn) return q[i];
            return null;
        }

        public static bool IsQueued(Pawn pawn) => QueuedFor(pawn) != null;

        // True when the next apply would land this pawn in a different
        // caste.
        public static bool WillChange(Pawn pawn)
        {
            QueuedJoin q = QueuedFor(pawn);
            GameComponent_SeldeTor comp = Comp;
            if (q == null || comp == null || !Active || !Eligible(pawn) || !CasteUtility.IsPlayerSide(pawn)) return false;
            var m = comp.MembershipOf(pawn);
            if (HandPickedSince(m, q)) return false;
            FormerCaste record = UsableFormer(pawn);
            if (record != null)
            {
                // When the record is casteless, a change happens if the pawn has any membership
                // with a caste, or has none at all; otherwise the caste ids are compared.
                return record.casteless
                    ? m == null || m.caste != null
                    : m?.caste == null || m.caste.id != record.casteId;
            }
            string row = RowFor(q.reason, pawn);
            if (row == null) return false;
            if (comp.ResolveRow(row) != null) return true;
            return m?.caste != null && m.auto;
        }

        // A hand-picked membership made after the entry was queued is left
        // alone.
        static bool HandPickedSince(CasteMembership m, QueuedJoin q)
        {
            // Auto memberships and the ones this code writes itself (a deleted caste, a restored
            // former caste) never count as a hand pick.
            if (m == null || m.auto || m.reason == "casteDeleted" || m.reason == "previousCaste") return false;
            // When the membership seen at enqueue time is known, any different membership counts
            // as a hand pick; otherwise a membership stamped at or after the queue tick does.
            return q.seenKnown ? m != q.seen : m.tick >= q.tick;
        }

        // A specific new reason replaces the pending one; the fallback only
        // replaces another fallback.
        public static void Enqueue(Pawn pawn, string reason)
        {
            if (!Active || pawn == null) return;
            GameComponent_SeldeTor comp = Comp;
            if (comp == null || GameComponent_SeldeTor.IsGone(pawn) || !Eligible(pawn)) return;
            if (reason.NullOrEmpty()) reason = StatusFallback;
            // A pawn that rejoins before the next apply cancels its pending membership ending.
            comp.LeftPawns.Remove(pawn);
            int now = Now;
            QueuedJoin q = QueuedFor(pawn);
            if (q == null)
            {
                q = new QueuedJoin(pawn, reason, now);
                comp.JoinQueue.Add(q);
            }
            else
            {
                // For example, a queued "bought" followed by "status" stays "bought", while
                // "status" followed by "bought" becomes "bought".
                if (IsSpecific(reason) || !IsSpecific(q.reason)) q.reason = reason;
                // The tick only moves forward, so a re-enqueue pushes the apply to a later tick.
                if (now > q.tick) q.tick = now;
            }
            // The membership seen at this point is the baseline HandPickedSince compares against.
            q.seen = comp.MembershipOf(pawn);
            q.seenKnown = true;
        }

        internal static void NoteLeft(Pawn pawn)
        {
            if (pawn != null) Comp?.LeftPawns.Add(pawn);
        }

        // A pawn gone for good: the former caste is recorded, any queued
        // entry and leaving note are dropped, and the membership ends.
        internal static void NoteGone(Pawn pawn, JoinSide side, FormerCaste captured)
        {
            GameComponent_SeldeTor comp = Comp;
            if (comp == null || pawn == null) return;
            NoteFormer(pawn, side, captured);
            comp.JoinQueue.RemoveAll(q => q != null && q.pawn == pawn);
            comp.LeftPawns.Remove(pawn);
            CasteManager.EndMembership(pawn);
        }

        // ---- applying ----

        public static void ApplyQueue()
        {
            GameComponent_SeldeTor comp = Comp;
            if (comp == null || Find.TickManager == null) return;
            // Memberships of pawns who left end first, so a caste an apply leaves behind is not
            // counted against a pawn who already left.
            EndLeftMemberships(comp);
            List<QueuedJoin> q = comp.JoinQueue;
            if (q.Count == 0) return;
            int now = Now;
            List<QueuedJoin> ready = null;
            foreach (QueuedJoin entry in q)
                if (entry == null || entry.tick < now) (ready ??= new List<QueuedJoin>()).Add(entry);
            if (ready == null) return;
            // Ready entries leave the queue before any are applied, so an exception in one apply
            // cannot make the entry run again on the next pass.
            q.RemoveAll(entry => entry == null || entry.tick < now);
            Dictionary<Caste, List<Pawn>> joined = null;
            foreach (QueuedJoin entry in ready)
            {
                if (entry == null) continue;
                try
                {
                    Caste applied = ApplyOne(comp, entry);
                    if (applied != null)
                    {
                        joined ??= new Dictionary<Caste, List<Pawn>>();
                        if (!joined.TryGetValue(applied, out List<Pawn> pawns)) joined[applied] = pawns = new List<Pawn>();
                        pawns.Add(entry.pawn);
                    }
                }
                catch (Exception e) { JoinHooks.LogOnce("Applying a join", e); }
            }
            if (joined != null) SendMessages(joined);
        }

        // The applied caste, or null.
        static Caste ApplyOne(GameComponent_SeldeTor comp, QueuedJoin q)
        {
            Pawn pawn = q.pawn;
            if (GameComponent_SeldeTor.IsGone(pawn) || pawn.Dead || pawn.Destroyed) return null;
            // A pawn that left the player's side after it was queued loses its membership and does
            // not join anything.
            if (!CasteUtility.IsPlayerSide(pawn)) { CasteManager.EndMembership(pawn); return null; }
            if (!Active || !Eligible(pawn)) return null;
            var membership = comp.MembershipOf(pawn);
            if (HandPickedSince(membership, q)) return null;
            FormerCaste record = UsableFormer(pawn);
            if (record != null)
            {
                // The record is used once. A later rejoin goes through the row instead of
                // restoring the same former caste again.
                comp.RemoveFormer(pawn);
                return Restore(comp, pawn, record, membership);
            }
            string row = RowFor(q.reason, pawn);
            if (row == null) return null;
            Caste target = comp.ResolveRow(row);
            // Only an auto membership is pulled along by the row. A membership with no caste, or a
            // hand-picked one, is left as it stands.
            bool draggingAuto = membership?.caste != null && membership.auto;
            if (target != null)
            {
                // Only an auto caste's own slots drag behind it; a hand
                // pick's deliberate overrides stand on a caste change.
                if (draggingAuto && membership.caste != target) RevertSlots(pawn, membership.caste, target);
                return CasteManager.Assign(pawn, target, true, row) ? target : null;
            }
            // Nothing wants the caste any more: an auto caste is withdrawn
            // and its slots revert; a hand pick stays put.
            if (draggingAuto) LeaveCaste(pawn, membership.caste);
            return null;
        }

        // Restores the former caste and the answers recorded with it.
        static Caste Restore(GameComponent_SeldeTor comp, Pawn pawn, FormerCaste record, CasteMembership membership)
        {
            if (!CasteUtility.CanBeMember(pawn)) return null;
            Caste target = record.casteless ? null : comp.CasteById(record.casteId);
            Caste from = membership?.caste;
            comp.SetMembership(pawn, new CasteMembership(target, record.auto, "previousCaste", Now));
            // Slots are reverted from the caste being left only when that caste differs from the
            // one restored.
            CasteUtility.Restore(pawn, target, from == target ? null : from, record);
            // A restore into the same caste, or into no caste, sends no join message.
            return target != null && target != from ? target : null;
        }

        // An automatic caste losing this pawn: withdraw membership and return
        // the caste's own slots to defaults.
        static void LeaveCaste(Pawn pawn, Caste caste)
        {
            CasteManager.EndMembership(pawn);
            RevertSlots(pawn, caste, null);
        }

        // Slots the old caste managed and the new one does not go back to
        // their defaults, but only where the pawn still wears the old
        // caste's value.
        static void RevertSlots(Pawn pawn, Caste from, Caste to)
        {
            if (from == null || !SeldeTorMod.Enabled
                || (SeldeTorMod.Settings != null && !SeldeTorMod.Settings.revertOnLeave)) return;
            foreach (CasteSlot slot in CasteUtility.PolicySlots)
            {
                if (!from.IsManaged(slot)) continue;
                if (to != null && to.IsManaged(slot)) continue;
                if (!CasteUtility.CanUse(pawn, slot)
                    || !CasteUtility.SameValue(CasteUtility.CurrentValue(pawn, slot), from.GetSlot(slot))) continue;
                if (slot == CasteSlot.MedCare)
                {
                    pawn.playerSettings.ResetMedicalCare();
                }
                else
                {
                    object value = DatabaseDefault(slot);
                    // A missing database yields null, and the slot is then left untouched.
                    if (value != null) CasteUtility.WriteSlot(pawn, slot, value);
                }
            }
        }

        // The value a fresh pawn owns afresh for one slot, from the same
        // game databases pawn creation assigns from.
        static object DatabaseDefault(CasteSlot slot)
        {
            Game game = Current.Game;
            switch (slot)
            {
                case CasteSlot.Apparel: return game?.outfitDatabase?.DefaultOutfit();
                case CasteSlot.Food: return game?.foodRestrictionDatabase?.DefaultFoodRestriction();
                case CasteSlot.Drug: return game?.drugPolicyDatabase?.DefaultDrugPolicy();
                case CasteSlot.Reading: return game?.readingPolicyDatabase?.DefaultReadingPolicy();
                default: return null;
            }
        }

        // Pending membership endings run before the queue is read. A pawn
        // back on the player's side by then keeps their membership.
        static void EndLeftMemberships(GameComponent_SeldeTor comp)
        {
            HashSet<Pawn> left = comp.LeftPawns;
            if (left.Count == 0) return;
            List<Pawn> pending = left.ToList();
            left.Clear();
            foreach (Pawn pawn in pending)
            {
                // A pawn back on the player's side, dead or gone keeps its membership here.
                try { if (!GameComponent_SeldeTor.IsGone(pawn) && !pawn.Dead && !CasteUtility.IsPlayerSide(pawn)) CasteManager.EndMembership(pawn); }
                catch (Exception e) { JoinHooks.LogOnce("Ending a membership", e); }
            }
        }

        static void SendMessages(Dictionary<Caste, List<Pawn>> joined)
        {
            if (SeldeTorMod.Settings != null && !SeldeTorMod.Settings.joinMessages) return;
            foreach (KeyValuePair<Caste, List<Pawn>> pair in joined)
            {
                List<Pawn> pawns = pair.Value;
                string text = MessageText(pair.Key, pawns);
                if (!text.NullOrEmpty())
                    Messages.Message(text, new LookTargets(pawns), MessageTypeDefOf.NeutralEvent, historical: false);
            }
        }

        // One notification per caste, naming every pawn that joined it.
        public static string MessageText(Caste caste, List<Pawn> pawns)
        {
            if (caste == null || pawns == null || pawns.Count == 0) return null;
            if (pawns.Count == 1)
                return "SeldeTor_JoinedCaste".Translate(pawns[0].Named("PAWN"), caste.label.Named("CASTE"));
            // For example, three pawns give one message with COUNT 3 and a comma list of their
            // short labels.
            string names = pawns.Select(p => p.LabelShort).ToCommaList(true);
            return "SeldeTor_JoinedCasteMany".Translate(pawns.Count.Named("COUNT"), caste.label.Named("CASTE"), names.Named("PAWNS"));
        }
    }
}
