using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace GeneralModFixes.Fixes.Jailbird
{
    // A melee item with up to five charges.
    //   left click    - a shovel-like swing. Free, but weaker for a while after a charged hit.
    //   hold scan key - winds up while slowed; letting go, or holding on long enough, dashes forward.
    //   the dash      - the first enemy or player met takes a charged hit and a charge is spent.
    //                   A miss costs speed, and misses pile up until it turns unstable and may blow up.
    //   last charge   - a hit or a miss with it blows the item up on the holder.
    // The holder does the hitting. Everyone gets the sounds, the animation and the knock.
    public class JailbirdItem : GrabbableObject
    {
        public AudioClip windupSFX;
        public AudioClip dashSFX;
        public AudioClip chargeSwingSFX;
        public AudioClip hitSFX;
        public AudioClip m1SwingSFX;
        public AudioSource jbAudio;

        public const int MaxCharges = 5;
        // Held this long before the mark is readable.
        internal const float WindupTime = 2.5f;
        // Readable but still wanted: hold a little past that and it fires.
        internal const float HoldAfterCharged = 3f;
        internal const float DashSpeed = 25f;
        internal const float DashTime = 3f;
        // Once DashTime has passed, the dash eases to a stop over this long.
        internal const float DashSlowdown = 1f;
        internal const int M1EnemyForce = 2;
        internal const int ChargeEnemyForce = 4;
        internal const int StrongEnemyHP = 12;
        internal const int M1StrongEnemyForce = 3;
        internal const int ChargeStrongEnemyForce = 5;
        internal const int M1PlayerDamage = 50;
        internal const int ChargePlayerDamage = 150;
        internal const float M1Knock = 1f;
        internal const float ChargeKnockPlayer = 3f;
        internal const float ChargeKnockEnemy = 5f;
        internal const float M1Cooldown = 0.55f;
        internal const float ChargeMoveFactor = 0.5f;
        internal const float ImmuneTime = 1f;
        internal const float ResistTime = 3f;
        internal const float M1ResistTime = 1f;
        internal const float M1LockAfterCharge = 1f;
        internal const float M1WeakAfterCharge = 10f;
        internal const int M1WeakEnemyForce = 1;
        internal const int M1HitsBeforeWeak = 3;
        internal const float M1Range = 2f;
        internal const float M1RangeNearSpider = 2.5f;
        internal const float SpiderNearDistance = 8f;
        private const int HitMask = 1084754248;

        private enum State { Idle, Swinging, Winding, Charged, Dashing }
        private State _state = State.Idle;
        private float _stateTime;
        private float _nextSwing;
        private float _speedTaken;
        private bool _rmbPrev;
        private bool _askedCharges;
        private PlayerControllerB _user;
        private Coroutine _fade;
        /// <summary>
        /// These two are static, so one charged hit locks and weakens the left click of every such
        /// item on this client.
        /// </summary>
        private static float _m1LockUntil;
        private static float _m1WeakUntil;
        internal const int SmallEnemyHP = 6;
        internal const float SmallEnemyM1Damage = 1.4f;
        /// <summary>
        /// Keyed by instance ID and shared by every item on this client. CleanHitCounts prunes both
        /// tables.
        /// </summary>
        private static readonly Dictionary<int, int> M1HitsOn = new Dictionary<int, int>();
        // Damage an enemy has not been paid yet, and what is left of it between hits.
        private static readonly Dictionary<int, float> Owed = new Dictionary<int, float>();

        public int charges = MaxCharges;
        internal bool unstable;
        private bool _struck;
        internal const int WallDamage = 15;
        private bool _missSlowPending;
        private const float SlowFadeOut = 1.5f;
        internal const int HolderBlastDamage = 200;

        // Whole hits: at least one, with what is left over owed to the next swing at a small enemy,
        // so nothing is ever worth nothing.
        private static int M1Force(EnemyAI e, int id, bool weakened)
        {
            // Force goes by maximum health. At 12 and up a hit takes 3, from 6 to 11 it takes 2,
            // and under 6 it takes 1.4 on average. A weakened hit takes 1 at every size.
            int hp = EnemyDanger.MaxHP(e);
            if (hp >= StrongEnemyHP)
            {
                return weakened ? 1 : M1StrongEnemyForce;
            }
            if (hp >= SmallEnemyHP)
            {
                return weakened ? 1 : M1EnemyForce;
            }
            // A weakened swing pays exactly 1 and leaves what is owed untouched.
            if (weakened)
            {
                return 1;
            }
            Owed.TryGetValue(id, out float owed);
            owed += SmallEnemyM1Damage;
            // Worked example for a small enemy: 1.4 pays 1 and leaves 0.4, then 1.8 pays 1 and
            // leaves 0.8, then 2.2 pays 2 and leaves 0.2. Five swings pay 7, which is five times
            // 1.4.
            int whole = Mathf.Max(1, Mathf.FloorToInt(owed));
            Owed[id] = owed - whole;
            return whole;
        }

        private static void CleanHitCounts()
        {
            // Pruning waits until 32 enemies are tracked. Keys are walked over a copy because a
            // dictionary cannot change while it is enumerated. With no RoundManager nothing counts
            // as alive and both tables are emptied.
            if (M1HitsOn.Count < 32)
            {
                return;
            }
            HashSet<int> alive = new HashSet<int>();
            RoundManager round = RoundManager.Instance;
            if (round != null)
            {
                foreach (EnemyAI e in round.SpawnedEnemies)
                {
                    if (e != null)
                    {
                        alive.Add(e.GetInstanceID());
                    }
                }
            }
            foreach (int id in M1HitsOn.Keys.ToList())
            {
                if (!alive.Contains(id))
                {
                    M1HitsOn.Remove(id);
                }
            }
            foreach (int id in Owed.Keys.ToList())
            {
                if (!alive.Contains(id))
                {
                    Owed.Remove(id);
                }
            }
        }

        private static InputAction _scan;
        /// <summary>
        /// Looked up lazily. A failed lookup stays null and is tried again next time, and with no
        /// such action the key never reads as down, so no wind-up starts.
        /// </summary>
        internal static InputAction ScanAction => _scan ?? (_scan = InputSystem.actions?.FindAction("PingScan"));

        public override void Start()
        {
            base.Start();
            // Inactive children are included.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("blue_glow"))
                {
                    _blue.Add(t.gameObject);
                }
                else if (t.name.StartsWith("red_glow"))
                {
                    _red.Add(t.gameObject);
                }
            }
            // This runs after the glow parts are known, because the material scan skips their
            // renderers.
            FindGlowMaterials();
            BallSpin = JailbirdBallSpin.Find(gameObject);
            // The first blue glow whose parent is not itself a glow part anchors the smoke.
            GameObject sockettop = _blue.FirstOrDefault(g => g != null && g.transform.parent != null
                && !_blue.Contains(g.transform.parent.gameObject));
            _smoke = sockettop != null ? JailbirdSmoke.Create(sockettop.transform.position, sockettop.transform.parent) : null;
            UpdateGlow();
            if (m1SwingSFX == null)
            {
                // Falls back to the charge swing clip when no shovel clip is found.
                m1SwingSFX = VanillaShovelSwing() ?? chargeSwingSFX;
            }
        }

        // The shovel's swing clip, found by its component on the loaded items list.
        private static AudioClip _shovelSwing;
        private static AudioClip VanillaShovelSwing()
        {
            // Only a found clip is cached, so a miss is looked up again on the next call. Any
            // exception, such as no StartOfRound yet, gives null.
            if (_shovelSwing != null)
            {
                return _shovelSwing;
            }
            try
            {
                foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
                {
                    Shovel shovel = item != null && item.spawnPrefab != null ? item.spawnPrefab.GetComponent<Shovel>() : null;
                    if (shovel != null && shovel.swing != null)
                    {
                        return _shovelSwing = shovel.swing;
                    }
                }
            }
            catch {}
            return null;
        }

        /// <summary>
        /// A pocketed item counts as not held.
        /// </summary>
        private bool LocalHolder => playerHeldBy != null && isHeld && !isPocketed
            && playerHeldBy == GameNetworkManager.Instance?.localPlayerController;

        // Left click: a shovel swing. Not while the block after the last charge's hit lasts.
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (!buttonDown || !LocalHolder || _state != State.Idle || Time.time < _nextSwing || Time.time < _m1LockUntil)
            {
                return;
            }
            StartCoroutine(Swing());
        }

        // The scan key held: wind up, then dash.
        public override void Update()
        {
            base.Update();
            // Noise and smoke run on every client, before the holder check.
            NoiseWhileCharging();
            _smoke?.Set(charges, isPocketed || deactivated);
            if (!LocalHolder)
            {
                // It can be dropped or pocketed mid-wind: put the holder's speed and animation back.
                if (_state != State.Idle && _state != State.Swinging)
                {
                    // A client that no longer holds the item sends no sound or event.
                    Cancel(false);
                }
                _rmbPrev = false;
                return;
            }
            if (!_askedCharges)
            {
                // Asked once per pickup. EquipItem clears the flag.
                _askedCharges = true;
                JailbirdNet.AskCharges(this);
            }
            bool down = ScanAction != null && ScanAction.IsPressed();
            // Edge-triggered, so a key still held after a dash does not start another wind-up
            // until it is let go.
            bool pressed = down && !_rmbPrev;
            _rmbPrev = down;
            _stateTime += Time.deltaTime;

            switch (_state)
            {
                case State.Idle:
                    if (pressed && CanAct(playerHeldBy))
                    {
                        StartWindup();
                    }
                    return;

                case State.Winding:
                    // While winding, anything that stops the holder from acting, or letting go
                    // early, cancels it with the sound.
                    if (!CanAct(_user))
                    {
                        Cancel(true);
                        return;
                    }
                    if (!down)
                    {
                        Cancel(true);
                        return;
                    }
                    if (_stateTime >= WindupTime)
                    {
                        _state = State.Charged;
                        _stateTime = 0f;
                    }
                    return;

                case State.Charged:
                    // Once charged, only death cancels it. Menus and ladders no longer do.
                    if (_user.isPlayerDead)
                    {
                        Cancel(true);
                        return;
                    }
                    // Letting go fires it; holding on past HoldAfterCharged fires it anyway.
                    if (down && _stateTime < HoldAfterCharged)
                    {
                        return;
                    }
                    StartDash();
                    return;

                case State.Dashing:
                    DashStep();
                    return;
            }
        }

        // Not in a menu, not typing, not in any other special animation and not on a ladder.
        private static bool CanAct(PlayerControllerB p) => p != null && !p.isPlayerDead && !p.inTerminalMenu
            && !p.isTypingChat && !p.quickMenuManager.isMenuOpen && !p.inSpecialInteractAnimation
            && !p.isGrabbingObjectAnimation && !p.isClimbingLadder;

        // Left click, same shape as the shovel's swing: wind-up, the animation, the sound, then
        // the push and the hit together as the pickaxe comes through.
        private IEnumerator Swing()
        {
            _state = State.Swinging;
            // The cooldown is set at the start. The swing's waits add up to 0.49 s, so 0.55 s
            // leaves a small gap between swings.
            _nextSwing = Time.time + M1Cooldown;
            _user = playerHeldBy;
            _user.activatingItem = true;
            Animator anim = _user.playerBodyAnimator;
            anim.ResetTrigger("shovelHit");
            anim.SetBool("reelingUp", true);
            yield return new WaitForSeconds(0.06f);
            anim.SetBool("reelingUp", false);
            JailbirdNet.Send(JailbirdNet.Ev.Swing, NetworkObjectId);
            _user.UpdateSpecialAnimationValue(true, (short)_user.transform.localEulerAngles.y, 0.4f, false);
            yield return new WaitForSeconds(0.13f);
            // The holder may have dropped or pocketed the item during the wait, and then nothing
            // is hit.
            if (LocalHolder)
            {
                SwingHit();
            }
            yield return new WaitForSeconds(0.30f);
            if (_user != null)
            {
                _user.activatingItem = false;
            }
            // The state is left alone if something else has already moved it on.
            if (_state == State.Swinging)
            {
                _state = State.Idle;
            }
        }

        private void SwingHit()
        {
            Transform cam = _user.gameplayCamera.transform;
            // Reach grows from 2 to 2.5 when a living SandSpiderAI is within 8 units.
            float reach = SpiderNearby(_user.transform.position) ? M1RangeNearSpider : M1Range;
            // A sphere from just left of the camera plus a capsule along the body, merged and
            // sorted nearest first.
            List<RaycastHit> hits = Physics.SphereCastAll(cam.position + cam.right * -0.35f,
                0.8f, cam.forward, reach, HitMask, QueryTriggerInteraction.Collide)
                .Concat(BodySweep(Flat(cam.forward), reach, 0.5f))
                .OrderBy(h => h.distance).ToList();
            HashSet<EnemyAI> done = new HashSet<EnemyAI>();
            bool struckPlayer = false;
            bool struck = false;
            bool anyHit = false;   // something was there, landed or not.
            bool onWeak = false;   // it landed as a weakened hit.
            bool onResist = false; // it landed at full force.
            bool weakened = Time.time < _m1WeakUntil;
            CleanHitCounts();
            int surface = -1;
            Vector3 shove = Flat(cam.forward);
            foreach (RaycastHit h in hits)
            {
                int layer = h.transform.gameObject.layer;
                // Layers 8 and 11, which the code treats as walls, mark that something was there
                // and give the first surface for the sound. They do not stop the sweep, and what
                // lies behind them is left to Blocked.
                if (layer == 8 || layer == 11)
                {
                    if (!h.collider.isTrigger)
                    {
                        anyHit = true;
                        if (surface == -1)
                        {
                            surface = SurfaceOf(h.collider);
                        }
                    }
                    continue;
                }
                if (!h.transform.TryGetComponent(out IHittable other) || h.transform == _user.transform || Blocked(cam.position, h.point))
                {
                    continue;
                }
                anyHit = true;
                try
                {
                    EnemyAICollisionDetect detect = h.transform.GetComponent<EnemyAICollisionDetect>();
                    PlayerControllerB playerHit = h.transform.GetComponent<PlayerControllerB>();
                    if (detect != null)
                    {
                        EnemyAI enemy = detect.mainScript;
                        // One enemy can have several colliders in the sweep, and each enemy is hit
                        // only once per swing.
                        if (enemy == null || enemy.isEnemyDead || !done.Add(enemy))
                        {
                            continue;
                        }
                        int enemyId = enemy.GetInstanceID();
                        M1HitsOn.TryGetValue(enemyId, out int earlierHits);
                        // After M1HitsBeforeWeak landed swings on one enemy, the 4th and later
                        // swings are weakened. The count grows only on landed hits, and it also
                        // sets the knockback.
                        bool pastLimit = earlierHits >= M1HitsBeforeWeak;
                        if (other.Hit(M1Force(enemy, enemyId, pastLimit || weakened), cam.forward, _user, true, 1))
                        {
                            struck = true;
                            if (pastLimit || weakened)
                            {
                                onWeak = true;
                            }
                            else
                            {
                                onResist = true;
                            }
                            M1HitsOn[enemyId] = earlierHits + 1;
                            JailbirdNet.KnockEnemy(enemy, shove * EnemyDanger.M1Knockback(enemy, earlierHits), _user);
                        }
                    }
                    else if (playerHit != null)
                    {
                        // Only the first living player in the sweep is hit.
                        if (struckPlayer || playerHit.isPlayerDead)
                        {
                            continue;
                        }
                        struckPlayer = true;
                        if (HitPlayer(playerHit, M1PlayerDamage, shove * M1Knock))
                        {
                            struck = true;
                            if (weakened)
                            {
                                onWeak = true;
                            }
                            else
                            {
                                onResist = true;
                            }
                        }
                    }
                    else if (other.Hit(weakened ? M1WeakEnemyForce : M1EnemyForce, cam.forward, _user, true, 1))
                    {
                        struck = true;
                        if (weakened)
                        {
                            onWeak = true;
                        }
                        else
                        {
                            onResist = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Jailbird swing: {e.Message}");
                }
            }
            // An empty sweep plays no hit animation and sends no event.
            if (!anyHit)
            {
                return;
            }
            // When one swing lands both ways, the full-force landing wins over the weak one.
            if (onResist)
            {
                JailbirdRework.GrantResist(M1ResistTime, 0.5f);
            }
            else if (onWeak)
            {
                JailbirdRework.GrantResist(M1ResistTime, 0.75f);
            }
            _user.playerBodyAnimator.SetTrigger("shovelHit");
            // Sends -1 when something was struck, otherwise the first wall's surface index.
            JailbirdNet.Send(JailbirdNet.Ev.HitSound, NetworkObjectId, struck ? -1 : surface);
        }

        // ---- alt fire ----

        private void StartWindup()
        {
            _state = State.Winding;
            _stateTime = 0f;
            _user = playerHeldBy;
            _user.activatingItem = true;
            // Held two-handed and reeled up like a shovel while winding up.
            _user.twoHanded = true;
            _user.playerBodyAnimator.ResetTrigger("shovelHit");
            _user.playerBodyAnimator.SetBool("reelingUp", true);
            // This takes half of the current speed and stores it so RestoreUser gives back exactly
            // that much. For example, a speed of 4.6 loses 2.3 now and gets 2.3 back later.
            _speedTaken = _user.movementSpeed * ChargeMoveFactor;
            _user.movementSpeed -= _speedTaken;
            JailbirdRework.LocalSlowed = true;
            JailbirdRework.LocalSlowLook = true;
            JailbirdNet.Send(JailbirdNet.Ev.Windup, NetworkObjectId);
        }

        private void Cancel(bool sound)
        {
            // Read here because RestoreUser and the state change below would lose it.
            bool dashing = _state == State.Dashing;
            RestoreUser();
            if (_user != null)
            {
                _user.playerBodyAnimator.SetBool("reelingUp", false);
            }
            _state = State.Idle;
            // A dash that has struck already sent its DashEnd from Strike, so no second event goes
            // out.
            if (sound && (!dashing || !_struck))
            {
                JailbirdNet.Send(dashing ? JailbirdNet.Ev.DashEnd : JailbirdNet.Ev.Cancel, NetworkObjectId, -2);
            }
        }

        private void RestoreUser()
        {
            if (_user == null)
            {
                return;
            }
            if (_speedTaken != 0f)
            {
                _user.movementSpeed += _speedTaken;
                // Zeroed so a second restore cannot add the speed twice.
                _speedTaken = 0f;
            }
            _user.activatingItem = false;
            _user.twoHanded = itemProperties.twoHanded;
            JailbirdRework.LocalSlowed = false;
            JailbirdRework.LocalSlowLook = false;
        }

        // ---- charged hit ----

        private void StartDash()
        {
            _state = State.Dashing;
            _stateTime = 0f;
            _struck = false;
            _missSlowPending = false;
            // Each passing object can be struck once per dash.
            _hitOnTheWay.Clear();
            // The look slow ends for the dash, but the speed taken at wind-up stays off until
            // Finish.
            JailbirdRework.LocalSlowLook = false;
            JailbirdNet.Send(JailbirdNet.Ev.DashStart, NetworkObjectId);
        }

        // Once the dash has struck, it takes no more hits and only drifts to a stop.
        private void DashStep()
        {
            if (_user == null || _user.isPlayerDead)
            {
                Cancel(true);
                return;
            }
            Transform cam = _user.gameplayCamera.transform;
            Vector3 look = Flat(cam.forward);
            if (!_struck)
            {
                if (FindTarget(cam, look, out RaycastHit hit, out EnemyAI e, out PlayerControllerB p, out IHittable other, out bool wall))
                {
                    if (wall)
                    {
                        Missed(true);
                        EndDash(struck: false, SurfaceOf(hit.collider));
                    }
                    else
                    {
                        ChargedHit(hit, look, e, p);
                    }
                    return;
                }
                // Finding nothing for half a second past DashTime counts as a miss. Strike marks
                // the dash as struck, so it stops looking and only drifts until a wall or 4 s, and
                // then Finish takes the penalty.
                if (_stateTime >= DashTime + 0.5f)
                {
                    Missed(false);
                    Strike(hitSomething: false, -2);
                }
            }
            float speed = DashSpeed;
            if (_stateTime > DashTime)
            {
                // Speed is full until DashTime, then scaled by the square of what is left. At 3.5
                // s the factor is 0.5 and the speed is 25 × 0.25 = 6.25. At 4 s it is 0.
                float f = 1f - Mathf.Clamp01((_stateTime - DashTime) / DashSlowdown);
                speed *= f * f;
            }
            // Set every frame. The dash moves the holder through external forces, not through the
            // holder's own speed.
            _user.externalForces = look * speed;
            // A sideways bump. The first 0.1 s is ignored so contact at the start does not end the
            // dash at once.
            bool walled = (_user.thisController.collisionFlags & CollisionFlags.Sides) != 0 && _stateTime > 0.1f;
            if (walled)
            {
                if (_struck)
                {
                    Finish();
                }
                else
                {
                    Missed(true);
                    EndDash(struck: false, -1);
                }
                return;
            }
            if (_stateTime >= DashTime + DashSlowdown)
            {
                if (_struck)
                {
                    Finish();
                }
                else
                {
                    EndDash(struck: false, -2);
                }
            }
        }

        // What the dash runs into: a wall close ahead ends it, an enemy or a player is the
        // target, and anything else hittable on the way is struck in passing.
        private bool FindTarget(Transform cam, Vector3 dir, out RaycastHit found, out EnemyAI enemy, out PlayerControllerB player, out IHittable other, out bool wall)
        {
            found = default;
            enemy = null;
            player = null;
            other = null;
            wall = false;
            foreach (RaycastHit h in Physics.SphereCastAll(cam.position + Vector3.down * 0.4f, 0.6f, dir,
                1.4f, HitMask, QueryTriggerInteraction.Collide)
                .Concat(BodySweep(dir, 1.4f, 0.45f)).OrderBy(h => h.distance))
            {
                int layer = h.transform.gameObject.layer;
                if (layer == 8 || layer == 11)
                {
                    // Trigger colliders, and walls more than 0.6 ahead, do not end the dash.
                    if (h.collider.isTrigger || h.distance > 0.6f)
                    {
                        continue;
                    }
                    found = h;
                    wall = true;
                    return true;
                }
                if (!h.transform.TryGetComponent(out IHittable otherHit) || h.transform == _user.transform || Blocked(cam.position, h.point))
                {
                    continue;
                }
                EnemyAICollisionDetect detect = h.transform.GetComponent<EnemyAICollisionDetect>();
                if (detect != null)
                {
                    // Enemy colliders that count only when grounded are skipped unless hitting is
                    // always allowed.
                    if (detect.mainScript == null || detect.mainScript.isEnemyDead || (detect.onlyCollideWhenGrounded && !detect.alwaysAllowHitting))
                    {
                        continue;
                    }
                    found = h;
                    enemy = detect.mainScript;
                    other = otherHit;
                    return true;
                }
                PlayerControllerB playerHit = h.transform.GetComponent<PlayerControllerB>();
                if (playerHit != null)
                {
                    if (playerHit.isPlayerDead)
                    {
                        continue;
                    }
                    found = h;
                    player = playerHit;
                    return true;
                }
                // Anything else hittable on the way takes one hit and the dash goes on.
                if (_hitOnTheWay.Add(otherHit))
                {
                    try
                    {
                        otherHit.Hit(ChargeEnemyForce, dir, _user, true, 1);
                    }
                    catch
                    {
                    }
                }
            }
            return false;
        }

        // A strong enemy takes more force than the rest; a player takes the charged damage.
        // Either is knocked back. With one charge left the hit blows the item up instead.
        private void ChargedHit(RaycastHit hit, Vector3 dir, EnemyAI enemy, PlayerControllerB player)
        {
            // A sweep that starts inside a collider reports a zero point, so a spot one unit ahead
            // of the holder is used instead.
            Vector3 at = hit.point == Vector3.zero ? _user.transform.position + dir : hit.point;
            // The last charge deals no hit. The holder is put back and the item blows up at the
            // point of contact.
            if (charges <= 1)
            {
                PlayerControllerB user = _user;
                RestoreUser();
                user.playerBodyAnimator.SetBool("reelingUp", false);
                _state = State.Idle;
                JailbirdNet.Send(JailbirdNet.Ev.DashEnd, NetworkObjectId, -2);
                BlowUp(user, at, true);
                return;
            }
            bool landed = false;
            if (enemy != null)
            {
                EnemyAICollisionDetect detect = hit.transform.GetComponent<EnemyAICollisionDetect>();
                int force = EnemyDanger.MaxHP(enemy) >= StrongEnemyHP ? ChargeStrongEnemyForce : ChargeEnemyForce;
                // When the collider's hit does not take, the enemy is hit directly, so a hit on an
                // enemy always counts as landed.
                landed = detect != null && ((IHittable)detect).Hit(force, dir, _user, true, 1);
                if (!landed)
                {
                    enemy.HitEnemyOnLocalClient(force, dir, _user, true, 1);
                    landed = true;
                }
                JailbirdNet.KnockEnemy(enemy, dir * ChargeKnockEnemy, _user);
                JailbirdRework.GrantProtection();
            }
            else if (player != null)
            {
                landed = HitPlayer(player, ChargePlayerDamage, dir * ChargeKnockPlayer);
            }
            Plugin.Log.LogInfo($"Jailbird: charged hit on {(enemy != null ? enemy.enemyType?.enemyName : player?.playerUsername)} (landed: {landed}, charges left: {(landed ? charges - 1 : charges)}).");
            // A charge is spent, and the left click locked and weakened, only when the hit landed.
            // A player that HitPlayer refuses still ends the dash as struck, with no charge spent
            // and no miss penalty.
            if (landed)
            {
                JailbirdNet.SetCharges(this, charges - 1);
                _m1LockUntil = Time.time + M1LockAfterCharge;
                _m1WeakUntil = Time.time + M1WeakAfterCharge;
            }
            EndDash(struck: true, -1);
        }

        // Ends the dash: the strike goes out, then the holder is put back.
        private void EndDash(bool struck, int surface)
        {
            // Strike goes out before Finish because Finish can take the miss penalty, and that
            // penalty can blow the item up and remove it.
            Strike(struck, surface);
            Finish();
        }

        private void Strike(bool hitSomething, int surface)
        {
            _struck = true;
            if (_user == null)
            {
                return;
            }
            _user.playerBodyAnimator.SetBool("reelingUp", false);
            _user.UpdateSpecialAnimationValue(true, (short)_user.transform.localEulerAngles.y, 0.4f, false);
            if (hitSomething || surface >= 0)
            {
                _user.playerBodyAnimator.SetTrigger("shovelHit");
            }
            JailbirdNet.Send(JailbirdNet.Ev.DashEnd, NetworkObjectId, hitSomething ? -1 : surface);
        }

        private void Finish()
        {
            PlayerControllerB user = _user;
            RestoreUser();
            _state = State.Idle;
            // Every dash leaves a short left-click cooldown.
            _nextSwing = Time.time + 0.4f;
            // Only a living holder pays the miss penalty.
            if (_missSlowPending && user != null && !user.isPlayerDead)
            {
                MissPenalty(user);
            }
            _missSlowPending = false;
        }

        // ---- misses ----
        //
        // Missing a dash ends it, and the miss has a price, taken from whatever speed you have
        // when the dash is over:
        //   1st of the round   : -30% for 3 s
        //   2nd                : -30% for 6 s
        //   3rd                : -60% for 3 s
        //   4th                : -60% for 6 s
        //   5th                : -90% for 6 s, stamina drained, and it turns unstable
        //   6th on             : a 25% chance it blows up, certain from the 10th
        // A last charge blows up when it is missed instead, whatever the misses say.
        // The count is shared by every one of them and starts over each round.

        // Cleared when a new round lands, so the counter matches the rest of the round's state.
        private static int _missesThisRound;

        internal static void NewRound()
        {
            _missesThisRound = 0;
        }

        private void MissPenalty(PlayerControllerB user)
        {
            // The count goes up before the last-charge check, so a miss that blows the item up
            // still counts toward the round.
            int n = ++_missesThisRound;
            if (charges <= 1)
            {
                Plugin.Log.LogInfo("Jailbird: missed with the last charge, it blew up.");
                BlowUp(user, transform.position, false);
                return;
            }
            float loss;
            float period;
            switch (n)
            {
                case 1:
                    loss = 0.3f;
                    period = 3f;
                    break;
                case 2:
                    loss = 0.3f;
                    period = 6f;
                    break;
                case 3:
                    loss = 0.6f;
                    period = 3f;
                    break;
                case 4:
                    loss = 0.6f;
                    period = 6f;
                    break;
                case 5:
                    loss = 0.9f;
                    period = 6f;
                    break;
                default:
                    loss = 0f;
                    period = 0f;
                    break;
            }
            Plugin.Log.LogInfo($"Jailbird: missed charge #{n} this round.");
            if (loss > 0f)
            {
                float taken = user.movementSpeed * loss;
                user.movementSpeed -= taken;
                // This runs on the plugin and not on this item. A later blow-up can destroy the
                // item, and Unity stops a destroyed object's coroutines, but the speed still has
                // to come back.
                Plugin.Instance.StartCoroutine(GiveSpeedBack(user, taken, period));
                if (n == 5)
                {
                    Plugin.Instance.StartCoroutine(DrainStamina(user, period));
                }
            }
            // Set from the fifth miss on, and not sent again while it is already unstable.
            if (n >= 5 && !unstable)
            {
                JailbirdNet.SetUnstable(this);
            }
            if (n >= 6)
            {
                // From the 6th to the 9th miss each has a 25% chance, and from the 10th it always
                // blows up. Misses from the 6th on cost no speed.
                bool blew = n >= 10 || UnityEngine.Random.value < 0.25f;
                Plugin.Log.LogInfo(blew ? "Jailbird: it couldn't take another miss and blew up." : "Jailbird: it held together this time.");
                if (blew)
                {
                    BlowUp(user, transform.position, false);
                }
            }
        }

        private static IEnumerator DrainStamina(PlayerControllerB p, float over)
        {
            float start = p.sprintMeter;
            for (float t = 0f; t < over; t += Time.deltaTime)
            {
                if (p == null || p.isPlayerDead)
                {
                    yield break;
                }
                // The cap falls in a straight line from the starting stamina to zero. Taking the
                // lower value lets stamina drop faster but never climb above the line, and it ends
                // at zero.
                p.sprintMeter = Mathf.Min(p.sprintMeter, Mathf.Lerp(start, 0f, t / over));
                yield return null;
            }
            if (p != null)
            {
                p.sprintMeter = 0f;
            }
        }

        // A miss is paid for once the dash is over. Running into a wall before the dash
        // starts slowing down also hurts the holder.
        private void Missed(bool wall)
        {
            _missSlowPending = true;
            // The wall hurts only while the dash is at full speed, not during the slow-down.
            if (wall && _stateTime <= DashTime && _user != null && !_user.isPlayerDead)
            {
                _user.DamagePlayer(WallDamage, true, true, CauseOfDeath.Bludgeoning, 0, false, default);
            }
        }

        private static IEnumerator GiveSpeedBack(PlayerControllerB p, float amount, float after)
        {
            yield return new WaitForSeconds(after);
            float given = 0f;
            for (float t = 0f; t < SlowFadeOut && p != null; t += Time.deltaTime)
            {
                float want = amount * Mathf.SmoothStep(0f, 1f, t / SlowFadeOut);
                // Only the difference since the last frame is added. The total given back is then
                // exactly the amount taken, and any change made to the speed by something else is
                // kept.
                p.movementSpeed += want - given;
                given = want;
                yield return null;
            }
            if (p != null)
            {
                // Adds whatever the frames left short of the full amount.
                p.movementSpeed += amount - given;
            }
        }

        private static bool SpiderNearby(Vector3 at)
        {
            RoundManager round = RoundManager.Instance;
            if (round == null)
            {
                return false;
            }
            foreach (EnemyAI e in round.SpawnedEnemies)
            {
                if (e is SandSpiderAI && !e.isEnemyDead && Vector3.Distance(e.transform.position, at) <= SpiderNearDistance)
                {
                    return true;
                }
            }
            return false;
        }

        // The item is destroyed out of the holder's slot, or removed for everyone when it is in
        // none, then explodes at the given point and hurts the holder.
        private void BlowUp(PlayerControllerB user, Vector3 at, bool ring)
        {
            // The slot is looked up before the item is removed.
            int slot = SlotOf(user, this);
            try
            {
                if (slot >= 0)
                {
                    user.DestroyItemInSlotAndSync(slot);
                }
                else
                {
                    JailbirdNet.Remove(this);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Jailbird: couldn't remove it normally, removing it for everyone instead: {e.Message}");
                JailbirdNet.Remove(this);
            }
            JailbirdNet.Explode(at, ring);
            if (user != null && !user.isPlayerDead)
            {
                // Bypass is held true for this one damage call, and the finally clears it even if
                // DamagePlayer throws.
                JailbirdRework.Bypass = true;
                try
                {
                    user.DamagePlayer(HolderBlastDamage, true, true, CauseOfDeath.Blast, 0, false, default);
                }
                finally
                {
                    JailbirdRework.Bypass = false;
                }
            }
        }

        // Which slot this exact item is in: its index among the item slots, 50 for the
        // item-only slot, -1 when the holder has it in neither.
        internal static int SlotOf(PlayerControllerB p, GrabbableObject item)
        {
            if (p == null || item == null)
            {
                return -1;
            }
            if (p.ItemSlots != null)
            {
                for (int i = 0; i < p.ItemSlots.Length; i++)
                {
                    if (p.ItemSlots[i] == item)
                    {
                        return i;
                    }
                }
            }
            return p.ItemOnlySlot == item ? 50 : -1;
        }

        // Damages another player through the game's own rpc and knocks them back. Not the
        // holder, not anyone who can't die now, not anyone an enemy has hold of.
        private bool HitPlayer(PlayerControllerB p, int damage, Vector3 knock)
        {
            if (p == _user || !p.AllowPlayerDeath() || p.inAnimationWithEnemy != null)
            {
                return false;
            }
            // The damage call takes only a direction. The size of the knock goes through
            // KnockPlayer.
            p.DamagePlayerFromOtherClientServerRpc(damage, knock.normalized, (int)_user.playerClientId);
            JailbirdNet.KnockPlayer(p, knock);
            return true;
        }

        // ---- helpers ----

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A look straight up or down has no flat part, so forward is used.
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        // Line of sight: a wall between the camera and the point only counts when it is also
        // between the holder's chest and the point.
        private bool Blocked(Vector3 from, Vector3 point)
        {
            // A zero point comes from a sweep that starts inside the collider, and it is never
            // blocked.
            if (point == Vector3.zero)
            {
                return false;
            }
            int wall = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            if (!Physics.Linecast(from, point, out RaycastHit h, wall, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // The camera can see past a corner the body cannot, so both lines have to be blocked.
            return Physics.Linecast(_user != null ? _user.transform.position + Vector3.up * 0.9f : from,
                point, out h, wall, QueryTriggerInteraction.Ignore);
        }

        // A capsule along the holder's body, so what stands low in front is caught as well as
        // what the camera sphere finds. Walls are left to the sphere.
        private IEnumerable<RaycastHit> BodySweep(Vector3 dir, float range, float radius)
        {
            Vector3 foot = _user.transform.position;
            // The capsule runs from 0.2 plus the radius above the feet up to 1.7.
            return Physics.CapsuleCastAll(foot + Vector3.up * (0.2f + radius),
                    foot + Vector3.up * 1.7f, radius, dir, range, HitMask, QueryTriggerInteraction.Collide)
                .Where(h => h.transform.gameObject.layer != 8 && h.transform.gameObject.layer != 11);
        }

        private static int SurfaceOf(Collider c)
        {
            FootstepSurface[] surfaces = StartOfRound.Instance.footstepSurfaces;
            // The index of the game's footstep surface whose tag matches, or -1 when none does.
            for (int i = 0; i < surfaces.Length; i++)
            {
                if (surfaces[i].surfaceTag == c.gameObject.tag)
                {
                    return i;
                }
            }
            return -1;
        }

        // ---- motion of the ball itself ----

        internal JailbirdBallSpin BallSpin;
        private readonly HashSet<IHittable> _hitOnTheWay = new HashSet<IHittable>();
        private JailbirdSmoke _smoke;

        // The ball's spin is applied after everything else has moved it this frame.
        public override void LateUpdate()
        {
            base.LateUpdate();
            BallSpin?.Apply();
        }

        // ---- the light ----
        //
        // Blue glow parts show while it is stable; the red ones show at the last charge, or
        // tinted yellow once it is unstable. Other blue-emitting materials turn red with them.

        private readonly List<GameObject> _blue = new List<GameObject>();
        private readonly List<GameObject> _red = new List<GameObject>();
        private readonly List<(Material mat, Color emissive)> _glowMats = new List<(Material, Color)>();
        private int _shownCharges = -1;
        private readonly List<(Material mat, string prop, Color original)> _redMats = new List<(Material, string, Color)>();

        private void FindGlowMaterials()
        {
            try
            {
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (_blue.Contains(r.gameObject) || _red.Contains(r.gameObject))
                    {
                        continue;
                    }
                    // Renderer.materials gives this renderer its own copies, so recolouring does
                    // not touch other objects.
                    foreach (Material m in r.materials)
                    {
                        if (m == null || !m.HasProperty("_EmissiveColor"))
                        {
                            continue;
                        }
                        Color c = m.GetColor("_EmissiveColor");
                        // Counts as blue-ish when blue is above 0.05 and more than 1.5 times red,
                        // for example (0.2, 0.3, 0.9).
                        if (c.b > 0.05f && c.b > c.r * 1.5f)
                        {
                            _glowMats.Add((m, c));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Jailbird glow: {e.Message}");
            }
        }

        // Red at the last charge, yellow once unstable, blue otherwise.
        internal void UpdateGlow()
        {
            // The last charge wins over unstable.
            bool dangerous = charges <= 1;
            bool unstableMark = !dangerous && unstable;
            bool red = dangerous || unstableMark;
            // Built once with the original colours kept, so every tint is worked out from them and
            // never compounds.
            if (_redMats.Count == 0)
            {
                foreach (GameObject g in _red)
                {
                    if (g != null && g.TryGetComponent(out MeshRenderer mr))
                    {
                        foreach (Material m in mr.materials)
                        {
                            foreach (string prop in new[] { "_EmissiveColor", "_BaseColor", "_Color" })
                            {
                                if (m != null && m.HasProperty(prop))
                                {
                                    _redMats.Add((m, prop, m.GetColor(prop)));
                                }
                            }
                        }
                    }
                }
            }
            foreach (var (mat, prop, col) in _redMats)
            {
                if (mat != null)
                {
                    // Yellow comes from the original colour: (1, 0, 0) becomes (1, 0.8, 0).
                    mat.SetColor(prop, unstableMark
                        ? new Color(col.r, col.r * 0.8f, col.b * 0.2f, col.a) : col);
                }
            }
            foreach (GameObject g in _blue)
            {
                if (g != null)
                {
                    g.SetActive(!red);
                }
            }
            foreach (GameObject g in _red)
            {
                if (g != null)
                {
                    g.SetActive(red);
                }
            }
            // Renderers are switched on only when not pocketed, so a pocketed item stays hidden.
            if (!isPocketed)
            {
                foreach (GameObject g in red ? _red : _blue)
                {
                    if (g != null && g.TryGetComponent(out MeshRenderer shown))
                    {
                        shown.enabled = true;
                    }
                }
            }
            foreach (var (mat, col) in _glowMats)
            {
                if (mat != null)
                {
                    // The red channel takes the blue: (0, 0.2, 1) becomes (1, 0.03, 0). The stored
                    // original brings the blue back.
                    mat.SetColor("_EmissiveColor", red
                        ? new Color(col.b, col.g * 0.15f, col.r * 0.15f, col.a) : col);
                }
            }
            // Logged only when the count changes, not on the first call.
            if (_shownCharges != charges && _shownCharges != -1)
            {
                Plugin.Log.LogInfo($"Jailbird: {charges} charge(s) left, light {(dangerous ? "red" : unstableMark ? "yellow" : "blue")} ({_blue.Count + _red.Count} glow parts, {_glowMats.Count} glowing materials).");
            }
            _shownCharges = charges;
        }

        // ---- sound ----
        //
        // Loops play on the item's own AudioSource so they can be cut or faded at once; the
        // dash loop repeats, the rest play through once. One-shots go out on the same source.

        internal void PlayLoop(AudioClip clip)
        {
            if (jbAudio == null || clip == null)
            {
                return;
            }
            // A running fade is stopped first, or it would stop the new clip when it ends.
            if (_fade != null)
            {
                StopCoroutine(_fade);
                _fade = null;
            }
            jbAudio.volume = 1f;
            jbAudio.clip = clip;
            // Only the dash clip loops.
            jbAudio.loop = (clip == dashSFX);
            jbAudio.Play();
        }

        // Fades whatever is playing out over the given time.
        internal void FadeOut(float seconds)
        {
            if (jbAudio == null || !jbAudio.isPlaying)
            {
                return;
            }
            if (_fade != null)
            {
                StopCoroutine(_fade);
            }
            _fade = StartCoroutine(Fade(seconds));
        }

        private IEnumerator Fade(float seconds)
        {
            float start = jbAudio.volume;
            // With zero or fewer seconds it stops at once. The end resets loop and volume for the
            // next clip.
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                jbAudio.volume = Mathf.Lerp(start, 0f, t / seconds);
                yield return null;
            }
            jbAudio.Stop();
            jbAudio.loop = false;
            jbAudio.volume = 1f;
            _fade = null;
        }

        // The wind-up and the dash loops make noise enemies can hear, at most every half second.
        private float _nextNoise;

        private void NoiseWhileCharging()
        {
            // At most every half second, and only while the wind-up or dash clip is the one
            // playing.
            if (jbAudio == null || !jbAudio.isPlaying || Time.time < _nextNoise)
            {
                return;
            }
            if (jbAudio.clip == windupSFX)
            {
                Noise(14f, 0.6f);
            }
            else if (jbAudio.clip == dashSFX)
            {
                Noise(22f, 0.9f);
            }
            else
            {
                return;
            }
            _nextNoise = Time.time + 0.5f;
        }

        internal void Noise(float range, float loudness)
        {
            try
            {
                RoundManager.Instance?.PlayAudibleNoise(transform.position, range, loudness, 0, isInElevator && StartOfRound.Instance.hangarDoorsClosed, 0);
            }
            catch {}
        }

        // Played on the item's own source and passed on to walkie-talkies.
        internal void OneShot(AudioClip clip)
        {
            if (jbAudio == null || clip == null)
            {
                return;
            }
            // PlayOneShot leaves the looping clip playing.
            jbAudio.PlayOneShot(clip);
            WalkieTalkie.TransmitOneShotAudio(jbAudio, clip);
        }

        // The impact sound: the hit clip, or the struck surface's own sound when it was a wall.
        internal void PlaySurface(int surface)
        {
            if (surface < 0)
            {
                OneShot(hitSFX);
                return;
            }
            FootstepSurface[] surfaces = StartOfRound.Instance.footstepSurfaces;
            // An index past the list plays nothing.
            if (surface < surfaces.Length)
            {
                OneShot(surfaces[surface].hitSurfaceSFX);
            }
        }

        // ---- pickup, drop ----

        public override void EquipItem()
        {
            base.EquipItem();
            // A new holder asks for the charge count again.
            _askedCharges = false;
            UpdateGlow();
            _smoke?.Refresh();
            if (playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance?.localPlayerController)
            {
                JailbirdTip.ShowOncePerRound();
            }
        }

        public override void PocketItem()
        {
            // Cancelled before the base call, so the holder's speed and animation are put back
            // while it is still held.
            if (_state != State.Idle)
            {
                Cancel(true);
            }
            base.PocketItem();
        }

        public override void DiscardItem()
        {
            if (_state != State.Idle)
            {
                Cancel(true);
            }
            if (playerHeldBy != null)
            {
                playerHeldBy.activatingItem = false;
            }
            base.DiscardItem();
        }

        public override void OnDestroy()
        {
            if (_state != State.Idle)
            {
                // Only the holder is restored here, and no event is sent from an object being
                // destroyed.
                RestoreUser();
            }
            base.OnDestroy();
        }
    }
}
