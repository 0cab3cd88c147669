/*
 * Turns one specific DawnLib error line into a debug line by adding a Harmony prefix to BepInEx's
 * ManualLogSource.Log(LogLevel, object), once DawnLib's plugin is found in the chainloader.
 * Install either skips with a reason or patches and marks the fix on. The prefix sees every log
 * call from every source and changes only the level, by reference, leaving the message and all
 * other lines untouched.
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;

namespace GeneralModFixes.Fixes
{
    // Lowers one noisy line to debug level. Nothing else changes in DawnLib.
    internal sealed class DawnLibParentingNoise : Fix
    {
        private const string Guid = "com.github.teamxiaolan.dawnlib";
        private const string Prefix = "Parenting of object: ";

        public override string Key { get { return "DawnLibParentingErrors"; } }
        public override string Title { get { return "DawnLib furniture parenting errors"; } }
        public override string Section { get { return "4. Log spam"; } }
        public override string Requires { get { return "DawnLib"; } }

        public override string Description
        {
            get
            {
                return "DawnLib writes \"Parenting of object ... failed\" as an error for lots of furniture on every load. The furniture works fine.\n" +
                    "This writes those as debug lines instead of errors.";
            }
        }

        public override void Install(Harmony h)
        {
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) { Skip("DawnLib not installed"); return; }
            MethodInfo log = AccessTools.Method(typeof(ManualLogSource), "Log", new[] { typeof(LogLevel), typeof(object) });
            if (log == null) { Skip("BepInEx logging changed"); return; }
            // Priority.First puts this prefix ahead of other prefixes on the same Log method.
            h.Patch(log, prefix: new HarmonyMethod(typeof(DawnLibParentingNoise), "Quieter") { priority = Priority.First });
            On(null);
        }

        static void Quieter(ManualLogSource __instance, ref LogLevel level, object data)
        {
            // This is a bit test rather than equality because LogLevel is a flags enum, so a level
            // that combines Error with other flags still qualifies.
            if ((level & LogLevel.Error) == 0) return;
            string text = data as string;
            if (text == null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return;
            // Both the source name and the trailing " failed." must match. So "Parenting of
            // object: X failed." from the DawnLib source is lowered, while the same text from
            // another source is not.
            if (__instance.SourceName != "DawnLib" || !text.EndsWith(" failed.", StringComparison.Ordinal)) return;
            level = LogLevel.Debug;
            DiagnosticsTelemetry.LogLinesQuieted++;
        }
    }
}
