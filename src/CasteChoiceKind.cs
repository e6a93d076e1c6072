/*
 * Lists the five caste choice kinds; None is the zero default.
 */
using RimWorld;
using Verse;

namespace SeldeTor
{
    public enum CasteChoiceKind
    {
        None,
        Casteless,
        Caste,
        Reset,
        Edit
    }
}
