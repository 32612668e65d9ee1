using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolnoNia.Shared
{
    /// <summary>
    /// Everything the server hands out in one object. Every Get method below scans its list in
    /// order, compares ids ignoring case, returns the first match, and returns null for a null or
    /// empty id or when nothing matches.
    /// </summary>
    public class ConfigBundle
    {
        public ServerSettings Settings { get; set; } = new ServerSettings();
        public List<NpcProfile> Profiles { get; set; } = new List<NpcProfile>();
        public List<QuestDef> Quests { get; set; } = new List<QuestDef>();

        /// <summary>Buff drinks and perks. They live in here rather than on each NPC so
        /// the same drink can appear on more than one.</summary>
        public List<BuffDef> Buffs { get; set; } = new List<BuffDef>();

        /// <summary>Pages of text by id, handed out by the Info role.</summary>
        public Dictionary<string, string> InfoPages { get; set; } = new Dictionary<string, string>();

        /// <summary>The server's factions.</summary>
        public List<FactionDef> Factions { get; set; } = new List<FactionDef>();

        /// <summary>Regions of the world with their own rules.</summary>
        public List<TerritoryDef> Territories { get; set; } = new List<TerritoryDef>();

        /// <summary>
        /// If two factions share an id in any casing, the later one can never be found.
        /// </summary>
        public FactionDef GetFaction(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var f in Factions)
                if (string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        public BuffDef GetBuff(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var b in Buffs)
                if (string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }

        /// <summary>The status-effect name Valheim knows it by.</summary>
        public string BuffEffectName(string idOrName)
        {
            // An id that names no BuffDef is returned unchanged, so a plain status-effect name can
            // be passed straight through.
            var def = GetBuff(idOrName);
            // Uses the def's own Id rather than the caller's spelling. For example, "haste"
            // against a def with Id "Haste" gives "TSN_Haste".
            return def == null ? idOrName : BuffDef.Prefix + def.Id;
        }

        public NpcProfile GetProfile(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var p in Profiles)
                if (string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        public QuestDef GetQuest(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var q in Quests)
                if (string.Equals(q.Id, id, StringComparison.OrdinalIgnoreCase)) return q;
            return null;
        }
    }

    public class ServerSettings
    {
        /// <summary>Display name for the currency. "Coins" is just a default; the server
        /// owner can call it anything.</summary>
        public string Currency { get; set; } = "Coins";
        public MarketplaceSettings Marketplace { get; set; } = new MarketplaceSettings();
        public BankSettings Bank { get; set; } = new BankSettings();
        public QuestSettings Quests { get; set; } = new QuestSettings();
        public FeedbackSettings Feedback { get; set; } = new FeedbackSettings();
        public LeaderboardSettings Leaderboard { get; set; } = new LeaderboardSettings();
        public TransmogSettings Transmog { get; set; } = new TransmogSettings();
        public WritSettings Writs { get; set; } = new WritSettings();
    }

    public class MarketplaceSettings
    {
        public bool Enabled { get; set; } = true;
        /// <summary>Cut of every sale, taken off the top of the seller's share.</summary>
        public float SaleTaxPercent { get; set; } = 5f;
        /// <summary>Charged up front when posting, so listing spam costs something.</summary>
        public float ListingFeePercent { get; set; } = 0f;
        public int MaxListingsPerPlayer { get; set; } = 20;
        /// <summary>How long a listing lasts before it expires back to its owner.</summary>
        public float ListingLifetimeHours { get; set; } = 168f;
        public List<string> BlockedItems { get; set; } = new List<string>();
    }

    public class BankSettings
    {
        public bool Enabled { get; set; } = true;
        public float InterestPercentPerDay { get; set; } = 0f;
        public int InterestCapPerDay { get; set; } = 0;
        public int WithdrawFee { get; set; } = 0;

        /// <summary>Prefabs a banker is allowed to keep.</summary>
        public List<string> VaultItems { get; set; } = new List<string>();
    }

    public class QuestSettings
    {
        public bool Enabled { get; set; } = true;
        public int MaxActive { get; set; } = 5;
        /// <summary>The key that toggles the client's quest journal.</summary>
        public string JournalKey { get; set; } = "J";
    }

    public class FeedbackSettings
    {
        /// <summary>Discord webhook URL.</summary>
        public string DiscordWebhook { get; set; } = "";
        public List<string> Categories { get; set; } = new List<string>
        {
            "Bug", "Player report", "Idea",
        };
        public int MinutesBetween { get; set; } = 5;
        public int MaxLength { get; set; } = 500;
    }

    public class GamblerTable
    {
        public List<LootEntry> Loot { get; set; } = new List<LootEntry>();
        public int Price { get; set; } = 50;
        /// <summary>0 is unlimited.</summary>
        public int DailyLimit { get; set; } = 0;
    }

    public class LootEntry
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int Quality { get; set; } = 1;
        public float Weight { get; set; } = 1f;
    }

    public class BuffOffer
    {
        public string Buff { get; set; }
        public int Price { get; set; }
        public float Seconds { get; set; } = 600f;
        /// <summary>A condition, written the same way as a shop entry's.</summary>
        public string Requires { get; set; } = "";
    }

    /// <summary>A drink or perk: a buff by another name, defined once and offered by any
    /// number of NPCs.</summary>
    public class BuffDef
    {
        /// <summary>
        /// Every defined buff's effect name is this prefix plus its Id (see
        /// ConfigBundle.BuffEffectName). Changing it renames all of them.
        /// </summary>
        public const string Prefix = "TSN_";

        public string Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>An icon Valheim already ships.</summary>
        public string Icon { get; set; } = "MeadHealthMinor";

        public float Speed { get; set; }
        public float CarryWeight { get; set; }

        public float HealthRegen { get; set; }
        public float StaminaRegen { get; set; }
        public float EitrRegen { get; set; }
        public float RunStaminaDrain { get; set; }
        public float JumpStamina { get; set; }

        /// <summary>Flat, per second.</summary>
        public float HealthPerSecond { get; set; }

        /// <summary>Levels added to the skill named by SkillBonusSkill.</summary>
        public float SkillBonus { get; set; }
        public string SkillBonusSkill { get; set; } = "";
    }

    /// <summary>
    /// One side of the server.
    ///
    /// Item lists are prefix matches.
    /// </summary>
    public class FactionDef
    {
        public string Id { get; set; }
        /// <summary>The banner name.</summary>
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";

        /// <summary>Skill gain multipliers for members, keyed by skill name.</summary>
        public Dictionary<string, float> SkillBonuses { get; set; } = new Dictionary<string, float>();

        /// <summary>A buff the membership keeps, by id.</summary>
        public string Buff { get; set; } = "";

        /// <summary>Gear only members can put on — prefix matches.</summary>
        public List<string> MemberOnlyItems { get; set; } = new List<string>();
        /// <summary>Items members of this side may not pick up — prefix matches.</summary>
        public List<string> BlockedPickups { get; set; } = new List<string>();
        /// <summary>Pieces only members may place — prefix matches.</summary>
        public List<string> MemberOnlyPieces { get; set; } = new List<string>();

        /// <summary>Recipes only members may use, matched by the prefix of what they make.</summary>
        public List<string> MemberOnlyRecipes { get; set; } = new List<string>();

        /// <summary>Creatures that leave this side alone. Prefix matches.</summary>
        public List<string> NeutralMonsters { get; set; } = new List<string>();

        /// <summary>Creatures on this side. Prefix matches.</summary>
        public List<string> AlliedMonsters { get; set; } = new List<string>();

        /// <summary>False and members cannot hurt each other.</summary>
        public bool FriendlyFire { get; set; } = true;

        public void FillDefaults()
        {
            // Name falls back to Id when blank, so it stays null only when Id is also null. The
            // lists are replaced when JSON set them to null, so callers can iterate without
            // checks.
            Name = string.IsNullOrWhiteSpace(Name) ? Id : Name;
            Icon ??= "";
            Buff ??= "";
            if (SkillBonuses == null) SkillBonuses = new Dictionary<string, float>();
            if (MemberOnlyItems == null) MemberOnlyItems = new List<string>();
            if (BlockedPickups == null) BlockedPickups = new List<string>();
            if (MemberOnlyPieces == null) MemberOnlyPieces = new List<string>();
            if (MemberOnlyRecipes == null) MemberOnlyRecipes = new List<string>();
            if (NeutralMonsters == null) NeutralMonsters = new List<string>();
            if (AlliedMonsters == null) AlliedMonsters = new List<string>();
        }
    }

    public class LeaderboardSettings
    {
        public bool Enabled { get; set; } = true;
        public int Top { get; set; } = 10;
        public List<string> Categories { get; set; } = new List<string>
        {
            "kills", "bosses", "deaths", "quests", "sales", "explored",
        };
        /// <summary>Reset on a calendar rather than persisting forever, because a single
        /// all-time table is won by whoever started first.</summary>
        public bool WeeklyReset { get; set; } = false;
        /// <summary>Paid to the week's winners in each category when it rolls. One entry per
        /// rank (first, second, third...), so [100, 50, 25] pays the top three.</summary>
        public List<int> WeeklyRewardCoins { get; set; } = new List<int> { 100, 50, 25 };
    }

    public class TransmogSettings
    {
        public bool Enabled { get; set; } = true;
        public int Cost { get; set; } = 50;
        /// <summary>Prefabs nobody can wear as a disguise.</summary>
        public List<string> BlockedLooks { get; set; } = new List<string>();
    }

    /// <summary>A region of the world with its own rules: a circle around X/Z, or a
    /// rectangle when Shape is "rect".</summary>
    public class TerritoryDef
    {
        public string Id { get; set; }
        public string Name { get; set; } = "";
        public float X { get; set; }
        public float Z { get; set; }
        public string Shape { get; set; } = "circle";
        public float Radius { get; set; } = 50f;
        public float Width { get; set; } = 100f;
        public float Depth { get; set; } = 100f;
        public int Priority { get; set; }
        public bool ShowOnMap { get; set; } = true;
        public string EnterMessage { get; set; } = "";
        public string ExitMessage { get; set; } = "";

        public bool NoPvp { get; set; }
        public bool ForcePvp { get; set; }
        public bool NoBuild { get; set; }
        public bool NoSpawn { get; set; }
        public bool KeepInventoryOnDeath { get; set; }
        public bool NoSkillLossOnDeath { get; set; }
        public float DamageMultiplier { get; set; } = 1f;
        public float DropMultiplier { get; set; } = 1f;
        public float SkillGainMultiplier { get; set; } = 1f;

        /// <summary>
        /// Call this before Contains. Shape is trimmed and lower-cased here because Contains
        /// compares against "rect" exactly.
        /// </summary>
        public void FillDefaults()
        {
            Name = string.IsNullOrWhiteSpace(Name) ? Id : Name;
            // "Rect " becomes "rect". Any other value is kept but treated as a circle by Contains.
            Shape = string.IsNullOrWhiteSpace(Shape) ? "circle" : Shape.Trim().ToLowerInvariant();
            EnterMessage ??= "";
            ExitMessage ??= "";
        }

        /// <summary>
        /// Only X and Z count; height is ignored. Edges are inside.
        /// </summary>
        public bool Contains(float x, float z)
        {
            if (Shape == "rect")
                return Math.Abs(x - X) <= Width / 2f && Math.Abs(z - Z) <= Depth / 2f;
            var dx = x - X;
            var dz = z - Z;
            // Squared distances avoid a square root. With Radius 50, the point (30, 40) gives 900
            // + 1600 = 2500 <= 2500, so it is inside.
            return dx * dx + dz * dz <= Radius * Radius;
        }
    }

    public class WritSettings
    {
        public bool Enabled { get; set; } = true;

        public float DaysAfterFirstKill { get; set; } = 3f;

        /// <summary>Take them in the order the game takes them.</summary>
        public bool RequireOrder { get; set; } = true;

        /// <summary>
        /// Each settings object gets its own fresh list from Defaults().
        /// </summary>
        public List<BossWrit> Bosses { get; set; } = Defaults();

        public BossWrit Get(string key)
        {
            // First match ignoring case, or null. A null key matches only a writ whose Key is also
            // null.
            return Bosses.Find(b => string.Equals(b.Key, key, System.StringComparison.OrdinalIgnoreCase));
        }

        public BossWrit ByPrefab(string prefab)
        {
            // Same rule as Get, but matched against the killed prefab name.
            return Bosses.Find(b => string.Equals(b.Prefab, prefab, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Vanilla, in the order the game gives them out.</summary>
        public static List<BossWrit> Defaults() => new List<BossWrit>
        {
            new BossWrit { Key = "defeated_eikthyr", Name = "Eikthyr",
                Prefab = "Eikthyr", Price = 200, Item = "TrophyEikthyr" },
            new BossWrit { Key = "defeated_gdking", Name = "The Elder",
                Prefab = "gd_king", Price = 400, Item = "TrophyTheElder" },
            new BossWrit { Key = "defeated_bonemass", Name = "Bonemass",
                Prefab = "Bonemass", Price = 800, Item = "TrophyBonemass" },
            new BossWrit { Key = "defeated_dragon", Name = "Moder",
                Prefab = "Dragon", Price = 1200, Item = "TrophyDragonQueen" },
            new BossWrit { Key = "defeated_goblinking", Name = "Yagluth",
                Prefab = "GoblinKing", Price = 1600, Item = "TrophyGoblinKing" },
            new BossWrit { Key = "defeated_queen", Name = "The Queen",
                Prefab = "SeekerQueen", Price = 2000, Item = "TrophySeekerQueen" },
            new BossWrit { Key = "defeated_fader", Name = "Fader",
                Prefab = "Fader", Price = 2500, Item = "TrophyFader" },
        };
    }

    public class BossWrit
    {
        /// <summary>The server's id for it.</summary>
        public string Key { get; set; }
        public string Name { get; set; } = "";

        /// <summary>What the kill is checked against.</summary>
        public string Prefab { get; set; } = "";

        public string Item { get; set; } = "";

        /// <summary>The server's currency; see Settings.Currency.</summary>
        public int Price { get; set; }

        public int ItemAmount { get; set; }
    }
}
