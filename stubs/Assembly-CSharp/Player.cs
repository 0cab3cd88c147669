// Stand-in for the game's player: health, death, stamina, looking, jumping and the state the
// game keeps on each player. Plain behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Abandoned,
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public int health = 100;
        // Each peer's machine keeps its own copy; the game's death RPC sets them all.
        internal readonly PerPeer<bool> dead = new PerPeer<bool>();
        /// <summary>
        /// isPlayerDead is a plain field in the game but a property here, so a reflection lookup of
        /// it as a field finds nothing.
        /// </summary>
        public bool isPlayerDead { get => dead.Value; set => dead.Value = value; }
        public bool isPlayerControlled;
        public bool criticallyInjured;
        public bool hasBeenCriticallyInjured;
        public bool bleedingHeavily;

        public float sprintMeter = 1f;
        // Seconds of sprinting a full meter lasts.
        public float sprintTime = 11f;
        public bool isSprinting;
        public bool isJumping;
        public bool isCrouching;
        public float movementSpeed = 4.6f;
        public float carryWeight = 1f;
        public float hinderedMultiplier = 1f;
        public int isMovementHindered;
        public int sourcesCausingSinking;
        public bool isSinking;
        public bool isUnderwater;
        public float sinkingValue;
        public Vector3 externalForces;
        public Vector3 externalForceAutoFade;

        public bool isClimbingLadder;
        public bool clampLooking;
        public bool inVehicleAnimation;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool disableInteract;
        // The player's setting: looking eases toward the input instead of following it at once.
        public bool smoothLookInput;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public bool parentedToElevatorLastFrame;
        public bool setPositionOfDeadPlayer;
        public bool hasBegunSpectating;
        public bool activatingItem;
        public bool twoHanded;
        public bool isGrabbingObjectAnimation;
        public bool inShockingMinigame;
        public bool inSpecialInteractAnimation;
        public bool freeRotationInInteractAnimation;
        public bool disableSyncInAnimation;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool holdingWalkieTalkie;
        public bool speakingToWalkieTalkie;
        public bool voiceMuffledByEnemy;
        public EnemyAI inAnimationWithEnemy;
        public Transform overrideGameOverSpectatePivot;
        public PlayerControllerB spectatedPlayerScript;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        // The slot for one special item; DestroyItemInSlotAndSync calls it slot 50.
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer;

        public QuickMenuManager quickMenuManager;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public Animator mapRadarDotAnimator;
        public Light helmetLight;
        public AudioSource statusEffectAudio;

        private float cameraUp;
        private Vector2 smoothLook;
        private bool jumpHeld;

        public void Awake()
        {
            if (thisController == null) thisController = GetComponent<CharacterController>();
            if (thisController == null)
            {
                // Standing on its feet: the body starts at the player's position.
                thisController = gameObject.AddComponent<CharacterController>();
                thisController.center = new Vector3(0f, 1f, 0f);
            }
            if (playerBodyAnimator == null) playerBodyAnimator = GetComponent<Animator>() ?? gameObject.AddComponent<Animator>();
            if (statusEffectAudio == null) statusEffectAudio = gameObject.AddComponent<AudioSource>();
            if (gameplayCamera == null)
            {
                gameplayCamera = this.Part<Camera>("PlayerEye");
                gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            }
            if (helmetLight == null) helmetLight = this.Part<Light>("HelmetLight");
            if (mapRadarDotAnimator == null) mapRadarDotAnimator = this.Part<Animator>("MapDot");
        }

        public void Start()
        {
            if (quickMenuManager == null) quickMenuManager = FindObjectOfType<QuickMenuManager>();
        }

        private bool IsLocalPlayer()
        {
            return GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;
        }

        // The local player's keys sprint and jump, and the mouse looks. Stamina drains while
        // sprinting and comes back at half that rate; outside forces move the player for this frame.
        public void Update()
        {
            if (isPlayerDead || !isPlayerControlled)
            {
                return;
            }
            if (IsLocalPlayer())
            {
                var sprint = InputSystem.actions?.FindAction("Sprint");
                if (sprint != null) isSprinting = sprint.IsPressed();
                var jump = InputSystem.actions?.FindAction("Jump");
                bool held = jump != null && jump.IsPressed();
                if (held && !jumpHeld) Jump_performed(default);
                jumpHeld = held;
                var look = InputSystem.actions?.FindAction("Look");
                if (look != null)
                {
                    if (smoothLookInput) CalculateSmoothLookingInput(look.ReadValue<Vector2>());
                    else CalculateNormalLookingInput(look.ReadValue<Vector2>());
                }
            }
            float step = Time.deltaTime / sprintTime;
            sprintMeter = Mathf.Clamp01(isSprinting ? sprintMeter - step : sprintMeter + step * 0.5f);
            if (thisController != null && thisController.enabled && externalForces != Vector3.zero)
            {
                thisController.Move(externalForces * Time.deltaTime);
            }
            externalForces = Vector3.zero;
        }

        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (isPlayerDead || !isPlayerControlled || isJumping || disableMoveInput || isClimbingLadder || inSpecialInteractAnimation)
            {
                return;
            }
            sprintMeter = Mathf.Clamp01(sprintMeter - 0.08f);
            // This stub's jump only sets isJumping for half a second and never lifts the player,
            // unlike the game's, which moves the player up and ends the jump on landing.
            StartCoroutine(Jump());
        }

        private IEnumerator Jump()
        {
            isJumping = true;
            yield return new WaitForSeconds(0.5f);
            isJumping = false;
        }

        public void CalculateNormalLookingInput(Vector2 inputVector)
        {
            Turn(inputVector);
        }

        // Eases toward the input instead of following it at once.
        public void CalculateSmoothLookingInput(Vector2 inputVector)
        {
            smoothLook = (smoothLook + inputVector) * 0.5f;
            Turn(smoothLook);
        }

        // Sideways turns the body, up and down tilts the eye.
        private void Turn(Vector2 look)
        {
            if (disableLookInput)
            {
                return;
            }
            transform.localEulerAngles = new Vector3(0f, transform.localEulerAngles.y + look.x, 0f);
            cameraUp = Mathf.Clamp(cameraUp - look.y, -80f, 60f);
            gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
        }

        // No one gets hurt while the ship is in orbit.
        public bool AllowPlayerDeath()
        {
            return StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase;
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default)
        {
            if (isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            // This stub ignores hasDamageSFX, callRPC and fallDamage, and no other peer hears of
            // the damage; the game's version sends the new health over the network when callRPC is
            // set.
            health = Mathf.Max(health - damageNumber, 0);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            if (IsLocalPlayer() && HUDManager.Instance != null)
            {
                HUDManager.Instance.UpdateHealthUI(health, true);
            }
        }

        // Dead players stop counting as living; when none are left, the host's ship leaves.
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            // In this stub any peer may run this, and it ignores setOverrideDropItems; the game's
            // KillPlayer acts only for the player's owner, drops the held items and, with
            // spawnBody, leaves a body.
            if (isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            dead.All(_ => true);
            isPlayerControlled = false;
            health = 0;
            externalForces = Vector3.zero;
            // The owner's own screen turns to spectating.
            if (IsOwner)
            {
                hasBegunSpectating = true;
                if (HUDManager.Instance != null) HUDManager.Instance.spectatorTipText.text = "Spectating";
            }
            var round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }
            round.living.All(n => Mathf.Max(0, n - 1));
            if (round.livingPlayers == 0)
            {
                round.allPlayersDead = true;
                if (round.IsServer)
                {
                    round.ShipLeaveAutomatically();
                }
            }
        }

        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
        {
            DamagePlayer(damageAmount, true, false, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
        }

        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            if (isPlayerDead || !AllowPlayerDeath())
            {
                return false;
            }
            DamagePlayerFromOtherClientServerRpc(force * 20, hitDirection, playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1);
            return true;
        }

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            GrabbableObject item;
            if (itemSlot == 50)
            {
                item = ItemOnlySlot;
                ItemOnlySlot = null;
            }
            else if (itemSlot >= 0 && itemSlot < ItemSlots.Length)
            {
                item = ItemSlots[itemSlot];
                ItemSlots[itemSlot] = null;
            }
            else
            {
                return;
            }
            if (item == null)
            {
                return;
            }
            if (currentlyHeldObjectServer == item)
            {
                currentlyHeldObjectServer = null;
            }
            // Here only this peer loses the item; the game's version tells the other clients to
            // destroy it too.
            Destroy(item.gameObject);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f)
        {
            transform.position = pos;
            if (withRotation)
            {
                transform.localEulerAngles = new Vector3(0f, rot, 0f);
            }
        }

        public void ResetZAndXRotation()
        {
            transform.localEulerAngles = new Vector3(0f, transform.localEulerAngles.y, 0f);
        }

        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            foreach (var r in playerObject.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = enable;
            }
        }

        public void Crouch(bool crouch)
        {
            isCrouching = crouch;
        }

        /// <summary>
        /// In this stub ResetPlayerBloodObjects, DisableJetpackControlsLocally and
        /// UpdateSpecialAnimationValue do nothing; the game's versions change the blood decals, the
        /// jetpack controls and the synced special-animation state.
        /// </summary>
        public void ResetPlayerBloodObjects(bool isWet = false)
        {
        }

        public void DisableJetpackControlsLocally()
        {
        }

        // A spectator sees the lighting of where the spectated player is.
        public void SetSpectatedPlayerEffects(bool allPlayersDead = false)
        {
            if (spectatedPlayerScript != null) isInsideFactory = spectatedPlayerScript.isInsideFactory;
        }

        public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false)
        {
        }
    }
}

// What each peer's machine keeps its own copy of, while the peers in this process share one world:
// read and set as the current peer (NetworkManager.Singleton), the host and no session using one
// common copy; what the game sends to every machine changes them all (All).
internal sealed class PerPeer<T>
{
    private readonly Dictionary<NetworkManager, T> copies = new Dictionary<NetworkManager, T>(ReferenceEqualityComparer.Instance);
    private T common;

    private static NetworkManager Client => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && !NetworkManager.Singleton.IsServer ? NetworkManager.Singleton : null;

    public T Value
    {
        get => Client != null && copies.TryGetValue(Client, out T copy) ? copy : common;
        set
        {
            if (Client != null) copies[Client] = value;
            else common = value;
        }
    }

    public void All(Func<T, T> change)
    {
        foreach (var peer in UnityEngine.Object.FindObjectsOfType<NetworkManager>())
            if (peer.IsListening && !peer.IsServer) copies[peer] = change(copies.TryGetValue(peer, out T copy) ? copy : common);
        common = change(common);
    }
}
