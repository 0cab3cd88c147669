/*
 * Removes loaforcsSoundAPI's "Reporting" postfix from RoundManager.GenerateNewFloor, but only when
 * that mod is loaded and its sound report reads as off. Install checks the report first, then
 * unpatches each matching postfix, and turns the fix on only if at least one was removed.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace GeneralModFixes.Fixes;

internal sealed class SoundApiReporting : Fix
{
    public override string Key => "SoundApiReportError";
    public override string Title => "loaforcsSoundAPI report error every round";
    public override string Requires => "loaforc's SoundAPI";
    public override string Description =>
        "loaforcsSoundAPI throws an error every round from its sound report, even when the report is off.\n" +
        "This removes that part while the report is off.";

    private const string Guid = "me.loaforc.soundapi.lethalcompany";

    public override void Install(Harmony h)
    {
        var asm = Util.PluginAssembly(Guid);
        if (asm == null) { Skip("loaforcsSoundAPI not installed"); return; }
        // If anyone wants the report, leave their mod as it is.
        if (ReportIsOn()) { Skip("the sound report is turned on"); return; }

        var floor = AccessTools.Method(typeof(RoundManager), "GenerateNewFloor");
        var patches = floor != null ? Harmony.GetPatchInfo(floor) : null;
        int removed = 0;
        if (patches != null)
        {
            foreach (var p in patches.Postfixes)
            {
                var m = p.PatchMethod;
                // A postfix is removed only if it is declared in the SoundAPI assembly and named
                // exactly "Reporting". Other mods' postfixes on the same method stay.
                if (m?.DeclaringType == null || m.DeclaringType.Assembly != asm || m.Name != "Reporting") continue;
                h.Unpatch(floor, m);
                removed++;
            }
        }
        if (removed == 0) { Skip("that hook isn't there anymore"); return; }
        On();
    }

    // Treats the report as on when it can't be read.
    private static bool ReportIsOn()
    {
        // CurrentReport is tried as a static property, then as a static field, and a non-null
        // value means the report is on. A type with neither moves on to the next one. When no type
        // answers, or a read throws, the result is true, so the hook is kept.
        foreach (var t in Util.TypesNamed("SoundReportHandler", null))
        {
            try
            {
                var p = t.GetProperty("CurrentReport", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (p != null) return p.GetValue(null) != null;
                var f = t.GetField("CurrentReport", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (f != null) return f.GetValue(null) != null;
            }
            catch (Exception)
            {
                return true;
            }
        }
        return true;
    }
}
