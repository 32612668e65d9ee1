using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Client
{
    /// <summary>
    /// Everything a faction DOES to the local client. All effects are client-local.
    /// </summary>
    internal static class FactionClient
    {
        /// <summary>
        /// Roster of other players' factions, keyed by player id. SetMembers replaces it whole and
        /// never merges into it.
        /// </summary>
        private static Dictionary<long, List<string>> _members = new Dictionary<long, List<string>>();
        /// <summary>
        /// Effect names this class has put on the local player. Tick only ever removes names found
        /// in this set.
        /// </summary>
        private static readonly HashSet<string> AppliedBuffs = new HashSet<string>();
        private static float _nextTick;

        public static void SetMembers(FactionMembersMessage msg)
        {
            // A null message clears the roster instead of keeping the old one.
            _members = msg?.Members ?? new Dictionary<long, List<string>>();
        }

        public static void Reset()
        {
            _members = new Dictionary<long, List<string>>();
            AppliedBuffs.Clear();
            // Aggro is keyed by Unity instance IDs, so it is dropped together with the rest of the
            // session state.
            Aggro.Clear();
        }

        /// <summary>MY factions — the ones I'm in.</summary>
        public static IEnumerable<FactionDef> Mine()
        {
            ConfigBundle cfg = ClientState.Config;
            if (cfg == null) yield break;
            // The local player's factions come from quest state, not the roster. Ids the config
            // doesn't know are skipped silently.
            foreach (string id in QuestClient.State.Factions)
            {
                FactionDef f = cfg.GetFaction(id);
                if (f != null) yield return f;
            }
        }

        public static string Names() => string.Join(", ", Mine().Select(f => f.Name));

        /// <summary>Any player's factions — me from quest state, everyone else from the roster.</summary>
        private static IEnumerable<FactionDef> FactionsOf(Player player)
        {
            ConfigBundle cfg = ClientState.Config;
            if (cfg == null || player == null) yield break;

            // The local player goes through Mine(), so this agrees with every check that uses
            // quest state.
            if (player == Player.m_localPlayer)
            {
                foreach (FactionDef f in Mine()) yield return f;
                yield break;
            }
            if (!_members.TryGetValue(player.GetPlayerID(), out List<string> ids)) yield break;
            foreach (string id in ids)
            {
                FactionDef f = cfg.GetFaction(id);
                if (f != null) yield return f;
            }
        }

        /// <summary>
        /// Prefab and name lists are matched case-insensitively.
        /// </summary>
        private static bool Has(IEnumerable<string> list, string name) =>
            list.Any(x => string.Equals(x, name, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>Summed bonus for one skill across the player's factions.</summary>
        public static float SkillBonus(Skills.SkillType type)
        {
            // Bonuses from several factions add up. For example, two factions with Swords +5 give
            // +10. Clamping to 0–100 happens in SkillLevelPatch.
            float total = 0f;
            foreach (FactionDef f in Mine())
                foreach (KeyValuePair<string, float> kv in f.SkillBonuses)
                    if (string.Equals(kv.Key, type.ToString(), System.StringComparison.OrdinalIgnoreCase)) total += kv.Value;
            return total;
        }

        /// <summary>Refusal text for anything from a faction the player isn't in, or null when the item is fine.</summary>
        public static string ItemBlock(string prefab)
        {
            ConfigBundle cfg = ClientState.Config;
            if (cfg == null || string.IsNullOrEmpty(prefab)) return null;
            // A prefab is refused if any owning faction lacks the player. Being in one of two
            // owning factions is not enough. The first such faction in config order supplies the
            // message.
            foreach (FactionDef f in cfg.Factions)
                if (Has(f.MemberOnlyItems, prefab) && !QuestClient.State.InFaction(f.Id))
                    return "Only the " + f.Name + " may use that.";
            return null;
        }

        public static string PieceBlock(string prefab)
        {
            ConfigBundle cfg = ClientState.Config;
            if (cfg == null || string.IsNullOrEmpty(prefab)) return null;
            foreach (FactionDef f in cfg.Factions)
                if (Has(f.MemberOnlyPieces, prefab) && !QuestClient.State.InFaction(f.Id))
                    return "Only the " + f.Name + " may build that.";
            return null;
        }

        /// <summary>True when somebody else's faction owns this craft and the player isn't a member.</summary>
        public static bool RecipeLocked(string itemPrefab)
        {
            ConfigBundle cfg = ClientState.Config;
            if (cfg == null || string.IsNullOrEmpty(itemPrefab)) return false;
            // Same rule as ItemBlock: any owning faction the player isn't in locks the recipe.
            return cfg.Factions.Any(f => Has(f.MemberOnlyRecipes, itemPrefab) && !QuestClient.State.InFaction(f.Id));
        }

        /// <summary>Whether one of the player's factions forbids picking up this item.</summary>
        public static bool PickupBlocked(string prefab) => Mine().Any(f => Has(f.BlockedPickups, prefab));

        /// <summary>Periodic status upkeep: keeps each faction's buff applied and removes the ones no longer owed.</summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Runs at most once every 5 s. The first call runs at once because _nextTick starts at
            // 0.
            if (player == null || ClientState.Config == null || Time.time < _nextTick) return;
            _nextTick = Time.time + 5f;

            // Factions without a buff add nothing. Names are resolved through the config so they
            // can match real effect names.
            HashSet<string> want = new HashSet<string>(
                Mine().Where(f => !string.IsNullOrEmpty(f.Buff)).Select(f => ClientState.Config.BuffEffectName(f.Buff)));

            SEMan sem = player.GetSEMan();
            foreach (string name in want)
            {
                // Status effects are looked up by the stable hash of their name, matching the hash
                // used in RemoveStatusEffect below.
                int hash = name.GetStableHashCode();
                if (!sem.HaveStatusEffect(hash))
                {
                    StatusEffect inst = sem.AddStatusEffect(hash, true);
                    if (inst != null) inst.m_ttl = 0f;   // faction standing, not a timed potion
                }
                // The name is recorded even when the effect was already present. It will then be
                // removed once no faction wants it.
                AppliedBuffs.Add(name);
            }
            // ToList takes a copy because AppliedBuffs is changed inside the loop.
            foreach (string name in AppliedBuffs.Where(n => !want.Contains(n)).ToList())
            {
                sem.RemoveStatusEffect(name.GetStableHashCode(), true);
                AppliedBuffs.Remove(name);
            }
        }

        // === Aggression =================================================

        /// <summary>instanceID of victim → players who have hit it. Lets a neutral monster fight back.</summary>
        private static readonly Dictionary<int, HashSet<long>> Aggro = new Dictionary<int, HashSet<long>>();

        public static void NoteAttack(Character victim, Character attacker)
        {
            // Only hits by a player on a non-player are noted.
            if (victim == null || !(attacker is Player ap) || victim.IsPlayer()) return;
            int id = victim.GetInstanceID();
            if (!Aggro.TryGetValue(id, out HashSet<long> set)) Aggro[id] = set = new HashSet<long>();
            set.Add(ap.GetPlayerID());
            // A crude size cap. Past 2000 victims every record is dropped, and neutral monsters
            // forget who hit them.
            if (Aggro.Count > 2000) Aggro.Clear();
        }

        /// <summary>
        /// True when this monster (client-side view) should treat the player as a non-enemy. Allied monsters
        /// always; neutral ones only until the player has hit them.
        /// </summary>
        public static bool MonsterIgnores(Character monster, Player player)
        {
            if (monster == null || player == null || monster.IsPlayer()) return false;
            string prefab = Utils.GetPrefabName(monster.gameObject);
            // The player's factions are checked in turn, and any faction that ignores the monster
            // is enough. Allied is checked before neutral.
            foreach (FactionDef f in FactionsOf(player))
            {
                if (Has(f.AlliedMonsters, prefab)) return true;
                // Neutral only protects until this player hits this monster instance. Other
                // members stay ignored.
                if (Has(f.NeutralMonsters, prefab)
                    && (!Aggro.TryGetValue(monster.GetInstanceID(), out HashSet<long> set) || !set.Contains(player.GetPlayerID())))
                    return true;
            }
            return false;
        }

        /// <summary>True when the attacker has a faction without friendly fire that the target also belongs to.</summary>
        public static bool FriendlyFireBlocked(Player a, Player b)
        {
            // A player is never blocked from hitting themselves.
            if (a == null || b == null || a == b) return false;
            // Only the attacker's factions with friendly fire off count. The target's faction
            // settings are not consulted.
            List<string> fa = FactionsOf(a).Where(f => !f.FriendlyFire).Select(f => f.Id).ToList();
            if (fa.Count == 0) return false;
            // Faction ids are compared case-insensitively.
            return FactionsOf(b).Any(f => fa.Contains(f.Id, System.StringComparer.OrdinalIgnoreCase));
        }
    }

    // === Gear / recipe ==============================================

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
    internal static class SkillLevelPatch
    {
        static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            // Only the local player's skills are changed. Other players' skill levels are left as
            // the game reports them.
            if (__instance.m_player != Player.m_localPlayer) return;
            float bonus = FactionClient.SkillBonus(skillType);
            // For example, 98 + 5 → 100. A negative bonus lowers the level, but never below 0.
            if (bonus != 0f) __result = Mathf.Clamp(__result + bonus, 0f, 100f);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class EquipItemPatch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Returning false skips the original method, and __result false reports the equip as
            // failed.
            if (__instance != Player.m_localPlayer || item == null) return true;
            string block = FactionClient.ItemBlock(InventoryHelper.PrefabName(item));
            if (block == null) return true;
            ClientState.Notify(block);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    internal static class ConsumeItemPatch
    {
        static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Same refusal as EquipItemPatch, applied to eating or using an item.
            if (__instance != Player.m_localPlayer || item == null) return true;
            string block = FactionClient.ItemBlock(InventoryHelper.PrefabName(item));
            if (block == null) return true;
            ClientState.Notify(block);
            __result = false;
            return false;
        }
    }

    /// <summary>Refuses picking up items one of the player's factions forbids.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class PickupPatch
    {
        static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || go == null) return true;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            // Objects without an ItemDrop pass through. Unlike equip, no notice is shown.
            if (drop == null || !FactionClient.PickupBlocked(InventoryHelper.PrefabName(drop.m_itemData))) return true;

            __result = false;
            return false;
        }
    }

    /// <summary>Refuses placing a member-only piece.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    internal static class PlacePieceBlockPatch
    {
        static bool Prefix(Player __instance, Piece piece)
        {
            // Returning false skips the original method, so the piece is not placed.
            if (__instance != Player.m_localPlayer || piece == null) return true;
            string block = FactionClient.PieceBlock(Utils.GetPrefabName(piece.gameObject));
            if (block == null) return true;
            ClientState.Notify(block);
            return false;
        }
    }

    /// <summary>
    /// The build menu asks IsPieceAvailable, so this keeps a member-only piece out of reach as well
    /// rather than leaving a button that only fails on placement.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.IsPieceAvailable))]
    internal static class PieceAvailablePatch
    {
        static void Postfix(Player __instance, Piece piece, ref bool __result)
        {
            // Can only turn an available piece unavailable, never the reverse.
            if (!__result || __instance != Player.m_localPlayer || piece == null) return;
            if (FactionClient.PieceBlock(Utils.GetPrefabName(piece.gameObject)) != null) __result = false;
        }
    }

    /// <summary>A locked recipe reports its requirements as unmet.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class RecipeRequirementsPatch
    {
        static void Postfix(Player __instance, Recipe recipe, ref bool __result)
        {
            // Can only turn met requirements into unmet ones.
            if (!__result || __instance != Player.m_localPlayer || recipe?.m_item == null) return;
            if (FactionClient.RecipeLocked(recipe.m_item.gameObject.name)) __result = false;
        }
    }

    // === Monster aggression ======================================
    //
    // BaseAI.IsEnemy is what monster targeting asks, so allied and neutral monsters stop seeing a
    // faction member as an enemy here.

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    internal static class IsEnemyPatch
    {
        static bool Prefix(Character a, Character b, ref bool __result)
        {
            if (a == null || b == null) return true;
            // Either argument may be the player. The monster is the other one. With two players,
            // MonsterIgnores gets a player and returns false.
            Player player = a as Player ?? b as Player;
            Character monster = a is Player ? b : a;
            if (player == null || !FactionClient.MonsterIgnores(monster, player)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Damage reaching a neutral monster marks its attacker, so the monster can fight back without turning the
    /// whole faction hostile. Hits between members of a faction without friendly fire are cancelled.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class DamagePatch
    {
        static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return true;
            Character attacker = hit.GetAttacker();

            // The friendly-fire check comes before NoteAttack, so a cancelled hit never marks
            // aggro.
            if (__instance is Player target && attacker is Player shooter
                && FactionClient.FriendlyFireBlocked(shooter, target))
            {
                return false;   // hit cancelled; not noted as an attack
            }
            // Non-player attackers and player victims are filtered out inside NoteAttack.
            FactionClient.NoteAttack(__instance, attacker);
            return true;
        }
    }
}
