/*
 * Turns config-defined action lists into effects on a player. Run reads each action's name and
 * value through Arg and runs it in isolation, so one failing action does not stop the rest. Item,
 * coin, client-side and teleport actions collect in an Effects. Bank, quest and faction actions
 * change ctx.Data at once and flag StateChanged, and key actions set or remove world global keys.
 * ServerHost.Deliver later applies the Effects to a live reply with ApplyTo, or to stored data
 * with ApplyOffline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services
{
    /// <summary>Accumulates what a reply should move once it leaves the server.</summary>
    internal class Effects
    {
        public List<ItemRecord> Give = new List<ItemRecord>();
        public List<ItemRecord> Take = new List<ItemRecord>();
        public List<ClientAction> Actions = new List<ClientAction>();
        public List<string> Messages = new List<string>();
        public float[] TeleportTo;
        public bool StateChanged;

        /// <summary>
        /// Null entries and stacks of 0 or less are dropped, which is how a coin action of 0
        /// disappears: Coins returns null for it.
        /// </summary>
        public void ApplyTo(Response r)
        {
            r.Give.AddRange(Give.FindAll(i => i != null && i.Stack > 0));
            r.Take.AddRange(Take.FindAll(i => i != null && i.Stack > 0));
            r.Actions.AddRange(Actions);
            if (TeleportTo != null) r.TeleportTo = TeleportTo;
            // The existing message comes first, then each collected message, with empty ones
            // skipped and a newline between them. For example, "Bought" plus ["", "Quest started"]
            // becomes "Bought\nQuest started".
            if (Messages.Count > 0) r.Message = string.Join("\n", new[] { r.Message }.Concat(Messages).Where(m => !string.IsNullOrEmpty(m)));
        }

        /// <summary>Used when the player is not logged in, so nothing disappears before they reconnect.</summary>
        public void ApplyOffline(PlayerData p)
        {
            // Only Give is applied offline. Plain currency of quality 1 or less is added to
            // PayoutCoins, and every other item is queued in PayoutItems. Take, Actions,
            // TeleportTo and Messages are not applied here.
            foreach (var i in Give.FindAll(i => i != null && i.Stack > 0))
            {
                if (string.Equals(i.Prefab, ServerHost.Settings.Currency, StringComparison.OrdinalIgnoreCase) && i.Quality <= 1)
                    p.PayoutCoins += i.Stack;
                else p.PayoutItems.Add(i);
            }
        }
    }

    internal static class ActionRunner
    {
        // Actions only the client can perform.
        private static readonly HashSet<string> ClientOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "openShop" };
        public static bool IsClientOnly(string name) => ClientOnly.Contains(name);
        /// <summary>
        /// The given items are passed only to "completeQuest", as the items handed in for the
        /// turn-in.
        /// </summary>
        public static void Run(Ctx ctx, IEnumerable<Dictionary<string, object>> actions, Effects fx, List<ItemRecord> given = null)
        {
            if (actions == null) return;
            foreach (var map in actions)
            {
                string name = Arg.Name(map);
                object v = Arg.Value(map);
                // A failure is logged and the loop continues with the next action.
                try { RunOne(ctx, name, v, fx, given); }
                catch (Exception e) { Log.Error($"Action '{name}' for {ctx.Name} failed: {e.Message}"); }
            }
        }

        private static void RunOne(Ctx ctx, string name, object v, Effects fx, List<ItemRecord> given)
        {
            // The scalar form of the value serves the actions that take a single name or text.
            string s = Arg.Scalar(v);
            // Names are lower-cased first, so action names in config match regardless of case.
            switch (name.ToLowerInvariant())
            {
                // The value is either a map with item, amount and quality, or a bare prefab name
                // that gives a stack of 1 at quality 1. Quality is raised to at least 1.
                case "giveitem":      fx.Give.Add(new ItemRecord { Prefab = Arg.IsMap(v) ? Arg.Str(v, "item", "") : s, Stack = Arg.IsMap(v) ? Arg.Int(v, "amount", 1) : 1, Quality = Arg.IsMap(v) ? Math.Max(1, Arg.Int(v, "quality", 1)) : 1 }); break;
                case "takeitem":      fx.Take.Add(ItemRecord.Plain(Arg.IsMap(v) ? Arg.Str(v, "item", "") : s, Arg.IsMap(v) ? Arg.Int(v, "amount", 1) : 1)); break;
                case "givecoins":     fx.Give.Add(ServerHost.Coins(Arg.Int(v, 0))); break;
                case "takecoins":     fx.Take.Add(ServerHost.Coins(Arg.Int(v, 0))); break;
                // The bank balance changes immediately in stored data rather than through Effects,
                // so it also applies when the player is offline.
                case "bankcoins":     ctx.Data.BankCoins += Arg.Int(v, 0); fx.Messages.Add($"{Arg.Int(v, 0)} coins were paid into your bank."); break;
                case "heal":          fx.Actions.Add(new ClientAction { Kind = "heal", Amount = Arg.Float(v, 50f) }); break;
                // The configured buff name is mapped to an effect name before it is sent.
                case "buff":          fx.Actions.Add(new ClientAction { Kind = "buff", Arg = ServerHost.Config.Current.BuffEffectName(Arg.IsMap(v) ? Arg.Str(v, "name", "") : s), Amount = Arg.IsMap(v) ? Arg.Float(v, "seconds", 0f) : 0f }); break;
                case "removebuff":    fx.Actions.Add(new ClientAction { Kind = "removeBuff", Arg = ServerHost.Config.Current.BuffEffectName(s) }); break;
                case "skillxp":       fx.Actions.Add(new ClientAction { Kind = "skillXp", Arg = Arg.Str(v, "skill", ""), Amount = Arg.Float(v, "amount", 1f) }); break;
                // Each teleport action replaces the previous target, so the last one in the list
                // wins.
                case "teleport":      fx.TeleportTo = new[] { Arg.Float(v, "x", 0f), Arg.Float(v, "y", 0f), Arg.Float(v, "z", 0f) }; break;
                case "message":       fx.Messages.Add(s); break;
                case "startquest":
                {
                    var q = ServerHost.Config.Current.GetQuest(s);
                    if (q == null) { Log.Warn("startQuest: no quest '" + s + "'"); break; }
                    // When the quest cannot be accepted, its reason is shown to the player as a
                    // message.
                    if (!QuestService.AcceptInternal(ctx, q, fx, out var why)) fx.Messages.Add(why);
                    break;
                }
                case "completequest":
                {
                    var q = ServerHost.Config.Current.GetQuest(s);
                    if (q == null) { Log.Warn("completeQuest: no quest '" + s + "'"); break; }
                    // Without given items, the turn-in is attempted with an empty list.
                    if (!QuestService.TurnInInternal(ctx, q, given ?? new List<ItemRecord>(), fx, out var why)) fx.Messages.Add(why);
                    break;
                }
                case "abandonquest":  if (ctx.Data.ActiveQuests.Remove(s)) fx.StateChanged = true; break;
                // The check ignores case, so an unlocked quest id is not added twice in different
                // casing.
                case "unlockquest":   if (!ctx.Data.UnlockedQuests.Contains(s, StringComparer.OrdinalIgnoreCase)) { ctx.Data.UnlockedQuests.Add(s); fx.StateChanged = true; } break;
                // Global keys belong to the whole world, not just this player.
                case "setkey":        ZoneSystem.instance?.SetGlobalKey(s); break;
                case "removekey":     ZoneSystem.instance?.RemoveGlobalKey(s); break;
                case "joinfaction":
                {
                    var f = ServerHost.Config.Current.GetFaction(s);
                    if (f == null) { Log.Warn("joinFaction: no faction '" + s + "'"); break; }
                    // The faction's configured Id is stored rather than the text given in the
                    // action, and every client receives the updated faction list.
                    if (!ctx.Data.Factions.Contains(f.Id, StringComparer.OrdinalIgnoreCase)) { ctx.Data.Factions.Add(f.Id); fx.StateChanged = true; ServerHost.BroadcastFactions(); }
                    break;
                }
                case "leavefaction":
                    if (ctx.Data.Factions.RemoveAll(f => string.Equals(f, s, StringComparison.OrdinalIgnoreCase)) > 0) { fx.StateChanged = true; ServerHost.BroadcastFactions(); } break;
                case "leaveallfactions":
                    if (ctx.Data.Factions.Count > 0) { fx.StateChanged = true; ctx.Data.Factions.Clear(); ServerHost.BroadcastFactions(); } break;
                case "openshop":
                    fx.Actions.Add(new ClientAction { Kind = "openShop", Arg = s }); break;
                default: Log.Warn("Unknown action '" + name + "'"); break;
            }
        }
    }
}
