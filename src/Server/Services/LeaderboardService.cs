/*
 * Keeps per-player numeric stats, ranks them into leaderboard tables and runs a weekly reset with
 * coin rewards. Other services feed stats through Add and SetMax, and Get and View rank every
 * stored player in each configured category. Tick is called repeatedly; once seven days have
 * passed since the stored reset time, it pays the top entries of View's ranking and then clears
 * all stats. That reset time lives in the saved world data, which View also reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services
{
    internal static class LeaderboardService
    {
        /// <summary>
        /// Game time in seconds before which Tick returns at once, so the weekly check runs at most
        /// once every 60 seconds.
        /// </summary>
        private static float _nextTick;

        private static LeaderboardSettings S => ServerHost.Settings.Leaderboard;

        /// <summary>
        /// Display names for known category ids; an id not listed here keeps its configured text as
        /// its name.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "kills", "Kills" }, { "bosses", "Bosses slain" }, { "deaths", "Deaths" },
            { "quests", "Quests completed" }, { "sales", "Market sales (coins)" },
            { "explored", "Map explored %" }
        };

        /// <summary>Add to a named stat.</summary>
        public static void Add(PlayerData p, string stat, long delta)
        {
            if (p == null || delta == 0)
                return;
            // A missing stat reads as 0, so the first Add of 5 stores 5.
            p.Stats.TryGetValue(stat, out long current);
            p.Stats[stat] = current + delta;
        }

        public static void SetMax(PlayerData p, string stat, long value)
        {
            if (p == null)
                return;
            // Keeps the highest value seen: with 30 stored, 40 replaces it and 20 is ignored. A
            // missing stat counts as 0, so only positive values get stored.
            p.Stats.TryGetValue(stat, out long current);
            if (value > current)
                p.Stats[stat] = value;
        }

        public static Response Get(Ctx ctx)
        {
            if (!S.Enabled)
                return ServerHost.Fail("The leaderboard is off on this server.");
            return new Response { Ok = true, State = JObject.FromObject(View()) };
        }

        public static LeaderboardView View()
        {
            var view = new LeaderboardView();
            var players = ServerHost.Store.Data.Players.Values;
            foreach (string raw in S.Categories)
            {
                string id = raw.Trim().ToLowerInvariant();
                var cat = new LeaderboardCategory
                {
                    Id = id,
                    Name = Names.TryGetValue(id, out string n) ? n : raw
                };
                // Players without the stat, or with zero or negative values, are left out. A Top
                // of 0 or less still shows one entry.
                cat.Entries = players
                    .Select(p => new LeaderboardEntry { Name = p.Name, Value = p.Stats.TryGetValue(id, out long v) ? v : 0 })
                    .Where(e => e.Value > 0)
                    .OrderByDescending(e => e.Value)
                    .Take(Math.Max(1, S.Top))
                    .ToList();
                view.Categories.Add(cat);
            }
            if (S.WeeklyReset)
            {
                DateTime last = ServerHost.Store.Data.LastWeeklyResetUtc;
                // Until the first Tick stores a reset time, the next reset is shown as seven days
                // from now.
                view.NextResetUtc = (last == DateTime.MinValue ? DateTime.UtcNow : last)
                    .AddDays(7).ToString("yyyy-MM-dd HH:mm");
            }
            return view;
        }

        /// <summary>Rewards are paid to the BANK so a
        /// sleeping medalist is still rewarded when they log back in.</summary>
        public static void Tick()
        {
            if (!S.WeeklyReset || UnityEngine.Time.time < _nextTick)
                return;
            _nextTick = UnityEngine.Time.time + 60f;

            WorldData w = ServerHost.Store.Data;
            // The first run just starts the week; there's no one to reward yet.
            if (w.LastWeeklyResetUtc == DateTime.MinValue)
            {
                w.LastWeeklyResetUtc = DateTime.UtcNow;
                ServerHost.Store.MarkChanged();
                return;
            }
            // Uses elapsed time, so each reset can land up to one 60-second tick after the seven
            // days are up.
            if ((DateTime.UtcNow - w.LastWeeklyResetUtc).TotalDays < 7)
                return;

            LeaderboardView standing = View();
            // Reward slot i pays the player at rank i+1. With rewards of 500 and 200 and three
            // ranked players, only the first two are paid, and a slot of 0 pays no one.
            foreach (LeaderboardCategory cat in standing.Categories)
                for (int i = 0; i < cat.Entries.Count && i < S.WeeklyRewardCoins.Count; i++)
                {
                    // Ranked entries hold only names, so the winner is found again by exact name;
                    // if names repeat, the first match wins.
                    PlayerData winner = w.Players.Values.FirstOrDefault(p => p.Name == cat.Entries[i].Name);
                    if (winner != null && S.WeeklyRewardCoins[i] > 0)
                    {
                        winner.BankCoins += S.WeeklyRewardCoins[i];
                        ServerHost.Store.Audit("server", $"leaderboard.reward {cat.Id} #{i + 1} {winner.Name} {S.WeeklyRewardCoins[i]} coins to bank");
                    }
                }
            foreach (PlayerData p in w.Players.Values)
                p.Stats.Clear();
            w.LastWeeklyResetUtc = DateTime.UtcNow;
            ServerHost.Store.MarkChanged();
            Log.Info("Leaderboard reset for the week");
        }
    }
}
