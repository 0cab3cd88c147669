/*
 * Drives the reworked item through the running game with one host: swings and charged hits,
 * knock-back that depends on max HP and on what an enemy is known to hit for, misses that slow the
 * holder and can blow the item up, the last charge's blast, and the protection after a charge.
 * Land loads the ship scene with a fresh NetworkManager as host; tests call it again to start a
 * new round with the miss count reset. The static helpers build walls, enemies and held items and
 * press keys, and JailbirdFeelTests uses them through using static.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using GeneralModFixes.Fixes.Jailbird;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// A modded enemy the danger table doesn't know; it bites what it touches.
public class Biter : EnemyAI
{
    /// <summary>
    /// Damage is dealt only when MeetsStandardPlayerCollisionConditions returns a player; a null
    /// result skips it through ?.
    /// </summary>
    public void Bite(Collider other, int damage) => MeetsStandardPlayerCollisionConditions(other)?.DamagePlayer(damage);
}

// Something hittable that is neither an enemy nor a player.
public class Crate : MonoBehaviour, IHittable
{
    /// <summary>
    /// Counts the hits taken and keeps the force of the last one.
    /// </summary>
    public int hits, force;
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID) { hits++; this.force = force; return true; }
}

[Collection("game")]
public class JailbirdTests : IDisposable
{
    private readonly Game _game;
    private NetworkManager _net;
    private PlayerControllerB _me;
    /// <summary>
    /// Looked up on every use, so they follow whatever asset InputSystem.actions holds at that
    /// moment.
    /// </summary>
    internal static InputAction Scan => InputSystem.actions.FindAction("PingScan");
    internal static InputAction Jump => InputSystem.actions.FindAction("Jump");
    /// <summary>
    /// Reads the plugin instance's public jailbirdItem field by reflection; the dictionary indexer
    /// throws if that plugin id is not loaded.
    /// </summary>
    internal static Item Jailbird { get { var p = BepInEx.Bootstrap.Chainloader.PluginInfos["com.github.jbauthor.LCJailbird"].Instance; return (Item)p.GetType().GetField("jailbirdItem").GetValue(p); } }

    public JailbirdTests(Game game) { _game = game; Land(); }

    public void Dispose() { Scan.SetPressed(false); _net.Shutdown(); Object.Destroy(_net.gameObject); Frames.Step(); }

    // The ship's scene with a host, landed on the moon's ground; every protection window lapsed.
    private void Land()
    {
        // Null on the constructor's first call; on later calls this shuts down the host of the
        // earlier round.
        _net?.Shutdown();
        SceneManager.LoadScene("SampleSceneRelay");
        (_net = new GameObject("NetworkManager").AddComponent<NetworkManager>()).SetSingleton();
        _net.StartHost();
        Frames.Step(2);
        _me = GameNetworkManager.Instance.localPlayerController;
        // The other seats move to x -50, 3 apart along z, away from the test area.
        foreach (var p in StartOfRound.Instance.allPlayerScripts) if (p != _me) p.TeleportPlayer(new Vector3(-50, 0, -3f * p.playerClientId));
        StartOfRound.Instance.StartGame();
        Frames.Run(10.1f);
    }

    /// <summary>
    /// A box collider of the given size centred on `at`; a trigger box is ignored by
    /// CharacterController.Move and by any query that ignores triggers.
    /// </summary>
    internal static GameObject Box(Vector3 at, Vector3 size, int layer, string tag = "Untagged", bool trigger = false)
    {
        var go = new GameObject("Box") { layer = layer, tag = tag };
        go.transform.position = at;
        var box = go.AddComponent<BoxCollider>();
        (box.size, box.isTrigger) = (size, trigger);
        return go;
    }

    private JailbirdItem Hold(int charges = 5) => Hold(_me, charges);

    /// <summary>
    /// Spawns the prefab at the player, sets its charges and holder, puts it in slot 0 as the held
    /// item, then equips it and steps once.
    /// </summary>
    internal static JailbirdItem Hold(PlayerControllerB me, int charges = 5)
    {
        var go = Object.Instantiate(Jailbird.spawnPrefab, me.transform.position, Quaternion.identity);
        go.GetComponent<NetworkObject>().Spawn();
        var j = go.GetComponent<JailbirdItem>();
        (j.charges, j.playerHeldBy, j.isHeld) = (charges, me, true);
        me.ItemSlots[0] = me.currentlyHeldObjectServer = j;
        j.EquipItem();
        Frames.Step();
        return j;
    }

    /// <summary>
    /// A 1×2×1 trigger box on layer 19 tagged Enemy, with its centre raised by 1 so it spans the 2
    /// units above its position. enemyName is the type name plus hp, for example EnemyAI20 in the
    /// log. A prefabHP above 0 gives the enemy type an inactive prefab with that HP, which can
    /// differ from the enemy's own HP.
    /// </summary>
    internal static T Enemy<T>(int hp, float z, float x = 0f, int prefabHP = 0) where T : EnemyAI
    {
        var go = Box(new Vector3(x, 0, z), new Vector3(1, 2, 1), 19, "Enemy", true);
        go.GetComponent<BoxCollider>().center = Vector3.up;
        go.AddComponent<NetworkObject>();
        go.AddComponent<NavMeshAgent>();
        var e = go.AddComponent<T>();
        (e.enemyHP, e.enemyType) = (hp, ScriptableObject.CreateInstance<EnemyType>());
        e.enemyType.enemyName = typeof(T).Name + hp;
        if (prefabHP > 0) { (e.enemyType.enemyPrefab = new GameObject("Prefab")).SetActive(false); e.enemyType.enemyPrefab.AddComponent<EnemyAI>().enemyHP = prefabHP; }
        go.AddComponent<EnemyAICollisionDetect>().mainScript = e;
        go.GetComponent<NetworkObject>().Spawn();
        Frames.Step();
        return e;
    }

    internal static void Swing(JailbirdItem j) { j.ItemActivate(true); Frames.Run(0.6f); }
    /// <summary>
    /// The default hold of 2.6 s goes past the wind-up, so releasing starts a dash; `after` is the
    /// time allowed for the dash and its hit.
    /// </summary>
    internal static void Charge(float hold = 2.6f, float after = 0.5f) { Scan.SetPressed(true); Frames.Run(hold); Scan.SetPressed(false); Frames.Run(after); }
    /// <summary>
    /// Health actually lost, so 0 while immune and 15 for a halved 30.
    /// </summary>
    private int Hurt(int damage) { int before = _me.health; _me.DamagePlayer(damage); return before - _me.health; }
    /// <summary>
    /// Look is set for exactly one step and then cleared, so each call turns once.
    /// </summary>
    internal static void Turn(float x) { var l = InputSystem.actions.FindAction("Look"); l.SetValue(new Vector2(x, 0)); Frames.Step(); l.SetValue(Vector2.zero); }
    /// <summary>
    /// Spans x -1.5 to 1.5, y 0 to 2 and z 1 to 2, just ahead of a holder at the origin; the Wood
    /// tag picks its hit sound.
    /// </summary>
    internal static GameObject Wall() => Box(new Vector3(0, 1, 1.5f), new Vector3(3, 2, 1), 8, "Wood");

    [Fact]
    public void LCJailbirdsItemIsReplacedByTheRework()
    {
        var prefab = Jailbird.spawnPrefab;
        var j = prefab.GetComponent<JailbirdItem>();
        Assert.Single(prefab.GetComponents<GrabbableObject>());
        // Clips in the order wind-up, charge swing, dash and hit.
        Assert.Equal(new[] { "JailbirdReelUp", "JailbirdSwing", "JailbirdCharge", "JailbirdHit1" },
            new[] { j.windupSFX, j.chargeSwingSFX, j.dashSFX, j.hitSFX }.Select(c => c.name));
        Assert.Same(prefab.GetComponent<AudioSource>(), j.jbAudio);
        Assert.Equal(new[] { "Attack : [LMB]", "Charge : [RMB] (hold)" }, Jailbird.toolTips);
        Assert.StartsWith("on", GeneralModFixes.Plugin.Fixes.First(f => f.Key == "JailbirdRework").Status);
    }

    [Fact]
    public void SwingAndChargedHitThroughTheGame()
    {
        var j = Hold();
        var e = Enemy<EnemyAI>(20, 1.5f);
        Swing(j);
        Assert.Equal(17, e.enemyHP);
        // Knocked from 1.5 to past 3.5.
        Assert.True(e.transform.position.z > 3.5f);
        e.transform.position = new Vector3(0, 0, 8);
        Charge(after: 0.6f);
        // The charged hit takes 5 HP (17 to 12) and spends a charge (5 to 4).
        Assert.Equal(12, e.enemyHP);
        Assert.Equal(4, j.charges);
        Assert.Contains("Jailbird: charged hit on EnemyAI20 (landed: True, charges left: 4).", _game.Log);
    }

    [Fact]
    public void SwingForceGoesByMaxHPAndWeakens()
    {
        var j = Hold();
        // A thin Metal wall at z 1.2 stands between the holder and an enemy at z 2.
        var wall = Box(new Vector3(0, 1, 1.2f), new Vector3(3, 2, 0.4f), 8, "Metal");
        var hidden = Enemy<EnemyAI>(20, 2f);
        Swing(j);
        Assert.Equal(20, hidden.enemyHP); // the wall only sounds
        Assert.Equal(40, Hurt(40)); // and gives no resistance
        foreach (var gone in new[] { wall, hidden.gameObject }) Object.DestroyImmediate(gone);

        // Three enemies side by side at z 1.5, so one swing meets them all.
        var big = Enemy<EnemyAI>(20, 1.5f, -0.7f);
        var mid = Enemy<EnemyAI>(5, 1.5f, 0f, prefabHP: 11);
        var small = Enemy<EnemyAI>(5, 1.5f, 0.6f);
        // Seat 1 connects and stands at z 1.5 too, so the first swing also hits it.
        StartOfRound.Instance.OnPlayerConnectedClientRpc(1, 1);
        var other = StartOfRound.Instance.allPlayerScripts[1];
        other.TeleportPlayer(new Vector3(0, 0, 1.5f));
        // HP of big, mid and small after each of the four swings: big 20 loses 3, 3, 3, then 1 on
        // the weak fourth; mid (5 HP, prefab 11) loses 2 a swing until it dies at -1; small (5)
        // loses 1, 1, 2, then 1.
        int[][] hp = { new[] { 17, 3, 4 }, new[] { 14, 1, 3 }, new[] { 11, -1, 1 }, new[] { 10, -1, 0 } };
        var pushed = new float[2];
        for (int i = 0; i < 4; i++)
        {
            _me.health = 100;
            // Each swing starts with all three back at z 1.5, so every knock is measured from the
            // same line.
            foreach (var e in new[] { big, mid, small }) e.transform.position = new Vector3(e.transform.position.x, 0, 1.5f);
            Swing(j);
            if (i < 2) pushed[i] = big.transform.position.z - 1.5f;
            Assert.Equal(hp[i], new[] { big.enemyHP, mid.enemyHP, small.enemyHP });
            if (i == 0) { Assert.Equal(50, other.health); other.TeleportPlayer(new Vector3(20, 0, -20)); }
            Assert.Equal(i < 3 ? 20 : 30, Hurt(40)); // resisting: half, or 3/4 after a weak landing
            // A second later the resistance is over and 40 costs 40.
            Frames.Run(1f);
            Assert.Equal(40, Hurt(40));
        }
        Assert.True(mid.isEnemyDead && small.isEnemyDead);
        Assert.InRange(pushed[0], 2.1f, 2.4f); // an unknown enemy's knock, falling off by 0.7 a hit
        Assert.InRange(pushed[1] / pushed[0], 0.65f, 0.75f);
    }

    [Fact]
    public void ChargeWindsUpDashesHitsAndProtects()
    {
        var j = Hold();
        // A trigger crate on layer 6 at z 5, in the dash's path before the enemy at z 12.
        var crate = Box(new Vector3(0, 1, 5), Vector3.one, 6, trigger: true).AddComponent<Crate>();
        var e = Enemy<EnemyAI>(8, 12f);
        Scan.SetPressed(true);
        Frames.Run(1f);
        // Winding halves the speed of 4.6.
        Assert.Equal(2.3f, _me.movementSpeed, 3);
        Jump.SetPressed(true);
        Turn(8);
        Assert.False(_me.isJumping);
        Jump.SetPressed(false);
        // The turn of 8 comes out as 2 while winding, a quarter of it.
        Assert.Equal(2f, _me.transform.localEulerAngles.y, 3);
        // Turns back so later checks start from 0.
        Turn(-8);
        Scan.SetPressed(false); // let go before it is charged: nothing
        Frames.Run(1f);
        Assert.Equal(4.6f, _me.movementSpeed, 3);
        // Released before it charged: no dash, full speed.
        Assert.Equal(0f, _me.transform.position.z, 3);

        Scan.SetPressed(true); // held on: it goes by itself 3 s after charging
        // Still unmoved 5.4 s after pressing; by 6.2 s the dash has gone by itself.
        Frames.Run(5.4f);
        Assert.Equal(0f, _me.transform.position.z, 3);
        Frames.Run(0.8f);
        // The crate is hit once, with force 4.
        Assert.Equal((1, 4), (crate.hits, crate.force));
        // 8 HP less the charged hit's 4 leaves 4.
        Assert.Equal(4, e.enemyHP);
        Assert.True(e.transform.position.z > 16f);
        Assert.Equal(4, j.charges);
        Assert.Equal(0, Hurt(30)); // immune, then half damage
        var strong = Enemy<EnemyAI>(20, _me.transform.position.z + 1.5f);
        Swing(j); // the left click is locked for 1 s
        Assert.Equal(20, strong.enemyHP);
        Frames.Run(0.5f);
        // Half of 30.
        Assert.Equal(15, Hurt(30));
        Swing(j); // and weak for 10 s
        // A weak swing takes only 1 of 20.
        Assert.Equal(19, strong.enemyHP);
        foreach (var gone in new[] { strong, e }) Object.DestroyImmediate(gone.gameObject);
        Scan.SetPressed(false);
        Frames.Step();

        StartOfRound.Instance.OnPlayerConnectedClientRpc(1, 1);
        var other = StartOfRound.Instance.allPlayerScripts[1];
        other.TeleportPlayer(_me.transform.position + new Vector3(0, 0, 8));
        // The other player stands 8 ahead, in the dash's path.
        Charge(after: 0.6f);
        Assert.True(other.isPlayerDead); // 150
        Assert.Equal(3, j.charges);
        other.TeleportPlayer(new Vector3(50, 0, -50));

        float from = _me.transform.position.z; // nothing there: 25 for 3 s, then easing off
        Charge(after: 1f);
        Assert.InRange(_me.transform.position.z - from, 22f, 26f);
        Frames.Run(2f);
        Assert.InRange(_me.transform.position.z - from, 72f, 76f);
        Frames.Run(1.5f);
        Assert.InRange(_me.transform.position.z - from, 80f, 85f);
        Assert.Equal(3, j.charges);
    }

    [Fact]
    public void MissesCostSpeedThenMayBlowUp()
    {
        var j = Hold();
        Wall();
        // Speed lost and seconds it lasts for the 1st to 5th miss: 30% for 3 s, 30% for 6 s, 60%
        // for 3 s, 60% for 6 s, 90% for 6 s.
        float[] loss = { 0.3f, 0.3f, 0.6f, 0.6f, 0.9f }, period = { 3, 6, 3, 6, 6 };
        for (int n = 0; n < 5; n++)
        {
            _me.health = 100;
            Charge(after: 0.1f);
            Assert.Equal(85, _me.health); // into a wall at full speed
            Assert.Equal(4.6f * (1 - loss[n]), _me.movementSpeed, 3);
            Assert.Equal(n == 4, j.unstable);
            // 0.3 s before its time is up the speed is still reduced; 1.6 s after that it is back
            // to 4.6.
            Frames.Run(period[n] - 0.3f);
            Assert.Equal(4.6f * (1 - loss[n]), _me.movementSpeed, 3);
            // The fifth miss also drains the stamina.
            if (n == 4) Assert.True(_me.sprintMeter < 0.1f);
            Frames.Run(1.9f);
            Assert.Equal(4.6f, _me.movementSpeed, 3);
        }
        int mark = _game.Log.Length;
        for (int n = 6; n <= 10; n++) // each holds at 6-9 on a 0.73 roll, the 10th goes anyway
        {
            _me.health = 100;
            // The same seed before every charge, so each miss gets the same roll.
            UnityEngine.Random.InitState(0);
            Charge(after: 0.1f);
            Assert.Equal(4.6f, _me.movementSpeed, 3);
        }
        string log = _game.Log.Substring(mark);
        // The 6th to 9th misses held; the 10th blew up.
        Assert.Equal(4, log.Split("it held together this time").Length - 1);
        Assert.Contains("Jailbird: it couldn't take another miss and blew up.", log);
        // The blast destroyed the item, emptied slot 0 and killed the holder.
        Assert.True(j == null && _me.ItemSlots[0] == null && _me.isPlayerDead);

        Land(); // the count starts over when the ship lands
        j = Hold();
        Wall();
        for (int n = 1; n <= 6; n++)
        {
            _me.health = 100;
            UnityEngine.Random.InitState(1); // a 0.249 roll
            Charge(after: 0.1f);
            // The first miss after the new landing costs 30% again, so the miss count restarted.
            if (n == 1) Assert.Equal(4.6f * 0.7f, _me.movementSpeed, 3);
            // With that roll the item survives five misses and blows up on the sixth.
            Assert.Equal(n == 6, j == null);
        }
    }

    [Fact]
    public void LastChargeBlowsUpOnAHitAMissOrItsHoldersDeath()
    {
        var j = Hold(1); // a hit: a ring of blasts
        var undying = Enemy<EnemyAI>(20, 6f);
        // An enemy that cannot die; the blast still removes it, as the null check below shows.
        undying.enemyType.canDie = false;
        // A second enemy 6 to the side of the path, caught only by the blast's ring.
        var ringed = Enemy<EnemyAI>(20, 5.5f, 6f);
        Charge(after: 0.6f);
        Assert.True(j == null && _me.ItemSlots[0] == null && _me.isPlayerDead);
        Assert.True(undying == null && ringed.isEnemyDead);

        foreach (bool miss in new[] { true, false })
        {
            Land();
            j = Hold(1);
            // Near enough at (2, 1) to be killed by the blast; the one at (-6, 0) is out of reach.
            var closest = Enemy<EnemyAI>(20, 1f, 2f);
            var far = Enemy<EnemyAI>(20, 0f, -6f);
            Wall();
            // Either the last charge misses into the wall, or its holder dies.
            if (miss) Charge(after: 0.1f);
            else _me.KillPlayer(Vector3.zero);
            Frames.Step();
            Assert.True(j == null && _me.isPlayerDead);
            Assert.True(closest.isEnemyDead && !far.isEnemyDead);
        }
        Assert.Contains("Jailbird: missed with the last charge, it blew up.", _game.Log);
        Assert.Contains("Jailbird: last charge went off as its holder died.", _game.Log);
        // With two charges left, the holder's death leaves the item whole.
        Land();
        j = Hold(2);
        _me.KillPlayer(Vector3.zero);
        Frames.Step();
        Assert.True(j != null);
    }

    [Fact]
    public void ProtectionWindowsAndLearnedEnemyStrength()
    {
        var j = Hold();
        var body = _me.thisController;
        var first = Enemy<Biter>(50, 1.5f);
        // A touch with no damage in the same frame.
        first.MeetsStandardPlayerCollisionConditions(body);
        Frames.Step();
        _me.DamagePlayer(60); // a frame after the touch: not its doing
        Swing(j);
        // The knock on an enemy whose hit strength is still unknown.
        float unknown = first.transform.position.z - 1.5f;
        Frames.Run(1f);
        first.Bite(body, 30); // a touch and damage together: it hits for 30
        Assert.Equal(10, _me.health);
        // A second Biter of the same name and HP; after the learned 30 it is pushed less.
        var second = Enemy<Biter>(50, 1.5f);
        Swing(j);
        Assert.InRange(unknown, 2.1f, 2.4f);
        Assert.InRange(second.transform.position.z - 1.5f, 1.7f, 2f);

        Land();
        j = Hold();
        body = _me.thisController;
        // One enemy 6 ahead for the charge to hit, and a Biter 2 behind to try touching the
        // holder.
        var e = Enemy<EnemyAI>(50, 6f);
        var biter = Enemy<Biter>(50, -2f);
        Charge(after: 0.3f);
        Assert.Equal(0, Hurt(30)); // immune: no damage but falls
        // Falls still hurt while immune: 100 to 80.
        _me.DamagePlayer(20, fallDamage: true);
        Assert.Equal(80, _me.health);
        // A Bludgeoning death is ignored while immune.
        _me.KillPlayer(Vector3.zero, causeOfDeath: CauseOfDeath.Bludgeoning);
        Assert.Null(biter.MeetsStandardPlayerCollisionConditions(body)); // and untouchable
        Frames.Run(1f);
        Assert.Equal(15, Hurt(29)); // then half, rounded up
        Frames.Run(2f);
        // 3 s after the charge the holder takes full damage again.
        Assert.Equal(30, Hurt(30));
        // A second hit spends another charge, leaving 3.
        Charge(after: 0.3f);
        Assert.Equal(3, j.charges);
        // A Gravity death still kills the holder.
        _me.KillPlayer(Vector3.zero, causeOfDeath: CauseOfDeath.Gravity);
        Assert.True(_me.isPlayerDead);
    }
}
