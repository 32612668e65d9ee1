/*
 * Checks that config pack edits reach the server and every connected client, that broken files
 * fall back per file to their last loaded version, and that world save data behaves: saves on
 * leaving and on a timer, numbered backups, an audit log, and recovery from an unreadable data
 * file. Helpers resolve paths inside the pack folder, rewrite pack files by text replacement, and
 * restart the world as Astrid.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameHost;
using SolnoNia.Client;
using SolnoNia.Server;
using SolnoNia.Shared;
using Xunit;

namespace SolnoNia.Tests
{
    /// <summary>Config reload (watcher, tsn reload, keep-last-good) and the world's save data.</summary>
    public class ConfigDataTests : TestWorld
    {
        private string Pack(string file) => Path.Combine(Config, "SolnoNia", file);
        private string DataFile => Pack(Path.Combine("data", "TestWorld.SolnoNia.json"));

        /// <summary>
        /// Plain text replacement: if the from text is missing, the file is written back unchanged
        /// and the later assertions fail instead.
        /// </summary>
        private void Edit(string file, string from, string to) => File.WriteAllText(Pack(file), File.ReadAllText(Pack(file)).Replace(from, to));

        /// <summary>
        /// Leaving is what triggers the save on leave; the three frames let the restarted world
        /// finish loading.
        /// </summary>
        private void Restart()
        {
            GameWorld.Leave();
            GameWorld.Start(Config, "TestWorld", "Astrid");
            GameWorld.Frames(3);
        }

        [Fact]
        public void SavedYamlGoesLiveWithinSecondsForEveryPlayer()
        {
            Run("tsn place elder");
            var peer = ZNet.instance.AddPeer(7, "Bjarki", "steam_bjarki", 777);
            Edit("npcs/elder.yml", "name: Elder Runa", "name: Runa Greyhair");
            // Polls at most 40 times, 100 ms apart, giving the watcher about four seconds; each
            // pass pumps one frame, and the loop stops once the local client sees the new name.
            for (int i = 0; i < 40 && ClientState.Config.GetProfile("elder").Name != "Runa Greyhair"; i++)
            {
                Thread.Sleep(100);
                GameWorld.Frames(1);
            }
            GameWorld.Wait(1f);
            Assert.Contains("Runa Greyhair", Run("look elder"));
            // The second peer must also have been sent the new bundle, so the change reaches every
            // player, not only the host.
            var sent = Received(peer).Last(e => e.Op == "config");
            Assert.Equal("Runa Greyhair", sent.Data.ToObject<ConfigBundle>().GetProfile("elder").Name);
        }

        [Fact]
        public void BrokenFilesKeepTheirLastGoodVersionPerFileAndAreListed()
        {
            // Elder and settings get an unclosed bracket, blacksmith a disallowed role, and guard
            // a valid rename; fresh.yml is new and invalid, so it has no earlier version to keep.
            Edit("npcs/elder.yml", "name: Elder Runa", "name: [Elder Runa");
            Edit("npcs/blacksmith.yml", "role: trader", "role: wizard");
            Edit("npcs/guard.yml", "name: Gate Guard Sigrid", "name: Sigrid");
            Edit("settings.yml", "currency: Coins", "currency: [Coins");
            File.WriteAllText(Pack("npcs/fresh.yml"), "id: fresh\nrole: nobody\n");

            string reload = Run("tsn reload");
            Assert.Contains("npcs/elder.yml: keeping the last version that loaded", reload);
            Assert.Contains("npcs/blacksmith.yml: role 'wizard' must be one of", reload);
            Assert.Contains("settings.yml: keeping the last version that loaded", reload);
            Assert.Contains("npcs/fresh.yml: role 'nobody'", reload);
            Assert.DoesNotContain("fresh.yml: keeping", reload);

            var cfg = ClientState.Config;
            // The broken files keep Elder Runa, trader and Coins while the guard's valid edit goes
            // live, so fallback is decided per file.
            Assert.Equal(("Elder Runa", "trader", "Sigrid", "Coins"),
                (cfg.GetProfile("elder").Name, cfg.GetProfile("blacksmith").Role, cfg.GetProfile("guard").Name, cfg.Settings.Currency));
            Assert.Null(cfg.GetProfile("fresh"));
            string profiles = Run("tsn profiles");
            Assert.Contains("Problems:", profiles);
            Assert.Contains("  npcs/blacksmith.yml: role 'wizard'", profiles);

            // Repairing the file clears its problem entry on the next reload.
            Edit("npcs/elder.yml", "name: [Elder Runa", "name: Elder Runa the Second");
            Assert.DoesNotContain("elder.yml", Run("tsn reload"));
            Assert.Equal("Elder Runa the Second", ClientState.Config.GetProfile("elder").Name);
        }

        [Fact]
        public void WorldDataSavedOnLeavingAndEveryFiveMinutesWithBackupsAndAudit()
        {
            Run("tsn place elder");
            Run("use Runa");
            Run("click I can fetch firewood.");
            Restart();
            Assert.Contains("firewood", File.ReadAllText(DataFile));
            Assert.Contains(QuestClient.State.Active, q => q.Id == "firewood");
            string audit = File.ReadAllText(Pack("data/TestWorld.audit.log"));
            Assert.Contains("\tAstrid\tadmin.place elder", audit);
            Assert.Contains("\tAstrid\tquest.accept firewood", audit);

            // With the restart above that makes six saves, yet only bak1 to bak5 exist, so
            // rotation stops at five backups.
            for (int i = 0; i < 5; i++) Restart();
            Assert.All(Enumerable.Range(1, 5), n => Assert.True(File.Exists(DataFile + ".bak" + n)));
            Assert.False(File.Exists(DataFile + ".bak6"));

            // Five minutes on: the next change is written without leaving.
            typeof(DataStore).GetField("_lastSave", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(ServerHost.Store, DateTime.UtcNow.AddMinutes(-6));
            // The save time was moved six minutes back, so this change finds the five minute
            // interval elapsed.
            Run("tsn faction Astrid join wardens");
            Assert.Contains("wardens", File.ReadAllText(DataFile));
        }

        [Fact]
        public void UnreadableDataFileIsCopiedAsideAndTheWorldStartsFresh()
        {
            Run("tsn place elder");
            Run("use Runa");
            Run("click I can fetch firewood.");
            GameWorld.Leave();
            File.WriteAllText(DataFile, "{ \"Players\": [ broken");
            GameWorld.Start(Config, "TestWorld", "Astrid");
            GameWorld.Frames(3);

            // Single requires exactly one aside copy, and it must hold the broken text unchanged.
            string aside = Directory.GetFiles(Pack("data"), "TestWorld.SolnoNia.json.unreadable-*").Single();
            Assert.Equal("{ \"Players\": [ broken", File.ReadAllText(aside));
            Assert.Empty(QuestClient.State.Active);
            Assert.Contains("Placed Elder Runa", Run("tsn place elder"));
        }
    }
}
