// Stand-in for LethalModDataLib: at start-up it registers the mod data of every loaded plug-in,
// reaching each plug-in's assembly through its Instance unchecked.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace LethalModDataLib
{
    [BepInPlugin("MaxWasUnavailable.LethalModDataLib", "LethalModDataLib", "1.2.2")]
    public class LethalModDataLibPlugin : BaseUnityPlugin
    {
        // Every plug-in has had its Awake by the first frame.
        private void Start() => ModDataHandler.RegisterModDataAttributes();
    }

    public static class ModDataHandler
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("LethalModDataLib");

        // Each type looked at for mod data, with the GUID of the plug-in it was registered for.
        public static readonly HashSet<(string Guid, Type Type)> Registered = new HashSet<(string, Type)>();

        public static void RegisterModDataAttributes()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                foreach (Type type in info.Instance.GetType().Assembly.GetTypes())
                    RegisterModDataAttributes(info.Metadata.GUID, type, null, null);
            Log.LogInfo("Registered mod data of " + Chainloader.PluginInfos.Count + " plug-ins.");
        }

        public static void RegisterModDataAttributes(string guid, Type type, object instance, string keySuffix) => Registered.Add((guid, type));

        public static void DeRegisterModDataAttributes()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                foreach (Type type in info.Instance.GetType().Assembly.GetTypes())
                    DeRegisterModDataAttributes(type);
        }

        public static void DeRegisterModDataAttributes(Type type) => Registered.RemoveWhere(r => r.Type == type);
    }
}
