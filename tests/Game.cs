using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

    public Game()
    {
        // The plug-in's assembly is the one the tests see, so the loader takes it rather than a copy.
        _ = typeof(GeneralModFixes.Plugin).Assembly;
        Start.Boot(Root);
        Frames.Step(5);
    }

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
