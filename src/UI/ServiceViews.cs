/*
 * Builds what a service NPC shows in the dialogue window, chosen by the profile's role string:
 * Tabs supplies the tab titles and Rows fills a caller-owned row list for the selected tab by
 * handing off to one builder per role. Roles other than gambler, buffer, info and feedback get no
 * tabs and no rows. Paid actions first call the supplied pay callback with the price; only its
 * continuation, given the coins paid and whether they came from the bank, sends the request.
 * Gambler and buffer replies go through Refresh, which shows any message and redraws the NPC
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Extensions;
using UnityEngine;
using SolnoNia.Client;
using SolnoNia.Shared;

namespace SolnoNia.UI
{
    /// <summary>
    /// What a service NPC shows in the dialogue window, by the role the admin gave it — filled in
    /// after opening, the same way the shop is, so the window appears at once.
    ///
    /// Every number below is advice: the client can't know the lock, the stock or the daily cap, so
    /// the server says yes or no when the buy or the roll actually happens.
    /// </summary>
    internal static class ServiceViews
    {
        /// <summary>Column titles for the window's tabs; null for a role with no tabs.</summary>
        public static string[] Tabs(NpcProfile p)
        {
            switch (p.Role)
            {
                case "gambler": return new[] { "Roll" };
                case "buffer": return new[] { "Blessings" };
                case "info":
                    // One tab per page when the admin has set some; "Info" otherwise, so the window
                    // still shows what to do rather than nothing.
                    return p.Pages.Count == 0 ? new[] { "Info" } : p.Pages.Select(Title).ToArray();
                case "feedback": return new[] { "Feedback" };
                default: return null; // other roles keep no tabs
            }
        }

        /// <summary>
        /// Only the info role reads tab; the other builders render the same rows whatever tab is
        /// selected.
        /// </summary>
        public static void Rows(NpcProfile p, int tab, List<Row> rows, Action<int, bool, Action<int, bool>> pay)
        {
            switch (p.Role)
            {
                case "gambler": Gambler(p, rows, pay); break;
                case "buffer": Buffer(p, rows, pay); break;
                case "info": Info(p, tab, rows); break;
                case "feedback": Feedback(rows); break;
            }
        }

        /// <summary>
        /// An empty message shows nothing, but the panel is redrawn either way.
        /// </summary>
        private static void Refresh(Response r)
        {
            if (!string.IsNullOrEmpty(r.Message)) ClientState.Notify(r.Message);
            NpcPanel.Refresh();
        }

        // ----- Gambler -----

        private static void Gambler(NpcProfile p, List<Row> rows, Action<int, bool, Action<int, bool>> pay)
        {
            var t = p.Gambler;
            // Entries without an item or with a non-positive weight are dropped, so whenever any
            // prize is listed the total used for percentages is positive.
            var prizes = t.Loot.Where(l => !string.IsNullOrEmpty(l.Item) && l.Weight > 0).ToList();
            var total = prizes.Sum(l => l.Weight);

            // The daily limit is mentioned only when it is above zero.
            rows.Add(new Row
            {
                Header = true,
                Label = $"One roll costs {t.Price} coins" + (t.DailyLimit > 0 ? $"  ·  {t.DailyLimit} rolls a day" : ""),
                ButtonText = "Roll",
                // Ask how to pay first.
                OnClick = _ => pay(t.Price, false, (paid, bank) => ClientState.Send("gambler.roll",
                    new GamblerRollRequest { ProfileId = p.Id, PaidCoins = paid, FromBank = bank }, Refresh)),
            });

            // Listed from heaviest weight down, each showing its weight as a share of the kept
            // total.
            foreach (var e in prizes.OrderByDescending(l => l.Weight))
            {
                rows.Add(new Row
                {
                    Icon = InventoryHelper.Icon(e.Item),
                    Label = $"{e.Amount}x {InventoryHelper.DisplayName(e.Item)}" +
                            (e.Quality > 1 ? $" ★{e.Quality}" : "") +
                            $"   {e.Weight / total * 100f:0.#}%",
                });
            }
            if (prizes.Count == 0) rows.Add(new Row { Label = "The prize table is empty." });
        }

        // ----- Buffer -----

        private static void Buffer(NpcProfile p, List<Row> rows, Action<int, bool, Action<int, bool>> pay)
        {
            var cfg = ClientState.Config;
            for (int i = 0; i < p.Buffs.Count; i++)
            {
                var o = p.Buffs[i];
                // A per-iteration copy so each button's closure sends its own row's index rather
                // than the loop variable.
                var index = i;
                var def = cfg.GetBuff(o.Buff);
                // A row is locked when it names a required global key and either no ZoneSystem
                // exists yet or that key is not set; locked rows get no button or click handler.
                var locked = !string.IsNullOrWhiteSpace(o.Requires) &&
                             (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(o.Requires.Trim()));
                var name = def?.Name ?? o.Buff;
                // Durations of an hour or more show in hours, else whole minutes: 5400 seconds
                // gives "1.5 h", 900 gives "15 min".
                var dur = o.Seconds >= 3600 ? $"{o.Seconds / 3600f:0.#} h" : $"{o.Seconds / 60f:0} min";

                rows.Add(new Row
                {
                    Icon = def != null ? InventoryHelper.Icon(def.Icon) : null,
                    Label = $"{name} — {dur} — {(o.Price > 0 ? o.Price + " coins" : "free")}" + (locked ? "  (locked)" : ""),
                    ButtonText = locked ? null : "Bless me",
                    OnClick = locked ? null : (Action<int>)(_ => pay(o.Price, false, (paid, bank) => ClientState.Send("buffer.buy",
                        new BufferBuyRequest { ProfileId = p.Id, Index = index, PaidCoins = paid, FromBank = bank }, Refresh))),
                });
                if (def != null && !string.IsNullOrEmpty(def.Description))
                    rows.Add(new Row { Label = "   " + def.Description });
            }
            if (p.Buffs.Count == 0) rows.Add(new Row { Label = "No blessings on offer." });
        }

        // ----- Info -----

        private static void Info(NpcProfile p, int tab, List<Row> rows)
        {
            var pages = ClientState.Config?.InfoPages ?? new Dictionary<string, string>();
            // A missing or out-of-range tab falls back to a hint instead of indexing past the page
            // list.
            if (p.Pages.Count == 0 || tab < 0 || tab >= p.Pages.Count)
            {
                rows.Add(new Row { Label = "This NPC has no pages set. Add 'pages: [name]' to its profile and info/name.md on the server." });
                return;
            }

            var name = p.Pages[tab];
            // Page names match case-insensitively; when none matches, FirstOrDefault returns a
            // default pair whose Value is null, which the next check catches.
            var text = pages.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            if (string.IsNullOrEmpty(text))
            {
                rows.Add(new Row { Label = $"Page '{name}' wasn't found in the server's info folder." });
                return;
            }

            // One row per line keeps the scroll list the renderer everything else uses; blank lines
            // survive so paragraphs read as paragraphs. A leading '#' marks a heading.
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                var line = raw.TrimEnd();
                // A blank line becomes an empty row so paragraph breaks stay visible.
                if (line.Length == 0) { rows.Add(new Row { Label = "" }); continue; }
                var heading = line.StartsWith("#");
                // Every leading '#' is stripped, so "## Rules" becomes a heading row reading
                // "Rules".
                if (heading) line = line.TrimStart('#').Trim();
                foreach (var wrapped in Wrap(line, 95))
                    rows.Add(new Row { Label = wrapped, Header = heading });
            }
        }

        // ----- Feedback -----

        private static void Feedback(List<Row> rows)
        {
            var categories = ClientState.Config?.Settings.Feedback.Categories ?? new List<string> { "Bug", "Player report", "Idea" };
            rows.Add(new Row { Header = true, Label = "Tell the admins what happened. Type below, then pick a category to send." });

            // The text field's callback and every Send closure share this one variable, so
            // whichever category is sent uses the latest typed text.
            var text = "";
            rows.Add(new Row { Label = "Your message", OnText = t => text = t });

            foreach (var c in categories)
            {
                rows.Add(new Row
                {
                    Label = "Send as: " + c,
                    ButtonText = "Send",
                    OnClick = _ =>
                    {
                        // Without a local player the report carries the origin as its position.
                        var pos = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
                        ClientState.Send("feedback.submit", new FeedbackRequest
                        {
                            Category = c, Text = text, X = pos.x, Z = pos.z,
                        }, r =>
                        {
                            ClientState.Notify(r.Message);
                            if (r.Ok) NpcPanel.Close();   // the worry is off your chest — put the window away
                        });
                    },
                });
            }
        }

        // ----- formatting -----

        private static string Title(string page) =>
            string.IsNullOrEmpty(page) ? "Info" :
            char.ToUpper(page[0]) + page.Substring(1).Replace('_', ' ');

        /// <summary>
        /// Greedy word wrap: words are added until the next would pass width, then the line is
        /// emitted; with width 10, "aaaa bbbb cccc" yields "aaaa bbbb" and "cccc". A single word
        /// longer than width is emitted whole, not split.
        /// </summary>
        private static IEnumerable<string> Wrap(string line, int width)
        {
            if (line.Length <= width) { yield return line; yield break; }
            var words = line.Split(' ');
            var current = "";
            foreach (var w in words)
            {
                // The current.Length check stops an empty line from being emitted when the very
                // first word is already too long.
                if (current.Length + w.Length + 1 > width && current.Length > 0) { yield return current; current = ""; }
                current = current.Length == 0 ? w : current + " " + w;
            }
            if (current.Length > 0) yield return current;
        }
    }
}
