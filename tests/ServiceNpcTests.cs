/*
 * Drives the service NPCs end to end through the TestWorld harness. Each test places an NPC
 * profile, opens its window through a dialogue answer, and checks the rendered text, the coins in
 * the local inventory and the server's stored data. Some tests skip the window and use
 * ClientState.Send, to show that the server repeats a refusal the client already makes and gives
 * the staked coins back. Settings and YAML files under Config are edited on disk and then reloaded
 * with "tsn reload", so a test that changes a file must do it before the behaviour it checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GameHost;
using SolnoNia.Client;
using SolnoNia.Server;
using SolnoNia.Shared;
using Xunit;

namespace SolnoNia.Tests
{
    /// <summary>Buffer, info, feedback, leaderboard and transmog NPCs, used through their windows.</summary>
    public class ServiceNpcTests : TestWorld
    {
        /// <summary>
        /// Refund checks below empty the purse first, so that this count then equals exactly what
        /// the server handed back.
        /// </summary>
        private static int Coins() => Player.m_localPlayer.GetInventory().CountItems("$item_coins");

        /// <summary>Places an NPC, talks to it and picks the dialogue answer that opens its window.</summary>
        private static string OpenWindow(string profile, string npc, string answer)
        {
            Run("tsn place " + profile);
            Run("use " + npc);
            Run("click " + answer);
            // The screen is read after the click, so callers get the window the answer opened
            // rather than the dialogue.
            return Run("show");
        }

        private void SetSetting(string from, string to)
        {
            string file = Path.Combine(Config, "SolnoNia", "settings.yml");
            string text = File.ReadAllText(file);
            // Checking that the old text is present makes a mistyped or already changed setting
            // fail here, instead of Replace silently leaving the file as it was.
            Assert.Contains(from, text);
            File.WriteAllText(file, text.Replace(from, to));
            // Without the reload the server keeps the values it read earlier.
            Run("tsn reload");
        }

        [Fact]
        public void BlessingBoughtAtTheSeerIsTheRegisteredBuffAndLockedOnesAreRefunded()
        {
            // The effect is looked up in ObjectDB, so this checks that buffs.yml was registered as
            // a real SE_Stats with its 0.1 speed modifier before any purchase.
            var se = ObjectDB.instance.m_StatusEffects.OfType<SE_Stats>().Single(s => s.name == "TSN_swift_feet");
            Assert.Equal(0.1f, se.m_speedModifier, 3);

            string window = OpenWindow("seer", "Vigdis", "take a blessing");
            Assert.Contains("Swift Feet — 15 min — 30 coins  [Bless me]", window);
            Assert.Contains("Warden's Blade — 10 min — 80 coins  (locked)", window);

            GameWorld.Give("Coins", 100);
            Assert.Contains("Swift Feet for 15 min.", Run("click Bless me in Swift"));
            var applied = Player.m_localPlayer.GetSEMan().GetStatusEffects().Single(s => s.name == "TSN_swift_feet");
            // 15 min in the window becomes 15 × 60 = 900 seconds of time to live.
            Assert.Equal(900f, applied.m_ttl);
            // 100 coins given minus the 30 coin price leaves 70.
            Assert.Equal(70, Coins());

            // The locked offer has no button; sent anyway, the server refuses and hands the payment back.
            Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", 70);
            ClientState.Send("buffer.buy", new BufferBuyRequest { ProfileId = "seer", Index = 4, PaidCoins = 80 });
            // Two frames let the request and the server's reply be processed before the purse is
            // counted.
            GameWorld.Frames(2);
            // The purse was empty before the 80 coin request, so finding 80 coins shows the whole
            // payment came back.
            Assert.Equal(80, Coins());
            Assert.DoesNotContain(Player.m_localPlayer.GetSEMan().GetStatusEffects(), s => s.name == "TSN_warden_blade");

            // An edited buffs.yml replaces the registered effect on reload.
            string buffs = Path.Combine(Config, "SolnoNia", "buffs.yml");
            File.WriteAllText(buffs, File.ReadAllText(buffs).Replace("speed: 0.1", "speed: 0.3"));
            Run("tsn reload");
            Assert.Equal(0.3f, ObjectDB.instance.m_StatusEffects.OfType<SE_Stats>().Single(s => s.name == "TSN_swift_feet").m_speedModifier, 3);
        }

        [Fact]
        public void HeraldShowsOneTabPerInfoPage()
        {
            string window = OpenWindow("herald", "Thora", "Read me the notices");
            // The tab row lists the pages in order with the first one selected, and the body shows
            // the Rules page until another tab is clicked.
            Assert.Contains("[> Rules <]  [Guide]  [Lore]", window);
            Assert.Contains("Rules of Greywater Hold", window);
            Run("click Lore");
            window = Run("show");
            Assert.Contains("The saga of the Skarn", window);
            // Switching tabs replaces the page body rather than appending to it.
            Assert.DoesNotContain("Rules of Greywater Hold", window);
        }

        [Fact]
        public void FeedbackIsLoggedAndPostedToTheWebhookOnceTooShortAndTooSoonAreRefused()
        {
            // Port 0 lets the OS choose a free port; the probe is stopped at once so HttpListener
            // can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            // The context task is started before anything is sent, so the POST made during the
            // test is captured.
            var arrived = http.GetContextAsync();
            // The empty webhook setting is replaced with the local listener's URL for this test.
            SetSetting("discordWebhook: ''", $"discordWebhook: 'http://127.0.0.1:{port}/hook'");

            string window = OpenWindow("scribe", "Ottar", "something to report");
            Assert.Single(window.Split('\n'), l => l.Contains("Send as: Bug"));
            Run("type Your message = hi");
            // "hi" is refused as too short, and the single log line checked at the end shows it
            // was never logged.
            Assert.Contains("Write a few words first.", Run("click Send in Bug"));
            Run("type Your message = The gate is broken");
            Assert.Contains("Thanks, the admins will see it.", Run("click Send in Bug"));

            // Polls for up to 200 rounds of one frame plus 10 ms, about two seconds or more,
            // giving the game frames in which to send the post.
            for (int i = 0; i < 200 && !arrived.IsCompleted; i++) { GameWorld.Frames(1); Thread.Sleep(10); }
            Assert.True(arrived.IsCompleted, "the webhook got no POST");
            var context = arrived.Result;
            Assert.Equal("POST", context.Request.HttpMethod);
            Assert.Equal("/hook", context.Request.Url.AbsolutePath);
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Assert.Contains("**Bug** from **Astrid**", body);
            Assert.Contains("The gate is broken", body);
            // In Discord's webhook format, an empty parse list under allowed_mentions stops text
            // in the message from pinging users or roles.
            Assert.Contains("\"allowed_mentions\":{\"parse\":[]}", body);
            // Answering 204 and closing ends the request; the frames after it let the game handle
            // the reply before the log is read.
            context.Response.StatusCode = 204;
            context.Response.Close();
            GameWorld.Frames(3);

            string log = File.ReadAllText(Path.Combine(Config, "SolnoNia", "data", "TestWorld.feedback.log"));
            // Each log line is tab separated: the category, then the player's name followed by an
            // opening parenthesis.
            Assert.Contains("\tBug\tAstrid (", log);
            Assert.Contains("The gate is broken", log);

            Run("use Ottar");
            Run("click something to report");
            Run("type Your message = One more thing");
            // A second message within the cooldown is refused with the time left, even in another
            // category, and no second line is written.
            Assert.Contains("You can send another in 5 min.", Run("click Send in Idea"));
            Assert.Single(File.ReadAllLines(Path.Combine(Config, "SolnoNia", "data", "TestWorld.feedback.log")));
        }

        [Fact]
        public void LeaderboardCountsDeedsAndTheWeeklyResetPaysTheTopPlayersIntoTheBank()
        {
            // Two kills, one of them a boss, plus one death give the counts that "tsn top" reports
            // below.
            Run("kill Greydwarf");
            Run("kill Eikthyr");
            Run("move 900 0");
            Run("die");
            string top = Run("tsn top");
            Assert.Contains("Kills: 1. Astrid 2", top);
            Assert.Contains("Bosses slain: 1. Astrid 1", top);
            Assert.Contains("Deaths: 1. Astrid 1", top);

            string window = OpenWindow("champion", "Gorm", "Show me the stone");
            // Six leaderboard tabs with Kills selected first; the tab row ends its line.
            Assert.Contains("[> Kills <]  [Bosses]  [Deaths]  [Quests]  [Sales]  [Explored]" + Environment.NewLine, window);
            Assert.Contains("1.  Astrid   2", window);

            // A second player with one kill, then a week passes.
            var peer = ZNet.instance.AddPeer(77, "Bjarki", "steam_77");
            // The kill reaches the leaderboard through the server's quest event handler, as if
            // Bjarki's client had reported it.
            Ask(peer, "quest.event", new QuestEventRequest { Kind = "kill", Target = "Boar" });
            SetSetting("weeklyReset: false", "weeklyReset: true");
            var data = ServerHost.Store.Data;
            // Backdating the last reset by eight days makes a weekly reset due; after the 61
            // second wait the stamp must be recent.
            data.LastWeeklyResetUtc = DateTime.UtcNow.AddDays(-8);
            GameWorld.Wait(61);
            Assert.True(data.LastWeeklyResetUtc > DateTime.UtcNow.AddMinutes(-1));
            var astrid = data.Players.Values.Single(p => p.Name == "Astrid");
            var bjarki = data.Players["steam_77"];
            Assert.Equal(100 + 100 + 100, astrid.BankCoins);   // first in kills, bosses and deaths
            Assert.Equal(50, bjarki.BankCoins);                  // second in kills
            // The reset also clears the counted stats.
            Assert.Empty(astrid.Stats);
        }

        private static string Tailor()
        {
            // The worn rag tunic is the chest item the look applies to, and the 200 coins cover
            // the fee in both tailor tests.
            GameWorld.Give("ArmorRagsChest");
            GameWorld.Equip("ArmorRagsChest");
            GameWorld.Give("Coins", 200);
            return OpenWindow("tailor", "Tailor", "Change my look");
        }

        [Fact]
        public void TailorAppliesAPaidLookThatIsDrawnInsteadOfTheChestAndClearsIt()
        {
            Assert.Contains("Rag tunic", Tailor());
            Run("type look prefab = ArmorLeatherChest");
            Assert.Contains("Looking sharp.", Run("click Apply"));
            // Applying costs 50 of the 200 coins.
            Assert.Equal(150, Coins());
            Assert.Contains("chest ArmorLeatherChest,", Run("inv"));
            // The inventory listing shows the look, while the equipped item's drop prefab is still
            // the rag tunic, so only the drawn appearance changes.
            Assert.Equal("ArmorRagsChest", Player.m_localPlayer.m_chestItem.m_dropPrefab.name);

            Run("click Clear look");
            // Clearing brings the real prefab back into the listing.
            Assert.Contains("chest ArmorRagsChest,", Run("inv"));
        }

        [Fact]
        public void TailorRefusesWrongSlotBlockedAndUnknownLooksWithoutCharging()
        {
            // Putting the troll leather chest on the block list makes it reach the block check
            // rather than be accepted.
            SetSetting("blockedLooks: [ ]", "blockedLooks: [ ArmorTrollLeatherChest ]");
            Tailor();
            Run("type look prefab = HelmetBronze");
            Assert.Contains("That look is for another slot.", Run("click Apply"));
            Run("type look prefab = ArmorTrollLeatherChest");
            Assert.Contains("That look isn't allowed here.", Run("click Apply"));
            Run("type look prefab = NoSuchChest");
            Assert.Contains("There's no item called NoSuchChest.", Run("click Apply"));
            // None of the three refusals charges coins or changes the tunic's look.
            Assert.Equal(200, Coins());
            Assert.Contains("chest ArmorRagsChest,", Run("inv"));

            // The server holds the same line for a client that skips the check, and pays the coins back.
            Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", 200);
            ClientState.Send("transmog.apply", new TransmogRequest { Item = "ArmorRagsChest", Look = "ArmorTrollLeatherChest", PaidCoins = 50 });
            GameWorld.Frames(2);
            // The purse was emptied first, so 50 coins means the whole fee came back.
            Assert.Equal(50, Coins());
            // No look was stored on the chest item.
            Assert.Null(TransmogClient.LookOf(Player.m_localPlayer.m_chestItem));
        }
    }
}
