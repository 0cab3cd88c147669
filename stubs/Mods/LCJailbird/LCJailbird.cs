// Stand-in for the LCJailbird mod: its plug-in builds the Jailbird item (a prefab kept out of the
// scene, with its sound source, ball, glow parts and a blue-glowing handle) carrying the mod's own
// item script, which only swings and plays its sounds: the Jailbird the rework replaces. Sounds
// are blank clips.
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LCJailbird
{
    [BepInPlugin("com.github.jbauthor.LCJailbird", "LCJailbird", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public Item jailbirdItem;

        private void Awake()
        {
            var hidden = new GameObject("LCJailbirdPrefabs");
            hidden.SetActive(false);
            DontDestroyOnLoad(hidden);
            var prefab = new GameObject("Jailbird") { layer = 6 };
            prefab.transform.SetParent(hidden.transform, false);
            prefab.AddComponent<NetworkObject>();
            var script = prefab.AddComponent<JailbirdScript>();
            script.jailbirdAudio = prefab.AddComponent<AudioSource>();
            script.reelUpSFX = Clip("JailbirdReelUp", 2.5f);
            script.swingSFX = Clip("JailbirdSwing");
            script.chargeSFX = Clip("JailbirdCharge");
            script.hitSFX = new[] { Clip("JailbirdHit1"), Clip("JailbirdHit2") };
            var main = Part("JailbirdMain", prefab.transform, null);
            Part("Ball", main, null);
            Part("Handle", main, new Color(0.2f, 0.3f, 0.9f, 1f));
            Part("blue_glow_socket", main, new Color(0.1f, 0.4f, 1f, 1f));
            Part("red_glow_socket", main, new Color(1f, 0f, 0f, 1f)).gameObject.SetActive(false);
            jailbirdItem = ScriptableObject.CreateInstance<Item>();
            jailbirdItem.name = "Jailbird";
            jailbirdItem.spawnPrefab = prefab;
            jailbirdItem.toolTips = new[] { "Swing : [LMB]" };
            script.itemProperties = jailbirdItem;
            Logger.LogInfo("Jailbird item registered.");
        }

        private static AudioClip Clip(string name, float seconds = 0.1f) => AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);

        // A child part; a glow part carries a renderer whose material glows in its colour.
        private static Transform Part(string name, Transform parent, Color? glow)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            if (glow.HasValue)
            {
                var m = new Material(Shader.Find("HDRP/Lit"));
                m.SetColor("_EmissiveColor", glow.Value);
                go.AddComponent<MeshRenderer>().sharedMaterial = m;
            }
            return go.transform;
        }
    }

    // The mod's own item: a left click plays the swing.
    public class JailbirdScript : GrabbableObject
    {
        public AudioClip reelUpSFX;
        public AudioClip swingSFX;
        public AudioClip chargeSFX;
        public AudioClip[] hitSFX;
        public AudioSource jailbirdAudio;

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (buttonDown && playerHeldBy != null) jailbirdAudio.PlayOneShot(swingSFX);
        }
    }
}
