/*
 * Start-up checks: the plugin runs the server, loads the config pack without errors, registers the
 * NPC and hammer prefabs and passes the config to the client, and a joining peer's hello is
 * answered with four messages in a fixed order.
 */
using System.IO;
using System.Linq;
using SolnoNia.Shared;
using SolnoNia.Client;
using SolnoNia.Server;
using Xunit;

namespace SolnoNia.Tests
{
    public class StartTests : TestWorld
    {
        [Fact]
        public void PluginStartsTheServerAndTheClientReceivesConfigAndNpcs()
        {
            Assert.True(ServerHost.Running);
            var pack = ServerHost.Config.Current;
            // The shipped pack holds 20 profiles and 8 quests, and the client's copy is checked
            // for the same 20 profiles.
            Assert.Equal((20, 8), (pack.Profiles.Count, pack.Quests.Count));
            Assert.True(pack.Buffs.Count > 0 && pack.Factions.Count > 0 && pack.Territories.Count > 0 && pack.InfoPages.Count > 0);
            Assert.Empty(ServerHost.Config.Errors);
            Assert.True(File.Exists(Path.Combine(Config, "SolnoNia", "settings.yml")));
            Assert.NotNull(ZNetScene.instance.GetPrefab("TSN_NPC"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("TSN_NpcHammer"));

            Assert.Equal(20, ClientState.Config.Profiles.Count);
            Run("tsn place elder");
            Assert.Contains(ClientState.Npcs, n => n.ProfileId == "elder");
            Assert.Contains("Elder Runa", Run("look Runa"));
        }

        [Fact]
        public void HelloFromAJoiningPlayerBringsConfigNpcsQuestStateAndFactionRoster()
        {
            Run("tsn place elder");
            var peer = ZNet.instance.AddPeer(7, "Bjarki", "steam_bjarki", 777);
            Ask(peer, "hello");
            Run("tsn faction Bjarki join wardens");
            // Clearing the inbox leaves only the replies to the second hello, sent after the peer
            // joined the wardens.
            peer.Received.Clear();
            Ask(peer, "hello");

            var got = Received(peer);
            Assert.Equal(new[] { "config", "npcs", "state", "factions" }, got.Select(e => e.Op));
            Assert.Equal(20, got[0].Data.ToObject<ConfigBundle>().Profiles.Count);
            Assert.Contains(got[1].Data.ToObject<NpcListMessage>().Npcs, n => n.ProfileId == "elder");
            Assert.Contains("wardens", got[2].Data.ToObject<PlayerStateView>().Factions);
            // The roster is keyed by 777, the fourth argument given to AddPeer.
            Assert.Equal(new[] { "wardens" }, got[3].Data.ToObject<FactionMembersMessage>().Members[777]);
        }
    }
}
