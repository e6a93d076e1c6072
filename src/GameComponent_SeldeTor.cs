/*
 * Holds all caste state for the current game: the caste list, each pawn's membership, join rows,
 * queued joins, former-caste records and one-time flags. Other code reaches it through Instance
 * and changes it through the internal raw setters, which skip validation. Every tick it applies
 * the join queue, and every SweepInterval ticks it sweeps memberships. Saving purges dead entries
 * before writing. Loading runs EnsureState, then Purge and CheckSlots, so later readers can rely
 * on non-null containers and caste references that point into the list.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace SeldeTor;

/// <summary>
/// The game-wide registry: castes, each pawn's membership, the reason table, auto-join queue, former
/// castes, and the one-time seeding flags.
/// </summary>
public class GameComponent_SeldeTor : GameComponent
{
    // Cleanup is a full pawn-list sweep, so it runs well off the per-tick path.
    public const int SweepInterval = 2500;

    // Cached lookup for Instance; weak so an old game can be collected.
    private static readonly WeakReference<GameComponent_SeldeTor> cached = new(null);
    /// <summary>
    /// The game is cached next to the component so a component left over from an earlier game is
    /// never returned; a cache hit needs both targets alive and the cached game to be Current.Game.
    /// </summary>
    private static readonly WeakReference<Game> cachedGame = new(null);

    /// <summary>
    /// Owns the caste objects; defaultCaste, join rows and memberships only refer to entries of
    /// this list.
    /// </summary>
    private List<Caste> castes = [];
    /// <summary>
    /// Only ever raised in this file, by TakeNextId and EnsureState, so ids are not handed out
    /// twice.
    /// </summary>
    private int nextCasteId = 1;
    private Caste defaultCaste;
    /// <summary>
    /// Keyed by pawn reference; after EnsureState a value can hold a null caste, which means
    /// registered but casteless.
    /// </summary>
    private Dictionary<Pawn, CasteMembership> memberships = [];
    private List<JoinRow> joinRows = [];
    private List<QueuedJoin> joinQueue = [];
    /// <summary>
    /// Entries are dropped by PruneFormerCastes when expired, and by RemoveFormerCastesOf when
    /// their caste id is named.
    /// </summary>
    private Dictionary<string, FormerCaste> formerCastes = [];
    private bool firstLoadMessageShown;
    private bool starterCastesSeeded;
    private bool slaveCasteOwed;
    /// <summary>
    /// Holds lowercased package ids, so the warning checks ignore case.
    /// </summary>
    private List<string> overlapWarned = [];
    /// <summary>
    /// Scratch lists that Scribe_Collections needs to save and load the two dictionaries; they are
    /// not read elsewhere.
    /// </summary>
    private List<Pawn> membershipKeys;
    private List<CasteMembership> membershipValues;
    private List<string> formerKeys;
    private List<FormerCaste> formerValues;

    // Pawns that left the faction but are not yet swept. Not saved.
    private readonly HashSet<Pawn> leftPawns = [];

    /// <summary>
    /// Creates a row for every JoinReason.Rows entry, so the standard reasons exist before any load
    /// or lookup.
    /// </summary>
    public GameComponent_SeldeTor()
    {
        EnsureRows();
    }

    /// <summary>
    /// The game constructor also resets WeaponsTab, so each new or loaded game starts from that
    /// tab's reset state.
    /// </summary>
    public GameComponent_SeldeTor(Game game) : this()
    {
        WeaponsTab.ResetForGame();
    }

    public static GameComponent_SeldeTor Instance
    {
        get
        {
            // No game means no component, and the cache is left untouched.
            Game game = Current.Game;
            if (game == null)
            {
                return null;
            }

            if (cachedGame.TryGetTarget(out Game cachedInGame) && ReferenceEquals(cachedInGame, game) &&
                cached.TryGetTarget(out GameComponent_SeldeTor component) && component != null)
            {
                return component;
            }

            // On a cache miss, asks the game directly and caches only a non-null result, so the
            // next call can take the fast path.
            component = game.GetComponent<GameComponent_SeldeTor>();
            if (component != null)
            {
                Remember(component, game);
            }

            return component;
        }
    }

    private static void Remember(GameComponent_SeldeTor comp, Game game)
    {
        cached.SetTarget(comp);
        cachedGame.SetTarget(game);
    }

    public List<Caste> Castes => castes;
    public Caste DefaultCaste => defaultCaste;
    public IReadOnlyDictionary<Pawn, CasteMembership> Memberships => memberships;
    public IReadOnlyList<JoinRow> JoinRows => joinRows;
    public List<QueuedJoin> JoinQueue => joinQueue;
    public IReadOnlyDictionary<string, FormerCaste> FormerCastes => formerCastes;
    internal HashSet<Pawn> LeftPawns => leftPawns;
    public int NextCasteId => nextCasteId;
    public bool FirstLoadMessageShown => firstLoadMessageShown;
    public bool StarterCastesSeeded => starterCastesSeeded;
    public bool SlaveCasteOwed => slaveCasteOwed;

    /// <summary>
    /// Null for a null pawn or for a pawn with no entry.
    /// </summary>
    public CasteMembership MembershipOf(Pawn pawn)
    {
        if (pawn == null)
        {
            return null;
        }

        memberships.TryGetValue(pawn, out CasteMembership membership);
        return membership;
    }

    public Caste CasteOf(Pawn pawn)
    {
        return MembershipOf(pawn)?.caste;
    }

    /// <summary>
    /// Scans every membership and returns a new list, which is empty for a null caste; the cost
    /// grows with the number of registered pawns.
    /// </summary>
    public List<Pawn> MembersOf(Caste caste)
    {
        var result = new List<Pawn>();
        if (caste == null)
        {
            return result;
        }

        foreach (KeyValuePair<Pawn, CasteMembership> pair in memberships)
        {
            if (pair.Key != null && pair.Value != null && ReferenceEquals(pair.Value.caste, caste))
            {
                result.Add(pair.Key);
            }
        }

        return result;
    }

    public bool HasCaste(Caste caste)
    {
        return caste != null && castes.Contains(caste);
    }

    public Caste CasteById(int id)
    {
        // Linear search by id; null when no caste in the list has it.
        for (int i = 0; i < castes.Count; i++)
        {
            if (castes[i] != null && castes[i].id == id)
            {
                return castes[i];
            }
        }

        return null;
    }

    public FormerCaste FormerOf(Pawn pawn)
    {
        if (pawn == null)
        {
            return null;
        }

        formerCastes.TryGetValue(pawn.ThingID, out FormerCaste record);
        return record;
    }

    /// <summary>Row for a reason key, created when missing.</summary>
    public JoinRow GetRow(string reason)
    {
        // Compares reasons by string equality. A reason not yet present gets a new row with
        // default settings, and that row is added to joinRows and saved.
        for (int i = 0; i < joinRows.Count; i++)
        {
            if (joinRows[i].reason == reason)
            {
                return joinRows[i];
            }
        }

        JoinRow row = new(reason);
        joinRows.Add(row);
        return row;
    }

    /// <summary>Caste for a pawn joining with this reason, or null for no caste.</summary>
    public Caste ResolveRow(string reason)
    {
        // Goes through GetRow, so an unknown reason also adds a row. For example, a SpecificCaste
        // row whose caste was removed fails HasCaste and resolves to null instead of the removed
        // caste.
        JoinRow row = GetRow(reason);
        return row.mode switch
        {
            JoinRowMode.DefaultCaste => !HasCaste(defaultCaste) ? null : defaultCaste,
            JoinRowMode.SpecificCaste => !HasCaste(row.caste) ? null : row.caste,
            _ => null,
        };
    }

    public bool OverlapWarned(string packageId)
    {
        return overlapWarned.Contains(packageId.ToLowerInvariant());
    }

    internal void MarkOverlapWarned(string packageId)
    {
        string key = packageId.ToLowerInvariant();
        if (!overlapWarned.Contains(key))
        {
            overlapWarned.Add(key);
        }
    }

    /// <summary>
    /// Starts above the highest id in use even if the counter fell behind. With ids 3 and 7 and
    /// nextCasteId 5, the counter is raised to 8, 8 is returned and 9 is kept.
    /// </summary>
    internal int TakeNextId()
    {
        int highest = 0;
        foreach (Caste caste in castes)
        {
            if (caste != null && caste.id > highest)
            {
                highest = caste.id;
            }
        }

        if (nextCasteId <= highest)
        {
            nextCasteId = highest + 1;
        }

        return nextCasteId++;
    }

    internal void AddCaste(Caste caste)
    {
        castes.Add(caste);
    }

    internal void RemoveCaste(Caste caste)
    {
        castes.Remove(caste);
    }

    // Raw setters skip the checks CasteManager applies.
    internal void SetDefaultRaw(Caste caste)
    {
        defaultCaste = caste;
    }

    /// <summary>
    /// Replaces any earlier membership the pawn had.
    /// </summary>
    internal void SetMembership(Pawn pawn, CasteMembership membership)
    {
        memberships[pawn] = membership;
    }

    internal bool RemoveMembership(Pawn pawn)
    {
        return pawn != null && memberships.Remove(pawn);
    }

    /// <summary>
    /// The caste is kept only in SpecificCaste mode; every other mode clears it, so a row never
    /// carries a stale caste.
    /// </summary>
    internal void SetRowRaw(string reason, JoinRowMode mode, Caste caste = null)
    {
        JoinRow row = GetRow(reason);
        row.mode = mode;
        row.caste = mode == JoinRowMode.SpecificCaste ? caste : null;
    }

    /// <summary>
    /// Ignored if either argument is null; otherwise replaces any earlier record for the same
    /// ThingID.
    /// </summary>
    internal void SetFormer(Pawn pawn, FormerCaste record)
    {
        if (pawn != null && record != null)
        {
            formerCastes[pawn.ThingID] = record;
        }
    }

    internal bool RemoveFormer(Pawn pawn)
    {
        return pawn != null && formerCastes.Remove(pawn.ThingID);
    }

    internal void MarkStarterCastesSeeded()
    {
        starterCastesSeeded = true;
    }

    internal void SetSlaveCasteOwed(bool owed)
    {
        slaveCasteOwed = owed;
    }

    internal void MarkFirstLoadMessageShown()
    {
        firstLoadMessageShown = true;
    }

    /// <summary>Drop dead entries. Returns count removed.</summary>
    public int Purge()
    {
        // The total counts removed memberships, removed queue entries and pruned former-caste
        // records together.
        var removed = 0;
        // Collect first: we cannot remove entries while enumerating a dictionary.
        List<Pawn> gone = null;
        foreach (KeyValuePair<Pawn, CasteMembership> pair in memberships)
        {
            if (IsGone(pair.Key) || pair.Value == null)
            {
                (gone ??= []).Add(pair.Key);
            }
        }

        if (gone != null)
        {
            foreach (Pawn pawn in gone)
            {
                if (memberships.Remove(pawn))
                {
                    removed++;
                }
            }
        }

        // Queue entries are dropped when they are null or their pawn is gone, using the same
        // IsGone test as memberships.
        removed += joinQueue.RemoveAll(q => q == null || IsGone(q.pawn));
        removed += PruneFormerCastes();
        return removed;
    }

    /// <summary>Drops invalid rows, rows of deleted castes and expired records.</summary>
    public int PruneFormerCastes()
    {
        // With no TickManager, now is 0 when expiry is checked.
        int now = Find.TickManager?.TicksGame ?? 0;
        List<string> keys = null;
        foreach (KeyValuePair<string, FormerCaste> pair in formerCastes)
        {
            // Because && binds tighter than ||, a casteless record is never dropped for its
            // casteId; it is dropped only for an empty key, a null value or expiry.
            if (pair.Key.NullOrEmpty() || pair.Value == null ||
                !pair.Value.casteless && CasteById(pair.Value.casteId) == null ||
                JoinDefaults.FormerExpired(pair.Value, now))
            {
                (keys ??= []).Add(pair.Key);
            }
        }

        if (keys == null)
        {
            return 0;
        }

        foreach (string key in keys)
        {
            formerCastes.Remove(key);
        }

        return keys.Count;
    }

    /// <summary>
    /// Removes every record pointing at this caste id; casteless records never match.
    /// </summary>
    internal int RemoveFormerCastesOf(int casteId)
    {
        List<string> keys = null;
        foreach (KeyValuePair<string, FormerCaste> pair in formerCastes)
        {
            if (pair.Value != null && !pair.Value.casteless && pair.Value.casteId == casteId)
            {
                (keys ??= []).Add(pair.Key);
            }
        }

        if (keys == null)
        {
            return 0;
        }

        foreach (string key in keys)
        {
            formerCastes.Remove(key);
        }

        return keys.Count;
    }

    /// <summary>
    /// Possible results: null or discarded is gone; not destroyed is kept; destroyed but alive is
    /// gone; destroyed and dead is gone only with no corpse and not a world pawn.
    /// </summary>
    public static bool IsGone(Pawn pawn)
    {
        if (pawn == null || pawn.Discarded)
        {
            return true;
        }

        if (!pawn.Destroyed)
        {
            return false;
        }

        if (!pawn.Dead)
        {
            return true;
        }

        // A destroyed dead pawn with no corpse is gone, unless it is a world pawn.
        return pawn.Corpse == null && !WorldPawnsUtility.IsWorldPawn(pawn);
    }

    /// <summary>Full pawn-list cleanup. Returns the number of memberships ended.</summary>
    public int Sweep()
    {
        // Purge runs first so the player-side check does not look at dead entries.
        Purge();
        List<Pawn> strays = null;
        foreach (Pawn pawn in memberships.Keys)
        {
            // Pawns collected here are ended after the loop, so memberships is not enumerated
            // while EndMembership runs.
            if (!CasteUtility.IsPlayerSide(pawn))
            {
                (strays ??= []).Add(pawn);
            }
        }

        if (strays == null)
        {
            return 0;
        }

        foreach (Pawn pawn in strays)
        {
            CasteManager.EndMembership(pawn);
        }

        return strays.Count;
    }

    /// <summary>
    /// Static, so the flag is shared across games; FinalizeInit clears it for each game.
    /// </summary>
    private static bool tickErrorLogged;

    public override void GameComponentTick()
    {
        try
        {
            // The queue is applied on every tick; the sweep runs only on ticks that are exact
            // multiples of SweepInterval.
            JoinDefaults.ApplyQueue();

            if (Find.TickManager.TicksGame % SweepInterval == 0)
            {
                Sweep();
            }
        }
        catch (Exception ex)
        {
            // Runs every tick; a broken path here would spam the log instead of breaking anything else.
            if (!tickErrorLogged)
            {
                tickErrorLogged = true;
                Log.Error("[SeldeTor] Tick failed (logged once per game): " + ex);
            }
        }
    }

    public override void FinalizeInit()
    {
        // Refreshes the Instance cache and re-arms the log-once flags for this game.
        Remember(this, Current.Game);
        tickErrorLogged = false;
        JoinHooks.ResetLogOnce();
    }

    public override void StartedNewGame()
    {
        try
        {
            // A new game starts with an empty queue and left-pawn set before seeding. Pawns are
            // assigned by status only when seeding reports true and JoinDefaults.Active holds.
            joinQueue.Clear();
            leftPawns.Clear();
            if (StarterCastes.SeedNewGame(this) && JoinDefaults.Active)
            {
                CasteManager.AssignByStatus(null);
            }
        }
        catch (Exception ex)
        {
            Log.Error("[SeldeTor] Adding the starter castes failed: " + ex);
        }

        // Outside the try, so the messages still run if seeding throws.
        ShowFirstLoadMessageOnce();
        ShowOverlapMessage();
    }

    public override void LoadedGame()
    {
        var seeded = false;
        Caste slave = null;
        try
        {
            // Both calls share one try; if SeedOnLoad throws, slave stays null and no slave
            // message appears.
            seeded = StarterCastes.SeedOnLoad(this);
            slave = StarterCastes.AddSlaveCasteIfOwed(this);
        }
        catch (Exception ex)
        {
            Log.Error("[SeldeTor] Adding the starter castes failed: " + ex);
        }

        // A seeded load shows the seeded message in place of the first-load message.
        if (seeded)
        {
            ShowSeededMessage();
        }
        else
        {
            ShowFirstLoadMessageOnce();
        }

        if (slave != null)
        {
            try
            {
                StarterCastes.ShowSlaveCasteAddedMessage(slave);
            }
            catch (Exception ex)
            {
                Log.Error("[SeldeTor] Slave caste message failed: " + ex);
            }
        }

        ShowOverlapMessage();
    }

    private void ShowFirstLoadMessageOnce()
    {
        try
        {
            if (!firstLoadMessageShown)
            {
                // The flag takes the method's return value, so a false return shows the message
                // again on the next start or load.
                firstLoadMessageShown = Dialog_ManageCastes.ShowFirstLoadMessage();
            }
        }
        catch (Exception ex)
        {
            Log.Error("[SeldeTor] First-load message failed: " + ex);
        }
    }

    private void ShowSeededMessage()
    {
        try
        {
            StarterCastes.ShowSeededMessage(this);
            // Set only after the seeded message returns without throwing.
            firstLoadMessageShown = true;
        }
        catch (Exception ex)
        {
            Log.Error("[SeldeTor] Starter caste message failed: " + ex);
        }
    }

    private void ShowOverlapMessage()
    {
        try
        {
            OverlapWarnings.ShowMessageOnce(this);
        }
        catch (Exception ex)
        {
            Log.Error("[SeldeTor] Overlap warning failed: " + ex);
        }
    }

    public override void ExposeData()
    {
        // Drop dead references before writing so a caste's members list is clean going out.
        if (Scribe.mode == LoadSaveMode.Saving)
        {
            // Cleanup and the slot check run before writing, so the saved data has no dead
            // entries.
            Purge();
            CasteManager.CheckSlots(this);
        }

        // LookMode.Deep only in the list, which owns caste identity. Everything else references it.
        Scribe_Collections.Look(ref castes, "castes", LookMode.Deep);
        // A save without this value loads as 1, and EnsureState then raises it above existing ids.
        Scribe_Values.Look(ref nextCasteId, "nextCasteId", 1);
        // Resolved by reference against the castes saved deep above.
        Scribe_References.Look(ref defaultCaste, "defaultCaste");

        // Destroyed pawns are saved as keys too, so world pawns keep their membership.
        Scribe_Collections.Look(ref memberships, "memberships", LookMode.Reference, LookMode.Deep,
            ref membershipKeys, ref membershipValues, false, true);
        Scribe_Collections.Look(ref joinRows, "joinRows", LookMode.Deep);
        Scribe_Collections.Look(ref joinQueue, "joinQueue", LookMode.Deep);
        // Keyed by the pawn's ThingID.
        Scribe_Collections.Look(ref formerCastes, "formerCastes", LookMode.Value, LookMode.Deep,
            ref formerKeys, ref formerValues);
        Scribe_Values.Look(ref firstLoadMessageShown, "firstLoadMessageShown");
        Scribe_Values.Look(ref starterCastesSeeded, "starterCastesSeeded");
        Scribe_Values.Look(ref slaveCasteOwed, "slaveCasteOwed");
        Scribe_Collections.Look(ref overlapWarned, "overlapWarned", LookMode.Value);

        // Cached during LoadingVars, so Instance finds this component in later load phases.
        if (Scribe.mode == LoadSaveMode.LoadingVars)
        {
            Remember(this, Current.Game);
        }

        if (Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            // EnsureState runs first so Purge and CheckSlots never meet a null container.
            EnsureState();
            Purge();
            CasteManager.CheckSlots(this);
        }
    }

    /// <summary>
    /// Repair containers a broken save could leave null. Leaves existing data alone apart from dropping
    /// null rows and unknown caste references, neither of which can be used.
    /// </summary>
    private void EnsureState()
    {
        castes ??= [];
        castes.RemoveAll(c => c == null);

        memberships ??= [];
        joinRows ??= [];
        // Rows with no reason are dropped; EnsureRows then adds back any missing standard rows.
        joinRows.RemoveAll(r => r == null || r.reason.NullOrEmpty());
        joinQueue ??= [];
        formerCastes ??= [];
        overlapWarned ??= [];

        EnsureRows();

        // A default caste that is not in the list is cleared rather than kept as a dangling
        // reference.
        if (defaultCaste != null && !castes.Contains(defaultCaste))
        {
            defaultCaste = null;
        }

        foreach (JoinRow row in joinRows)
        {
            // For example, a SpecificCaste row whose caste is gone becomes NoCaste.
            if (row.mode == JoinRowMode.SpecificCaste && !HasCaste(row.caste))
            {
                row.mode = JoinRowMode.NoCaste;
                row.caste = null;
            }

            if (row.mode != JoinRowMode.SpecificCaste)
            {
                row.caste = null;
            }
        }

        foreach (CasteMembership membership in memberships.Values)
        {
            // The membership stays but loses its caste, so the pawn remains registered as
            // casteless.
            if (membership != null && membership.caste != null && !castes.Contains(membership.caste))
            {
                membership.caste = null;
            }
        }

        foreach (Caste caste in castes)
        {
            // Keeps nextCasteId above every loaded id: with ids 2 and 9 and a saved counter of 4,
            // the counter becomes 10.
            if (caste.id >= nextCasteId)
            {
                nextCasteId = caste.id + 1;
            }
        }
    }

    private void EnsureRows()
    {
        // Calling GetRow for each standard reason adds any row that is missing.
        foreach (string reason in JoinReason.Rows)
        {
            GetRow(reason);
        }
    }
}
