/*
 * Clones the jetpack's smoke-trail particle system under a given transform and reshapes it into a
 * small, slow, world-space puff. Its emission starts at zero. Set then turns the item's charge
 * count into an emission rate and plays or stops the effect. The jetpack prefab is searched for
 * once, and the result is cached for all instances.
 */
using UnityEngine;

namespace GeneralModFixes.Fixes.Jailbird
{
    /// <summary>
    /// Smoke off the Jailbird, copied from the jetpack's smoke trail: a wisp or
    /// a thicker smoke depending on the charges left.
    /// </summary>
    internal sealed class JailbirdSmoke
    {
        const float WispRate = 2.5f;
        const float SmokeRate = 7f;
        /// <summary>
        /// The template is cached once found. _searched stops a failed search from repeating on
        /// every call.
        /// </summary>
        static ParticleSystem _template;
        static bool _searched;
        readonly ParticleSystem _ps;
        /// <summary>
        /// A rate of -1 means nothing has been applied yet, so the first Set always takes effect.
        /// </summary>
        float _rate = -1f;

        JailbirdSmoke(ParticleSystem ps)
        {
            _ps = ps;
        }

        public static JailbirdSmoke Create(Vector3 at, Transform parent)
        {
            ParticleSystem template = Template();
            if (template == null || parent == null)
            {
                return null;
            }
            try
            {
                GameObject smoke = Object.Instantiate(template.gameObject, at, Quaternion.identity, parent);
                smoke.name = "JailbirdSmoke";
                smoke.transform.localRotation = Quaternion.identity;
                // Dividing by the parent's scale keeps the smoke at world size. For example, a
                // parent scale of 0.5 gives a local scale of 2. The Max guards against dividing by
                // zero.
                float scale = Mathf.Max(0.0001f, parent.lossyScale.x);
                smoke.transform.localScale = Vector3.one / scale;
                ParticleSystem[] systems = smoke.GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystem ps in systems)
                {
                    // Each system is stopped and cleared before it is reconfigured, so nothing
                    // from the template's settings is emitted.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = ps.main;
                    main.loop = true;
                    main.playOnAwake = false;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
                    main.gravityModifier = -0.04f;
                    main.maxParticles = 40;
                    main.scalingMode = ParticleSystemScalingMode.Shape;
                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.rateOverDistance = 0f;
                    emission.rateOverTime = 0f;
                    ParticleSystem.ShapeModule shape = ps.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 0.05f;
                    // Only the first system found keeps emission enabled, and it is the one Set
                    // drives. The others are disabled.
                    if (ps != systems[0])
                    {
                        emission.enabled = false;
                    }
                }
                return new JailbirdSmoke(systems[0]);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Jailbird smoke: " + e.Message);
                return null;
            }
        }

        /// <summary>Forces the next <see cref="Set"/> to apply its rate again.</summary>
        public void Refresh()
        {
            _rate = -1f;
        }

        public void Set(int charges, bool hidden)
        {
            if (_ps == null)
            {
                return;
            }
            // With 2 charges the rate is 2.5 per second, and with 1 charge it is 7. Any other
            // count, or a hidden item, gives 0.
            float rate = hidden ? 0f : charges == 2 ? WispRate : charges == 1 ? SmokeRate : 0f;
            // An unchanged rate returns early, so calling Set every frame doesn't restart the
            // effect.
            if (Mathf.Approximately(rate, _rate))
            {
                return;
            }
            _rate = rate;
            ParticleSystem.EmissionModule emission = _ps.emission;
            emission.rateOverTime = rate;
            // Play runs only when the system isn't already emitting. Stopping only ends emission,
            // so existing smoke fades out naturally.
            if (rate > 0f)
            {
                if (!_ps.isEmitting)
                {
                    _ps.Play(true);
                }
            }
            else
            {
                _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>The jetpack's smoke trail, looked up once.</summary>
        static ParticleSystem Template()
        {
            if (_template != null || _searched)
            {
                return _template;
            }
            // Until the item list exists, this returns null without marking the search as done, so
            // a later call tries again.
            if (StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null)
            {
                return null;
            }
            _searched = true;
            try
            {
                foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
                {
                    JetpackItem jetpack = item != null && item.spawnPrefab != null ? item.spawnPrefab.GetComponent<JetpackItem>() : null;
                    if (jetpack != null && jetpack.smokeTrailParticle != null)
                    {
                        return _template = jetpack.smokeTrailParticle;
                    }
                }
            }
            catch
            {
            }
            Plugin.Log.LogInfo("Jailbird smoke: the jetpack's smoke wasn't found, no smoke.");
            return null;
        }
    }
}
