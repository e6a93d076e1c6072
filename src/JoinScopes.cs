using System.Collections.Generic;
using Verse;

namespace SeldeTor
{
    // Reasons pushed around the game's own moves (purchase, sale, leaving),
    // so the join check can tell what a faction or status change was.
    public static class JoinScopes
    {
        public const string Bought = "bought";
        public const string Sold = "sold";
        public const string Leaving = "leaving";

        struct Scope
        {
            public string reason;
            public Pawn pawn;
        }

        static readonly List<Scope> stack = new List<Scope>();

        public static int Depth => stack.Count;

        public static int Push(string reason, Pawn pawn = null)
        {
            stack.Add(new Scope { reason = reason, pawn = pawn });
            // The token is the new depth, which means it is always 1 or more.
            return stack.Count;
        }

        public static void Pop(int token)
        {
            if (token <= 0 || token > stack.Count) return;
            // Everything at or above the token is removed, so a scope stranded by an inner failure
            // goes away with its outer one. A stale or zero token does nothing.
            stack.RemoveRange(token - 1, stack.Count - token + 1);
        }

        // A scope naming a specific pawn only speaks for that pawn - never
        // paint an innocent move with somebody else's reason.
        public static string ReasonFor(Pawn pawn)
        {
            // Searched from the top, so the innermost applicable scope wins. A scope with no pawn
            // applies to every pawn.
            for (int i = stack.Count - 1; i >= 0; i--)
                if (stack[i].pawn == null || stack[i].pawn == pawn) return stack[i].reason;
            return null;
        }
    }
}
