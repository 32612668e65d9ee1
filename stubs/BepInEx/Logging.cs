// Stand-in for BepInEx.Logging's Logger and ManualLogSource (BepInEx can't be had here): lines go to the console
// as BepInEx writes them, e.g. "[Info   :SolnoNia] text".
using System;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
