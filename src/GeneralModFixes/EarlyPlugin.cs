/*
 * Applies early fixes to other plugins' assemblies as those assemblies load, before their plugin
 * classes start. Awake reads the shared config file and, if anything is enabled, subscribes to
 * AppDomain.AssemblyLoad and also sweeps the assemblies already loaded, sending each one through
 * Check. Check handles each assembly once and skips runtime and game assemblies. It may then seed
 * the 2-story ship mod's material field, add a postfix to VeryLateCompany's Awake that switches
 * off debug output, and create missing playermodel config entries. Outcomes go into Reports, which
 * the main plugin prints later, and into static flags.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GeneralModFixes
{
    // Loaded before the main plugin, so it can look at other mods as they load and adjust them
    // before they start up.
    [BepInPlugin(Guid, "Optional Fixes & Addons (early)", Plugin.Version)]
    public sealed class EarlyPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin.cs declares a soft dependency on this GUID, so this plugin loads first.
        /// </summary>
        public const string Guid = "0.gardero.OptionalFixesAndAddons.Early";

        /// <summary>
        /// Human-readable status lines, appended to the main plugin's startup summary on the first
        /// scene load.
        /// </summary>
        internal static readonly List<string> Reports = new List<string>();
        internal static readonly string ModelSettingsDescription =
            "Some playermodel mods (like the Rain World ones) use settings they never create, which throws an error for every model at startup.\n" +
            "This creates those settings with their normal values first.\n" +
            "Only active for playermodel mods that actually have this problem, otherwise it does nothing.";
        private static ConfigEntry<bool> _modelConfigs;
        private static ConfigEntry<bool> _twoStory;
        private static ConfigEntry<bool> _vlc;
        internal static bool TwoStoryPlaceholderSet;
        internal static bool VlcDebugTurnedOff;

        /// <summary>
        /// Holds assemblies already handled. An assembly can arrive both through the load event and
        /// through the initial sweep, and a false result from Add makes the second visit a no-op.
        /// </summary>
        private static readonly HashSet<Assembly> Seen = new HashSet<Assembly>();
        /// <summary>
        /// Each tuple gives a static property name, its ConfigEntry value type, a default value and
        /// a description. Check binds one entry per tuple whose property is still null.
        /// </summary>
        private static readonly (string Name, Type Type, object Value, string Comment)[] ModelSettings =
        {
            ("enableModelForAllSuits", typeof(bool), false, "Use this model for every suit."),
            ("enableModelAsDefault", typeof(bool), false, "Use this model as the default one."),
            ("suitNamesToEnableModel", typeof(string), "", "Suits to use this model on, separated by commas."),
        };

        static Harmony _harmony;
        static Assembly _vlcAssembly;
        static int _modelConfigsFixed;

        void Awake()
        {
            // Opens the file named after Plugin.Guid, the same file the main plugin uses, which
            // binds Enabled and MissingModelSettings again with identical keys.
            ConfigFile cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), true);
            ConfigEntry<bool> enabled = cfg.Bind("1. General", "Enabled", true,
                "Turns every fix on or off at once. Each fix also has its own switch below.");
            _modelConfigs = cfg.Bind("2. Mod fixes", "MissingModelSettings", true, ModelSettingsDescription);
            _twoStory = cfg.Bind("2. Mod fixes", "ShipWindowsWaitFor2StoryShip", true,
                new Fixes.ShipWindowsTwoStory().FullDescription);
            _vlc = cfg.Bind("2. Mod fixes", "VeryLateCompanyFixes", true,
                new Fixes.VeryLateCompanyFixes().FullDescription);

            // Nothing is hooked when the master switch is off or when all three early switches are
            // off.
            if (!enabled.Value || (!_modelConfigs.Value && !_twoStory.Value && !_vlc.Value))
            {
                Reports.Add("Early fixes: turned off in the config");
                return;
            }
            _harmony = new Harmony(Guid);
            // Subscribing before the sweep means an assembly that loads in between is still
            // caught, and Seen drops the duplicate.
            AppDomain.CurrentDomain.AssemblyLoad += delegate(object _, AssemblyLoadEventArgs e) { Check(e.LoadedAssembly); };
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) Check(a);
            Reports.Add(_modelConfigs.Value
                ? "Missing playermodel settings: on (watching mods as they load)"
                : "Missing playermodel settings: turned off in the config");
        }

        /// <summary>
        /// Runs for every loaded assembly. Every exception is swallowed, so one bad assembly cannot
        /// break the load event or Awake.
        /// </summary>
        static void Check(Assembly a)
        {
            try
            {
                if (a == null || a.IsDynamic || !Seen.Add(a)) return;
                string name = a.GetName().Name;
                // These are prefix tests, so any name starting with System, Unity or Mono is
                // skipped, as are the core library and the game's own code.
                if (name.StartsWith("System") || name.StartsWith("Unity") || name.StartsWith("Mono")
                    || name == "mscorlib" || name == "Assembly-CSharp") return;

                if (_twoStory.Value) TwoStoryPlaceholder(a);
                if (_vlc.Value && name == "VeryLateCompany") HookVlcStartup(a);
                if (!_modelConfigs.Value) return;
                foreach (Type t in Util.SafeTypes(a))
                {
                    // Only BaseUnityPlugin subclasses that carry a BepInPlugin attribute qualify.
                    // The attribute's GUID names the config file that gets created.
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    BepInPlugin info = t.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault() as BepInPlugin;
                    if (info == null) continue;
                    ConfigFile modCfg = null;
                    foreach (var set in ModelSettings)
                    {
                        PropertyInfo p = t.GetProperty(set.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        Type want = typeof(ConfigEntry<>).MakeGenericType(set.Type);
                        // An entry is made only when the static property exists, has exactly
                        // ConfigEntry<T> of the expected T, and currently holds null. For example,
                        // a suitNamesToEnableModel property that is already set is left alone.
                        if (p == null || p.PropertyType != want || p.GetValue(null) != null) continue; // normal settings already exist
                        MethodInfo setter = p.GetSetMethod(true);
                        if (setter == null) continue;
                        // The file is created lazily, at most once per plugin type. A plugin with
                        // no missing settings gets no file opened and no report line.
                        if (modCfg == null) modCfg = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
                        // Picks the generic Bind overload taking (string section, string key, T
                        // default, string description) and closes it over the setting's type.
                        MethodInfo bind = typeof(ConfigFile).GetMethods().First(m => m.Name == "Bind" && m.IsGenericMethod
                            && m.GetParameters().Length == 4 && m.GetParameters()[0].ParameterType == typeof(string)
                            && m.GetParameters()[3].ParameterType == typeof(string)).MakeGenericMethod(set.Type);
                        // Every entry goes into the General section of the plugin's own config
                        // file, keyed by the property name.
                        object entry = bind.Invoke(modCfg, new object[] { "General", set.Name, set.Value, set.Comment });
                        // The setter is invoked with a null target because the property is static.
                        setter.Invoke(null, new object[] { entry });
                        _modelConfigsFixed++;
                    }
                    if (modCfg != null) Reports.Add("Missing playermodel settings: created for " + info.Name + " (" + info.GUID + ")");
                }
            }
            catch { }
        }

        // Runs DebugOff after VeryLateCompany's Awake.
        static void HookVlcStartup(Assembly a)
        {
            try
            {
                foreach (Type t in Util.SafeTypes(a))
                {
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    // DeclaredOnly stops an inherited Awake from matching. The first plugin type
                    // that declares its own Awake gets the postfix, and the search ends there.
                    MethodInfo awake = t.GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (awake == null) continue;
                    // Stored here because DebugOff takes no arguments but needs this assembly to
                    // clear tags.
                    _vlcAssembly = a;
                    _harmony.Patch(awake, postfix: new HarmonyMethod(typeof(EarlyPlugin), nameof(DebugOff)));
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs after VeryLateCompany's Awake, so it sees whatever debug state that Awake left. The
        /// flag is set if the global Harmony debug switch was on or if ClearDebugTags reports a
        /// positive count.
        /// </summary>
        static void DebugOff()
        {
            if (Harmony.DEBUG) { Harmony.DEBUG = false; VlcDebugTurnedOff = true; }
            if (Fixes.VeryLateCompanyFixes.ClearDebugTags(_vlcAssembly) > 0) VlcDebugTurnedOff = true;
        }

        // Gives the 2-story ship mod's material list a placeholder while it is still empty.
        static void TwoStoryPlaceholder(Assembly a)
        {
            try
            {
                // Once the placeholder is set, later assemblies are no longer scanned for the
                // field.
                if (TwoStoryPlaceholderSet) return;
                foreach (Type t in Util.SafeTypes(a))
                {
                    // Matched by type name and namespace, not by assembly name, so any assembly
                    // holding MelMel2SS.HarmonyPatches qualifies.
                    if (t.Name != "HarmonyPatches" || t.Namespace != "MelMel2SS") continue;
                    FieldInfo m = t.GetField("matRef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    // A missing or differently typed field ends the search without setting the
                    // flag, so later assemblies are still checked.
                    if (m == null || m.FieldType != typeof(Material[])) return;
                    // An existing array is kept. Only a null field receives a new array with 16
                    // empty slots.
                    if (m.GetValue(null) == null) m.SetValue(null, new Material[16]);
                    TwoStoryPlaceholderSet = true;
                    return;
                }
            }
            catch { }
        }
    }
}
