/*
 * Adds extra loot when a creature dies from a combat-skill hit, using the last hit's skill level
 * to decide how many more times the creature's own drop table is rolled. Each extra roll builds a
 * fresh drop list with the creature briefly set to level 1, filters the entries and appends them
 * to the caller's result. A static flag stops nested calls while rolling. When the final,
 * fractional roll pays anything, a visual effect plays, and every outcome can be logged.
 * StampSkillLevel fills in the skill level on hits made by the local player.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LorsaVel.Talented
{
    internal static class BonusDrops
    {
        /// <summary>
        /// True only while Append is building bonus lists, so any nested call made during
        /// GenerateDropList adds nothing.
        /// </summary>
        private static bool s_rolling;

        internal static void Append(CharacterDrop drop, List<KeyValuePair<GameObject, int>> result)
        {
            if (s_rolling || !TalentedPlugin.Settings.BonusDropsEnabled.Value)
                return;

            Character dead = drop.GetComponent<Character>();
            if (dead == null)
                return;
            if (!TalentedPlugin.Settings.AllowBossDrops.Value && dead.IsBoss())
                return;

            // The killing hit is read through a private-field accessor; only hits whose skill is
            // in Combat earn bonus rolls.
            HitData hit = LastHit(dead);
            if (hit == null || !Combat.Contains(hit.m_skill))
                return;

            // rolls is the whole part of expected, plus one more if the draw wins; expected and
            // draw are kept for the log.
            int rolls = BonusRoll.Count(hit.m_skillLevel, TalentedPlugin.Settings.MaxBonusRolls.Value, out float expected, out float draw);
            if (rolls <= 0)
            {
                // Zero rolls is still logged, with no items, level 0 and no tally.
                LogRoll(dead, hit, expected, draw, 0, 0, 0, 0, null);
                return;
            }

            // When the fractional roll is won, it is always the last one: 2.7 expected with a
            // winning draw gives 3 rolls, and the third is the lucky one.
            bool lucky = BonusRoll.WasLucky(expected, draw);
            int items = 0;
            int luckyPaid = 0;
            int level = CharacterLevel(dead);
            Dictionary<string, int> paid = new Dictionary<string, int>();
            s_rolling = true;
            try
            {
                // Bonus lists are generated as for a level-1 creature; the real level saved above
                // is put back in finally, even if generation throws.
                CharacterLevel(dead) = 1;

                for (int i = 0; i < rolls; i++)
                {
                    int before = items;
                    foreach (KeyValuePair<GameObject, int> entry in drop.GenerateDropList())
                        if (Eligible(drop, entry.Key))
                        {
                            result.Add(entry);
                            items += entry.Value;
                            // Per-name tally for the log, summing amounts across rolls; a name not
                            // yet seen starts from 0.
                            paid.TryGetValue(entry.Key.name, out int seen);
                            paid[entry.Key.name] = seen + entry.Value;
                        }

                    // Only what the final roll added counts, so a lucky roll that produced nothing
                    // plays no effect.
                    if (lucky && i == rolls - 1)
                        luckyPaid = items - before;
                }
            }
            finally
            {
                CharacterLevel(dead) = level;
                s_rolling = false;
            }

            if (luckyPaid > 0)
                BonusEffect.Play(dead.GetCenterPoint());
            LogRoll(dead, hit, expected, draw, rolls, items, luckyPaid, level, paid);
        }

        internal static void StampSkillLevel(HitData hit)
        {
            // Fills in the level only for local-player hits that name a skill and carry no level
            // yet, so a level already set is never overwritten.
            if (hit == null || hit.m_skillLevel > 0f || hit.m_skill == Skills.SkillType.None || Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer)
                return;
            hit.m_skillLevel = Player.m_localPlayer.GetSkillLevel(hit.m_skill);
        }

        private static void LogRoll(Character character, HitData hit, float expected, float draw, int rolls, int items, int luckyItems, int level, Dictionary<string, int> paid)
        {
            if (!TalentedPlugin.Settings.LogBonusRolls.Value)
                return;

            // The expected value is split for the log, so 2.7 prints as 2 + 0.700.
            int whole = (int)expected;
            float fraction = expected - whole;
            TalentedPlugin.Log.LogInfo($"{character.name}: {hit.m_skill} {hit.m_skillLevel:0.#} -> {expected:0.000} rolls "
                + $"({whole} + {fraction:0.000} into the interval = "
                + $"{BonusRoll.Chance(expected):0.000} chance, drew {draw:0.000}) "
                + $"-> {rolls} roll(s), {items} item(s)"
                + (paid == null || paid.Count == 0 ? "" : " [" + Describe(paid) + "]")
                + $" [level {level}]"
                + (luckyItems > 0 ? $", lucky roll paid {luckyItems} and sparked" : ""));
        }

        private static string Describe(Dictionary<string, int> paid)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, int> entry in paid)
            {
                if (text.Length > 0)
                    text.Append(", ");
                text.Append(entry.Key).Append(" x").Append(entry.Value);
            }

            return text.ToString();
        }

        /// <summary>
        /// Keeps entries that are items, are not on the excluded list and are not marked
        /// one-per-player in this creature's own drop table.
        /// </summary>
        private static bool Eligible(CharacterDrop drop, GameObject prefab)
        {
            if (prefab.GetComponent<ItemDrop>() == null)
                return false;
            if (TalentedPlugin.Settings.ExcludedCombatItems.Contains(prefab.name))
                return false;

            foreach (CharacterDrop.Drop table in drop.m_drops)
                if (table.m_prefab == prefab && table.m_onePerPlayer)
                    return false;

            return true;
        }

        /// <summary>
        /// m_lastHit supplies the killing hit, and m_level is swapped out around the bonus rolls.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<Character, int> CharacterLevel = AccessTools.FieldRefAccess<Character, int>("m_level");

        /// <summary>
        /// Only hits with these skills earn bonus rolls; other skills and hits with no skill get
        /// none.
        /// </summary>
        internal static readonly HashSet<Skills.SkillType> Combat = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms,
            Skills.SkillType.Spears, Skills.SkillType.Axes, Skills.SkillType.Unarmed, Skills.SkillType.Bows,
            Skills.SkillType.Crossbows, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic
        };
    }
}
