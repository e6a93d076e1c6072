/*
 * Records one pawn's caste, whether it was assigned automatically, a reason string and a game
 * tick, and saves all four with the game. The caste is saved by reference, and a null caste marks
 * the pawn as casteless.
 */
using Verse;

namespace SeldeTor
{
    /// <summary>
    /// One pawn's caste membership. <see cref="tick"/> is the assignment time.
    /// </summary>
    public class CasteMembership : IExposable
    {
        public Caste caste;
        public bool auto;
        public string reason;
        public int tick;

        public CasteMembership() { }

        public CasteMembership(Caste caste, bool auto, string reason, int tick)
        {
            this.caste = caste;
            this.auto = auto;
            this.reason = reason;
            this.tick = tick;
        }

        public bool Casteless => caste == null;

        public void ExposeData()
        {
            Scribe_References.Look(ref caste, "caste");
            Scribe_Values.Look(ref auto, "auto");
            Scribe_Values.Look(ref reason, "reason");
            Scribe_Values.Look(ref tick, "tick");
        }
    }
}
