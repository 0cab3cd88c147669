/*
 * Static counters and flags that record how often each fix acted during the process's lifetime.
 * Nothing in this class resets, saves or synchronizes them, so each one holds its running total or
 * its last value until the app domain unloads. Any code in the assembly can read or write them
 * directly.
 */
namespace GeneralModFixes.Fixes
{
    /// <summary>
    /// Counters and flags the fixes keep about what they did in this session.
    /// </summary>
    internal static class DiagnosticsTelemetry
    {
        /// <summary>
        /// These are public fields rather than properties, so callers can increment them in place
        /// with ++ or pass them by ref to Interlocked methods.
        /// </summary>
        public static int Errors;
        public static int MissingTagsCaught;
        public static int StaleListenersRemoved;
        public static int SpongeItemsQueued;
        public static int SpongeQueueLength;
        public static float SpongeMsLastFrame;
        public static int SuitImagesPreloaded;
        public static int SuitImagesUsedEarly;
        public static int SuitImagesFallback;
        public static int ShipWindowsDelayed;
        public static bool ShipFloorRestored;
        public static bool TwoStoryWindowPartRemoved;
        public static int ShutterCallsSkipped;
        public static int FailedPluginsSkipped;
        public static bool WesleyRulesActive;
        public static int LogLinesQuieted;
        public static int LateJoinsRefused;
        public static int LateJoinsDuringTakeoff;
        public static int LateJoinersResynced;
        public static int DroppedOffByDropship;
        public static int JailbirdProtections;
        public static int JailbirdAlerts;
        public static int StartupErrorsContained;
    }
}
