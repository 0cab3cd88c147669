/*
 * Checks the reworked item's feel and networking through the running game: its sounds, ball
 * animation, glow, smoke, stamina scaling, pick-up tip, and how events, charges, knocks and hello
 * messages pass between a host and joined clients. Each test starts in the constructor's landed
 * host scene and holds an item with the helpers from JailbirdTests. It drives the scan and jump
 * keys and advances time with Frames, then asserts on game state, on the audio one-shots and on
 * the game log. Dispose releases the scan key and ends every peer so the next test in the shared
 * collection starts clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using GeneralModFixes.Fixes.Jailbird;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static JailbirdTests;
using Object = UnityEngine.Object;

// An enemy that notes, for each noise it hears, which peer's code made it and how loud.
public class Listener : EnemyAI
{
    /// <summary>
    /// The peer id is whichever NetworkManager is Singleton when the noise arrives, so code run
    /// through As records that peer's id; tests compare the order of these ids.
    /// </summary>
    public readonly List<(ulong peer, float loudness)> heard = new List<(ulong, float)>();
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        => heard.Add((NetworkManager.Singleton.LocalClientId, noiseLoudness));
}

/// <summary>
/// Tests in one xUnit collection never run in parallel, so this class and JailbirdTests can share
/// the one game scene and its singletons.
/// </summary>
[Collection("game")]
public class JailbirdFeelTests : IDisposable
{
    private readonly Game _game;
    private readonly NetworkManager _host;
    private static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;
    private static PlayerControllerB Seat(int i) => StartOfRound.Instance.allPlayerScripts[i];

    // The ship's scene, hosted and landed on the moon's ground; the empty seats stand aside.
    public JailbirdFeelTests(Game game)
    {
        _game = game;
        _host = Peers.Host();
        Aside();
        StartOfRound.Instance.StartGame();
        Frames.Run(10.1f);
    }

    /// <summary>
    /// The scan key is released first so a test that fails mid-charge does not leave it held for
    /// the next test.
    /// </summary>
    public void Dispose() { Scan.SetPressed(false); Peers.End(); Frames.Step(); }

    /// <summary>
    /// Every seat but the host's goes to x -50, 3 units apart by client id (seat 2 at z -6), clear
    /// of the strip ahead of the host where tests place walls and enemies.
    /// </summary>
    private static void Aside() { foreach (var p in StartOfRound.Instance.allPlayerScripts.Skip(1)) p.TeleportPlayer(new Vector3(-50, 0, -3f * p.playerClientId)); }

    // Code run on a peer's machine: Singleton is that peer meanwhile.
    private void As(NetworkManager peer, Action act) { peer.SetSingleton(); try { act(); } finally { _host.SetSingleton(); } }

    /// <summary>
    /// Takes the first transform, inactive ones included, whose name starts with the prefix; First
    /// throws when none matches, which fails the test.
    /// </summary>
    private static GameObject Part(Component j, string name) => j.GetComponentsInChildren<Transform>(true).First(t => t.name.StartsWith(name)).gameObject;
    /// <summary>
    /// Reads through materials, which gives the renderer its own copies once, and prints each
    /// channel to one decimal, for example "0.2 0.3 0.9" for the blue handle.
    /// </summary>
    private static string Glow(Component j, string part)
    {
        Color c = Part(j, part).GetComponent<MeshRenderer>().materials[0].GetColor("_EmissiveColor");
        return $"{c.r:0.0} {c.g:0.0} {c.b:0.0}";
    }
    /// <summary>
    /// The names of the clips played as one-shots on the source, in play order.
    /// </summary>
    private static string[] Heard(AudioSource a) => a.oneShots.Select(c => c.name).ToArray();
    /// <summary>
    /// mark is a length of _game.Log taken earlier, so this is only what was logged after it.
    /// </summary>
    private string LogSince(int mark) => _game.Log.Substring(mark);

    [Fact]
    public void HoldingWindingAndDashingSoundAndMoveTheItem()
    {
        var j = Hold(Me);
        var ball = Part(j, "Ball").transform;
        // The wall stands 6 ahead, so the dash that starts later ends against it.
        Wall().transform.position = new Vector3(0, 1, 6);
        // The scan key is the charge key, so holding it winds up.
        Scan.SetPressed(true);
        Frames.Run(0.4f);
        Assert.Equal(0f, HUDManager.Instance.playerPingingScan); // no scan while held
        Assert.True(j.jbAudio.isPlaying && j.jbAudio.clip == j.windupSFX && !j.jbAudio.loop);
        Assert.Equal(1f, (ball.localRotation * Vector3.forward).z, 3); // the ball waits half a second
        Frames.Run(1.9f);
        Assert.Equal(-1f, (ball.localRotation * Vector3.forward).z, 3); // then turns half round
        Frames.Run(0.3f);
        // Released after 0.4 + 1.9 + 0.3 = 2.6 s of holding; two steps later the looping dash
        // sound plays.
        Scan.SetPressed(false);
        Frames.Step(2);
        Assert.True(j.jbAudio.isPlaying && j.jbAudio.clip == j.dashSFX && j.jbAudio.loop);
        Frames.Run(0.4f); // into the wall
        // The swing sound at the dash's start, then the wall's Wood tag sound, which ends the dash
        // loop.
        Assert.Equal(new[] { "JailbirdSwing", "WoodHit" }, Heard(j.jbAudio));
        Assert.False(j.jbAudio.isPlaying);
        Frames.Run(1f);
        Assert.InRange((ball.localRotation * Vector3.forward).z, -0.9f, 0.9f); // easing back
        Frames.Run(1.6f);
        Assert.Equal(1f, (ball.localRotation * Vector3.forward).z, 3);
    }

    [Fact]
    public void StaminaChangeScaledWhileHeldAndWindingBlocksJumpAndSlowsLook()
    {
        var j = Hold(Me);
        // The stamina change over one step divided by 0.5/60/11, so 4 means four times that
        // unscaled change.
        float Scale() { float before = Me.sprintMeter; Frames.Step(); return (Me.sprintMeter - before) / (0.5f / 60f / 11f); }
        Me.sprintMeter = 0.2f;
        // Set low so the meter has room to change in either direction without hitting a limit.
        Assert.Equal(4f, Scale(), 2);
        // Pocketing starts the scale falling from 4 toward 1 over 5 s.
        j.PocketItem();
        Frames.Run(2.5f);
        Assert.Equal(2f, Scale(), 1); // 4 ^ (1 - 2.5 / 5)
        // At 5 s the exponent is 4 ^ 0 = 1: the plain rate.
        Frames.Run(2.5f);
        Assert.Equal(1f, Scale(), 2);

        j.EquipItem();
        Scan.SetPressed(true);
        // After 1 s of winding, a jump press is swallowed.
        Frames.Run(1f);
        Jump.SetPressed(true);
        Frames.Step();
        Jump.SetPressed(false);
        Assert.False(Me.isJumping);
        Me.smoothLookInput = true; Turn(8);
        Assert.Equal(1f, Me.transform.localEulerAngles.y, 3); // (0 + 8 / 4) / 2
        // Once the key is up, the same jump press goes through.
        Scan.SetPressed(false);
        Frames.Step();
        Jump.SetPressed(true);
        Frames.Step();
        Jump.SetPressed(false);
        Assert.True(Me.isJumping);
    }

    [Fact]
    public void GlowAndSmokeFollowTheCharges()
    {
        // Two charges: the handle shows blue and only a thin plume rises.
        var j = Hold(Me, 2);
        var smoke = j.GetComponentsInChildren<ParticleSystem>(true).Single();
        Assert.True(Part(j, "blue_glow").activeSelf && !Part(j, "red_glow").activeSelf);
        Assert.Equal("0.2 0.3 0.9", Glow(j, "Handle"));
        Assert.True(smoke.isEmitting);
        Assert.Equal(2.5f, smoke.emission.rateOverTime.constant); // a wisp

        var wall = Wall();
        // Five misses into the wall with 0.1 s after each; health is reset because each wall hit
        // costs the holder some.
        for (int i = 0; i < 5; i++) { Me.health = 100; Charge(after: 0.1f); }
        Assert.True(j.unstable && Part(j, "red_glow").activeSelf && !Part(j, "blue_glow").activeSelf);
        Assert.Equal("1.0 0.8 0.0", Glow(j, "red_glow")); // red, tinted yellow
        Assert.Equal("0.9 0.0 0.0", Glow(j, "Handle")); // blue turned red

        Object.DestroyImmediate(wall);
        // An enemy 6 ahead of the holder, so the next charge lands; the misses spent no charges,
        // so the hit leaves 1 of the 2.
        Enemy<EnemyAI>(20, Me.transform.position.z + 6f);
        Charge(after: 0.6f);
        Assert.Equal(1, j.charges);
        Assert.Equal("1.0 0.0 0.0", Glow(j, "red_glow")); // the last charge: plain red
        Assert.Equal(7f, smoke.emission.rateOverTime.constant); // thicker
        // Pocketing the item stops the smoke within one step.
        j.PocketItem();
        Frames.Step();
        Assert.False(smoke.isEmitting);
    }

    [Fact]
    public void SoundsGoToTheItemAndWalkieTalkiesAndEnemiesHearThem()
    {
        var j = Hold(Me);
        // A walkie-talkie in use with its own audio source; the last assertion checks it plays the
        // same one-shots as the item.
        var walkie = new GameObject("Walkie").AddComponent<WalkieTalkie>();
        (walkie.isBeingUsed, walkie.thisAudio) = (true, walkie.gameObject.AddComponent<AudioSource>());
        // The listener stands 6 behind the holder, out of reach of swings and dashes.
        var ear = Enemy<Listener>(20, -6f);
        Swing(j);
        Assert.Single(ear.heard);
        Scan.SetPressed(true);
        Frames.Run(1.2f);
        Assert.Equal(4, ear.heard.Count); // the wind-up, every half second
        Scan.SetPressed(false); // too early: it fades out
        Frames.Step(5);
        // Five steps after the release the wind-up sound is still fading and already below 0.6
        // volume.
        Assert.True(j.jbAudio.isPlaying && j.jbAudio.volume < 0.6f);
        Frames.Run(0.2f);
        // Once faded out it stops, and its volume is back at full for the next sound.
        Assert.True(!j.jbAudio.isPlaying && j.jbAudio.volume == 1f);

        // A target 8 ahead, so the charge lands and plays the hit sound instead of a wall sound.
        Enemy<EnemyAI>(20, 8f);
        Charge(after: 0.6f);
        Assert.True(ear.heard.Count > 6); // the dash and its end
        Assert.Equal(new[] { "JailbirdSwing", "JailbirdHit1" }, Heard(j.jbAudio));
        Assert.Equal(Heard(j.jbAudio), Heard(walkie.thisAudio));
    }

    [Fact]
    public void TipNamesTheBoundKeysOnTheFirstPickUpOfARound()
    {
        var j = Hold(Me);
        var tip = HUDManager.Instance.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "JailbirdTip");
        // The keys named are the bound keys of the game's current actions.
        Assert.Equal("Press <color=#FF7A1F>Left Mouse Button</color> to attack.\nHold <color=#FF7A1F>Right Mouse Button</color> to charge.", tip.text);
        Frames.Run(0.5f);
        Assert.Equal(1f, tip.alpha);
        // At 0.5 + 5.7 = 6.2 s after equipping, the tip has faded out.
        Frames.Run(5.7f);
        Assert.Equal(0f, tip.alpha);
        // Equipping again in the same round shows no tip.
        j.PocketItem();
        j.EquipItem();
        Frames.Run(0.5f);
        Assert.Equal(0f, tip.alpha);

        var keys = new InputActionAsset();
        var map = keys.AddActionMap("Movement");
        map.AddAction("ActivateItem", binding: "<Mouse>/middleButton");
        // PingScan has a Dpad composite first, then a gamepad trigger, then Left Alt; the expected
        // text shows that only the keyboard key is named.
        map.AddAction("PingScan").AddCompositeBinding("Dpad").AddBinding("<Gamepad>/leftTrigger").AddBinding("<Keyboard>/leftAlt");
        var game = InputSystem.actions;
        // A new landing starts a new round, so the next equip counts as a first pick-up again.
        StartOfRound.Instance.OnShipLandedMiscEvents();
        // The key asset is swapped in only for the equip, since the tip text is read then; the
        // finally restores the game's actions even if the equip throws.
        InputSystem.actions = keys;
        try { j.EquipItem(); }
        finally { InputSystem.actions = game; }
        Assert.Equal("Press <color=#FF7A1F>Middle Mouse Button</color> to attack.\nHold <color=#FF7A1F>Left Alt</color> to charge.", tip.text);
        Frames.Run(0.5f);
        Assert.Equal(1f, tip.alpha);
    }

    [Fact]
    public void EventsAreHandledOnTheSenderAndRelayedToEveryPeer()
    {
        var one = Peers.Join();
        Peers.Join();
        Aside();
        // Seat 1 stands 12 behind the host, with the listener between them at -6.
        Seat(1).TeleportPlayer(new Vector3(0, 0, -12));
        var ear = Enemy<Listener>(20, -6f);
        var theirs = Hold(Seat(1));
        As(one, () => { theirs.ItemActivate(true); Frames.Run(0.6f); });
        // The sender's own code handles the swing first, then the other client and the host relay
        // it.
        Assert.Equal(new ulong[] { 1, 2, 0 }, ear.heard.Select(h => h.peer));
        Assert.Equal(3, theirs.jbAudio.oneShots.Count); // one swing sound on each peer
        ear.heard.Clear();
        // The host's own swing is heard on the host first, then on clients 1 and 2.
        Swing(Hold(Me));
        Assert.Equal(new ulong[] { 0, 1, 2 }, ear.heard.Select(h => h.peer));
    }

    [Fact]
    public void ClientsTakeTheHostsChargesKnocksRunWhereTheyShouldAndRemovalDespawns()
    {
        var one = Peers.Join();
        var two = Peers.Join();
        Aside();
        // One charge, so the client's copy starts with a red handle.
        var theirs = Hold(Seat(1), 1);
        Assert.Equal("0.9 0.0 0.0", Glow(theirs, "Handle"));
        // The host's spawned entry for the item's id now points at a separate copy with 4 charges,
        // so the client takes its charge count from the host's object.
        var hostsOwn = Object.Instantiate(Jailbird.spawnPrefab).GetComponent<JailbirdItem>(); // the host's instance of it
        hostsOwn.charges = 4;
        _host.SpawnManager.SpawnedObjects[theirs.NetworkObjectId] = hostsOwn.NetworkObject;
        Peers.StepAs(one, 2);
        Assert.Equal(4, theirs.charges);
        Assert.Equal("0.2 0.3 0.9", Glow(theirs, "Handle")); // blue again

        var e = Enemy<Listener>(20, 1.5f); // owned by the second client
        e.NetworkObject.ChangeOwnership(two.LocalClientId);
        var mine = Hold(Me);
        Swing(mine);
        // A plain swing takes 3 HP off a 20-HP enemy, as in SwingAndChargedHitThroughTheGame.
        Assert.Equal(17, e.enemyHP);
        Assert.InRange(e.transform.position.z - 1.5f, 2.1f, 2.4f); // pushed once
        // Only the full-loudness noise counts as the alert, and it is heard only on client 2, the
        // enemy's owner.
        Assert.Equal(new ulong[] { 2 }, e.heard.Where(h => h.loudness == 1f).Select(h => h.peer)); // alerted on its owner
        Assert.Same(Me, e.targetPlayer);
        Object.DestroyImmediate(e.gameObject);

        var p = Seat(1);
        p.TeleportPlayer(new Vector3(0, 0, 1.5f));
        Frames.Run(0.5f);
        Swing(mine);
        // The swing halves a 100-health player.
        Assert.Equal(50, p.health);
        Assert.Equal(2.5f, p.transform.position.z, 1); // pushed once, on its own client

        p.TeleportPlayer(new Vector3(30, 0, 30));
        var last = Hold(p, 1);
        ulong id = last.NetworkObjectId;
        // The holder dies on client one's side; its item has only one charge left.
        As(one, () => p.KillPlayer(Vector3.zero)); // its last charge goes off
        // The host forgets the spawned object at once, and the object is gone one step later.
        Assert.False(_host.SpawnManager.SpawnedObjects.ContainsKey(id));
        Frames.Step();
        Assert.True(last == null);
    }

    [Fact]
    public void HostSaysHelloEveryTenSecondsAndSilentPeersAreWarnedAbout()
    {
        var answering = Peers.Join();
        var silent = Peers.Join();
        Aside();
        var hellos = new List<float>();
        // The silent client's handler for the hello message only records the time each hello
        // arrives.
        silent.CustomMessagingManager.RegisterNamedMessageHandler("gardero.OptionalFixesAndAddons.Jailbird", (s, r) => hellos.Add(Time.time));
        int mark = _game.Log.Length;
        // No warning by 24.9 s after the mark, but one by 25.2 s.
        Frames.Run(24.9f);
        Assert.DoesNotContain("have the Jailbird rework on", LogSince(mark));
        Frames.Run(0.3f);
        const string warning = "Player #2 doesn't have the Jailbird rework on. The Jailbird won't work right for them.";
        Assert.Contains(warning, LogSince(mark));
        Assert.DoesNotContain("Player #1 doesn't", LogSince(mark));
        // The warning also shows in the HUD tip panel, under its own header.
        Assert.Equal(("Jailbird rework", warning), (HUDManager.Instance.tipsPanelHeader.text, HUDManager.Instance.tipsPanelBody.text));
        Assert.True(hellos.Count >= 2);
        // Each pair of hellos in a row must be 10 s apart, to one decimal place.
        Assert.All(hellos.Zip(hellos.Skip(1), (a, b) => b - a), gap => Assert.Equal(10f, gap, 1));

        mark = _game.Log.Length; // a client whose host never says hello
        // Stepping only the answering client: no warning after 1194 steps, then one within the
        // next 18.
        Peers.StepAs(answering, 1194);
        Assert.DoesNotContain("have the Jailbird rework on", LogSince(mark));
        Peers.StepAs(answering, 18);
        Assert.Contains("The host doesn't have the Jailbird rework on. Turn it off, or ask the host to turn it on, or the Jailbird won't work right.", LogSince(mark));
    }
}
