// The start: plays the host's part for the plug-in. It loads the plug-ins in a BepInEx folder
// through the loader stand-in, loads the game's scenes and runs frames; the log is the output.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Start
{
    // The plug-ins load as the game starts; the first scene load (the launch options) installs the fixes.
    public static void Boot(string bepInExRoot)
    {
        Paths.SetRoot(bepInExRoot);
        File.Delete(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        GameScenes.Register();
        Chainloader.Start();
        SceneManager.LoadScene("InitSceneLaunchOptions");
        SceneManager.LoadScene("MainMenu");
    }

    public static int Main(string[] args)
    {
        Boot(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        Frames.Step(120);
        SceneManager.LoadScene("SampleSceneRelay");
        Frames.Step(300);
        return 0;
    }
}
