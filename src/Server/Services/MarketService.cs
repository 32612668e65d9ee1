/*
 * Runs the server-side marketplace: sellers list an item with a pre-paid fee, buyers pay through
 * Payment.Charge, and sale proceeds, admin removals and expired listings are parked on the
 * seller's PayoutCoins and PayoutItems until Collect hands them out. Listings live in the shared
 * world data, and ExpireOld runs before purchases, collection and every state snapshot, so expired
 * listings are never sold or shown. Each failure goes through ServerHost.Fail with whatever the
 * caller sent, such as the item or pre-paid coins, so it can be handed back. Payment charges
 * either coins on hand or the bank balance and puts any change into the success response.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services;

/// <summary>
/// The marketplace. An item is listed at a price, and whoever pays the price gets the item.
/// Coins move through Payment's common bank/wallet path; the item is held server-side so a vanished player loses nothing.
/// </summary>
internal static class MarketService
{
    /// <summary>
    /// Expression-bodied, so every access reads the current settings and world data rather than a
    /// cached copy.
    /// </summary>
    private static MarketplaceSettings S => ServerHost.Settings.Marketplace;
    private static WorldData W => ServerHost.Store.Data;

    public static Response Browse(Ctx ctx)
    {
        if (!S.Enabled)
            return ServerHost.Fail("The marketplace is closed on this server.");
        return new Response { Ok = true, State = State(ctx) };
    }

    public static Response List(Ctx ctx, MarketListRequest req)
    {
        var item = req?.Item;
        // Worked example: price 250 at a 5% fee gives 12.5, rounded up to 13. A negative or
        // missing price clamps to 0, giving a fee of 0.
        var fee = (int)Math.Ceiling(Math.Max(0, req?.Price ?? 0) * S.ListingFeePercent / 100f);
        // Built before any check so each failure below can return the pre-paid fee; with no item,
        // only these coins go back.
        var refund = ServerHost.Coins(req?.PaidFee ?? 0);
        if (item == null || item.Stack < 1)
            return ServerHost.Fail("Nothing to list.", refund);
        if (!S.Enabled)
            return ServerHost.Fail("The marketplace is closed on this server.", item, refund);
        if (req.Price < 1)
            return ServerHost.Fail("Set a price of at least 1 coin.", item, refund);
        if (string.Equals(item.Prefab, ServerHost.Settings.Currency, StringComparison.OrdinalIgnoreCase))
            return ServerHost.Fail("You can't list the currency itself.", item, refund);
        if (S.BlockedItems.Any(b => string.Equals(b, item.Prefab, StringComparison.OrdinalIgnoreCase)))
            return ServerHost.Fail("That item can't be sold on the marketplace.", item, refund);
        if (W.Listings.Count(l => l.SellerId == ctx.PlayerId) >= S.MaxListingsPerPlayer)
            return ServerHost.Fail($"You already have {S.MaxListingsPerPlayer} listings.", item, refund);
        // The fee arrives with the listing request and is checked against the price.
        if (req.PaidFee < fee)
            return ServerHost.Fail($"Listing this costs a {fee} coin fee.", item, refund);
        var now = DateTime.UtcNow;
        // NextListingId is post-incremented, so ids are not reused. The lifetime is at least one
        // hour, so a setting of 0.5 still gives one hour.
        var listing = new Listing
        {
            Id = W.NextListingId++,
            SellerId = ctx.PlayerId, SellerName = ctx.Name,
            Item = item, Price = req.Price,
            ListedUtc = now, ExpiresUtc = now.AddHours(Math.Max(1f, S.ListingLifetimeHours))
        };
        W.Listings.Add(listing);
        ServerHost.Store.Audit(ctx.Name, $"market.list #{listing.Id} {item.Stack}x {item.Prefab} q{item.Quality} for {req.Price} (fee {fee})");
        var r = new Response { Ok = true, Message = $"Listed for {req.Price} coins.", State = State(ctx) };
        // Paying 20 against a 13 coin fee returns 7 as change; when Coins returns null nothing is
        // added.
        var change = ServerHost.Coins(req.PaidFee - fee);
        if (change != null)
            r.Give.Add(change);
        return r;
    }

    public static Response Buy(Ctx ctx, MarketBuyRequest req)
    {
        var refund = ServerHost.Coins(req?.PaidCoins ?? 0);
        if (req == null)
            return ServerHost.Fail("Bad request.", refund);
        if (!S.Enabled)
            return ServerHost.Fail("The marketplace is closed on this server.", refund);
        // Expiry runs first so a listing past its time is treated as gone and goes back to its
        // seller instead of being sold.
        ExpireOld();
        var l = W.Listings.FirstOrDefault(x => x.Id == req.ListingId);
        if (l == null)
            return Refresh(ServerHost.Fail("Already sold.", refund), ctx);
        if (l.SellerId == ctx.PlayerId)
            return ServerHost.Fail("That's your own listing; cancel it instead.", refund);
        // The price the buyer sent must match the stored price exactly; otherwise the refund and a
        // fresh listing view are returned.
        if (l.Price != req.Price)
            return Refresh(ServerHost.Fail("The price changed; check it again.", refund), ctx);
        var r = new Response { Ok = true };
        // On failure, fail already carries the refund. The listing is removed only after a
        // successful charge, so a failed payment leaves it for sale.
        if (!Payment.Charge(ctx, req, l.Price, r, out var fail))
            return fail;
        W.Listings.Remove(l);
        // Tax rounds down: 250 at 3% is 7.5, so 7. The seller is credited 243 in PayoutCoins and
        // on the sales leaderboard, and receives it through Collect.
        var tax = (int)Math.Floor(l.Price * S.SaleTaxPercent / 100f);
        var seller = ServerHost.Store.Player(l.SellerId);
        seller.PayoutCoins += l.Price - tax;
        LeaderboardService.Add(seller, "sales", l.Price - tax);
        r.Give.Add(l.Item);
        r.Message = $"Bought from {l.SellerName}.";
        r.State = State(ctx);
        ServerHost.Store.Audit(ctx.Name, $"market.buy #{l.Id} from {l.SellerName} for {l.Price} (tax {tax}, bank={req.FromBank})");
        return r;
    }

    public static Response Cancel(Ctx ctx, MarketIdRequest req)
    {
        // A null request compares as no match, so it falls into the "gone" reply.
        var l = W.Listings.FirstOrDefault(x => x.Id == req?.ListingId);
        if (l == null)
            return Refresh(ServerHost.Fail("That listing is gone."), ctx);
        if (l.SellerId != ctx.PlayerId && !ctx.Admin)
            return ServerHost.Fail("That's not your listing.");
        W.Listings.Remove(l);
        var r = new Response { Ok = true, Message = "Listing cancelled." };
        // A seller cancelling gets the item back at once; an admin removing someone else's listing
        // parks it in that seller's payouts.
        if (l.SellerId == ctx.PlayerId)
            r.Give.Add(l.Item);
        else
        {
            ServerHost.Store.Player(l.SellerId).PayoutItems.Add(l.Item);
            r.Message = $"Listing removed; {l.SellerName} can collect the item.";
        }
        r.State = State(ctx);
        ServerHost.Store.Audit(ctx.Name, $"market.cancel #{l.Id} seller={l.SellerName}");
        return r;
    }

    /// <summary>Claim everything a sale and a removal left behind.</summary>
    public static Response Collect(Ctx ctx)
    {
        ExpireOld();
        var d = ctx.Data;
        // With nothing pending, the reply still carries refreshed state so the client's view
        // catches up.
        if (d.PayoutCoins == 0 && d.PayoutItems.Count == 0)
            return Refresh(ServerHost.Fail("Nothing to collect."), ctx);
        var r = new Response { Ok = true };
        var coins = ServerHost.Coins(d.PayoutCoins);
        if (coins != null)
            r.Give.Add(coins);
        r.Give.AddRange(d.PayoutItems);
        // The message and audit read the totals before they are zeroed below.
        r.Message = $"Collected {d.PayoutCoins} coins and {d.PayoutItems.Count} returned items.";
        ServerHost.Store.Audit(ctx.Name, $"market.collect {d.PayoutCoins} coins, {d.PayoutItems.Count} items");
        // Clearing the payout list leaves the items in r.Give, since AddRange copied them into
        // that list.
        d.PayoutCoins = 0;
        d.PayoutItems.Clear();
        r.State = State(ctx);
        return r;
    }

    /// <summary>A listing nobody bought comes back to its seller as a payout, never lost.</summary>
    public static void ExpireOld()
    {
        var now = DateTime.UtcNow;
        // ToList takes a snapshot so listings can be removed from W.Listings without changing the
        // collection being enumerated.
        foreach (var l in W.Listings.Where(l => l.ExpiresUtc <= now).ToList())
        {
            W.Listings.Remove(l);
            ServerHost.Store.Player(l.SellerId).PayoutItems.Add(l.Item);
            ServerHost.Store.Audit("server", $"market.expire #{l.Id} seller={l.SellerName}");
        }
    }

    private static Response Refresh(Response r, Ctx ctx)
    {
        r.State = State(ctx);
        return r;
    }

    private static JObject State(Ctx ctx)
    {
        // Expiring here means every snapshot sent to a client has had expired listings moved to
        // payouts first.
        ExpireOld();
        var now = DateTime.UtcNow;
        var st = new MarketState
        {
            PayoutCoins = ctx.Data.PayoutCoins, PayoutItems = ctx.Data.PayoutItems.Count,
            BankCoins = ctx.Data.BankCoins,
            SaleTaxPercent = S.SaleTaxPercent, ListingFeePercent = S.ListingFeePercent,
            Listings = W.Listings.OrderByDescending(l => l.ListedUtc).Select(l => new ListingView
            {
                Id = l.Id, SellerName = l.SellerName, Mine = l.SellerId == ctx.PlayerId, Item = l.Item, Price = l.Price,
                HoursLeft = Math.Max(0, (l.ExpiresUtc - now).TotalHours)
            }).ToList()
        };
        // Listings are ordered newest first, and HoursLeft is clamped at 0.
        return JObject.FromObject(st);
    }
}

/// <summary>How a coins-on-hand or a bank balance is charged, in one place for every service that takes money.</summary>
internal static class Payment
{
    /// <summary>
    /// Returns true once the price is taken, with change or refunds added to ok.Give; returns false
    /// with fail holding a response that returns all PaidCoins.
    /// </summary>
    public static bool Charge(Ctx ctx, PaidRequest req, int price, Response ok, out Response fail)
    {
        fail = null;
        // A price of 0 or less charges nothing and returns everything pre-paid.
        if (price <= 0) // free service: nothing is charged and anything pre-paid comes back
        {
            Refund(ok, req.PaidCoins);
            return true;
        }
        if (req.FromBank)
        {
            if (!ServerHost.Settings.Bank.Enabled)
            {
                fail = ServerHost.Fail("The bank is closed on this server.", ServerHost.Coins(req.PaidCoins));
                return false;
            }
            // Interest is applied before the balance is compared and debited.
            BankService.ApplyInterest(ctx.Data);
            if (ctx.Data.BankCoins < price)
            {
                fail = ServerHost.Fail($"You need {price} coins in the bank, you have {ctx.Data.BankCoins}.", ServerHost.Coins(req.PaidCoins));
                return false;
            }
            ctx.Data.BankCoins -= price;
            // When paying from the bank, all coins brought in hand go back.
            Refund(ok, req.PaidCoins);
            return true;
        }
        if (req.PaidCoins < price)
        {
            fail = ServerHost.Fail($"That costs {price} coins.", ServerHost.Coins(req.PaidCoins));
            return false;
        }
        // Paying 300 in hand for a price of 250 gives 50 back.
        Refund(ok, req.PaidCoins - price);
        return true;
    }

    private static void Refund(Response r, int coins)
    {
        // Coins can return null, and a null result adds nothing.
        var c = ServerHost.Coins(coins);
        if (c != null)
            r.Give.Add(c);
    }
}
