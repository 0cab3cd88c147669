// Stand-in for LethalSponge: when a lobby starts it prepares every item's models at once, giving
// items whose meshes hold the same vertices one shared mesh.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LethalSponge
{
    [BepInPlugin("LethalSponge", "LethalSponge", "1.0.0")]
    public class SpongePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            new Harmony("LethalSponge").Patch(AccessTools.Method(typeof(StartOfRound), "Start"), postfix: new HarmonyMethod(typeof(SpongePlugin), nameof(LobbyStarted)));
        }

        static void LobbyStarted(StartOfRound __instance)
        {
            foreach (Item item in __instance.allItemsList.itemsList)
            {
                GrabbableObject g = item != null && item.spawnPrefab != null ? item.spawnPrefab.GetComponent<GrabbableObject>() : null;
                if (g != null) MeshService.ProcessGrabbableObject(g);
            }
        }
    }

    public static class MeshService
    {
        private static readonly Dictionary<long, Mesh> Shared = new Dictionary<long, Mesh>();

        public static void ProcessGrabbableObject(GrabbableObject item)
        {
            foreach (MeshFilter f in item.GetComponentsInChildren<MeshFilter>(true))
            {
                long key = 17;
                foreach (Vector3 v in f.sharedMesh.vertices)
                    unchecked { key = ((key * 31 + v.x.GetHashCode()) * 31 + v.y.GetHashCode()) * 31 + v.z.GetHashCode(); }
                if (Shared.TryGetValue(key, out Mesh same)) f.sharedMesh = same;
                else Shared[key] = f.sharedMesh;
            }
            SpongePlugin.Log.LogDebug("Prepared " + item.name);
        }
    }
}
