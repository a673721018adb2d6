/*
 * Checks the combat-drop and death-penalty features end to end. Boar builds a creature prefab with
 * a fixed drop list. Kill spawns it, kills it with one hit at a set weapon skill under a seeded
 * random state, and sums every stack on the ground. Each drop test compares those sums across
 * skill levels or settings. The death test instead hits Me with lethal blunt damage twice and
 * reads the skill levels and progress afterwards.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class CombatTests : Game
    {
        static GameObject Boar(bool boss = false)
        {
            // Meat always drops 1 to 2 and hide drops half the time, so both leave room for bonus
            // rolls to show; the trophy is one per player, which the sword test uses to check it
            // is never multiplied.
            GameObject meat = Host.Item("RawMeat", null), hide = Host.Item("LeatherScraps", s => s.m_maxStackSize = 50);
            GameObject trophy = Host.Item("TrophyBoar", s => s.m_maxStackSize = 20);
            GameObject prefab = Host.Prefab(boss ? "Eikthyr" : "Boar");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Character>().m_boss = boss;
            prefab.AddComponent<CharacterDrop>().m_drops.AddRange(new[]
            {
                new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 1, m_amountMax = 2 },
                new CharacterDrop.Drop { m_prefab = hide, m_chance = 0.5f },
                new CharacterDrop.Drop { m_prefab = trophy, m_onePerPlayer = true },
            });
            return prefab;
        }

        static int Kill(GameObject prefab, Skills.SkillType skill, float level, int seed = 3)
        {
            // Clearing first means the returned sum counts only this kill, and reseeding makes
            // every run draw the same random sequence, so the runs differ only by the skill level.
            ClearGround();
            Host.SetSkill(skill, level);
            Random.InitState(seed);
            var creature = Object.Instantiate(prefab, new Vector3(5f, 30f, 5f), Quaternion.identity).GetComponent<Character>();
            creature.Damage(new HitData { m_damage = { m_slash = 100f }, m_skill = skill, m_attacker = Me });
            // Unity's overloaded equality makes a destroyed object compare equal to null, so this
            // proves the 100 slash hit was lethal.
            Assert.True(creature == null);
            return Object.FindObjectsOfType<ItemDrop>().Sum(d => d.m_itemData.m_stack);
        }

        [Fact]
        public void ASwordMasterDropsMoreThanANovice()
        {
            GameObject boar = Boar();
            Settings.LogBonusRolls.Value = true;
            int novice = Kill(boar, Skills.SkillType.Swords, 0f);
            int master = Kill(boar, Skills.SkillType.Swords, 100f);
            // The master must beat the novice by at least 4 items, not just 1.
            Assert.True(master >= novice + 4, $"{master} against {novice}");
            Assert.Equal(1, OnGround("TrophyBoar"));
        }

        [Fact]
        public void ABossPaysNoExtraUnlessAllowedAndExcludedItemsNeverCopy()
        {
            GameObject boss = Boar(true);
            // While boss drops are not allowed, level 0 and level 100 must yield identical totals
            // from the same seed.
            Assert.Equal(Kill(boss, Skills.SkillType.Swords, 0f), Kill(boss, Skills.SkillType.Swords, 100f));
            Settings.AllowBossDrops.Value = true;
            Assert.True(Kill(boss, Skills.SkillType.Swords, 100f) > Kill(boss, Skills.SkillType.Swords, 0f));

            // The entry is found by section and key and set through its boxed value; the lowercase
            // name is still expected to match the RawMeat prefab.
            Host.Plugin.Config.Values.First(e => e.Section == "01 - Combat Drops" && e.Key == "Excluded Items").BoxedValue = "rawmeat";
            Kill(Boar(), Skills.SkillType.Swords, 0f, 5);
            int plain = OnGround("RawMeat");
            Kill(Boar(), Skills.SkillType.Swords, 100f, 5);
            // With meat excluded, the level 100 kill must drop exactly as much meat as the level 0
            // kill under seed 5.
            Assert.Equal(plain, OnGround("RawMeat"));
        }

        [Fact]
        public void ALuckyRollPlaysTheBorrowedEffectWithoutItsSound()
        {
            Settings.MaxBonusRolls.Value = 3.99f;
            Kill(Boar(), Skills.SkillType.Swords, 100f);
            GameObject[] sparks = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == "vfx_bonus_pickup(Clone)").ToArray();
            Assert.NotEmpty(sparks);
            // Every bonus spark must lack a ZSFX component, so the effect shows but plays no
            // sound.
            Assert.All(sparks, s => Assert.Null(s.GetComponent<ZSFX>()));
        }

        [Fact]
        public void ADeathKeepsTheExemptSkillsAndLowersTheRest()
        {
            // Blocking is written in lower case and Nonsense names no skill; the list is still
            // expected to exempt Blocking.
            Settings.AlsoExemptSkills.Value = "blocking, Nonsense";
            Host.SetSkill(Skills.SkillType.Blocking, 40f);
            Host.SetSkill(Skills.SkillType.Swords, 20f);
            Me.GetSkills().GetSkill(Skills.SkillType.Cooking).m_accumulator = 12f;
            Me.GetSkills().GetSkill(Skills.SkillType.Swords).m_accumulator = 12f;
            Me.Damage(new HitData { m_damage = { m_blunt = 1000f } });
            Assert.Equal(50f, Me.GetSkillLevel(Skills.SkillType.Cooking));
            Assert.Equal(12f, Progress(Skills.SkillType.Cooking));
            Assert.Equal(40f, Me.GetSkillLevel(Skills.SkillType.Blocking));
            // Swords falls from 20 to 19, a 5% loss, and its accumulator of 12 is cleared, while
            // Cooking keeps both level 50 and progress 12.
            Assert.Equal(19f, Me.GetSkillLevel(Skills.SkillType.Swords));
            Assert.Equal(0f, Progress(Skills.SkillType.Swords));

            Settings.ExemptNonCombatSkills.Value = false;
            // Health is set to 10 so the same 1000 blunt hit kills again.
            Me.m_health = 10f;
            Me.Damage(new HitData { m_damage = { m_blunt = 1000f } });
            // With non-combat skills no longer exempt, Cooking loses 5% too: 50 × 0.95 = 47.5.
            Assert.Equal(47.5f, Me.GetSkillLevel(Skills.SkillType.Cooking));
        }
    }
}
