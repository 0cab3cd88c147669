using System;
using System.Linq;
using GameNetcodeStuff;
using GeneralModFixes.Fixes;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

// Job 21 with a host and joiners (Peers): late joiners spectate until the dropship drops them off.
[Collection("game")]
public class LateJoinTests : IDisposable
{
    private readonly Game _game;
    private GameObject _moon;
    public LateJoinTests(Game game) { _game = game; }
    public void Dispose() { Peers.End(); if (_moon != null) Object.DestroyImmediate(_moon); }

    private static StartOfRound Round => StartOfRound.Instance;
    private static PlayerControllerB Player(int seat) => Round.allPlayerScripts[seat];

    // The moon's ground (top at y 0) and its dropship, whose landing spot is `height` above the
    // ground 30 m from the ship at the origin; and the ship's bounds around its spawn positions.
    private ItemDropship Moon(float height = 1f)
    {
        _moon = new GameObject("Moon");
        var ground = Part<BoxCollider>("Ground", _moon, Vector3.zero);
        ground.center = new Vector3(0f, -0.5f, 0f);
        ground.size = new Vector3(200f, 1f, 200f);
        var bounds = Part<BoxCollider>("ShipBounds", _moon, Vector3.zero);
        bounds.isTrigger = true;
        bounds.center = new Vector3(2f, 1f, 0f);
        bounds.size = new Vector3(8f, 3f, 4f);
        Round.shipBounds = Round.shipInnerRoomBounds = bounds;
        var container = Part<Transform>("ItemShipAnimContainer", _moon, new Vector3(30f, 0f, 0f)).gameObject;
        Part<Transform>("ItemShipLandingPosition", container, new Vector3(0f, height, 0f));
        var ship = Part<NavMeshObstacle>("ItemShip", container, new Vector3(0f, 40f, 0f));
        ship.size = new Vector3(4f, 3f, 6f);   // 3 m half: people stand 5 m out
        var dropship = ship.gameObject.AddComponent<ItemDropship>();
        // The post-leave cooldown of an earlier test's dropship runs out (the plug-in's statics last the process).
        Frames.Run(12.1f);
        return dropship;
    }

    private static T Part<T>(string name, GameObject parent, Vector3 at) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    // A joiner reports its level built (a server rpc, run on the host).
    private static void Built(NetworkManager joiner) => RoundManager.Instance.FinishedGeneratingLevelServerRpc(joiner.LocalClientId);

    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");

    [Fact]
    public void LateJoinersSpectateUntilTheDropshipCalledForThemDropsThemOffBesideIt()
    {
        Peers.Host();
        var hud = HUDManager.Instance;
        var dropship = Moon();
        Round.StartGame();
        var (first, second) = (Peers.Join(), Peers.Join());
        hud.ReadDialogue(new[] { new DialogueSegment { bodyText = "Quota", waitTime = 4f } });
        int mark = _game.Log.Length;
        Built(first);
        Frames.Run(2.1f);
        Assert.True(Player(1).isPlayerDead);   // killed on its own client
        Assert.False(Player(0).isPlayerDead || Player(2).isPlayerDead);
        Assert.Equal("On your way", hud.tipsPanelHeader.text);
        Assert.Equal("Quota", hud.dialogueBoxText.text);
        Frames.Run(3.5f);   // the box is free: the announcement (the host's, then each joiner's)
        Assert.StartsWith("The Company has sent new employees", hud.dialogueBoxText.text);
        Frames.Run(6.5f);
        Built(second);
        Frames.Run(9.5f);   // 19.6 s idle since the first was queued
        Assert.True(Player(2).isPlayerDead);
        Assert.False(dropship.deliveringOrder);
        Frames.Run(1f);
        Assert.True(dropship.deliveringOrder);
        Frames.Run(10f);
        Assert.True(dropship.shipLanded && dropship.shipDoorsOpened);
        Assert.False(hud.dialogueBoxAnimator.GetBool("Open"));   // shown once on each peer: none for the second waiter
        var spots = new[] { Player(1), Player(2) }.Select(p => p.transform.position).ToArray();
        Assert.All(new[] { Player(1), Player(2) }, p => Assert.False(p.isPlayerDead || p.isInElevator));
        // Fanned 35 degrees apart 5 m from the landing spot, on its side towards the ship, on the ground.
        var landing = new Vector3(30f, 0.1f, 0f);
        Assert.All(spots, s => Assert.True(Math.Abs(Vector3.Distance(landing, s) - 5f) < 0.01f && s.x < 30f && Math.Abs(s.y - 0.1f) < 0.01f, s.ToString()));
        Assert.InRange(Vector3.Distance(spots[0], spots[1]), 3f, 3.02f);

        string log = _game.Log.Substring(mark);
        Assert.Contains("Late joiner 1: spectating until the dropship drops them off.", log);
        Assert.Contains("Late joiners: called the dropship for 2 player(s).", log);
        Assert.Contains("Player #2 got dropped off by the dropship.", log);
    }

    [Fact]
    public void TestDropOffRefusesUntilItCanQueueTheDeadHostAndAVehicleOnOrderComesInstead()
    {
        var fix = LateJoinDropship.Instance;
        fix.Active = false;
        Assert.StartsWith("The late-join dropship isn't on", LateJoinDropship.TestDropOff());
        fix.Active = true;

        var host = Peers.Host();
        var joiner = Peers.Join();   // in orbit: plays the round
        joiner.SetSingleton();
        Assert.Equal("Host only, in a game.", LateJoinDropship.TestDropOff());
        host.SetSingleton();
        Assert.Equal("Only while landed on a moon.", LateJoinDropship.TestDropOff());
        Round.StartGame();
        Assert.Equal("This moon has no dropship.", LateJoinDropship.TestDropOff());
        var dropship = Moon(height: 8f);   // too high above the ground for the navmesh: the ground is found below
        Assert.StartsWith("Die first", LateJoinDropship.TestDropOff());

        Player(0).KillPlayer(Vector3.zero);
        Assert.Equal("Queued: the dropship will come and drop you off.", LateJoinDropship.TestDropOff());
        Terminal.Instance.orderedVehicleFromTerminal = 2;
        Frames.Run(20.5f);
        Assert.True(dropship.deliveringVehicle);
        Frames.Run(10f);
        Assert.False(dropship.shipLanded);
        Assert.False(Player(0).isPlayerDead);
        Near(new Vector3(25f, 0.1f, 0f), Player(0).transform.position);
    }

    [Fact]
    public void WhileSomeoneWaitsTheAutomaticLeaveIsHeldButMidnightTakesThemInTheShip()
    {
        Peers.Host();
        Moon();
        Round.StartGame();
        Built(Peers.Join());
        Frames.Run(2.1f);
        Player(0).KillPlayer(Vector3.zero);   // the last one alive
        Assert.True(Round.shipHasLanded && !Round.shipIsLeaving && !Round.allPlayersDead);

        int mark = _game.Log.Length;
        TimeOfDay.Instance.currentDayTime = TimeOfDay.Instance.totalTime;
        Frames.Step();
        Assert.True(Round.shipIsLeaving);
        Assert.False(Player(1).isPlayerDead);
        Near(Round.playerSpawnPositions[1].position, Player(1).transform.position);
        Assert.True(Player(1).isInHangarShipRoom);
        string log = _game.Log.Substring(mark);
        Assert.Contains("Late joiners: ship is leaving before the dropship came, putting them in the ship.", log);
        Assert.Contains("Player #1 is in the ship.", log);
    }

    [Fact]
    public void LeaversAreForgottenSilentJoinersPlayAndTwoMinutesWithoutTheDropshipPutsWaitersInTheShip()
    {
        Peers.Host();
        var dropship = Moon();
        dropship.descentTime = 200f;   // it won't be down within two minutes
        Round.StartGame();
        var waits = Peers.Join();
        var silent = new GameObject("Joiner").AddComponent<NetworkManager>();   // without the plug-in: never told to spectate
        silent.StartClient();
        var leaves = Peers.Join();
        int mark = _game.Log.Length;
        foreach (var j in new[] { waits, silent, leaves }) Built(j);
        Frames.Run(2.1f);
        leaves.Shutdown();
        Frames.Run(10.5f);
        Assert.Contains($"Late joiner {silent.LocalClientId} didn't start spectating (no Optional Fixes & Addons?), they just play from the ship.", _game.Log.Substring(mark));
        Assert.False(Player(2).isPlayerDead);

        Frames.Run(109f);   // 119.6 s since they were queued
        Assert.True(dropship.deliveringOrder && Player(1).isPlayerDead);
        Frames.Run(1f);
        Assert.False(Player(1).isPlayerDead);
        Near(Round.playerSpawnPositions[1].position, Player(1).transform.position);
        Assert.True(Player(3).isPlayerDead);   // gone: not brought back
        Assert.Contains("Late joiners: the dropship didn't make it in time, putting them in the ship.", _game.Log.Substring(mark));
    }

    [Fact]
    public void JoinsStandWhenTheMoonHasNoDropshipOrTheShipLeavesBeforeTheyAreReady()
    {
        Peers.Host();
        Round.StartGame();
        var (first, second) = (Peers.Join(), Peers.Join());
        int mark = _game.Log.Length;
        Built(first);
        Frames.Run(2.1f);
        Assert.Contains("Late joiner: this moon has no dropship, they join in the ship.", _game.Log.Substring(mark));

        Moon();
        Built(second);
        Round.ShipLeave();
        Frames.Run(2.1f);
        Assert.False(Player(1).isPlayerDead || Player(2).isPlayerDead);
        Assert.DoesNotContain("spectating until", _game.Log.Substring(mark));
    }
}
