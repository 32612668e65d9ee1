using System;
using System.IO;
using GameHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolnoNia.Tests
{
    /// <summary>
    /// Starts the stand-in world in-process through the plugin's own start, as the game host does, in a fresh
    /// folder per test (config, world and character saves side by side), and leaves it afterwards.
    /// </summary>
    public abstract class TestWorld : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "tsn-tests", Guid.NewGuid().ToString("N"));
        protected string Config => Path.Combine(Root, "config");

        protected TestWorld()
        {
            GameWorld.Start(Config, "TestWorld", "Astrid");
            GameWorld.Frames(3);
        }

        public void Dispose()
        {
            GameWorld.Leave();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Runs one line of player input as the game host does and returns what the game printed.</summary>
        protected static string Run(string line)
        {
            var output = new StringWriter();
            var was = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                Program.Run(line);
                GameWorld.Frames(3);
            }
            finally { System.Console.SetOut(was); }
            return output.ToString();
        }
    }
}
