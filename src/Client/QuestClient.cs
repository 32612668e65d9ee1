/*
 * Tracks quest progress on the client and sends it to the server. Harmony hooks for kills, player
 * death, piece placement and crafting, plus the periodic Tick, all call Report, which sends
 * "quest.event" through ClientState.Send. Server state arrives through SetState, which replaces
 * the cached PlayerStateView and trims the set of explore steps already reported. Turn-in checks
 * the live steps and inventory counts first, then takes the items and sends them with
 * "quest.turnin". RunAction applies server-defined actions to the local player.
 */
using System.Collections.Generic;
using System.Linq;
using SolnoNia.Shared;
using SolnoNia.UI;
using UnityEngine;

namespace SolnoNia.Client
{
    static class QuestClient
    {
        public static PlayerStateView State { get; private set; } = new PlayerStateView();

        public static void SetState(PlayerStateView state)
        {
            // A null state falls back to an empty view, so State itself is never null after this
            // call.
            State = state ?? new PlayerStateView();
            // Keeps only explore keys whose "questId#" prefix matches a still-active quest. For
            // example, "q1#2" stays while q1 is active, and "q10#0" is not kept by q1 because the
            // "#" is part of the match.
            ExploreSent.RemoveWhere(k => !State.Active.Any(a => k.StartsWith(a.Id + "#", System.StringComparison.OrdinalIgnoreCase)));
            QuestJournal.Refresh();
        }

        public static void Reset()
        {
            State = new PlayerStateView();
            ExploreSent.Clear();
        }

        public static void Report(string kind, string target = "", int amount = 1, int level = 1, bool boss = false)
        {
            if (ClientState.Config == null)
            {
                return;
            }
            // With no active quests, only kill, death, explore_pct and bosskey-prefixed events
            // still go out. Every other kind is dropped here without a request.
            if (State.Active.Count == 0 && kind != "kill" && kind != "death" && kind != "explore_pct" && !kind.StartsWith("bosskey"))
            {
                return;
            }
            ClientState.Send("quest.event", new QuestEventRequest
            {
                Kind     = kind,
                Target   = target ?? "",
                Amount   = amount,
                Level    = level,
                Boss     = boss,
            }, null);
        }

        /// <summary>
        /// Time.time before which TickExplored does nothing; it spaces explored-map reports 60
        /// seconds apart.
        /// </summary>
        static float _nextExploredReport;

        public static void TickExplored()
        {
            if (Minimap.instance == null || Player.m_localPlayer == null || Time.time < _nextExploredReport)
            {
                return;
            }
            // The next time is set before the map is inspected, so a missing or empty explored
            // array also waits the full 60 seconds.
            _nextExploredReport = Time.time + 60f;
            var explored = Minimap.instance.m_explored;
            if (explored == null || explored.Length == 0)
            {
                return;
            }
            int done = 0;
            for (int i = 0; i < explored.Length; i++)
            {
                if (explored[i])
                {
                    done++;
                }
            }
            // Sends the explored share as a whole percentage. For example, 2500 of 10000 cells
            // explored gives 25.
            Report("explore_pct", "", Mathf.RoundToInt(done * 100f / explored.Length));
        }

        public static void OnTalk(string profileId)
        {
            Report("talk", profileId);
        }

        /// <summary>
        /// Holds "questId#stepIndex" keys of explore steps already reported, so each area is sent
        /// once even before the server marks the step Done. SetState prunes it and Reset clears it.
        /// </summary>
        static readonly HashSet<string> ExploreSent = new();
        static float _nextExploreCheck;

        public static void Tick()
        {
            TickExplored();
            var player = Player.m_localPlayer;
            if (player == null || Time.time < _nextExploreCheck)
            {
                return;
            }
            // Explore areas are checked at most once per second, while TickExplored is still
            // called on every Tick.
            _nextExploreCheck = Time.time + 1f;
            Vector3 pos = player.transform.position;
            foreach (var q in State.Active)
            {
                for (int i = 0; i < q.Steps.Count; i++)
                {
                    var s = q.Steps[i];
                    if (s.Type != "explore" || s.Done)
                    {
                        continue;
                    }
                    string key = q.Id + "#" + i;
                    if (ExploreSent.Contains(key))
                    {
                        continue;
                    }
                    // The target takes the player's own height, so only horizontal distance
                    // counts.
                    Vector3 target = new Vector3(s.X, pos.y, s.Z);
                    // The radius has a floor of 2. A step with radius 0 triggers within 2 units.
                    if (Vector3.Distance(pos, target) <= Mathf.Max(2f, s.Radius))
                    {
                        ExploreSent.Add(key);
                        Report("explore", key);
                    }
                }
            }
        }

        /// <summary>
        /// Server-tracked live steps must be reported done through LiveStepsDone. Each other step
        /// needs at least Need of its Target in the inventory, counted by InventoryHelper.Count.
        /// </summary>
        public static bool CanTurnIn(ActiveQuestView q)
        {
            if (!q.LiveStepsDone)
            {
                return false;
            }
            foreach (var s in q.Steps.Where(s => !QuestStepTypes.IsLive(s.Type)))
            {
                if (InventoryHelper.Count(s.Target) < s.Need)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes each non-live step's items from the inventory and records only the amounts
        /// actually removed, skipping zeros. A null quest yields an empty list. It does not check
        /// CanTurnIn itself.
        /// </summary>
        public static List<ItemRecord> CollectFor(ActiveQuestView q)
        {
            var taken = new List<ItemRecord>();
            if (q == null)
            {
                return taken;
            }
            foreach (var s in q.Steps.Where(s => !QuestStepTypes.IsLive(s.Type)))
            {
                int removed = InventoryHelper.Take(s.Target, s.Need);
                if (removed > 0)
                {
                    taken.Add(ItemRecord.Plain(s.Target, removed));
                }
            }
            return taken;
        }

        public static void TurnIn(ActiveQuestView q, string profileId, System.Action<Response> done = null)
        {
            if (!CanTurnIn(q))
            {
                ClientState.Notify("You haven't got everything yet.");
                return;
            }
            // Items are taken before sending, so Given lists what really left the inventory.
            var given = CollectFor(q);
            ClientState.Send("quest.turnin", new QuestTurnInRequest
            {
                QuestId   = q.Id,
                ProfileId = profileId,
                Given     = given,
            }, r =>
            {
                ClientState.Notify(r.Message);
                done?.Invoke(r);
            });
        }

        /// <summary>
        /// The delegates read live game state when a condition is evaluated, not when the context
        /// is built. Keys are false when there is no ZoneSystem, and skill names parse
        /// case-insensitively into Skills.SkillType.
        /// </summary>
        public static ConditionContext Conditions() => new ConditionContext
        {
            State = State,
            HasKey = k => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k),
            HasItem = (item, n) => InventoryHelper.CountAny(item) >= n,
            SkillAtLeast = (skill, level) =>
                System.Enum.TryParse<Skills.SkillType>(skill, true, out var t)
                && Player.m_localPlayer != null
                && Player.m_localPlayer.GetSkills().GetSkillLevel(t) >= level,
        };

        public static void RunAction(ClientAction a)
        {
            var player = Player.m_localPlayer;
            if (a == null || player == null)
            {
                return;
            }
            // Unknown kinds fall through and do nothing.
            switch (a.Kind)
            {
                case "heal":
                    // A negative Amount is clamped to 0.
                    player.Heal(Mathf.Max(0f, a.Amount), showText: true);
                    break;
                case "buff":
                    if (string.IsNullOrEmpty(a.Arg))
                    {
                        break;
                    }
                    // The status effect is found by the stable hash of its name. An Amount above 0
                    // overrides its duration; otherwise the effect keeps its own.
                    var se = player.GetSEMan().AddStatusEffect(a.Arg.GetStableHashCode(), true);
                    if (se == null)
                    {
                        Log.Warn("Buff '" + a.Arg + "' not found");
                    }
                    else if (a.Amount > 0f)
                    {
                        se.m_ttl = a.Amount;
                    }
                    break;
                case "removeBuff":
                    if (!string.IsNullOrEmpty(a.Arg))
                    {
                        player.GetSEMan().RemoveStatusEffect(a.Arg.GetStableHashCode());
                    }
                    break;
                case "skillXp":
                    if (System.Enum.TryParse<Skills.SkillType>(a.Arg, true, out var skill))
                    {
                        // Skill XP has a floor of 0.01, so a zero or negative Amount still raises
                        // the skill slightly.
                        player.RaiseSkill(skill, Mathf.Max(0.01f, a.Amount));
                    }
                    else
                    {
                        Log.Warn("Unknown skill '" + a.Arg + "'");
                    }
                    break;
                case "openShop":
                    DialoguePanel.OpenShop();
                    break;
                case "message":
                    ClientState.Notify(a.Arg);
                    break;
                case "grantKey":
                    WritClient.Grant(a);
                    break;
            }
        }
    }

    /// <summary>
    /// Runs before Character.OnDeath. It reports a kill only when the dying non-player's last hit
    /// came from the local player, with the prefab name, a level of at least 1 and the boss flag.
    /// Any exception is logged, so tracking cannot break death handling.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class CharacterDeathPatch
    {
        static void Prefix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer() || Player.m_localPlayer == null)
                {
                    return;
                }
                if (__instance.m_lastHit?.GetAttacker() != Player.m_localPlayer)
                {
                    return;
                }
                QuestClient.Report("kill", Utils.GetPrefabName(__instance.gameObject),
                    1,
                    Mathf.Max(1, __instance.GetLevel()),
                    __instance.IsBoss());
            }
            catch (System.Exception e)
            {
                Log.Warn("Kill tracking failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Reports the local player's death before the game processes it; other players' deaths are
    /// ignored.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    static class PlayerDeathPatch
    {
        static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                QuestClient.Report("death");
            }
        }
    }

    /// <summary>
    /// Runs after PlacePiece and reports the placed piece's prefab name as a build event for the
    /// local player.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    static class PlacePiecePatch
    {
        static void Postfix(Player __instance, Piece piece)
        {
            if (__instance != Player.m_localPlayer || piece == null)
            {
                return;
            }
            QuestClient.Report("build", Utils.GetPrefabName(piece.gameObject));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static class DoCraftingPatch
    {
        /// <summary>
        /// Saves the recipe's item name and its count before crafting in __state for the Postfix. A
        /// missing recipe or item gives a null name, and Postfix then does nothing.
        /// </summary>
        static void Prefix(InventoryGui __instance, Player player, out (string item, int count) __state)
        {
            string item = __instance.m_craftRecipe?.m_item
                ? __instance.m_craftRecipe.m_item.gameObject.name : null;
            __state = (item, item == null ? 0 : InventoryHelper.CountAny(item));
        }

        static void Postfix(Player player, (string item, int count) __state)
        {
            if (__state.item == null || player != Player.m_localPlayer)
            {
                return;
            }
            // The gain is the count difference across crafting. For example, 3 before and 5 after
            // reports craft with amount 2.
            int gained = InventoryHelper.CountAny(__state.item) - __state.count;
            if (gained > 0)
            {
                QuestClient.Report("craft", __state.item, gained);
            }
        }
    }
}
