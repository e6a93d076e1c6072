/*
 * Holds the package ids of other mods as constants and tests whether one of them is loaded. Some
 * of the ids are grouped as managers of work priorities.
 */
namespace SeldeTor;

using Verse;

/// <summary>
/// The constants are compared through ModLister, so each must match the other mod's package id
/// exactly.
/// </summary>
public static class Compat
{
    // Package ids - what About.xml's <packageId> holds.
    public const string SolvitroSlaves = "solvitro.slaves";
    public const string SolvitroZones = "solvitro.zones";
    public const string BetterPawnControl = "VouLT.BetterPawnControl";
    public const string BetterPawnControlForked = "KyleMHB.BetterPawnControlForked";
    public const string Defaults1trickPwnyta = "defaults.1trickPwnyta";
    public const string AutomaticSlaveOutfit = "ben.automaticslaveoutfit";
    public const string PrisonerDefaults = "MSWS.PrisonerDefaults";
    public const string WorkTab = "Fluffy.WorkTab";
    public const string FreeWill = "freemapa.freewill";
    public const string FreeWillUnstable = "freemapa.freewill.unstable";
    public const string WorkManager = "LordKuper.WorkManager";
    public const string AutoPriorities = "LokiVKlokeNaAndoke.AutoPriorities";
    public const string WorkRoles = "mnmr.workroles";
    public const string WeaponsTab = "papercrane1001.WeaponsTab";

    /// <summary>
    /// A non-null result from ModLister.GetActiveModWithIdentifier means a mod with that package id
    /// is active in the current mod list.
    /// </summary>
    public static bool IsActive(string packageId) => ModLister.GetActiveModWithIdentifier(packageId, true) != null;

    // Mods that manage work priorities.
    public static readonly string[] WorkManagers =
    [
        WorkTab, FreeWill, FreeWillUnstable, WorkManager, AutoPriorities, WorkRoles,
    ];
}
