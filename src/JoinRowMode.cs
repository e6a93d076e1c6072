/*
 * NoCaste is the zero value, so an unset mode reads as NoCaste.
 */
using RimWorld;
using Verse;

namespace SeldeTor
{
    public enum JoinRowMode
    {
        NoCaste,
        DefaultCaste,
        SpecificCaste
    }
}
