using System.Collections.Generic;

namespace SolnoNia.Shared
{
    /// <summary>
    /// What server authors write, and what the client is handed once it has crossed
    /// the wire. Kept plain (no ZDO, no Unity).
    /// </summary>
    public static class NpcRoles
    {
        public const string Marketplace = "marketplace";
        public const string Trader = "trader";
        public const string Banker = "banker";
        public const string Teleporter = "teleporter";
        public const string Decoration = "decoration";
        public const string Quest = "quest";
        public const string Gambler = "gambler";
        public const string Buffer = "buffer";
        public const string Info = "info";
        public const string Feedback = "feedback";
        public const string Leaderboard = "leaderboard";
        public const string Transmog = "transmog";
        public const string Chronicler = "chronicler";

        public static readonly string[] All = { Marketplace, Trader, Banker,
            Teleporter, Quest, Gambler, Buffer, Info, Feedback, Leaderboard, Transmog, Chronicler, Decoration };
    }

    /// <summary>When an NPC appears on the client's own map.</summary>
    public static class MapPinModes
    {
        public const string None = "none";

        /// <summary>Shown once this character has discovered it.</summary>
        public const string Discovered = "discovered";

        /// <summary>Always shown, whether walked to or not.</summary>
        public const string Always = "always";

        public static readonly string[] All = { None, Discovered, Always };
    }

    /// <summary>
    /// The character of one NPC.
    /// </summary>
    public class NpcProfile
    {
        public string Id { get; set; }
        public string Name { get; set; } = "Villager";
        public string Role { get; set; } = NpcRoles.Trader;

        /// <summary>The prefab that wears this: "Haldor", "Hildir", "Greydwarf", etc.</summary>
        public string Model { get; set; } = "Haldor";
        /// <summary>Colour, size and equipment.</summary>
        public Appearance Look { get; set; } = new Appearance();
        public NpcBehaviour Behaviour { get; set; } = new NpcBehaviour();

        /// <summary>The opening line.</summary>
        public string Greeting { get; set; } = "";

        public Dialogue Dialogue { get; set; }

        public List<TradeEntry> Stock { get; set; } = new List<TradeEntry>();
        public List<Destination> Destinations { get; set; } = new List<Destination>();
        public GamblerTable Gambler { get; set; } = new GamblerTable();
        public List<BuffOffer> Buffs { get; set; } = new List<BuffOffer>();

        /// <summary>Pages handed over, in order.</summary>
        public List<string> Pages { get; set; } = new List<string>();

        /// <summary>
        /// Makes a profile usable after loading from JSON, where any member may be null.
        /// </summary>
        public void FillDefaults()
        {
            // Only null is replaced. An empty Name stays empty, unlike Model, which also replaces
            // blanks.
            Name = Name ?? "Villager";
            // Trimmed and lower-cased so it compares directly with the NpcRoles constants.
            Role = (Role ?? "").Trim().ToLowerInvariant();
            Model = string.IsNullOrWhiteSpace(Model) ? "Haldor" : Model.Trim();
            Greeting = Greeting ?? "";
            Look = Look ?? new Appearance();
            Behaviour = Behaviour ?? new NpcBehaviour();
            Behaviour.Patrol = Behaviour.Patrol ?? new Patrol();
            Behaviour.Patrol.Points = Behaviour.Patrol.Points ?? new List<PatrolPoint>();
            // Blank becomes "none"; anything else is trimmed and lower-cased to match the
            // MapPinModes constants.
            Behaviour.MapPin = string.IsNullOrWhiteSpace(Behaviour.MapPin)
                ? MapPinModes.None : Behaviour.MapPin.Trim().ToLowerInvariant();
            Stock = Stock ?? new List<TradeEntry>();
            Destinations = Destinations ?? new List<Destination>();
            // Dialogue stays null when absent; it is only filled when present.
            Dialogue?.FillDefaults();
            Gambler = Gambler ?? new GamblerTable();
            Gambler.Loot = Gambler.Loot ?? new List<LootEntry>();
            Buffs = Buffs ?? new List<BuffOffer>();
            Pages = Pages ?? new List<string>();
        }

        /// <summary>A copy that keeps the character but none of the role's data.</summary>
        public NpcProfile CloneForOverride()
        {
            // A JSON round trip gives a deep copy, so nested objects such as Look and Behaviour
            // are not shared with this profile.
            var clone = Newtonsoft.Json.JsonConvert.DeserializeObject<NpcProfile>(
                Newtonsoft.Json.JsonConvert.SerializeObject(this));
            // Role data and Dialogue are cleared so that NpcData.Effective can supply them from
            // the preset.
            clone.Stock = new List<TradeEntry>();
            clone.Destinations = new List<Destination>();
            clone.Gambler = new GamblerTable();
            clone.Buffs = new List<BuffOffer>();
            clone.Pages = new List<string>();
            clone.Dialogue = null;
            return clone;
        }
    }

    /// <summary>
    /// How an NPC is dressed, by item prefab name.
    ///
    /// Empty strings mean nothing at all — a bare-headed trader is legitimate, and
    /// so is an unarmed one.
    /// </summary>
    public class Appearance
    {
        public string Helmet { get; set; } = "";
        public string Chest { get; set; } = "";
        public string Legs { get; set; } = "";
        public string Cape { get; set; } = "";
        public string LeftHand { get; set; } = "";
        public string RightHand { get; set; } = "";

        public string LeftBack { get; set; } = "";
        public string RightBack { get; set; } = "";

        /// <summary>The NPC's own hair and beard.</summary>
        public string Hair { get; set; } = "Hair1";
        public string Beard { get; set; } = "";

        /// <summary>Empty string means leave the game's own defaults alone.</summary>
        public string HairColor { get; set; } = "";
        public string SkinColor { get; set; } = "";

        /// <summary>1 is the model's own size.</summary>
        public float Scale { get; set; } = 1f;
    }

    public class NpcBehaviour
    {
        /// <summary>Said on parting. Empty stays quiet.</summary>
        public string Goodbye { get; set; } = "";

        /// <summary>How close somebody must come before this NPC notices them.</summary>
        public float GreetRange { get; set; } = 5f;

        /// <summary>An animation state name, e.g. "emote_wave" or "gesture_long"; empty leaves
        /// the model's own.</summary>
        public string GreetAnimation { get; set; } = "";

        /// <summary>Fired when someone walks away from range. Empty never fires.</summary>
        public string GoodbyeAnimation { get; set; } = "";

        /// <summary>Fired on interaction.</summary>
        public string InteractAnimation { get; set; } = "";

        /// <summary>Played while idle. Empty stays quiet.</summary>
        public string IdleAnimation { get; set; } = "";
        public float IdleEverySeconds { get; set; } = 60f;

        /// <summary>One-shot sound. Empty stays quiet.</summary>
        public string InteractSound { get; set; } = "";
        /// <summary>Idle sound; see IdleSoundEverySeconds.</summary>
        public string IdleSound { get; set; } = "";
        public float IdleSoundEverySeconds { get; set; } = 0f;

        /// <summary>Vanilla's crafting pose, by number.</summary>
        public int CraftingPose { get; set; } = -1;

        /// <summary>When this NPC sits on the map. Defaults to nothing.</summary>
        public string MapPin { get; set; } = MapPinModes.None;

        /// <summary>Points to walk between.</summary>
        public Patrol Patrol { get; set; } = new Patrol();
    }

    public class Patrol
    {
        public List<PatrolPoint> Points { get; set; } = new List<PatrolPoint>();
        public float Speed { get; set; } = 1.5f;
        public float PauseSeconds { get; set; } = 3f;
    }

    public class PatrolPoint
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public class TradeEntry
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;

        /// <summary>What the player pays, in the server's chosen currency.</summary>
        public int Sell { get; set; }

        /// <summary>What the NPC pays for one.</summary>
        public int Buy { get; set; }

        /// <summary>-1 is unlimited.</summary>
        public int Stock { get; set; } = -1;
        /// <summary>Hours between restocks.</summary>
        public float RestockHours { get; set; } = 24f;

        /// <summary>Taken per purchase per player. 0 is unlimited.</summary>
        public int DailyLimit { get; set; } = 0;

        /// <summary>A condition, written as `kind=value`. Empty is on the shelf for everybody.</summary>
        public string Requires { get; set; } = "";
    }

    public class Destination
    {
        public string Name { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        /// <summary>In the server's chosen currency. 0 is free travel.</summary>
        public int Cost { get; set; }

        /// <summary>A condition, written as `kind=value`; see TradeEntry.Requires.</summary>
        public string Requires { get; set; } = "";

        public bool AllowAllItems { get; set; }

        public float CooldownSeconds { get; set; }
    }

    public class NpcInfo
    {
        public string ProfileId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Role { get; set; } = "";

        /// <summary>Which ZDO this NPC is, and where it stands.</summary>
        public long ZdoUser { get; set; }
        public uint ZdoId { get; set; }
        public string MapPin { get; set; } = MapPinModes.None;
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    /// <summary>
    /// One item, whole — including the parts Valheim rolls at random.
    /// </summary>
    public class ItemRecord
    {
        public string Prefab;
        public int Stack = 1;
        public int Quality = 1;
        public int Variant;
        public float Durability = -1f;
        public long CrafterId;
        public string CrafterName = "";
        public Dictionary<string, string> CustomData = new Dictionary<string, string>();
        public int WorldLevel;
        public string DisplayName = "";

        /// <summary>Another record for the same item with its own stack and its own copy
        /// of the custom data.</summary>
        public ItemRecord Copy(int stack)
        {
            // MemberwiseClone alone would share CustomData between both records. The dictionary is
            // copied on the next lines so edits to one record do not reach the other.
            var clone = (ItemRecord)MemberwiseClone();
            clone.Stack = stack;
            clone.CustomData = new Dictionary<string, string>(CustomData);
            return clone;
        }

        /// <summary>A record with nothing Valheim rolled on it.</summary>
        public static ItemRecord Plain(string prefab, int stack)
            => new ItemRecord { Prefab = prefab, Stack = stack };
    }
}
