using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using Verse;

namespace SeldeTor
{
	/// <summary>
	/// Hour-by-hour work-schedule assignments on a caste, the mirror of CasteSlot. A TimeAssignmentDef's
	/// defName is the portable identity, so castes store names and resolve them here. 24 slots, one per
	/// hour of the day.
	///
	/// Names with no TimeAssignmentDef in the running game are kept when their DLC is only switched off,
	/// so re-enabling the DLC picks them up again.
	/// </summary>
	public static class ScheduleSlot
	{
		/// <summary>
		/// Slot count every list here is checked against; a schedule of any other length is treated
		/// as unmanaged.
		/// </summary>
		public const int Hours = 24;

		/// <summary>The def for a name. Meditate only counts while Royalty is active; anything
		/// unknown resolves to Anything.</summary>
		public static TimeAssignmentDef Resolve(string defName)
		{
			var def = defName.NullOrEmpty() ? null : DefDatabase<TimeAssignmentDef>.GetNamedSilentFail(defName);
			// Meditate can exist as a def while Royalty is inactive, so it is forced to fall back
			// rather than written onto pawns.
			if (def == TimeAssignmentDefOf.Meditate && !ModsConfig.RoyaltyActive)
			{
				def = null;
			}

			return def ?? TimeAssignmentDefOf.Anything;
		}

		/// <summary>Whether a name resolves to its own def in the running game.</summary>
		public static bool IsKnown(string defName)
		{
			// Compares the resolved def's name with the input, so a name that falls back to
			// Anything counts as unknown, except the name of Anything itself.
			return !defName.NullOrEmpty() && Resolve(defName).defName == defName;
		}

		/// <summary>A schedule tab whose def was stripped by an absent DLC.</summary>
		public static bool IsDlcOff(string defName)
		{
			return !defName.NullOrEmpty() && !IsKnown(defName) && DlcSupport.InactiveDlcFor(typeof(TimeAssignmentDef), defName) != null;
		}

		/// <summary>An hour we keep: in the running game, or absent only because its DLC is off.</summary>
		public static bool IsKept(string defName)
		{
			return IsKnown(defName) || IsDlcOff(defName);
		}

		/// <summary>What one slot holds as def names, keeping names whose DLC is off.
		/// Accepts def names (strings) or defs (live timetables).</summary>
		public static List<string> Normalize(object value)
		{
			IEnumerable<string> names;
			if (value is IEnumerable<string> asNames)
			{
				names = asNames;
			}
			else if (value is IEnumerable<TimeAssignmentDef> asDefs)
			{
				names = asDefs.Select(delegate(TimeAssignmentDef x)
				{
					if (x == null)
					{
						return null;
					}
					return x.defName;
				});
			}
			else
			{
				return null;
			}
			// Names neither known nor DLC-off become Anything here, so a stray name never fails
			// the count check below.
			var list = names.Select(delegate(string n)
			{
				if (!IsKept(n))
				{
					return TimeAssignmentDefOf.Anything.defName;
				}
				return n;
			}).ToList();
			// A wrong length makes the whole value unusable rather than padded or truncated.
			if (list.Count != 24)
			{
				return null;
			}
			return list;
		}

		/// <summary>Restart notes for kept tabs whose DLC is off, one per distinct name.</summary>
		public static List<string> DlcOffLabels(IReadOnlyList<string> names)
		{
			var lines = new List<string>();
			if (names == null)
			{
				return lines;
			}
			// Distinct keeps one note per tab even when a name fills many hours.
			foreach (var n in names.Where(IsDlcOff).Distinct())
			{
				lines.Add("SeldeTor_NeedsDlc".Translate(n.Named("WHAT"), DlcSupport.InactiveDlcFor(typeof(TimeAssignmentDef), n).Named("DLC")));
			}

			return lines;
		}

		/// <summary>Whether a value fits the slot: null, or 24 names or defs.</summary>
		public static bool Fits(object value)
		{
			switch (value)
			{
				case null:
					return true;
				case IEnumerable<string> names:
					return names.Count() == 24;
				case IEnumerable<TimeAssignmentDef> defs:
					return defs.Count() == 24;
				default:
					return false;
			}
		}

		/// <summary>The vanilla colonist: anything from 6 to 21, sleep otherwise.</summary>
		public static List<string> Default()
		{
			var list = new List<string>(24);
			for (var hour = 0; hour < 24; hour++)
			{
				// Hours 6 through 21 inclusive are work, giving 16 working hours and 8 sleeping.
				var inWork = hour > 5 && hour <= 21;
				list.Add((inWork ? TimeAssignmentDefOf.Anything : TimeAssignmentDefOf.Sleep).defName);
			}

			return list;
		}

		public static bool HasTimetable(Pawn pawn)
		{
			return pawn?.timetable?.times != null && pawn.timetable.times.Count == 24;
		}

		/// <summary>The pawn's 24 assignment names, or null when it has no schedule.</summary>
		public static string[] Of(Pawn pawn)
		{
			if (!HasTimetable(pawn))
			{
				return null;
			}

			return pawn.timetable.times.Select(delegate(TimeAssignmentDef t)
			{
				if (t == null)
				{
					// A null hour reads as Anything, matching what Resolve gives for an empty
					// name.
					return TimeAssignmentDefOf.Anything;
				}

				return t;
			}).Select((TimeAssignmentDef def) => def.defName).ToArray();
		}

		/// <summary>Whether the pawn's schedule already matches the caste's names.</summary>
		public static bool Matches(Pawn pawn, IReadOnlyList<string> names)
		{
			if (names == null || names.Count != 24 || !HasTimetable(pawn))
			{
				return false;
			}

			for (var hour = 0; hour < 24; hour++)
			{
				// Compares resolved defs, so a DLC-off name matches a pawn holding Anything for
				// that hour.
				if (pawn.timetable.times[hour] != Resolve(names[hour]))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>Writes the caste's schedule onto the pawn.</summary>
		public static bool Write(Pawn pawn, IReadOnlyList<string> names)
		{
			if (names == null || names.Count != 24 || !HasTimetable(pawn))
			{
				return false;
			}

			for (var hour = 0; hour < 24; hour++)
			{
				var def = Resolve(names[hour]);
				// Only hours that differ are set, so an already matching schedule is left
				// untouched.
				if (pawn.timetable.GetAssignment(hour) != def)
				{
					pawn.timetable.SetAssignment(hour, def);
				}
			}

			return true;
		}

		/// <summary>One-line summary for the tooltip.</summary>
		public static string Summary(IReadOnlyList<string> names)
		{
			if (names == null || names.Count != 24)
			{
				return "SeldeTor_Unmanaged".Translate();
			}

			var sb = new StringBuilder();
			var start = 0;
			// Running to 24 closes the last run; names[pos] is never read at 24 because the first
			// test short-circuits.
			for (var pos = 1; pos <= 24; pos++)
			{
				// Runs are grouped by resolved def, so two names that fall back to Anything merge
				// into one run.
				var runEnds = pos >= 24 || Resolve(names[pos]) != Resolve(names[start]);
				if (!runEnds)
				{
					continue;
				}

				if (sb.Length > 0)
				{
					sb.Append(", ");
				}

				// For example, Sleep on 0-5 and Anything on 6-21 then Sleep again gives "Sleep
				// 0-5, Anything 6-21, Sleep 22-23"; a one-hour run shows only its start.
				sb.Append(Resolve(names[start]).label).Append(' ').Append(start);
				if (pos - 1 != start)
				{
					sb.Append('-').Append(pos - 1);
				}

				start = pos;
			}

			return sb.ToString();
		}
	}
}
