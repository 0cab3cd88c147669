// Stand-in for 2 Story Ship: cuts the ship for a second story as StartOfRound wakes and puts ShipWindows'
// windows in it; its window part's static constructor fails while the material list is still null.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ShipWindows;
using UnityEngine;

namespace MelMel2SS
{
    [BepInPlugin("MelanieMelicious.2StoryShip", "2 Story Ship", "1.4.0")]
    [BepInDependency("TestAccount666.ShipWindows", BepInDependency.DependencyFlags.SoftDependency)]
    public class TwoStoryShip : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony(Info.Metadata.GUID);
            harmony.CreateClassProcessor(typeof(HarmonyPatches)).Patch();
            if (!Chainloader.PluginInfos.ContainsKey("TestAccount666.ShipWindows")) return;
            harmony.CreateClassProcessor(typeof(ShipWindowPatch)).Patch();
            try { ShipWindowPatch.enabled = Config.Bind("ShipWindows", "SecondStoryWindows", true, "Puts ShipWindows' windows into the second story.").Value; }
            catch (TypeInitializationException e) { Logger.LogError("Couldn't start the ShipWindows part: " + e.InnerException?.Message); }
        }
    }

    [HarmonyPatch]
    public static class HarmonyPatches
    {
        public static Material[] matRef;

        // The ship's inner hull loses its floor and walls to the cut hull, which carries the second story.
        [HarmonyPatch(typeof(StartOfRound), "Awake"), HarmonyPostfix]
        private static void CutShip(StartOfRound __instance)
        {
            Transform inside = __instance.elevatorTransform.Find("ShipInside");
            var cut = new GameObject("DecapitatedShip", typeof(MeshRenderer));
            cut.transform.SetParent(inside, false);
            inside.GetComponent<MeshRenderer>().enabled = false;
            inside.GetComponent<MeshCollider>().enabled = false;
            Material hull = inside.GetComponent<MeshRenderer>().sharedMaterial;
            var mats = new Material[16];
            for (int i = 0; i < mats.Length; i++) mats[i] = new Material(hull) { name = hull.name + " " + i };
            matRef = mats;
            var story = new GameObject("SecondStory");
            story.transform.SetParent(cut.transform, false);
            story.transform.localPosition = new Vector3(0f, 4f, 0f);
        }

        // Build mode places furniture on the Room layer: the second story's floor joins it.
        [HarmonyPatch(typeof(ShipBuildModeManager), "Awake"), HarmonyPrefix]
        private static bool SecondStoryBuildFloor()
        {
            StartOfRound.Instance.elevatorTransform.Find("ShipInside/DecapitatedShip/SecondStory").gameObject.layer = 8;
            return true;
        }
    }

    [HarmonyPatch(typeof(WindowManager), nameof(WindowManager.BuildWindows))]
    public static class ShipWindowPatch
    {
        public static bool enabled = true;
        public static Material invis;
        public static Material glass;

        static ShipWindowPatch()
        {
            invis = HarmonyPatches.matRef[9];
            glass = ShipWindows.ShipWindows.mainAssetBundle.LoadAsset<Material>("Assets/LethalCompany/Mods/plugins/ShipWindows/Windows/Glass.mat");
        }

        // The windows go up into the second story's wall, in its glass with an invisible frame.
        [HarmonyPrefix]
        private static void SecondStoryWindows(WindowManager __instance)
        {
            if (!enabled) return;
            __instance.height = StartOfRound.Instance.elevatorTransform.Find("ShipInside/DecapitatedShip/SecondStory").localPosition.y;
            __instance.materials = new[] { glass, invis };
        }
    }
}
