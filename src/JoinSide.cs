/*
 * Lists the join sides, with None as the zero value unset fields take.
 */
namespace SeldeTor
{
    public enum JoinSide
    {
        None,
        Colonist,
        Slave,
        Prisoner
    }
}
