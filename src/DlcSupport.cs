using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using Verse;

namespace SeldeTor;

/// <summary>
/// Handles for branches that may be missing because an official or mod def was disabled.
/// </summary>
public static class DlcSupport
{
    private const string OfficialPrefix = "ludeon.rimworld.";

    // RimWorld's defOf generator already knows which MayRequire mod owns each def. Base game
    // references are intentionally not listed here.
    private static Dictionary<(Type type, string name), string> owners;

    /// <summary>
    /// Returns the package id when RimWorld preserved a MayRequire defOf for this def type and name.
    /// </summary>
    public static string OwnerOf(Type defType, string defName)
    {
        if (defType == null || defName.NullOrEmpty())
        {
            return null;
        }

        // The table is built on the first lookup and then kept for the rest of the session.
        // Building it scans every type in the assembly that holds DefOf.
        owners ??= ReadOwners();
        return owners.TryGetValue((defType, defName), out string packageId) ? packageId : null;
    }

    /// <summary>Package id of an inactive official DLC that owns the def, else null.</summary>
    public static string InactiveDlcFor(Type defType, string defName)
    {
        string owner = OwnerOf(defType, defName);
        // Owners missing from the table give null. Only official DLC are recorded, so only an
        // official DLC can be reported as inactive.
        return owner != null && !ModsConfig.IsActive(owner) ? DlcName(owner) : null;
    }

    /// <summary>Display name for an official DLC package id.</summary>
    public static string DlcName(string packageId)
    {
        if (packageId.NullOrEmpty())
        {
            return packageId;
        }

        string key = packageId.ToLowerInvariant();
        // Example: "Ludeon.RimWorld.Ideology" is lowercased to "ludeon.rimworld.ideology", loses
        // the prefix, and becomes "Ideology". An id without the prefix is only capitalized.
        return (key.StartsWith(OfficialPrefix) ? key.Substring(OfficialPrefix.Length) : key).CapitalizeFirst();
    }

    /// <summary>Uses the NoIdeology copy of a join key when Ideology is off and that key exists.</summary>
    public static string IdeologyKey(string key)
    {
        if (ModsConfig.IdeologyActive || key.NullOrEmpty())
        {
            return key;
        }

        string noIdeology = key + "NoIdeology";
        // This also checks the default language, so a key missing from the active translation can
        // still pick the NoIdeology copy.
        bool found = Translator.CanTranslate(noIdeology) || (LanguageDatabase.defaultLanguage?.HaveTextForKey(noIdeology) ?? false);
        return found ? noIdeology : key;
    }

    private static Dictionary<(Type, string), string> ReadOwners()
    {
        var result = new Dictionary<(Type, string), string>();
        Type[] types;
        try
        {
            types = typeof(DefOf).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // If some types fail to load, the scan uses the ones that did load instead of losing
            // the whole table.
            types = ex.Types.Where(t => t != null).ToArray();
        }

        foreach (Type defOf in types)
        {
            if (!defOf.IsDefined(typeof(DefOf), false))
            {
                continue;
            }

            foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!typeof(Def).IsAssignableFrom(field.FieldType))
                {
                    continue;
                }

                // Ids are lowercased so the prefix test and later ModsConfig checks ignore the
                // casing in the attribute.
                string owner = field.GetCustomAttribute<MayRequireAttribute>(true)?.modId?.ToLowerInvariant();
                if (owner != null && owner.StartsWith(OfficialPrefix))
                {
                    // The key is the field's declared type plus the field name, so OwnerOf must be
                    // called with that exact type. A repeated key keeps the last owner.
                    result[(field.FieldType, field.Name)] = owner;
                }
            }
        }

        return result;
    }
}
