/*
 * Holds two plain structs for leave and trade data, each with an int token; assigning one copies
 * all its fields.
 */
using Verse;

namespace SeldeTor
{
    internal struct LeaveState
    {
        public Pawn pawn;
        public int token;
        public JoinSnapshot before;
        public bool travelling;
    }

    internal struct TradeState
    {
        public int token;
        public bool selling;
        public JoinSide side;
        public FormerCaste former;
    }
}
