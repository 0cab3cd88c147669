/*
 * Stops ShipWindows' ToggleShutterOnLocalClient methods from running when its static windowManager
 * field is null. Install looks for that field and every void method with that name in the plugin's
 * assembly, and puts a first-priority prefix on each method it finds. The prefix reads the field
 * on each call and lets the original run only when the field holds a value. Each skipped call is
 * counted, and a warning is logged once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GeneralModFixes.Fixes
{
    /// <summary>
    /// When ShipWindows fails to start, windowManager stays null, so the
    /// shutter methods throw every time the shutters open or close.
    /// </summary>
    internal sealed class ShipWindowsShutterGuard : Fix
    {
        const string Guid = "TestAccount666.ShipWindows";

        static FieldInfo _windowManager;
        static bool _told;

        public override string Key => "ShipWindowsShutterErrors";
        public override string Title => "ShipWindows shutter errors";
        public override string Requires => "ShipWindows";
        public override string Description =>
            "If ShipWindows' windows didn't load, it throws an error every time the shutters open or close.\n" +
            "This skips the shutters when there are no windows.";

        public override void Install(Harmony h)
        {
            var asm = Util.PluginAssembly(Guid);
            if (asm == null) { Skip("ShipWindows not installed"); return; }

            var shutters = new List<MethodInfo>();
            foreach (var t in Util.SafeTypes(asm))
            {
                // Only the first matching field is kept. Types after that are scanned for shutter
                // methods only.
                if (_windowManager == null)
                {
                    var f = t.GetField("windowManager",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // The field type is matched by name, because the WindowManager type exists
                    // only in the ShipWindows assembly.
                    if (f != null && f.FieldType.Name == "WindowManager") _windowManager = f;
                }
                var m = t.GetMethod("ToggleShutterOnLocalClient",
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                // DeclaredOnly with the void check keeps inherited methods and overloads that
                // return something out of the list.
                if (m != null && m.ReturnType == typeof(void)) shutters.Add(m);
            }
            if (_windowManager == null || shutters.Count == 0) { Skip("ShipWindows changed its shutter code"); return; }

            foreach (var m in shutters)
                h.Patch(m, prefix: new HarmonyMethod(typeof(ShipWindowsShutterGuard), nameof(Guard)) { priority = Priority.First });
            On();
        }

        static bool Guard()
        {
            object w;
            // If the field cannot be read, the original runs, just as it would without this guard.
            try { w = _windowManager.GetValue(null); } catch { return true; }
            if (w != null) return true;
            DiagnosticsTelemetry.ShutterCallsSkipped++;
            // _told limits the warning to one per session, while the counter above still rises on
            // every skipped call.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogWarning("ShipWindows has no windows loaded (it failed to start), skipping its shutters.");
            }
            return false;
        }
    }
}
