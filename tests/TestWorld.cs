using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameHost;
using Newtonsoft.Json;
using SolnoNia.Shared;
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
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "tsn-tests", Guid.NewGuid().ToString("N"));
        protected string Config => Path.Combine(Root, "config");

        /// <summary>
        /// The world is process-wide, so the assembly runs tests one at a time.
        /// </summary>
        protected TestWorld()
        {
            GameWorld.Start(Config, "TestWorld", "Astrid");
            GameWorld.Frames(3);
        }

        public void Dispose()
        {
            GameWorld.Leave();
            // A file still held open must not fail a test that already passed.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Runs one line of player input as the game host does and returns what the game printed.</summary>
        protected static string Run(string line) => Shown(() =>
        {
            Program.Run(line);
            GameWorld.Frames(3);
        });

        /// <summary>What the game printed while the action ran.</summary>
        protected static string Shown(Action action)
        {
            var output = new StringWriter();
            var was = System.Console.Out;
            // Restored in finally so a throwing action doesn't leave console output captured.
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(was); }
            return output.ToString();
        }

        /// <summary>What a remote player's client was sent, in order.</summary>
        protected static List<Envelope> Received(ZNetPeer peer) => peer.Received
            .Select(p => JsonConvert.DeserializeObject<Envelope>(new ZPackage(p.GetArray()).ReadString())).ToList();

        /// <summary>The replies a remote player's client was sent, in order.</summary>
        protected static List<Response> Replies(ZNetPeer peer) =>
            Received(peer).Where(e => e.Op == "resp").Select(e => e.Data.ToObject<Response>()).ToList();

        /// <summary>A request sent as a remote player's client sends it; the server's reply to it, or null.</summary>
        protected static Response Ask(ZNetPeer peer, string op, object data = null)
        {
            // Only messages that arrive after this request count toward its reply.
            int before = peer.Received.Count;
            var pkg = new ZPackage();
            // One JSON string per package, which is how Received reads it back.
            pkg.Write(JsonConvert.SerializeObject(Envelope.Request(op, data)));
            peer.SendToServer("TSN_Channel", pkg);
            // One frame is enough for the in-process server to handle the request and answer.
            GameWorld.Frames(1);
            return Received(peer).Skip(before).LastOrDefault(e => e.Op == "resp")?.Data.ToObject<Response>();
        }
    }
}
