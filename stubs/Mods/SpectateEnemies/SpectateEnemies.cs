// Stand-in for SpectateEnemies: dead players switch between watching enemies and players. Switching
// back takes the first living player and throws when nobody is alive.
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SpectateEnemy
{
    [BepInPlugin("SpectateEnemy", "SpectateEnemies", "2.7.0")]
    public class SpectateEnemiesPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony(Info.Metadata.GUID).PatchAll();
        }
    }

    [HarmonyPatch(typeof(HUDManager), "Awake")]
    internal static class HudPatch
    {
        [HarmonyPostfix, HarmonyAfter("TestAccount666.ShipWindows")]
        private static void AddSpectatorHud(HUDManager __instance)
        {
            __instance.gameObject.AddComponent<SpectateEnemies>();
            SpectateEnemiesPlugin.Log.LogInfo("Enemy spectating added to the HUD.");
        }
    }

    public class SpectateEnemies : MonoBehaviour
    {
        public static SpectateEnemies Instance;
        public bool SpectatingEnemies;
        public int SpectatedEnemyIndex = -1;
        private GameObject _panel;

        private void Awake()
        {
            Instance = this;
            _panel = new GameObject("SpectateEnemiesPanel");
            _panel.transform.SetParent(transform, false);
            _panel.SetActive(false);
        }

        public void Hide()
        {
            _panel.SetActive(false);
        }

        public void ToggleSpectatingMode(PlayerControllerB player)
        {
            if (!SpectatingEnemies)
            {
                SpectatingEnemies = true;
                SpectatedEnemyIndex = 0;
                _panel.SetActive(true);
                return;
            }
            player.spectatedPlayerScript = StartOfRound.Instance.allPlayerScripts.First(p => p != player && p.isPlayerControlled && !p.isPlayerDead);
            SpectatingEnemies = false;
            SpectatedEnemyIndex = -1;
            Hide();
        }
    }
}
