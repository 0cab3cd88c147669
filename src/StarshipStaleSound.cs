/*
 * Guards StarshipDeliveryMod's StarshipSoundManager against calls on destroyed instances and
 * clears delegates that still point at destroyed objects. Install prefixes every non-static void
 * method of those types that takes exactly one bool. The prefix skips a call on a destroyed
 * instance and starts a cleanup. The same cleanup runs on each scene load while the fix is active.
 * Both paths use the mod assembly that Install stores.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace GeneralModFixes.Fixes;

internal sealed class StarshipStaleSound : Fix
{
    public override string Key => "StarshipDeliveryLeftoverSounds";
    public override string Title => "StarshipDeliveryMod leftover sound managers";
    public override string Requires => "StarshipDeliveryMod";
    public override string Description =>
        "StarshipDeliveryMod keeps old dropships' sound managers around after they're gone, which throws errors whenever you go inside or outside.\n" +
        "This cleans them up.";

    private const string Guid = "Laventin.StarshipDeliveryMod";
    private static Assembly _asm;

    public override void Install(Harmony h)
    {
        _asm = Util.PluginAssembly(Guid);
        if (_asm == null) { Skip("StarshipDeliveryMod not installed"); return; }

        // Guard every instance method of StarshipSoundManager that takes a single bool.
        int patched = 0;
        foreach (var sub in Util.TypesNamed("StarshipSoundManager", _asm))
        {
            foreach (var m in Util.DeclaredMethods(sub))
            {
                if (m.IsStatic || m.ReturnType != typeof(void)) continue;
                var ps = m.GetParameters();
                if (ps.Length != 1 || ps[0].ParameterType != typeof(bool)) continue;
                // Priority.First runs this guard before normal-priority prefixes.
                h.Patch(m, prefix: new HarmonyMethod(typeof(StarshipStaleSound), nameof(Guard)) { priority = Priority.First });
                patched++;
            }
        }
        if (patched == 0) { Skip("its code changed, nothing to fix anymore"); return; }

        On();
    }

    public override void OnSceneLoaded()
    {
        if (Active) RemoveStale();
    }

    // A call on a destroyed manager is skipped, and the leftover listeners are removed.
    private static bool Guard(object __instance)
    {
        // A destroyed Unity object compares equal to null even though the reference is still set.
        // A true null fails the type test, so that call passes through.
        if (__instance is UnityEngine.Object u && u == null) { RemoveStale(); return false; }
        return true;
    }

    // Removes listeners whose target has been destroyed from every static delegate field in the mod.
    private static void RemoveStale()
    {
        if (_asm == null) return;
        const BindingFlags any = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        foreach (var type in Util.SafeTypes(_asm))
        {
            FieldInfo[] fields;
            // Types whose fields can't be read are skipped, so the scan goes on.
            try { fields = type.GetFields(any); }
            catch { continue; }
            foreach (var f in fields)
            {
                // Only delegate-typed fields that can be written back are handled. Constants and
                // readonly fields are left alone.
                if (!typeof(System.Delegate).IsAssignableFrom(f.FieldType) || f.IsLiteral || f.IsInitOnly) continue;
                if (!(f.GetValue(null) is System.Delegate d)) continue;
                System.Delegate keep = null;
                int removed = 0;
                foreach (var sub in d.GetInvocationList())
                {
                    if (sub.Target is UnityEngine.Object u && u == null) { removed++; continue; }
                    // Combine with a null first argument returns the second argument, so keep
                    // collects the survivors in their original order. If every listener is stale,
                    // keep stays null and the field is cleared. For example, three listeners with
                    // one destroyed leave a two-listener delegate, and removed is 1.
                    keep = System.Delegate.Combine(keep, sub);
                }
                // A field with no stale listener is not written.
                if (removed == 0) continue;
                f.SetValue(null, keep);
                DiagnosticsTelemetry.StaleListenersRemoved += removed;
                if (Plugin.DebugLog.Value)
                    Plugin.Log.LogInfo($"StarshipDeliveryMod: removed {removed} leftover listener(s) from {type.Name}.{f.Name}");
            }
        }
    }
}
