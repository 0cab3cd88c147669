// Stand-in for the game's scenes: what the main menu and the ship's scene hold, and the
// scenes in the game's build.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class GameScenes
{
    public static void Register()
    {
        // The game's input actions, project-wide as Unity keeps them.
        if (InputSystem.actions == null)
        {
            var actions = new InputActionAsset { name = "InputActions" };
            var movement = actions.AddActionMap("Movement");
            movement.AddAction("Jump", binding: "<Keyboard>/space");
            movement.AddAction("Sprint", binding: "<Keyboard>/leftShift");
            movement.AddAction("Look", InputActionType.Value, "<Mouse>/delta");
            movement.AddAction("ActivateItem", binding: "<Mouse>/leftButton");
            movement.AddAction("PingScan", binding: "<Mouse>/rightButton");
            InputSystem.actions = actions;
        }

        SceneManager.SceneContents["MainMenu"] = () =>
        {
            new GameObject("MenuManager").AddComponent<MenuManager>();
            // It outlives the menu, so a later visit finds it still there.
            if (GameNetworkManager.Instance == null)
            {
                new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            }
        };

        SceneManager.SceneContents["SampleSceneRelay"] = () =>
        {
            // The ship: its inner hull holds the floor's mesh and the walls' collider. Nothing on it
            // wakes, and like every object of a Unity scene it is there before the HUD wakes.
            var ship = new GameObject("HangarShip");
            var hull = new GameObject("ShipInside", typeof(MeshRenderer), typeof(MeshCollider));
            hull.transform.SetParent(ship.transform, false);
            hull.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "ShipHull" };
            // The ship's bounds and its inner room's, around the spawn positions.
            var shipBounds = Bounds(ship, "ShipBounds", new Vector3(2f, 1.5f, 0f), new Vector3(10f, 4f, 6f));
            var roomBounds = Bounds(ship, "ShipInnerRoomBounds", new Vector3(2f, 1f, 0f), new Vector3(8f, 3f, 4f));
            Make<HUDManager>();
            // Unity fills a component's fields before it wakes up.
            var roundObject = new GameObject("StartOfRound");
            roundObject.SetActive(false);
            var round = roundObject.AddComponent<StartOfRound>();
            round.elevatorTransform = ship.transform;
            round.spectateCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
            (round.shipBounds, round.shipInnerRoomBounds) = (shipBounds, roomBounds);
            round.levels = Moons.Select(m => { var level = ScriptableObject.CreateInstance<SelectableLevel>(); level.sceneName = m; return level; }).ToArray();
            round.currentLevel = round.levels[0];
            roundObject.SetActive(true);
            Make<RoundManager>();
            Make<Terminal>();
            Make<TimeOfDay>();
            Make<SoundManager>();
            Make<QuickMenuManager>();
            Make<ShipBuildModeManager>();

            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            round.allItemsList.itemsList.Add(Jetpack());
            round.footstepSurfaces = new[] { "Concrete", "Metal", "Wood" }.Select(t => new FootstepSurface
                { surfaceTag = t, hitSurfaceSFX = AudioClip.Create(t + "Hit", 4410, 1, 44100, false) }).ToArray();

            const int players = 4;
            round.allPlayerScripts = new PlayerControllerB[players];
            round.allPlayerObjects = new GameObject[players];
            round.playerSpawnPositions = new Transform[players];
            for (int i = 0; i < players; i++)
            {
                var spawn = new GameObject("PlayerSpawn" + i);
                spawn.transform.SetParent(ship.transform, false);
                spawn.transform.localPosition = new Vector3(i * 1.5f, 0f, 0f);
                round.playerSpawnPositions[i] = spawn.transform;

                var body = new GameObject(i == 0 ? "Player" : "Player (" + i + ")");
                body.layer = 3;
                body.tag = "Player";
                body.AddComponent<NetworkObject>();
                var player = body.AddComponent<PlayerControllerB>();
                player.playerClientId = (ulong)i;
                player.playerUsername = "Player #" + i;
                round.allPlayerObjects[i] = body;
                round.allPlayerScripts[i] = player;
            }
        };

        // A moon: its ground (top at y 0) and, but for the Company's, the item dropship's container 30 m
        // from the ship, with its landing spot and the dropship high above it.
        foreach (string moon in Moons)
        {
            SceneManager.SceneContents[moon] = () =>
            {
                var ground = new GameObject("Ground") { layer = 8, tag = "Concrete" }.AddComponent<BoxCollider>();
                (ground.center, ground.size) = (new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
                if (moon == "CompanyBuilding") return;
                var container = new GameObject("ItemShipAnimContainer");
                container.transform.position = new Vector3(30f, 0f, 0f);
                var landing = new GameObject("ItemShipLandingPosition").transform;
                landing.SetParent(container.transform, false);
                landing.localPosition = new Vector3(0f, 1f, 0f);
                var itemShip = container.transform.Part<NavMeshObstacle>("ItemShip");
                itemShip.transform.localPosition = new Vector3(0f, 40f, 0f);
                itemShip.size = new Vector3(4f, 3f, 6f);
                itemShip.gameObject.AddComponent<ItemDropship>();
            };
        }

        SceneUtility.BuildScenePaths = new List<string>
        {
            "Assets/Scenes/InitScene.unity",
            "Assets/Scenes/InitSceneLaunchOptions.unity",
            "Assets/Scenes/MainMenu.unity",
            "Assets/Scenes/SampleSceneRelay.unity",
            "Assets/Scenes/Level1Experimentation.unity",
            "Assets/Scenes/Level2Assurance.unity",
            "Assets/Scenes/Level3Vow.unity",
            "Assets/Scenes/CompanyBuilding.unity",
        };
    }

    private static readonly string[] Moons = { "Level1Experimentation", "Level2Assurance", "Level3Vow", "CompanyBuilding" };

    private static Collider Bounds(GameObject ship, string name, Vector3 center, Vector3 size)
    {
        var box = ship.transform.Part<BoxCollider>(name);
        (box.center, box.size, box.isTrigger) = (center, size, true);
        return box;
    }

    // The jetpack, its prefab (with its smoke trail) kept out of the scenes like every item's.
    private static Item jetpack;
    private static Item Jetpack()
    {
        if (jetpack != null) return jetpack;
        var prefab = new GameObject("Jetpack");
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        var trail = new GameObject("SmokeTrail");
        trail.transform.SetParent(prefab.transform, false);
        prefab.AddComponent<JetpackItem>().smokeTrailParticle = trail.AddComponent<ParticleSystem>();
        jetpack = ScriptableObject.CreateInstance<Item>();
        jetpack.name = "Jetpack";
        jetpack.spawnPrefab = prefab;
        return jetpack;
    }

    // A child part of a game object, made when the object wakes without it.
    internal static T Part<T>(this Component owner, string partName) where T : Component
    {
        var go = new GameObject(partName);
        go.transform.SetParent(owner.transform, false);
        return go.AddComponent<T>();
    }

    private static T Make<T>() where T : Component
    {
        return new GameObject(typeof(T).Name).AddComponent<T>();
    }
}
