// Stand-in for the BepInEx mod loader: plug-in attributes, BaseUnityPlugin, Paths, PluginInfo and
// the Chainloader that finds the plug-ins under the plugins folder and loads each in its turn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        // Set by whoever starts the game: the BepInEx folder holding config/ and plugins/.
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            // Harmony's own debug log (Harmony.DEBUG) is kept beside the BepInEx log.
            Environment.SetEnvironmentVariable("HARMONY_LOG_FILE", Path.Combine(BepInExRootPath, "harmony.log.txt"));
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).First();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta };
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        // Loads every plug-in under Paths.PluginPath, dependencies first and otherwise by GUID.
        public static void Start()
        {
            var unityLog = Logger.CreateLogSource("Unity Log");
            Application.logMessageReceived += (text, _, type) => unityLog.Log(
                type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);

            // The plug-ins' types and attributes are read from the files without loading them.
            var found = new Dictionary<string, (string Assembly, string Type, PluginInfo Info)>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                try
                {
                    using var asm = AssemblyDefinition.ReadAssembly(dll);
                    foreach (TypeDefinition t in asm.MainModule.GetTypes())
                    {
                        // Any concrete class carrying BepInPlugin is taken here; BepInEx also
                        // requires the class to derive from BaseUnityPlugin.
                        if (t.IsAbstract || !t.IsClass) continue;
                        var meta = t.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == typeof(BepInPlugin).FullName);
                        // A later file with a GUID already found is skipped silently, whatever its
                        // version; BepInEx keeps the newest version and logs that it skipped the
                        // other.
                        if (meta == null || found.ContainsKey(Arg(meta, 0))) continue;
                        var deps = t.CustomAttributes.Where(a => a.AttributeType.FullName == typeof(BepInDependency).FullName)
                            .Select(a => new BepInDependency(Arg(a, 0), (BepInDependency.DependencyFlags)(int)a.ConstructorArguments[1].Value))
                            .ToList();
                        var info = new PluginInfo { Metadata = new BepInPlugin(Arg(meta, 0), Arg(meta, 1), Arg(meta, 2)), Dependencies = deps, Location = dll };
                        found[info.Metadata.GUID] = (asm.Name.Name, t.FullName.Replace('/', '+'), info);
                    }
                }
                catch (Exception e) { Log.LogError("Could not load " + dll + ": " + e.Message); }
            }
            Log.LogMessage(found.Count + " plugins to load");

            var order = new List<string>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (order.Contains(guid) || !visiting.Add(guid)) return;
                foreach (BepInDependency d in found[guid].Info.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                    if (found.ContainsKey(d.DependencyGUID)) Visit(d.DependencyGUID);
                order.Add(guid);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (string guid in order)
            {
                var (asmName, typeName, info) = found[guid];
                // BepInDependency here carries no minimum version, so only presence is checked;
                // BepInEx also refuses a dependency older than the version asked for.
                var missing = info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { Log.LogError($"Could not load [{info}] because it has a missing dependency: {missing.DependencyGUID}"); continue; }
                PluginInfos[guid] = info;
                Log.LogInfo($"Loading [{info}]");
                // The plug-in's assembly loads in its turn: the one already loaded under its name, or its file.
                Type type;
                try
                {
                    Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName) ?? Assembly.LoadFrom(info.Location);
                    type = asm.GetType(typeName, true);
                }
                catch (Exception e) { Log.LogError($"Error loading [{info}] : {e.Message}"); continue; }
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                // A plug-in whose Awake threw is logged and left without an Instance here; Unity's
                // AddComponent logs an Awake exception and still returns the component, so BepInEx
                // sets Instance anyway.
                if (plugin.awakeError != null) Log.LogError($"Error loading [{info}] : {plugin.awakeError.Message}");
                else info.Instance = plugin;
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static string Arg(CustomAttribute a, int i) => (string)a.ConstructorArguments[i].Value;
    }
}
