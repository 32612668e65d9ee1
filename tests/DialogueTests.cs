/*
 * Plays dialogue as the player: the elder's firewood conversation from offer to turn-in and
 * rewards, and a market choice that swaps the dialogue window for the shop panel. A sage profile
 * written at run time checks that choices show only when their conditions hold, that the server
 * refuses a hidden choice sent directly, and that one choice runs a full list of actions.
 */
using System.IO;
using GameHost;
using SolnoNia.Client;
using SolnoNia.Shared;
using Xunit;

namespace SolnoNia.Tests
{
    /// <summary>Dialogue nodes and choices, conditions as the window shows them, actions, openShop.</summary>
    public class DialogueTests : TestWorld
    {
        /// <summary>
        /// Five choices on one node: Key and Wood need a global key or five Wood, Odd uses a
        /// condition the test expects never to hold, Plain has none, and Gift carries every action
        /// the second test checks.
        /// </summary>
        private const string Sage = @"id: sage
name: Sage Tova
role: quest
model: Haldor
dialogue:
  start: hello
  nodes:
    hello:
      text: Ask.
      choices:
        - text: Key line
          requires: { hasKey: defeated_eikthyr }
        - text: Wood line
          requires: { hasItem: { item: Wood, amount: 5 } }
        - text: Odd line
          requires: { wearsHat: yes }
        - text: Plain line
        - text: Gift line
          actions:
            - giveItem: { item: Honey, amount: 2 }
            - takeItem: { item: Wood, amount: 5 }
            - heal: 20
            - buff: swift_feet
            - setKey: sage_blessed
            - leaveFaction: wardens
            - teleport: { x: 50, y: 30, z: 50 }
";

        [Fact]
        public void RunaQuestDialogueAndIngridOpensTheMarket()
        {
            Run("tsn place elder");
            Run("tsn place market");
            Run("use Runa");
            string hello = Screen.Show();
            foreach (var line in new[] { "Who are you?", "What happened here?", "I can fetch firewood.", "Show me what else needs doing.", "Farewell." })
                Assert.Contains("[" + line + "]", hello);
            // Both choices have unmet conditions here, so the window leaves them out.
            Assert.DoesNotContain("Warden reports", hello);
            Assert.DoesNotContain("I brought the wood", hello);

            Run("click I can fetch firewood.");
            Assert.Contains(QuestClient.State.Active, q => q.Id == "firewood");
            Assert.Contains("Twenty logs will see us through.", Screen.Show());

            GameWorld.Give("Wood", 20);
            Run("use Runa");
            // Once the quest is active its offer choice is gone, leaving the turn-in line clicked
            // next.
            Assert.DoesNotContain("[I can fetch firewood.]", Screen.Show());
            Run("click I brought the wood you asked for.");
            Assert.Contains("Bless you.", Screen.Show());
            var inv = GameWorld.Player.GetInventory();
            // All 20 Wood are taken at turn-in; the rewards are 50 coins and 10 coal.
            Assert.Equal((0, 50, 10), (inv.CountItems("$item_wood"), inv.CountItems("$item_coins"), inv.CountItems("$item_coal")));
            Assert.True(QuestClient.State.IsDone("firewood"));

            Run("use Ingrid");
            Run("click Open the market.");
            string market = Screen.Show();
            Assert.Contains("[TSN_Panel]", market);
            Assert.Contains("[> Browse <]", market);
            // The shop replaces the dialogue window rather than opening over it.
            Assert.DoesNotContain("TSN_Dialogue", market);
        }

        [Fact]
        public void ChoicesShowOnlyWhenTheirConditionsHoldAndTheServerChecksThemToo()
        {
            File.WriteAllText(Path.Combine(Config, "SolnoNia", "npcs", "sage.yml"), Sage);
            Run("tsn reload");
            Run("tsn place sage");
            Run("use Sage");
            string shown = Screen.Show();
            Assert.Contains("[Plain line]", shown);
            Assert.DoesNotContain("Key line", shown);
            Assert.DoesNotContain("Wood line", shown);
            Assert.DoesNotContain("Odd line", shown);

            Response refused = null;
            // Choice 0 is Key line, hidden because the key is unset; sent straight to the server
            // it must still be refused, so the window's filter is not the only check.
            ClientState.Send("dialogue.choose", new DialogueChooseRequest { ProfileId = "sage", Node = "hello", Choice = 0 }, r => refused = r);
            Assert.Equal("You can't choose that right now.", refused.Message);

            Run("click Plain line");
            GameWorld.Give("Wood", 5);
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Run("use Sage");
            shown = Screen.Show();
            Assert.Contains("[Key line]", shown);
            Assert.Contains("[Wood line]", shown);
            // With the key set and five Wood held, both conditional choices appear; Odd line stays
            // hidden.
            Assert.DoesNotContain("Odd line", shown);

            Run("tsn faction Astrid join wardens");
            // Joining wardens and taking damage give leaveFaction and heal something to undo.
            var hit = new HitData();
            hit.m_damage.m_slash = 10f;
            GameWorld.Player.Damage(hit);
            Assert.True(GameWorld.Player.GetHealth() < GameWorld.Player.GetMaxHealth());
            Run("click Gift line");
            var me = GameWorld.Player;
            // Honey 2 comes from giveItem; Wood falls from 5 to 0 through takeItem.
            Assert.Equal((2, 0), (me.GetInventory().CountItems("$item_honey"), me.GetInventory().CountItems("$item_wood")));
            Assert.Equal(me.GetMaxHealth(), me.GetHealth());
            Assert.Contains("Swift Feet", GameWorld.Inventory());
            Assert.True(ZoneSystem.instance.GetGlobalKey("sage_blessed"));
            Assert.Empty(QuestClient.State.Factions);
            // The teleport target was x 50, z 50; only the horizontal position is checked.
            Assert.Equal((50f, 50f), (me.transform.position.x, me.transform.position.z));
        }
    }
}
