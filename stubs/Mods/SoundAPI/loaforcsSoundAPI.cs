// Stand-in for loaforcsSoundAPI: two postfixes on the level generation, one of them its sound
// report's, which reads the report unchecked and so throws every round while the report is off.
using BepInEx;
using HarmonyLib;

namespace loaforcsSoundAPI
{
    [BepInPlugin("me.loaforc.soundapi.lethalcompany", "loaforcsSoundAPI", "2.0.0")]
    public class SoundAPIPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            if (Config.Bind("Developer", "SoundReport", false, "Writes a report of the sounds each round.").Value) SoundReportHandler.CurrentReport = new SoundReport();
            var floor = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor));
            var harmony = new Harmony("me.loaforc.soundapi.lethalcompany");
            harmony.Patch(floor, postfix: new HarmonyMethod(typeof(SoundReplacementHandler), nameof(SoundReplacementHandler.LoadLevelSounds)));
            harmony.Patch(floor, postfix: new HarmonyMethod(typeof(SoundReportHandler), nameof(SoundReportHandler.Reporting)));
        }
    }

    public class SoundReport { public int Rounds; }

    public static class SoundReportHandler
    {
        public static SoundReport CurrentReport { get; internal set; }
        public static void Reporting() => CurrentReport.Rounds++;
    }

    public static class SoundReplacementHandler
    {
        public static int LevelsLoaded;
        public static void LoadLevelSounds() => LevelsLoaded++;
    }
}
