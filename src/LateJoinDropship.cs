/*
 * Brings players who join mid-round onto the moon by dropship instead of into the ship, with the
 * host running all the timing. When a client finishes building the level after the round started,
 * the host sends it a named message that kills its local player so it spectates. Once the host
 * sees that player dead, it queues the player index and calls the item dropship through
 * reflection. When the dropship lands, every client revives that player next to it. If the ship
 * leaves first or the wait runs out, they are revived at their spawn spot in the ship instead. All
 * state is static and is cleared on each new round and each new messaging session, and while
 * anyone is pending or queued the automatic ship departure is held back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.AI;

namespace GeneralModFixes.Fixes
{
    internal static class LateJoinExtensions
    {
        /// <summary>
        /// Returns a list copy of the connected client ids, or an empty list when there is no
        /// NetworkManager, so callers can enumerate it safely.
        /// </summary>
        public static IEnumerable<ulong> ConnectedClientsList(this StartOfRound a) =>
            NetworkManager.Singleton != null ? NetworkManager.Singleton.ConnectedClientsIds.ToList() : new List<ulong>();
    }

    /// <summary>
    /// All working state is static; the instance only serves as the Fix entry point and for IsOn
    /// and Failed reporting through Instance.
    /// </summary>
    internal sealed class LateJoinDropship : Fix
    {
        /// <summary>
        /// Name of the custom named message; host and clients must register and send under the same
        /// string for the events to arrive.
        /// </summary>
        const string Msg = "gardero.OptionalFixesAndAddons.Dropoff";
        /// <summary>
        /// Also reused in ShowAnnouncement as the longest time to wait for a free dialogue box.
        /// </summary>
        const float CallAfter = 20;      // round start -> first dropship call for joiners
        const float GiveUpAfter = 120;   // put them in the ship if it never came
        const float AfterLeaveCooldown = 12; // don't re-call the ship right after it left
        const float ConfirmTimeout = 10; // a player that never confirmed spectating: just in the ship
        const string AnnounceText = "The Company has sent new employees to assist you in your scavenging. They will arrive on the dropship soon.";
        /// <summary>
        /// Set by the first announcement and cleared by DropAll and NewRound, so each batch of
        /// drop-offs is announced once.
        /// </summary>
        static bool _announcedThisTrip;
        /// <summary>
        /// The enum is written on the wire as its byte value, so these numbers must match on host
        /// and clients.
        /// </summary>
        enum Ev : byte { WaitForDropship = 1, Revive = 2, Announce = 3 }
        internal static LateJoinDropship Instance;

        /// <summary>
        /// Keyed by client id, with times from realtimeSinceStartup; entries move to Queue, or are
        /// dropped, in ConfirmPending.
        /// </summary>
        static readonly Dictionary<ulong, float> Pending = new Dictionary<ulong, float>(); // joiner confirming spectating -> when they joined
        /// <summary>
        /// Holds player object indices into allPlayerScripts, not client ids; PlayerLeft removes
        /// each collection by its own key.
        /// </summary>
        static readonly List<int> Queue = new List<int>();                                  // confirmed dead -> waiting for the dropship

        /// <summary>
        /// The messaging manager the handler is currently registered on; while null, Send only
        /// handles the host's own copy.
        /// </summary>
        static CustomMessagingManager _registered;
        static MethodInfo _landShip;
        static MethodInfo _deliverVehicle;
        /// <summary>
        /// Time.time when the queue went from empty to one entry; GiveUpAfter is measured from it.
        /// </summary>
        static float _waitingSince;
        /// <summary>
        /// Counts frames only while calling the dropship is allowed; a full CallAfter of them
        /// triggers one call.
        /// </summary>
        static float _callTimer;
        /// <summary>
        /// Set when deliveringOrder goes from true to false, to keep the next call away from a
        /// dropship that just left.
        /// </summary>
        static float _cooldownUntil;
        static bool _wasDelivering;
        /// <summary>
        /// Cached dropship; DropshipTick overwrites it with the instance it is ticking on the
        /// server.
        /// </summary>
        static ItemDropship _dropship;

        /// <summary>
        /// Client ids that need no drop-off this round; Add returning false also stops a second
        /// level-built report from the same client being handled twice.
        /// </summary>
        static readonly HashSet<ulong> InRoundFromStart = new HashSet<ulong>();

        public override string Key => "LateJoinDropship";
        public override string Title => "Mid-round joiners arrive by dropship";
        public override string Section => "5. Mod reworks";
        public override string Requires => "VeryLateCompany";
        public override string Description => "Players who join mid-round watch as spectators until the dropship drops them off next to it (it gets called if it isn't coming already).\n" +
                                           "While someone is waiting for it, the round doesn't end even if everyone else is dead. Only the host needs this on.";

        internal static bool IsOn => Instance != null && Instance.Active;

        /// <summary>
        /// Resolved on first use in ShowAnnouncement and read in IsDialogueBusy.
        /// </summary>
        static FieldInfo _readingDialogue;

        /// <summary>
        /// Instance is set before the checks so later code can report failures. Both Skip paths
        /// return before any patch is applied, so nothing is half-installed.
        /// </summary>
        public override void Install(Harmony h)
        {
            Instance = this;
            if (!Chainloader.PluginInfos.ContainsKey(VeryLateCompanyFixes.Guid)) { Skip("VeryLateCompany not installed"); return; }
            _landShip = AccessTools.Method(typeof(ItemDropship), "LandShipOnServer");
            _deliverVehicle = AccessTools.Method(typeof(ItemDropship), "DeliverVehicleOnServer");
            // Only the landing method is required; a null vehicle-delivery method makes
            // DropshipTick fall back to landing the ship.
            if (_landShip == null) { Skip("the dropship's code changed"); return; }

            h.Patch(AccessTools.Method(typeof(ItemDropship), "Update"),
                postfix: new HarmonyMethod(typeof(LateJoinDropship), nameof(DropshipTick)));
            // High priority makes this prefix run early, so it can stop the automatic leave while
            // someone waits.
            h.Patch(AccessTools.Method(typeof(StartOfRound), "ShipLeaveAutomatically"),
                prefix: new HarmonyMethod(typeof(LateJoinDropship), nameof(HoldRound)) { priority = Priority.VeryHigh });
            h.Patch(AccessTools.Method(typeof(StartOfRound), "ShipLeave"),
                prefix: new HarmonyMethod(typeof(LateJoinDropship), nameof(ShipLeaving)));
            h.Patch(AccessTools.Method(typeof(StartOfRound), "OnPlayerDC"),
                postfix: new HarmonyMethod(typeof(LateJoinDropship), nameof(PlayerLeft)));
            h.Patch(AccessTools.Method(typeof(StartOfRound), "StartGame"),
                postfix: new HarmonyMethod(typeof(LateJoinDropship), nameof(NewRound)));
            h.Patch(AccessTools.Method(typeof(RoundManager), "FinishedGeneratingLevelServerRpc"),
                postfix: new HarmonyMethod(typeof(LateJoinDropship), nameof(SomeoneBuiltLevel)));
            On();
        }

        /// <summary>
        /// Registers the message handler once per messaging manager. A new session has a new
        /// manager, which triggers re-registration and clears leftovers from the old session. When
        /// not listening, _registered is reset so the next session registers again.
        /// </summary>
        public override void Update()
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.CustomMessagingManager == null) { _registered = null; return; }
            if (_registered == net.CustomMessagingManager) return;
            _registered = net.CustomMessagingManager;
            _registered.RegisterNamedMessageHandler(Msg, OnMessage);
            Pending.Clear(); Queue.Clear();
        }

        /// <summary>
        /// StartGame postfix. On the server, everyone connected at round start counts as present
        /// from the start, so only clients that report later are treated as late joiners.
        /// </summary>
        static void NewRound()
        {
            Pending.Clear(); Queue.Clear();
            _callTimer = 0f;
            _announcedThisTrip = false;
            InRoundFromStart.Clear();
            var net = NetworkManager.Singleton;
            if (net != null && net.IsServer)
                foreach (var id in net.ConnectedClientsIds) InRoundFromStart.Add(id);
        }

        /// <summary>
        /// Postfix on the level-built server RPC. It skips the host itself and any client already
        /// recorded, and waits two seconds before handling a newcomer.
        /// </summary>
        static void SomeoneBuiltLevel(ulong clientId)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || clientId == net.LocalClientId || !InRoundFromStart.Add(clientId)) return;
            Plugin.Instance.StartCoroutine(Later(2f, () => OnLateJoinerReady(clientId)));
        }

        /// <summary>
        /// Runs the action after a delay on the plugin's coroutine runner; exceptions go to Failed
        /// instead of being lost inside the coroutine.
        /// </summary>
        static IEnumerator Later(float seconds, Action a)
        {
            yield return new WaitForSeconds(seconds);
            try { a(); }
            catch (Exception x) { Instance?.Failed(x); }
        }

        // true = this mod handles that player, don't put them in the ship
        internal static bool OnLateJoinerReady(ulong clientId)
        {
            // Every false return leaves the joiner to the game's normal flow, which is being in
            // the ship.
            if (!IsOn) return false;
            var sor = StartOfRound.Instance;
            var net = NetworkManager.Singleton;
            if (sor == null || net == null || !net.IsServer) return false;
            // The drop-off only applies while landed on a moon; in orbit, during landing or while
            // leaving, joiners are handled normally.
            if (!sor.shipHasLanded || sor.shipIsLeaving || sor.inShipPhase) return false; // orbit / landing: normal flow

            if (Dropship() == null) { Plugin.Log.LogInfo("Late joiner: this moon has no dropship, they join in the ship."); return false; }

            // Real time is used so the ten-second confirm window keeps running even when game time
            // is scaled.
            Pending[clientId] = Time.realtimeSinceStartup;
            // Only this client is told to start spectating; the host learns it worked by seeing
            // the player dead in ConfirmPending.
            Send(new[] { clientId }, Ev.WaitForDropship, 0, default);
            Plugin.Log.LogInfo($"Late joiner {clientId}: spectating until the dropship drops them off.");
            return true;
        }

        // console helper: pretend LOCAL just died and wants the dropship
        public static string TestDropOff()
        {
            if (!IsOn) return "The late-join dropship isn't on (needs VeryLateCompany and the setting).";
            var sor = StartOfRound.Instance;
            var net = NetworkManager.Singleton;
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (sor == null || net == null || !net.IsServer || me == null) return "Host only, in a game.";
            if (!sor.shipHasLanded || sor.shipIsLeaving) return "Only while landed on a moon.";
            if (Dropship() == null) return "This moon has no dropship.";
            if (!me.isPlayerDead) return "Die first (and turn on 'keep round alive').";
            int idx = (int)me.playerClientId;
            if (!Queue.Contains(idx)) Queue.Add(idx);
            // The give-up clock starts only for the first queued player; players added later share
            // the earlier start time.
            if (Queue.Count == 1) _waitingSince = Time.time;
            AnnounceOnce();
            return "Queued: the dropship will come and drop you off.";
        }

        /// <summary>
        /// FindObjectOfType returns null on moons without a dropship, and then the search is
        /// repeated on every call.
        /// </summary>
        static ItemDropship Dropship()
        {
            if (_dropship == null) _dropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
            return _dropship;
        }

        /// <summary>
        /// Postfix on ItemDropship.Update, so on the server it runs every frame. It tracks the
        /// dropship leaving, promotes confirmed spectators, then either gives up, drops players
        /// off, or counts toward calling the dropship.
        /// </summary>
        static void DropshipTick(ItemDropship __instance)
        {
            try
            {
                if (!__instance.IsServer) return;
                _dropship = __instance;
                var sor = StartOfRound.Instance;
                if (sor == null) return;

                // Falling-edge check: if deliveringOrder was true last frame and false now at
                // Time.time 300, no call is made before 312.
                if (_wasDelivering && !__instance.deliveringOrder)
                    _cooldownUntil = Time.time + AfterLeaveCooldown;
                _wasDelivering = __instance.deliveringOrder;

                // Runs even when the queue is empty, because that is how pending joiners enter the
                // queue.
                ConfirmPending(sor);

                // Resetting here makes each new wait start a full CallAfter count.
                if (Queue.Count == 0) { _callTimer = 0f; return; }

                // Example: first queued at Time.time 100; from just after 220 everyone queued is
                // revived in the ship.
                if (Time.time - _waitingSince > GiveUpAfter)
                {
                    Plugin.Log.LogWarning("Late joiners: the dropship didn't make it in time, putting them in the ship.");
                    DropAll(inShip: true, ship: __instance);
                    return;
                }

                // A vehicle delivery counts as arrived once its vehicle is untethered, even though
                // shipLanded stays false.
                bool arrived = __instance.shipLanded || (__instance.deliveringVehicle && __instance.untetheredVehicle);
                if (arrived)
                {
                    // A landed dropship with closed doors is asked to open, and players are
                    // dropped off in the same frame.
                    if (__instance.shipLanded && !__instance.shipDoorsOpened) __instance.TryOpeningShip();
                    DropAll(inShip: false, ship: __instance);
                    return;
                }

                // No call while the dropship is already delivering, when the main ship is not
                // landed or is leaving, or during the cooldown.
                if (__instance.deliveringOrder || !sor.shipHasLanded || sor.shipIsLeaving || Time.time < _cooldownUntil)
                    return;

                _callTimer += Time.deltaTime;
                if (_callTimer < CallAfter) return;
                // After a call the count restarts, so if the dropship still does not come it is
                // called again every 20 seconds of eligible time.
                _callTimer = 0f;

                var term = UnityEngine.Object.FindObjectOfType<Terminal>();
                // An orderedVehicleFromTerminal other than -1 means a vehicle order exists, and
                // then the vehicle delivery path is invoked instead of the plain landing.
                if (term != null && term.orderedVehicleFromTerminal != -1 && _deliverVehicle != null)
                    _deliverVehicle.Invoke(__instance, null);
                else
                    _landShip.Invoke(__instance, null);
                Plugin.Log.LogInfo($"Late joiners: called the dropship for {Queue.Count} player(s).");
            }
            catch (Exception x) { Instance?.Failed(x); }
        }

        /// <summary>
        /// Iterates over a copy because entries are removed during the loop. A client missing from
        /// ClientPlayerList is dropped. A dead player moves into Queue by player index. One still
        /// alive after ConfirmTimeout real seconds is dropped and keeps playing from the ship.
        /// </summary>
        static void ConfirmPending(StartOfRound sor)
        {
            if (Pending.Count == 0) return;
            foreach (var kv in Pending.ToList())
            {
                if (!sor.ClientPlayerList.TryGetValue(kv.Key, out int idx))
                {
                    Pending.Remove(kv.Key);
                    continue;
                }
                var p = sor.allPlayerScripts[idx];
                if (p.isPlayerDead)
                {
                    Pending.Remove(kv.Key);
                    if (!Queue.Contains(idx)) Queue.Add(idx);
                    if (Queue.Count == 1) _waitingSince = Time.time;
                    AnnounceOnce();
                }
                else if (Time.realtimeSinceStartup - kv.Value > ConfirmTimeout)
                {
                    Pending.Remove(kv.Key); // no Fixes on their side, stays in the ship
                    Plugin.Log.LogInfo($"Late joiner {kv.Key} didn't start spectating (no Optional Fixes & Addons?), they just play from the ship.");
                }
            }
        }

        /// <summary>
        /// Broadcasts to every connected client; Send handles the host's copy locally.
        /// </summary>
        static void AnnounceOnce()
        {
            if (_announcedThisTrip) return;
            _announcedThisTrip = true;
            Send(StartOfRound.Instance.ConnectedClientsList(), Ev.Announce, 0, default);
        }

        /// <summary>
        /// Spots are computed for the whole queue so spot k matches Queue[k]. Entries that are out
        /// of range or no longer dead are skipped, and their spot goes unused. The Revive event
        /// goes to all clients so every copy of that player is revived.
        /// </summary>
        static void DropAll(bool inShip, ItemDropship ship)
        {
            _announcedThisTrip = false;
            var sor = StartOfRound.Instance;
            Vector3[] spots = inShip ? null : SpotsNextTo(ship, Queue.Count);
            for (int k = 0; k < Queue.Count; k++)
            {
                int idx = Queue[k];
                if (idx < 0 || idx >= sor.allPlayerScripts.Length || !sor.allPlayerScripts[idx].isPlayerDead) continue;
                // In-ship revivals use the player's own spawn position, indexed the same as
                // allPlayerScripts.
                Vector3 at = inShip ? sor.playerSpawnPositions[idx].position : spots[k];
                Send(sor.ConnectedClientsList(), Ev.Revive, idx, at);
                DiagnosticsTelemetry.DroppedOffByDropship++;
            }
            Queue.Clear();
        }

        /// <summary>
        /// Spots are centred on the sibling ItemShipLandingPosition transform when it exists,
        /// otherwise on the dropship itself.
        /// </summary>
        static Vector3[] SpotsNextTo(ItemDropship ship, int count)
        {
            var spots = new Vector3[count];
            var marker = ship.transform.parent != null ? ship.transform.parent.Find("ItemShipLandingPosition") : null;
            var center = marker != null ? marker.position : ship.transform.position;

            // stand just past the dropship's own footprint, on the side facing the ship
            float half = 3f;
            var nmo = ship.GetComponent<NavMeshObstacle>();
            if (nmo != null)
            {
                var s = Vector3.Scale(nmo.size, ship.transform.lossyScale);
                // The half-extent is the largest scaled axis of the obstacle box: a box 8 units
                // across gives half 4.
                half = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f;
            }
            // Keeps the distance between 4 and 17 units: half 4 gives 6, and with no obstacle the
            // default 3 gives 5.
            float reach = Mathf.Clamp(half, 2f, 15f) + 2f;
            // Only the horizontal direction toward the main ship is used; if the centres nearly
            // coincide, world forward is used instead.
            var toShip = StartOfRound.Instance.elevatorTransform.position - center;
            toShip.y = 0;
            if (toShip.sqrMagnitude < 0.01f) toShip = Vector3.forward;
            toShip.Normalize();

            for (int i = 0; i < count; i++)
            {
                // Spots fan out 35° apart around the direction to the ship. For 3 players that is -35°,
                // 0°, 35°; for 2 players, -17.5° and 17.5°.
                var probe = center + Quaternion.Euler(0, (i - (count - 1) * 0.5f) * 35f, 0) * toShip * reach;
                // The probe snaps to the navmesh within 5 units. Failing that, it drops to the
                // ground with a raycast from 10 units above reaching 30 units down. Otherwise the
                // raw point is kept; it is then lifted 0.1 units.
                if (NavMesh.SamplePosition(probe, out var hit, 5f, NavMesh.AllAreas))
                    probe = hit.position;
                else if (Physics.Raycast(probe + Vector3.up * 10, Vector3.down, out var ray, 30f,
                                         StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    probe = ray.point;
                spots[i] = probe + Vector3.up * 0.1f;
            }
            return spots;
        }

        // while someone is waiting for the dropship, even dead-with-keepalive rounds don't end on the host
        static bool HoldRound(StartOfRound __instance, bool leavingOnMidnight)
        {
            // Midnight departures and client-side calls run the original. So does the case where
            // nobody is pending or queued.
            if (!IsOn || leavingOnMidnight || !__instance.IsServer || (Queue.Count == 0 && Pending.Count == 0)) return true;
            __instance.allPlayersDead = false;
            // Returning false skips ShipLeaveAutomatically and clears the all-dead flag, so the
            // round goes on.
            return false;
        }

        // ship leaves before the dropship came: they're in the ship with everyone else
        static void ShipLeaving(StartOfRound __instance)
        {
            // Only queued players are revived here; entries still in Pending are not touched.
            if (!IsOn || !__instance.IsServer || Queue.Count == 0) return;
            Plugin.Log.LogInfo("Late joiners: ship is leaving before the dropship came, putting them in the ship.");
            DropAll(inShip: true, ship: Dropship());
        }

        /// <summary>
        /// OnPlayerDC postfix; it runs whether or not the fix is on, removing the leaver by player
        /// index from Queue and by client id from Pending.
        /// </summary>
        static void PlayerLeft(StartOfRound __instance, int playerObjectNumber, ulong clientId)
        {
            Queue.Remove(playerObjectNumber);
            Pending.Remove(clientId);
        }

        static void OnMessage(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only messages from the server are accepted. Fields are read in the order Send
                // writes them: byte, int, Vector3.
                if (sender != NetworkManager.ServerClientId) return;
                r.ReadValueSafe(out byte ev);
                r.ReadValueSafe(out int idx);
                r.ReadValueSafe(out Vector3 at);
                Handle((Ev)ev, idx, at);
            }
            catch (Exception x) { Instance?.Failed(x); }
        }

        /// <summary>
        /// The host's own id is taken out and its event is handled directly. The rest get one
        /// reliable named message of 17 bytes (1+4+12), which fits the 32-byte writer disposed by
        /// the using block.
        /// </summary>
        static void Send(IEnumerable<ulong> to, Ev ev, int idx, Vector3 at)
        {
            var net = NetworkManager.Singleton;
            var ids = to.ToList();
            if (ids.Remove(net.LocalClientId)) Handle(ev, idx, at);
            if (ids.Count == 0 || _registered == null) return;
            using (var w = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe((byte)ev);
                w.WriteValueSafe(idx);
                w.WriteValueSafe(at);
                _registered.SendNamedMessage(Msg, ids, w, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// Runs on whichever machine received the event; values outside the enum are ignored.
        /// </summary>
        static void Handle(Ev ev, int idx, Vector3 at)
        {
            switch (ev)
            {
                case Ev.WaitForDropship: BecomeSpectator(); break;
                case Ev.Revive: ReviveAt(idx, at); break;
                case Ev.Announce: Plugin.Instance.StartCoroutine(ShowAnnouncement()); break;
            }
        }

        /// <summary>
        /// Runs on the joining client. It kills the local player through the game's own death
        /// routine with no body spawned. That death is what the host later sees in ConfirmPending.
        /// A failing tip is ignored.
        /// </summary>
        static void BecomeSpectator()
        {
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null || me.isPlayerDead) return;
            // the same routine the game itself runs on death: marks us dead
            me.KillPlayer(Vector3.zero, false, CauseOfDeath.Unknown, 0, default, false);
            try { HUDManager.Instance.DisplayTip("On your way", "The dropship will drop you off soon.", false, false, "LC_Tip1"); } catch { }
        }

        /// <summary>
        /// Busy when the reflected dialogue coroutine field is set or the dialogue box animator is
        /// open; any exception counts as not busy.
        /// </summary>
        static bool IsDialogueBusy(HUDManager hud)
        {
            try
            {
                if (_readingDialogue != null && _readingDialogue.GetValue(hud) != null) return true;
                return hud.dialogueBoxAnimator != null && hud.dialogueBoxAnimator.GetBool("Open");
            }
            catch { return false; }
        }

        // spectator enemy HUD: stop spectating enemies and hide it
        static void ResetSpectateEnemies()
        {
            try
            {
                foreach (var t in Util.TypesNamed("SpectateEnemies"))
                {
                    var inst = AccessTools.Field(t, "Instance")?.GetValue(null) ?? AccessTools.Property(t, "Instance")?.GetValue(null);
                    if (inst == null) continue;
                    AccessTools.Field(t, "SpectatedEnemyIndex")?.SetValue(inst, -1);
                    AccessTools.Field(t, "SpectatingEnemies")?.SetValue(inst, false);
                    AccessTools.Method(t, "Hide")?.Invoke(inst, null);
                }
            }
            catch (Exception x) { Plugin.Log.LogWarning($"Couldn't reset SpectateEnemies after the drop-off: {x.Message}"); }
        }

        static IEnumerator ShowAnnouncement()
        {
            var hud = HUDManager.Instance;
            if (hud == null) yield break;
            if (_readingDialogue == null) _readingDialogue = AccessTools.Field(typeof(HUDManager), "readDialogueCoroutine");
            // show it once the dialogue box is free, and give up after a while
            float waited = 0f;
            // Polls every half second, at most 40 times (20 seconds); if the box is still busy
            // afterwards, the announcement is dropped.
            while (waited < CallAfter && IsDialogueBusy(hud)) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            if (IsDialogueBusy(hud)) yield break;
            try
            {
                hud.ReadDialogue(new[] { new DialogueSegment() { bodyText = AnnounceText, waitTime = 6f } });
            }
            catch (Exception x) { Instance?.Failed(x); }
        }

        /// <summary>
        /// Runs on every machine for the same player index and undoes death on that machine's copy
        /// of the player. The isPlayerDead guard makes a repeat event do nothing, so livingPlayers
        /// is raised once per revival.
        /// </summary>
        static void ReviveAt(int i, Vector3 at)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || i < 0 || i >= sor.allPlayerScripts.Length) return;
            var p = sor.allPlayerScripts[i];
            if (!p.isPlayerDead) return;
            try
            {
                p.ResetPlayerBloodObjects(isWet: true);
                p.isClimbingLadder = false;
                p.clampLooking = false;
                p.inVehicleAnimation = false;
                p.disableMoveInput = false;
                p.ResetZAndXRotation();
                p.thisController.enabled = true;
                p.health = 100;
                p.hasBeenCriticallyInjured = false;
                p.disableLookInput = false;
                p.disableInteract = false;
                p.isPlayerDead = false;
                p.isPlayerControlled = true;
                // Ship flags come from where the player lands: a spawn position inside the ship
                // bounds sets them, and a spot beside the dropship normally clears them.
                bool inShip = sor.shipBounds != null && sor.shipBounds.bounds.Contains(at);
                p.isInElevator = inShip;
                p.isInHangarShipRoom = inShip && sor.shipInnerRoomBounds != null && sor.shipInnerRoomBounds.bounds.Contains(at);
                p.isInsideFactory = false;
                p.parentedToElevatorLastFrame = false;
                p.overrideGameOverSpectatePivot = null;
                sor.SetPlayerObjectExtrapolate(false);

                p.TeleportPlayer(at);
                p.setPositionOfDeadPlayer = false;
                p.DisablePlayerModel(sor.allPlayerObjects[i], enable: true, disableLocalArms: true);
                p.helmetLight.enabled = false;
                p.Crouch(false);
                p.criticallyInjured = false;
                if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("Limp", false);
                p.bleedingHeavily = false;
                p.activatingItem = false;
                p.twoHanded = false;
                p.inShockingMinigame = false;
                p.inSpecialInteractAnimation = false;
                p.freeRotationInInteractAnimation = false;
                p.disableSyncInAnimation = false;
                p.inAnimationWithEnemy = null;
                p.holdingWalkieTalkie = false;
                p.speakingToWalkieTalkie = false;
                p.isSinking = false;
                p.isUnderwater = false;
                p.sinkingValue = 0f;
                p.statusEffectAudio.Stop();
                p.DisableJetpackControlsLocally();
                p.mapRadarDotAnimator.SetBool("dead", false);
                p.externalForceAutoFade = Vector3.zero;
                p.carryWeight = 1f;
                p.voiceMuffledByEnemy = false;
                if (SoundManager.Instance != null)
                {
                    SoundManager.Instance.playerVoicePitchTargets[i] = 1f;
                    SoundManager.Instance.SetPlayerPitch(1f, i);
                }
                var hud = HUDManager.Instance;
                // Camera, spectate and HUD state exists only on the revived player's own machine,
                // so it is reset there alone.
                if (p.IsOwner && hud != null) // owner-only screen/HUD stuff, like stock revival
                {
                    hud.SetCracksOnVisor(100f);
                    hud.gasHelmetAnimator.SetBool("gasEmitting", false);
                    p.hasBegunSpectating = false;
                    hud.RemoveSpectateUI();
                    hud.gameOverAnimator.SetTrigger("revive");
                    p.hinderedMultiplier = 1f;
                    p.isMovementHindered = 0;
                    p.sourcesCausingSinking = 0;
                    p.spectatedPlayerScript = null;
                    hud.audioListenerLowPass.enabled = false;
                    sor.SetSpectateCameraToGameOverMode(false, p);
                    hud.HideHUD(false);
                    hud.SetNearDepthOfFieldEnabled(false);
                    hud.UpdateHealthUI(100, false);
                    ResetSpectateEnemies();
                }
                sor.livingPlayers++;
                sor.allPlayersDead = false;
                var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // Other players who are still dead refresh their spectate boxes so the revived
                // player shows as alive.
                if (me != null && me.isPlayerDead && hud != null) hud.UpdateBoxesSpectateUI();
                Plugin.Log.LogInfo($"{p.playerUsername} {(inShip ? "is in the ship" : "got dropped off by the dropship")}.");
            }
            catch (Exception x) { Instance?.Failed(x); }
        }
    }
}
