using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    // Holds the death penalty off the non-combat skills.
    internal static class DeathPenalty
    {
        // Woodcutting and mining, the movement skills, fishing, cooking,
        // farming, crafting and riding.
        private static readonly HashSet<Skills.SkillType> Exempt = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.WoodCutting, Skills.SkillType.Pickaxes,
            Skills.SkillType.Jump, Skills.SkillType.Sneak,
            Skills.SkillType.Run, Skills.SkillType.Swim,
            Skills.SkillType.Fishing, Skills.SkillType.Cooking,
            Skills.SkillType.Farming, Skills.SkillType.Crafting,
            Skills.SkillType.Ride,
        };

        /// <summary>
        /// Reads the private m_skillData dictionary. Snapshot copies values out of its Skill
        /// objects, and Restore writes them back into those same objects.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
            AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

        /// <summary>
        /// The accumulator is kept with the level, so progress toward the next level survives death
        /// as well as the level itself.
        /// </summary>
        internal struct Held { public float Level, Accumulator; }

        // Further skills named in the config to exempt as well.
        private static HashSet<Skills.SkillType> s_custom = new HashSet<Skills.SkillType>();

        internal static void RefreshCustom()
        {
            string raw = TalentedPlugin.Settings.AlsoExemptSkills.Value ?? "";
            // The raw text is cached before parsing. A bad name is then warned about once per
            // change of the setting, not on every death.
            if (raw == s_customRaw) return;
            s_customRaw = raw;
            var set = new HashSet<Skills.SkillType>();
            foreach (string token in raw.Split(','))
            {
                string name = token.Trim();
                if (name.Length == 0) continue;
                // Names match case-insensitively. None is refused even if it is spelled out.
                if (System.Enum.TryParse(name, true, out Skills.SkillType type) && type != Skills.SkillType.None) set.Add(type);
                else TalentedPlugin.Log.LogWarning($"'{name}' is not a skill this game knows - run talented_skills in the console for the names");
            }
            // The finished set is swapped in whole, so IsExempt never sees a half-built one.
            s_custom = set;
        }
        private static string s_customRaw;

        internal static bool IsExempt(Skills.SkillType type) => Exempt.Contains(type) || s_custom.Contains(type);

        // Which skills to protect, and where they stand - taken during
        // Skills.OnDeath's prefix, before the penalty is applied.
        internal static Dictionary<Skills.SkillType, Held> Snapshot(Skills skills)
        {
            // A null result means nothing is held, and Restore does nothing with it.
            if (skills == null || !TalentedPlugin.Settings.ExemptNonCombatSkills.Value) return null;
            var data = SkillData(skills);
            if (data == null) return null;
            RefreshCustom();
            Dictionary<Skills.SkillType, Held> protect = null;
            foreach (var pair in data)
            {
                if (!IsExempt(pair.Key) || pair.Value == null) continue;
                // The dictionary is only allocated once an exempt skill is found. With none found
                // the result stays null.
                protect ??= new Dictionary<Skills.SkillType, Held>();
                protect[pair.Key] = new Held { Level = pair.Value.m_level, Accumulator = pair.Value.m_accumulator };
            }
            return protect;
        }

        internal static void Restore(Skills skills, Dictionary<Skills.SkillType, Held> held)
        {
            if (skills == null || held == null) return;
            var data = SkillData(skills);
            if (data == null) return;
            foreach (var pair in held)
            {
                // A held skill that is missing from the data after death is skipped rather than
                // added back.
                if (!data.TryGetValue(pair.Key, out var skill) || skill == null) continue;
                skill.m_level = pair.Value.Level;
                skill.m_accumulator = pair.Value.Accumulator;
            }
        }
    }

    // The prefix records the exempt skills before the penalty is applied and
    // the finalizer puts them back afterwards.
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    internal static class SkillsOnDeathPatch
    {
        /// <summary>
        /// __state carries this call's snapshot to the finalizer of the same call.
        /// </summary>
        private static void Prefix(Skills __instance, out Dictionary<Skills.SkillType, DeathPenalty.Held> __state)
        {
            __state = DeathPenalty.Snapshot(__instance);
        }

        // The finalizer runs whatever OnDeath's own code does, so the held
        // levels come back even if the original method throws partway through.
        private static void Finalizer(Skills __instance, Dictionary<Skills.SkillType, DeathPenalty.Held> __state)
        {
            DeathPenalty.Restore(__instance, __state);
        }
    }
}
