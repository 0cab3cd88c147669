// Stand-in for the SCP-3199 enemy mod: its enemy tags itself with a tag the game doesn't define
// while it sets up, before it picks a player and joins the round.
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace SCP3199
{
    [BepInPlugin("SCP3199", "SCP-3199", "1.0.0")]
    public class SCP3199Plugin : BaseUnityPlugin { }

    public class SCP3199AI : EnemyAI
    {
        public int kin;

        public override void Start()
        {
            if (!CompareTag("SCP3199")) gameObject.tag = "SCP3199";
            kin = GameObject.FindGameObjectsWithTag("SCP3199").Length;
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            targetPlayer = player != null ? player.GetComponent<PlayerControllerB>() : null;
            base.Start();
        }
    }
}
