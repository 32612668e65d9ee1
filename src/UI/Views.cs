/*
 * Builds the tabs, status line and clickable rows of an NPC's panel from that NPC's role, and
 * turns clicks into server requests. OnOpen clears the cached market and bank state and, for
 * marketplace and banker NPCs, asks the server for fresh state. OnMarket and OnBank store that
 * reply and ask the panel to refresh, so the market and bank views show a loading or default state
 * until then. Roles without their own handling here go to WorldViews, ChroniclerView or
 * ServiceViews. Coin-costing actions go through Pay, and coins or items the player hands over are
 * taken from the inventory before the request is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoNia.Client;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.UI;

/// <summary>
/// All state lives in two static fields, so only one NPC's market or bank data is held at a time.
/// </summary>
internal static class Views
{
    // Last state received from the server, kept between refreshes.
    private static MarketState _market;
    /// <summary>
    /// Bank state from the latest bank reply; it stays null until one arrives, and the bank views
    /// and Status fall back to defaults meanwhile.
    /// </summary>
    private static BankStateView _bank;

    /// <summary>
    /// Both caches are cleared first so the previous NPC's data never shows. Only marketplace and
    /// banker NPCs fetch state here, while WorldViews.OnOpen runs for every role.
    /// </summary>
    public static void OnOpen(NpcProfile p)
    {
        _market = null;
        _bank = null;
        if (p.Role == "marketplace") ClientState.Send("market.browse", null, OnMarket);
        if (p.Role == "banker") ClientState.Send("bank.state", null, OnBank);
        WorldViews.OnOpen(p);
        if (p.Role == "chronicler") ChroniclerView.OnOpen();
    }

    /// <summary>
    /// A tab's position in this array is the tab index that Rows later receives. For other roles
    /// ServiceViews is asked first, then WorldViews, and "Talk" is used only when both return null.
    /// </summary>
    public static string[] Tabs(NpcProfile p) => p.Role switch
    {
        "marketplace" => new[] { "Browse", "Sell", "My listings" },
        "trader" => new[] { "Buy", "Sell" },
        "banker" => new[] { "Coins", "Vault" },
        "teleporter" => new[] { "Destinations" },
        "quest" => new[] { "Quests", "In progress" },
        "chronicler" => ChroniclerView.Tabs(),
        _ => ServiceViews.Tabs(p) ?? WorldViews.Tabs(p) ?? new[] { "Talk" },
    };

    // Does taking an action here take coins — and so is "pay from bank" relevant? The services do,
    // the others (banker, leaderboard...) don't.
    public static bool UsesPayment(NpcProfile p) =>
        p.Role is "marketplace" or "trader" or "teleporter" or "gambler" or "buffer" or "transmog" or "chronicler";

    /// <summary>
    /// Quest givers show the journal count. Every other role shows carried coins plus any known
    /// bank balance, for example "You carry 40 coins · Bank: 250 coins" when only the market state
    /// has reported a balance of 250.
    /// </summary>
    public static string Status(NpcProfile p)
    {
        if (p.Role == "quest")
            return $"Journal: {QuestClient.State.Active.Count}/{QuestClient.State.MaxActive} quests";

        var text = $"You carry {InventoryHelper.CountCoins()} coins";
        // The bank reply's figure wins over the market's; while neither supplies one the bank part
        // is left out.
        int? bank = _bank?.Coins ?? _market?.BankCoins;
        if (bank != null) text += $"  ·  Bank: {bank.Value} coins";
        if (p.Role == "marketplace" && _market != null) text += $"  ·  Sale tax {_market.SaleTaxPercent:0.#}%";
        return text;
    }

    /// <summary>
    /// Tab 0 picks the first view; for trader, banker and quest any other index picks the second,
    /// and for the marketplace anything above 1 shows the player's own listings.
    /// </summary>
    public static void Rows(NpcProfile p, int tab, List<Row> rows)
    {
        switch (p.Role)
        {
            case "marketplace":
                if (tab == 0) MarketBrowse(rows);
                else if (tab == 1) MarketSell(rows);
                else MarketMine(rows);
                break;
            case "trader":
                if (tab == 0) TraderBuy(p, rows); else TraderSell(p, rows);
                break;
            case "banker":
                if (tab == 0) BankCoins(rows); else BankVault(rows);
                break;
            case "teleporter":
                Teleports(p, rows);
                break;
            case "quest":
                if (tab == 0) QuestsAvailable(p, rows); else QuestsActive(p, rows);
                break;
            case "leaderboard" or "transmog":
                WorldViews.Rows(p, tab, rows, Pay);
                break;
            case "chronicler":
                ChroniclerView.Rows(tab, rows, Pay);
                break;
            default:
                // ServiceViews passes a three-argument callback; its middle argument is dropped,
                // and price and send go straight to Pay.
                ServiceViews.Rows(p, tab, rows, (price, _, send) => Pay(price, send));
                break;
        }
    }

    // ---------------- Quests

    private static void QuestsAvailable(NpcProfile p, List<Row> rows)
    {
        // Lists this NPC's quests with their steps and rewards, and shows the reason instead of an
        // Accept button when a quest can't be taken.
        var cfg = ClientState.Config;
        var state = QuestClient.State;
        var ctx = QuestClient.Conditions();

        // This row is a header too, so the emptiness check at the end skips it by its button text.
        if (ClientState.IsLocalAdmin)
            rows.Add(new Row
            {
                Header = true,
                Label = "Admin: make or edit this NPC's quests",
                ButtonText = "Quest Designer",
                OnClick = _ => QuestDesigner.Open(null),
            });

        // The giver is matched to the NPC id ignoring case.
        foreach (var q in cfg.Quests.Where(q => string.Equals(q.Giver, p.Id, StringComparison.OrdinalIgnoreCase)))
        {
            if (state.IsActive(q.Id)) continue; // shown under "In progress"
            // A null reason means the quest can be accepted; any other reason is appended to the
            // name and the row gets no button.
            var why = QuestRules.Availability(q, state, ctx.HasKey, DateTime.UtcNow);
            // These two reasons are matched by exact text, so hidden quests depend on QuestRules
            // keeping this wording.
            if (why == "Already completed." || why == "Not unlocked yet.") continue;

            rows.Add(new Row
            {
                Header = true,
                Label = q.Name + (why != null ? $"  ({why})" : ""),
                ButtonText = why == null ? "Accept" : null,
                OnClick = why == null ? _ => ClientState.Send("quest.accept",
                    new QuestAcceptRequest { QuestId = q.Id, ProfileId = p.Id }, OnQuest) : null,
            });
            if (!string.IsNullOrEmpty(q.Description))
                rows.Add(new Row { Label = "   " + q.Description });
            foreach (var step in q.Steps)
                rows.Add(new Row { Label = "   • " + QuestRules.Describe(step) });
            var reward = RewardText(q.Rewards);
            // RewardText returns an empty string when there is nothing to list, and the row is
            // then skipped.
            if (reward.Length > 0)
                rows.Add(new Row { Label = "   Reward: " + reward });
        }

        // If nothing but the admin row was added, a placeholder line is shown instead.
        if (!rows.Any(r => r.Header && r.ButtonText != "Quest Designer"))
            rows.Add(new Row { Label = "Nothing to offer right now." });
    }

    /// <summary>
    /// Shows each active quest with its step progress and one button that turns the quest in when
    /// ready and abandons it otherwise.
    /// </summary>
    private static void QuestsActive(NpcProfile p, List<Row> rows)
    {
        foreach (var active in QuestClient.State.Active)
        {
            // A quest with no turn-in NPC counts as handed in here.
            bool here = string.IsNullOrEmpty(active.TurnIn) || string.Equals(active.TurnIn, p.Id, StringComparison.OrdinalIgnoreCase);
            // A quest meant for another NPC is never ready here, so its only button is Abandon.
            bool ready = here && QuestClient.CanTurnIn(active);

            rows.Add(new Row
            {
                Header = true,
                Label = active.Name + (here ? "" : "  (hand in elsewhere)"),
                ButtonText = ready ? "Turn in" : "Abandon",
                OnClick = _ =>
                {
                    if (ready)
                        QuestClient.TurnIn(active, p.Id, OnQuest);
                    else
                        ClientState.Send("quest.abandon", new QuestIdRequest { QuestId = active.Id }, OnQuest);
                },
            });

            foreach (var s in active.Steps)
            {
                // Live steps use the progress the server reported; other steps count the inventory
                // now and cap the count at Need, so carrying 14 toward a need of 10 shows "✓ ...
                // 10/10".
                int have = QuestStepTypes.IsLive(s.Type) ? s.Have
                    : Mathf.Min(s.Need, InventoryHelper.Count(s.Target));
                rows.Add(new Row { Label = $"   {(have >= s.Need ? "✓" : "•")} {s.Text}   {have}/{s.Need}" });
            }
        }

        // This relies on the list arriving empty, so the placeholder shows only when no quest rows
        // were added.
        if (rows.Count == 0)
            rows.Add(new Row { Label = "No quests in progress." });
    }

    /// <summary>
    /// Shared by accept, turn-in and abandon: shows any message, then refreshes so the lists are
    /// rebuilt.
    /// </summary>
    private static void OnQuest(Response r)
    {
        if (!string.IsNullOrEmpty(r.Message)) ClientState.Notify(r.Message);
        NpcPanel.Refresh();
    }

    /// <summary>
    /// Joins the reward parts with commas, for example "3x Bread, 50 coins (to bank)". A skill
    /// shows only when it has positive experience, and the amount of experience itself is not
    /// shown.
    /// </summary>
    private static string RewardText(QuestRewards rw)
    {
        var parts = new List<string>();
        foreach (var it in rw.Items) parts.Add($"{it.Amount}x {InventoryHelper.DisplayName(it.Item)}");
        if (rw.Coins > 0) parts.Add($"{rw.Coins} coins" + (rw.CoinsToBank ? " (to bank)" : ""));
        if (!string.IsNullOrEmpty(rw.Skill) && rw.SkillXp > 0) parts.Add($"{rw.Skill} experience");
        if (!string.IsNullOrEmpty(rw.Buff)) parts.Add(rw.Buff);
        return string.Join(", ", parts);
    }

    // ---------------- Market

    private static void OnMarket(Response r)
    {
        // Cached state is replaced only when the reply carries state, so a message-only reply
        // keeps the current listings.
        if (r.State != null) _market = r.State.ToObject<MarketState>();
        if (!string.IsNullOrEmpty(r.Message)) ClientState.Notify(r.Message);
        NpcPanel.Refresh();
    }

    private static void PayoutRow(List<Row> rows)
    {
        // The collect row appears only when coins or returned items are waiting.
        if (_market == null || (_market.PayoutCoins == 0 && _market.PayoutItems == 0)) return;

        rows.Add(new Row
        {
            Header = true,
            Label = $"Waiting for you: {_market.PayoutCoins} coins, {_market.PayoutItems} returned item(s)",
            ButtonText = "Collect",
            OnClick = _ => ClientState.Send("market.collect", null, OnMarket),
        });
    }

    private static void MarketBrowse(List<Row> rows)
    {
        // Until OnMarket fills the cache, a loading line is shown.
        if (_market == null) { rows.Add(new Row { Label = "Loading listings..." }); return; }
        PayoutRow(rows);

        foreach (var listing in _market.Listings)
        {
            rows.Add(new Row
            {
                Icon = InventoryHelper.Icon(listing.Item.Prefab),
                Label = $"{ItemLabel(listing.Item)} — {listing.Price} coins · {listing.SellerName} · {TimeLeft(listing.HoursLeft)}",
                ButtonText = listing.Mine ? "Cancel" : "Buy",
                OnClick = _ =>
                {
                    // The player's own listings get Cancel instead of Buy.
                    if (listing.Mine)
                    {
                        ClientState.Send("market.cancel", new MarketIdRequest { ListingId = listing.Id }, OnMarket);
                        return;
                    }
                    // The listing's price goes with the request along with what Pay actually took,
                    // which is 0 when paying from the bank.
                    Pay(listing.Price, (paid, bank) => ClientState.Send("market.buy",
                        new MarketBuyRequest { ListingId = listing.Id, Price = listing.Price, PaidCoins = paid, FromBank = bank }, OnMarket));
                },
            });
        }
    }

    private static void MarketSell(List<Row> rows)
    {
        // Built from the config rather than the market state, so this tab works before the browse
        // reply arrives.
        var market = ClientState.Config.Settings.Marketplace;
        float feePct = market.ListingFeePercent;
        rows.Add(new Row { Header = true, Label = $"Type a price and press List. Fee {feePct:0.#}% now, tax {market.SaleTaxPercent:0.#}% when it sells." });

        var player = Player.m_localPlayer;
        var inventory = player?.GetInventory();
        // With no local player only the header row is shown.
        if (inventory == null) return;
        string currency = InventoryHelper.Currency;

        // Equipped items are left out. The sorted list is materialised before the rows are built.
        foreach (var item in inventory.GetAllItems().Where(i => !i.m_equipped)
                     .OrderBy(i => i.m_shared.m_name).ToList())
        {
            // The currency item itself can't be listed.
            if (string.Equals(InventoryHelper.PrefabName(item), currency, StringComparison.OrdinalIgnoreCase)) continue;
            rows.Add(new Row
            {
                Icon = item.GetIcon(),
                Label = ItemLabel(InventoryHelper.ToRecord(item)),
                InputPlaceholder = "price",
                ButtonText = "List",
                OnClick = price =>
                {
                    if (price < 1) { ClientState.Notify("Type a price first."); return; }
                    // The fee is rounded up: a price of 150 at 2.5% gives 3.75, charged as 4, and
                    // a price of 1 at any positive rate costs 1.
                    int fee = (int)Math.Ceiling(price * feePct / 100f);
                    // The fee is taken before the item, and it is handed back if the item turns
                    // out to be gone.
                    if (!InventoryHelper.TakeCoins(fee))
                    {
                        ClientState.Notify($"Listing costs a {fee} coin fee.");
                        return;
                    }
                    // Takes the whole stack shown in the row; null means it has left the inventory
                    // since the row was built.
                    var taken = InventoryHelper.TakeStack(item);
                    if (taken == null)
                    {
                        InventoryHelper.Give(ItemRecord.Plain(currency, fee));
                        ClientState.Notify("That item is no longer in your inventory.");
                        NpcPanel.Refresh();
                        return;
                    }
                    ClientState.Send("market.list",
                        new MarketListRequest { Item = taken, Price = price, PaidFee = fee }, OnMarket);
                },
            });
        }
    }

    private static void MarketMine(List<Row> rows)
    {
        if (_market == null) { rows.Add(new Row { Label = "Loading listings..." }); return; }
        PayoutRow(rows);

        foreach (var listing in _market.Listings.Where(x => x.Mine))
        {
            // The id is copied so the click handler sends this listing's id.
            var id = listing.Id;
            rows.Add(new Row
            {
                Icon = InventoryHelper.Icon(listing.Item.Prefab),
                Label = $"{ItemLabel(listing.Item)} — {listing.Price} coins · {TimeLeft(listing.HoursLeft)}",
                ButtonText = "Cancel",
                OnClick = _ => ClientState.Send("market.cancel", new MarketIdRequest { ListingId = id }, OnMarket),
            });
        }
    }

    // ---------------- Traders

    private static void OnTrade(Response r)
    {
        if (!string.IsNullOrEmpty(r.Message)) ClientState.Notify(r.Message);
        NpcPanel.Refresh();
    }

    /// <summary>
    /// Rows for what the NPC sells. The entry index sent is the position in the full stock list, so
    /// skipped entries don't shift it.
    /// </summary>
    private static void TraderBuy(NpcProfile p, List<Row> rows)
    {
        for (int i = 0; i < p.Stock.Count; i++)
        {
            var entry = p.Stock[i];
            // A Sell price of zero or less means the NPC doesn't sell this entry.
            if (entry.Sell <= 0) continue;
            // The loop variable is shared by all closures in a for loop, so each row needs its own
            // copy.
            int index = i;
            // Locked entries are still listed but get no button.
            bool locked = !HasKey(entry.Requires);
            rows.Add(new Row
            {
                Icon = InventoryHelper.Icon(entry.Item),
                Label = $"{entry.Amount}x {InventoryHelper.DisplayName(entry.Item)} — {entry.Sell} coins" + (locked ? "  (locked)" : ""),
                ButtonText = locked ? null : "Buy",
                OnClick = locked ? (Action<int>)null : _ => Pay(entry.Sell, (paid, bank) =>
                    ClientState.Send("trade.buy", new TradeBuyRequest
                    { ProfileId = p.Id, Entry = index, PaidCoins = paid, FromBank = bank }, OnTrade)),
            });
        }
    }

    /// <summary>
    /// Rows for what the NPC buys: Buy coins for each lot of Amount items.
    /// </summary>
    private static void TraderSell(NpcProfile p, List<Row> rows)
    {
        for (int i = 0; i < p.Stock.Count; i++)
        {
            var entry = p.Stock[i];
            if (entry.Buy <= 0) continue;
            int index = i;

            // Sold in lots: someone with forty drinks shouldn't need forty separate trades.
            int carried = InventoryHelper.Count(entry.Item);
            rows.Add(new Row
            {
                Icon = InventoryHelper.Icon(entry.Item),
                Label = $"{entry.Amount}x {InventoryHelper.DisplayName(entry.Item)} → {entry.Buy} coins  (you have {carried})",
                InputPlaceholder = "lots",
                InputDefault = 1,
                ButtonText = "Sell",
                OnClick = lots =>
                {
                    // An empty or zero entry sells one lot.
                    lots = Math.Max(1, lots);
                    // For example, 8 lots of an entry with Amount 5 need 40 items.
                    int needed = lots * entry.Amount;
                    if (InventoryHelper.Count(entry.Item) < needed)
                    {
                        ClientState.Notify($"You need {needed} for that.");
                        return;
                    }
                    // The request reports the count actually taken rather than the count asked
                    // for.
                    int taken = InventoryHelper.Take(entry.Item, needed);
                    ClientState.Send("trade.sell", new TradeSellRequest
                    { ProfileId = p.Id, Entry = index, Given = ItemRecord.Plain(entry.Item, taken) }, OnTrade);
                },
            });
        }
    }

    // ---------------- Banker

    private static void OnBank(Response r)
    {
        if (r.State != null) _bank = r.State.ToObject<BankStateView>();
        if (!string.IsNullOrEmpty(r.Message)) ClientState.Notify(r.Message);
        NpcPanel.Refresh();
    }

    /// <summary>
    /// The deposit field defaults to every carried coin, and the coins are removed locally before
    /// the request is sent.
    /// </summary>
    private static void BankCoins(List<Row> rows)
    {
        int carried = InventoryHelper.CountCoins();
        rows.Add(new Row
        {
            Label = $"Deposit coins (you carry {carried})",
            InputPlaceholder = "amount",
            InputDefault = carried,
            ButtonText = "Deposit",
            OnClick = amount =>
            {
                if (amount < 1 || !InventoryHelper.TakeCoins(amount))
                {
                    ClientState.Notify("You don't carry that many coins.");
                    return;
                }
                ClientState.Send("bank.deposit", new BankDepositRequest { Coins = amount }, OnBank);
            },
        });

        // The fee shows as 0 until the bank state arrives.
        int fee = _bank?.WithdrawFee ?? 0;
        rows.Add(new Row
        {
            Label = fee > 0 ? $"Withdraw coins ({fee} coin fee)" : "Withdraw coins",
            InputPlaceholder = "amount",
            ButtonText = "Withdraw",
            OnClick = amount =>
            {
                // Any positive amount is sent as typed, with no local balance check.
                if (amount < 1) return;
                ClientState.Send("bank.withdraw", new BankWithdrawRequest { Coins = amount }, OnBank);
            },
        });
    }

    /// <summary>
    /// Lists each item the config allows in the vault, with store and take-out controls.
    /// </summary>
    private static void BankVault(List<Row> rows)
    {
        var bank = ClientState.Config.Settings.Bank;
        var vault = bank.VaultItems;
        // An empty vault list means this tab offers only a notice.
        if (vault.Count == 0)
        {
            rows.Add(new Row { Label = "This server's vault only holds coins." });
            return;
        }

        foreach (var item in vault)
        {
            string name = InventoryHelper.DisplayName(item);
            int stored = 0;
            // With no bank state the call is skipped and stored stays 0; a missing item also
            // leaves it at 0.
            _bank?.Items.TryGetValue(item, out stored);
            int carried = InventoryHelper.Count(item);

            rows.Add(new Row
            {
                Icon = InventoryHelper.Icon(item),
                Label = $"{name}: {stored} stored, {carried} carried",
                InputPlaceholder = "amount",
                InputDefault = carried,
                ButtonText = "Store",
                OnClick = amount =>
                {
                    // The amount is capped at what is carried, so typing 100 while carrying 30
                    // stores 30; nothing carried means nothing is sent.
                    int taken = InventoryHelper.Take(item, Math.Min(amount, InventoryHelper.Count(item)));
                    if (taken < 1) return;
                    ClientState.Send("bank.deposit", new BankDepositRequest
                    { Items = { ItemRecord.Plain(item, taken) } }, OnBank);
                },
            });
            // The take-out row appears only when the bank reports some of this item stored.
            if (stored > 0)
                rows.Add(new Row
                {
                    Label = $"   take {name} out",
                    InputPlaceholder = "amount",
                    InputDefault = stored,
                    ButtonText = "Take",
                    OnClick = amount =>
                    {
                        if (amount < 1) return;
                        ClientState.Send("bank.withdraw", new BankWithdrawRequest { Item = item, Amount = amount }, OnBank);
                    },
                });
        }
    }

    // ---------------- Teleporter

    private static void Teleports(NpcProfile p, List<Row> rows)
    {
        // Each destination is sent by its index in the profile's list, copied per row for the
        // click handler.
        for (int i = 0; i < p.Destinations.Count; i++)
        {
            var d = p.Destinations[i];
            int index = i;
            bool locked = !HasKey(d.Requires);

            rows.Add(new Row
            {
                Label = d.Name + " — " + (d.Cost > 0 ? d.Cost + " coins" : "free") + (locked ? "  (locked)" : ""),
                ButtonText = locked ? null : "Go",
                OnClick = locked ? (Action<int>)null : _ =>
                {
                    var player = Player.m_localPlayer;
                    if (player == null) return;
                    // Destinations that allow all items skip the game's teleportable check.
                    if (!d.AllowAllItems && !player.IsTeleportable(false))
                    {
                        ClientState.Notify("You carry items that can't be teleported.");
                        return;
                    }
                    // Free destinations still go through Pay with a price of 0. The panel closes
                    // only when the server reports success.
                    Pay(d.Cost, (paid, bank) => ClientState.Send("tp.go", new TeleportRequest
                    { ProfileId = p.Id, Destination = index, PaidCoins = paid, FromBank = bank },
                        r => { if (!string.IsNullOrEmpty(r.Message)) ClientState.Notify(r.Message); if (r.Ok) NpcPanel.Close(); }));
                },
            });
        }
    }

    // ---------------- Shared payment

    // Pays for an action: from the bank if the player asked for that, otherwise coins off the player.
    private static void Pay(int price, Action<int, bool> send)
    {
        // Paying from the bank needs both the player's choice and the bank enabled in settings;
        // otherwise carried coins are used even if the player chose the bank.
        if (NpcPanel.PayFromBank && ClientState.Config.Settings.Bank.Enabled)
        {
            // Nothing is paid locally, and the request is marked to be charged to the bank.
            send(0, true);
            return;
        }

        // Coins are removed before the request is sent, and on failure nothing is sent.
        if (!InventoryHelper.TakeCoins(price))
        {
            ClientState.Notify($"You need {price} coins. Carry more, or pay from the bank.");
            return;
        }
        send(price, false);
    }

    /// <summary>
    /// A blank key means unlocked. Otherwise the trimmed key must be a set world global key, and it
    /// counts as missing when there is no ZoneSystem.
    /// </summary>
    private static bool HasKey(string key)
        => string.IsNullOrWhiteSpace(key) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key.Trim()));

    /// <summary>
    /// Prefers the record's localised display name over the prefab's name. Quality is shown above 1
    /// and the stack count above 1, for example "3x Name ★2".
    /// </summary>
    private static string ItemLabel(ItemRecord r)
    {
        string name = !string.IsNullOrEmpty(r.DisplayName)
            ? Localization.instance.Localize(r.DisplayName)
            : InventoryHelper.DisplayName(r.Prefab);
        string quality = r.Quality > 1 ? $" ★{r.Quality}" : "";
        return r.Stack > 1 ? $"{r.Stack}x {name}{quality}" : name + quality;
    }

    /// <summary>
    /// From 48 hours on it shows whole days, so 72 gives "3d left"; below that it shows rounded
    /// hours, so 47.6 gives "48h left", and under 1 hour it shows "&lt;1h left".
    /// </summary>
    private static string TimeLeft(double hours)
        => hours >= 48 ? $"{hours / 24:0}d left" : hours >= 1 ? $"{hours:0}h left" : "<1h left";
}
