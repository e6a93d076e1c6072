// Stand-in for the game's mod loading and mod settings (not the game's code): the host names the
// active mods and DLC, loads a mod folder (About, Defs, Keyed text) and builds its Mod class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public class ModMetaData
    {
        public string PackageId;
    }

    public class ModContentPack
    {
        public string PackageId;
    }

    public static class ModLister
    {
        /// <summary>Host: the active mods' package ids (DLC included).</summary>
        public static readonly List<ModMetaData> ActiveMods = new List<ModMetaData>();

        public static void SetActive(string packageId, bool active)
        {
            ActiveMods.RemoveAll(m => string.Equals(m.PackageId, packageId, StringComparison.OrdinalIgnoreCase));
            if (active) ActiveMods.Add(new ModMetaData { PackageId = packageId });
        }

        public static ModMetaData GetActiveModWithIdentifier(string identifier, bool ignorePostfix = false)
        {
            string Bare(string id) => ignorePostfix && id.EndsWith("_steam", StringComparison.OrdinalIgnoreCase) ? id.Substring(0, id.Length - 6) : id;
            return ActiveMods.FirstOrDefault(m => string.Equals(Bare(m.PackageId), Bare(identifier), StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class ModsConfig
    {
        public static bool IsActive(string id) => ModLister.GetActiveModWithIdentifier(id, true) != null;
        public static bool RoyaltyActive => IsActive("Ludeon.RimWorld.Royalty");
        public static bool IdeologyActive => IsActive("Ludeon.RimWorld.Ideology");
        public static bool BiotechActive => IsActive("Ludeon.RimWorld.Biotech");
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        /// <summary>
        /// The settings file is keyed by the mod's package id in this stub, unlike the game, which
        /// keys it by the mod's folder name.
        /// </summary>
        public void Write() => LoadedModManager.WriteModSettings(Mod.Content.PackageId, Mod.GetType().Name, this);
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }

        /// <summary>
        /// Asking for a second settings type after the first has loaded fails here as an invalid
        /// cast, unlike the game, which throws its own exception for two settings classes.
        /// </summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(Content.PackageId, GetType().Name);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings() => modSettings?.Write();
        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    /// <summary>The host's side of mod loading.</summary>
    public static class LoadedModManager
    {
        /// <summary>Host: the folder mod settings files live in.</summary>
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "rimworld-standin-config");
        public static readonly List<Mod> RunningMods = new List<Mod>();

        /// <summary>
        /// Settings files go under a temporary folder here, unlike the game, which keeps them in
        /// its own config folder.
        /// </summary>
        public static string SettingsFile(string packageId, string modClass) =>
            Path.Combine(ConfigFolder, "Mod_" + packageId + "_" + modClass + ".xml");

        public static T ReadModSettings<T>(string packageId, string modClass) where T : ModSettings, new()
        {
            var settings = new T();
            string file = SettingsFile(packageId, modClass);
            if (File.Exists(file)) Scribe.LoadInto(file, "SettingsBlock", settings);
            return settings;
        }

        public static void WriteModSettings(string packageId, string modClass, ModSettings settings)
        {
            Directory.CreateDirectory(ConfigFolder);
            Scribe.SaveTo(SettingsFile(packageId, modClass), "SettingsBlock", settings);
        }

        /// <summary>
        /// Loads a mod folder as the game does: About/About.xml, Defs/, Patches/, Languages/English/Keyed/,
        /// then builds every Mod subclass of the given assembly with the folder's content pack.
        /// </summary>
        public static ModContentPack LoadMod(string rootDir, Assembly assembly)
        {
            var about = XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root;
            var pack = new ModContentPack
            {
                PackageId = about.Element("packageId")?.Value,
            };
            ModLister.SetActive(pack.PackageId, true);
            DirectXmlLoader.LoadDefs(Path.Combine(rootDir, "Defs"));
            DirectXmlLoader.ApplyPatches(Path.Combine(rootDir, "Patches"));
            LanguageDatabase.LoadKeyed(Path.Combine(rootDir, "Languages", "English", "Keyed"));
            foreach (var type in assembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
            {
                RunningMods.Add((Mod)Activator.CreateInstance(type, pack));
            }
            return pack;
        }

        /// <summary>Runs the static constructor of every [StaticConstructorOnStartup] class of the assembly.</summary>
        public static void RunStaticConstructors(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }
    }
}
