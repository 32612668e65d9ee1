/*
 * Builds custom buffs from the server's buff definitions and registers them as SE_Stats status
 * effects in ObjectDB. Apply is the entry point: it removes and destroys the effects it added last
 * time, then builds a fresh effect for each definition through Build. Tooltip and Pct turn each
 * nonzero stat into a readable line. The Ours list is the only record of which ObjectDB entries
 * belong to this class.
 */
using System;
using System.Collections.Generic;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Client
{
    // Turns the server's 'Buffs' list into SE_Stats status effects registered in the ObjectDB.
    internal static class BuffRegistry
    {
        /// <summary>
        /// Tracks only the status effects this class added, so the next Apply removes exactly these
        /// and leaves every other ObjectDB status effect alone.
        /// </summary>
        private static readonly List<StatusEffect> Ours = new List<StatusEffect>();

        public static void Apply(List<BuffDef> defs)
        {
            // Without an ObjectDB nothing happens, and Ours keeps whatever it held before.
            if (ObjectDB.instance == null) return;

            // Rebuild from scratch on every push, since the config may have been edited and reloaded.
            foreach (var old in Ours)
            {
                // The old effect leaves ObjectDB's list before it is destroyed, so the list never
                // keeps a destroyed reference; the Unity bool check skips objects that are already
                // gone.
                ObjectDB.instance.m_StatusEffects.Remove(old);
                if (old) UnityEngine.Object.Destroy(old);
            }

            Ours.Clear();
            // A null list counts as empty, so Apply then just removes the previous buffs.
            foreach (var def in defs ?? new List<BuffDef>())
            {
                // Entries without an Id are skipped, because the Id forms the effect's object
                // name.
                if (string.IsNullOrWhiteSpace(def.Id)) continue;
                // If one definition throws while being built, it is logged and skipped, and the
                // remaining definitions are still registered.
                try
                {
                    var se = Build(def);
                    ObjectDB.instance.m_StatusEffects.Add(se);
                    Ours.Add(se);
                }
                catch (Exception e) { Log.Warn($"Buff '{def.Id}' couldn't be built: {e.Message}"); }
            }

            if (Ours.Count > 0) Log.Info($"Registered {Ours.Count} custom buffs");
        }

        private static StatusEffect Build(BuffDef def)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            // For example, Id "swift" gives the object name "TSN_swift".
            se.name = "TSN_" + def.Id;
            se.m_name = string.IsNullOrEmpty(def.Name) ? def.Id : def.Name;
            se.m_tooltip = Tooltip(def);
            se.m_icon = InventoryHelper.Icon(def.Icon);
            // Every buff gets the same fixed duration of 600, whatever the definition says.
            se.m_ttl = 600;
            // No start message popup on every activation.
            se.m_startMessage = "";

            se.m_speedModifier = def.Speed;
            se.m_addMaxCarryWeight = def.CarryWeight;
            // Regen stats are offsets from normal, so HealthRegen 0.25 becomes a multiplier of
            // 1.25 and 0 leaves regen unchanged.
            se.m_healthRegenMultiplier = 1f + def.HealthRegen;
            se.m_staminaRegenMultiplier = 1f + def.StaminaRegen;
            se.m_eitrRegenMultiplier = 1f + def.EitrRegen;
            se.m_runStaminaDrainModifier = def.RunStaminaDrain;
            se.m_jumpStaminaUseModifier = def.JumpStamina;
            // A tick interval is set only when there is healing or damage per second to apply, at
            // one tick per second.
            if (def.HealthPerSecond != 0)
            {
                se.m_tickInterval = 1f;
                se.m_healthPerTick = def.HealthPerSecond;
            }
            // The skill name is parsed case-insensitively; if the name is unknown, no skill bonus
            // is set on the effect.
            if (!string.IsNullOrEmpty(def.SkillBonusSkill) && Enum.TryParse<Skills.SkillType>(def.SkillBonusSkill, true, out var skill))
            {
                se.m_skillLevel = skill;
                se.m_skillLevelModifier = def.SkillBonus;
            }

            return se;
        }

        private static string Tooltip(BuffDef def)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(def.Description)) lines.Add(def.Description);
            if (def.Speed != 0) lines.Add($"Movement speed {Pct(def.Speed)}");
            if (def.CarryWeight != 0) lines.Add($"Carry weight {def.CarryWeight:+0;-0}");
            if (def.HealthRegen != 0) lines.Add($"Health regen {Pct(def.HealthRegen)}");
            if (def.StaminaRegen != 0) lines.Add($"Stamina regen {Pct(def.StaminaRegen)}");
            if (def.EitrRegen != 0) lines.Add($"Eitr regen {Pct(def.EitrRegen)}");
            if (def.RunStaminaDrain != 0) lines.Add($"Run stamina cost {Pct(def.RunStaminaDrain)}");
            if (def.JumpStamina != 0) lines.Add($"Jump stamina cost {Pct(def.JumpStamina)}");
            if (def.HealthPerSecond != 0) lines.Add($"{def.HealthPerSecond:+0.#;-0.#} health per second");
            if (!string.IsNullOrEmpty(def.SkillBonusSkill) && def.SkillBonus != 0) lines.Add($"{def.SkillBonusSkill} {def.SkillBonus:+0;-0}");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Writes a fraction as a signed percentage: 0.15 gives "+15%" and -0.2 gives "-20%".
        /// </summary>
        private static string Pct(float f) => $"{f * 100:+0;-0}%";
    }
}
