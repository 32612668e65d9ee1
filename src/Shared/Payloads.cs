using System;
using System.Collections.Generic;

namespace SolnoNia.Shared
{
    // ---- request/response payloads (client asks the server to DO something) ----

    public class TradeSellRequest
    {
        public string ProfileId;
        public int    Entry;
        public ItemRecord Given;
    }

    public class BankDepositRequest
    {
        public int Coins;
        /// <summary>
        /// Newtonsoft keeps this empty list when the field is omitted from the JSON. An explicit
        /// null replaces it with null; the same holds for the other list fields here.
        /// </summary>
        public List<ItemRecord> Items = new List<ItemRecord>();
    }

    public class BankWithdrawRequest
    {
        public int    Coins;         // 0 = no coin
        public string Item;          // "" = no item
        public int    Amount;
    }

    public class TeleportRequest : PaidRequest
    {
        public string ProfileId;
        public int    Destination;
    }

    public class QuestAcceptRequest
    {
        public string QuestId;
        public string ProfileId;
    }

    public class QuestIdRequest
    {
        public string QuestId;
    }

    public class QuestTurnInRequest
    {
        public string QuestId;
        public string ProfileId;
        public List<ItemRecord> Given = new List<ItemRecord>();
    }

    // The mod reports a game event (kill/craft/build) to the server - the server advances steps.
    public class QuestEventRequest
    {
        /// <summary>
        /// QuestStep.Matches compares this to a step's Type, ignoring case.
        /// </summary>
        public string Kind;
        public bool   Boss;
        /// <summary>
        /// An empty target counts only toward steps whose own Target is "" or "*".
        /// </summary>
        public string Target = "";
        public int    Amount = 1;
        /// <summary>
        /// The default 1 passes every kill step, since FillDefaults keeps MinLevel at 1 or above.
        /// </summary>
        public int    Level  = 1;
    }

    public class DialogueChooseRequest
    {
        public string ProfileId;
        public string Node;                   // client's current node
        public int    Choice;
        public List<ItemRecord> Given = new List<ItemRecord>();
    }

    public class GamblerRollRequest : PaidRequest
    {
        public string ProfileId;              // the roller NPC - server reads its Gambler config
    }

    public class BufferBuyRequest : PaidRequest
    {
        public string ProfileId;              // the buffer NPC - server reads its Buffs
        public int    Index;
    }

    public class FeedbackRequest
    {
        public string Category;               // "bug" | "suggestion" | "feature"
        public string Text;
        public float  X, Z;                   // where the player stands
    }

    public class FactionMembersMessage
    {
        public Dictionary<long, List<string>> Members = new Dictionary<long, List<string>>();
    }

    // Admin (moderation) faction action.
    public class AdminFactionRequest
    {
        public string PlayerName;
        public string Action;        // kick | delete | promote | demote
        public string FactionId;
    }

    // Look swap - pays coins; Look must be one of that item's looks.
    public class TransmogRequest : PaidRequest
    {
        public string Item;
        public string Look;
    }

    public class AdminZoneRequest
    {
        public string Id;
        public string Name;
        public float  X, Z, Radius;
    }

    public class LeaderboardEntry
    {
        public string Name;
        public long   Value;
    }

    public class LeaderboardCategory
    {
        public string Id;
        public string Name;
        public List<LeaderboardEntry> Entries = new List<LeaderboardEntry>();
    }

    public class LeaderboardView
    {
        public List<LeaderboardCategory> Categories = new List<LeaderboardCategory>();
        public string NextResetUtc = "";
    }

    public class AdminImportRequest
    {
        public string Path;          // "" = the configured defaults folder
    }

    public class AdminSaveProfileRequest
    {
        public string ProfileId;                              // "" = create a new one
        public List<TradeEntry>  Stock        = new List<TradeEntry>();
        public List<Destination> Destinations = new List<Destination>();
    }

    // A player asks to turn one "first kill" boss writ into tickets. Given = the offerings,
    // one per non-empty slot.
    public class WritBuyRequest : PaidRequest
    {
        public string Key;
        public List<ItemRecord> Given = new List<ItemRecord>();
    }

    // The modded client tells the server whether the writ event actually fired.
    public class WritAckRequest
    {
        public long WritId;
        public bool Ok;
    }

    // Designer override: mark a player as having killed a boss even if the server never
    // logged it, so their next Writ buy pays first-kill.
    public class AdminWritRequest
    {
        public string PlayerName;
        public string Key;           // empty to clear every override for the boss
    }

    // One writable boss as the GUI sees it: what is asked, and where this player stands.
    public class BossView
    {
        public string Key;
        public string Name;
        public string Item = "";
        public int    Price;
        public int    ItemAmount;
        public DateTime? FirstKillUtc;          // null = nobody downed it yet
        public List<string> FirstPlayers = new List<string>();   // who GOT the reward. empty = unknown
        public bool   HaveKey;                  // current key held, or a recorded kill
        public string Blocked = "";             // why a buy is refused right now
    }

    public class WritStateView
    {
        public bool YnwInstalled;
        public List<BossView> Bosses = new List<BossView>();
    }

    // A designer-made quest, e.g. {"Id":"witch_brew","Hidden":true,"Giver":"witch","TurnIn":"witch",
    //   "Steps":[{"Type":"gather","Target":"Mushroom","Amount":3}],
    //   "Rewards":{"Coins":25}}
    public class AdminSaveQuestRequest
    {
        public QuestDef Quest;
    }

    // ---- GM NPC editor -------------------------------------------------------

    // Designer drops a new NPC where they stand; the server spawns it as a real ZDO.
    public class AdminPlaceRequest
    {
        public string ProfileId;              // the preset it is an instance of
        public string Name;                   // nameplate override; "" = preset name
        public float  X, Y, Z, RotY;
    }

    // A designer's NPC instance - identified by its own ZDO id, never by name.
    public class NpcRef { public long ZdoUser; public uint ZdoId; }

    public class AdminRegisterRequest : NpcRef
    {
        public string ProfileId;              // the preset this instance belongs to
    }

    public class AdminEditRequest : NpcRef
    {
        public string     ProfileId;
        public string     Name;               // nameplate override; "" = preset name
        public NpcProfile Override;           // stock/role/destinations/buffs/gambler; null = unchanged
        public bool       Move;               // positions are optional so an override-only edit never moves the NPC
        public float      X, Y, Z, RotY;
    }

    // "Save this NPC's layout as ..." - captures an edited instance back into a preset.
    public class AdminSavePresetRequest : NpcRef
    {
        public string PresetId;
    }

    // ---- trading market ----

    public class ListingView
    {
        public long Id;              // the listing's database id
        public string SellerName;
        public bool Mine;
        public ItemRecord Item;
        public int Price;
        public double HoursLeft;
    }

    public class MarketState
    {
        public int    PayoutCoins;   // your pending balance (market sales to collect)
        public int    PayoutItems;   // how many market items are waiting
        public int    BankCoins;     // your real bank balance
        public float  SaleTaxPercent;
        public float  ListingFeePercent;
        public List<ListingView> Listings = new List<ListingView>();
    }

    public class BankStateView
    {
        public int    Coins;
        public int    WithdrawFee;
        public Dictionary<string, int> Items = new Dictionary<string, int>();
    }

    // ---- NPC list ----

    public class NpcListMessage
    {
        public List<NpcInfo> Npcs = new List<NpcInfo>();
    }
}
