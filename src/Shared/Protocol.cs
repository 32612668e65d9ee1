/*
 * Defines the messages exchanged with the server. A client builds an Envelope naming an op, tags
 * it with a fresh request id and packs its payload as JSON. The server answers with a Response
 * that can carry items to give or take, state, a teleport target and queued ClientActions.
 * Requests that spend coins derive from PaidRequest, so the payment travels with them.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SolnoNia.Shared
{
    public class Envelope
    {
        public string Op;
        public string RequestId;
        public JObject Data = new JObject();

        /// <summary>
        /// The id is a new GUID in the 32-hex-digit N format. A null payload becomes an empty
        /// object; any other payload must serialize to a JSON object, or FromObject throws.
        /// </summary>
        public static Envelope Request(string op, object data = null) => new Envelope
        {
            Op = op,
            RequestId = System.Guid.NewGuid().ToString("N"),
            Data = data == null ? new JObject() : JObject.FromObject(data),
        };
    }

    /// <summary>
    /// A queued server→player effect, carried out on the player's side.
    /// </summary>
    public class ClientAction
    {
        public const string Heal = "heal";
        public const string Buff = "buff";
        public const string RemoveBuff = "removeBuff";

        public const string SkillXp = "skillXp";

        public const string OpenShop = "openShop";

        public const string GrantKey = "grantKey";
        public const string Message = "message";

        public string Kind;
        public float Amount;
        public string Arg = "";

        public string Extra = "";
    }

    public class Response
    {
        public string Op;
        public bool Ok;
        public string Message = "";
        public List<ItemRecord> Give = new List<ItemRecord>();
        public List<ItemRecord> Take = new List<ItemRecord>();
        public JObject State;
        public float[] TeleportTo;
        public string Next;
        public List<ClientAction> Actions = new List<ClientAction>();
    }

    /// <summary>A request that carries payment, from the purse or from the bank.</summary>
    public class PaidRequest
    {
        public int PaidCoins;
        public bool FromBank;
    }

    /// <summary>
    /// Does not derive from PaidRequest; the listing fee travels as PaidFee instead.
    /// </summary>
    public class MarketListRequest
    {
        public ItemRecord Item;
        public int Price;
        public int PaidFee;
    }

    public class MarketBuyRequest : PaidRequest
    {
        public long ListingId;
        public int Price;
    }

    public class MarketIdRequest
    {
        public long ListingId;
    }

    public class TradeBuyRequest : PaidRequest
    {
        public string ProfileId;
        public int Entry;
    }
}
