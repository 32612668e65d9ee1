/*
 * Checks the paid services end to end. A few tests go through an NPC window with Run, Open and
 * Click; most send the requests that ClientState or a second peer would send and inspect the
 * Response. A request carries the coins or items the player staked, and the Response's Give list
 * is what goes back into the inventory, so each refusal is checked by adding up Give per prefab.
 * Server state such as listings, players, trader stock and settings is read and edited directly
 * through ServerHost, which reaches expiry, restock, cooldown and interest cases without waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using SolnoNia.Client;
using SolnoNia.Server;
using SolnoNia.Shared;
using Xunit;

namespace SolnoNia.Tests
{
    /// <summary>Marketplace, payment, trader, banker, teleporter, gambler.</summary>
    public class ServiceTests : TestWorld
    {
        // ---- helpers shared with QuestTests ----

        internal static void Click(string button, string row = null)
        {
            // The failure message carries the whole screen, so a missing button shows what was on
            // offer; the two frames let the click's request and reply go through.
            Assert.True(Screen.Click(button, row), $"no button '{button}' ({row}) in:\n{Screen.Show()}");
            GameWorld.Frames(2);
        }

        // use the NPC and pick the dialogue choice that opens its window
        internal static void Open(string npc, string choice)
        {
            Run("use " + npc);
            Click(choice);
        }

        // a request sent the way the client sends it, and the reply it got
        internal static Response Send(string op, object data)
        {
            Response got = null;
            // The assertion that follows requires the reply callback to have run before Send
            // returns.
            ClientState.Send(op, data, r => got = r);
            Assert.NotNull(got);
            return got;
        }

        /// <summary>
        /// Each peer's steam id is "steam_" plus its name, which is how the payment test looks up
        /// Bjarne's record.
        /// </summary>
        internal static ZNetPeer Peer(string name, long uid = 5001) => ZNet.instance.AddPeer(uid, name, "steam_" + name);

        /// <summary>
        /// The local host's record is the first player whose key starts with "host_".
        /// </summary>
        internal static PlayerData Me => ServerHost.Store.Data.Players.First(p => p.Key.StartsWith("host_")).Value;
        internal static int Has(string prefab) => InventoryHelper.Count(prefab);
        /// <summary>
        /// Adds up every Give entry for a prefab, so split stacks count together and a prefab that
        /// is absent gives 0.
        /// </summary>
        internal static int Given(Response r, string prefab) => r.Give.Where(i => i.Prefab == prefab).Sum(i => i.Stack);

        // ---- Marketplace ----

        [Fact]
        public void MarketListThroughTheWindowSellsToAnotherPlayerWithTaxAndThePayoutIsCollected()
        {
            Run("tsn place market");
            GameWorld.Give("Wood", 10);
            Open("Ingrid", "Open the market");
            Click("Sell");
            Assert.True(Screen.Type("Wood", "100"));
            Click("List", "Wood");
            var listing = Assert.Single(ServerHost.Store.Data.Listings);
            // The listing holds the whole typed stack at the typed price, and the wood has left
            // the inventory.
            Assert.Equal((100, "Wood", 10), (listing.Price, listing.Item.Prefab, listing.Item.Stack));
            Assert.Equal(0, Has("Wood"));

            var bjarne = Peer("Bjarne");
            var r = Ask(bjarne, "market.buy", new MarketBuyRequest { ListingId = listing.Id, Price = 100, PaidCoins = 120 });
            Assert.True(r.Ok, r.Message);
            // Bjarne pays 120 against a price of 100, so he gets the 10 wood plus 20 coins change;
            // the seller's payout is 95, which is 5 coins of tax.
            Assert.Equal(10, Given(r, "Wood"));
            Assert.Equal(20, Given(r, "Coins"));
            Assert.Empty(ServerHost.Store.Data.Listings);
            Assert.Equal(95, Me.PayoutCoins);

            Click("X");
            Open("Ingrid", "Open the market");
            // The payout waits on the server until the seller collects it at the market window.
            Assert.Contains("Waiting for you: 95 coins", Screen.Show());
            Click("Collect");
            Assert.Equal(95, Has("Coins"));
            Assert.Equal(0, Me.PayoutCoins);
        }

        [Fact]
        public void MarketRefusalsHandBackTheItemAndTheFee()
        {
            // With a 10% fee a 100 coin listing costs 10; the limit of one listing and the blocked
            // Flint set up the refusals below.
            var m = ServerHost.Settings.Marketplace;
            m.ListingFeePercent = 10;
            m.MaxListingsPerPlayer = 1;
            m.BlockedItems = new List<string> { "Flint" };
            MarketListRequest List(string prefab, int price, int fee) =>
                new MarketListRequest { Item = ItemRecord.Plain(prefab, 5), Price = price, PaidFee = fee };

            // Blocked item: the 5 flint and the 10 coin fee both come back.
            var r = Send("market.list", List("Flint", 100, 10));
            Assert.False(r.Ok);
            Assert.Equal((5, 10), (Given(r, "Flint"), Given(r, "Coins")));
            // Coins can't be listed themselves; the 5 listed coins and the 10 coin fee come back
            // together as 15.
            r = Send("market.list", List("Coins", 100, 10));
            Assert.False(r.Ok);
            Assert.Equal(15, Given(r, "Coins"));
            // A price of 0 is refused and the wood is returned.
            r = Send("market.list", List("Wood", 0, 0));
            Assert.Equal((false, 5), (r.Ok, Given(r, "Wood")));
            // Paying 5 toward a 10 coin fee is refused with a message naming the fee, and both the
            // wood and the coins come back.
            r = Send("market.list", List("Wood", 100, 5));
            Assert.Contains("10 coin fee", r.Message);
            Assert.Equal((5, 5), (Given(r, "Wood"), Given(r, "Coins")));
            // Overpaying the fee with 15 is accepted: the wood stays listed and the 5 extra coins
            // come back.
            r = Send("market.list", List("Wood", 100, 15));
            Assert.True(r.Ok, r.Message);
            Assert.Equal((0, 5), (Given(r, "Wood"), Given(r, "Coins")));
            // The one-listing limit is already reached, so the Stone and its fee return.
            r = Send("market.list", List("Stone", 100, 10));
            Assert.Contains("1 listings", r.Message);
            Assert.Equal((5, 10), (Given(r, "Stone"), Given(r, "Coins")));

            var mine = ServerHost.Store.Data.Listings.Single();
            // Buying one's own listing is refused and the full 100 is refunded.
            r = Send("market.buy", new MarketBuyRequest { ListingId = mine.Id, Price = 100, PaidCoins = 100 });
            Assert.Equal((false, 100), (r.Ok, Given(r, "Coins")));

            var bjarne = Peer("Bjarne");
            // A stated price of 90 no longer matches the listing's 100, so the purchase stops and
            // the 90 return.
            r = Ask(bjarne, "market.buy", new MarketBuyRequest { ListingId = mine.Id, Price = 90, PaidCoins = 90 });
            Assert.Contains("price changed", r.Message);
            Assert.Equal(90, Given(r, "Coins"));
            // Paying 60 toward a price of 100 is refused and the 60 are returned.
            r = Ask(bjarne, "market.buy", new MarketBuyRequest { ListingId = mine.Id, Price = 100, PaidCoins = 60 });
            Assert.Equal((false, 60), (r.Ok, Given(r, "Coins")));
            r = Ask(bjarne, "market.cancel", new MarketIdRequest { ListingId = mine.Id });
            Assert.Equal("That's not your listing.", r.Message);
            Assert.Single(ServerHost.Store.Data.Listings);

            // An admin removes another player's listing: the item waits for its seller.
            Assert.True(Ask(bjarne, "market.list", List("Resin", 40, 4)).Ok);
            var his = ServerHost.Store.Data.Listings.Single(l => l.SellerName == "Bjarne");
            // The cancel succeeds with an empty Give list, so nothing goes to the host; Bjarne
            // gets the resin only through market.collect.
            r = Send("market.cancel", new MarketIdRequest { ListingId = his.Id });
            Assert.True(r.Ok);
            Assert.Empty(r.Give);
            r = Ask(bjarne, "market.collect", null);
            Assert.Equal(5, Given(r, "Resin"));
            // A seller cancelling their own listing gets the wood straight back in the reply.
            r = Send("market.cancel", new MarketIdRequest { ListingId = mine.Id });
            Assert.Equal((true, 5), (r.Ok, Given(r, "Wood")));
            Assert.Empty(ServerHost.Store.Data.Listings);
        }

        [Fact]
        public void MarketExpirySweepReturnsTheItemToItsSeller()
        {
            var bjarne = Peer("Bjarne");
            Assert.True(Ask(bjarne, "market.list", new MarketListRequest { Item = ItemRecord.Plain("Resin", 7), Price = 30 }).Ok);
            var l = ServerHost.Store.Data.Listings.Single();
            // Backdating the expiry by a minute makes the listing stale without waiting.
            l.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1);

            var r = Send("market.buy", new MarketBuyRequest { ListingId = l.Id, Price = 30, PaidCoins = 30 });
            // The expired listing is swept away, so the buyer is refused as if it were sold and
            // gets the 30 coins back.
            Assert.Equal((false, "Already sold.", 30), (r.Ok, r.Message, Given(r, "Coins")));
            Assert.Empty(ServerHost.Store.Data.Listings);
            r = Ask(bjarne, "market.collect", null);
            Assert.True(r.Ok);
            Assert.Equal(7, Given(r, "Resin"));
            // A second collect fails because the resin was already handed out.
            Assert.False(Ask(bjarne, "market.collect", null).Ok);
        }

        // ---- Payment (shared by every paid service) ----

        [Fact]
        public void PaymentFromPurseOrBankRefundsWhatWasStakedOnRefusal()
        {
            var bjarne = Peer("Bjarne");
            // The host lists 5 wood at 100 for Bjarne to buy.
            Assert.True(Send("market.list", new MarketListRequest { Item = ItemRecord.Plain("Wood", 5), Price = 100 }).Ok);
            long id = ServerHost.Store.Data.Listings.Single().Id;
            MarketBuyRequest Buy(int paid, bool bank) => new MarketBuyRequest { ListingId = id, Price = 100, PaidCoins = paid, FromBank = bank };
            var data = ServerHost.Store.Player("steam_Bjarne");

            // With FromBank the whole price must come from the bank: 99 is short of 100, so the 7
            // coins staked from the purse return and the balance stays at 99.
            data.BankCoins = 99;
            var r = Ask(bjarne, "market.buy", Buy(7, true));
            Assert.Contains("in the bank", r.Message);
            Assert.Equal((false, 7, 99), (r.Ok, Given(r, "Coins"), data.BankCoins));
            // With the bank disabled, a bank payment is refused outright.
            ServerHost.Settings.Bank.Enabled = false;
            r = Ask(bjarne, "market.buy", Buy(7, true));
            Assert.Equal((false, 7), (r.Ok, Given(r, "Coins")));
            ServerHost.Settings.Bank.Enabled = true;
            // Without the bank, 99 coins in hand is one short of the price.
            r = Ask(bjarne, "market.buy", Buy(99, false));
            Assert.Equal((false, 99), (r.Ok, Given(r, "Coins")));

            data.BankCoins = 150;
            r = Ask(bjarne, "market.buy", Buy(7, true));
            Assert.True(r.Ok, r.Message);
            // 150 − 100 leaves 50 in the bank, the staked 7 coins come back, and the seller still
            // receives 95 after tax.
            Assert.Equal((5, 7, 50), (Given(r, "Wood"), Given(r, "Coins"), data.BankCoins));
            Assert.Equal(95, Me.PayoutCoins);
        }

        // ---- Trader ----

        [Fact]
        public void TraderSellsThroughTheWindowAndBuysInLots()
        {
            Run("tsn place blacksmith");
            GameWorld.Give("Coins", 100);
            GameWorld.Give("Wood", 120);
            Open("Brokk", "Let's trade");
            // The Iron offer shows as locked before its key is set.
            Assert.Contains("5x Iron — 250 coins  (locked)", Screen.Show());
            Click("Buy", "Wood");
            // One Buy click trades 25 coins for 50 wood: coins go from 100 to 75 and wood from 120
            // to 170.
            Assert.Equal((75, 170), (Has("Coins"), Has("Wood")));
            Click("Sell");
            // The sell field takes a number of lots: 3 lots of 50 wood bring 3 × 10 = 30 coins,
            // leaving 105 coins and 20 wood.
            Assert.True(Screen.Type("Wood", "3"));
            Click("Sell", "Wood");
            Assert.Equal((105, 20), (Has("Coins"), Has("Wood")));

            TradeSellRequest Sell(string prefab, int n, int entry = 0) => new TradeSellRequest { ProfileId = "blacksmith", Entry = entry, Given = ItemRecord.Plain(prefab, n) };
            // 70 wood makes one whole lot of 50 for 10 coins, and the 20 left over come back.
            var r = Send("trade.sell", Sell("Wood", 70));
            Assert.Equal((10, 20), (Given(r, "Coins"), Given(r, "Wood")));
            // 49 wood makes no full lot, so the sale is refused and all of it is returned.
            r = Send("trade.sell", Sell("Wood", 49));
            Assert.Equal((false, 49), (r.Ok, Given(r, "Wood")));
            // Entry 0 takes wood, so stone is refused and returned; resin offered to entry 2 is
            // refused and returned in the same way.
            r = Send("trade.sell", Sell("Stone", 50));
            Assert.Equal((false, 50), (r.Ok, Given(r, "Stone")));
            r = Send("trade.sell", Sell("Resin", 20, 2));
            Assert.Equal((false, 20), (r.Ok, Given(r, "Resin")));
        }

        [Fact]
        public void TraderKeyLockStockRestockAndDailyLimit()
        {
            TradeBuyRequest Buy(int entry, int paid) => new TradeBuyRequest { ProfileId = "blacksmith", Entry = entry, PaidCoins = paid };
            // Entry 5, the iron offer at 250, is refused and the coins returned until the
            // defeated_bonemass global key is set.
            var r = Send("trade.buy", Buy(5, 250));
            Assert.Equal((false, 250), (r.Ok, Given(r, "Coins")));
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");

            var stock = ServerHost.Store.Data.TraderStock;
            Assert.True(Send("trade.buy", Buy(5, 250)).Ok);
            // One purchase takes one from the stock, leaving 49.
            Assert.Equal(49, stock["blacksmith:5"].Remaining);
            stock["blacksmith:5"].Remaining = 0;
            r = Send("trade.buy", Buy(5, 250));
            Assert.Equal((false, "Sold out. Come back later.", 250), (r.Ok, r.Message, Given(r, "Coins")));
            // With the last restock 25 hours back a restock is due, so the next buy succeeds and
            // the count is back at 49 after refilling.
            stock["blacksmith:5"].LastRestockUtc = DateTime.UtcNow.AddHours(-25);
            r = Send("trade.buy", Buy(5, 250));
            Assert.Equal((true, 5), (r.Ok, Given(r, "Iron")));
            Assert.Equal(49, stock["blacksmith:5"].Remaining);

            r = Send("trade.buy", Buy(6, 1000));
            // Paying 1000 for entry 6 returns 100 change, so the sword costs 900.
            Assert.Equal((1, 100), (Given(r, "SwordIron"), Given(r, "Coins")));
            r = Send("trade.buy", Buy(6, 900));
            // A second purchase on the same day goes over its limit of one, and the 900 coins come
            // back.
            Assert.Equal((false, 900), (r.Ok, Given(r, "Coins")));
            Assert.Contains("1 time(s) a day", r.Message);
        }

        // ---- Banker ----

        [Fact]
        public void BankerKeepsCoinsWithAWithdrawFeeAndVaultItems()
        {
            // The withdraw fee is taken from the bank on top of the amount withdrawn.
            ServerHost.Settings.Bank.WithdrawFee = 5;
            Run("tsn place banker");
            GameWorld.Give("Coins", 100);
            GameWorld.Give("Iron", 5);
            Open("Halla", "Open the vault");
            Assert.True(Screen.Type("Deposit", "60"));
            Click("Deposit");
            Assert.True(Screen.Type("Withdraw", "20"));
            Click("Withdraw");
            // Depositing 60 leaves 40 in hand; withdrawing 20 costs 20 + 5 from the bank, so the
            // purse holds 60 and the bank 60 − 25 = 35.
            Assert.Equal((60, 35), (Has("Coins"), Me.BankCoins));
            Assert.Contains("Bank: 35 coins", Screen.Show());
            // 31 + 5 = 36 is more than the 35 in the bank, so nothing moves.
            Assert.True(Screen.Type("Withdraw", "31"));
            Click("Withdraw");
            Assert.Equal((60, 35), (Has("Coins"), Me.BankCoins));

            Click("Vault");
            Click("Store", "Iron");
            // Storing moves the whole stack of 5 iron into the vault record.
            Assert.Equal((0, 5), (Has("Iron"), Me.Vault["Iron"]));
            Assert.True(Screen.Type("take Iron out", "2"));
            Click("Take");
            Assert.Equal((2, 3), (Has("Iron"), Me.Vault["Iron"]));

            var r = Send("bank.deposit", new BankDepositRequest { Items = { ItemRecord.Plain("Wood", 4), ItemRecord.Plain("Copper", 2) } });
            // The wood comes back while the copper is kept in the vault, so one deposit can accept
            // some items and return others.
            Assert.Equal((4, 0, 2), (Given(r, "Wood"), Given(r, "Copper"), Me.Vault["Copper"]));
            // Asking for 4 iron when 3 are stored is refused and leaves the vault as it was.
            r = Send("bank.withdraw", new BankWithdrawRequest { Item = "Iron", Amount = 4 });
            Assert.Equal((false, 3), (r.Ok, Me.Vault["Iron"]));
        }

        [Fact]
        public void BankPaysDailyInterestDayByDayUnderTheCap()
        {
            var b = ServerHost.Settings.Bank;
            b.InterestPercentPerDay = 10;
            b.InterestCapPerDay = 11;
            // This first call makes sure the host's player record exists before Me is read.
            Send("bank.state", null);
            Me.BankCoins = 100;
            // 3.5 days since the last payment earn three whole days; the half day is not paid.
            Me.LastInterestUtc = DateTime.UtcNow.AddDays(-3.5);
            var st = Send("bank.state", null).State.ToObject<BankStateView>();
            // Interest compounds day by day: 10% of 100 = 10 gives 110, 10% of 110 = 11 gives 121,
            // and 10% of 121 = 12.1 is capped at 11, giving 132.
            Assert.Equal(100 + 10 + 11 + 11, st.Coins);
            // Asking again straight away adds nothing, so days already paid are not paid twice.
            Assert.Equal(132, Send("bank.state", null).State.ToObject<BankStateView>().Coins);
        }

        // ---- Teleporter ----

        [Fact]
        public void TeleporterSendsThePlayerForAPriceButNotWithOre()
        {
            Run("tsn place ferryman");
            GameWorld.Give("Coins", 60);
            GameWorld.Give("Iron", 1);
            Open("Ulfar", "Send me somewhere");
            // The other destination shows as locked until its key is set.
            Assert.Contains("Freya's hunting grounds — 30 coins  (locked)", Screen.Show());
            var before = GameWorld.Player.transform.position;
            // Carrying one iron blocks the trip before payment, so the coins and the position stay
            // as they were.
            Assert.Contains("can't be teleported", Run("click Go in gate"));
            Assert.Equal((60, before), (Has("Coins"), GameWorld.Player.transform.position));

            InventoryHelper.Take("Iron", 1);
            Assert.Contains("Off to The Hold's gate!", Run("click Go in gate"));
            var pos = GameWorld.Player.transform.position;
            // The gate puts the player at (0, 40, 0) and the 60 coins drop to 50, a fare of 10.
            Assert.Equal((0f, 40f, 0f), (pos.x, pos.y, pos.z));
            Assert.Equal(50, Has("Coins"));
        }

        [Fact]
        public void TeleporterKeyLockAndCooldownRefundTheFare()
        {
            TeleportRequest Go(int dest, int paid) => new TeleportRequest { ProfileId = "ferryman", Destination = dest, PaidCoins = paid };
            // Destination 1 is locked, so the 30 coins return and no TeleportTo coordinates are
            // sent.
            var r = Send("tp.go", Go(1, 30));
            Assert.Equal((false, 30), (r.Ok, Given(r, "Coins")));
            Assert.Null(r.TeleportTo);

            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            // Once defeated_gdking is set destination 2 opens, but 10 coins are refused and
            // returned while 50 are accepted.
            r = Send("tp.go", Go(2, 10));
            Assert.Equal((false, 10), (r.Ok, Given(r, "Coins")));
            r = Send("tp.go", Go(2, 50));
            Assert.True(r.Ok, r.Message);
            // A successful trip answers with the x, y and z to move the player to.
            Assert.Equal(new[] { 1200f, 40f, -800f }, r.TeleportTo);
            r = Send("tp.go", Go(2, 50));
            // Right after a trip a cooldown refuses the next one, with a message starting with
            // "Wait", and refunds the 50.
            Assert.StartsWith("Wait", r.Message);
            Assert.Equal((false, 50), (r.Ok, Given(r, "Coins")));
            // Cooldowns are kept per profile and destination under "ferryman:2"; setting the entry
            // one second in the past ends it.
            Me.Cooldowns["ferryman:2"] = DateTime.UtcNow.AddSeconds(-1);
            Assert.True(Send("tp.go", Go(2, 50)).Ok);
        }

        // ---- Gambler ----

        [Fact]
        public void GamblerRollsForAPriceUpToTheDailyLimit()
        {
            Run("tsn place gambler");
            GameWorld.Give("Coins", 100);
            Open("Sven", "Roll the bones");
            Assert.Contains("You won", Run("click Roll"));
            // Each roll is counted in DailyPurchases under a "gamble:gambler:" key, here once.
            Assert.Equal(1, Me.DailyPurchases.Single(k => k.Key.StartsWith("gamble:gambler:")).Value);
            int after = Has("Coins");
            Assert.NotEqual(100, after);

            // The key ends in today's UTC date as yyyyMMdd; setting it to 10 reaches the daily
            // limit, so the roll is refused and no coins change hands.
            Me.DailyPurchases["gamble:gambler:" + DateTime.UtcNow.ToString("yyyyMMdd")] = 10;
            Assert.Contains("rolled 10 times today", Run("click Roll"));
            Assert.Equal(after, Has("Coins"));
        }

        [Fact]
        public void GamblerPicksByWeightAndAFreeRollHandsBackThePayment()
        {
            var table = ServerHost.Config.Current.GetProfile("gambler").Gambler;
            // Only Stone has a weight above zero, so every roll must pick it, in amounts of 3.
            table.Loot = new List<LootEntry>
            {
                new LootEntry { Item = "Wood", Weight = 0 },
                new LootEntry { Item = "Stone", Amount = 3, Weight = 1 },
                new LootEntry { Item = "Flint", Weight = 0 },
            };
            // With a price of 0 the 5 staked coins come back on each roll, and a DailyLimit of 0
            // lets all 12 rolls through.
            table.Price = 0;
            table.DailyLimit = 0;
            for (int i = 0; i < 12; i++)
            {
                var r = Send("gambler.roll", new GamblerRollRequest { ProfileId = "gambler", PaidCoins = 5 });
                Assert.Equal((true, 3, 5, 0, 0), (r.Ok, Given(r, "Stone"), Given(r, "Coins"), Given(r, "Wood"), Given(r, "Flint")));
            }
            table.Loot.Clear();
            // An empty loot table refuses the roll and returns the stake.
            var none = Send("gambler.roll", new GamblerRollRequest { ProfileId = "gambler", PaidCoins = 5 });
            Assert.Equal((false, 5), (none.Ok, Given(none, "Coins")));
        }
    }
}
