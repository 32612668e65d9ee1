/*
 * Runs a per-player bank made of a coin balance and an item vault, both stored in the caller's
 * PlayerData. State, Deposit and Withdraw each settle owed interest through ApplyInterest before
 * reading or changing balances, and successful replies carry a fresh view of the bank in State.
 * Coins and items go back to the player only through the response, either its Give list or the
 * items passed to Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services
{
    internal static class BankService
    {
        /// <summary>
        /// Settings are read again through this property on every use.
        /// </summary>
        private static BankSettings S => ServerHost.Settings.Bank;

        public static Response State(Ctx ctx)
        {
            if (!S.Enabled) return ServerHost.Fail("The bank is closed on this server.");
            ApplyInterest(ctx.Data);
            return new Response { Ok = true, State = View(ctx) };
        }

        public static Response Deposit(Ctx ctx, BankDepositRequest req)
        {
            // The request's items are copied first, so a closed bank can return them together with
            // the coins.
            var leftovers = new List<ItemRecord>(req?.Items ?? new List<ItemRecord>());
            if (req == null) return ServerHost.Fail("Bad request.");
            if (!S.Enabled) { leftovers.Add(ServerHost.Coins(req.Coins)); return ServerHost.Fail("The bank is closed on this server.", leftovers.ToArray()); }

            ApplyInterest(ctx.Data);
            var resp = new Response { Ok = true };

            int deposited = 0;
            // Math.Max means negative coin amounts add nothing.
            ctx.Data.BankCoins += Math.Max(0, req.Coins);
            foreach (var item in req.Items ?? Enumerable.Empty<ItemRecord>())
            {
                if (item == null || item.Stack < 1) continue;
                // Items not allowed in the vault, and gear with qualities or extra data,
                // go back rather than being reduced to a number.
                if (!S.VaultItems.Any(v => string.Equals(v, item.Prefab, StringComparison.OrdinalIgnoreCase)) ||
                    item.Quality > 1 || item.CustomData.Count > 0)
                {
                    resp.Give.Add(item);
                    continue;
                }
                // TryGetValue leaves have at 0 for a new prefab, so 5 deposited on top of nothing
                // stores 5.
                ctx.Data.Vault.TryGetValue(item.Prefab, out int have);
                ctx.Data.Vault[item.Prefab] = have + item.Stack;
                deposited += item.Stack;
            }

            // The message mentions only coins whenever coins were deposited, even if items were
            // stored in the same request.
            resp.Message = req.Coins > 0 ? $"Deposited {req.Coins} coins." : $"Stored {deposited} items.";
            if (resp.Give.Count > 0) resp.Message += " Some items can't go in the vault and were returned.";
            resp.State = View(ctx);
            ServerHost.Store.Audit(ctx.Name, $"bank.deposit {req.Coins} coins, {deposited} items");
            return resp;
        }

        public static Response Withdraw(Ctx ctx, BankWithdrawRequest req)
        {
            if (req == null) return ServerHost.Fail("Bad request.");
            if (!S.Enabled) return ServerHost.Fail("The bank is closed on this server.");
            ApplyInterest(ctx.Data);

            var resp = new Response { Ok = true };
            if (req.Coins > 0)
            {
                // The fee is added to the amount. Withdrawing 100 with a fee of 5 needs 105 in the
                // bank, removes 105 and gives 100.
                int need = req.Coins + S.WithdrawFee;
                if (ctx.Data.BankCoins < need)
                    return Refresh(ServerHost.Fail($"You need {need} coins in the bank (including a {S.WithdrawFee} fee)."), ctx);
                ctx.Data.BankCoins -= need;
                resp.Give.Add(ServerHost.Coins(req.Coins));
                resp.Message = $"Withdrew {req.Coins} coins.";
                ServerHost.Store.Audit(ctx.Name, $"bank.withdraw {req.Coins} coins (fee {S.WithdrawFee})");
            }
            else if (!string.IsNullOrEmpty(req.Item) && req.Amount > 0)
            {
                ctx.Data.Vault.TryGetValue(req.Item, out int have);
                if (have < req.Amount)
                    return Refresh(ServerHost.Fail($"You only have {have} stored."), ctx);
                // Taking out the full amount removes the key instead of leaving a zero entry.
                if (have == req.Amount) ctx.Data.Vault.Remove(req.Item);
                else ctx.Data.Vault[req.Item] = have - req.Amount;
                resp.Give.Add(ItemRecord.Plain(req.Item, req.Amount));
                resp.Message = $"Took out {req.Amount} items.";
                ServerHost.Store.Audit(ctx.Name, $"bank.withdraw {req.Amount}x {req.Item}");
            }
            else return ServerHost.Fail("Nothing to withdraw.");

            resp.State = View(ctx);
            return resp;
        }

        /// <summary>
        /// Pay out whatever whole days of interest are owed. Applied lazily on access
        /// instead of with a ticking timer, so it survives restarts.
        /// </summary>
        public static void ApplyInterest(PlayerData p)
        {
            // Only whole days count, so 2.9 days since the last payout pays 2 days.
            int days = (int)Math.Floor((DateTime.UtcNow - p.LastInterestUtc).TotalDays);
            if (days < 1) return;
            // The timestamp moves forward by the days counted, not to now, so the leftover
            // fraction carries over. It also moves forward when no interest is paid.
            p.LastInterestUtc = p.LastInterestUtc.AddDays(days);
            if (S.InterestPercentPerDay <= 0 || p.BankCoins <= 0) return;

            // One day at a time, so the daily cap applies to each day.
            for (int d = 0; d < days; d++)
            {
                // For example, 1000 coins at 2% gives 20, which is cut to 15 if the cap is 15. The
                // next day then works from 1015.
                int gain = (int)Math.Floor(p.BankCoins * S.InterestPercentPerDay / 100f);
                if (S.InterestCapPerDay > 0) gain = Math.Min(gain, S.InterestCapPerDay);
                p.BankCoins += gain;
            }
        }

        /// <summary>
        /// Attaches the current bank view to an existing response and returns that response.
        /// </summary>
        private static Response Refresh(Response r, Ctx ctx) { r.State = View(ctx); return r; }

        private static JObject View(Ctx ctx) => JObject.FromObject(new BankStateView
        {
            Coins = ctx.Data.BankCoins,
            Items = ctx.Data.Vault,
            WithdrawFee = S.WithdrawFee
        });
    }
}
