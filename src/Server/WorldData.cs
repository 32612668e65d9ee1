using System;
using System.Collections.Generic;
using SolnoNia.Shared;

namespace SolnoNia.Server
{
    // World state: players, marketplace listings, trader stock, boss ledger and pending writs.
    public class WorldData
    {
        public int Version = 1;
        public long NextListingId = 1;
        /// <summary>
        /// Keys use the default string comparer, which is ordinal and case-sensitive, so ids that
        /// differ only in case are separate players.
        /// </summary>
        public Dictionary<string, PlayerData> Players = new Dictionary<string, PlayerData>();
        public List<Listing> Listings = new List<Listing>();
        public Dictionary<string, StockState> TraderStock = new Dictionary<string, StockState>();
        /// <summary>
        /// MinValue is earlier than any real time, so a fresh world compares as never having had a
        /// weekly reset.
        /// </summary>
        public DateTime LastWeeklyResetUtc = DateTime.MinValue;
        // first recorded kill per boss key
        public Dictionary<string, BossRecord> BossLedger = new Dictionary<string, BossRecord>();
        public long NextWritId = 1;
        public List<PendingWrit> PendingWrits = new List<PendingWrit>();
    }

    public class BossRecord
    {
        public DateTime FirstKillUtc;
        public List<string> FirstPlayers = new List<string>();
    }

    // a boss writ that has not been settled yet
    public class PendingWrit
    {
        public long Id;
        public string PlayerId;
        public string Key;
        public int Coins;
        public List<ItemRecord> Items = new List<ItemRecord>();
        public bool FromBank;
        public DateTime CreatedUtc;
    }

    public class PlayerData
    {
        public string Name = "";
        public int BankCoins;
        /// <summary>
        /// Defaults to the moment the object is built, so a new player has no interest time to
        /// catch up on.
        /// </summary>
        public DateTime LastInterestUtc = DateTime.UtcNow;
        public Dictionary<string, int> Vault = new Dictionary<string, int>();   // prefab -> count

        // items and coins owed to the player but not yet handed over
        public List<ItemRecord> PayoutItems = new List<ItemRecord>();
        public int PayoutCoins;

        /// Per-trader purchase counters.
        public Dictionary<string, int> DailyPurchases = new Dictionary<string, int>();

        /// Trader cooldowns: traderId -> UTC time until this player can buy there again.
        public Dictionary<string, DateTime> Cooldowns = new Dictionary<string, DateTime>();

        // quest progress
        public Dictionary<string, ActiveQuest> ActiveQuests = new Dictionary<string, ActiveQuest>();
        public Dictionary<string, DateTime> CompletedQuests = new Dictionary<string, DateTime>();   // questId -> last completed (UTC)
        public Dictionary<string, int> QuestCompletions = new Dictionary<string, int>();            // questId -> times completed
        public List<string> UnlockedQuests = new List<string>();
        public List<string> Factions = new List<string>();                                          // faction ids
        /// <summary>
        /// MinValue is earlier than any real time, so a player with no recorded feedback is never
        /// held back by this timestamp.
        /// </summary>
        public DateTime LastFeedbackUtc = DateTime.MinValue;

        // leaderboard counters by stat key
        public Dictionary<string, long> Stats = new Dictionary<string, long>();

        // boss key -> when it was unlocked
        public Dictionary<string, DateTime> BossKeys = new Dictionary<string, DateTime>();
    }

    public class ActiveQuest
    {
        public string Id;                                  // quest id, also keyed in the dictionary
        public DateTime AcceptedUtc;
        public DateTime? ExpiresUtc;
        public List<int> Progress = new List<int>();       // one counter per step
    }

    public class Listing
    {
        public long Id;
        public string SellerId;
        public string SellerName;
        public ItemRecord Item;
        public int Price;
        public DateTime ListedUtc;
        public DateTime ExpiresUtc;
    }

    public class StockState
    {
        public int Remaining;                    // units left
        /// <summary>
        /// Defaults to the moment the object is built, so new stock counts as just restocked.
        /// </summary>
        public DateTime LastRestockUtc = DateTime.UtcNow;
    }
}
