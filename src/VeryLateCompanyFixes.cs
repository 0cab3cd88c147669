using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GeneralModFixes.Fixes;

/// <summary>
/// Fixes for joining mid-round with VeryLateCompany: turns off its debug logging, keeps the
/// network log level across a join, removes its copy of the game's disconnect code, handles
/// joins during takeoff, sends chat command replies once, turns away joins on moons whose
/// scenes can't be synced, and sends a late joiner the facility power and scrap values.
/// </summary>
internal sealed class VeryLateCompanyFixes : Fix
{
    internal const string Guid = "VeryLateCompany";
    private const string Msg = "gardero.OptionalFixesAndAddons.LateJoin";

    /// <summary>
    /// What this adds to the list. Shared with the copy the options terminal reads out, so the
    /// list and the screen naming the same mod can't drift apart.
    /// </summary>
    internal const string DescriptionText =
        "Fixes for joining mid-round with VeryLateCompany: dark facility and worthless scrap for "
        + "whoever joined, joining during takeoff, the huge log it makes every mod write, and its "
        + "copy of the game's disconnect code.";
    private static VeryLateCompanyFixes _self;
    private static CustomMessagingManager _registered;
    private static FieldInfo _rpcStage;
    private static MethodInfo _sceneHash;
    private static bool _retrying;
    private static FieldInfo _chatMsg;
    private static readonly HashSet<ulong> RoundStartPlayers = new();
    private static LogLevel _logLevel = LogLevel.Normal;

    public override string Key => "VeryLateCompanyFixes";
    public override string Title => "VeryLateCompany fixes";
    public override string Requires => Guid;
    public override string Description => DescriptionText;

    public override void Install(Harmony h)
    {
        _self = this;

        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null)
        {
            Skip("VeryLateCompany not installed");
            return;
        }

        var vlc = info.Instance.GetType().Assembly;
        var done = new List<string>();
        _rpcStage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");

        // Harmony.DEBUG is a global flag that turns on Harmony's own debug log for patching by
        // every mod.
        if (Harmony.DEBUG)
        {
            Harmony.DEBUG = false;
        }

        int cleared = ClearDebugTags(vlc);

        if (EarlyPlugin.VlcDebugTurnedOff || cleared > 0)
        {
            done.Add("debug log off");
        }

        // Remembered before everything else and restored after everything else on the join.
        var join = AccessTools.Method(typeof(StartOfRound), "OnPlayerConnectedClientRpc");
        if (join != null)
        {
            // First and Last put the save before every other prefix, VLC's included, and the
            // restore after every postfix, so whatever level they set during the join is undone.
            h.Patch(join,
                prefix: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(RememberLogLevel)) { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(RestoreLogLevel)) { priority = Priority.Last });
            done.Add("join log level");
        }

        // VLC's bool prefixes on OnPlayerDC stand in for the game's own disconnect code;
        // removing them lets the game's code run again.
        var dc = AccessTools.Method(typeof(StartOfRound), "OnPlayerDC");
        var dcPatches = dc == null ? null : Harmony.GetPatchInfo(dc);
        if (dcPatches != null)
        {
            // ToList takes a copy before unpatching changes the patch list. Only bool prefixes
            // from VLC's assembly are removed; its other prefixes and its postfixes stay.
            foreach (var patch in dcPatches.Prefixes.Where(p => p.PatchMethod?.DeclaringType?.Assembly == vlc && p.PatchMethod.ReturnType == typeof(bool)).ToList())
            {
                h.Unpatch(dc, patch.PatchMethod);
                done.Add("game's own disconnect code");
            }
        }

        // VLC's own postfix on the join: while the ship is leaving it runs as if in orbit.
        if (join != null)
        {
            var joinPatches = Harmony.GetPatchInfo(join);
            // Only the first postfix from VLC's assembly is wrapped.
            var takeoff = joinPatches?.Postfixes
                .Select(p => p.PatchMethod)
                .FirstOrDefault(m => m?.DeclaringType?.Assembly == vlc);
            if (takeoff != null)
            {
                h.Patch(takeoff,
                    prefix: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(TakeoffPrefix)),
                    finalizer: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(TakeoffFinalizer)));
                done.Add("takeoff joins");
            }
        }

        // VLC's chat command postfix replies while its message is set; it only runs when there
        // is a message and the message is cleared afterwards, so each reply is sent once.
        var chatClass = vlc.GetTypes().Where(x => x.Name == "ChatCommands");
        foreach (var cmd in chatClass)
        {
            _chatMsg = AccessTools.Field(cmd, "msg");
            var post = AccessTools.Method(cmd, "Postfix");
            if (_chatMsg != null && post != null && _chatMsg.FieldType == typeof(string))
            {
                h.Patch(post,
                    prefix: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(ChatReplyOnce)),
                    finalizer: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(ChatReplySent)));
                done.Add("chat command replies");
            }
        }

        // Scene hashes asked for by path are retried by name; joins on scenes that still can't
        // be hashed are turned away.
        var sceneHash = AccessTools.Method(typeof(NetworkSceneManager), "SceneHashFromNameOrPath");
        if (sceneHash != null)
        {
            _sceneHash = sceneHash;
            h.Patch(sceneHash, finalizer: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(SceneHashByName)));
            var approval = AccessTools.Method(typeof(GameNetworkManager), "ConnectionApproval");
            if (approval != null)
            {
                h.Patch(approval,
                    postfix: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(RefuseIfSceneCantSync)) { priority = Priority.Last });
            }
            done.Add("joining on modded moons");
        }

        // Players present at the round's start already have the power state and scrap values;
        // anyone who finishes the level later is sent them.
        h.Patch(AccessTools.Method(typeof(StartOfRound), "StartGame"),
            postfix: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(RememberRoundPlayers)));
        h.Patch(AccessTools.Method(typeof(RoundManager), "FinishedGeneratingLevelServerRpc"),
            postfix: new HarmonyMethod(typeof(VeryLateCompanyFixes), nameof(JoinerFinishedLevel)));
        done.Add("lights + scrap for late joiners");

        On(string.Join(", ", done));
    }

    /// <summary>
    /// Clears the debug flag on every patch that comes from VLC's assembly. Returns how many
    /// patches had it set.
    /// </summary>
    internal static int ClearDebugTags(Assembly vlc)
    {
        int count = 0;
        try
        {
            // The per-patch debug flag is read by reflection; patches VLC already applied keep it
            // until it is cleared here. A missing field or null assembly gives 0.
            var field = AccessTools.Field(typeof(Patch), "debug");
            if (field == null || vlc == null)
            {
                return 0;
            }
            foreach (var m in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(m);
                if (info == null)
                {
                    continue;
                }
                foreach (var p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                {
                    if (p.PatchMethod?.DeclaringType?.Assembly == vlc && (bool)field.GetValue(p))
                    {
                        field.SetValue(p, false);
                        count++;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // The count returned is how many were cleared before the error.
            Plugin.Log?.LogWarning($"VeryLateCompany: couldn't clear its debug marks: {e.Message}");
        }
        return count;
    }

    // Listens for the host's late-join message. Registered from our own Update so it happens
    // whenever the network exists, and only once per network.
    public override void Update()
    {
        var net = NetworkManager.Singleton;
        if (net == null || !net.IsListening || net.CustomMessagingManager == null)
        {
            // Cleared when the network stops, so the next session's messaging manager gets its own
            // handler. SendStateLater also reads _registered and sends nothing while it is null.
            _registered = null;
            return;
        }
        if (_registered == net.CustomMessagingManager)
        {
            return;
        }

        _registered = net.CustomMessagingManager;
        _registered.RegisterNamedMessageHandler(Msg, OnMessage);
    }

    /// <summary>
    /// When a scene hash lookup given a path fails, retries it with the scene's name.
    /// </summary>
    private static Exception SceneHashByName(Exception __exception, NetworkSceneManager __instance,
        string sceneNameOrPath, ref uint __result)
    {
        if (__exception == null || _retrying || string.IsNullOrEmpty(sceneNameOrPath))
        {
            return __exception;
        }

        // Only for a path; an invalid name is still an error.
        if (!sceneNameOrPath.Contains("/") && !sceneNameOrPath.EndsWith(".unity"))
        {
            return __exception;
        }

        var name = Path.GetFileNameWithoutExtension(sceneNameOrPath);
        _retrying = true;
        try
        {
            // Invoke goes back through the patched method, so this finalizer runs again for the
            // retry; _retrying makes that inner run return its exception instead of retrying
            // again. Example: "Assets/Moons/Level.unity" is retried as "Level".
            __result = (uint)_sceneHash.Invoke(__instance, new object[] { name });
            return null;
        }
        catch
        {
            // Invoke wraps the retry's error, so the original exception is what surfaces.
            return __exception;        // not a pathed scene either: the game logs as before
        }
        finally
        {
            _retrying = false;
        }
    }

    /// <summary>
    /// Turns a joining player away mid-round when one of the host's loaded scenes isn't in the
    /// build or can't be hashed, since the join couldn't sync it.
    /// </summary>
    private static void RefuseIfSceneCantSync(ref NetworkManager.ConnectionApprovalRequest request,
        ref NetworkManager.ConnectionApprovalResponse response)
    {
        try
        {
            var net = NetworkManager.Singleton;
            // The host's own connection and joins already turned away are left as they are. Joins
            // while the ship is in orbit are always allowed.
            if (!response.Approved || net == null || request.ClientNetworkId == net.LocalClientId
                || net.SceneManager == null || _sceneHash == null)
            {
                return;
            }
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                return;
            }

            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || scene.name == "DontDestroyOnLoad")
                {
                    continue;
                }

                bool notInBuild = SceneUtility.GetBuildIndexByScenePath(scene.path) < 0;
                bool noHash = false;
                if (!notInBuild)
                {
                    try
                    {
                        // This call passes through SceneHashByName, so a path that hashes by name
                        // is not counted as failing.
                        _sceneHash.Invoke(net.SceneManager, new object[] { scene.path });
                    }
                    catch
                    {
                        noHash = true;
                    }
                }

                if (notInBuild || noHash)
                {
                    response.Approved = false;
                    response.Reason = "The host is on a modded moon, which can't be joined mid-round yet. "
                        + "Try again once the ship is back in orbit.";
                    Plugin.Log.LogWarning($"Turned a joining player away: the host is on '{scene.name}', "
                        + "a moon that can't be joined mid-round.");
                    DiagnosticsTelemetry.LateJoinsRefused++;
                    return;
                }
            }
        }
        catch (Exception e)
        {
            // On an error the approval stays as the earlier code decided.
            _self?.Failed(e);
        }
    }

    // VLC's chat postfix only runs while there is a message to reply with.
    private static bool ChatReplyOnce()
    {
        // A static field, so it is read with a null target. False skips VLC's postfix when there
        // is no message.
        return !string.IsNullOrEmpty(_chatMsg?.GetValue(null) as string);
    }

    // And the message is cleared once it has run.
    private static Exception ChatReplySent(Exception __exception)
    {
        try
        {
            // Cleared even when the postfix threw. A failure to clear is ignored, and the
            // postfix's exception is passed on.
            _chatMsg?.SetValue(null, string.Empty);
        }
        catch
        {
        }
        return __exception;
    }

    private static void RememberLogLevel()
    {
        if (NetworkManager.Singleton != null)
        {
            _logLevel = NetworkManager.Singleton.LogLevel;
        }
    }

    private static void RestoreLogLevel()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.LogLevel = _logLevel;
        }
    }

    // A join while the ship is leaving is handled as if the ship were already in orbit.
    private static void TakeoffPrefix(StartOfRound __0, out bool __state)
    {
        __state = false;
        var round = __0 ?? StartOfRound.Instance;
        // Changed only when the ship is leaving and not yet in orbit. __state records that this
        // prefix made the change, so the finalizer undoes only its own change.
        if (round != null && round.shipIsLeaving && !round.inShipPhase)
        {
            round.inShipPhase = true;
            __state = true;
            DiagnosticsTelemetry.LateJoinsDuringTakeoff++;
        }
    }

    /// <summary>
    /// Runs even when VLC's postfix threw, so inShipPhase is never left set. The exception is
    /// returned unchanged, not swallowed.
    /// </summary>
    private static Exception TakeoffFinalizer(StartOfRound __0, bool __state, Exception __exception)
    {
        var round = __0 ?? StartOfRound.Instance;
        if (__state && round != null)
        {
            round.inShipPhase = false;
        }
        return __exception;
    }

    private static void RememberRoundPlayers()
    {
        RoundStartPlayers.Clear();
        var net = NetworkManager.Singleton;
        // Only the host tracks players. A client's set stays empty.
        if (net != null && net.IsServer)
        {
            foreach (var id in net.ConnectedClientsIds)
            {
                RoundStartPlayers.Add(id);
            }
        }
    }

    private static void JoinerFinishedLevel(ulong clientId)
    {
        try
        {
            var net = NetworkManager.Singleton;
            // clientId is bound by name to the RPC's parameter. The host and players from the
            // round's start are skipped.
            if (net == null || !net.IsServer || clientId == net.LocalClientId || RoundStartPlayers.Contains(clientId))
            {
                return;
            }
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                return;
            }

            // Added before the send, so a repeated level-finished call for the same client sends
            // once.
            RoundStartPlayers.Add(clientId);
            Plugin.Instance.StartCoroutine(SendStateLater(clientId));
        }
        catch (Exception e)
        {
            _self?.Failed(e);
        }
    }

    /// <summary>Host side: sends a late joiner the facility power state and every scrap value.</summary>
    private static IEnumerator SendStateLater(ulong clientId)
    {
        yield return new WaitForSeconds(1f);

        var net = NetworkManager.Singleton;
        // Checked again after the wait, since the client may have left or the network may have
        // stopped.
        if (net == null || !net.IsServer || _registered == null || !net.ConnectedClientsIds.Contains(clientId))
        {
            yield break;
        }

        var breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
        // No breaker box counts as power on; powerOffPermanently always overrides it to off.
        bool power = breaker == null || breaker.isPowerOn;
        if (RoundManager.Instance != null && RoundManager.Instance.powerOffPermanently)
        {
            power = false;
        }

        var scrap = new List<(ulong Id, int Value)>();
        foreach (var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (item == null || item.itemProperties == null || !item.itemProperties.isScrap
                || item.NetworkObject == null || !item.NetworkObject.IsSpawned)
            {
                continue;
            }
            scrap.Add((item.NetworkObjectId, item.scrapValue));
        }

        try
        {
            // The header takes 5 bytes (bool, int) and each entry 12 (8-byte id, 4-byte value).
            // For 3 scrap items: 13 + 36 = 49 bytes.
            using (var writer = new FastBufferWriter(13 + scrap.Count * 12, Allocator.Temp))
            {
                // Write order must match OnMessage's read order: power, count, then id and value
                // pairs.
                writer.WriteValueSafe(power);
                writer.WriteValueSafe(scrap.Count);
                foreach (var (id, value) in scrap)
                {
                    writer.WriteValueSafe(id);
                    writer.WriteValueSafe(value);
                }
                // Fragmented delivery lets a long scrap list go out as one message.
                _registered.SendNamedMessage(Msg, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }

            DiagnosticsTelemetry.LateJoinersResynced++;
            Plugin.Log.LogInfo($"Late joiner {clientId}: sent facility power ({(power ? "on" : "off")}) "
                + $"and {scrap.Count} scrap values.");
        }
        catch (Exception e)
        {
            _self?.Failed(e);
        }
    }

    /// <summary>Joiner side: applies the host's power state and scrap values.</summary>
    private static void OnMessage(ulong sender, FastBufferReader reader)
    {
        try
        {
            // Only messages from the host are applied.
            if (sender != NetworkManager.ServerClientId)
            {
                return;
            }

            reader.ReadValueSafe(out bool power);
            reader.ReadValueSafe(out int count);
            var spawned = NetworkManager.Singleton.SpawnManager;
            int applied = 0;
            for (int i = 0; i < count; i++)
            {
                // Every pair is read even when the object is not spawned here, so later entries
                // stay aligned.
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out int value);
                if (spawned.SpawnedObjects.TryGetValue(id, out var obj) && obj != null
                    && obj.TryGetComponent<GrabbableObject>(out var item))
                {
                    item.SetScrapValue(value);
                    applied++;
                }
            }

            ApplyPowerLocally(power);
            Plugin.Log.LogInfo($"Joined mid-round: got facility power ({(power ? "on" : "off")}) "
                + $"and {applied} scrap values from the host.");
        }
        catch (Exception e)
        {
            _self?.Failed(e);
        }
    }

    // Runs the game's power client RPC body locally by setting the RPC stage around the call.
    private static void ApplyPowerLocally(bool on)
    {
        var round = RoundManager.Instance;
        if (round == null || _rpcStage == null)
        {
            return;
        }

        string rpc = on ? "PowerSwitchOnClientRpc" : "PowerSwitchOffClientRpc";
        var method = AccessTools.Method(typeof(RoundManager), rpc);
        if (method == null)
        {
            return;
        }

        object stage = _rpcStage.GetValue(round);
        try
        {
            // The ClientRpc's generated code checks __rpc_exec_stage to choose between sending and
            // running its body (2, the client stage). The old value is put back in finally, even if the body throws.
            _rpcStage.SetValue(round, Enum.ToObject(_rpcStage.FieldType, 2));
            method.Invoke(round, null);
        }
        finally
        {
            _rpcStage.SetValue(round, stage);
        }
    }
}
