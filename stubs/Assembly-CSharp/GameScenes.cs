// Stand-in for the game's scenes: what the main menu and the ship's scene hold, and the
// scenes in the game's build.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameScenes
{
    public static void Register()
    {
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
            Make<HUDManager>();
            var round = Make<StartOfRound>();
            Make<RoundManager>();
            Make<Terminal>();
            Make<TimeOfDay>();
            Make<SoundManager>();
            Make<QuickMenuManager>();
            Make<ShipBuildModeManager>();

            var ship = new GameObject("HangarShip");
            round.elevatorTransform = ship.transform;
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();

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
                var player = body.AddComponent<PlayerControllerB>();
                player.playerClientId = (ulong)i;
                player.playerUsername = "Player #" + i;
                round.allPlayerObjects[i] = body;
                round.allPlayerScripts[i] = player;
            }
        };

        SceneUtility.BuildScenePaths = new List<string>
        {
            "Assets/Scenes/InitScene.unity",
            "Assets/Scenes/MainMenu.unity",
            "Assets/Scenes/SampleSceneRelay.unity",
            "Assets/Scenes/Level1Experimentation.unity",
            "Assets/Scenes/Level2Assurance.unity",
            "Assets/Scenes/Level3Vow.unity",
        };
    }

    private static T Make<T>() where T : Component
    {
        return new GameObject(typeof(T).Name).AddComponent<T>();
    }
}
