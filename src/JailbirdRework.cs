/*
 * Reworks a third-party Jailbird item mod. At install it finds that mod's Item by reflection and
 * swaps the prefab's item script for the reworked JailbirdItem, carrying over its audio. It then
 * patches the local player with Harmony. GrantProtection and GrantResist push static deadlines
 * forward, measured against Time.time, and the damage, kill and enemy-collision hooks read those
 * deadlines to block or shrink harm. Other hooks scale stamina change around each player Update,
 * block jump, scan and look input while their flags are set, and set off last-charge Jailbirds
 * when their holder dies; landing resets per-round state.
 */
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GeneralModFixes.Fixes
{
    /// <summary>
    /// Most hooks act only on the local player, checked through IsLocal; NoScan reads the local
    /// player directly and Landed applies to everyone.
    /// </summary>
    internal sealed class JailbirdRework : Fix
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos; if it is absent, Install skips and patches
        /// nothing.
        /// </summary>
        const string Guid = "com.github.jbauthor.LCJailbird";

        /// <summary>
        /// Read by NoJump and SlowLook; they are set outside this class.
        /// </summary>
        internal static bool LocalSlowed;
        internal static bool LocalSlowLook;

        /// <summary>
        /// While true, DamagePrefix and KillPrefix let every call run unchanged and feed nothing to
        /// the danger tracking.
        /// </summary>
        internal static bool Bypass;

        /// <summary>
        /// Deadlines in Time.time seconds; they start at 0, so no window is active until one is
        /// granted.
        /// </summary>
        private static float _immuneUntil;
        private static float _resistUntil;
        private static float _weakResistUntil;

        // True while the hit being taken is the live damage call, not a KillPlayer echo
        private static bool _inDamage;

        // Holding the Jailbird scales stamina change, fading out after it is put away
        private const float StaminaFactor = 4f;
        private const float StaminaFadeTime = 5f;
        /// <summary>
        /// Starts far in the past so StaminaAfter sees more than the fade time elapsed and scales
        /// nothing until a Jailbird is first held.
        /// </summary>
        private static float _lastHeldAt = -999f;
        /// <summary>
        /// Captured by StaminaBefore and compared in StaminaAfter within the same Update call.
        /// </summary>
        private static float _staminaBefore;

        public override string Key => "JailbirdRework";
        public override string Title => "Jailbird rework (LCJailbird)";
        public override string Section => "5. Mod reworks";

        /// <summary>
        /// The config entry defaults to enabled.
        /// </summary>
        public override void Bind(BepInEx.Configuration.ConfigFile c) =>
            Enabled = c.Bind(Section, Key, true, FullDescription);
        public override string Requires => "LCJailbird";

        public override string Description =>
            "Recodes the Jailbird and strengthens its balancing for a better experience.\n" +
            "Everyone in the lobby needs the same setting. Needs a game restart to turn on or off.";

        public override void Install(Harmony h)
        {
            // Find the registered plugin's instance and take the first Item field it holds
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var pi) || pi.Instance == null)
            { Skip("LCJailbird not installed"); return; }
            // The loop stops at the first field typed Item whose value is non-null; static fields
            // are read with a null target.
            Item item = null;
            foreach (var f in pi.Instance.GetType().GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static))
                if (f.FieldType == typeof(Item) && (item = f.GetValue(f.IsStatic ? null : pi.Instance) as Item) != null)
                    break;
            if (item == null || item.spawnPrefab == null)
            { Skip("couldn't find LCJailbird's item"); return; }

            // Replace the original GrabbableObject on the prefab with the reworked item
            var prefab = item.spawnPrefab;
            // Skips any JailbirdItem already on the prefab, so only the mod's own script is taken
            // as the original.
            var original = prefab.GetComponents<GrabbableObject>().FirstOrDefault(g => g is not Jailbird.JailbirdItem);
            if (original == null) { Skip("LCJailbird's item script wasn't there"); return; }
            var j = prefab.AddComponent<Jailbird.JailbirdItem>();
            j.itemProperties = item;
            j.grabbable = true;
            // Each clip is read from the original's fields by name before it is destroyed; a
            // missing field leaves null.
            j.windupSFX = Borrow<AudioClip>("reelUpSFX", original);
            j.chargeSwingSFX = Borrow<AudioClip>("swingSFX", original);
            j.dashSFX = Borrow<AudioClip>("chargeSFX", original);
            j.hitSFX = Borrow<AudioClip[]>("hitSFX", original)?.FirstOrDefault();
            // Falls back to the prefab's own AudioSource when the named field is missing or null.
            j.jbAudio = Borrow<AudioSource>("jailbirdAudio", original) ?? prefab.GetComponent<AudioSource>();
            Object.DestroyImmediate(original, true);   // Destroy() waits a frame
            item.toolTips = new[] { "Attack : [LMB]", "Charge : [RMB] (hold)" };

            var player = typeof(PlayerControllerB);
            // Damage to the local player is blocked or reduced during the protection windows
            h.Patch(AccessTools.Method(player, "DamagePlayer"),
                prefix: new HarmonyMethod(typeof(JailbirdRework), nameof(DamagePrefix)),
                postfix: new HarmonyMethod(typeof(JailbirdRework), nameof(DamagePostfix)));
            // While immune, only falls and being left behind still kill
            h.Patch(AccessTools.Method(player, "KillPlayer"),
                prefix: new HarmonyMethod(typeof(JailbirdRework), nameof(KillPrefix)));
            // Down to the last charge, you blow up with it if things get that far
            h.Patch(AccessTools.Method(player, "KillPlayer"),
                prefix: new HarmonyMethod(typeof(JailbirdRework), nameof(RememberRedJailbirds)) { priority = Priority.Last },
                postfix: new HarmonyMethod(typeof(JailbirdRework), nameof(ExplodeRedJailbirdsOnDeath)));
            // Enemies can't touch you while immune; other touches feed the danger tracking
            h.Patch(AccessTools.Method(typeof(EnemyAI), "MeetsStandardPlayerCollisionConditions"),
                postfix: new HarmonyMethod(typeof(JailbirdRework), nameof(CollisionPostfix)));
            // Holding it scales this frame's stamina change up to 4x, easing off over five
            // seconds after it is put away
            h.Patch(AccessTools.Method(player, "Update"),
                prefix: new HarmonyMethod(typeof(JailbirdRework), nameof(StaminaBefore)) { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(JailbirdRework), nameof(StaminaAfter)) { priority = Priority.Last });
            // No jump while slowed
            h.Patch(AccessTools.Method(player, "Jump_performed"),
                prefix: new HarmonyMethod(typeof(JailbirdRework), nameof(NoJump)));
            // A slowed look cuts the normal and smoothed look input to a quarter
            foreach (var m in new[] { "CalculateNormalLookingInput", "CalculateSmoothLookingInput" })
            {
                // A method that cannot be found returns null and is skipped rather than patched.
                var look = AccessTools.Method(player, m);
                if (look != null)
                    h.Patch(look, prefix: new HarmonyMethod(typeof(JailbirdRework), nameof(SlowLook)));
            }
            // No scanning while you hold one
            h.Patch(AccessTools.Method(typeof(HUDManager), "PingScan_performed"),
                prefix: new HarmonyMethod(typeof(JailbirdRework), nameof(NoScan)));
            // Ship landing starts a new round
            h.Patch(AccessTools.Method(typeof(StartOfRound), "OnShipLandedMiscEvents"),
                postfix: new HarmonyMethod(typeof(JailbirdRework), nameof(Landed)));
            On(null);

        }

        /// <summary>
        /// Looks up an instance field on the runtime type of the original; a missing field or a
        /// value of another type yields null.
        /// </summary>
        static T Borrow<T>(string name, GrabbableObject original) where T : class =>
            original.GetType().GetField(name, System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(original) as T;

        /// <summary>
        /// Forwards the per-frame update to JailbirdNet.
        /// </summary>
        public override void Update() => Jailbird.JailbirdNet.Update();

        /// <summary>
        /// Unlike GrantResist, this overwrites both deadlines from now, so it can also shorten a
        /// longer resist window already running.
        /// </summary>
        internal static void GrantProtection()
        {
            _immuneUntil = Time.time + Jailbird.JailbirdItem.ImmuneTime;
            _resistUntil = Time.time + Jailbird.JailbirdItem.ResistTime;
            Fixes.DiagnosticsTelemetry.JailbirdProtections++;
        }

        // Halving resist extends the strong window, anything gentler the weak one
        internal static void GrantResist(float seconds, float takenFactor)
        {
            // A factor of 0.5 or lower extends the strong window, while 0.75 extends the weak one;
            // Max keeps whichever end is later.
            if (takenFactor <= 0.5f) _resistUntil = Mathf.Max(_resistUntil, Time.time + seconds);
            else _weakResistUntil = Mathf.Max(_weakResistUntil, Time.time + seconds);
        }

        private static bool IsLocal(PlayerControllerB p) => p != null && p == GameNetworkManager.Instance?.localPlayerController;

        /// <summary>
        /// Immunity is checked before resist, and returning false skips DamagePlayer. For example,
        /// 25 damage becomes ceil(12.5) = 13 in the strong window and ceil(18.75) = 19 in the weak
        /// one.
        /// </summary>
        private static bool DamagePrefix(PlayerControllerB __instance, ref int damageNumber, bool fallDamage)
        {
            if (Bypass || fallDamage || !IsLocal(__instance)) return true;
            Jailbird.EnemyDanger.Hurt(damageNumber);   // even a block means something landed
            // Set before the immune return so that a KillPlayer reached from inside this damage
            // call is not counted again by KillPrefix.
            _inDamage = true;
            if (Time.time < _immuneUntil) return false;
            // Resist windows take damage down to 50% or 75%
            if (Time.time < _resistUntil) damageNumber = Mathf.CeilToInt(damageNumber * 0.5f);
            else if (Time.time < _weakResistUntil) damageNumber = Mathf.CeilToInt(damageNumber * 0.75f);
            return true;
        }

        /// <summary>
        /// Harmony runs postfixes even when the prefix skipped the original, so the flag is cleared
        /// after blocked hits too.
        /// </summary>
        private static void DamagePostfix() => _inDamage = false;

        /// <summary>
        /// Returning false cancels the kill. During immunity only Gravity and Abandoned deaths go
        /// through.
        /// </summary>
        private static bool KillPrefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            // A kill outside a damage call still counts as danger nearby
            if (!Bypass && !_inDamage && IsLocal(__instance)) Jailbird.EnemyDanger.Hurt(100f);
            // Outside immunity, and for other players, every cause of death proceeds.
            if (Bypass || !IsLocal(__instance) || Time.time >= _immuneUntil) return true;
            return causeOfDeath == CauseOfDeath.Gravity || causeOfDeath == CauseOfDeath.Abandoned;
        }

        private static void CollisionPostfix(EnemyAI __instance, ref PlayerControllerB __result)
        {
            if (__result == null || !IsLocal(__result)) return;
            // Nulling the result makes the enemy treat the touch as failing its collision
            // conditions.
            if (Time.time < _immuneUntil) { __result = null; return; }
            Jailbird.EnemyDanger.Touched(__instance);
        }

        // Before the kill runs, note the held Jailbirds that are on their last charge
        private static void RememberRedJailbirds(PlayerControllerB __instance,
            out List<Jailbird.JailbirdItem> __state)
        {
            // Harmony hands __state from this prefix to ExplodeRedJailbirdsOnDeath; null means
            // nothing to set off.
            __state = null;
            // An already dead player is skipped so that a repeated kill call does not set the
            // charges off twice.
            if (!IsLocal(__instance) || __instance.isPlayerDead || __instance.ItemSlots == null) return;
            // Covers the regular slots plus the item-only slot; a charge count of 1 or less counts
            // as the last charge.
            foreach (var g in __instance.ItemSlots.Append(__instance.ItemOnlySlot))
                if (g is Jailbird.JailbirdItem jj && jj.charges <= 1)
                    (__state ??= new()).Add(jj);
        }

        private static void ExplodeRedJailbirdsOnDeath(PlayerControllerB __instance,
            List<Jailbird.JailbirdItem> __state)
        {
            // Only acts if the kill went through, so a kill cancelled by KillPrefix leaves the
            // Jailbirds intact.
            if (__state == null || !__instance.isPlayerDead) return;
            foreach (var j in __state)
            {
                if (j == null) continue;
                try
                {
                    // Position is taken before Remove, since the item may be gone afterwards.
                    var pos = j.transform.position;
                    Jailbird.JailbirdNet.Remove(j);
                    Jailbird.JailbirdNet.Explode(pos, false);
                    Plugin.Log.LogInfo("Jailbird: last charge went off as its holder died.");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Jailbird death explosion: " + e.Message); }
            }
        }

        /// <summary>
        /// Priority First, with StaminaAfter at Last, brackets every other Update patch, so their
        /// stamina changes are scaled too.
        /// </summary>
        private static void StaminaBefore(PlayerControllerB __instance)
        {
            if (IsLocal(__instance)) _staminaBefore = __instance.sprintMeter;
        }

        private static void StaminaAfter(PlayerControllerB __instance)
        {
            if (!IsLocal(__instance) || __instance.isPlayerDead) return;
            if (__instance.currentlyHeldObjectServer is Jailbird.JailbirdItem held && !held.isPocketed)
                _lastHeldAt = Time.time;
            var since = Time.time - _lastHeldAt;
            if (since >= StaminaFadeTime) return;
            // Since 0 gives 4, since 2.5 gives 4^0.5 = 2, and since 5 or more has already
            // returned, which leaves the change unscaled.
            var factor = Mathf.Pow(StaminaFactor, 1f - Mathf.Clamp01(since / StaminaFadeTime));
            // Both drain and regain are scaled, because the sign of the change is kept.
            var used = __instance.sprintMeter - _staminaBefore;     // this frame's change, either way
            if (Mathf.Abs(used) < 1e-6f) return;
            // The result is clamped to the 0 to 1 range of sprintMeter.
            __instance.sprintMeter = Mathf.Clamp01(_staminaBefore + used * factor);
        }

        /// <summary>
        /// Returning false skips the jump only for the local player while slowed.
        /// </summary>
        private static bool NoJump(PlayerControllerB __instance) => !(LocalSlowed && IsLocal(__instance));
        private static void SlowLook(PlayerControllerB __instance, ref Vector2 inputVector)
        {
            // Scales the look delta so the camera turns at a quarter speed.
            if (LocalSlowLook && IsLocal(__instance)) inputVector = inputVector * 0.25f;
        }

        private static bool NoScan()
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            // Returning false blocks the scan while the living local player holds a Jailbird in
            // hand.
            return !(p != null && p.currentlyHeldObjectServer is Jailbird.JailbirdItem && !p.isPlayerDead);
        }

        private static void Landed()
        {
            // Both Jailbird classes reset their per-round state when the ship lands.
            Jailbird.JailbirdTip.NewRound();
            Jailbird.JailbirdItem.NewRound();
        }
    }
}
