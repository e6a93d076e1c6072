using Verse;

namespace SeldeTor
{
    /// <summary>One row of the default join rules: when a pawn gets this reason, assign it that caste.</summary>
    public class JoinRow : IExposable
    {
        public string reason;
        public JoinRowMode mode;
        public Caste caste;

        public JoinRow() { }

        public JoinRow(string reason) { this.reason = reason; }

        public void ExposeData()
        {
            Scribe_Values.Look(ref reason, "reason");
            // Rows saved without a mode load as NoCaste.
            Scribe_Values.Look(ref mode, "mode", JoinRowMode.NoCaste);
            // Saved by reference; a deleted caste loads as null.
            Scribe_References.Look(ref caste, "caste");
        }
    }
}
