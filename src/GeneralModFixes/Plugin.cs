/*
 * Registers the fixes, binds each fix's config switch, and drives their lifecycle. Awake builds
 * the list and a hidden, persistent GameObject whose Runner calls Update on active fixes every
 * frame. Each scene load calls OnSceneLoaded on every fix. On the first scene load only, enabled
 * fixes are installed through the shared Harmony instance, and a summary of early reports and fix
 * statuses is logged. Fix holds per-fix state and error counting, while Util provides reflection
 * helpers for finding types and reading method bodies.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using GeneralModFixes.Fixes;

namespace GeneralModFixes
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(EarlyPlugin.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "gardero.OptionalFixesAndAddons";
        public const string Name = "Optional Fixes & Addons";
        public const string Version = "1.0.4";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigFile Cfg;
        internal static Harmony Harmony;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> DebugLog;
        internal static readonly List<Fix> Fixes = new List<Fix>();
        private static bool _installed;

        private void Awake()
        {
            // These statics are set first because Fix.Failed and the fixes reach the logger,
            // config and Harmony through them.
            Instance = this; Log = Logger; Cfg = Config; Harmony = new Harmony(Guid);

            Enabled = Config.Bind("1. General", "Enabled", true,
                "Turns every fix on or off at once. Each fix also has its own switch below.");
            DebugLog = Config.Bind("1. General", "DebugLog", false,
                "Writes extra info to the log. Only useful for testing.");
            // Bound here only so the key and its description exist in the config. The returned
            // value is unused because the early plugin reads this switch itself.
            Config.Bind("2. Mod fixes", "MissingModelSettings", true, EarlyPlugin.ModelSettingsDescription);

            // The order of this list is the order used for install, per-frame updates and summary
            // lines.
            Fixes.Add(new Fixes.Scp3199Tag());
            Fixes.Add(new Fixes.StarshipStaleSound());
            Fixes.Add(new Fixes.SpongeSpreadOut());
            Fixes.Add(new Fixes.MoreSuitsEarlyLoad());
            Fixes.Add(new Fixes.SpectateEnemiesFixes());
            Fixes.Add(new Fixes.ShipWindowsTwoStory());
            Fixes.Add(new Fixes.ShipWindowsShutterGuard());
            Fixes.Add(new Fixes.ModDataLibNullPlugin());
            Fixes.Add(new Fixes.WesleyInteriorRules());
            Fixes.Add(new Fixes.SoundApiReporting());
            Fixes.Add(new Fixes.DawnLibParentingNoise());
            Fixes.Add(new Fixes.VeryLateCompanyFixes());
            Fixes.Add(new Fixes.LateJoinDropship());
            Fixes.Add(new Fixes.JailbirdRework());
            Fixes.Add(new Fixes.StartupErrorIsolation());
            // Each fix creates its switch now, but nothing is patched until the first scene load.
            foreach (Fix f in Fixes) f.Bind(Config);
            GameObject go = new GameObject("OptionalFixesAndAddons");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Together with DontDestroyOnLoad, this keeps the Runner alive across scene changes
            // and hidden from the hierarchy.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        static void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // Every fix gets OnSceneLoaded regardless of Active or its switch. Exceptions are
            // routed to that fix's Failed.
            foreach (Fix f in Fixes) { try { f.OnSceneLoaded(); } catch (Exception e) { f.Failed(e); } }
            // Installation below happens only once, on the first scene load after Awake.
            if (_installed) return;
            _installed = true;
            foreach (Fix f in Fixes)
            {
                // The master switch is checked per fix, so each summary line still carries a
                // reason.
                if (!Enabled.Value || !f.Enabled.Value) { f.Status = "turned off in the config"; continue; }
                // An Install that throws counts one error through Failed. Its Status stays
                // whatever it was set to before the throw.
                try { f.Install(Harmony); } catch (Exception e) { f.Failed(e); }
            }
            StringBuilder sb = new StringBuilder("Fixes:");
            foreach (string line in EarlyPlugin.Reports) sb.Append("\n  ").Append(line);
            // Early reports come first, then one line per fix, for example "DawnLib furniture
            // parenting errors: not needed (DawnLib not installed)".
            foreach (Fix f in Fixes) sb.Append("\n  ").Append(f.Title).Append(": ").Append(f.Status);
            Log.LogInfo(sb.ToString());
        }
    }

    internal sealed class Runner : MonoBehaviour
    {
        void Update()
        {
            // Only fixes marked Active through On get per-frame calls. A fix that reaches three
            // errors is dropped from this loop.
            foreach (Fix f in Plugin.Fixes) if (f.Active) { try { f.Update(); } catch (Exception e) { f.Failed(e); } }
        }
    }

    /// <summary>
    /// Base class for every fix. Install is expected to call Skip or On, which set Status and
    /// Active, and Active gates Runner's updates.
    /// </summary>
    internal abstract class Fix
    {
        public ConfigEntry<bool> Enabled;
        public bool Active;
        public int Errors;

        public abstract string Key { get; }
        public abstract string Title { get; }
        public abstract string Description { get; }


        /// <summary>
        /// The name of the config category this fix belongs to.
        /// </summary>
        public virtual string Section { get { return "2. Mod fixes"; } }

        /// <summary>
        /// Which other mods are needed for this fix, or null if it works without any mods.
        /// </summary>
        public virtual string Requires { get { return null; } }

        /// <summary>
        /// Description as it is written in the config, including what the fix needs.
        /// </summary>
        public string FullDescription { get { return Compose(Description, Requires); } }

        /// <summary>
        /// Description plus a line that says what the fix needs.
        /// </summary>
        public static string Compose(string description, string requires)
        {
            // For requires "A and B" the line reads "Only active if A and B are installed,
            // otherwise it does nothing."; for "DawnLib" it uses "is" instead.
            return description + "\n" + (requires == null
                ? "Works with any mods."
                : "Only active if " + requires + (requires.Contains(" and ") ? " are" : " is") + " installed, otherwise it does nothing.");
        }
        /// <summary>
        /// Creates this fix's on/off setting in its config category.
        /// </summary>
        public virtual void Bind(ConfigFile c) { Enabled = c.Bind(Section, Key, true, FullDescription); }

        public abstract void Install(Harmony h);
        public virtual void Update() { }
        public virtual void OnSceneLoaded() { }
        public string Status = "waiting";

        protected void Skip(string why) { Status = "not needed (" + why + ")"; Active = false; }
        protected void On(string what = null) { Status = "on" + (string.IsNullOrEmpty(what) ? "" : " (" + what + ")"); Active = true; }

        public void Failed(Exception e)
        {
            // The first three errors are logged, with the full exception when DebugLog is on. The
            // third error also deactivates the fix, and later errors only raise the counters.
            Errors++;
            DiagnosticsTelemetry.Errors++;
            if (Errors <= 3) Plugin.Log.LogWarning(Title + ": " + e.Message + (Plugin.DebugLog.Value ? "\n" + e : ""));
            if (Errors == 3) { Active = false; Status = "turned itself off after errors"; Plugin.Log.LogWarning(Title + ": turned off after repeated errors."); }
        }
    }

    internal static class Util
    {
        public static IEnumerable<Type> SafeTypes(Assembly a)
        {
            // When some types fail to load, the ones that did load are still returned with the
            // null slots dropped. Any other failure yields an empty sequence.
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } catch { return Enumerable.Empty<Type>(); }
        }

        public static Assembly PluginAssembly(string guid)
        {
            BepInEx.PluginInfo info;
            // Returns null when the GUID is not registered or its plugin instance does not exist
            // yet.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) && info.Instance != null)
                return info.Instance.GetType().Assembly;
            return null;
        }

        public static List<Type> TypesNamed(string name, Assembly only = null)
        {
            var found = new List<Type>();
            foreach (Assembly a in only != null ? new[] { only } : AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                string n = a.GetName().Name;
                // Runtime and game assemblies are skipped only in the all-assemblies search, and
                // unlike Check, names starting with Mono are included. An explicitly passed
                // assembly is always searched.
                if (only == null && (n.StartsWith("System") || n.StartsWith("Unity") || n == "mscorlib" || n == "Assembly-CSharp")) continue;
                // Matching is by simple type name only, so same-named types in different
                // namespaces or assemblies are all returned.
                foreach (Type t in SafeTypes(a)) if (t.Name == name) found.Add(t);
            }
            return found;
        }

        public static bool Calls(MethodBase method, Func<MethodInfo, bool> target)
        {
            try
            {
                // Reads the method's instructions and returns true at the first operand that is a
                // MethodInfo accepted by target. A body that cannot be read gives false.
                foreach (var ins in PatchProcessor.ReadMethodBody(method))
                {
                    var mi = ins.Value as MethodInfo;
                    if (mi != null && target(mi)) return true;
                }
            }
            catch { }
            return false;
        }

        public static IEnumerable<MethodInfo> DeclaredMethods(Type t)
        {
            // Keeps only methods declared directly on t, excluding abstract and open generic ones,
            // so every result has a concrete body.
            return t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    .Where(m => !m.IsAbstract && !m.ContainsGenericParameters);
        }
    }
}
