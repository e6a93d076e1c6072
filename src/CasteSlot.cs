/*
 * Names the eight caste slots; WorkSlot checks Work through caste.IsManaged.
 */
namespace SeldeTor
{
    public enum CasteSlot
    {
        Apparel,
        Food,
        Drug,
        Reading,
        MedCare,
        Schedule,
        Work,
        Loadout
    }
}
