/*
 * Applies territory rules from ClientState.Config.Territories on the client. Tick, called
 * repeatedly, rechecks every half second which territories hold the player, posts enter and exit
 * notices when that set changes, and forces or restores PvP. Map pins are rebuilt once OnConfig
 * marks them dirty and the minimap exists. The Harmony patches use the cached set or position
 * lookups to block building, spawning, skill loss and PvP toggling, and to scale skill gain,
 * damage and drops. Lists are ordered by descending Priority, so the first matching territory
 * decides.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Client
{
    static class TerritoryClient
    {
        static float _nextTick;
        /// <summary>
        /// Territories holding the player at the last check, highest priority first. _insideKey is
        /// their ids joined with "|", used to detect changes cheaply.
        /// </summary>
        static List<TerritoryDef> _inside = new();
        static string _insideKey = "";
        /// <summary>
        /// The player's own PvP setting, saved when a territory first forces PvP and restored on
        /// leaving. It is null while nothing is forced.
        /// </summary>
        static bool? _savedPvp;
        /// <summary>
        /// True only while SetPvp runs, so SetPvpPatch lets this class's own change through.
        /// </summary>
        static bool _applyingPvp;
        static readonly List<Minimap.PinData> Pins = new();
        static bool _pinsDirty;
        /// <summary>
        /// True only between the Prefix and Postfix of the local player's OnDeath, and only inside
        /// a keep-inventory territory.
        /// </summary>
        public static bool DyingKeepInventory;

        /// <summary>
        /// With no config this is an empty list, so every lookup finds nothing.
        /// </summary>
        static List<TerritoryDef> All
            => ClientState.Config?.Territories ?? new List<TerritoryDef>();

        public static List<TerritoryDef> At(Vector3 pos)
            => All.Where(t => t.Contains(pos.x, pos.z))
                .OrderByDescending(t => t.Priority).ToList();

        public static void OnConfig() => _pinsDirty = true;

        public static void Reset()
        {
            _inside = new List<TerritoryDef>();
            _insideKey = "";
            _savedPvp = null;
            ClearPins();
        }

        public static void Tick()
        {
            if (_pinsDirty && Minimap.instance != null)
            {
                RebuildPins();
            }
            var player = Player.m_localPlayer;
            if (player == null || ClientState.Config == null || Time.time < _nextTick)
            {
                return;
            }
            _nextTick = Time.time + 0.5f;

            var now = At(player.transform.position);
            // For example, "town" and "arena" give "town|arena" in priority order. A key change
            // alone triggers no notice; only ids added or removed get one.
            string key = string.Join("|", now.Select(t => t.Id));
            if (key != _insideKey)
            {
                foreach (var t in _inside.Where(t => now.All(n => n.Id != t.Id)))
                {
                    ClientState.Notify(string.IsNullOrEmpty(t.ExitMessage)
                        ? "Leaving " + t.Name : t.ExitMessage);
                }
                foreach (var t in now.Where(t => _inside.All(n => n.Id != t.Id)))
                {
                    ClientState.Notify(string.IsNullOrEmpty(t.EnterMessage)
                        ? "Entering " + t.Name : t.EnterMessage);
                }
                _inside = now;
                _insideKey = key;
            }

            ApplyPvp(player);
        }

        /// <summary>
        /// True/false when a territory states one; null when free choice.
        /// NoPvp wins a conflict.
        /// </summary>
        public static bool? ForcedPvp()
        {
            // Across territories, the highest-priority one with either flag decides, so a higher
            // ForcePvp beats a lower NoPvp.
            var t = _inside.FirstOrDefault(t => t.NoPvp || t.ForcePvp);
            return t == null ? (bool?)null : t.ForcePvp && !t.NoPvp;
        }

        static void ApplyPvp(Player player)
        {
            var forced = ForcedPvp();
            if (forced != null)
            {
                // The setting is saved only once per forced stretch, so moving between forcing
                // territories keeps the player's original choice.
                if (_savedPvp == null)
                {
                    _savedPvp = player.IsPVPEnabled();
                }
                if (player.IsPVPEnabled() != forced.Value)
                {
                    SetPvp(player, forced.Value);
                }
            }
            else if (_savedPvp != null)
            {
                if (player.IsPVPEnabled() != _savedPvp.Value)
                {
                    SetPvp(player, _savedPvp.Value);
                }
                // The saved value is cleared after restoring, so the next forced area saves
                // afresh.
                _savedPvp = null;
            }
        }

        static void SetPvp(Player player, bool value)
        {
            _applyingPvp = true;
            try
            {
                player.SetPVP(value);
            }
            finally
            {
                _applyingPvp = false;
            }
        }

        /// <summary>
        /// Stays false during SetPvp, so forced changes are not refused by the patch.
        /// </summary>
        public static bool PvpLocked
            => !_applyingPvp && ForcedPvp() != null;

        public static bool NoBuildAt(Vector3 pos)
            => At(pos).Any(t => t.NoBuild);

        public static bool NoSpawnAt(Vector3 pos)
            => At(pos).Any(t => t.NoSpawn);

        public static bool KeepInventoryHere
            => _inside.Any(t => t.KeepInventoryOnDeath);

        public static bool NoSkillLossHere
            => _inside.Any(t => t.NoSkillLossOnDeath);

        public static float SkillGainHere
        {
            get
            {
                // Takes the first multiplier that is positive and not 1; zero and negatives are
                // ignored. For example, multipliers [1, 1.5, 2] give 1.5, and none give 1.
                float m = _inside.Select(t => t.SkillGainMultiplier)
                    .FirstOrDefault(m => m != 1f && m > 0f);
                return m > 0f ? m : 1f;
            }
        }

        public static float DamageMultiplierAt(Vector3 pos)
        {
            float m = At(pos).Select(t => t.DamageMultiplier)
                .FirstOrDefault(m => m != 1f && m > 0f);
            return m > 0f ? m : 1f;
        }

        public static float DropMultiplierAt(Vector3 pos)
        {
            // Unlike the other multipliers, 0 is accepted here, so a territory can remove all
            // drops; negatives are skipped. A nullable is used so a real 0 is not mistaken for
            // "none found".
            float? m = At(pos).Select(t => (float?)t.DropMultiplier)
                .FirstOrDefault(m => m != 1f && m >= 0f);
            return m ?? 1f;
        }

        static void ClearPins()
        {
            if (Minimap.instance != null)
            {
                foreach (var p in Pins)
                {
                    Minimap.instance.RemovePin(p);
                }
            }
            Pins.Clear();
        }

        static void RebuildPins()
        {
            // The dirty flag is cleared and old pins removed before adding, so repeated config
            // updates do not stack pins.
            _pinsDirty = false;
            ClearPins();
            foreach (var t in All.Where(t => t.ShowOnMap))
            {
                var pin = Minimap.instance.AddPin(
                    new Vector3(t.X, 0f, t.Z), Minimap.PinType.Icon3, t.Name, false, false);
                if (pin != null)
                {
                    Pins.Add(pin);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetPVP))]
    static class SetPvpPatch
    {
        /// <summary>
        /// Refuses a PvP change only when the lock applies to the local player and the request
        /// differs from the forced value.
        /// </summary>
        static bool Prefix(Player __instance, bool enabled)
        {
            if (__instance != Player.m_localPlayer || !TerritoryClient.PvpLocked)
            {
                return true;
            }
            var forced = TerritoryClient.ForcedPvp();
            if (forced != null && forced.Value != enabled)
            {
                ClientState.Notify(forced.Value
                    ? "PvP is always on here." : "PvP is not allowed here.");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    static class TerritoryBuildPatch
    {
        static bool Prefix(Player __instance, Vector3 pos)
        {
            if (__instance != Player.m_localPlayer || !TerritoryClient.NoBuildAt(pos))
            {
                return true;
            }
            ClientState.Notify("Building isn't allowed here.");
            return false;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
    static class SpawnPatch
    {
        /// <summary>
        /// Returning false skips the spawn when the spawn point lies in a no-spawn territory.
        /// </summary>
        static bool Prefix(Vector3 spawnPoint)
            => !TerritoryClient.NoSpawnAt(spawnPoint);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    static class DeathKeepInventoryPatch
    {
        static void Prefix(Player __instance)
        {
            // The flag is read during OnDeath by KeepInventoryKeyPatch and cleared by the Postfix.
            TerritoryClient.DyingKeepInventory = __instance == Player.m_localPlayer
                && TerritoryClient.KeepInventoryHere;
        }

        static void Postfix()
        {
            TerritoryClient.DyingKeepInventory = false;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey),
        new[] { typeof(GlobalKeys) })]
    static class KeepInventoryKeyPatch
    {
        // While the flag is set, the KeepInvOnDeath global key reads as true; every other key
        // query runs normally.
        static bool Prefix(GlobalKeys key, ref bool __result)
        {
            if (!TerritoryClient.DyingKeepInventory || key != GlobalKeys.KeepInvOnDeath)
            {
                return true;
            }
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    static class SkillLossPatch
    {
        /// <summary>
        /// Returning false skips the local player's death skill loss inside a no-skill-loss
        /// territory.
        /// </summary>
        static bool Prefix(Skills __instance)
            => __instance.m_player != Player.m_localPlayer
                || !TerritoryClient.NoSkillLossHere;
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    static class SkillGainPatch
    {
        static void Prefix(Skills __instance, ref float factor)
        {
            if (__instance.m_player == Player.m_localPlayer)
            {
                factor *= TerritoryClient.SkillGainHere;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    static class DropMultiplierPatch
    {
        static void Postfix(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __instance == null)
            {
                return;
            }
            float mult = TerritoryClient.DropMultiplierAt(__instance.transform.position);
            if (mult == 1f)
            {
                return;
            }
            // Each stack is scaled and rounded, and stacks that reach 0 are removed. For example,
            // 3 × 2 gives 6, and 1 × 0.4 gives 0, which is dropped.
            __result = __result.Select(kv => new KeyValuePair<GameObject, int>(
                kv.Key, Mathf.Max(0, Mathf.RoundToInt(kv.Value * mult))))
                .Where(kv => kv.Value > 0).ToList();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class TerritoryDamagePatch
    {
        static void Prefix(HitData hit)
        {
            if (!(hit?.GetAttacker() is Player attacker))
            {
                return;
            }
            // The multiplier depends on where the attacking player stands, not where the target
            // is.
            float mult = TerritoryClient.DamageMultiplierAt(attacker.transform.position);
            if (mult != 1f)
            {
                hit.m_damage.Modify(mult);
            }
        }
    }

}
