using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace GeneralModFixes.Fixes;

/// <summary>
/// ShipWindows builds its windows from a HUDManager.Awake patch, which can run before 2 Story Ship has
/// finished its own StartOfRound.Awake setup. This holds the window build back until 2 Story Ship is
/// ready and then runs it. If 2 Story Ship never finishes, the windows are built anyway after a short
/// wait. If the build fails, the ship's normal floor and walls are put back.
/// </summary>
internal sealed class ShipWindowsTwoStory : Fix
{
    public override string Key => "ShipWindowsWaitFor2StoryShip";
    public override string Title => "ShipWindows + 2 Story Ship startup order";
    public override string Requires => "ShipWindows and 2 Story Ship";
    public override string Description =>
        "Sometimes the game sets up the HUD before 2 Story Ship is ready, which crashes ShipWindows: no windows, and some other mods' HUD parts go missing too.\n" +
        "This makes ShipWindows wait until 2 Story Ship is ready.";

    private const string WindowsGuid = "TestAccount666.ShipWindows";
    private const string TwoStoryGuid = "MelanieMelicious.2StoryShip";
    private static ShipWindowsTwoStory _self;
    private static MethodInfo _create;
    // The StartOfRound 2 Story Ship last finished its setup on.
    private static StartOfRound _readyFor;
    private static bool _pending;
    private static int _waitedFrames;
    private static bool _repairedOrGaveUp;

    public override void Install(Harmony h)
    {
        _self = this;
        if (!Chainloader.PluginInfos.ContainsKey(WindowsGuid)) { Skip("ShipWindows not installed"); return; }
        if (!Chainloader.PluginInfos.ContainsKey(TwoStoryGuid)) { Skip("2 Story Ship not installed"); return; }

        // Find ShipWindows' HUDManager.Awake patch that builds its windows, by name or by what it calls,
        // and otherwise by whether it creates a WindowManager.
        var onAwake = Harmony.GetPatchInfo(AccessTools.Method(typeof(HUDManager), "Awake"));
        // Both prefixes and postfixes are searched for a method named after WindowManager or
        // calling into it. The fallback scans only postfixes for a WindowManager constructor. The
        // first match wins.
        _create = onAwake?.Postfixes.Concat(onAwake.Prefixes)
            .Where(p => p.owner == WindowsGuid)
            .Select(p => p.PatchMethod)
            .FirstOrDefault(m => m.Name.Contains("WindowManager")
                                 || Util.Calls(m, x => x.DeclaringType != null && x.DeclaringType.Name == "WindowManager"))
            ?? onAwake?.Postfixes.Where(p => p.owner == WindowsGuid)
                .Select(p => p.PatchMethod)
                .FirstOrDefault(CreatesWindowManager);
        // Without the build method there is nothing to hold back, so the fix stays off.
        if (_create == null) { Skip("ShipWindows changed how it builds windows"); return; }

        var onRoundAwake = Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "Awake"));
        var setups = onRoundAwake?.Postfixes.Concat(onRoundAwake.Prefixes)
            .Where(p => p.owner == TwoStoryGuid)
            .Select(p => p.PatchMethod)
            .ToList();
        if (setups == null || setups.Count == 0) { Skip("2 Story Ship changed how it starts up"); return; }

        // First, once the ship is ready
        foreach (var m in setups)
        {
            // Priority.Last runs TwoStoryReady after the other postfixes on each 2 Story Ship
            // setup method. With several setup methods, the first one to finish is what releases a
            // held build.
            h.Patch(m, postfix: new HarmonyMethod(typeof(ShipWindowsTwoStory), nameof(TwoStoryReady)) { priority = Priority.Last });
        }

        // Then: stop every build of the windows while 2 Story Ship isn't ready yet, and check the
        // outcome of every build that does run, including one that threw.
        h.Patch(_create,
            prefix: new HarmonyMethod(typeof(ShipWindowsTwoStory), nameof(WaitIfNotReady)) { priority = Priority.First },
            finalizer: new HarmonyMethod(typeof(ShipWindowsTwoStory), nameof(AfterBuild)) { priority = Priority.First });

        On();
    }

    private static bool CreatesWindowManager(MethodInfo m)
    {
        // Reading a method body can throw. Any failure counts as not creating a WindowManager.
        try
        {
            foreach (var inst in PatchProcessor.ReadMethodBody(m))
            {
                if (inst.Value is ConstructorInfo c && c.DeclaringType != null && c.DeclaringType.Name == "WindowManager") return true;
            }
        }
        catch { }
        return false;
    }

    private static bool WaitIfNotReady()
    {
        var start = StartOfRound.Instance;
        // Readiness belongs to one StartOfRound instance. A different instance waits again until 2
        // Story Ship's setup has run on it.
        if (start != null && ReferenceEquals(_readyFor, start))
        {
            RepairWindowPart();
            return true;
        }
        // Returning false skips this build. TwoStoryReady or Update runs it later, and each
        // skipped build restarts the frame count at 0.
        _pending = true;
        _waitedFrames = 0;
        DiagnosticsTelemetry.ShipWindowsDelayed++;
        if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("ShipWindows: waiting for 2 Story Ship before building windows.");
        return false;
    }

    private static void TwoStoryReady()
    {
        _readyFor = StartOfRound.Instance;
        RepairWindowPart();
        // Builds only if one was skipped. Otherwise ShipWindows' own later call passes the prefix
        // because _readyFor is now set.
        if (_pending) BuildNow();
    }

    // Makes sure 2 Story Ship's ShipWindows part has started, and fills in its invisible and glass
    // materials if they are still missing. Runs once per session.
    private static void RepairWindowPart()
    {
        // Set before any work, so a failure partway through is never retried.
        if (_repairedOrGaveUp) return;
        _repairedOrGaveUp = true;

        Type part = null, plugin = null;
        var twoStory = Util.PluginAssembly(TwoStoryGuid);
        if (twoStory == null) return;
        foreach (var t in Util.SafeTypes(twoStory))
        {
            if (t.Name == "ShipWindowPatch") part = t;
            else if (t.Name == "HarmonyPatches") plugin = t;
        }
        if (part == null) return;

        // If the part's static constructor already failed, it can't recover, so its window hooks are
        // removed and ShipWindows works on its own.
        try
        {
            // Forces the static constructor to run now. If it already failed, every later access
            // throws TypeInitializationException again.
            RuntimeHelpers.RunClassConstructor(part.TypeHandle);
        }
        catch (TypeInitializationException)
        {
            Plugin.Log.LogWarning(
                "2 Story Ship's ShipWindows part already failed to start and can't recover. " +
                "Turning its window changes off so ShipWindows still works on its own.");
            DiagnosticsTelemetry.TwoStoryWindowPartRemoved = true;
            RemoveHooks(twoStory);
            return;
        }

        try
        {
            var mats = plugin?.GetField("matRef", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(null) as Material[];

            var invis = part.GetField("invis", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Fills invis only while it is still null and only when matRef has at least ten
            // entries, so an existing value is never overwritten.
            if (invis != null && invis.GetValue(null) == null && mats != null && mats.Length > 9 && mats[9] != null)
            {
                invis.SetValue(null, mats[9]);
            }

            var glass = part.GetField("glass", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (glass != null && glass.GetValue(null) == null)
            {
                var bundle = Util.TypesNamed("ShipWindows", Util.PluginAssembly(WindowsGuid))
                    .Select(t => t.GetField("mainAssetBundle", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    .FirstOrDefault(f => f != null)?.GetValue(null) as AssetBundle;
                if (bundle != null)
                {
                    // Taken from ShipWindows' own asset bundle.
                    glass.SetValue(null, bundle.LoadAsset<Material>(
                        "Assets/LethalCompany/Mods/plugins/ShipWindows/Windows/Shared/WindowMaterials/GlassNoRefraction.mat"));
                }
            }

            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("2 Story Ship's ShipWindows part is ready.");
        }
        catch (Exception e)
        {
            _self?.Failed(e);
        }
    }

    // Removes every 2 Story Ship patch on ShipWindows' methods.
    private static void RemoveHooks(Assembly twoStory)
    {
        var windowsAssembly = Util.PluginAssembly(WindowsGuid);
        if (windowsAssembly == null) return;
        foreach (var m in Harmony.GetAllPatchedMethods().ToList())
        {
            if (m.DeclaringType == null || m.DeclaringType.Assembly != windowsAssembly) continue;
            var info = Harmony.GetPatchInfo(m);
            if (info == null) continue;
            foreach (var p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).ToList())
            {
                // Only 2 Story Ship's patches are removed. Other owners' patches on the same
                // methods stay.
                if (p.owner != TwoStoryGuid) continue;
                try { Plugin.Harmony.Unpatch(m, p.PatchMethod); }
                catch (Exception e) { _self?.Failed(e); }
            }
        }
    }

    private static Exception AfterBuild(Exception __exception)
    {
        // Finalizers also run when the prefix skipped the build. While a build is pending there is
        // no outcome to check yet.
        if (_pending) return __exception;
        try
        {
            // If the build threw or left ShipWindows without a window manager, put the ship's normal
            // floor and walls back.
            var mgr = Util.TypesNamed("ShipWindows", Util.PluginAssembly(WindowsGuid))
                .Select(t => t.GetField("windowManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(f => f != null);
            // Counts as a success when nothing was thrown and either windowManager is set or the
            // field can't be found at all.
            if (__exception == null && (mgr == null || mgr.GetValue(null) != null)) return null;

            var sor = StartOfRound.Instance;
            var shipInside = sor != null && sor.elevatorTransform != null ? sor.elevatorTransform.Find("ShipInside") : null;
            // Without ShipInside there is nothing to restore, and the original exception is passed
            // on.
            if (shipInside == null) return __exception;

            // Undo the cut ship and turn the full floor and collider back on.
            var split = shipInside.Find("DecapitatedShip");
            // Unity destroys the object at the end of the frame, so it can still be found until
            // then.
            if (split != null) UnityEngine.Object.Destroy(split.gameObject);
            var floor = shipInside.GetComponent<MeshRenderer>();
            if (floor != null) floor.enabled = true;
            var wallCollider = shipInside.GetComponent<MeshCollider>();
            if (wallCollider != null) wallCollider.enabled = true;

            DiagnosticsTelemetry.ShipFloorRestored = true;
            Plugin.Log.LogWarning("ShipWindows failed to build its windows, put the ship's normal walls and floor back so nobody falls out.");
        }
        catch (Exception e)
        {
            _self?.Failed(e);
        }
        // The original exception is returned unchanged, so Harmony still throws it. This finalizer
        // only adds the restore.
        return __exception;
    }

    private static void BuildNow()
    {
        // Cleared before invoking, so AfterBuild checks this run as a real build rather than a
        // skipped one.
        _pending = false;
        try
        {
            _create.Invoke(null, null);
        }
        catch (TargetInvocationException e)
        {
            // Reflection wraps the build's exception, so the inner one is reported.
            _self?.Failed(e.InnerException ?? e);
        }
        catch (Exception e)
        {
            _self?.Failed(e);
        }
    }

    public override void Update()
    {
        if (!_pending) return;
        // The wait count only advances once both StartOfRound and HUDManager exist.
        if (StartOfRound.Instance == null || HUDManager.Instance == null) return;

        // If 2 Story Ship hasn't finished 60 frames after the HUD exists, build the windows anyway.
        _waitedFrames++;
        // 60 frames is about one second at 60 fps.
        if (_waitedFrames < 60) return;
        Plugin.Log.LogWarning("ShipWindows: 2 Story Ship never finished starting up, building the windows anyway.");
        // Marking this StartOfRound as ready lets the build invoked below pass the prefix.
        _readyFor = StartOfRound.Instance;
        BuildNow();
    }
}
