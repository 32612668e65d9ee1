/*
 * Runs the quest journal on the server: accepting, abandoning and turning in quests, dialogue
 * choices, progress from game events, and timed expiry. Each player's PlayerData holds an
 * ActiveQuest per accepted quest, whose Progress list is indexed by step position in the config
 * definition. Resize pads that list whenever the definition has gained steps, before any indexing.
 * Live step types are counted up by Event. The other step types are item deliveries, paid out of
 * the given items at turn-in. Operations collect items, client actions and messages in an Effects
 * object, copy it into the response, and call PushState when the journal changed. Tick runs on a
 * 30-second throttle and removes expired quests across all stored players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Server.Services
{
    // The journal's rules, referee side. Definitions live in the synced config; what each
    // person has accepted, finished and still owes is their record. Every quest event, whatever
    // raised it, funnels through Event() so a kill is a kill.
    internal static class QuestService
    {
        /// <summary>
        /// Unity time before which Tick does nothing; starts at 0, so the first call runs.
        /// </summary>
        static float _nextTick;

        /// <summary>
        /// Reads the current server settings on every access.
        /// </summary>
        static QuestSettings S => ServerHost.Settings.Quests;

        // --- commands ---

        public static Response Accept(Ctx ctx, QuestAcceptRequest req)
        {
            if (!S.Enabled) return ServerHost.Fail("Quests are off on this server.");
            var q = ServerHost.Config.Current.GetQuest(req?.QuestId);
            if (q == null) return ServerHost.Fail("That quest no longer exists.");
            // An empty Giver lets any profile hand out the quest; otherwise the profile id must
            // match, ignoring case.
            if (!string.IsNullOrEmpty(q.Giver) && !string.Equals(q.Giver, req.ProfileId, StringComparison.OrdinalIgnoreCase))
                return ServerHost.Fail("This isn't who gives that quest.");
            var fx = new Effects();
            // AcceptInternal returns a reason string when the quest can't be taken.
            if (!AcceptInternal(ctx, q, fx, out var why)) return ServerHost.Fail(why);
            var r = new Response { Ok = true, Message = "Accepted: " + q.Name };
            fx.ApplyTo(r);
            ServerHost.PushState(ctx);
            return r;
        }

        public static Response Abandon(Ctx ctx, QuestIdRequest req)
        {
            var q = ServerHost.Config.Current.GetQuest(req?.QuestId);
            // A null id becomes "" so Dictionary.Remove does not throw; the entry is removed even
            // when the quest definition no longer exists.
            if (!ctx.Data.ActiveQuests.Remove(req?.QuestId ?? "")) return ServerHost.Fail("That quest isn't in your journal.");
            var fx = new Effects();
            // onCancel actions run only while the definition still exists.
            if (q != null) ActionRunner.Run(ctx, q.EventActions("onCancel"), fx, null);
            var r = new Response { Ok = true, Message = "Quest abandoned." };
            fx.ApplyTo(r);
            ServerHost.Store.Audit(ctx.Name, "quest.abandon " + req.QuestId);
            ServerHost.PushState(ctx);
            return r;
        }

        public static Response TurnIn(Ctx ctx, QuestTurnInRequest req)
        {
            // The given items are attached to every failure response.
            var given = req?.Given ?? new List<ItemRecord>();
            var q = ServerHost.Config.Current.GetQuest(req?.QuestId);
            if (q == null) return ServerHost.Fail("That quest no longer exists.", given.ToArray());
            var turnIn = q.TurnInProfile;
            // An empty TurnInProfile allows turning in to anyone.
            if (!string.IsNullOrEmpty(turnIn) && !string.Equals(turnIn, req.ProfileId, StringComparison.OrdinalIgnoreCase))
                return ServerHost.Fail("Hand this in to " + turnIn + ".", given.ToArray());
            var fx = new Effects();
            if (!TurnInInternal(ctx, q, given, fx, out var why)) return ServerHost.Fail(why, given.ToArray());
            var r = new Response { Ok = true, Message = "Completed: " + q.Name };
            fx.ApplyTo(r);
            ServerHost.PushState(ctx);
            return r;
        }

        // Any quest event: the client's internal event hook, or server-side leaderboard events
        // (bosses, deaths) that should also advance quests.
        public static Response Event(Ctx ctx, QuestEventRequest req)
        {
            // A null return means there is nothing to send back to the client.
            if (req == null || string.IsNullOrEmpty(req.Kind)) return null;
            var kind = req.Kind.Trim().ToLowerInvariant();
            bool changed = false;
            var fx = new Effects();

            // Server-maintained trophies.
            bool death = kind == "death";
            if (kind == "kill")
            {
                // Each kill adds at least 1 to the kills trophy, even when Amount is 0.
                LeaderboardService.Add(ctx.Data, "kills", Math.Max(1, req.Amount));
                if (req.Boss)
                {
                    LeaderboardService.Add(ctx.Data, "bosses", 1);
                    WritService.RecordBossKill(ctx, req.Target);
                }
            }
            else if (kind == "bosskey") { WritService.RecordKey(ctx, req.Target); return null; }
            else if (kind == "bosskeys") { foreach (var k in (req.Target ?? "").Split(',')) WritService.RecordKey(ctx, k.Trim()); return null; }
            else if (death) LeaderboardService.Add(ctx.Data, "deaths", 1);
            else if (kind == "explore_pct")
            {
                // Exploration percent is clamped to 0–100 and kept only if higher than before; it
                // does not touch quests.
                LeaderboardService.SetMax(ctx.Data, "explored", Math.Max(0, Math.Min(100, req.Amount)));
                return null;
            }

            if (death)
            {
                // Every active quest hears about a death, whichever it is.
                foreach (var a in ctx.Data.ActiveQuests.Values.ToList())
                {
                    var q = ServerHost.Config.Current.GetQuest(a.Id);
                    if (q != null) ActionRunner.Run(ctx, q.EventActions("onDeath"), fx, null);
                }
                // A death marks the journal changed only if one of the actions did.
                changed = fx.StateChanged;
            }
            else foreach (var a in ctx.Data.ActiveQuests.Values.ToList())
            {
                var def = ServerHost.Config.Current.GetQuest(a.Id);
                if (def == null) continue;
                // Padding is needed before Progress[i] is read for steps added to the config after
                // acceptance.
                Resize(a, def);
                for (int i = 0; i < def.Steps.Count; i++)
                {
                    var s = def.Steps[i];
                    // Item-delivery steps and steps already at their amount are skipped.
                    if (!QuestStepTypes.IsLive(s.Type) || a.Progress[i] >= s.Amount) continue;
                    // Explore targets name one step as "questId#index", for example "q1#2", and
                    // must match exactly apart from case.
                    bool hit = kind == "explore"
                        ? s.Type == "explore"
                          && string.Equals(req.Target, $"{def.Id}#{i}", StringComparison.OrdinalIgnoreCase)
                        : s.Matches(kind, req.Target, req.Level);
                    if (!hit) continue;
                    // Progress is capped at the step amount: amount 5, progress 4, event amount 3
                    // gives 5. An event amount of 0 counts as 1.
                    a.Progress[i] = Math.Min(s.Amount, a.Progress[i] + Math.Max(1, req.Amount));
                    changed = true;
                    // The reminder appears when this hit finishes the last live step and the quest
                    // has a turn-in profile.
                    if (a.Progress[i] >= s.Amount && !string.IsNullOrEmpty(def.TurnInProfile) && AllLiveDone(a, def))
                        fx.Messages.Add(def.Name + ": return to " + TurnInName(def) + ".");
                }
            }

            // Nothing changed and nothing to say, so no response.
            if (!changed && fx.Give.Count == 0 && fx.Actions.Count == 0 && fx.Messages.Count == 0) return null;
            var r = new Response { Ok = true };
            fx.ApplyTo(r);
            if (changed) ServerHost.PushState(ctx);
            return r;
        }

        public static Response Choose(Ctx ctx, DialogueChooseRequest req)
        {
            var given = req?.Given ?? new List<ItemRecord>();
            // Null-safe lookup; a missing profile, dialogue or node falls through to the failure
            // below.
            var node = ServerHost.Config.Current.GetProfile(req?.ProfileId)?.Dialogue?.Node(req?.Node);
            if (node == null || req.Choice < 0 || req.Choice >= node.Choices.Count)
                return ServerHost.Fail("That conversation changed; talk to me again.", given.ToArray());
            var choice = node.Choices[req.Choice];
            // Conditions are checked against a fresh view of the player's journal.
            if (!Conditions.Check(choice.Requires, ConditionsFor(ctx))) return ServerHost.Fail("You can't choose that right now.", given.ToArray());
            var fx = new Effects();
            // Choice actions receive the given items, so they can consume them.
            ActionRunner.Run(ctx, choice.Actions, fx, given);
            // A null Next becomes "".
            var r = new Response { Ok = true, Next = choice.Next ?? "" };
            fx.ApplyTo(r);
            // The journal is pushed when the effects report a change or the choice had any actions
            // at all.
            if (fx.StateChanged || choice.Actions.Count > 0) ServerHost.PushState(ctx);
            return r;
        }

        // --- shared operations (commands, dialogue, scripted events) ---

        public static bool AcceptInternal(Ctx ctx, QuestDef q, Effects fx, out string why)
        {
            // Availability returns null when the quest can be taken, otherwise the reason.
            why = QuestRules.Availability(q, View(ctx.Data), ServerHost.HasKey, DateTime.UtcNow);
            if (why != null) return false;
            var a = new ActiveQuest { Id = q.Id, AcceptedUtc = DateTime.UtcNow };
            a.ExpiresUtc = q.TimeLimitHours > 0 ? DateTime.UtcNow.AddHours(q.TimeLimitHours) : (DateTime?)null;
            // One zero progress counter per step, in step order.
            a.Progress = q.Steps.Select(_ => 0).ToList();
            // Any existing entry with the same id is replaced.
            ctx.Data.ActiveQuests[q.Id] = a;
            // Marked changed before the onAccept actions run, so the push happens even if they add
            // nothing.
            fx.StateChanged = true;
            ActionRunner.Run(ctx, q.EventActions("onAccept"), fx, null);
            ServerHost.Store.Audit(ctx.Name, "quest.accept " + q.Id);
            return true;
        }

        public static bool TurnInInternal(Ctx ctx, QuestDef q, List<ItemRecord> given, Effects fx, out string why)
        {
            why = null;
            // Every check below runs before the quest is removed, so a failed turn-in leaves the
            // journal unchanged.
            if (!ctx.Data.ActiveQuests.TryGetValue(q.Id, out var a)) { why = "That quest isn't in your journal."; return false; }
            Resize(a, q);
            if (!AllLiveDone(a, q)) { why = "You haven't finished that yet."; return false; }
            // Check every payment before taking any of it.
            var paid = given.Where(g => g != null && g.Stack > 0).Select(g => g.Copy(g.Stack)).ToList();
            // Each delivery step draws from the shared pool, so two steps for the same item need
            // enough for both. For a need of 10 from stacks of 6 and 7, 6 and then 4 are used,
            // leaving 3.
            foreach (var step in q.Steps.Where(s => !QuestStepTypes.IsLive(s.Type)))
            {
                int need = step.Amount;
                foreach (var p in paid.Where(p => string.Equals(p.Prefab, step.Target, StringComparison.OrdinalIgnoreCase)))
                {
                    int used = Math.Min(need, p.Stack);
                    p.Stack -= used;
                    need -= used;
                    if (need == 0) break;
                }
                if (need > 0) { why = $"You still need {need} more {step.Target}."; return false; }
            }
            // Hand back whatever was given beyond what the steps needed.
            fx.Give.AddRange(paid.Where(p => p.Stack > 0));
            ctx.Data.ActiveQuests.Remove(q.Id);
            ctx.Data.CompletedQuests[q.Id] = DateTime.UtcNow;
            ctx.Data.QuestCompletions.TryGetValue(q.Id, out var prior);
            // Counts repeat completions; a missing entry starts from 0.
            ctx.Data.QuestCompletions[q.Id] = prior + 1;
            LeaderboardService.Add(ctx.Data, "quests", 1);
            fx.StateChanged = true;
            var rw = q.Rewards;
            // Reward items with no name are skipped; amount and quality are floored at 1.
            foreach (var it in rw.Items)
                if (!string.IsNullOrEmpty(it.Item)) fx.Give.Add(new ItemRecord { Prefab = it.Item, Stack = Math.Max(1, it.Amount), Quality = Math.Max(1, it.Quality) });
            if (rw.Coins > 0)
            {
                // Coins go either straight into the bank balance or into the handout as a coin
                // item.
                if (rw.CoinsToBank) ctx.Data.BankCoins += rw.Coins; else fx.Give.Add(ServerHost.Coins(rw.Coins));
            }
            if (!string.IsNullOrEmpty(rw.Skill) && rw.SkillXp > 0) fx.Actions.Add(new ClientAction { Kind = "skillXp", Arg = rw.Skill, Amount = rw.SkillXp });
            if (!string.IsNullOrEmpty(rw.Buff)) fx.Actions.Add(new ClientAction { Kind = "buff", Arg = ServerHost.Config.Current.BuffEffectName(rw.Buff), Amount = rw.BuffSeconds });
            // Unlocks are added once, ignoring case.
            foreach (var u in rw.UnlockQuests)
                if (!ctx.Data.UnlockedQuests.Contains(u, StringComparer.OrdinalIgnoreCase)) ctx.Data.UnlockedQuests.Add(u);
            ActionRunner.Run(ctx, q.EventActions("onComplete"), fx, null);
            ServerHost.Store.Audit(ctx.Name, $"quest.complete {q.Id} (#{prior + 1})");
            return true;
        }

        // --- expiry ---

        public static void Tick()
        {
            // Throttled to one pass every 30 seconds of Unity time.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 30f;
            var now = DateTime.UtcNow;
            foreach (var pair in ServerHost.Store.Data.Players)
            {
                var data = pair.Value;
                // Snapshot, so expired quests can be removed from the dictionary during the loop.
                foreach (var a in data.ActiveQuests.Values.Where(a => a.ExpiresUtc.HasValue && a.ExpiresUtc.Value <= now).ToList())
                {
                    data.ActiveQuests.Remove(a.Id);
                    var q = ServerHost.Config.Current.GetQuest(a.Id);
                    var ctx = ServerHost.ContextFor(pair.Key, data);
                    var fx = new Effects();
                    if (q != null) ActionRunner.Run(ctx, q.EventActions("onTimeout"), fx, null);
                    // The failure notice is inserted first, ahead of any messages from onTimeout
                    // actions.
                    fx.Messages.Insert(0, "Quest failed: " + (q?.Name ?? a.Id) + " ran out of time.");
                    ServerHost.Deliver(ctx, fx);
                    ServerHost.Store.Audit(data.Name, "quest.timeout " + a.Id);
                    // Marks the store dirty, because quests were removed outside a player request.
                    ServerHost.Store.MarkChanged();
                }
            }
        }

        // --- views and conditions ---

        public static PlayerStateView View(PlayerData p)
        {
            // Copies the player's collections so the view can't change the stored data.
            var cfg = ServerHost.Config.Current;
            var v = new PlayerStateView
            {
                Completed = new Dictionary<string, DateTime>(p.CompletedQuests),
                Unlocked = p.UnlockedQuests.ToList(),
                Factions = p.Factions.ToList(),
                MaxActive = Math.Max(1, S.MaxActive),
            };
            foreach (var a in p.ActiveQuests.Values)
            {
                var q = cfg.GetQuest(a.Id);
                // Quests whose definition is gone are left out of the view.
                if (q == null) continue;
                // Padding here also grows the stored Progress list.
                Resize(a, q);
                var av = new ActiveQuestView { Id = q.Id, Name = q.Name, Description = q.Description, TurnIn = q.TurnInProfile, ExpiresUtc = a.ExpiresUtc, LiveStepsDone = AllLiveDone(a, q) };
                for (int i = 0; i < q.Steps.Count; i++)
                {
                    var s = q.Steps[i];
                    // Talk steps show their NPC as the target.
                    av.Steps.Add(new StepView { Type = s.Type, Target = s.Type == "talk" ? s.Npc : s.Target, Text = QuestRules.Describe(s),
                        Have = a.Progress[i], Need = s.Amount, MinLevel = s.MinLevel, X = s.X, Y = s.Y, Z = s.Z, Radius = s.Radius,
                        Done = QuestStepTypes.IsLive(s.Type) && a.Progress[i] >= s.Amount });
                }
                v.Active.Add(av);
            }
            return v;
        }

        public static ConditionContext ConditionsFor(Ctx ctx) =>
            new ConditionContext { State = View(ctx.Data), HasKey = ServerHost.HasKey };

        /// <summary>
        /// Only grows the list; extra counters left by removed steps are kept, and the loops
        /// bounded by the step count ignore them.
        /// </summary>
        static void Resize(ActiveQuest a, QuestDef q) { while (a.Progress.Count < q.Steps.Count) a.Progress.Add(0); }

        /// <summary>
        /// True when every live step has reached its amount, and also when the quest has no live
        /// steps.
        /// </summary>
        static bool AllLiveDone(ActiveQuest a, QuestDef q)
        {
            for (int i = 0; i < q.Steps.Count; i++)
                if (QuestStepTypes.IsLive(q.Steps[i].Type) && a.Progress[i] < q.Steps[i].Amount) return false;
            return true;
        }

        // The turn-in NPC's display name, falling back to its profile id.
        static string TurnInName(QuestDef q) => ServerHost.Config.Current.GetProfile(q.TurnInProfile)?.Name ?? q.TurnInProfile;
    }
}
