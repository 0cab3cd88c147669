// Stand-in for StarshipDeliveryMod: each dropship's sound manager listens for the local player
// going inside or outside, and nothing removes the listener when the dropship is destroyed.
using System;
using BepInEx;
using UnityEngine;

namespace StarshipDeliveryMod
{
    [BepInPlugin("Laventin.StarshipDeliveryMod", "StarshipDeliveryMod", "1.0.0")]
    public class StarshipDeliveryPlugin : BaseUnityPlugin
    {
        // Raised with true when the local player goes inside, false when they go back out.
        public static Action<bool> OnPlayerInsideChanged;
        private bool _inside;

        void Update()
        {
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player.isInsideFactory == _inside) return;
            _inside = player.isInsideFactory;
            OnPlayerInsideChanged?.Invoke(_inside);
        }
    }

    public class StarshipSoundManager : MonoBehaviour
    {
        void Awake() { StarshipDeliveryPlugin.OnPlayerInsideChanged += SetInside; }

        // The dropship's sounds are muffled while the player is inside.
        public void SetInside(bool inside) { GetComponent<AudioSource>().volume = inside ? 0.2f : 1f; }
    }
}
