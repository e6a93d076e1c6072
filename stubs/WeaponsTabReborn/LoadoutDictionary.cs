// Stand-in for the Weapons Tab Reborn mod's loadout API (not that mod's code): real loadouts,
// name to id, and each pawn's loadout, which the host can add to and remove from. They are the
// game's: a GameComponent holds them and saves them with the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace WeaponsTabReborn
{
    public class LoadoutDatabase : GameComponent
    {
        public Dictionary<string, int> loadouts = new Dictionary<string, int> { { "Default", 0 } };
        public Dictionary<Pawn, int> pawnLoadouts = new Dictionary<Pawn, int>();
        public int nextId = 1;
        private List<Pawn> pawnKeys;
        private List<int> loadoutValues;

        public LoadoutDatabase(Game game) { }

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref loadouts, "loadouts", LookMode.Value, LookMode.Value);
            Scribe_Collections.Look(ref pawnLoadouts, "pawnLoadouts", LookMode.Reference, LookMode.Value, ref pawnKeys, ref loadoutValues);
            Scribe_Values.Look(ref nextId, "nextId", 1);
        }
    }

    public static class LoadoutDictionary
    {
        public static LoadoutDatabase GetCurrentLoadoutDatabase() => Current.Game.GetComponent<LoadoutDatabase>();

        public static Dictionary<string, int> BPC_GetWeaponsLoadoutsDatabase() => GetCurrentLoadoutDatabase().loadouts;

        public static int BPC_GetDefaultLoadoutId() => 0;

        public static string BPC_GetLoadoutNamebyId(int id)
        {
            foreach (var pair in GetCurrentLoadoutDatabase().loadouts)
                if (pair.Value == id) return pair.Key;
            throw new InvalidOperationException("No loadout with id " + id);
        }

        public static int BPC_GetLoadoutId(Pawn pawn) =>
            GetCurrentLoadoutDatabase().pawnLoadouts.TryGetValue(pawn, out var id) ? id : BPC_GetDefaultLoadoutId();

        public static void BPC_SetLoadoutId(Pawn pawn, int id)
        {
            BPC_GetLoadoutNamebyId(id);
            GetCurrentLoadoutDatabase().pawnLoadouts[pawn] = id;
        }

        /// <summary>Host: a new loadout; returns its id.</summary>
        public static int AddLoadout(string name)
        {
            var db = GetCurrentLoadoutDatabase();
            db.loadouts[name] = db.nextId;
            return db.nextId++;
        }

        /// <summary>Host: removes a loadout; its pawns go back to the default.</summary>
        public static void RemoveLoadout(int id)
        {
            var db = GetCurrentLoadoutDatabase();
            foreach (var name in db.loadouts.Where(p => p.Value == id).Select(p => p.Key).ToList()) db.loadouts.Remove(name);
            foreach (var pawn in db.pawnLoadouts.Where(p => p.Value == id).Select(p => p.Key).ToList()) db.pawnLoadouts[pawn] = BPC_GetDefaultLoadoutId();
        }
    }
}
