// Stand-in for ShipWindows: builds the ship's windows from a HUDManager.Awake hook, on the ship it
// finds in the scene by name, and leaves windowManager null when that build fails, so its shutter
// toggle then throws.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShipWindows
{
    [BepInPlugin("TestAccount666.ShipWindows", "ShipWindows", "1.8.0")]
    public class ShipWindows : BaseUnityPlugin
    {
        public const string GlassPath = "Assets/LethalCompany/Mods/plugins/ShipWindows/Windows/Shared/WindowMaterials/GlassNoRefraction.mat";
        public static WindowManager windowManager;
        public static AssetBundle mainAssetBundle;

        private void Awake()
        {
            mainAssetBundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "ship_windows.bundle"));
            new Harmony(Info.Metadata.GUID).PatchAll();
        }

        public static void ToggleShutterOnLocalClient(bool closed)
        {
            windowManager.SetShutters(closed);
        }
    }

    [HarmonyPatch(typeof(HUDManager))]
    internal static class HudPatches
    {
        // A new HUD gets a new window manager once its windows are built.
        [HarmonyPatch("Awake"), HarmonyPostfix]
        private static void CreateWindowManager()
        {
            ShipWindows.windowManager = null;
            var manager = new WindowManager();
            manager.BuildWindows();
            ShipWindows.windowManager = manager;
        }
    }

    public class WindowManager
    {
        public float height;
        public Material[] materials;
        public readonly List<MeshRenderer> windows = new List<MeshRenderer>();
        public bool shuttersClosed;

        // Three windows in the ship's wall, in the bundle's glass unless given other materials. The ship
        // is looked up in the scene, as StartOfRound may not be awake yet when the HUD is.
        public void BuildWindows()
        {
            Transform ship = GameObject.Find("HangarShip").transform;
            Material[] look = materials ?? new[] { ShipWindows.mainAssetBundle.LoadAsset<Material>(ShipWindows.GlassPath) };
            for (int i = 0; i < 3; i++)
            {
                var window = new GameObject("ShipWindow" + i).AddComponent<MeshRenderer>();
                window.transform.SetParent(ship, false);
                window.transform.localPosition = new Vector3(-3f + 3f * i, height + 2f, -6f);
                window.sharedMaterials = look;
                windows.Add(window);
            }
        }

        public void SetShutters(bool closed)
        {
            shuttersClosed = closed;
        }
    }
}
