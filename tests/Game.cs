using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GeneralModFixes;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// One game per test process, as in the game: the plug-in and every mod stand-in load once through
// the loader from a temporary BepInEx folder, and the first scene load installs every fix.
public sealed class Game
{
    public static string PluginsBuilt => Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
    public string Root { get; } = NewRoot();
    public string LogFile => Path.Combine(Root, "LogOutput.log");
    public string Log => File.ReadAllText(LogFile);
    // The assemblies loaded after the early plug-in woke.
    public static readonly List<string> LoadedAfterEarly = new List<string>();

    public Game()
    {
        // The plug-in's assembly is the one the tests see, so the loader takes it rather than a copy.
        _ = typeof(GeneralModFixes.Plugin).Assembly;
        AppDomain.CurrentDomain.AssemblyLoad += (_, e) =>
        {
            if (Chainloader.PluginInfos.TryGetValue(EarlyPlugin.Guid, out var early) && early.Instance != null) LoadedAfterEarly.Add(e.LoadedAssembly.GetName().Name);
        };
        // Two mods' hooks on the main menu waking, the first of which throws.
        var menu = new Harmony("test.menu");
        menu.Patch(AccessTools.Method(typeof(MenuManager), "Awake"), postfix: new HarmonyMethod(typeof(Game), nameof(MenuHookThrows)));
        menu.Patch(AccessTools.Method(typeof(MenuManager), "Awake"), postfix: new HarmonyMethod(typeof(Game), nameof(MenuHookLogs)));
        Start.Boot(Root);
        Frames.Step(5);
    }

    private static void MenuHookThrows() => throw new InvalidOperationException("menu hook failed");
    private static void MenuHookLogs() => BepInEx.Logging.Logger.CreateLogSource("Menu mod").LogInfo("menu hook ran");

    // A BepInEx folder holding the built plug-ins, less the ones named, with config lines written first.
    public static string NewRoot(string[] without = null, string config = null)
    {
        string root = Path.Combine(Path.GetTempPath(), "gmf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "plugins"));
        Directory.CreateDirectory(Path.Combine(root, "config"));
        foreach (string file in Directory.GetFiles(PluginsBuilt, "*", SearchOption.AllDirectories))
        {
            if (without != null && without.Contains(Path.GetFileNameWithoutExtension(file))) continue;
            string to = Path.Combine(root, "plugins", Path.GetRelativePath(PluginsBuilt, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        if (config != null) File.WriteAllText(Path.Combine(root, "config", GeneralModFixes.Plugin.Guid + ".cfg"), config);
        return root;
    }

    // Runs the start in a child process on its own BepInEx folder and gives back its log.
    public static string RunStart(string root)
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "Example.dll");
        var psi = new ProcessStartInfo("dotnet", $"exec \"{exe}\" \"{root}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, output);
        return File.ReadAllText(Path.Combine(root, "LogOutput.log"));
    }

}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Game> { }
