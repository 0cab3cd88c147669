/*
 * Keeps LethalModDataLib's startup registration pass working when a BepInEx plugin entry is null
 * or has no Instance. Install scans the library's static methods by name and parameter shape,
 * finds the parameterless register and deregister passes and the per-type overloads they belong
 * with, and puts a Harmony prefix on each pass whose per-type partner was found. When no plugin
 * failed, each prefix lets the original run. Otherwise it replaces the pass with its own loop,
 * which skips broken entries and calls the cached per-type method for every type in each remaining
 * plugin's assembly.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GeneralModFixes.Fixes
{
    /// <summary>
    /// LethalModDataLib loops over every plugin and uses .Instance unchecked,
    /// crashing at startup the moment one plugin failed to load.
    /// </summary>
    internal sealed class ModDataLibNullPlugin : Fix
    {
        /// <summary>
        /// Used only to find the library's assembly through Util.PluginAssembly.
        /// </summary>
        const string Guid = "MaxWasUnavailable.LethalModDataLib";

        public override string Key => "ModDataLibBrokenPlugin";
        public override string Title => "LethalModDataLib + a plugin that failed to start";
        public override string Requires => "LethalModDataLib";
        public override string Description =>
            "If any mod failed to start, LethalModDataLib crashes at startup, and mods that save through it may not save.\n" +
            "This makes it skip mods that failed to start.";

        /// <summary>
        /// Filled during Install, and a prefix is patched only once its field is non-null, so
        /// RegisterAll and DeregisterAll invoke these without checking.
        /// </summary>
        static MethodInfo _registerOne;
        static MethodInfo _deregisterOne;

        public override void Install(Harmony h)
        {
            var asm = Util.PluginAssembly(Guid);
            if (asm == null)
            {
                Skip("LethalModDataLib not installed");
                return;
            }

            MethodInfo outerReg = null, outerDereg = null;
            foreach (var t in Util.SafeTypes(asm))
            {
                foreach (var m in Util.DeclaredMethods(t))
                {
                    // The passes and the per-type methods are all static, so instance methods
                    // cannot match.
                    if (!m.IsStatic) continue;
                    var pars = m.GetParameters();
                    if (m.Name == "RegisterModDataAttributes")
                    {
                        // Zero parameters marks the outer pass. Four parameters starting with
                        // string and Type marks the per-type call, which RegisterAll invokes as
                        // (GUID, type, null, null).
                        if (pars.Length == 0) outerReg = m;
                        else if (pars.Length == 4 && pars[0].ParameterType == typeof(string)
                                                 && pars[1].ParameterType == typeof(Type))
                            _registerOne = m;
                    }
                    else if (m.Name == "DeRegisterModDataAttributes")
                    {
                        if (pars.Length == 0) outerDereg = m;
                        else if (pars.Length == 1 && pars[0].ParameterType == typeof(Type))
                            _deregisterOne = m;
                    }
                }
            }

            // Each pair is patched on its own. If only the register pair is found, applied ends at
            // 1 and the fix still turns on.
            int applied = 0;
            if (outerReg != null && _registerOne != null)
            {
                h.Patch(outerReg, prefix: new HarmonyMethod(typeof(ModDataLibNullPlugin), nameof(RegisterAll)));
                applied++;
            }
            if (outerDereg != null && _deregisterOne != null)
            {
                h.Patch(outerDereg, prefix: new HarmonyMethod(typeof(ModDataLibNullPlugin), nameof(DeregisterAll)));
                applied++;
            }
            if (applied == 0)
            {
                Skip("LethalModDataLib changed this code");
                return;
            }
            On();
        }

        /// <summary>
        /// Cheap check run once per call. Only when at least one plugin could
        /// not be instantiated do we take over the whole registration pass, so
        /// the mods after a broken one still get registered. When nothing
        /// failed we let the original run untouched.
        /// </summary>
        static bool AnyFailedPlugin()
        {
            return Chainloader.PluginInfos.Values.Any(p => p == null || p.Instance == null);
        }

        static bool RegisterAll()
        {
            // Returning true lets Harmony run the original pass unchanged.
            if (!AnyFailedPlugin()) return true; // normal path, nothing to change

            // ToList works on a snapshot of the plugin entries, not on the live dictionary.
            foreach (var pi in Chainloader.PluginInfos.Values.ToList())
            {
                if (pi?.Instance == null) { DiagnosticsTelemetry.FailedPluginsSkipped++; continue; }
                var asm = pi.Instance.GetType().Assembly;
                foreach (var t in Util.SafeTypes(asm))
                    _registerOne.Invoke(null, new object[] { pi.Metadata.GUID, t, null, null });
            }
            // Returning false tells Harmony to skip the original pass, because the loop above has
            // already registered every working plugin.
            return false;
        }

        static bool DeregisterAll()
        {
            if (!AnyFailedPlugin()) return true;

            foreach (var pi in Chainloader.PluginInfos.Values.ToList())
            {
                // Broken entries are skipped without touching the counter, so each register pass
                // counts them once.
                if (pi?.Instance == null) continue;
                var asm = pi.Instance.GetType().Assembly;
                foreach (var t in Util.SafeTypes(asm))
                    _deregisterOne.Invoke(null, new object[] { t });
            }
            return false;
        }
    }
}
