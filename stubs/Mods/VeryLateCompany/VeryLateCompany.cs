// Stand-in for VeryLateCompany (players join mid-round): it turns Harmony's debug log on for every
// mod and marks its own patches for it, replaces the game's disconnect code with part of it, turns
// the network log up on a join and leaves it there, takes a join during takeoff for a landed one,
// and repeats a chat command's reply on every later chat line.
using BepInEx;
using HarmonyLib;
using Unity.Netcode;

namespace VeryLateCompany
{
    [BepInPlugin("VeryLateCompany", "VeryLateCompany", "1.5.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            Harmony.DEBUG = true;
            var h = new Harmony("VeryLateCompany");
            h.Patch(AccessTools.Method(typeof(StartOfRound), "OnPlayerDC"), prefix: Marked(typeof(Plugin), nameof(PlayerLeft)));
            h.Patch(AccessTools.Method(typeof(StartOfRound), "OnPlayerConnectedClientRpc"), postfix: Marked(typeof(Plugin), nameof(PlayerJoined)));
            h.Patch(AccessTools.Method(typeof(HUDManager), "AddTextToChatOnServer"),
                prefix: Marked(typeof(ChatCommands), nameof(ChatCommands.Prefix)), postfix: Marked(typeof(ChatCommands), nameof(ChatCommands.Postfix)));
        }

        static HarmonyMethod Marked(System.Type type, string name) => new HarmonyMethod(type, name) { debug = true };

        // Its copy of the game's disconnect code frees the seat but never counts the player out.
        static bool PlayerLeft(StartOfRound __instance, int playerObjectNumber, ulong clientId)
        {
            __instance.ClientPlayerList.Remove(clientId);
            if (playerObjectNumber >= 0 && playerObjectNumber < __instance.allPlayerScripts.Length)
                __instance.allPlayerScripts[playerObjectNumber].isPlayerControlled = false;
            return false;
        }

        // Logs the join in full; in orbit the joiner is in the ship, otherwise the ship is taken as landed.
        static void PlayerJoined(StartOfRound __instance, ulong clientId, int assignedPlayerObjectId)
        {
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.LogLevel = LogLevel.Developer;
            if (__instance.inShipPhase) __instance.allPlayerScripts[assignedPlayerObjectId].isInHangarShipRoom = true;
            else __instance.shipHasLanded = true;
        }
    }

    public static class ChatCommands
    {
        public static string msg;

        // "/vlc" is answered in the chat instead of being sent.
        public static bool Prefix(string chatMessage)
        {
            if (chatMessage != "/vlc") return true;
            msg = $"Late joining open: {StartOfRound.Instance.ClientPlayerList.Count} of {GameNetworkManager.Instance.maxAllowedPlayers} players";
            return false;
        }

        // Puts the reply in the chat every time; it is never cleared.
        public static void Postfix(HUDManager __instance)
        {
            if (msg != null) __instance.AddChatMessage(msg, "VeryLateCompany");
        }
    }
}
