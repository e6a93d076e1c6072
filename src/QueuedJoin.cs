/*
 * Holds a pawn waiting for automatic caste assignment, with its reason and tick. ExposeData saves
 * only pawn, reason and tick, so after loading, seen is null and seenKnown is false.
 */
using Verse;

namespace SeldeTor
{
    /// <summary>
    /// A pawn to be auto-assigned at the next safe point.
    /// </summary>
    public class QueuedJoin : IExposable
    {
        public Pawn pawn;
        public string reason;
        public int tick;
        public CasteMembership seen;
        public bool seenKnown;
        public QueuedJoin() { }

        public QueuedJoin(Pawn pawn, string reason, int tick)
        {
            this.pawn = pawn;
            this.reason = reason;
            this.tick = tick;
        }

        public void ExposeData()
        {
            Scribe_References.Look(ref pawn, "pawn");
            Scribe_Values.Look(ref reason, "reason");
            Scribe_Values.Look(ref tick, "tick");
        }
    }
}
