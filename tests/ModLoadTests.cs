/*
 * Checks how loaded mod types behave once the fixes in Plugin are in place, using the game run
 * shared by the "game" collection. It covers four cases: the ModDataHandler registry after one
 * plug-in failed to start, the custom doorway rules that DoorwayPairFinder consults, the sound
 * handler's level counter, and the level rewriting of DawnLib parenting errors. Mod types are
 * reached by reflection through their assembly name. Tests that load SampleSceneRelay return to
 * MainMenu afterwards so the next test starts from the menu. Log checks read only what _game.Log
 * gained after an offset taken at the test's start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using DunGen;
using DunGen.Tags;
using GeneralModFixes;
using GeneralModFixes.Fixes;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// LethalModDataLib with a failed plug-in, Wesley's Interiors room rules, loaforcsSoundAPI's report
// hook and DawnLib's parenting lines, each with its mod stand-in loaded by the loader.
[Collection("game")]
public class ModLoadTests
{
    /// <summary>
    /// The shared fixture; its Log holds everything written during the run so far, which is why
    /// tests take an offset before acting.
    /// </summary>
    private readonly Game _game;
    public ModLoadTests(Game game) { _game = game; }

    /// <summary>
    /// Finds the loaded assembly by its simple name, then the type in it. First throws if no such
    /// assembly is loaded, and the true argument makes GetType throw instead of returning null, so
    /// a misnamed lookup fails the test at once.
    /// </summary>
    private static Type ModType(string assembly, string type) =>
        AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == assembly).GetType(type, true);

    /// <summary>
    /// Single fails if Plugin.Fixes holds none or more than one fix of type T, so each test
    /// addresses exactly one instance.
    /// </summary>
    private static T Fix<T>() where T : Fix => Plugin.Fixes.OfType<T>().Single();

    [Fact]
    public void ModDataLibRegistersEveryStartedPlugInAndSkipsTheFailedOne()
    {
        Type handler = ModType("LethalModDataLib", "LethalModDataLib.ModDataHandler");
        // Registered is read as a set of (plug-in GUID, type) pairs; the cast fails if the field
        // has another shape.
        var registered = (HashSet<(string, Type)>)handler.GetField("Registered").GetValue(null);
        // This plug-in has no Instance, meaning it failed to start; it is the one the registration
        // must leave out.
        Assert.Null(Chainloader.PluginInfos["MW.MagicWesleyInteriors"].Instance);
        // The expected set pairs each started plug-in's GUID with every type in the assembly its
        // instance came from. SetEquals ignores order, so both a missing pair and an extra pair
        // fail the check.
        var started = Chainloader.PluginInfos.Values.Where(i => i.Instance != null)
            .SelectMany(i => i.Instance.GetType().Assembly.GetTypes().Select(t => (i.Metadata.GUID, t)));
        Assert.True(registered.SetEquals(started));
        Assert.Equal(1, DiagnosticsTelemetry.FailedPluginsSkipped);
        // The handler's own summary line must not appear in this run;
        // ModDataLibOwnPassRunsWhenNoPlugInFailed shows that it does appear when no plug-in
        // failed.
        Assert.DoesNotContain("Registered mod data of", _game.Log);

        // Type.EmptyTypes selects the parameterless overload. Afterwards the same set object must
        // be empty, so de-registration clears the registry in place.
        handler.GetMethod("DeRegisterModDataAttributes", Type.EmptyTypes).Invoke(null, null);
        Assert.Empty(registered);
    }

    [Fact]
    public void ModDataLibOwnPassRunsWhenNoPlugInFailed()
    {
        // A fresh root without the WesleysInteriors folder starts a separate run in which every
        // plug-in starts; the returned log belongs to that run alone.
        string log = Game.RunStart(Game.NewRoot(without: new[] { "WesleysInteriors" }));
        Assert.Contains("LethalModDataLib + a plugin that failed to start: on", log);
        // \d+ accepts any count, so the check doesn't depend on how many plug-ins the root holds.
        Assert.Matches(@"LethalModDataLib\] Registered mod data of \d+ plug-ins\.", log);
        Assert.DoesNotContain("NullReferenceException", log);
    }

    /// <summary>
    /// Builds a proxy on a new Tile carrying tileTags. A null doorTags gives the proxy no Doorway
    /// at all, while an empty array gives a Doorway with no tags, so tests can tell a missing
    /// doorway from an untagged one.
    /// </summary>
    private static DoorwayProxy Door(int[] tileTags, int[] doorTags)
    {
        var tile = new GameObject("Tile").AddComponent<Tile>();
        tile.Tags.Tags.AddRange(tileTags.Select(i => new Tag(i)));
        Doorway door = null;
        if (doorTags != null)
        {
            door = new GameObject("Doorway").AddComponent<Doorway>();
            door.Tags.Tags.AddRange(doorTags.Select(i => new Tag(i)));
        }
        return new DoorwayProxy(new TileProxy(tile), door);
    }

    /// <summary>
    /// Asks DoorwayPairFinder whether the first tile and doorway may connect to the second, which
    /// runs every registered custom connection rule.
    /// </summary>
    private static bool Joins(int[] tile, int[] door, int[] nextTile, int[] nextDoor) =>
        DoorwayPairFinder.IsValidDoorwayPairing(Door(tile, door), Door(nextTile, nextDoor));

    [Fact]
    public void WesleyRulesAreListedOnceAndJudgeConnections()
    {
        // Counts only the rules whose delegate is declared in Plugin's assembly, leaving out rules
        // any other mod registered.
        int Ours() => DoorwayPairFinder.CustomConnectionRules.Count(r => r.ConnectionDelegate.Method.DeclaringType.Assembly == typeof(Plugin).Assembly);
        Assert.Equal("on", Fix<WesleyInteriorRules>().Status);
        // Two rules after start. Reloading both scenes and counting again catches rules being
        // added a second time on every load.
        Assert.Equal(2, Ours());
        SceneManager.LoadScene("SampleSceneRelay");
        SceneManager.LoadScene("MainMenu");
        Assert.Equal(2, Ours());
        Assert.True(DiagnosticsTelemetry.WesleyRulesActive);

        int[] none = { };
        Assert.False(Joins(new[] { 8888 }, none, new[] { 8889 }, none));
        // The first pair shows a rule can refuse; tags 1 and 2 fall under neither rule, so their
        // pairing stands.
        Assert.True(Joins(new[] { 1 }, none, new[] { 2 }, none));
    }

    [Fact]
    public void WesleyRulesDenyOrPassThroughAsTheirCommentsSay()
    {
        // none is an empty tag list; passing null in a doorway slot instead means the doorway is
        // missing (see Door).
        int[] none = { }, norm = { 8888 }, cat = { 8889 }, hall = { 38843 };
        // Citadel: tile pairs one way only, Hall to Hall doorways; a missing doorway passes through.
        Assert.False(Joins(new[] { 8886 }, none, new[] { 8887 }, none));
        Assert.False(Joins(none, hall, none, hall));
        Assert.True(Joins(cat, none, norm, none));
        Assert.True(Joins(none, hall, none, none));
        Assert.True(Joins(norm, none, cat, null));
        // Armory: every grand-door tag on the previous doorway must be on the next one.
        Assert.True(Joins(none, new[] { 7770 }, none, new[] { 7770, 5 }));
        Assert.False(Joins(none, new[] { 7770 }, none, new[] { 7771 }));
        // Every rule tag of the previous doorway is checked, so lacking 7774 fails even though
        // 7770 matches.
        Assert.False(Joins(none, new[] { 7770, 7774 }, none, new[] { 7770 }));
        Assert.False(Joins(none, new[] { 7773 }, none, new[] { 7770 }));
        // With no rule tag on the previous doorway nothing is required, so these pass whatever the
        // next doorway carries.
        Assert.True(Joins(none, new[] { 5 }, none, none));
        Assert.True(Joins(none, none, none, new[] { 7770 }));
    }

    [Fact]
    public void SoundApiReportHookIsRemovedAndItsOtherHookStillRuns()
    {
        Assert.Equal("on", Fix<SoundApiReporting>().Status);
        // LevelsLoaded is the counter the handler's other hook raises, read before and after a
        // level to show that hook still runs.
        var levels = ModType("loaforcsSoundAPI", "loaforcsSoundAPI.SoundReplacementHandler").GetField("LevelsLoaded");
        int before = (int)levels.GetValue(null);
        SceneManager.LoadScene("SampleSceneRelay");
        // StartGame generates a level. The dungeon must complete and the counter rise by exactly
        // one, so removing the report hook left the level-load hook in place.
        StartOfRound.Instance.StartGame();
        Assert.True(RoundManager.Instance.dungeonCompletedGenerating);
        Assert.Equal(before + 1, (int)levels.GetValue(null));
        // Back to the menu so later tests in the collection don't start mid-round.
        SceneManager.LoadScene("MainMenu");
    }

    [Fact]
    public void SoundApiReportTurnedOnKeepsItsHook()
    {
        string root = Game.NewRoot();
        // Writing the mod's own config with SoundReport = true before the run makes the fix stand
        // down, and its status line gives that reason.
        File.WriteAllText(Path.Combine(root, "config", "me.loaforc.soundapi.lethalcompany.cfg"), "[Developer]\nSoundReport = true\n");
        Assert.Contains("loaforcsSoundAPI report error every round: not needed (the sound report is turned on)", Game.RunStart(root));
    }

    [Fact]
    public void DawnLibParentingErrorsComeOutAsDebugLines()
    {
        // Both the log length and the quieted counter are taken first, so only this scene load is
        // measured.
        int from = _game.Log.Length, quieted = DiagnosticsTelemetry.LogLinesQuieted;
        SceneManager.LoadScene("SampleSceneRelay");
        string log = _game.Log.Substring(from);
        // Loading the scene must produce exactly three parenting failures, each at Debug level;
        // \s* allows for padding in the level column of the log format.
        Assert.Equal(3, Regex.Matches(log, @"\[Debug\s*:\s*DawnLib\] Parenting of object: [^\n]+ failed\.").Count);
        Assert.DoesNotMatch(@"\[Error\s*:\s*DawnLib\]", log);
        // Each rewritten line adds one to LogLinesQuieted.
        Assert.Equal(quieted + 3, DiagnosticsTelemetry.LogLinesQuieted);
        SceneManager.LoadScene("MainMenu");
    }

    [Fact]
    public void ParentingTextFromAnotherSourceOrWithAnotherEndingStaysAnError()
    {
        int from = _game.Log.Length;
        // The rewrite needs both the DawnLib source and the "failed." ending. The same text from
        // another source, or DawnLib text with another ending, must stay at Error level.
        BepInEx.Logging.Logger.CreateLogSource("Furniture").LogError("Parenting of object: Chair failed.");
        BepInEx.Logging.Logger.CreateLogSource("DawnLib").LogError("Parenting of object: Chair was slow.");
        string log = _game.Log.Substring(from);
        Assert.Matches(@"\[Error\s*:\s*Furniture\] Parenting of object: Chair failed\.", log);
        Assert.Matches(@"\[Error\s*:\s*DawnLib\] Parenting of object: Chair was slow\.", log);
    }
}
