/*
 * Shows the chronicler's list of boss writs exactly as the server last described it, and sends
 * purchases back to the server. OnOpen clears the cached answer and asks with "writ.state".
 * OnState stores the reply, or the refusal message, and refreshes NpcPanel so Rows redraws from
 * it. Buy checks the item cost locally, hands the coin price to the caller's pay delegate, and
 * only inside that delegate's callback takes the items and sends "writ.buy". OnBuy asks again, so
 * what is shown is always the server's latest answer rather than a local guess.
 */
using System;
using System.Collections.Generic;
using SolnoNia.Client;
using SolnoNia.Shared;

namespace SolnoNia.UI
{
    /// <summary>The chronicler's window: each boss, who first defeated it, and the writ that
    /// hands over its key. The server decides what is buyable; this only shows its answer.</summary>
    internal static class ChroniclerView
    {
        /// <summary>
        /// Null means no answer yet, or a refusal; Rows then shows a single placeholder row instead
        /// of the list.
        /// </summary>
        private static WritStateView _state;
        private static string _refusal;

        /// <summary>
        /// Both fields are cleared before asking, so a list or refusal from an earlier opening is
        /// not shown while the new reply is on its way.
        /// </summary>
        public static void OnOpen()
        {
            _state = null;
            _refusal = null;
            Ask();
        }

        public static string[] Tabs() => new[] { "Writs" };

        private static void Ask() => ClientState.Send("writ.state", null, OnState);

        /// <summary>
        /// A reply carrying State replaces the list; a failed reply without State keeps its message
        /// as the refusal that Rows shows in place of the list. Any message is also shown as a
        /// notification, whichever case applies.
        /// </summary>
        private static void OnState(Response r)
        {
            if (r.State != null) _state = r.State.ToObject<WritStateView>();
            else if (!r.Ok) _refusal = r.Message;
            if (!string.IsNullOrEmpty(r.Message)) ClientState.Notify(r.Message);
            NpcPanel.Refresh();
        }

        /// <summary>
        /// There is only one tab, so tab is not looked at; the pay delegate is passed through to
        /// Buy for each buyable boss.
        /// </summary>
        public static void Rows(int tab, List<Row> rows, Action<int, Action<int, bool>> pay)
        {
            if (_state == null)
            {
                rows.Add(new Row { Label = _refusal ?? "Opening the chronicle..." });
                return;
            }

            rows.Add(new Row
            {
                Header = true,
                Label = "Once someone on this world has defeated a boss, its writ hands you that boss's key. Nothing else.",
            });

            foreach (var b in _state.Bosses)
            {
                // Blocked holds the server's reason a writ can't be bought; empty means buyable,
                // otherwise the reason is shown in parentheses and the row gets no button.
                bool buyable = string.IsNullOrEmpty(b.Blocked);
                rows.Add(new Row
                {
                    Header = true,
                    Icon = HasItemCost(b) ? InventoryHelper.Icon(b.Item) : null,
                    Label = $"{b.Name} — {Cost(b)}" + (buyable ? "" : $"  ({b.Blocked})"),
                    ButtonText = buyable ? "Buy" : null,
                    OnClick = buyable ? _ => Buy(b, pay) : (Action<int>)null,
                });
                rows.Add(new Row { Label = "   " + FirstDefeat(b) });
                rows.Add(new Row { Label = b.HaveKey ? "   ✓ Your character holds this key." : "   Your character doesn't hold this key yet." });
            }

            if (_state.Bosses.Count == 0)
                rows.Add(new Row { Label = "This server sells no writs." });
        }

        private static void Buy(BossView b, Action<int, Action<int, bool>> pay)
        {
            bool items = HasItemCost(b);
            // Checked before pay is called, so a player short of items is never charged coins:
            // with ItemAmount 3 and 2 in the inventory, this notifies and returns.
            if (items && InventoryHelper.Count(b.Item) < b.ItemAmount)
            {
                ClientState.Notify($"The writ also costs {b.ItemAmount}x {InventoryHelper.DisplayName(b.Item)}.");
                return;
            }

            pay(b.Price, (paid, bank) =>
            {
                var given = new List<ItemRecord>();
                if (items)
                {
                    // Only what Take reports as taken is listed as given; if it took nothing, no
                    // item record is sent.
                    int taken = InventoryHelper.Take(b.Item, b.ItemAmount);
                    if (taken > 0) given.Add(ItemRecord.Plain(b.Item, taken));
                }
                ClientState.Send("writ.buy", new WritBuyRequest
                { Key = b.Key, Given = given, PaidCoins = paid, FromBank = bank }, OnBuy);
            });
        }

        private static void OnBuy(Response r)
        {
            if (!string.IsNullOrEmpty(r.Message)) ClientState.Notify(r.Message);
            // The list is fetched again instead of being patched locally, so HaveKey and Blocked
            // come from the server.
            Ask();
        }

        private static bool HasItemCost(BossView b) => !string.IsNullOrEmpty(b.Item) && b.ItemAmount > 0;

        private static string Cost(BossView b)
        {
            var parts = new List<string>();
            if (b.Price > 0) parts.Add($"{b.Price} coins");
            if (HasItemCost(b)) parts.Add($"{b.ItemAmount}x {InventoryHelper.DisplayName(b.Item)}");
            // Price 500 with an item cost of 2 gives "500 coins + 2x <item name>"; no price and no
            // item cost gives "free".
            return parts.Count == 0 ? "free" : string.Join(" + ", parts);
        }

        private static string FirstDefeat(BossView b)
        {
            // An empty player list with a known first kill is shown as "someone unknown".
            if (b.FirstKillUtc == null) return "Not yet defeated on this world.";
            string who = b.FirstPlayers.Count > 0 ? string.Join(", ", b.FirstPlayers) : "someone unknown";
            return $"First defeated {b.FirstKillUtc.Value:yyyy-MM-dd HH:mm} UTC by {who}.";
        }
    }
}
