// Stand-in for DawnLib: places the ship's furniture when the ship's scene loads and logs each
// piece it can't parent to the ship as an error, though the piece stays where it was placed.
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.3.0")]
    public class DawnLibPlugin : BaseUnityPlugin
    {
        private static readonly string[] Furniture = { "Cozy lights", "Sofa chair", "Record player" };

        private void Awake() => SceneManager.sceneLoaded += (scene, _) => { if (scene.name == "SampleSceneRelay") PlaceFurniture(); };

        private void PlaceFurniture()
        {
            GameObject ship = GameObject.Find("HangarShip");
            foreach (string name in Furniture)
            {
                var piece = new GameObject(name);
                piece.AddComponent<NetworkObject>();
                // A network object is only parented under another network object; the ship isn't one.
                if (ship != null && ship.GetComponent<NetworkObject>() != null) piece.transform.SetParent(ship.transform, true);
                else Logger.LogError("Parenting of object: " + name + " failed.");
            }
        }
    }
}
