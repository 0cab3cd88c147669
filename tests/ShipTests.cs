/*
 * Tests of how the ship mods start and recover, run against a shared game fixture whose log and
 * counters grow across tests. Each test therefore compares a log count or a DiagnosticsTelemetry
 * counter before and after its own action. Mod internals are reached by reflection into the loaded
 * assemblies, reading static fields and invoking methods by name. Loading the relay scene gives a
 * fresh round, and tests that break the ship reload it at the end so later tests start clean.
 * WaitOff runs a second start once, on first use, and two tests share its log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using GeneralModFixes;
using GeneralModFixes.Fixes;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// 2 Story Ship's placeholder, ShipWindows waiting for it, ShipWindows' shutters, SpectateEnemies
// switching back, and one mod's start-up error kept to that mod.
[Collection("game")]
public class ShipTests
{
    /// <summary>
    /// The "game" collection hands every test here the same fixture, so its Log holds everything
    /// logged since the game started.
    /// </summary>
    private readonly Game _game;
    public ShipTests(Game game) { _game = game; }

    // The start with the wait (and 2 Story Ship's placeholder) switched off.
    private static readonly Lazy<string> WaitOff = new Lazy<string>(() =>
        Game.RunStart(Game.NewRoot(config: "[2. Mod fixes]\nShipWindowsWaitFor2StoryShip = false\n")));

    /// <summary>
    /// First throws if no loaded assembly has that name, and GetType with true throws if the type
    /// is missing, so a renamed mod type fails the test at once instead of yielding null.
    /// </summary>
    private static Type ModType(string assembly, string type) =>
        AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == assembly).GetType(type, true);
    /// <summary>
    /// The field must be public and static, since GetField is called without binding flags and null
    /// is passed as the instance.
    /// </summary>
    private static object Static(string assembly, string type, string field) => ModType(assembly, type).GetField(field).GetValue(null);
    /// <summary>
    /// This is read again on every access, so after a failed window build it shows the cleared
    /// manager as null.
    /// </summary>
    private static object WindowManager => Static("ShipWindows", "ShipWindows.ShipWindows", "windowManager");
    private static void Shutters(bool closed) =>
        ModType("ShipWindows", "ShipWindows.ShipWindows").GetMethod("ToggleShutterOnLocalClient").Invoke(null, new object[] { closed });
    /// <summary>
    /// The text is escaped and counted over the whole accumulated log, so callers take a count
    /// first and compare against it.
    /// </summary>
    private int Count(string text) => Regex.Matches(_game.Log, Regex.Escape(text)).Count;

    // A round whose ship 2 Story Ship cuts but can't finish (its hull has no material), then its HUD.
    private static Transform UnfinishedShip()
    {
        // Going by its comment, the hull renderer is left without a material, which is what stops
        // the cut ship from being finished.
        var ship = new GameObject("HangarShip");
        var inside = new GameObject("ShipInside", typeof(MeshRenderer), typeof(MeshCollider)).transform;
        inside.SetParent(ship.transform, false);
        var roundObject = new GameObject("StartOfRound");
        // Unity delays Awake for components on an inactive object, so StartOfRound wakes only on
        // SetActive(true), after elevatorTransform already points at the ship.
        roundObject.SetActive(false);
        roundObject.AddComponent<StartOfRound>().elevatorTransform = ship.transform;
        roundObject.SetActive(true);
        // The HUD is added last, after the round has woken with its cut ship in place.
        new GameObject("HUDManager").AddComponent<HUDManager>();
        return inside;
    }

    [Fact]
    public void TwoStoryShipHasItsMaterialListBeforeItStarts()
    {
        Assert.True(EarlyPlugin.TwoStoryPlaceholderSet);
        // 2 Story Ship's material list is already filled, with 16 entries, before that mod has
        // started.
        Assert.Equal(16, ((Material[])Static("TwoStoryShip", "MelMel2SS.HarmonyPatches", "matRef")).Length);
        Assert.True((bool)Static("TwoStoryShip", "MelMel2SS.ShipWindowPatch", "enabled"));
        // The shared game runs with the wait on and logs no start error, while the WaitOff run
        // logs a null reference, so the wait and placeholder are what prevent it.
        Assert.DoesNotContain("Couldn't start the ShipWindows part", _game.Log);
        Assert.Contains("[Error  :2 Story Ship] Couldn't start the ShipWindows part: Object reference", WaitOff.Value);
    }

    [Fact]
    public void WindowsWaitFor2StoryShipAndGetItsMaterials()
    {
        // A single scene load should hold the window build back exactly once.
        int delayed = DiagnosticsTelemetry.ShipWindowsDelayed;
        SceneManager.LoadScene("SampleSceneRelay");
        Assert.Equal(delayed + 1, DiagnosticsTelemetry.ShipWindowsDelayed);
        // The second story exists under the ship, so 2 Story Ship finished before the windows were
        // built.
        Assert.NotNull(StartOfRound.Instance.elevatorTransform.Find("ShipInside/DecapitatedShip/SecondStory"));

        var glass = (Material)Static("TwoStoryShip", "MelMel2SS.ShipWindowPatch", "glass");
        var invis = (Material)Static("TwoStoryShip", "MelMel2SS.ShipWindowPatch", "invis");
        Assert.Equal("GlassNoRefraction", glass.name);
        Assert.Equal("ShipHull 9", invis.name);
        var windows = (List<MeshRenderer>)WindowManager.GetType().GetField("windows").GetValue(WindowManager);
        Assert.Equal(3, windows.Count);
        // Every window carries the glass material and then the invisible hull material, in that
        // order, and sits at local height 6.
        Assert.All(windows, w => Assert.Equal(new[] { glass, invis }, w.sharedMaterials));
        Assert.All(windows, w => Assert.Equal(6f, w.transform.localPosition.y));
    }

    [Fact]
    public void WithoutTwoStoryShipReadyTheWindowsAreBuiltAfter60FramesAndAFailedBuildPutsTheFloorBack()
    {
        const string fallback = "2 Story Ship never finished starting up, building the windows anyway.";
        SceneManager.LoadScene("SampleSceneRelay");
        Transform inside = UnfinishedShip();
        // Baselines, because earlier tests may already have logged both messages.
        int warned = Count(fallback), restored = Count("put the ship's normal walls and floor back");
        // After 59 frames the fallback has not fired, and the cut ship is still there with its
        // hull renderer off.
        Frames.Step(59);
        Assert.Equal(warned, Count(fallback));
        Assert.NotNull(inside.Find("DecapitatedShip"));
        Assert.False(inside.GetComponent<MeshRenderer>().enabled);

        // The 60th frame is the limit: the build runs anyway, fails on the unfinished ship, and
        // restores the hull renderer and collider while removing the cut part.
        Frames.Step();
        Assert.Equal(warned + 1, Count(fallback));
        Assert.Equal(restored + 1, Count("put the ship's normal walls and floor back"));
        Assert.Null(inside.Find("DecapitatedShip"));
        Assert.True(inside.GetComponent<MeshRenderer>().enabled && inside.GetComponent<MeshCollider>().enabled);
        Assert.Null(WindowManager);
        // Reloading replaces the broken round so later tests get a working ship.
        SceneManager.LoadScene("SampleSceneRelay");
    }

    [Fact]
    public void AWindowPartThatFailedToStartLosesItsHooksOnShipWindows()
    {
        // Without ShipWindows' bundle, 2 Story Ship's window part fails to start and ShipWindows' build fails.
        string log = Game.RunStart(Game.NewRoot(without: new[] { "ship_windows" }));
        // Both failures are logged: the window part's own start error and the refusal to rerun it
        // during the build.
        Assert.Contains("Couldn't start the ShipWindows part", log);
        Assert.Contains("2 Story Ship's ShipWindows part already failed to start and can't recover.", log);
        // The build ran without 2 Story Ship's hook, and this plug-in's hook on it stayed.
        Assert.DoesNotContain("TypeInitializationException", log);
        Assert.Contains("put the ship's normal walls and floor back", log);
        // Without 2 Story Ship at all, ShipWindows builds its windows as the HUD wakes.
        Assert.DoesNotContain("ShipWindows (HUDManager.Awake) crashed", Game.RunStart(Game.NewRoot(without: new[] { "TwoStoryShip" })));
    }

    [Fact]
    public void ShuttersAreSkippedWithoutWindowsAndRunWithThem()
    {
        SceneManager.LoadScene("SampleSceneRelay");
        Shutters(true);
        // With a normal window build, closing the shutters reaches the manager and sets its flag.
        Assert.True((bool)WindowManager.GetType().GetField("shuttersClosed").GetValue(WindowManager));

        UnfinishedShip();
        // Sixty frames lets the fallback build fail, so the manager is gone before the shutter
        // calls.
        Frames.Step(60);
        Assert.Null(WindowManager);
        int skipped = DiagnosticsTelemetry.ShutterCallsSkipped;
        Shutters(false);
        Shutters(true);
        // Each call is counted as skipped, yet the log line appears only once over the whole
        // session.
        Assert.Equal(skipped + 2, DiagnosticsTelemetry.ShutterCallsSkipped);
        Assert.Equal(1, Count("skipping its shutters"));
        SceneManager.LoadScene("SampleSceneRelay");
    }

    [Fact]
    public void SwitchingBackToPlayersRefusesWhenNobodyIsAliveAndTakesTheNearest()
    {
        SceneManager.LoadScene("SampleSceneRelay");
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB me = round.allPlayerScripts[0];
        // Spectating requires the local player to be dead.
        me.isPlayerDead = true;
        Type type = ModType("SpectateEnemies", "SpectateEnemy.SpectateEnemies");
        object spectate = type.GetField("Instance").GetValue(null);
        void Toggle() => type.GetMethod("ToggleSpectatingMode").Invoke(spectate, new object[] { me });
        bool OnEnemies() => (bool)type.GetField("SpectatingEnemies").GetValue(spectate);

        Toggle();
        Assert.True(OnEnemies());
        // With no other player alive, a second toggle keeps spectating enemies and shows a tip
        // instead of switching back.
        Toggle();
        Assert.True(OnEnemies());
        Assert.Equal("Nobody alive to spectate", HUDManager.Instance.spectatorTipText.text);

        round.OnPlayerConnectedClientRpc(1, 1);
        round.OnPlayerConnectedClientRpc(2, 2);
        PlayerControllerB near = round.allPlayerScripts[2];
        near.isInsideFactory = true;
        // The camera is placed 2 up and 1 along z from player 2, about 2.24 units away, so that
        // player counts as nearest.
        round.spectateCamera.transform.position = near.transform.position + new Vector3(0f, 2f, 1f);
        Toggle();
        Assert.False(OnEnemies());
        Assert.Same(near, me.spectatedPlayerScript);
        // Switching back copies the spectated player's inside-factory flag onto the local player.
        Assert.True(me.isInsideFactory);
    }

    [Fact]
    public void OneModsStartupErrorStaysWithThatModIsLoggedOnceAndCountedEachTime()
    {
        string log = WaitOff.Value;
        const string error = "TestAccount666.ShipWindows (HUDManager.Awake) crashed during startup";
        // The ShipWindows HUD crash is logged once, and later HUD work is still logged after it,
        // so the other mods kept starting.
        Assert.Single(Regex.Matches(log, Regex.Escape(error)));
        Assert.True(log.IndexOf("Enemy spectating added to the HUD.") > log.IndexOf(error), log);
        // The first menu wakes after the fixes installed: a throwing hook on it is contained and the next one runs.
        int menuError = _game.Log.IndexOf("test.menu (MenuManager.Awake) crashed during startup");
        // The menu hook that throws is contained, and the hook after it still runs.
        Assert.True(menuError >= 0 && _game.Log.IndexOf("menu hook ran") > menuError, _game.Log);

        // Rounds without a ship: 2 Story Ship's hooks on StartOfRound and on build mode (a bool one) throw.
        SceneManager.LoadScene("SampleSceneRelay");
        var counted = new List<int>();
        for (int i = 0; i < 2; i++)
        {
            int before = DiagnosticsTelemetry.StartupErrorsContained;
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var build = new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
            // The build manager still becomes Instance, so its own Awake finished despite the
            // throwing hook.
            Assert.Same(build, ShipBuildModeManager.Instance);
            counted.Add(DiagnosticsTelemetry.StartupErrorsContained - before);
        }
        // Each pass contains at least two errors and the second pass counts as many as the first,
        // while each crash line appears only once in the log.
        Assert.True(counted[0] >= 2 && counted[1] == counted[0]);
        Assert.Equal(1, Count("MelanieMelicious.2StoryShip (ShipBuildModeManager.Awake) crashed during startup"));
        Assert.Equal(1, Count("MelanieMelicious.2StoryShip (StartOfRound.Awake) crashed during startup"));
        // No method declared in this plug-in's own assembly is left patched.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => m.DeclaringType?.Assembly == typeof(Plugin).Assembly);
        SceneManager.LoadScene("SampleSceneRelay");
    }
}
