/*
 * Builds the panel rows for the two NPC roles that need more than a plain list: the leaderboard
 * and transmog. OnOpen runs when a panel opens. It drops the cached board and any typed looks, and
 * for a leaderboard it sends leaderboard.get, whose reply fills the cache and refreshes the panel.
 * Tabs names the tabs and Rows fills the chosen tab by role, so leaderboard rows show a
 * placeholder until that reply lands. Transmog rows keep typed text in Typed until an Apply button
 * reads it.
 */
using System.Collections.Generic;
using System.Linq;
using SolnoNia.Client;
using SolnoNia.Shared;

namespace SolnoNia.UI
{
    /// <summary>The views that aren't simple lists: the leaderboard board and the
    /// transmog workbench.</summary>
    internal static class WorldViews
    {
        /// <summary>prefab → the look typed for it.</summary>
        private static readonly Dictionary<string, string> Typed = new Dictionary<string, string>();
        /// <summary>
        /// Null until the leaderboard reply arrives, and reset on every open so an earlier board is
        /// not shown while the new one is fetched.
        /// </summary>
        private static LeaderboardView _board;

        public static void OnOpen(NpcProfile p)
        {
            _board = null;
            Typed.Clear();
            if (p.Role != NpcRoles.Leaderboard) return;
            ClientState.Send("leaderboard.get", null, r =>
            {
                if (r.State != null) _board = r.State.ToObject<LeaderboardView>();
                if (!string.IsNullOrEmpty(r.Message)) ClientState.Notify(r.Message);
                NpcPanel.Refresh();
            });
        }

        /// <summary>
        /// With no config or no categories there is one "Leaderboard" tab. Otherwise each category
        /// is capitalized, so "kills" becomes "Kills". Roles other than these two get null.
        /// </summary>
        public static string[] Tabs(NpcProfile p) => p.Role switch
        {
            NpcRoles.Leaderboard => (ClientState.Config?.Settings.Leaderboard.Categories ?? new List<string>())
                    .Count == 0 ? new[] { "Leaderboard" }
                : ClientState.Config.Settings.Leaderboard.Categories
                    .Select(c => char.ToUpper(c[0]) + c.Substring(1)).ToArray(),
            NpcRoles.Transmog => new[] { "Looks" },
            _ => null,
        };

        public static void Rows(NpcProfile p, int tab, List<Row> rows,
                                System.Action<int, System.Action<int, bool>> pay)
        {
            switch (p.Role)
            {
                case NpcRoles.Leaderboard: Leaderboard(tab, rows); break;
                case NpcRoles.Transmog: Transmog(rows, pay); break;
            }
        }

        private static void Leaderboard(int tab, List<Row> rows)
        {
            if (_board == null)
            {
                rows.Add(new Row { Label = "Fetching the board..." });
                return;
            }
            // A tab index outside the board's categories adds no rows at all.
            if (tab < 0 || tab >= _board.Categories.Count) return;
            var c = _board.Categories[tab];
            rows.Add(new Row
            {
                Header = true,
                Label = c.Name + (string.IsNullOrEmpty(_board.NextResetUtc)
                    ? "" : $"   (resets {_board.NextResetUtc} UTC)"),
            });
            // Ranks follow entry order: entries A 12 and B 9 give "1. A 12" and "2. B 9".
            var rank = 1;
            foreach (var e in c.Entries)
                rows.Add(new Row { Label = $"   {rank++}.  {e.Name}   {e.Value}" });
            if (c.Entries.Count == 0) rows.Add(new Row { Label = "   Nobody yet." });
        }

        /// <summary>Your worn gear, each with a field for the look it should take.
        /// The prefab still does everything; only how it *looks* has changed.</summary>
        private static void Transmog(List<Row> rows,
                                     System.Action<int, System.Action<int, bool>> pay)
        {
            var player = Player.m_localPlayer;
            // With no config loaded, the price shown and paid is 0.
            var cost = ClientState.Config?.Settings.Transmog.Cost ?? 0;

            rows.Add(new Row
            {
                Header = true,
                Label = $"Type another item's prefab name next to a piece of "
                      + $"equipped gear, then Apply ({cost} coins). "
                      + "Same slot type only.",
            });
            // The instructions header is added first, so it shows even before a local player
            // exists.
            if (player == null) return;

            var worn = new[]
            {
                player.m_helmetItem, player.m_chestItem, player.m_legItem,
                player.m_shoulderItem, player.m_rightItem, player.m_leftItem,
            };
            var any = false;
            foreach (var item in worn)
            {
                if (item == null) continue;
                any = true;
                // Typed text is keyed by this prefab, so two worn pieces of the same prefab share
                // one field.
                var prefab = InventoryHelper.PrefabName(item);
                var look = TransmogClient.LookOf(item);

                rows.Add(new Row
                {
                    Icon = item.GetIcon(),
                    Label = Localization.instance.Localize(item.m_shared.m_name)
                            + (look == null ? ""
                                : "  (looks like " + InventoryHelper.DisplayName(look) + ")"),
                    ButtonText = look == null ? null : "Clear look",
                    OnClick = look == null ? (System.Action<int>)null : _ =>
                    {
                        // Clearing changes the look locally and refreshes, with no request and no
                        // charge.
                        TransmogClient.SetLook(item, null);
                        NpcPanel.Refresh();
                    },
                });
                rows.Add(new Row
                {
                    Label = "   look prefab",
                    OnText = t => Typed[prefab] = t,
                });
                rows.Add(new Row
                {
                    Label = "   apply the typed look",
                    ButtonText = "Apply",
                    OnClick = _ =>
                    {
                        Typed.TryGetValue(prefab, out var typed);
                        typed = (typed ?? "").Trim();
                        // Validate returns a message to show when the look is refused, or null to
                        // go ahead. A refusal stops here, before any payment.
                        var refusal = TransmogClient.Validate(item, typed);
                        if (refusal != null) { ClientState.Notify(refusal); return; }
                        // pay is handed the cost and calls back with the coins paid and whether
                        // they came from the bank. The look is applied locally only once the
                        // server replies Ok.
                        pay(cost, (paid, bank) => ClientState.Send(
                            "transmog.apply",
                            new TransmogRequest
                            { Item = prefab, Look = typed, PaidCoins = paid, FromBank = bank },
                            r =>
                            {
                                ClientState.Notify(r.Message);
                                if (r.Ok) TransmogClient.SetLook(item, typed);
                                NpcPanel.Refresh();
                            }));
                    },
                });
            }
            if (!any) rows.Add(new Row { Label = "Equip the gear you want to change first." });
        }
    }
}
