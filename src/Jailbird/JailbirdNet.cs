/*
 * Carries every Jailbird event over one named custom message whose payload is always the same: an
 * event byte, a network object id, an int argument and a vector. Send applies an event locally
 * through Handle first and then forwards it: the host sends it to every other client, and a client
 * sends it to the host. When the host receives an event, it relays it to everyone except the
 * sender and itself before handling it, so every peer ends up running Handle once. Handle resolves
 * the object id to sounds, charge and glow updates, short knockback coroutines, explosions or a
 * despawn. Update must run every frame, because it registers the handler for each new session and
 * runs the Hello/HelloBack check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GeneralModFixes.Fixes.Jailbird
{
    /// <summary>
    /// Everything sent between host and client for the Jailbird: the windup,
    /// swings, hits, charges, knocking enemies and players back, explosions,
    /// removal, and the check that everyone has the rework on.
    /// </summary>
    internal static class JailbirdNet
    {
        /// <summary>
        /// Both ends register and send under this exact name, so a peer using a different name
        /// never sees these messages.
        /// </summary>
        const string Msg = "gardero.OptionalFixesAndAddons.Jailbird";
        /// <summary>
        /// The payload is a 1-byte event, an 8-byte ulong, a 4-byte int and a 12-byte Vector3,
        /// which makes 25 bytes.
        /// </summary>
        const int Size = 25;
        /// <summary>
        /// This is the manager the handler was registered on. It is null outside a session, and
        /// then Send and SendTo only act locally. Update compares it with the current manager to
        /// detect a new session.
        /// </summary>
        static CustomMessagingManager _registered;
        /// <summary>
        /// Holds the realtime at which the host next broadcasts Hello. It starts at 0, so the first
        /// host Update sends one at once.
        /// </summary>
        static float _nextHello;
        /// <summary>
        /// On a client, these three fields track when the session started, whether a Hello arrived,
        /// and whether the missing-host warning was already shown.
        /// </summary>
        static float _joinedAt;
        static bool _hostConfirmed;
        static bool _warnedHost;
        /// <summary>
        /// A knockback is spread over this many seconds instead of being applied in one frame.
        /// </summary>
        const float PushTime = 0.25f;
        /// <summary>
        /// The same radius picks the closest enemy in Explode and selects the victims around each
        /// blast point in DoExplosion.
        /// </summary>
        internal const float ExplosionRadius = 4f;
        /// <summary>
        /// A ring puts 8 extra blasts at 45-degree steps, 3.5 units from the centre.
        /// </summary>
        const int RingCount = 8;
        const float RingRadius = 3.5f;

        /// <summary>
        /// These are host-only, per client: when an unconfirmed client was first seen, who answered
        /// Hello, and who was already warned about.
        /// </summary>
        static readonly Dictionary<ulong, float> FirstSeen = new Dictionary<ulong, float>();
        static readonly HashSet<ulong> Confirmed = new HashSet<ulong>();
        static readonly HashSet<ulong> Warned = new HashSet<ulong>();

        /// <summary>
        /// The receiver casts the raw byte back to Ev, so the numbering must be the same on every
        /// peer.
        /// </summary>
        public enum Ev : byte
        {
            Windup = 1,
            Cancel = 2,
            DashStart = 3,
            DashEnd = 4,
            Swing = 5,
            HitSound = 6,
            Charges = 7,
            KnockEnemy = 8,
            KnockPlayer = 9,
            Explode = 10,
            AskCharges = 11,
            Hello = 12,
            HelloBack = 13,
            Remove = 14,
            Unstable = 15,
        }

        /// <summary>Handled here first, then passed on: from the host to every
        /// client, from a client to the host.</summary>
        public static void Send(Ev ev, ulong id, int a = 0, Vector3 v = default)
        {
            // Handling locally first lets the sender see its own effect without a round trip. The
            // sender's own id is passed as the sender.
            Handle(ev, id, a, v, LocalId);
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || _registered == null)
            {
                return;
            }
            if (nm.IsServer)
            {
                // The host skips itself because it has already handled the event just above.
                SendTo(nm.ConnectedClientsIds.Where(c => c != nm.LocalClientId), ev, id, a, v);
                return;
            }
            SendTo(new[] { NetworkManager.ServerClientId }, ev, id, a, v);
        }

        static ulong LocalId
        {
            get
            {
                if (NetworkManager.Singleton == null)
                {
                    // With no NetworkManager, the local id falls back to 0.
                    return 0ul;
                }
                return NetworkManager.Singleton.LocalClientId;
            }
        }

        static void SendTo(IEnumerable<ulong> targets, Ev ev, ulong id, int a, Vector3 v)
        {
            // The targets are materialised to a list so they can be counted. An empty target list,
            // for example a host alone, sends nothing.
            List<ulong> to = targets.ToList();
            if (to.Count == 0 || _registered == null)
            {
                return;
            }
            try
            {
                // The writer is sized to exactly Size bytes. The write order here must match the
                // read order in OnMessage. A failed send is only logged, and the local effect has
                // already happened.
                using (FastBufferWriter writer = new FastBufferWriter(Size, Allocator.Temp))
                {
                    writer.WriteValueSafe((byte)ev);
                    writer.WriteValueSafe(id);
                    writer.WriteValueSafe(a);
                    writer.WriteValueSafe(v);
                    _registered.SendNamedMessage(Msg, to, writer, NetworkDelivery.Reliable);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Jailbird: couldn't send to other players: " + e.Message);
            }
        }

        public static void KnockEnemy(EnemyAI e, Vector3 push, PlayerControllerB attacker)
        {
            // The int carries the attacker's playerClientId, or -1 when there is none. Alert
            // ignores negative indexes, so a knock without an attacker only pushes.
            Send(Ev.KnockEnemy, e.NetworkObjectId, attacker != null ? (int)attacker.playerClientId : -1, push);
        }

        public static void KnockPlayer(PlayerControllerB p, Vector3 push)
        {
            // The id is unused here. The int names the target player, and only that player's own
            // client moves itself.
            Send(Ev.KnockPlayer, 0ul, (int)p.playerClientId, push);
        }

        public static void SetUnstable(JailbirdItem item)
        {
            Send(Ev.Unstable, item.NetworkObjectId, 1);
        }

        /// <summary>The closest living enemy within reach goes along, so it's
        /// killed even if the blast alone wouldn't.</summary>
        public static void Explode(Vector3 at, bool ring)
        {
            // Because best starts at ExplosionRadius, only enemies within 4 units can be chosen,
            // and each closer one replaces the last. Id 0 means none was found, and ring is sent
            // as 1 or 0.
            EnemyAI closest = null;
            float best = ExplosionRadius;
            RoundManager round = RoundManager.Instance;
            if (round != null)
            {
                foreach (EnemyAI enemy in round.SpawnedEnemies)
                {
                    if (enemy == null || enemy.isEnemyDead)
                    {
                        continue;
                    }
                    float distance = Vector3.Distance(enemy.transform.position, at);
                    if (distance <= best)
                    {
                        best = distance;
                        closest = enemy;
                    }
                }
            }
            Send(Ev.Explode, closest != null ? closest.NetworkObjectId : 0ul, ring ? 1 : 0, at);
        }

        public static void Remove(GrabbableObject item)
        {
            Send(Ev.Remove, item.NetworkObjectId);
        }

        public static void SetCharges(JailbirdItem item, int n)
        {
            Send(Ev.Charges, item.NetworkObjectId, n);
        }

        /// <summary>A client asks the host how many charges the item has.</summary>
        public static void AskCharges(JailbirdItem item)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // The host holds the real count, so only a connected client asks. The reply comes back
            // as an ordinary Charges event.
            if (nm == null || nm.IsServer || _registered == null)
            {
                return;
            }
            SendTo(new[] { NetworkManager.ServerClientId }, Ev.AskCharges, item.NetworkObjectId, 0, default);
        }

        static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Fields are read in the order SendTo wrote them. A short or malformed buffer
                // throws and is logged as a bad message.
                reader.ReadValueSafe(out byte raw);
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out int a);
                reader.ReadValueSafe(out Vector3 v);
                Ev ev = (Ev)raw;
                NetworkManager nm = NetworkManager.Singleton;
                switch (ev)
                {
                    // Hello reaches a client only from the host. It marks the host as confirmed
                    // and answers with HelloBack, and it is not passed to Handle.
                    case Ev.Hello:
                        _hostConfirmed = true;
                        SendTo(new[] { NetworkManager.ServerClientId }, Ev.HelloBack, 0ul, 0, default);
                        return;
                    case Ev.HelloBack:
                        // On the host, this records the sender as running the rework, which stops
                        // the unconfirmed-player warning for them in Update.
                        Confirmed.Add(sender);
                        return;
                    case Ev.AskCharges:
                        // Only the host answers, and only to the client that asked, with its own
                        // charges value.
                        if (nm.IsServer)
                        {
                            JailbirdItem item = Item(id);
                            if (item is not null)
                            {
                                SendTo(new[] { sender }, Ev.Charges, id, item.charges, default);
                            }
                        }
                        return;
                    default:
                        // The host relays every other event to all clients except the original
                        // sender and itself, then handles it with the real sender id. A client
                        // that receives a relay only handles it.
                        if (nm.IsServer)
                        {
                            SendTo(nm.ConnectedClientsIds.Where(c => c != sender && c != nm.LocalClientId), ev, id, a, v);
                        }
                        Handle(ev, id, a, v, sender);
                        return;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Jailbird: bad message: " + e.Message);
            }
        }

        static JailbirdItem Item(ulong id)
        {
            // Returns null if the id is not a spawned object or has no JailbirdItem, so the Handle
            // cases that use it check for null.
            NetworkSpawnManager spawns = NetworkManager.Singleton?.SpawnManager;
            if (spawns == null || !spawns.SpawnedObjects.TryGetValue(id, out NetworkObject obj) || obj == null)
            {
                return null;
            }
            return obj.GetComponent<JailbirdItem>();
        }

        static void Handle(Ev ev, ulong id, int a, Vector3 v, ulong sender)
        {
            try
            {
                // This runs on every peer, including the one that sent the event. Any exception is
                // caught and logged with the event name, so one bad event doesn't stop later ones.
                switch (ev)
                {
                    case Ev.Windup:
                    {
                        JailbirdItem item = Item(id);
                        item?.PlayLoop(item.windupSFX);
                        item?.BallSpin?.Spin();
                        break;
                    }
                    case Ev.Cancel:
                    {
                        JailbirdItem item = Item(id);
                        item?.FadeOut(0.15f);
                        item?.BallSpin?.Return(true);
                        break;
                    }
                    case Ev.DashStart:
                        Item(id)?.PlayLoop(Item(id).dashSFX);
                        break;
                    case Ev.DashEnd:
                    {
                        JailbirdItem item = Item(id);
                        if (item != null)
                        {
                            item.FadeOut(0.1f);
                            item.BallSpin?.Return(false);
                            item.Noise(20f, 0.9f);
                            // The int picks the sound: -1 plays the hit sound. Any other value
                            // plays the charge swing, and values of 0 or more also play that
                            // surface. For example, 3 gives the charge swing plus PlaySurface(3),
                            // while -2 gives the charge swing alone.
                            if (a == -1)
                            {
                                item.OneShot(item.hitSFX);
                            }
                            else
                            {
                                item.OneShot(item.chargeSwingSFX);
                                if (a >= 0)
                                {
                                    item.PlaySurface(a);
                                }
                            }
                        }
                        break;
                    }
                    case Ev.Swing:
                    {
                        JailbirdItem item = Item(id);
                        item?.OneShot(item.m1SwingSFX);
                        item?.Noise(10f, 0.5f);
                        break;
                    }
                    case Ev.HitSound:
                    {
                        JailbirdItem item = Item(id);
                        item?.PlaySurface(a);
                        item?.Noise(17f, 0.8f);
                        break;
                    }
                    case Ev.Charges:
                    {
                        JailbirdItem item = Item(id);
                        if (item != null)
                        {
                            // An incoming count is clamped into 0..MaxCharges before the glow is
                            // updated, so an out-of-range value can't reach the item.
                            item.charges = Mathf.Clamp(a, 0, JailbirdItem.MaxCharges);
                            item.UpdateGlow();
                        }
                        break;
                    }
                    case Ev.KnockEnemy:
                    {
                        NetworkSpawnManager spawns = NetworkManager.Singleton?.SpawnManager;
                        if (spawns != null && spawns.SpawnedObjects.TryGetValue(id, out NetworkObject obj) && obj != null)
                        {
                            EnemyAI enemy = obj.GetComponent<EnemyAI>();
                            // Every peer receives the knock, but only the enemy's owner alerts and
                            // moves it, so the push is applied exactly once.
                            if (enemy != null && enemy.IsOwner)
                            {
                                Alert(enemy, a);
                                Plugin.Instance.StartCoroutine(PushEnemy(enemy, v));
                            }
                        }
                        break;
                    }
                    case Ev.KnockPlayer:
                    {
                        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
                        // Only the client whose local player matches the id in the int, and is
                        // alive, pushes itself.
                        if (local != null && (int)local.playerClientId == a && !local.isPlayerDead)
                        {
                            Plugin.Instance.StartCoroutine(PushPlayer(local, v));
                        }
                        break;
                    }
                    case Ev.Explode:
                        DoExplosion(v, id, a == 1);
                        break;
                    case Ev.Unstable:
                    {
                        JailbirdItem item = Item(id);
                        if (item != null)
                        {
                            item.unstable = true;
                            item.UpdateGlow();
                        }
                        break;
                    }
                    case Ev.Remove:
                    {
                        NetworkManager nm = NetworkManager.Singleton;
                        // The despawn happens only on the host, and only for a spawned object that
                        // carries a GrabbableObject. Clients just forward the request.
                        if (nm != null && nm.IsServer && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj) && obj != null && obj.IsSpawned && obj.GetComponent<GrabbableObject>() != null)
                        {
                            obj.Despawn(true);
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Jailbird ({ev}): {e.Message}");
            }
        }

        /// <summary>The hit enemy turns to the attacker, hears them, and goes
        /// after them if it had no target.</summary>
        static void Alert(EnemyAI e, int playerIndex)
        {
            // An invalid or negative index, such as -1 when there is no attacker, returns before
            // anything changes.
            StartOfRound round = StartOfRound.Instance;
            if (round == null || playerIndex < 0 || playerIndex >= round.allPlayerScripts.Length)
            {
                return;
            }
            PlayerControllerB player = round.allPlayerScripts[playerIndex];
            if (player == null || player.isPlayerDead || e.isEnemyDead)
            {
                return;
            }
            Vector3 toPlayer = player.transform.position - e.transform.position;
            // Only yaw is kept, so the enemy turns without tilting. A player closer than 0.1 units
            // horizontally (a squared length of 0.01) leaves the rotation unchanged.
            toPlayer.y = 0f;
            // Each reaction sits in its own try, so if one throws for this enemy type, the others
            // still run.
            try
            {
                if (toPlayer.sqrMagnitude > 0.01f)
                {
                    e.transform.rotation = Quaternion.LookRotation(toPlayer);
                }
            }
            catch
            {
            }
            try
            {
                e.DetectNoise(player.transform.position, 1f, 0, 0);
            }
            catch
            {
            }
            try
            {
                if (e.targetPlayer == null)
                {
                    e.SetMovingTowardsTargetPlayer(player);
                }
            }
            catch
            {
            }
            DiagnosticsTelemetry.JailbirdAlerts++;
        }

        static IEnumerator PushEnemy(EnemyAI e, Vector3 push)
        {
            // Each frame moves push times deltaTime/PushTime, so the steps add up to about the
            // whole push over 0.25 s. At 60 fps, a push of 2 gives roughly 15 steps of about 0.033
            // each.
            float t = 0f;
            while (t < PushTime)
            {
                // The push stops early if the enemy dies or its agent is disabled or off the
                // NavMesh.
                if (e == null || e.isEnemyDead || e.agent == null || !e.agent.enabled || !e.agent.isOnNavMesh)
                {
                    yield break;
                }
                e.agent.Move(push * (Time.deltaTime / PushTime));
                yield return null;
                t += Time.deltaTime;
            }
        }

        static IEnumerator PushPlayer(PlayerControllerB p, Vector3 push)
        {
            // The player is moved through its CharacterController in the same per-frame fractions.
            // It stops on death, a special interaction, or climbing a ladder.
            float t = 0f;
            while (t < PushTime)
            {
                if (p == null || p.isPlayerDead || p.inSpecialInteractAnimation || p.isClimbingLadder)
                {
                    yield break;
                }
                p.thisController.Move(push * (Time.deltaTime / PushTime));
                yield return null;
                t += Time.deltaTime;
            }
        }

        /// <summary>One blast, or a ring of blasts around it; then every enemy in
        /// reach of one, and the closest one sent along, is killed by its owner.</summary>
        static void DoExplosion(Vector3 at, ulong closestEnemy, bool ring)
        {
            List<Vector3> points = new List<Vector3> { at };
            if (ring)
            {
                for (int i = 0; i < RingCount; i++)
                {
                    // Point i sits at angle i × 45° around the vertical axis. For example, i = 2
                    // is forward rotated by 90°, which is 3.5 units along +x from the centre.
                    points.Add(at + Quaternion.Euler(0f, i * 360f / RingCount, 0f) * Vector3.forward * RingRadius);
                }
            }
            // The flag is cleared in finally, so an exception during a spawn can't leave it set.
            JailbirdRework.Bypass = true;
            try
            {
                foreach (Vector3 point in points)
                {
                    Landmine.SpawnExplosion(point, true, 0f, 6f, 50, 40f, null, false);
                }
            }
            finally
            {
                JailbirdRework.Bypass = false;
            }

            List<EnemyAI> victims = new List<EnemyAI>();
            NetworkSpawnManager spawns = NetworkManager.Singleton?.SpawnManager;
            // The enemy chosen by the sender is killed even if this peer's copy of it is out of
            // reach, because positions can differ between peers.
            if (closestEnemy != 0ul && spawns != null && spawns.SpawnedObjects.TryGetValue(closestEnemy, out NetworkObject obj) && obj != null && obj.TryGetComponent(out EnemyAI closest))
            {
                victims.Add(closest);
            }
            RoundManager round = RoundManager.Instance;
            if (round != null)
            {
                foreach (EnemyAI enemy in round.SpawnedEnemies)
                {
                    // Any enemy within 4 units of any blast point is added. Contains keeps the
                    // closest enemy from being added twice.
                    if (enemy != null && !victims.Contains(enemy) && points.Any(p => Vector3.Distance(enemy.transform.position, p) <= ExplosionRadius))
                    {
                        victims.Add(enemy);
                    }
                }
            }
            foreach (EnemyAI enemy in victims)
            {
                // Only the owner of each enemy kills it, so every peer runs this but each enemy
                // dies once.
                if (enemy == null || enemy.isEnemyDead || !enemy.IsOwner)
                {
                    continue;
                }
                try
                {
                    enemy.KillEnemyOnOwnerClient(!enemy.enemyType.canDie);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Jailbird explosion: " + e.Message);
                }
            }
        }

        /// <summary>Registers the message on each new session; the host says hello
        /// every ten seconds and warns about players that never answer, a client
        /// warns when the host never said hello.</summary>
        public static void Update()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // With no session, the registration is dropped so the next session registers again.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                _registered = null;
                return;
            }
            // A different manager means a new session. The handler is registered on it, and all
            // handshake state is reset.
            if (_registered != nm.CustomMessagingManager)
            {
                _registered = nm.CustomMessagingManager;
                _registered.RegisterNamedMessageHandler(Msg, OnMessage);
                _hostConfirmed = _warnedHost = false;
                _joinedAt = Time.realtimeSinceStartup;
                FirstSeen.Clear();
                Confirmed.Clear();
                Warned.Clear();
            }
            float now = Time.realtimeSinceStartup;
            if (!nm.IsServer)
            {
                // A client warns once if no Hello has come within 20 s of joining.
                if (!_hostConfirmed && !_warnedHost && now - _joinedAt > 20f)
                {
                    _warnedHost = true;
                    Warn("Jailbird rework", "The host doesn't have the Jailbird rework on. Turn it off, or ask the host to turn it on, or the Jailbird won't work right.");
                }
                return;
            }
            if (now >= _nextHello)
            {
                _nextHello = now + 10f;
                // The host resends Hello every 10 s, which also reaches clients that join later.
                SendTo(nm.ConnectedClientsIds.Where(c => c != nm.LocalClientId), Ev.Hello, 0ul, 0, default);
            }
            foreach (ulong client in nm.ConnectedClientsIds)
            {
                if (client == nm.LocalClientId || Confirmed.Contains(client))
                {
                    continue;
                }
                // The first pass only records when the client was seen. After 25 s without a
                // HelloBack, the client is warned about once, because Warned.Add returns false
                // after the first time.
                if (!FirstSeen.TryGetValue(client, out float seen))
                {
                    FirstSeen[client] = now;
                }
                else if (now - seen > 25f && Warned.Add(client))
                {
                    Warn("Jailbird rework", PlayerName(client) + " doesn't have the Jailbird rework on. The Jailbird won't work right for them.");
                }
            }
        }

        static string PlayerName(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            // Looks the client id up in the round's player list. If the id or the player slot is
            // missing, it uses a generic name.
            if (round != null && round.ClientPlayerList.TryGetValue(clientId, out int index) && index < round.allPlayerScripts.Length)
            {
                return round.allPlayerScripts[index].playerUsername;
            }
            return "A player";
        }

        static void Warn(string header, string body)
        {
            // The warning is always logged. The HUD tip is attempted separately, so a missing HUD
            // doesn't lose the warning.
            Plugin.Log.LogWarning(body);
            try
            {
                HUDManager.Instance?.DisplayTip(header, body, true, false, "LC_Tip1");
            }
            catch
            {
            }
        }
    }
}
