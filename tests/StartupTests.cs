/*
 * Tests of start-up order, the written config file and the one-line-per-fix report logged once
 * after the first scene. Report takes "Fixes:" and every following line indented by two spaces,
 * stopping at the first line without that indent.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GeneralModFixes;
using Xunit;

[Collection("game")]
public class StartupTests
{
    private readonly Game _game;
    public StartupTests(Game game) { _game = game; }

    private static string Report(string log) => Regex.Match(log, @"Fixes:(\n  .*)+").Value;

    [Fact]
    public void EarlyPluginLoadsFirstAndEveryFixReportsOnceAfterTheFirstScene()
    {
        string log = _game.Log;
        int early = log.IndexOf("Loading [Optional Fixes & Addons (early)");
        int main = log.IndexOf("Loading [Optional Fixes & Addons 1.0.4]");
        // The early plug-in's loading line must come before the main plug-in's.
        Assert.True(early >= 0 && main > early, log);
        // The mods the early plug-in mends load in their turn, after it woke (and are mended: their own tests).
        Assert.Subset(Game.LoadedAfterEarly.ToHashSet(), new[] { "SlugcatPlayermodel", "TwoStoryShip", "VeryLateCompany" }.ToHashSet());

        // Each fix is written to the config with its key defaulting to true and the first line of
        // its description as a comment.
        string config = File.ReadAllText(Path.Combine(_game.Root, "config", Plugin.Guid + ".cfg"));
        foreach (Fix f in Plugin.Fixes)
        {
            Assert.Contains(f.Key + " = true", config);
            Assert.Contains("## " + f.FullDescription.Split('\n')[0], config);
        }

        UnityEngine.SceneManagement.SceneManager.LoadScene("SampleSceneRelay");
        UnityEngine.Frames.Step();
        // After the first scene and one frame, the whole log holds exactly one report, even with
        // earlier tests' scene loads.
        Assert.Single(Regex.Matches(_game.Log, "Fixes:"));
        string report = Report(_game.Log);
        Assert.Contains("Missing playermodel settings: on (watching mods as they load)", report);
        foreach (Fix f in Plugin.Fixes)
        {
            Assert.Single(Regex.Matches(report, "\n  " + Regex.Escape(f.Title) + ": "));
            // Each fix's title appears once, and none is still waiting.
            Assert.NotEqual("waiting", f.Status);
        }
    }

    [Fact]
    public void ConfigSwitchesTurnEverythingOrOneFixOff()
    {
        string all = Report(Game.RunStart(Game.NewRoot(config: "[1. General]\nEnabled = false\n")));
        Assert.Contains("Early fixes: turned off in the config", all);
        // The minus one removes the "Early fixes" line, leaving exactly one off line per fix.
        Assert.Equal(Plugin.Fixes.Count, Regex.Matches(all, ": turned off in the config").Count - 1);

        string log = Game.RunStart(Game.NewRoot(config: "[1. General]\nDebugLog = true\n[2. Mod fixes]\nSCP3199MissingTag = false\n"));
        string one = Report(log);
        Assert.Contains("SCP-3199 missing tag: turned off in the config", one);
        Assert.Single(Regex.Matches(one, "turned off in the config"));
        // DebugLog adds its lines: the window build held for 2 Story Ship is only told of with it on.
        Assert.Contains("ShipWindows: waiting for 2 Story Ship", log);
        UnityEngine.SceneManagement.SceneManager.LoadScene("SampleSceneRelay");
        // The shared game has DebugLog off, so its log never gets this line, even after a scene
        // load.
        Assert.DoesNotContain("ShipWindows: waiting for 2 Story Ship", _game.Log);
    }
}
