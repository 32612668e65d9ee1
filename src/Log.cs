/*
 * Creates one log source named SolnoNia on first use and passes each message from Info, Warn and
 * Error to it at the matching level.
 */
using BepInEx.Logging;

namespace SolnoNia
{
    /// <summary>The plugin's log, written through BepInEx's logger.</summary>
    internal static class Log
    {
        private static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("SolnoNia");

        public static void Info(string message) => Source.LogInfo(message);
        public static void Warn(string message) => Source.LogWarning(message);
        public static void Error(string message) => Source.LogError(message);
    }
}
