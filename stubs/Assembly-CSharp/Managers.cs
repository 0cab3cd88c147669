// Stand-in for the game's managers: the round and the ship, the level, the HUD, the terminal,
// the clock, sound, menus and the network session. Plain state and plain behaviour.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public Transform[] playerSpawnPositions = new Transform[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public AllItemsList allItemsList;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public Transform elevatorTransform;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public Camera spectateCamera;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    // Default (0), Room (8) and Colliders (11).
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed;
    public bool allPlayersDead;
    // Each peer counts its own; what the game's RPCs do changes every peer's count.
    internal readonly PerPeer<int> living = new PerPeer<int>();
    /// <summary>
    /// livingPlayers is a plain field in the game but a property here, so looking it up by
    /// reflection as a field finds nothing.
    /// </summary>
    public int livingPlayers { get => living.Value; set => living.Value = value; }
    public float takeoffTime = 8f;

    public void Awake()
    {
        Instance = this;
    }

    // The host's own player joins the lobby; the host seats players as they join and frees their
    // seats as they leave.
    public void Start()
    {
        var net = NetworkManager.Singleton;
        ulong me = net != null ? net.LocalClientId : 0ul;
        if ((net == null || net.IsServer) && allPlayerScripts.Length > 0 && !ClientPlayerList.ContainsKey(me))
        {
            OnPlayerConnectedClientRpc(me, 0);
        }
        if (net != null && net.IsServer)
        {
            hostNetwork = net;
            net.OnClientConnectedCallback += OnClientConnect;
            net.OnClientDisconnectCallback += OnClientDisconnect;
        }
    }

    private NetworkManager hostNetwork;

    public override void OnDestroy()
    {
        if (hostNetwork != null)
        {
            hostNetwork.OnClientConnectedCallback -= OnClientConnect;
            hostNetwork.OnClientDisconnectCallback -= OnClientDisconnect;
        }
    }

    private void OnClientConnect(ulong clientId)
    {
        int seat = Enumerable.Range(0, allPlayerScripts.Length).FirstOrDefault(i => !ClientPlayerList.ContainsValue(i), -1);
        if (!ClientPlayerList.ContainsKey(clientId) && seat >= 0)
        {
            OnPlayerConnectedClientRpc(clientId, seat);
            // The player's body is the network object of the client in that seat.
            allPlayerObjects[seat].GetComponent<NetworkObject>()?.ChangeOwnership(clientId);
        }
    }

    private void OnClientDisconnect(ulong clientId)
    {
        if (ClientPlayerList.TryGetValue(clientId, out int seat))
        {
            OnPlayerDC(seat, clientId);
        }
    }

    public void OnPlayerConnectedClientRpc(ulong clientId, int assignedPlayerObjectId)
    {
        if (assignedPlayerObjectId < 0 || assignedPlayerObjectId >= allPlayerScripts.Length)
        {
            return;
        }
        ClientPlayerList[clientId] = assignedPlayerObjectId;
        var p = allPlayerScripts[assignedPlayerObjectId];
        p.playerClientId = (ulong)assignedPlayerObjectId;
        if (!p.isPlayerControlled || p.isPlayerDead)
        {
            living.All(n => n + 1);
        }
        p.isPlayerControlled = true;
        p.dead.All(_ => false);
        p.health = 100;
        if (assignedPlayerObjectId < playerSpawnPositions.Length && playerSpawnPositions[assignedPlayerObjectId] != null)
        {
            p.TeleportPlayer(playerSpawnPositions[assignedPlayerObjectId].position);
        }
        var net = NetworkManager.Singleton;
        if (clientId == (net != null ? net.LocalClientId : 0ul) && GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.localPlayerController = p;
        }
    }

    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        ClientPlayerList.Remove(clientId);
        if (playerObjectNumber < 0 || playerObjectNumber >= allPlayerScripts.Length)
        {
            return;
        }
        var p = allPlayerScripts[playerObjectNumber];
        if (p.isPlayerControlled && !p.isPlayerDead)
        {
            living.All(n => Mathf.Max(0, n - 1));
        }
        p.isPlayerControlled = false;
    }

    // Lands on the current moon at once: its scene loads beside the ship's, the level is generated
    // and the ship is down.
    public void StartGame()
    {
        if (!inShipPhase)
        {
            return;
        }
        inShipPhase = false;
        shipIsLeaving = false;
        allPlayersDead = false;
        int alive = allPlayerScripts.Count(p => p != null && p.isPlayerControlled && !p.isPlayerDead);
        living.All(_ => alive);
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.currentDayTime = 0f;
        }
        if (currentLevel != null)
        {
            // This stub loads the moon only on the calling peer, through Unity's SceneManager; the
            // game loads it for every client through Netcode's scene manager.
            SceneManager.LoadScene(currentLevel.sceneName, LoadSceneMode.Additive);
        }
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.GenerateNewFloor();
        }
        OnShipLandedMiscEvents();
    }

    public void OnShipLandedMiscEvents()
    {
        shipHasLanded = true;
    }

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        if (inShipPhase || shipIsLeaving)
        {
            return;
        }
        ShipLeave();
    }

    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving)
        {
            return;
        }
        shipIsLeaving = true;
        shipHasLanded = false;
        StartCoroutine(TakeOff());
    }

    // Once the ship is back in orbit the moon's scene unloads.
    private IEnumerator TakeOff()
    {
        yield return new WaitForSeconds(takeoffTime);
        shipIsLeaving = false;
        inShipPhase = true;
        allPlayersDead = false;
        if (currentLevel != null)
        {
            SceneManager.UnloadSceneAsync(currentLevel.sceneName);
        }
    }

    public void SetPlayerObjectExtrapolate(bool enable)
    {
    }

    /// <summary>
    /// This does nothing in the stub, and neither does SetPlayerObjectExtrapolate; the game's
    /// version moves the spectate camera for the game-over view.
    /// </summary>
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null)
    {
    }
}

// A moon the ship can land on, held by a scene in the build.
public class SelectableLevel : ScriptableObject
{
    public string sceneName;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<ulong> playersFinishedGeneratingFloor = new List<ulong>();
    public bool dungeonCompletedGenerating;
    public bool powerOffPermanently;

    public void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
        playersFinishedGeneratingFloor.Clear();
    }

    // Builds the interior, then this peer reports the level as done.
    public void GenerateNewFloor()
    {
        // This stub builds no interior: it sets the flag and this peer reports done at once,
        // whereas the game runs DunGen's generator and reports only once it finishes.
        dungeonCompletedGenerating = false;
        playersFinishedGeneratingFloor.Clear();
        dungeonCompletedGenerating = true;
        var net = NetworkManager.Singleton;
        FinishedGeneratingLevelServerRpc(net != null ? net.LocalClientId : 0ul);
    }

    public void FinishedGeneratingLevelServerRpc(ulong clientId)
    {
        if (!playersFinishedGeneratingFloor.Contains(clientId))
        {
            playersFinishedGeneratingFloor.Add(clientId);
        }
    }

    public void PowerSwitchOnClientRpc()
    {
        if (ClientRpcRunsHere())
        {
            SetPower(true);
        }
    }

    public void PowerSwitchOffClientRpc()
    {
        if (ClientRpcRunsHere())
        {
            SetPower(false);
        }
    }

    // A client rpc's body runs when it arrives (the client stage) or on the host, which is a
    // client too.
    private bool ClientRpcRunsHere()
    {
        return __rpc_exec_stage == __RpcExecStage.Client || IsServer;
    }

    private void SetPower(bool on)
    {
        foreach (var box in FindObjectsOfType<BreakerBox>())
        {
            box.isPowerOn = on;
        }
    }

    // Enemies within range hear it; a closed ship halves the range.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip)
        {
            noiseRange /= 2f;
        }
        foreach (var e in SpawnedEnemies.ToList())
        {
            if (e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, noisePosition) <= noiseRange)
            {
                e.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
            }
        }
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public Animator dialogueBoxAnimator;
    public TextMeshProUGUI dialogueBoxText;
    public Animator gasHelmetAnimator;
    public Animator gameOverAnimator;
    public AudioLowPassFilter audioListenerLowPass;
    public TextMeshProUGUI holdingTwoHandedItem;
    public TextMeshProUGUI spectatorTipText;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    // Above zero while a scan is going out.
    public float playerPingingScan;
    private Coroutine readDialogueCoroutine;
    private bool scanHeld;

    public void Awake()
    {
        Instance = this;
        if (dialogueBoxAnimator == null) dialogueBoxAnimator = this.Part<Animator>("DialogueBox");
        if (dialogueBoxText == null) dialogueBoxText = this.Part<TextMeshProUGUI>("DialogueText");
        if (gasHelmetAnimator == null) gasHelmetAnimator = this.Part<Animator>("GasHelmet");
        if (gameOverAnimator == null) gameOverAnimator = this.Part<Animator>("GameOverScreen");
        if (audioListenerLowPass == null) audioListenerLowPass = this.Part<AudioLowPassFilter>("AudioListener");
        if (holdingTwoHandedItem == null) holdingTwoHandedItem = this.Part<TextMeshProUGUI>("HoldingTwoHanded");
        if (spectatorTipText == null) spectatorTipText = this.Part<TextMeshProUGUI>("SpectatorTip");
        if (tipsPanelHeader == null) tipsPanelHeader = this.Part<TextMeshProUGUI>("TipHeader");
        if (tipsPanelBody == null) tipsPanelBody = this.Part<TextMeshProUGUI>("TipBody");
    }

    public void Start()
    {
        dialogueBoxAnimator.SetBool("Open", false);
    }

    // Pressing the scan key scans.
    public void Update()
    {
        if (playerPingingScan > 0f)
        {
            playerPingingScan = Mathf.Max(0f, playerPingingScan - Time.deltaTime);
        }
        var scan = InputSystem.actions?.FindAction("PingScan");
        bool held = scan != null && scan.IsPressed();
        if (held && !scanHeld)
        {
            PingScan_performed(default);
        }
        scanHeld = held;
    }

    public void PingScan_performed(InputAction.CallbackContext context)
    {
        var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (p == null || p.isPlayerDead || playerPingingScan > 0f)
        {
            return;
        }
        playerPingingScan = 0.3f;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // This stub ignores isWarning, useSave and prefsKey, so a tip shows every time; with
        // useSave set, the game's version shows a tip only once per prefsKey.
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
    }

    public void DisplaySpectatorTip(string tipText)
    {
        spectatorTipText.text = tipText;
    }

    public void ReadDialogue(DialogueSegment[] dialogueArray)
    {
        if (readDialogueCoroutine != null)
        {
            StopCoroutine(readDialogueCoroutine);
        }
        readDialogueCoroutine = StartCoroutine(ReadOutDialogue(dialogueArray));
    }

    private IEnumerator ReadOutDialogue(DialogueSegment[] dialogueArray)
    {
        dialogueBoxAnimator.SetBool("Open", true);
        foreach (var segment in dialogueArray)
        {
            dialogueBoxText.text = segment.bodyText;
            yield return new WaitForSeconds(segment.waitTime);
        }
        dialogueBoxAnimator.SetBool("Open", false);
        readDialogueCoroutine = null;
    }

    public List<string> ChatMessageHistory = new List<string>();

    // The line goes out to every player's chat.
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        // This stub adds the line to this peer's history alone; the game's version sends it
        // through a server RPC to every client.
        var round = StartOfRound.Instance;
        bool named = round != null && playerId >= 0 && playerId < round.allPlayerScripts.Length;
        AddChatMessage(chatMessage, named ? round.allPlayerScripts[playerId].playerUsername : "");
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "")
    {
        // History grows without limit here; the game's chat keeps only its latest few lines.
        ChatMessageHistory.Add(string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage);
    }

    public void RemoveSpectateUI()
    {
        spectatorTipText.text = "";
    }

    /// <summary>
    /// In this stub these HUD methods, from here down, do nothing; the game's versions update the
    /// spectator boxes, HUD visibility, depth of field, health display and visor cracks.
    /// </summary>
    public void UpdateBoxesSpectateUI()
    {
    }

    public void HideHUD(bool hide)
    {
    }

    public void SetNearDepthOfFieldEnabled(bool enabled)
    {
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
    }

    public void SetCracksOnVisor(float amount)
    {
    }
}

public class DialogueSegment
{
    public string bodyText;
    public float waitTime = 5f;
}

public class Terminal : NetworkBehaviour
{
    public static Terminal Instance;

    // -1 when no vehicle is on order.
    public int orderedVehicleFromTerminal = -1;

    public void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
        orderedVehicleFromTerminal = -1;
    }
}

// The day's clock: at the end of the day the ship leaves on its own.
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public float currentDayTime;
    public float totalTime = 900f;

    public void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
        currentDayTime = 0f;
    }

    public void Update()
    {
        var round = StartOfRound.Instance;
        if (round == null || round.inShipPhase || round.shipIsLeaving)
        {
            return;
        }
        currentDayTime += Time.deltaTime;
        if (currentDayTime >= totalTime)
        {
            round.ShipLeaveAutomatically(true);
        }
    }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;

    public float[] playerVoicePitchTargets = new float[4];
    public float[] playerVoicePitches = new float[4];

    public void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
        for (int i = 0; i < playerVoicePitches.Length; i++)
        {
            playerVoicePitchTargets[i] = 1f;
            playerVoicePitches[i] = 1f;
        }
    }

    public void SetPlayerPitch(float pitch, int playerObjNum)
    {
        if (playerObjNum >= 0 && playerObjNum < playerVoicePitches.Length)
        {
            playerVoicePitches[playerObjNum] = pitch;
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    public void Start()
    {
        isMenuOpen = false;
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;

    public void Awake()
    {
        Instance = this;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    // Peers in this process share the host's world: a joined client's local player is the one
    // seated for its client id, as its own OnPlayerConnectedClientRpc would set it.
    private PlayerControllerB hostPlayer;
    public PlayerControllerB localPlayerController
    {
        get
        {
            var net = NetworkManager.Singleton;
            var round = StartOfRound.Instance;
            // In the game this is a plain field that each machine sets for its own player.
            return net != null && net.IsListening && !net.IsServer && round != null && round.ClientPlayerList.TryGetValue(net.LocalClientId, out int seat)
                ? round.allPlayerScripts[seat] : hostPlayer;
        }
        set => hostPlayer = value;
    }
    public int maxAllowedPlayers = 4;

    public void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void Start()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.ConnectionApprovalCallback = ConnectionApproval;
        }
    }

    // A join is approved while the lobby has room.
    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        var round = StartOfRound.Instance;
        int taken = round != null ? round.ClientPlayerList.Count : 0;
        // This stub checks only the seat count; the game's approval also refuses a client with
        // another game version or one joining after the game has started.
        response.Approved = taken < maxAllowedPlayers;
        response.Reason = response.Approved ? "" : "Lobby is full!";
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager Instance;

    public bool isMainMenuOpen;

    public void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
        isMainMenuOpen = true;
    }
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
}

[System.Serializable]
public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip hitSurfaceSFX;
}
