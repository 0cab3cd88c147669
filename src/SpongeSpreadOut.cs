/*
 * Install prefixes the first static MeshService.ProcessGrabbableObject(GrabbableObject) found in
 * LethalSponge. The prefix queues each non-null item and skips the original. Update drains the
 * queue: it calls the original through reflection with a pass-through flag set, so the prefix lets
 * that call run. The telemetry fields record the queue length and the milliseconds spent each
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace GeneralModFixes.Fixes;

/// <summary>
/// LethalSponge processes every grabbable object in MeshService.ProcessGrabbableObject at once.
/// This queues those calls and runs them over the next frames within a small time budget per frame.
/// </summary>
internal sealed class SpongeSpreadOut : Fix
{
    public override string Key => "LethalSpongeSpreadOut";
    public override string Title => "LethalSponge item freeze";
    public override string Requires => "LethalSponge";
    public override string Description =>
        "LethalSponge prepares every item model at once when a lobby loads, which freezes the game for a couple of seconds.\n" +
        "This spreads the same work over the next frames instead.";

    private const string Guid = "LethalSponge";

    private static readonly Queue<GrabbableObject> Queue = new Queue<GrabbableObject>();
    private static readonly Stopwatch Watch = new Stopwatch();
    private static MethodInfo _process;
    private static bool _passThrough;

    // Time spent on queued items per frame.
    private const float BudgetMs = 3f;

    public override void Install(Harmony h)
    {
        var asm = Util.PluginAssembly(Guid);
        if (asm == null) { Skip("LethalSponge not installed"); return; }

        foreach (var t in Util.TypesNamed("MeshService", asm))
        {
            var m = AccessTools.Method(t, "ProcessGrabbableObject", new[] { typeof(GrabbableObject) });
            // Instance overloads are skipped because Update invokes the method with a null target.
            if (m == null || !m.IsStatic) continue;
            _process = m;

            h.Patch(m, prefix: new HarmonyMethod(typeof(SpongeSpreadOut), nameof(Defer)) { priority = Priority.First });
            On();
            return;
        }

        Skip("LethalSponge changed how it does this, nothing to spread out");
    }

    // Null items and our own calls from Update go through as they stand.
    private static bool Defer(GrabbableObject __0)
    {
        // The flag is only set around Update's reflective call. That call passes through the
        // prefix instead of being queued again.
        if (_passThrough || __0 == null) return true;
        Queue.Enqueue(__0);
        DiagnosticsTelemetry.SpongeItemsQueued++;
        return false;
    }

    public override void Update()
    {
        DiagnosticsTelemetry.SpongeQueueLength = Queue.Count;
        if (Queue.Count == 0) { DiagnosticsTelemetry.SpongeMsLastFrame = 0f; return; }
        Watch.Restart();
        // The loop body runs before the budget check, so at least one item is processed per frame.
        // For example, an item that takes 5 ms alone still runs, giving one item per frame. A
        // frame can overrun the 3 ms budget by up to one item's time.
        do
        {
            var one = Queue.Dequeue();
            // Unity's overloaded null check also drops items destroyed while they waited in the
            // queue.
            if (one != null)
            {
                _passThrough = true;
                // Invoke wraps the method's exception, so the inner one is reported. The finally
                // block clears the flag even when the call fails.
                try { _process.Invoke(null, new object[] { one }); }
                catch (Exception e) { Failed(e.InnerException ?? e); }
                finally { _passThrough = false; }
            }
        } while (Queue.Count > 0 && Watch.Elapsed.TotalMilliseconds < BudgetMs);
        DiagnosticsTelemetry.SpongeMsLastFrame = (float)Watch.Elapsed.TotalMilliseconds;
        DiagnosticsTelemetry.SpongeQueueLength = Queue.Count;
    }
}
