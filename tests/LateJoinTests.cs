using System;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using GeneralModFixes.Fixes;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Job 21 with a host and joiners (Peers): late joiners spectate until the dropship drops them off.
[Collection("game")]
public class LateJoinTests : IDisposable
{
    private readonly Game _game;
    public LateJoinTests(Game game) { _game = game; }
    public void Dispose() => Peers.End();

    private static StartOfRound Round => StartOfRound.Instance;
    private static PlayerControllerB Player(int seat) => Round.allPlayerScripts[seat];

    // Lands on the current moon and gives its dropship (none on the Company's), once the post-leave
    // cooldown of an earlier test's dropship ran out (the plug-in's statics last the process).
    private static ItemDropship Land()
    {
        Round.StartGame();
        Frames.Run(12.1f);
        return Object.FindObjectOfType<ItemDropship>();
    }

    // A joiner reports its level built (a server rpc, run on the host).
    private static void Built(NetworkManager joiner) => RoundManager.Instance.FinishedGeneratingLevelServerRpc(joiner.LocalClientId);

    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");

    [Fact]
    public void LateJoinersSpectateUntilTheDropshipCalledForThemDropsThemOffBesideIt()
    {
        Peers.Host();
        var hud = HUDManager.Instance;
        var dropship = Land();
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
        // Revived on every peer, and on its own client it stops spectating.
        Assert.All(new[] { Player(1), Player(2) }, p => Assert.False(p.isPlayerDead || p.isInElevator || p.hasBegunSpectating));
        Assert.Equal("", hud.spectatorTipText.text);
        Assert.Equal(3, Round.livingPlayers);
        second.SetSingleton();   // and on the other joiner's
        Assert.Equal(3, Round.livingPlayers);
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
        Round.currentLevel = Round.levels.Last();   // the Company's
        Round.StartGame();
        Assert.Equal("This moon has no dropship.", LateJoinDropship.TestDropOff());
        Round.ShipLeave();
        Frames.Run(8.1f);
        Round.currentLevel = Round.levels[0];
        var dropship = Land();
        // Too high above the ground for the navmesh: the ground is found below.
        dropship.transform.parent.Find("ItemShipLandingPosition").localPosition = new Vector3(0f, 8f, 0f);
        Assert.StartsWith("Die first", LateJoinDropship.TestDropOff());

        Player(0).KillPlayer(Vector3.zero);
        Assert.True(Player(0).hasBegunSpectating);
        Assert.Equal("Queued: the dropship will come and drop you off.", LateJoinDropship.TestDropOff());
        Terminal.Instance.orderedVehicleFromTerminal = 2;
        Frames.Run(20.5f);
        Assert.True(dropship.deliveringVehicle);
        Frames.Run(10f);
        Assert.False(dropship.shipLanded);
        Assert.False(Player(0).isPlayerDead || Player(0).hasBegunSpectating);   // its own screen too
        Assert.Equal("", HUDManager.Instance.spectatorTipText.text);
        Near(new Vector3(25f, 0.1f, 0f), Player(0).transform.position);
    }

    [Fact]
    public void WhileSomeoneWaitsTheAutomaticLeaveIsHeldButMidnightTakesThemInTheShip()
    {
        Peers.Host();
        Land();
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
        Assert.True(Player(1).isInElevator && Player(1).isInHangarShipRoom);
        string log = _game.Log.Substring(mark);
        Assert.Contains("Late joiners: ship is leaving before the dropship came, putting them in the ship.", log);
        Assert.Contains("Player #1 is in the ship.", log);
    }

    [Fact]
    public void LeaversAreForgottenSilentJoinersPlayAndTwoMinutesWithoutTheDropshipPutsWaitersInTheShip()
    {
        Peers.Host();
        var dropship = Land();
        dropship.descentTime = 200f;   // it won't be down within two minutes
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
        Round.currentLevel = Round.levels.Last();   // the Company's
        Round.StartGame();
        var (first, second) = (Peers.Join(), Peers.Join());
        int mark = _game.Log.Length;
        Built(first);
        Frames.Run(2.1f);
        Built(second);
        Round.ShipLeave();
        Frames.Run(2.1f);
        Assert.False(Player(1).isPlayerDead || Player(2).isPlayerDead);
        // The first is told of the moon, the second is not asked once the ship leaves.
        Assert.Single(Regex.Matches(_game.Log.Substring(mark), "Late joiner: this moon has no dropship, they join in the ship."));
        Assert.DoesNotContain("spectating until", _game.Log.Substring(mark));
    }
}
