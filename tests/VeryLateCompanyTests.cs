using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GeneralModFixes;
using GeneralModFixes.Fixes;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// A host and joining peers in one process over one game world. The host plays the game's server
// side (approval, seating, server rpcs) and its frames are the ones the test steps. The plug-in's
// statics hold one peer's state, as on one machine: so a joiner runs frames only as it joins (its
// plug-ins register their message handlers; join before the host keeps state on anyone), and
// afterwards its side runs only in the messages it gets, with Singleton switched to it.
public static class Peers
{
    // The ship's scene, hosted, with the game's connection approval.
    public static NetworkManager Host()
    {
        SceneManager.LoadScene("SampleSceneRelay");
        var host = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        host.SetSingleton();
        host.ConnectionApprovalCallback = GameNetworkManager.Instance.ConnectionApproval;
        host.StartHost();
        Frames.Step();
        return host;
    }

    // A second peer joins: the host approves and seats it, then the joiner runs a frame.
    public static NetworkManager Join()
    {
        var peer = new GameObject("Joiner").AddComponent<NetworkManager>();
        peer.StartClient();
        if (peer.IsListening) StepAs(peer);
        return peer;
    }

    // Frames on a peer's machine: Singleton is that peer meanwhile.
    public static void StepAs(NetworkManager peer, int frames = 1)
    {
        var before = NetworkManager.Singleton;
        peer.SetSingleton();
        try { Frames.Step(frames); }
        finally { before.SetSingleton(); }
    }

    public static void End()
    {
        foreach (var net in Object.FindObjectsOfType<NetworkManager>()) Object.DestroyImmediate(net.gameObject);
    }
}

[Collection("game")]
public class VeryLateCompanyTests : IDisposable
{
    private readonly Game _game;
    public VeryLateCompanyTests(Game game) { _game = game; }
    public void Dispose() => Peers.End();

    private static readonly string[] VlcPatched = { "StartOfRound::OnPlayerDC", "StartOfRound::OnPlayerConnectedClientRpc", "HUDManager::AddTextToChatOnServer" };

    private static string[] HarmonyLogPatches(string root) =>
        Regex.Matches(File.ReadAllText(Path.Combine(root, "harmony.log.txt")), @"### Patch: .*? (\S+::\S+?)\(").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void HarmonyDebugLogIsOffOnceVeryLateCompanyStarts()
    {
        Assert.False(Harmony.DEBUG);
        Assert.True(EarlyPlugin.VlcDebugTurnedOff);
        Assert.StartsWith("on (debug log off, ", Plugin.Fixes.OfType<VeryLateCompanyFixes>().Single().Status);
        // Harmony's own log holds the patches VeryLateCompany made, not every later mod's.
        Assert.All(HarmonyLogPatches(_game.Root), m => Assert.Contains(m, VlcPatched));

        string off = Game.NewRoot(config: "[2. Mod fixes]\nVeryLateCompanyFixes = false\n");
        Game.RunStart(off);
        Assert.Contains(HarmonyLogPatches(off), m => !VlcPatched.Contains(m));
    }

    [Fact]
    public void JoinKeepsLogLevelLeavingRunsTheGamesCodeAndChatRepliesOnce()
    {
        var host = Peers.Host();
        var round = StartOfRound.Instance;
        var joiner = Peers.Join();
        Assert.True(round.allPlayerScripts[1].isInHangarShipRoom);   // VeryLateCompany's join ran
        Assert.Equal(LogLevel.Normal, host.LogLevel);
        Assert.Equal(2, round.livingPlayers);

        joiner.Shutdown();
        Assert.False(round.ClientPlayerList.ContainsKey(1));
        Assert.Equal(1, round.livingPlayers);
        var dc = Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "OnPlayerDC"));
        Assert.DoesNotContain(dc.Prefixes, p => p.owner == "VeryLateCompany");
        var join = Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "OnPlayerConnectedClientRpc"));
        Assert.Contains(join.Postfixes, p => p.owner == "VeryLateCompany");

        var hud = HUDManager.Instance;
        foreach (string line in new[] { "/vlc", "hello", "bye" }) hud.AddTextToChatOnServer(line, 0);
        Assert.Equal(new[] { "VeryLateCompany: Late joining open: 1 of 4 players", "Player #0: hello", "Player #0: bye" }, hud.ChatMessageHistory);
    }

    [Fact]
    public void JoinDuringTakeoffIsAnOrbitJoinEvenWhenVeryLateCompanyThrows()
    {
        Peers.Host();
        var round = StartOfRound.Instance;
        round.StartGame();
        round.ShipLeave();
        Peers.Join();
        Assert.True(round.allPlayerScripts[1].isInHangarShipRoom);
        Assert.False(round.shipHasLanded);
        Assert.False(round.inShipPhase);

        // A seat that isn't there makes its orbit join throw.
        Assert.ThrowsAny<IndexOutOfRangeException>(() => round.OnPlayerConnectedClientRpc(7, 9));
        Assert.False(round.inShipPhase);
    }

    [Fact]
    public void MidRoundJoinIsRefusedWhileALoadedSceneIsNotInTheBuild()
    {
        var host = Peers.Host();
        SceneManager.LoadScene("Assets/Mods/Moons/Rend.unity", LoadSceneMode.Additive);
        Assert.True(Peers.Join().IsListening);   // in orbit

        StartOfRound.Instance.StartGame();
        int mark = _game.Log.Length;
        var refused = Peers.Join();
        Assert.False(refused.IsListening);
        Assert.StartsWith("The host is on a modded moon", refused.DisconnectReason);
        Assert.Contains("[Warning:Optional Fixes & Addons] Turned a joining player away: the host is on 'Rend'", _game.Log.Substring(mark));

        host.Shutdown();
        Assert.True(host.StartHost());   // the host's own connection
    }

    [Fact]
    public void ScenePathIsHashedByNameAndAnUnhashableSceneRefusesJoins()
    {
        var host = Peers.Host();
        var hash = AccessTools.Method(typeof(NetworkSceneManager), "SceneHashFromNameOrPath");
        Assert.Equal(hash.Invoke(host.SceneManager, new object[] { "Level3Vow" }), hash.Invoke(host.SceneManager, new object[] { "Assets/Moons/Level3Vow.unity" }));

        // Put in the build after the session started: the session can't hash it.
        const string titan = "Assets/Mods/Moons/Titan.unity";
        SceneUtility.BuildScenePaths.Add(titan);
        try
        {
            SceneManager.LoadScene(titan, LoadSceneMode.Additive);
            StartOfRound.Instance.StartGame();
            int mark = _game.Log.Length;
            Assert.False(Peers.Join().IsListening);
            Assert.Contains("the host is on 'Titan'", _game.Log.Substring(mark));
        }
        finally { SceneUtility.BuildScenePaths.Remove(titan); }
    }

    [Fact]
    public void LateJoinerGetsPowerAndScrapValuesOneSecondAfterBuildingTheLevel()
    {
        Peers.Host();
        var early = Peers.Join();
        var go = new GameObject("Scrap");
        var net = go.AddComponent<NetworkObject>();
        var scrap = go.AddComponent<GrabbableObject>();
        scrap.itemProperties = ScriptableObject.CreateInstance<Item>();
        scrap.itemProperties.isScrap = true;
        scrap.scrapValue = 40;
        net.Spawn();
        var breaker = new GameObject("BreakerBox").AddComponent<BreakerBox>();
        StartOfRound.Instance.StartGame();
        RoundManager.Instance.powerOffPermanently = true;   // the apparatus is out: dark for good

        var late = Peers.Join();
        // The joiner's own copy of the scrap, worth nothing there until the host says.
        var copy = Object.Instantiate(go).GetComponent<GrabbableObject>();
        copy.scrapValue = 0;
        late.SpawnManager.SpawnedObjects[net.NetworkObjectId] = copy.NetworkObject;

        int mark = _game.Log.Length;
        RoundManager.Instance.FinishedGeneratingLevelServerRpc(early.LocalClientId);
        RoundManager.Instance.FinishedGeneratingLevelServerRpc(late.LocalClientId);
        Frames.Run(0.9f);
        Assert.Equal(0, copy.scrapValue);
        Assert.True(breaker.isPowerOn);
        Frames.Run(0.2f);
        Assert.Equal(40, copy.scrapValue);
        Assert.False(breaker.isPowerOn);   // the power-off rpc's body ran on the joiner
        string log = _game.Log.Substring(mark);
        Assert.Contains($"Late joiner {late.LocalClientId}: sent facility power (off) and 1 scrap values.", log);
        Assert.Contains("Joined mid-round: got facility power (off) and 1 scrap values from the host.", log);
        Assert.DoesNotContain($"Late joiner {early.LocalClientId}:", log);

        // The same message from a joiner is ignored by the host.
        breaker.isPowerOn = true;
        using var w = new FastBufferWriter(17, Allocator.Temp);
        w.WriteValueSafe(false);
        w.WriteValueSafe(1);
        w.WriteValueSafe(net.NetworkObjectId);
        w.WriteValueSafe(999);
        late.CustomMessagingManager.SendNamedMessage("gardero.OptionalFixesAndAddons.LateJoin", NetworkManager.ServerClientId, w);
        Assert.Equal(40, scrap.scrapValue);
        Assert.True(breaker.isPowerOn);
    }
}
