/*
 * Runs the server side of the mod from a polled Tick. Tick starts it once a server world exists,
 * then reloads config and drives the services. Start creates the config loader, the per-world data
 * store and the NPC registry in that order, because the registry's scan reads the current config.
 * Each inbound envelope is deduplicated by request id and resolved into a Ctx for the sender. It
 * is then either answered as a "hello" or dispatched by op name to a service, whose Response
 * returns as "resp" with the same request id. The Harmony prefixes stop the server side and save
 * data when ZNet shuts down or is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolnoNia.Net;
using SolnoNia.Server.Services;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Server
{
    /// <summary>
    /// Holds one request's session: the connection, a stable player id, the display name, the admin
    /// flag and the player's stored data. A Peer of 0 means no live connection, and PushState and
    /// Deliver both check for it.
    /// </summary>
    internal class Ctx
    {
        public long Peer;
        public string PlayerId;
        public string Name;
        public bool Admin;
        public PlayerData Data;
    }

    internal static class ServerHost
    {
        public static bool Running { get; private set; }
        public static ConfigLoader Config { get; private set; }
        public static DataStore Store { get; private set; }
        public static NpcRegistry Registry { get; private set; }

        /// <summary>
        /// This is valid only after Start has created Config.
        /// </summary>
        public static ServerSettings Settings => Config.Current.Settings;

        // Ids of requests already handled, so a request that arrives twice is applied once.
        private static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// Records the ids in arrival order so the oldest can be evicted. Once 2000 are held, the
        /// 2001st id pushes the oldest out of Seen, and a repeat of that old id would be applied
        /// again.
        /// </summary>
        private static readonly Queue<string> SeenOrder = new Queue<string>();

        public static void Tick()
        {
            // Until a server world, ZNet and ZDOMan all exist, each tick only checks again. The
            // tick that starts the server side returns without running the services.
            if (!Running)
            {
                if (ZNet.instance != null && ZNet.instance.IsServer()
                    && ZNet.m_world != null && ZDOMan.instance != null)
                    Start();
                return;
            }
            if (ZNet.instance == null) { Shutdown(); return; }

            // A reload re-sends the config and, through BroadcastConfig, the refreshed NPC list to
            // all clients.
            if (Config.TickReload())
                BroadcastConfig();

            QuestService.Tick();
            LeaderboardService.Tick();
            WritService.Tick();
            Store.Tick();
        }

        private static void Start()
        {
            // Config has to exist before Registry.Scan runs, because Refresh reads
            // ServerHost.Config.Current.
            Running = true;
            Config = new ConfigLoader();
            Config.Start();
            Store = new DataStore(ZNet.instance.GetWorldName());
            Store.Load();
            Registry = new NpcRegistry();
            Registry.Scan();
            Log.Info("Server side started");
        }

        public static void Shutdown()
        {
            // Tick and both Harmony patches can call this, so the guard makes later calls do
            // nothing.
            if (!Running) return;
            Running = false;
            Store?.Save();
            Config?.Stop();
            // Forgetting the seen ids lets the next session start with an empty history.
            Seen.Clear();
            SeenOrder.Clear();
            Log.Info("Server side stopped, data saved");
        }

        // ---------------- outbound ----------------

        public static void BroadcastConfig()
        {
            // NPCs are refreshed first, so the names and roles sent in the following NPC broadcast
            // reflect the new config.
            Registry?.RefreshAll();
            NetChannel.Broadcast(new Envelope { Op = "config", Data = JObject.FromObject(Config.Current) });
            BroadcastNpcs();
        }

        public static void BroadcastFactions()
        {
            if (!Running) return;
            NetChannel.Broadcast(new Envelope { Op = "factions", Data = JObject.FromObject(FactionService.Members()) });
        }

        public static void BroadcastNpcs()
        {
            // Before the first Start there is no registry, and nothing is sent.
            if (Registry == null) return;
            NetChannel.Broadcast(new Envelope { Op = "npcs", Data = JObject.FromObject(Registry.Message()) });
        }

        // ---------------- inbound ----------------

        public static void Handle(long sender, Envelope env)
        {
            if (!Running || env == null) return;

            if (!string.IsNullOrEmpty(env.RequestId))
            {
                // A request id that was already recorded is dropped silently, with no reply.
                // Requests without an id are never deduplicated. The id is recorded before the
                // sender is resolved.
                if (!Seen.Add(env.RequestId)) return;
                SeenOrder.Enqueue(env.RequestId);
                while (SeenOrder.Count > 2000) Seen.Remove(SeenOrder.Dequeue());
            }

            var ctx = Resolve(sender);
            // Resolve returns null for a sender that is neither a connected peer nor the local
            // host.
            if (ctx == null) { Log.Warn($"Ignoring {env.Op} from unknown peer {sender}"); return; }

            // A "hello" sends the config, NPC list and quest state to that client only. It then
            // broadcasts the faction list to everyone, and it gets no "resp" reply.
            if (env.Op == "hello")
            {
                NetChannel.SendToClient(sender, new Envelope { Op = "config", Data = JObject.FromObject(Config.Current) });
                NetChannel.SendToClient(sender, new Envelope { Op = "npcs",   Data = JObject.FromObject(Registry.Message()) });
                PushState(ctx);
                BroadcastFactions();
                return;
            }

            Response resp;
            // A service exception becomes a generic failure, so the client still receives a reply
            // for its request id.
            try { resp = Dispatch(ctx, env); }
            catch (Exception e)
            {
                Log.Error($"{env.Op} from {ctx.Name} failed: {e}");
                resp = new Response { Ok = false, Message = "Something went wrong on the server." };
            }
            // Only an unknown op yields null here, and it gets no reply.
            if (resp == null) return;

            resp.Op = env.Op;
            // The store is marked changed for every answered request, whether the response is Ok
            // or not.
            Store.MarkChanged();
            NetChannel.SendToClient(sender, new Envelope { Op = "resp", RequestId = env.RequestId, Data = JObject.FromObject(resp) });
        }

        private static Response Dispatch(Ctx ctx, Envelope env)
        {
            // Missing data becomes an empty object, so each request type deserializes with its
            // default field values instead of being null.
            var d = env.Data ?? new JObject();
            // Op names are matched exactly, including case.
            switch (env.Op)
            {
                case "market.browse":  return MarketService.Browse(ctx);
                case "market.list":    return MarketService.List(ctx, d.ToObject<MarketListRequest>());
                case "market.buy":     return MarketService.Buy(ctx, d.ToObject<MarketBuyRequest>());
                case "market.cancel":  return MarketService.Cancel(ctx, d.ToObject<MarketIdRequest>());
                case "market.collect": return MarketService.Collect(ctx);

                case "trade.buy":  return TraderService.Buy(ctx, d.ToObject<TradeBuyRequest>());
                case "trade.sell": return TraderService.Sell(ctx, d.ToObject<TradeSellRequest>());

                case "bank.state":    return BankService.State(ctx);
                case "bank.deposit":  return BankService.Deposit(ctx, d.ToObject<BankDepositRequest>());
                case "bank.withdraw": return BankService.Withdraw(ctx, d.ToObject<BankWithdrawRequest>());

                case "tp.go": return TeleportService.Go(ctx, d.ToObject<TeleportRequest>());

                case "quest.accept":   return QuestService.Accept(ctx, d.ToObject<QuestAcceptRequest>());
                case "quest.abandon":  return QuestService.Abandon(ctx, d.ToObject<QuestIdRequest>());
                case "quest.turnin":   return QuestService.TurnIn(ctx, d.ToObject<QuestTurnInRequest>());
                case "quest.event":    return QuestService.Event(ctx, d.ToObject<QuestEventRequest>());
                case "dialogue.choose": return QuestService.Choose(ctx, d.ToObject<DialogueChooseRequest>());
                case "gambler.roll":   return GamblerService.Roll(ctx, d.ToObject<GamblerRollRequest>());
                case "buffer.buy":     return BufferService.Buy(ctx, d.ToObject<BufferBuyRequest>());

                case "feedback.submit": return FeedbackService.Submit(ctx, d.ToObject<FeedbackRequest>());
                case "admin.faction":   return FactionService.Admin(ctx, d.ToObject<AdminFactionRequest>());
                case "leaderboard.get": return LeaderboardService.Get(ctx);
                case "transmog.apply":  return TransmogService.Apply(ctx, d.ToObject<TransmogRequest>());

                case "admin.zone":        return TerritoryService.AddZone(ctx, d.ToObject<AdminZoneRequest>());
                case "admin.import":      return AdminService.Import(ctx, d.ToObject<AdminImportRequest>());
                case "admin.saveProfile": return AdminService.SaveProfile(ctx, d.ToObject<AdminSaveProfileRequest>());

                // ---------------- writs ----------------
                case "writ.state":     return WritService.State(ctx);
                case "writ.buy":       return WritService.Buy(ctx, d.ToObject<WritBuyRequest>());
                case "writ.ack":       return WritService.Ack(ctx, d.ToObject<WritAckRequest>());
                case "admin.writ":     return WritService.AdminGrant(ctx, d.ToObject<AdminWritRequest>());
                case "ledger":         return WritService.Ledger(ctx);
                case "admin.saveQuest":    return AdminService.SaveQuest(ctx, d.ToObject<AdminSaveQuestRequest>());
                case "admin.deleteQuest":  return AdminService.DeleteQuest(ctx, d.ToObject<QuestIdRequest>());
                case "admin.examples":     return AdminService.Examples(ctx);
                case "admin.place":    return AdminService.Place(ctx, d.ToObject<AdminPlaceRequest>());
                case "admin.register": return AdminService.Register(ctx, d.ToObject<AdminRegisterRequest>());
                case "admin.edit":     return AdminService.Edit(ctx, d.ToObject<AdminEditRequest>());
                case "admin.remove":   return AdminService.Remove(ctx, d.ToObject<NpcRef>());
                case "admin.savePreset": return AdminService.SavePreset(ctx, d.ToObject<AdminSavePresetRequest>());
                case "admin.hammer":   return AdminService.Hammer(ctx);
                case "admin.reload":   return AdminService.Reload(ctx);
                case "admin.list":     return AdminService.List(ctx);

                default:
                    Log.Warn("Unknown op '" + env.Op + "' from " + ctx.Name);
                    return null;
            }
        }

        // ---------------- helpers for services ----------------

        private static Ctx Resolve(long sender)
        {
            var ctx = new Ctx { Peer = sender };
            var peer = ZNet.instance.GetPeer(sender);
            if (peer != null)
            {
                // The player id is the socket's host name, or the sender number when there is no
                // socket. The admin check uses that same id.
                ctx.PlayerId = peer.m_socket?.GetHostName() ?? sender.ToString();
                ctx.Name     = peer.m_playerName;
                ctx.Admin    = ZNet.instance.IsAdmin(ctx.PlayerId);
            }
            else if (sender == ZNet.GetUID() && !ZNet.instance.IsDedicated())
            {
                // The host plays from their own machine and has no peer entry.
                var prof = Game.instance?.GetPlayerProfile();
                // The host id is "host_" plus the profile's player id, or "host_local" without a
                // profile. ContextFor builds the same string to recognise the host. The host is
                // always treated as admin.
                ctx.PlayerId = "host_" + (prof?.GetPlayerID().ToString() ?? "local");
                ctx.Name     = prof?.GetName() ?? "Host";
                ctx.Admin    = true;
            }
            else return null;

            // Player data is fetched from the store by player id. Every resolved Ctx carries it,
            // so services can change it directly.
            ctx.Data = Store.Player(ctx.PlayerId, ctx.Name);
            return ctx;
        }

        public static void PushState(Ctx ctx)
        {
            // Without a live connection there is nobody to send the state to.
            if (ctx == null || ctx.Peer == 0) return;
            NetChannel.SendToClient(ctx.Peer, new Envelope { Op = "state", Data = JObject.FromObject(QuestService.View(ctx.Data)) });
        }

        /// <summary>Deliver effects now when the player is around; let their next login do it otherwise.</summary>
        public static void Deliver(Ctx ctx, Effects fx)
        {
            // An online player gets an unrequested "resp" with op "push" and no request id,
            // followed by fresh state. Otherwise the effects are written into the stored data
            // through ApplyOffline.
            if (ctx.Peer != 0)
            {
                var resp = new Response { Ok = true, Op = "push" };
                fx.ApplyTo(resp);
                NetChannel.SendToClient(ctx.Peer, new Envelope { Op = "resp", Data = JObject.FromObject(resp) });
                PushState(ctx);
            }
            else fx.ApplyOffline(ctx.Data);
        }

        /// <summary>A session for a seller or winner who is asleep; applies to their stored data.</summary>
        public static Ctx ContextFor(string playerId, PlayerData data)
        {
            // Peer stays 0 unless the id is the local host or matches a connected peer's host
            // name, and Deliver then takes its offline path.
            var ctx = new Ctx { PlayerId = playerId, Name = data.Name, Data = data };
            // This rebuilds the host id exactly as Resolve does, so a host-owned record reaches
            // the local host.
            if (!ZNet.instance.IsDedicated() && playerId == "host_" + (Game.instance?.GetPlayerProfile()?.GetPlayerID().ToString() ?? "local")) { ctx.Peer = ZNet.GetUID(); ctx.Admin = true; return ctx; }
            foreach (var p in ZNet.instance.GetPeers())
                if (p.m_socket?.GetHostName() == playerId) { ctx.Peer = p.m_uid; ctx.Admin = ZNet.instance.IsAdmin(playerId); break; }
            return ctx;
        }

        /// <summary>
        /// A blank key counts as met. Otherwise the trimmed key must be set as a global key, and
        /// the result is false while ZoneSystem does not exist.
        /// </summary>
        public static bool HasKey(string key) =>
            string.IsNullOrWhiteSpace(key) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key.Trim()));

        /// <summary>Build a refusal that hands back whatever the player staked.</summary>
        public static Response Fail(string message, params ItemRecord[] refund)
        {
            // Refund items that are null or have a stack of 0 or less are skipped, so Fail("msg",
            // Coins(0)) refunds nothing.
            var r = new Response { Ok = false, Message = message };
            foreach (var i in refund) if (i != null && i.Stack > 0) r.Give.Add(i);
            return r;
        }

        /// <summary>The server's currency as a record, ready to inspect or hand back.</summary>
        public static ItemRecord Coins(int amount) => amount <= 0 ? null : ItemRecord.Plain(Settings.Currency, amount);
    }

    /// <summary>
    /// The prefix runs ServerHost.Shutdown before ZNet's own Shutdown.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class ZNetShutdownPatch
    {
        private static void Prefix() => ServerHost.Shutdown();
    }

    /// <summary>
    /// Stops the server side too when ZNet is destroyed, e.g. on return to the main menu.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNetDestroyPatch
    {
        /// <summary>
        /// When ZNet's Shutdown has already run, this second call finds Running false and returns.
        /// </summary>
        private static void Prefix() => ServerHost.Shutdown();
    }
}
