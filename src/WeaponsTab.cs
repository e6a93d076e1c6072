using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace SeldeTor
{
	/// <summary>
	/// Binding against Weapons Tab Reborn's loadout API, found by type and method name through reflection,
	/// so there is no hard reference to it.
	///
	/// Everything SeldeTor does with it is two shim calls (BPC_GetLoadoutId, BPC_SetLoadoutId) and
	/// read-only lookups (BPC_GetDefaultLoadoutId, BPC_GetLoadoutNamebyId, BPC_GetWeaponsLoadoutsDatabase),
	/// over ids kept on the caste. A missing method turns the weapon loadout slot off; a failing call is
	/// reported once, then the slot stays off until the next game is loaded.
	/// </summary>
	public static class WeaponsTab
	{
		/// <summary>The API type, found by name.</summary>
		public const string ApiTypeName = "WeaponsTabReborn.LoadoutDictionary";
		// How many ids past the database's largest id are probed, for the gaps removed loadouts leave.
		private const int ProbeAhead = 16;
		/// <summary>
		/// Cached after the first check of whether the mod is active.
		/// </summary>
		private static bool? modActive;
		/// <summary>
		/// bound makes binding run once per session; bindFailed is permanent, while callFailed is
		/// cleared per game.
		/// </summary>
		private static bool bound, bindFailed, callFailed;
		private static System.Func<Pawn, int> getLoadoutId;
		private static System.Action<Pawn, int> setLoadoutId;
		private static System.Func<int> getDefaultLoadoutId;
		private static System.Func<int, string> getLoadoutName;
		private static System.Func<Dictionary<string, int>> getDatabase;
		private static System.Func<object> ensureDatabase;

		/// <summary>Whether Weapons Tab Reborn is loaded; looked up once.</summary>
		public static bool ModActive => modActive ??= Compat.IsActive(Compat.WeaponsTab);

		/// <summary>
		/// Checking ModActive first means binding is only tried when the mod is present.
		/// </summary>
		public static bool Available => ModActive && Bind() && !callFailed;

		public static bool SettingOn => SeldeTorMod.Settings == null || SeldeTorMod.Settings.manageWeaponLoadout;

		public static bool Active => SettingOn && Available;

		/// <summary>Gives a call that failed in the previous game a retry in the next.</summary>
		internal static void ResetForGame()
		{
			callFailed = false;
		}

		private static bool Bind()
		{
			if (bound)
			{
				return !bindFailed;
			}

			// Set before the attempt so a throwing bind is not retried on every call.
			bound = true;
			try
			{
				var api = AccessTools.TypeByName(ApiTypeName);
				if (api == null)
				{
					return BindFailed("type WeaponsTabReborn.LoadoutDictionary not found");
				}

				getLoadoutId = Make<System.Func<Pawn, int>>(api, "BPC_GetLoadoutId", typeof(int), typeof(Pawn));
				setLoadoutId = Make<System.Action<Pawn, int>>(api, "BPC_SetLoadoutId", typeof(void), typeof(Pawn), typeof(int));
				getDefaultLoadoutId = Make<System.Func<int>>(api, "BPC_GetDefaultLoadoutId", typeof(int));
				getLoadoutName = Make<System.Func<int, string>>(api, "BPC_GetLoadoutNamebyId", typeof(string), typeof(int));
				getDatabase = Make<System.Func<Dictionary<string, int>>>(api, "BPC_GetWeaponsLoadoutsDatabase", typeof(Dictionary<string, int>));

				// The database is loaded lazily; calling its getter first makes sure it is there.
				var guard = api.GetMethod("GetCurrentLoadoutDatabase", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, System.Type.EmptyTypes, null);
				// Only a reference-type return can be bound as a Func<object>.
				if (guard != null && !guard.ReturnType.IsValueType && guard.ReturnType != typeof(void))
				{
					// The last argument false returns null instead of throwing when the signature
					// cannot be bound.
					ensureDatabase = (System.Func<object>)System.Delegate.CreateDelegate(typeof(System.Func<object>), guard, false);
				}

				var missing = new List<string>();
				if (getLoadoutId == null) { missing.Add("BPC_GetLoadoutId"); }
				if (setLoadoutId == null) { missing.Add("BPC_SetLoadoutId"); }
				if (getDefaultLoadoutId == null) { missing.Add("BPC_GetDefaultLoadoutId"); }
				if (getLoadoutName == null) { missing.Add("BPC_GetLoadoutNamebyId"); }
				if (getDatabase == null) { missing.Add("BPC_GetWeaponsLoadoutsDatabase"); }
				// Any missing method marks the whole binding failed; the slot needs all five.
				return missing.Count == 0 || BindFailed(string.Join(", ", missing) + " not found");
			}
			catch (System.Exception ex)
			{
				return BindFailed(ex.GetType().Name + ": " + ex.Message);
			}
		}

		/// <summary>Binds one public static method with the exact signature named, or null when there
		/// is none.</summary>
		private static TDelegate Make<TDelegate>(System.Type api, string name, System.Type returnType, params System.Type[] parameters) where TDelegate : System.Delegate
		{
			var method = api.GetMethod(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, parameters, null);
			// The return type is checked exactly, because GetMethod matches on parameters only.
			return method != null && method.ReturnType == returnType ? (TDelegate)System.Delegate.CreateDelegate(typeof(TDelegate), method, false) : null;
		}

		private static bool BindFailed(string why)
		{
			bindFailed = true;
			Log.Warning("[SeldeTor] Weapons Tab Reborn is active, but its loadout API could not be used (" + why + "). The weapon loadout slot is off.");
			return false;
		}

		private static void CallFailed(string call, System.Exception e)
		{
			// Only the first failure is logged, so a failing per-pawn call does not flood the log.
			if (callFailed)
			{
				return;
			}

			callFailed = true;
			Log.Warning("[SeldeTor] Weapons Tab Reborn's " + call + " failed (" + e.GetType().Name + ": " + e.Message + "). The weapon loadout slot is off until the next game is loaded.");
		}

		private static void EnsureDatabase()
		{
			ensureDatabase?.Invoke();
		}

		/// <summary>The pawn's current loadout id, or null when the API cannot be reached.</summary>
		public static int? LoadoutOf(Pawn pawn)
		{
			if (pawn == null || !Available)
			{
				return null;
			}

			try
			{
				EnsureDatabase();
				return getLoadoutId(pawn);
			}
			catch (System.Exception ex)
			{
				CallFailed("BPC_GetLoadoutId", ex);
				return null;
			}
		}

		/// <summary>Sets the pawn's loadout; false when the id does not exist or the call fails.</summary>
		public static bool SetLoadout(Pawn pawn, int id)
		{
			// Exists also covers the Available check, and a removed id is refused before the
			// setter runs.
			if (pawn == null || !Exists(id))
			{
				return false;
			}

			try
			{
				EnsureDatabase();
				setLoadoutId(pawn, id);
				return true;
			}
			catch (System.Exception ex)
			{
				CallFailed("BPC_SetLoadoutId", ex);
				return false;
			}
		}

		/// <summary>The id of the API's default loadout, or null when it cannot be read.</summary>
		public static int? DefaultLoadoutId()
		{
			if (!Available)
			{
				return null;
			}

			try
			{
				EnsureDatabase();
				return getDefaultLoadoutId();
			}
			catch (System.Exception ex)
			{
				CallFailed("BPC_GetDefaultLoadoutId", ex);
				return null;
			}
		}

		/// <summary>The loadout's name in the database, or null when there is no loadout at this id.</summary>
		public static string NameOf(int id)
		{
			// Negative ids never reach the API and count as no loadout.
			if (id < 0 || !Available)
			{
				return null;
			}

			try
			{
				EnsureDatabase();
				return getLoadoutName(id);
			}
			catch (System.InvalidOperationException)
			{
				// No loadout at this id: not a failure of the API, and this runs per pawn.
				return null;
			}
			catch (System.Exception ex)
			{
				CallFailed("BPC_GetLoadoutNamebyId", ex);
				return null;
			}
		}

		/// <summary>Whether the mod still has a loadout at this id (loadouts can be removed between sessions).</summary>
		public static bool Exists(int id)
		{
			return NameOf(id) != null;
		}

		/// <summary>Every loadout as id to name, for the setting's picker. Probes a few ids past the database's
		/// own largest id, since removed loadouts leave gaps.</summary>
		public static List<KeyValuePair<int, string>> Loadouts()
		{
			var list = new List<KeyValuePair<int, string>>();
			if (!Available)
			{
				return list;
			}

			Dictionary<string, int> database;
			try
			{
				EnsureDatabase();
				database = getDatabase();
			}
			catch (System.Exception ex)
			{
				CallFailed("BPC_GetWeaponsLoadoutsDatabase", ex);
				return list;
			}

			if (database == null)
			{
				return list;
			}

			// For example, ids 0, 2 and 5 give a probe over 0 through 21, plus every database id,
			// deduplicated and sorted.
			var probe = database.Count == 0 ? 0 : database.Values.Max();
			foreach (var id in database.Values.Concat(Enumerable.Range(0, System.Math.Max(0, probe) + ProbeAhead + 1)).Where(i => i >= 0).Distinct().OrderBy(i => i))
			{
				// Name each id as the mod resolves it.
				var name = NameOf(id);
				if (name != null)
				{
					list.Add(new KeyValuePair<int, string>(id, name));
				}
			}

			return list;
		}
	}
}
