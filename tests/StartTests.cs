using System.IO;
using System.Linq;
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
            Assert.Equal(20, ServerHost.Config.Current.Profiles.Count);
            Assert.True(File.Exists(Path.Combine(Config, "SolnoNia", "settings.yml")));
            Assert.NotNull(ZNetScene.instance.GetPrefab("TSN_NPC"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("TSN_NpcHammer"));

            Assert.Equal(20, ClientState.Config.Profiles.Count);
            Run("tsn place elder");
            Assert.Contains(ClientState.Npcs, n => n.ProfileId == "elder");
            Assert.Contains("Elder Runa", Run("look Runa"));
        }
    }
}
