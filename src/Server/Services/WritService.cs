using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services;

// ---------------------------------------------------------------------------------------------
// Boss writs.
//
// A player may buy the writ for a boss once somebody on the world has defeated it: it hands them
// that boss's key - nothing else. No new gear, no crafting, no stats.
//
// The ledger records when each boss was first defeated and by whom. Defeats that happened before
// the ledger existed are adopted from the world's global keys.
// ---------------------------------------------------------------------------------------------

internal static class WritService
{
    /// <summary>
    /// Ticks run every 30 s, so an unacknowledged writ is refunded between 90 and about 120 s after
    /// creation.
    /// </summary>
    private const float AckTimeoutSeconds = 90f;

    private static float _nextTick;

    private static WritSettings S => ServerHost.Settings.Writs;
    private static WorldData W => ServerHost.Store.Data;

    // ---- defeat observation ------------------------------------------------------------------

    /// <summary>Called with the killer's context and the killed prefab name. Credits the world
    /// ledger when the kill matches a configured boss.</summary>
    public static void RecordBossKill(Ctx ctx, string prefab)
    {
        var boss = S.ByPrefab(prefab);
        if (boss == null) return;

        if (!W.BossLedger.TryGetValue(boss.Key, out var rec))
        {
            // The first-kill time is set once and never overwritten by later kills.
            rec = new BossRecord { FirstKillUtc = DateTime.UtcNow };
            W.BossLedger[boss.Key] = rec;
            ServerHost.Store.Audit("server", $"ledger.first {boss.Key} by {ctx.Name}");
        }
        // Anyone killing the boss within 10 minutes of the first kill is also listed as a first
        // defeater, each name once.
        if (!rec.FirstPlayers.Contains(ctx.Name) && (DateTime.UtcNow - rec.FirstKillUtc).TotalMinutes < 10)
            rec.FirstPlayers.Add(ctx.Name);

        // Every matching kill credits the killer's key, first or not.
        RecordKey(ctx, boss.Key);
    }

    /// <summary>Record that this player now holds the key of a configured boss.</summary>
    public static void RecordKey(Ctx ctx, string key)
    {
        // Unconfigured keys are ignored, and an existing entry keeps its earliest timestamp.
        if (S.Get(key) == null) return;
        if (ctx.Data.BossKeys.ContainsKey(key)) return;
        ctx.Data.BossKeys[key] = DateTime.UtcNow;
        ServerHost.Store.MarkChanged();
    }

    /// <summary>Adopt any global key that is already set but which our ledger thinks nobody has
    /// earned yet (e.g. defeated before this mod was installed). We cannot know who killed it, so
    /// the credited player is unknown.</summary>
    public static void SyncGlobalKeys()
    {
        if (ZoneSystem.instance == null) return;
        foreach (var boss in S.Bosses)
        {
            if (W.BossLedger.ContainsKey(boss.Key)) continue;
            if (!ZoneSystem.instance.GetGlobalKey(boss.Key)) continue;
            // The adoption time stands in as the first-kill time, so any DaysAfterFirstKill delay
            // runs from now and the ledger shows "unknown" defeaters.
            W.BossLedger[boss.Key] = new BossRecord { FirstKillUtc = DateTime.UtcNow };
            ServerHost.Store.Audit("server", $"ledger.first {boss.Key} (global key already set)");
            ServerHost.Store.MarkChanged();
        }
    }

    /// <summary>Does this player hold the key? Reads our per-character ledger and, where
    /// installed, the optional bridge. When the bridge is installed but cannot answer, the result
    /// is flagged as unverifiable.</summary>
    private static bool Has(Ctx ctx, string key, out bool unverifiable)
    {
        unverifiable = false;
        if (ctx.Data.BossKeys.ContainsKey(key)) return true;
        // The bridge answers true (held), false (not held) or null (no answer).
        bool? ynw = YnwBridge.HasKey(ctx, key);
        if (ynw == true) return true;
        // A null answer only counts as unverifiable when the bridge is installed.
        if (ynw == null && YnwBridge.Installed) unverifiable = true;
        return false;
    }

    // ---- state -------------------------------------------------------------------------------

    public static Response State(Ctx ctx) // writs.state
    {
        if (!S.Enabled) return ServerHost.Fail("Boss writs are off on this server.");
        SyncGlobalKeys();
        return new Response { Ok = true, State = JObject.FromObject(View(ctx)) };
    }

    public static WritStateView View(Ctx ctx)
    {
        var view = new WritStateView { YnwInstalled = YnwBridge.Installed };
        // Bosses are ordered by S.Bosses; previous is the entry before, used for the RequireOrder
        // check.
        BossWrit previous = null;
        foreach (var boss in S.Bosses)
        {
            W.BossLedger.TryGetValue(boss.Key, out var rec);
            var row = new BossView
            {
                Key = boss.Key,
                Name = boss.Name,
                Price = boss.Price,
                Item = boss.Item ?? "",
                ItemAmount = boss.ItemAmount,
                FirstKillUtc = rec?.FirstKillUtc,
                FirstPlayers = rec?.FirstPlayers.ToList() ?? new List<string>()
            };
            // HaveKey ignores the unverifiable flag; Blocked reports that case instead.
            row.HaveKey = Has(ctx, boss.Key, out _);
            row.Blocked = Blocked(ctx, boss, previous, rec);
            view.Bosses.Add(row);
            previous = boss;
        }
        return view;
    }

    /// <summary>Why this player cannot buy this writ yet ("" = buyable) - shown on the button.</summary>
    private static string Blocked(Ctx ctx, BossWrit boss, BossWrit previous, BossRecord rec)
    {
        bool unverifiable;
        // Order matters: an already held key wins over every other reason, and an unverifiable
        // state is reported before the ledger checks.
        if (Has(ctx, boss.Key, out unverifiable)) return "You already hold this key.";
        if (unverifiable) return "Your progress can't be verified right now; try again in a moment.";

        if (rec == null) return "Nobody on this world has defeated " + boss.Name + " yet.";

        // Negative delays count as 0. Ceiling rounds up, so 1.2 days left shows "2 days" and 0.3
        // days (7.2 h) shows "8 hours".
        var releaseAt = rec.FirstKillUtc.AddDays(Math.Max(0, S.DaysAfterFirstKill));
        if (DateTime.UtcNow < releaseAt)
        {
            var wait = releaseAt - DateTime.UtcNow;
            return wait.TotalDays >= 1
                ? $"On sale in {Math.Ceiling(wait.TotalDays)} days."
                : $"On sale in {Math.Ceiling(wait.TotalHours)} hours.";
        }

        if (S.RequireOrder && previous != null && !Has(ctx, previous.Key, out unverifiable))
        {
            return unverifiable
                ? "Your progress can't be verified right now; try again in a moment."
                : "Defeat " + previous.Name + " first (or buy that writ).";
        }
        return "";
    }

    // ---- purchase ----------------------------------------------------------------------------

    public static Response Buy(Ctx ctx, WritBuyRequest req) // writs.buy
    {
        // The client took its money out already; if we refuse we must hand the attached items
        // back as well as the payment.
        var given = req?.Given ?? new List<ItemRecord>();
        // The refund is built before any check, so every early refusal returns all attached items
        // plus the paid coins.
        var refund = given.Concat(new[] { ServerHost.Coins(req?.PaidCoins ?? 0) }).ToArray();
        if (!S.Enabled) return ServerHost.Fail("Boss writs are off on this server.", refund);
        var boss = S.Get(req?.Key);
        if (boss == null) return ServerHost.Fail("No such writ.", refund);
        SyncGlobalKeys();

        int idx = S.Bosses.IndexOf(boss);
        W.BossLedger.TryGetValue(boss.Key, out var rec);
        // Same predecessor as View uses, so the button text and the purchase agree.
        var blocked = Blocked(ctx, boss, idx > 0 ? S.Bosses[idx - 1] : null, rec);
        if (blocked.Length > 0) return ServerHost.Fail(blocked, refund);

        // Items the writ costs on top of coins: the client only attaches them, the server
        // takes what is due and hands back the rest.
        var taken = new List<ItemRecord>();
        if (!string.IsNullOrEmpty(boss.Item) && boss.ItemAmount > 0)
        {
            // Matching is case-insensitive and summed over stacks. Needing 5 from stacks of 3 and
            // 4 takes 3, then 2, leaving 2 in the second stack.
            int have = given.Where(g => string.Equals(g.Prefab, boss.Item, StringComparison.OrdinalIgnoreCase)).Sum(g => g.Stack);
            if (have < boss.ItemAmount)
                return ServerHost.Fail($"The writ also costs {boss.ItemAmount}x {boss.Item}.", refund);
            int left = boss.ItemAmount;
            foreach (var g in given)
            {
                if (!string.Equals(g.Prefab, boss.Item, StringComparison.OrdinalIgnoreCase) || left == 0) continue;
                int n = Math.Min(left, g.Stack);
                // The taken portion is split off before the source stack is reduced, so taken plus
                // the leftovers equal what was given.
                taken.Add(g.Copy(n));
                g.Stack -= n;
                left -= n;
            }
        }

        var resp = new Response { Ok = true };
        if (!Payment.Charge(ctx, req, Math.Max(0, boss.Price), resp, out var fail))
        {
            // Refuse, but never destroy what they paid in: the client already cut this out.
            fail.Give.AddRange(given.Where(g => g.Stack > 0));
            fail.Give.AddRange(taken);
            return fail;
        }

        // On success only the leftovers beyond the item cost are returned.
        resp.Give.AddRange(given.Where(g => g.Stack > 0));
        // The pending writ keeps the coins, the source and the taken items so a failed or missing
        // acknowledgement can be refunded exactly.
        var writ = new PendingWrit
        {
            Id = W.NextWritId++,
            PlayerId = ctx.PlayerId,
            Key = boss.Key,
            Coins = boss.Price,
            FromBank = req.FromBank,
            Items = taken,
            CreatedUtc = DateTime.UtcNow
        };
        W.PendingWrits.Add(writ);
        // The writ id travels with the grant so the client's acknowledgement can name it.
        resp.Actions.Add(new ClientAction { Kind = "grantKey", Arg = boss.Key, Extra = writ.Id.ToString() });
        resp.Message = "Writ of " + boss.Name + " granted. Your character now counts " + boss.Name + " as defeated.";
        ServerHost.Store.Audit(ctx.Name, $"writ.buy #{writ.Id} {boss.Key} for {boss.Price} (bank={req.FromBank}) + {taken.Sum(c => c.Stack)} items");
        return resp;
    }

    public static Response Ack(Ctx ctx, WritAckRequest req) // writs.ack
    {
        // The writ must belong to the acknowledging player; an unknown, expired or already settled
        // id gets no response.
        var writ = W.PendingWrits.FirstOrDefault(w => w.Id == req?.WritId && w.PlayerId == ctx.PlayerId);
        if (writ == null) return null;
        // Removing the writ before branching makes each writ settle only once, whether by ack or
        // by the timeout sweep.
        W.PendingWrits.Remove(writ);
        if (req.Ok)
        {
            ctx.Data.BossKeys[writ.Key] = DateTime.UtcNow;
            ServerHost.Store.Audit(ctx.Name, $"writ.ack #{writ.Id} {writ.Key}");
            return null;
        }
        var fx = Refund(writ);
        ServerHost.Store.Audit(ctx.Name, $"writ.failed #{writ.Id} {writ.Key}, refunded");
        var resp = new Response { Ok = false, Message = "The key couldn't be applied; you've been refunded." };
        fx.ApplyTo(resp);
        return resp;
    }

    private static Effects Refund(PendingWrit writ)
    {
        var fx = new Effects();
        var player = ServerHost.Store.Player(writ.PlayerId);
        // Bank-paid writs are refunded straight into the bank; others get the coins back as items.
        if (writ.FromBank) player.BankCoins += writ.Coins;
        else fx.Give.Add(ServerHost.Coins(writ.Coins));
        fx.Give.AddRange(writ.Items);
        return fx;
    }

    // ---- sweep --------------------------------------------------------------------------------

    public static void Tick()
    {
        if (Time.time < _nextTick) return;
        _nextTick = Time.time + 30f;
        SyncGlobalKeys();

        // Expire unacknowledged grants so a disconnect cannot leave coins lost forever.
        var due = W.PendingWrits.Where(w => (DateTime.UtcNow - w.CreatedUtc).TotalSeconds > AckTimeoutSeconds).ToList();
        foreach (var stale in due)
        {
            W.PendingWrits.Remove(stale);
            var player = ServerHost.Store.Player(stale.PlayerId);
            var ctx = ServerHost.ContextFor(stale.PlayerId, player);
            var fx = Refund(stale);
            fx.Messages.Add("Your writ of " + stale.Key + " wasn't confirmed; you've been refunded.");
            ServerHost.Deliver(ctx, fx);
            ServerHost.Store.Audit(player.Name, $"writ.timeout #{stale.Id} {stale.Key}, refunded");
            ServerHost.Store.MarkChanged();
        }
    }

    // ---- admin --------------------------------------------------------------------------------

    public static Response AdminGrant(Ctx ctx, AdminWritRequest req) // writs.adminGrant
    {
        if (!ctx.Admin) return ServerHost.Fail("Admins only.");
        var boss = S.Get(req?.Key);
        if (boss == null) return ServerHost.Fail("No writ with key '" + req?.Key + "'. Known: " + string.Join(", ", S.Bosses.Select(b => b.Key)));
        // Names match case-insensitively; the first match is used.
        var target = ServerHost.Store.Data.Players.FirstOrDefault(kv => string.Equals(kv.Value.Name, req.PlayerName, StringComparison.OrdinalIgnoreCase));
        if (target.Value == null) return ServerHost.Fail("No player called '" + req.PlayerName + "' has been seen on this server.");
        var targetCtx = ServerHost.ContextFor(target.Key, target.Value);
        // A Peer of 0 means the target is not connected.
        if (targetCtx.Peer == 0) return ServerHost.Fail(target.Value.Name + " must be online: the key is written by their own game.");

        // Track the grant too, so the client's acknowledgement settles it like a paid writ.
        var writ = new PendingWrit
        {
            Id = W.NextWritId++,
            PlayerId = target.Key,
            Key = boss.Key,
            CreatedUtc = DateTime.UtcNow   // same sweep clock as paid writs
        };
        W.PendingWrits.Add(writ);
        var fx = new Effects();
        fx.Actions.Add(new ClientAction { Kind = "grantKey", Arg = boss.Key, Extra = writ.Id.ToString() });
        fx.Messages.Add("An admin granted you the writ of " + boss.Name + ".");
        ServerHost.Deliver(targetCtx, fx);
        ServerHost.Store.Audit(ctx.Name, $"admin.writ #{writ.Id} {boss.Key} -> {target.Value.Name}");
        return new Response { Ok = true, Message = "Granting " + boss.Name + " to " + target.Value.Name + "." };
    }

    // ---- rankings -----------------------------------------------------------------------------

    public static Response Ledger(Ctx ctx) // writs.ledger
    {
        SyncGlobalKeys();
        var lines = new List<string>();
        foreach (var boss in S.Bosses)
        {
            W.BossLedger.TryGetValue(boss.Key, out var rec);
            // The holder count reads only the per-character ledger, not the bridge.
            int holders = ServerHost.Store.Data.Players.Values.Count(p => p.BossKeys.ContainsKey(boss.Key));
            lines.Add(rec == null
                ? "  " + boss.Name + ": not yet defeated on this world"
                : "  " + boss.Name + ": first defeated " + rec.FirstKillUtc.ToString("yyyy-MM-dd HH:mm") + "Z by " +
                  (rec.FirstPlayers.Count > 0 ? string.Join(", ", rec.FirstPlayers) : "unknown") +
                  "; " + holders + " player(s) credited");
        }
        // Only admins see the count of unacknowledged writs.
        if (ctx.Admin && W.PendingWrits.Count > 0) lines.Add("  " + W.PendingWrits.Count + " writ(s) awaiting acknowledgement");
        return new Response { Ok = true, Message = "Boss chronicle:\n" + string.Join("\n", lines) };
    }
}
