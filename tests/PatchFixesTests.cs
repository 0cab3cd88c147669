/*
 * Tests fixes that patch other mods' code, using the shared game run and its log. They cover
 * creating missing playermodel config entries before a plug-in starts, skipping an undefined Unity
 * tag for SCP3199AI, dropping destroyed StarshipSoundManager listeners, and spreading LethalSponge
 * item preparation over frames. The two plug-in classes at the top sit in this assembly and are
 * scanned like any mod, so their static config properties show which cases the settings fix writes
 * and which it leaves alone. Item builds prefabs registered in the game's item list, which the
 * sponge tests then follow through "Prepared" log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GeneralModFixes;
using GeneralModFixes.Fixes;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Playermodel plug-ins in the tests' own assembly, which the early plug-in scans like a mod's:
// one setting of another type, one already set, one missing; and one setting with no setter.
[BepInPlugin("test.model.partial", "Partial model", "1.0")]
public class PartialModelPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Declared as int rather than bool, so the fix leaves it unfilled and it stays null.
    /// </summary>
    internal static ConfigEntry<int> enableModelForAllSuits { get; set; }
    /// <summary>
    /// Already bound to a temporary file before the scan, so it keeps its value and never reaches
    /// this plug-in's own config.
    /// </summary>
    internal static ConfigEntry<bool> enableModelAsDefault { get; set; } = new ConfigFile(Path.GetTempFileName(), false).Bind("General", "enableModelAsDefault", true, "");
    /// <summary>
    /// Unset and of the expected type: the one entry the fix creates for this plug-in.
    /// </summary>
    internal static ConfigEntry<string> suitNamesToEnableModel { get; set; }
}

[BepInPlugin("test.model.readonly", "Read-only model", "1.0")]
public class ReadOnlyModelPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Getter only, leaving the fix nothing to assign; this plug-in gets no config file and no log
    /// line.
    /// </summary>
    internal static ConfigEntry<bool> enableModelForAllSuits { get; }
}

[Collection("game")]
public class PatchFixesTests
{
    private readonly Game _game;
    public PatchFixesTests(Game game) { _game = game; }

    private static T Fix<T>() where T : Fix => Plugin.Fixes.OfType<T>().Single();
    /// <summary>
    /// Each plug-in's settings file is named by its GUID in the run's config folder.
    /// </summary>
    private string Config(string guid) => Path.Combine(_game.Root, "config", guid + ".cfg");

    // An item the game knows, whose prefab has one model part holding the given vertices.
    private static GrabbableObject Item(string name, Vector3[] vertices)
    {
        var go = new GameObject(name);
        var g = go.AddComponent<GrabbableObject>();
        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = vertices == null ? null : new Mesh { vertices = vertices };
        g.itemProperties = ScriptableObject.CreateInstance<Item>();
        g.itemProperties.spawnPrefab = go;
        // Adding the item to allItemsList makes it one of the items the sponge fix queues.
        StartOfRound.Instance.allItemsList.itemsList.Add(g.itemProperties);
        return g;
    }

    /// <summary>
    /// The check includes the newline, so "Sponge item 1" can't match a longer name such as "Sponge
    /// item 10".
    /// </summary>
    private bool Prepared(GrabbableObject g) => _game.Log.Contains("Prepared " + g.name + Environment.NewLine);

    [Fact]
    public void PlayermodelSettingsAreCreatedBeforeTheModStarts()
    {
        Assert.NotNull(Chainloader.PluginInfos["slugcat.playermodel"].Instance);
        Assert.Contains(":Slugcat Playermodel] Slugcat model on 0 named suits", _game.Log);
        // The fix created the missing settings before the plug-in started, so the plug-in ran and
        // logged its line above.
        Assert.Contains("Missing playermodel settings: created for Slugcat Playermodel (slugcat.playermodel)", _game.Log);
        string cfg = File.ReadAllText(Config("slugcat.playermodel"));
        foreach (string line in new[] { "[General]", "enableModelForAllSuits = false", "enableModelAsDefault = false", "suitNamesToEnableModel = " })
            Assert.Contains(line, cfg);

        // A second run with the fix turned off, in which the same plug-in fails to load.
        string off = Game.RunStart(Game.NewRoot(config: "[2. Mod fixes]\nMissingModelSettings = false\n"));
        Assert.Contains("Error loading [Slugcat Playermodel 1.0.0]", off);
        Assert.Contains("Missing playermodel settings: turned off in the config", off);
        Assert.DoesNotContain("created for", off);
    }

    [Fact]
    public void ModelSettingsOfAnotherTypeAlreadySetOrWithoutSetterAreLeftAlone()
    {
        Assert.Null(PartialModelPlugin.enableModelForAllSuits);
        Assert.True(PartialModelPlugin.enableModelAsDefault.Value);
        Assert.Equal("", PartialModelPlugin.suitNamesToEnableModel.Value);
        string cfg = File.ReadAllText(Config("test.model.partial"));
        Assert.Contains("suitNamesToEnableModel = ", cfg);
        // No enableModel key at all: the int entry was skipped, and the bool entry belongs to the
        // temporary file.
        Assert.DoesNotContain("enableModel", cfg);
        Assert.Contains("created for Partial model (test.model.partial)", _game.Log);

        // The getter-only plug-in gets neither a config file nor a mention in the log.
        Assert.False(File.Exists(Config("test.model.readonly")));
        Assert.DoesNotContain("Read-only model", _game.Log);
    }

    [Fact]
    public void Scp3199FinishesItsSetupWithItsMissingTagSkippedAndLoggedOnce()
    {
        // The status reports that one method was patched.
        Assert.Equal("on (1 method)", Fix<Scp3199Tag>().Status);
        SceneManager.LoadScene("SampleSceneRelay");
        Frames.Step();
        int caught = DiagnosticsTelemetry.MissingTagsCaught;
        Type ai = Util.TypesNamed("SCP3199AI").Single();
        // Two enemies spawned together, so the check below shows the warning is logged once, not
        // once per enemy.
        var spawned = new[] { (EnemyAI)new GameObject("SCP-3199").AddComponent(ai), (EnemyAI)new GameObject("SCP-3199").AddComponent(ai) };
        Frames.Step();

        foreach (EnemyAI e in spawned)
        {
            Assert.Contains(e, RoundManager.Instance.SpawnedEnemies);
            // Assigning the undefined tag is skipped, so each object keeps Untagged.
            Assert.Equal("Untagged", e.tag);
            // A defined tag still finds what carries it.
            Assert.True(e.targetPlayer != null && e.targetPlayer.CompareTag("Player"));
        }
        // Exactly one warning names the tag across both enemies.
        Assert.Single(Regex.Matches(_game.Log, "used the tag \"SCP3199\""));
        // Three uses each: the first reaches Unity and is recorded, the five after short-circuit.
        Assert.Equal(caught + 6, DiagnosticsTelemetry.MissingTagsCaught);
    }

    [Fact]
    public void DestroyedStarshipSoundManagersAreSkippedAndTheirListenersRemoved()
    {
        SceneManager.LoadScene("SampleSceneRelay");
        Frames.Step();
        var player = GameNetworkManager.Instance.localPlayerController;
        FieldInfo raised = Util.TypesNamed("StarshipDeliveryPlugin").Single().GetField("OnPlayerInsideChanged");
        Type manager = Util.TypesNamed("StarshipSoundManager").Single();
        // Each dropship carries an AudioSource and the manager component whose handler subscribes
        // to the event.
        AudioSource Dropship() => new GameObject("Starship", typeof(AudioSource), manager).GetComponent<AudioSource>();
        // Reads the static event delegate; it is null once no listeners remain, and otherwise
        // yields each handler's target object.
        object[] Listeners() => ((Delegate)raised.GetValue(null))?.GetInvocationList().Select(d => d.Target).ToArray();

        AudioSource live = Dropship(), gone = Dropship();
        UnityEngine.Object.Destroy(gone.gameObject);
        // A frame passes so the destroyed object is really gone before the event is raised.
        Frames.Step();
        int removed = DiagnosticsTelemetry.StaleListenersRemoved, at = _game.Log.Length;
        // Changing isInsideFactory and stepping a frame raises the event; the destroyed manager's
        // handler must be dropped without logging an error.
        player.isInsideFactory = true;
        Frames.Step();
        Assert.DoesNotContain("[Error", _game.Log.Substring(at));
        // Inside the factory the live dropship plays at 0.2 volume; going back outside restores 1.
        Assert.Equal(0.2f, live.volume);
        Assert.Equal(removed + 1, DiagnosticsTelemetry.StaleListenersRemoved);
        // Only the live manager is left subscribed.
        Assert.Equal(new object[] { live.GetComponent(manager) }, Listeners());
        player.isInsideFactory = false;
        Frames.Step();
        Assert.Equal(1f, live.volume);

        // A scene load clears the listeners of the dropships it destroyed without waiting for a raise.
        SceneManager.LoadScene("SampleSceneRelay");
        Assert.Null(Listeners());
    }

    [Fact]
    public void LethalSpongeItemsArePreparedOverTheFollowingFramesEachOnce()
    {
        SceneManager.LoadScene("SampleSceneRelay");
        // One large vertex array shared by all eight items; the test requires preparation to
        // spread over more than one frame.
        var vertices = new Vector3[1_000_000];
        for (int i = 0; i < vertices.Length; i++) vertices[i] = new Vector3(i, i % 7, -i);
        GrabbableObject[] items = Enumerable.Range(0, 8).Select(i => Item("Sponge item " + i, vertices)).ToArray();
        int queued = DiagnosticsTelemetry.SpongeItemsQueued;

        var perFrame = new List<int>();
        // Up to 60 frames; perFrame records how many items finished on each one.
        for (int f = 0; f < 60 && !items.All(Prepared); f++)
        {
            int before = items.Count(Prepared);
            Frames.Step();
            perFrame.Add(items.Count(Prepared) - before);
        }
        // The queued count rises by the size of the whole item list, not just these eight, so
        // every listed item is queued once.
        Assert.Equal(queued + StartOfRound.Instance.allItemsList.itemsList.Count, DiagnosticsTelemetry.SpongeItemsQueued);
        // More than one frame was needed, and every frame prepared at least one item, so no frame
        // stalled.
        Assert.True(perFrame.Count > 1 && perFrame.All(n => n >= 1), string.Join(",", perFrame));
        foreach (GrabbableObject g in items) Assert.Single(Regex.Matches(_game.Log, "Prepared " + g.name + "\r?\n"));
        // After preparation the eight filters hold a single Mesh object, although Item gave each
        // its own.
        Assert.Single(items.Select(g => g.GetComponentInChildren<MeshFilter>().sharedMesh).Distinct());
    }

    [Fact]
    public void AFixThatThrowsIsLoggedThreeTimesThenTurnsItselfOff()
    {
        Fix sponge = Fix<SpongeSpreadOut>();
        try
        {
            SceneManager.LoadScene("SampleSceneRelay");
            // Null meshes make the fix throw for each of the four items.
            for (int i = 0; i < 4; i++) Item("Broken item " + i, null);
            int at = _game.Log.Length;
            Frames.Step(5);
            string log = _game.Log.Substring(at);
            // The lookahead leaves out the turned-off line, so this counts the three logged errors
            // alone.
            Assert.Equal(3, Regex.Matches(log, "LethalSponge item freeze: (?!turned off)").Count);
            Assert.Single(Regex.Matches(log, "LethalSponge item freeze: turned off after repeated errors."));
            Assert.False(sponge.Active);
            Assert.Equal("turned itself off after errors", sponge.Status);

            // Still queued, but Update no longer reaches the fix.
            SceneManager.LoadScene("SampleSceneRelay");
            // A valid item queued after the fix has turned itself off.
            Item("Late item", new Vector3[3]);
            Frames.Step(10);
            Assert.DoesNotContain("Prepared Late item", _game.Log);
        }
        finally { sponge.Errors = 0; sponge.Active = true; sponge.Status = "on"; Frames.Step(); }
    }
}
