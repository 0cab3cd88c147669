// Stand-in for a playermodel mod (like the Rain World ones): its Awake reads three settings that
// it never creates, so it fails unless they were created for it first.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace SlugcatPlayermodel
{
    [BepInPlugin("slugcat.playermodel", "Slugcat Playermodel", "1.0.0")]
    public class SlugcatPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> enableModelForAllSuits { get; set; }
        public static ConfigEntry<bool> enableModelAsDefault { get; set; }
        public static ConfigEntry<string> suitNamesToEnableModel { get; set; }

        void Awake()
        {
            string[] suits = suitNamesToEnableModel.Value.Split(',', StringSplitOptions.RemoveEmptyEntries);
            Logger.LogInfo("Slugcat model on " + (enableModelForAllSuits.Value ? "every suit" : suits.Length + " named suits")
                + (enableModelAsDefault.Value ? ", as the default model" : ""));
        }
    }
}
