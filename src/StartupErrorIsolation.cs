using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GeneralModFixes.Fixes;

/// <summary>
/// Stops one mod's startup error from skipping every other mod on the same hook. Every other
/// mod's prefix and postfix on a startup method gets a finalizer that logs the exception and
/// swallows it instead of letting it escape. Only patches living in another assembly are
/// wrapped; our own are left alone.
/// </summary>
internal sealed class StartupErrorIsolation : Fix
{
    public override string Key => "StartupErrorIsolation";
    public override string Title => "One mod's startup error breaking other mods";
    public override string Section => "1. General";

    public override string Description => "When one mod crashes while the game starts up the HUD, "
        + "ship, terminal etc., other mods that hook the same spot get skipped and break too.\n"
        + "This keeps the crash to that one mod. The error is still written to the log.";

    /// <summary>Hooks on these are the ones whose failure takes unrelated mods down with them.</summary>
    private static readonly (Type Type, string Method)[] Targets =
    {
        (typeof(HUDManager), "Awake"),
        (typeof(HUDManager), "Start"),
        (typeof(StartOfRound), "Awake"),
        (typeof(StartOfRound), "Start"),
        (typeof(RoundManager), "Awake"),
        (typeof(RoundManager), "Start"),
        (typeof(Terminal), "Awake"),
        (typeof(Terminal), "Start"),
        (typeof(TimeOfDay), "Awake"),
        (typeof(TimeOfDay), "Start"),
        (typeof(ShipBuildModeManager), "Awake"),
        (typeof(QuickMenuManager), "Start"),
        (typeof(SoundManager), "Awake"),
        (typeof(SoundManager), "Start"),
        (typeof(GameNetworkManager), "Start"),
        (typeof(MenuManager), "Awake"),
        (typeof(MenuManager), "Start")
    };

    /// <summary>
    /// Keyed by the other mod's patch method, so Report can name the mod and the startup method the
    /// patch was found on.
    /// </summary>
    private static readonly Dictionary<MethodBase, string> Owners = new();
    /// <summary>
    /// Patch methods already logged; a patch that throws every time a startup method runs again is
    /// logged once and only counted after that.
    /// </summary>
    private static readonly HashSet<MethodBase> Told = new();

    public override void Install(Harmony h)
    {
        var covered = 0;

        // One set for all targets, so a patch that hooks several startup methods is wrapped once.
        var done = new HashSet<MethodInfo>();

        foreach (var (type, name) in Targets)
        {
            var method = AccessTools.DeclaredMethod(type, name);
            if (method == null)
            {
                continue;
            }

            var info = Harmony.GetPatchInfo(method);
            if (info == null)
            {
                continue;
            }

            // These patch methods are called inline from Harmony's replacement of the startup
            // method. An exception from one escapes the whole replacement and skips every patch
            // after it. The finalizer goes on the patch method itself, so the exception stops
            // there.
            foreach (var patch in Concat(info.Prefixes, info.Postfixes))
            {
                var m = patch.PatchMethod;
                if (m == null
                    || patch.owner == Plugin.Guid
                    || patch.owner == h.Id
                    || !done.Add(m))
                {
                    continue;
                }

                // Owner ids can differ from ours, so patches are also left alone when they are
                // declared in this plugin's assembly.
                if (m.DeclaringType?.Assembly == typeof(Plugin).Assembly)
                {
                    continue;
                }

                // The finalizer has to match the patch's return type: a bool patch also needs
                // its result set when it threw.
                string wrapper =
                    m.ReturnType == typeof(void) ? nameof(CatchVoid)
                    : m.ReturnType == typeof(bool) ? nameof(CatchBool)
                    : null;

                // Patches with any other return type have no matching finalizer here, so they stay
                // unwrapped.
                if (wrapper == null)
                {
                    continue;
                }

                try
                {
                    // Set before patching so the name is there whenever the finalizer runs. With
                    // one shared set, a patch hooked on several targets keeps the first target's
                    // name.
                    Owners[m] = $"{patch.owner} ({type.Name}.{name})";
                    h.Patch(m, finalizer: new HarmonyMethod(typeof(StartupErrorIsolation), wrapper));
                    covered++;
                }
                catch (Exception e)
                {
                    if (Plugin.DebugLog.Value)
                    {
                        Plugin.Log.LogInfo($"Startup isolation: couldn't cover {patch.owner}'s {m.Name}: {e.Message}");
                    }
                }
            }
        }

        // Nothing wrapped, whether or not patching failed, counts as skipped.
        if (covered == 0)
        {
            Skip("no mod hooks on the startup methods");
            return;
        }

        On(covered + " mod hooks covered");
    }

    private static IEnumerable<Patch> Concat(IEnumerable<Patch> a, IEnumerable<Patch> b)
    {
        foreach (var p in a)
        {
            yield return p;
        }

        foreach (var p in b)
        {
            yield return p;
        }
    }

    /// <summary>Logs once per mod/method and counts every occurrence.</summary>
    private static void Report(Exception e, MethodBase m)
    {
        DiagnosticsTelemetry.StartupErrorsContained++;

        Owners.TryGetValue(m, out string owner);

        if (Told.Add(m))
        {
            Plugin.Log.LogError($"{owner ?? m.Name} crashed during startup. Other mods keep working. "
                + $"Error: {e}");
        }
    }

    // Finalizers receive __exception when the patch threw; returning null swallows it.
    // __originalMethod is the wrapped patch method.
    private static Exception CatchVoid(Exception __exception, MethodBase __originalMethod)
    {
        if (__exception == null)
        {
            return null;
        }

        Report(__exception, __originalMethod);
        return null;
    }

    // A bool patch that threw counts as having returned true, so the rest carries on.
    private static Exception CatchBool(Exception __exception, MethodBase __originalMethod, ref bool __result)
    {
        if (__exception == null)
        {
            return null;
        }

        Report(__exception, __originalMethod);
        // For a bool prefix, true lets later prefixes and the original method still run.
        __result = true;
        return null;
    }
}
