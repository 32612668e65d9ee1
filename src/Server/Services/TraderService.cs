/*
 * Runs buy and sell requests for trader NPCs against the stock list of the loaded profile. Buy
 * checks the entry, the unlock key, the shared restocking stock and the player's daily limit, then
 * charges and hands over the item. Sell checks the offered stack against the entry, pays coins for
 * whole lots and returns the rest. Stock state is stored in world data and shared by all players,
 * while daily counts are stored per player.
 */
using System;
using System.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services
{
    internal static class TraderService
    {
        public static Response Buy(Ctx ctx, TradeBuyRequest req)
        {
            ItemRecord refund = ServerHost.Coins(req?.PaidCoins ?? 0);
            // A null request gives index -1, which TryGetEntry rejects as changed stock.
            if (!TryGetEntry(req?.ProfileId, req?.Entry ?? -1, out NpcProfile profile, out TradeEntry entry, out string error))
                return ServerHost.Fail(error, refund);
            if (entry.Sell <= 0)
                return ServerHost.Fail("That isn't for sale.", refund);
            if (!ServerHost.HasKey(entry.Requires))
                return ServerHost.Fail("You haven't unlocked that yet.", refund);

            string stockKey = $"{profile.Id}:{req.Entry}";
            StockState stock = CurrentStock(stockKey, entry);
            if (stock != null && stock.Remaining < 1)
                return ServerHost.Fail("Sold out. Come back later.", refund);

            // The key appends the UTC day as yyyyMMdd, so counts start fresh each day and
            // PruneDaily can drop older days by suffix.
            string dailyKey = $"{stockKey}:{DateTime.UtcNow:yyyyMMdd}";
            ctx.Data.DailyPurchases.TryGetValue(dailyKey, out int bought);
            if (entry.DailyLimit > 0 && bought >= entry.DailyLimit)
                return ServerHost.Fail($"You can buy that {entry.DailyLimit} time(s) a day.", refund);

            var response = new Response { Ok = true };
            if (!Payment.Charge(ctx, req, entry.Sell, response, out Response failure))
                return failure;

            // Stock and the daily count change only after a successful charge, so a failed payment
            // uses up neither.
            if (stock != null) stock.Remaining--;
            ctx.Data.DailyPurchases[dailyKey] = bought + 1;
            PruneDaily(ctx.Data);

            response.Give.Add(ItemRecord.Plain(entry.Item, entry.Amount));
            response.Message = $"Bought {entry.Amount}x for {entry.Sell} coins.";
            ServerHost.Store.Audit(ctx.Name, $"trade.buy {profile.Id} {entry.Amount}x {entry.Item} for {entry.Sell} (bank={req.FromBank})");
            return response;
        }

        public static Response Sell(Ctx ctx, TradeSellRequest req)
        {
            ItemRecord given = req?.Given;
            if (given == null || given.Stack < 1)
                return ServerHost.Fail("Nothing to sell.");
            if (!TryGetEntry(req.ProfileId, req.Entry, out NpcProfile profile, out TradeEntry entry, out string error))
                return ServerHost.Fail(error, given);
            if (entry.Buy <= 0)
                return ServerHost.Fail("I don't buy that.", given);
            if (!string.Equals(given.Prefab, entry.Item, StringComparison.OrdinalIgnoreCase))
                return ServerHost.Fail("That's not the item I asked for.", given);

            // Only whole lots are bought. A stack of 25 with lots of 10 at 4 coins gives 2 orders,
            // pays 8 coins and hands 5 items back.
            int orders = given.Stack / entry.Amount;
            if (orders < 1)
                return ServerHost.Fail($"I buy these in lots of {entry.Amount}.", given);

            var response = new Response { Ok = true, Message = $"Sold {orders * entry.Amount}x for {orders * entry.Buy} coins." };
            response.Give.Add(ServerHost.Coins(orders * entry.Buy));
            int remainder = given.Stack - orders * entry.Amount;
            if (remainder > 0)
                response.Give.Add(given.Copy(remainder));
            ServerHost.Store.Audit(ctx.Name, $"trade.sell {profile.Id} {orders * entry.Amount}x {entry.Item} for {orders * entry.Buy}");
            return response;
        }

        private static bool TryGetEntry(string profileId, int index, out NpcProfile profile, out TradeEntry entry, out string error)
        {
            entry = null;
            error = null;
            profile = ServerHost.Config.Current.GetProfile(profileId);
            if (profile == null || profile.Role != "trader")
            {
                error = "This trader is closed.";
                return false;
            }
            // Rejects an index outside the current stock list, such as when the list changed after
            // the client opened the shop.
            if (index < 0 || index >= profile.Stock.Count)
            {
                error = "The trader's stock changed; reopen the shop.";
                return false;
            }
            entry = profile.Stock[index];
            return true;
        }

        private static StockState CurrentStock(string key, TradeEntry entry)
        {
            // A negative Stock means unlimited, which is signalled by returning null.
            if (entry.Stock < 0)
                return null;
            var map = ServerHost.Store.Data.TraderStock;
            if (!map.TryGetValue(key, out StockState state))
            {
                state = new StockState { Remaining = entry.Stock };
                map[key] = state;
            }
            // Refills to the full configured Stock once RestockHours have passed since the last
            // refill. The hours are floored at 0.01, about 36 seconds, so 0 does not refill on
            // every call.
            if ((DateTime.UtcNow - state.LastRestockUtc).TotalHours >= Math.Max(0.01f, entry.RestockHours))
            {
                state.Remaining = entry.Stock;
                state.LastRestockUtc = DateTime.UtcNow;
            }
            return state;
        }

        private static void PruneDaily(PlayerData p)
        {
            string today = DateTime.UtcNow.ToString("yyyyMMdd");
            // Keys are copied to a list first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (var key in p.DailyPurchases.Keys.Where(k => !k.EndsWith(today)).ToList())
                p.DailyPurchases.Remove(key);
        }
    }
}
