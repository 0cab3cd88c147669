/*
 * Patches SpectateEnemies' ToggleSpectatingMode(PlayerControllerB) with a prefix and a postfix,
 * but only when SpectateEnemies is loaded and Refined Spectating is not. The prefix blocks leaving
 * enemy spectating while no other living, controlled player exists, and shows a HUD tip instead.
 * The postfix runs after a switch back to players: it picks the living player nearest the spectate
 * camera and reapplies the spectated-player effects for them. Both hooks read the mod's
 * SpectatingEnemies flag through a field that Install finds by reflection.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace GeneralModFixes.Fixes;

internal sealed class SpectateEnemiesFixes : Fix
{
    public override string Key => "SpectateEnemiesSwitchBack";
    public override string Title => "SpectateEnemies switching back to players";
    public override string Requires => "SpectateEnemies";
    public override string Description =>
        "SpectateEnemies crashes when switching back to players while nobody is alive, and otherwise picks the first player instead of the nearest one\n" +
        "(with the wrong lighting). This fixes both. Not needed with Refined Spectating, which already does this.";

    private static FieldInfo _instance;
    private static FieldInfo _spectating;
    private static MethodInfo _tip;

    public override void Install(Harmony h)
    {
        var asm = Util.PluginAssembly("SpectateEnemy");
        if (asm == null) { Skip("SpectateEnemies not installed"); return; }
        if (Util.PluginAssembly("slivkonsin.RefinedSpectating") != null)
        { Skip("Refined Spectating already fixes this"); return; }

        // Take the "SpectateEnemies" class that has the SpectatingEnemies field.
        var type = Util.TypesNamed("SpectateEnemies", asm).Find(x => x.GetField("SpectatingEnemies",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null);
        var m = type != null ? AccessTools.Method(type, "ToggleSpectatingMode", new[] { typeof(PlayerControllerB) }) : null;
        if (m == null) { Skip("SpectateEnemies changed, nothing to fix"); return; }

        _instance = type.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        _spectating = type.GetField("SpectatingEnemies", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        _tip = AccessTools.Method(typeof(HUDManager), "DisplaySpectatorTip");

        // Default priority: the one guard for the crash, the one real postfix.
        h.Patch(m,
            prefix: new HarmonyMethod(typeof(SpectateEnemiesFixes), nameof(Before)),
            postfix: new HarmonyMethod(typeof(SpectateEnemiesFixes), nameof(After)));

        On();
    }

    private static bool Spectating(object se)
    {
        // A missing field or a null instance reads as "not spectating enemies". The prefix then
        // lets the call through, and the postfix goes on to pick a player.
        return se != null && _spectating != null && (bool)_spectating.GetValue(se);
    }

    private static bool AnyoneAlive(PlayerControllerB local)
    {
        var start = StartOfRound.Instance;
        if (start == null) return false;
        foreach (var p in start.allPlayerScripts)
        {
            // The local player passed to the toggle is not counted. Every other player must be
            // neither dead nor uncontrolled to count as alive.
            if (p != null && p != local && !p.isPlayerDead && p.isPlayerControlled) return true;
        }
        return false;
    }

    // "Switching back" refuses when nobody else is alive, and shows a tip instead.
    private static bool Before(object __instance, PlayerControllerB __0)
    {
        try
        {
            // The check only applies while enemies are being spectated, since only then does the
            // toggle switch back to players. If another player is alive, the original runs.
            if (!Spectating(__instance) || AnyoneAlive(__0)) return true;
            if (_tip != null && HUDManager.Instance != null)
                _tip.Invoke(HUDManager.Instance, new object[] { "Nobody alive to spectate" });
            return false;
        }
        catch
        {
            // Any error inside the guard lets the original method run unchanged.
            return true;
        }
    }

    // After switching back, spectate the living player closest to the spectate camera and redo the
    // spectated-player effects for them.
    private static void After(object __instance, PlayerControllerB __0)
    {
        try
        {
            // Harmony still runs this postfix when the prefix skipped the original. In that case
            // the flag is still true, so it returns here.
            if (__0 == null || Spectating(__instance)) return;
            var start = StartOfRound.Instance;
            if (start == null || start.spectateCamera == null) return;
            var camPos = start.spectateCamera.transform.position;

            PlayerControllerB best = null;
            float bestD = float.MaxValue;
            foreach (var p in start.allPlayerScripts)
            {
                if (p == null || p == __0 || p.isPlayerDead || !p.isPlayerControlled) continue;
                // Squared distance ranks players the same as real distance without a square root.
                // For example, players 3 and 4 units away give 9 and 16, so the one at 3 wins. The
                // strict test keeps the earlier player on a tie.
                float d = (p.transform.position - camPos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            if (best == null) return;

            __0.spectatedPlayerScript = best;
            __0.SetSpectatedPlayerEffects(false);
        }
        catch (Exception e)
        {
            // Failures are counted every time, but the message is only logged when debug logging
            // is on.
            DiagnosticsTelemetry.Errors++;
            if (Plugin.DebugLog.Value) Plugin.Log.LogWarning($"SpectateEnemies switch back: {e.Message}");
        }
    }
}
