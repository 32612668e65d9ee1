/*
 * Tests boss writs sold at the chronicler, the KG Marketplace importer, tsn examples and the admin
 * console helpers. Writs are driven from two sides: the local player clicking in the chronicle
 * window, and a remote peer sending writ.buy and writ.ack envelopes through Ask, with the results
 * read back from ServerHost.Store.Data. Settings change by replacing text in settings.yml and
 * reloading, so each change needs the default text to be present word for word. The importer tests
 * build a small KG folder under the test root and check both the written report and the resulting
 * live config.
 */
using System.IO;
using System.Linq;
using GameHost;
using SolnoNia.Client;
using SolnoNia.Server;
using SolnoNia.Shared;
using Xunit;

namespace SolnoNia.Tests
{
    /// <summary>Boss writs at the chronicler, the KG importer, tsn examples and the console helpers.</summary>
    public class WritAndAdminTests : TestWorld
    {
        /// <summary>
        /// Display names that the chronicle window must mark as undefeated before any kill.
        /// </summary>
        private static readonly string[] Bosses = { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };

        private static Player Me => Player.m_localPlayer;
        private static int Coins() => Me.GetInventory().CountItems("$item_coins");

        /// <summary>
        /// Works only when the from text appears verbatim. Otherwise the file stays as it was, and
        /// unlike WriteConfig the reload result isn't checked.
        /// </summary>
        private void SetSetting(string from, string to)
        {
            string file = Path.Combine(Config, "SolnoNia", "settings.yml");
            File.WriteAllText(file, File.ReadAllText(file).Replace(from, to));
            Run("tsn reload");
        }

        /// <summary>
        /// Needs a placed chronicler, and shows the window as it stands under the settings at the
        /// time it is opened.
        /// </summary>
        private static string Chronicle()
        {
            Run("use Halvard");
            Run("click Open the chronicle.");
            return Run("show");
        }

        [Fact]
        public void AWritIsBoughtAfterTheFirstKillGrantedByAnAdminAndBothAreAcknowledged()
        {
            Run("tsn place chronicler");
            string window = Chronicle();
            foreach (string boss in Bosses) Assert.Contains($"Nobody on this world has defeated {boss} yet.", window);

            // With a delay of 0, the writ goes on sale right after the first kill.
            SetSetting("daysAfterFirstKill: 3", "daysAfterFirstKill: 0");
            Run("kill Eikthyr");
            // Switching to Bjarki makes the buyer someone other than the killer. From here on Me
            // is Bjarki.
            Run("login Bjarki");
            GameWorld.Give("Coins", 500);
            Assert.Contains("Eikthyr — 200 coins  [Buy]", Chronicle());
            Assert.Contains("Writ of Eikthyr granted.", Run("click Buy in Eikthyr"));
            // 500 coins minus the price of 200 leaves 300.
            Assert.Equal(300, Coins());
            Assert.True(Me.HaveUniqueKey("defeated_eikthyr"));
            Assert.Contains("Your character holds this key.", Run("show"));
            Assert.Contains("Eikthyr: first defeated", Run("tsn ledger"));
            // The two credited players are Astrid, who killed, and Bjarki, who bought.
            Assert.Contains("by Astrid; 2 player(s) credited", Run("tsn ledger"));

            Assert.Contains("An admin granted you the writ of The Elder.", Run("tsn writ grant Bjarki defeated_gdking"));
            Assert.True(Me.HaveUniqueKey("defeated_gdking"));
            // After the login switch Astrid is no longer online, so the grant is refused.
            Assert.Contains("Astrid must be online", Run("tsn writ grant Astrid defeated_gdking"));
            var data = ServerHost.Store.Data;
            Assert.Empty(data.PendingWrits);
            // Both keys end up stored under Bjarki's record, and nothing is left pending.
            Assert.Equal(new[] { "defeated_eikthyr", "defeated_gdking" },
                data.Players.Values.Single(p => p.Name == "Bjarki").BossKeys.Keys.OrderBy(k => k));
        }

        [Fact]
        public void AWritWhoseKeyCouldNotBeAppliedOrWasNeverConfirmedIsRefunded()
        {
            SetSetting("daysAfterFirstKill: 3", "daysAfterFirstKill: 0");
            Run("kill Eikthyr");
            var peer = ZNet.instance.AddPeer(66, "Cara", "steam_66");
            // The same request is used for both purchases below.
            var buy = new WritBuyRequest { Key = "defeated_eikthyr", PaidCoins = 200 };
            Ask(peer, "writ.buy", buy);
            // The grant reply carries a grantKey action, and its Extra holds the writ id as text.
            var grant = Replies(peer).Last().Actions.Single(a => a.Kind == "grantKey");
            // Ok = false reports that the key could not be applied, which earns the 200 coins back
            // and stores no key.
            Ask(peer, "writ.ack", new WritAckRequest { WritId = long.Parse(grant.Extra), Ok = false });
            var refund = Replies(peer).Last();
            Assert.Contains("you've been refunded", refund.Message);
            Assert.Equal(200, refund.Give.Single(g => g.Prefab == "Coins").Stack);
            // Player records are keyed by the id given to AddPeer.
            Assert.Empty(ServerHost.Store.Data.Players["steam_66"].BossKeys);

            // Bought again and never acknowledged: after the timeout the coins come back by themselves.
            Ask(peer, "writ.buy", buy);
            ServerHost.Store.Data.PendingWrits.Single().CreatedUtc = System.DateTime.UtcNow.AddSeconds(-91);   // 90 s pass
            // No request is sent here: the server must find the expired writ by itself while these
            // 31 seconds pass.
            GameWorld.Wait(31);
            var late = Replies(peer).Last();
            Assert.Contains("wasn't confirmed; you've been refunded", late.Message);
            Assert.Equal(200, late.Give.Single(g => g.Prefab == "Coins").Stack);
            Assert.Empty(ServerHost.Store.Data.PendingWrits);
        }

        [Fact]
        public void WritsWaitForTheReleaseDaysAndTheBossOrder()
        {
            Run("tsn place chronicler");
            // The default release delay of 3 days is still in place at this kill.
            Run("kill gd_king");
            Run("login Bjarki");
            Assert.Contains("The Elder — 400 coins  (On sale in 3 days.)", Chronicle());

            SetSetting("daysAfterFirstKill: 3", "daysAfterFirstKill: 0");
            // With the delay gone, the order rule blocks the purchase until Eikthyr is defeated.
            Assert.Contains("The Elder — 400 coins  (Defeat Eikthyr first (or buy that writ).)", Chronicle());
            // Sending the request directly, without the window, shows that the server also
            // refuses: the 400 coins stay and no key is given.
            ClientState.Send("writ.buy", new WritBuyRequest { Key = "defeated_gdking", PaidCoins = 400 });
            GameWorld.Frames(2);
            Assert.Equal(400, Coins());
            Assert.False(Me.HaveUniqueKey("defeated_gdking"));

            SetSetting("requireOrder: true", "requireOrder: false");
            Assert.Contains("The Elder — 400 coins  [Buy]", Chronicle());
        }

        /// <summary>A small KG Marketplace config folder: one of each kind the importer reads.</summary>
        private string KgFolder()
        {
            // Files go under Marketplace/Configs, and Put creates each subfolder first.
            string kg = Path.Combine(Root, "Marketplace");
            void Put(string file, string text)
            {
                string path = Path.Combine(kg, "Configs", file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
            // The third trader line trades an item for an item, and the report lists it as not
            // carried over.
            Put("Traders/t.cfg", "[Bob]\nCoins, 30, SwordBronze, 1\nWood, 5, Coins, 20\nWood, 5, Stone, 5\n");
            Put("Teleporters/t.cfg", "[Ferry]\n<color=red>Town</color>, 100, 30, 200\n");
            Put("Buffers/b.cfg", "[Speedy]\nSpeed Boost\n300\nMeadStaminaMinor\nCoins, 25\nModifySpeed=1.2, ModifyJump=1.5\n");
            Put("BufferProfiles/p.cfg", "[Healer]\nSpeedy, Missing\n");
            Put("Quests/q.cfg", "[WolfHunt]\nKill\nWolf Hunt\nThin the pack.\nWolf, 3, 1\nItem: Coins, 100 | Item: WolfPelt, 2\n10, 0\nGlobalKey: defeated_eikthyr\n");
            Put("QuestProfiles/q.cfg", "[Hunter Bob]\nWolfHunt\n");
            Put("ServerInfos/i.cfg", "Welcome aboard.\n[Rules]\nBe nice.\n");
            // Besides its mapped flags, the zone has one flag with no counterpart, which the
            // report names.
            Put("Territories/z.cfg", "[Safe Town@3]\nCircle\n100, 200, 40\nx\nNoBuild, PveOnly, DropMultiplier=2, Bogus\n");
            Put("Factions.yml", "Knights:\n  Name: Knights of Light\n  SpecificUseItems: [ SwordIron ]\n  FriendlyMonsters: [ Greydwarf ]\n" +
                                "  CanDamageSameFaction: false\n  BonusSkills: { Swords: 5 }\n");
            Put("Dialogues/d.cfg", "[start]\nHello there\nText: Join us | Command: AddFaction, Knights | Condition: !HasFaction, Knights | Transition: end\n[end]\nBye\n");
            return kg;
        }

        [Fact]
        public void ImportTurnsAKgFolderIntoLiveConfigWithAReport()
        {
            string report = Run("tsn import " + KgFolder());
            // Thirteen files are written from the folder's config files.
            Assert.Contains("Wrote 13 files, skipped 0", report);
            Assert.Contains("+ npcs/kg_dialogues.yml", report);
            Assert.Contains("Needs a look:", report);
            Assert.Empty(ServerHost.Config.Errors);

            // Every kind is live on the client at once, without a reload.
            var cfg = ClientState.Config;
            Assert.Equal("Town", cfg.GetProfile("kg_ferry").Destinations.Single().Name);
            Assert.Equal("kg_speedy", cfg.GetProfile("kg_healer").Buffs.Single().Buff);
            Assert.Equal("kg_hunter_bob", cfg.GetQuest("kg_wolfhunt").Giver);
            // The rules page is found through the single page id of the kg_rules profile.
            Assert.Equal("Be nice.\n", cfg.InfoPages[cfg.GetProfile("kg_rules").Pages.Single()]);
            Assert.NotNull(cfg.GetFaction("kg_knights"));
            Assert.Contains(cfg.Territories, t => t.Id == "kg_safe_town");
            Assert.Equal("Hello there", cfg.GetProfile("kg_dialogues").Dialogue.Node("start").Text);

            // A second import over the same folder writes nothing and skips all 13, so files
            // already written are left alone.
            Assert.Contains("Wrote 0 files, skipped 13", Run("tsn import " + Path.Combine(Root, "Marketplace")));
        }

        [Fact]
        public void ImportCarriesKgFieldsOverAndNotesWhatItCannot()
        {
            string report = Run("tsn import " + KgFolder());
            var cfg = ServerHost.Config.Current;

            var stock = cfg.GetProfile("kg_bob").Stock;
            // "Coins, 30, SwordBronze, 1" becomes a sell price of 30 for SwordBronze, and "Wood,
            // 5, Coins, 20" a buy price of 20 for Wood.
            Assert.Equal(30, stock.Single(s => s.Item == "SwordBronze").Sell);
            Assert.Equal(20, stock.Single(s => s.Item == "Wood").Buy);
            Assert.Contains("barter line 'Wood, 5, Stone, 5' not carried over", report);

            // ModifySpeed=1.2 becomes Speed 0.2, the multiplier minus one, compared to 3 decimals.
            Assert.Equal(0.2f, cfg.GetBuff("kg_speedy").Speed, 3);
            Assert.Contains("modifier 'ModifyJump' has no equivalent", report);
            Assert.Contains("buff 'Missing' not found", report);

            var quest = cfg.GetQuest("kg_wolfhunt");
            var step = quest.Steps.Single();
            // The KG line "Wolf, 3, 1" ends up as amount 3 with minimum level 2.
            Assert.Equal(("kill", "Wolf", 3, 2), (step.Type, step.Target, step.Amount, step.MinLevel));
            Assert.Equal(100, quest.Rewards.Coins);
            Assert.Equal(("cooldown", 5f), (quest.Repeat, quest.CooldownHours));
            Assert.Equal("defeated_eikthyr", quest.RequiresKey);

            var zone = cfg.Territories.Single(t => t.Id == "kg_safe_town");
            // "[Safe Town@3]" gives the id kg_safe_town and priority 3, and "100, 200, 40" gives
            // X, Z and radius.
            Assert.Equal((100f, 200f, 40f, 3), (zone.X, zone.Z, zone.Radius, zone.Priority));
            // NoBuild carries over directly, while PveOnly becomes NoPvp.
            Assert.True(zone.NoBuild && zone.NoPvp);
            Assert.Equal(2f, zone.DropMultiplier);
            Assert.Contains("flag 'Bogus' has no equivalent", report);

            var faction = cfg.GetFaction("kg_knights");
            Assert.False(faction.FriendlyFire);
            Assert.Equal(5f, faction.SkillBonuses["Swords"]);
            Assert.Equal(new[] { "Greydwarf" }, faction.NeutralMonsters);

            var choice = cfg.GetProfile("kg_dialogues").Dialogue.Node("start").Choices.Single();
            Assert.Equal(("Join us", "end"), (choice.Text, choice.Next));
            // The "!HasFaction, Knights" condition and the "AddFaction, Knights" command both
            // point to the imported id kg_knights.
            Assert.Equal("kg_knights", choice.Requires["notInFaction"]);
            Assert.Equal("kg_knights", choice.Actions.Single()["joinFaction"]);
        }

        [Fact]
        public void ExamplesPutBackMissingFilesOnlyAndLoadThem()
        {
            string folder = Path.Combine(Config, "SolnoNia");
            // Two example files are deleted and a third is replaced with the server's own text, to
            // check that examples fill gaps without overwriting.
            File.Delete(Path.Combine(folder, "info", "lore.md"));
            File.Delete(Path.Combine(folder, "npcs", "bard.yml"));
            File.WriteAllText(Path.Combine(folder, "info", "rules.md"), "# Our own rules\n");
            Run("tsn reload");
            Assert.Null(ClientState.Config.GetProfile("bard"));

            string said = Run("tsn examples");
            // Only the two missing files come back, and they load without a separate reload.
            Assert.Contains("Added 2 example file(s):", said);
            Assert.Contains("info/lore.md", said);
            Assert.Contains("npcs/bard.yml", said);
            Assert.NotNull(ClientState.Config.GetProfile("bard"));
            Assert.StartsWith("# The saga of the Skarn", ClientState.Config.InfoPages["lore"]);
            Assert.Equal("# Our own rules\n", ClientState.Config.InfoPages["rules"]);
            // A second run finds nothing missing.
            Assert.Contains("Every example file is already there.", Run("tsn examples"));
        }

        [Fact]
        public void ConsoleHelpersListNpcsTravelToThemShowThePositionAndProfileProblems()
        {
            Assert.Contains("tsn hammer | select <profile>", Run("tsn"));
            Assert.Contains("No NPCs placed", Run("tsn npcs"));
            Run("tsn place elder");
            Assert.Contains("Elder Runa  [elder, quest]  at 0,", Run("tsn npcs"));

            // Moving far away first means goto has to carry the player back.
            Run("move 900 0");
            Assert.Contains("Going to Elder Runa.", Run("tsn goto runa"));
            var npc = ClientState.Npcs.Single();
            var pos = Me.transform.position;
            // Arrival counts as within 2 units of the NPC's stored position.
            Assert.True(UnityEngine.Vector3.Distance(pos, new UnityEngine.Vector3(npc.X, npc.Y, npc.Z)) < 2f);
            Assert.Contains($"x: {pos.x:0}  y: {pos.y:0}  z: {pos.z:0}", Run("tsn pos"));
            Assert.Contains("No NPC matches that.", Run("tsn goto nobody"));

            string profiles = Run("tsn profiles");
            // This count covers the default profile set, with no file added yet.
            Assert.Contains("20 profiles in", profiles);
            Assert.Contains("elder  (quest, PlayerFemale)  \"Elder Runa\"", profiles);
            Assert.Contains("1 NPCs placed in this world.", profiles);
            Assert.DoesNotContain("Problems:", profiles);

            // A profile with a role outside the allowed set must be reported by file name and
            // field.
            File.WriteAllText(Path.Combine(Config, "SolnoNia", "npcs", "broken.yml"), "id: broken\nrole: wizard\n");
            Run("tsn reload");
            Assert.Contains("npcs/broken.yml: role 'wizard' must be one of", Run("tsn profiles"));
        }
    }
}
