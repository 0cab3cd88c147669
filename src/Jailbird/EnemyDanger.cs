using System.Collections.Generic;
using UnityEngine;

namespace GeneralModFixes.Fixes.Jailbird
{
    /// <summary>Per-enemy estimates for the Jailbird: how hard an enemy hits, how far an M1 hit
    /// knocks it back, and its max HP.</summary>
    internal static class EnemyDanger
    {
        /// <summary>
        /// The result is clamped to 1..3 after the falloff, so repeated hits never drop below 1.
        /// </summary>
        private const float MinKnock = 1f;
        private const float MaxKnock = 3f;
        private const float Curve = 0.75f;
        /// <summary>
        /// Used for a null enemy and for classes found in neither the learned values nor the table.
        /// </summary>
        private const float Unknown = 50f;
        private const float FalloffPerHit = 0.7f;

        // the enemy a swing last touched, paired with damage reported in the same frame
        private static EnemyAI _touchedBy;

        /// <summary>How far one M1 hit knocks this enemy back, from how hard it hits, falling off
        /// by 0.7 for each earlier hit; kept between 1 and 3.</summary>
        public static float M1Knockback(EnemyAI e, int earlierHits)
        {
            // Attack 100 gives 3, attack 50 gives about 2.19 (0.5^0.75 ≈ 0.595), and attack 0
            // gives 1. With one earlier hit, 2.19 × 0.7 ≈ 1.53. At attack 100 with four earlier
            // hits, 3 × 0.24 ≈ 0.72, which clamps to 1. A negative count acts as zero.
            float attack = Attack(e);
            // 1 + 2x^0.75, so the enemies that hit harder are knocked back further
            return Mathf.Clamp((1f + 2f * Mathf.Pow(Mathf.Clamp01(attack / 100f), Curve))
                               * Mathf.Pow(FalloffPerHit, Mathf.Max(0, earlierHits)), MinKnock, MaxKnock);
        }

        /// <summary>The enemy's max HP: the largest of its current HP, its prefab's HP and the largest
        /// value seen before for this instance.</summary>
        public static int MaxHP(EnemyAI e)
        {
            int hp = e.enemyHP;
            // Any exception while reading the type or prefab leaves hp at the enemy's current
            // value.
            try
            {
                var prefab = e.enemyType != null && e.enemyType.enemyPrefab != null
                    ? e.enemyType.enemyPrefab.GetComponent<EnemyAI>() : null;
                if (prefab != null) hp = Mathf.Max(hp, prefab.enemyHP);
            }
            catch { }

            int key = e.GetInstanceID();
            if (SeenMaxHP.TryGetValue(key, out var seen)) hp = Mathf.Max(hp, seen);
            // The whole map is cleared once it passes 512 entries, so an enemy's seen maximum can
            // be forgotten and rebuilt from its current and prefab HP. The clear comes before the
            // write, so this enemy's entry survives.
            if (SeenMaxHP.Count > 512) SeenMaxHP.Clear();
            SeenMaxHP[key] = hp;
            return hp;
        }

        /// <summary>How hard the enemy hits (0-100): a learned value first, then the table below by
        /// class name, walking base classes up to EnemyAI; Unknown if nothing matches.</summary>
        private static float Attack(EnemyAI e)
        {
            if (e == null) return Unknown;
            var t = e.GetType();

            // Hurt only learns for classes the table doesn't match, so this overrides nothing but
            // the Unknown fallback.
            if (Learned.TryGetValue(t, out var learned)) return learned;

            if (Cache.TryGetValue(t, out var known)) return known;
            float v = Unknown;
            // Starts at the enemy's own class, so the nearest class with a table entry wins. The
            // match is on the short class name, without namespace.
            for (var c = t; c != null && c != typeof(EnemyAI); c = c.BaseType)
                if (Vanilla.TryGetValue(c.Name, out var h)) { v = h; break; }
            // Misses are cached as Unknown too, so the class chain is walked once per type.
            Cache[t] = v;
            return v;
        }

        private static readonly Dictionary<string, float> Vanilla = new()
        {
            { "MouthDogAI", 100 }, { "ForestGiantAI", 100 }, { "JesterAI", 100 }, { "FlowermanAI", 100 },
            { "MaskedPlayerEnemy", 100 }, { "RadMechAI", 100 }, { "ClaySurgeonAI", 100 }, { "BushWolfEnemy", 100 },
            { "CaveDwellerAI", 100 }, { "SandWormAI", 100 }, { "DressGirlAI", 100 },
            { "NutcrackerEnemyAI", 100 }, { "CadaverBloomAI", 100 },
            { "SandSpiderAI", 90 }, { "SpringManAI", 90 },
            { "CrawlerAI", 40 }, { "LassoManAI", 40 }, { "BlobAI", 35 }, { "HoarderBugAI", 30 },
            { "BaboonBirdAI", 20 }, { "PufferAI", 20 }, { "ButlerEnemyAI", 10 }, { "ButlerBeesEnemyAI", 10 },
            { "RedLocustBees", 10 }, { "CentipedeAI", 10 }, { "GiantKiwiAI", 10 }, { "PumaAI", 7 },
            { "DocileLocustBeesAI", 0 }, { "DoublewingAI", 0 }, { "FlowerSnakeEnemy", 0 }, { "StingrayAI", 0 },
            { "CadaverGrowthAI", 0 },
            { "CaptainClarkAI", 100 }, { "LockerAI", 100 }, { "CreakStalkerAI", 80 }, { "SCP3199AI", 25 },
            { "AssimilatedEmployee", 100 }, { "Arachnohead", 90 }, { "DiscmanVariant", 90 }, { "DarkSpring", 90 }, { "HoneyStinger", 30 },
            { "SpecialBees", 10 }, { "SpecialBarber", 100 }, { "SpecialGhostGirl", 100 }, { "SpecialJester", 100 },
            { "AssimilatedGrowth", 0 }
        };

        private static readonly Dictionary<System.Type, float> Learned = new();
        private static readonly Dictionary<System.Type, float> Cache = new();
        private static readonly Dictionary<int, int> SeenMaxHP = new();
        /// <summary>
        /// -1 matches no frame, so Hurt ignores damage until a first touch.
        /// </summary>
        private static int _touchedFrame = -1;

        // remembers the enemy a swing touched this frame, for Hurt to pair with
        public static void Touched(EnemyAI e)
        {
            _touchedBy = e;
            _touchedFrame = Time.frameCount;
        }

        // damage reported in the same frame as a touch, for an enemy not in the table above, is
        // learned as how hard that kind of enemy hits (clamped to 0-100), keeping the largest value
        public static void Hurt(float damage)
        {
            // Only damage in exactly the same frame as the touch counts; damage in any later frame
            // is dropped.
            if (_touchedBy == null || _touchedFrame != Time.frameCount) return;
            var t = _touchedBy.GetType();
            for (var c = t; c != null && c != typeof(EnemyAI); c = c.BaseType)
                if (Vanilla.ContainsKey(c.Name)) return;

            float clamped = Mathf.Clamp(damage, 0f, 100f);
            // An equal or lower value is ignored, so a learned value only ever rises.
            if (Learned.TryGetValue(t, out var prev) && clamped <= prev) return;
            Learned[t] = clamped;
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"Jailbird: learned that {t.Name} hits for {clamped:0}.");
        }
    }
}
