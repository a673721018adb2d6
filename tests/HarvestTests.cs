/*
 * Tests the harvest bonus for trees, logs, bushes and rocks. Table builds a drop table of equally
 * weighted items, and Thing makes a prefab with a ZNetView and a configured component. Hit spawns
 * that prefab, deals one 100-point chop or pickaxe hit under a seeded random state and asserts it
 * was destroyed. Each test then compares the OnGround counts at skill 0 and skill 100.
 */
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class HarvestTests : Game
    {
        static DropTable Table(int min, int max, params (string item, int stackMin, int stackMax)[] drops)
        {
            var table = new DropTable { m_dropMin = min, m_dropMax = max };
            foreach (var drop in drops)
                table.m_drops.Add(new DropTable.DropData { m_item = Host.Item(drop.item, s => s.m_maxStackSize = 50), m_stackMin = drop.stackMin, m_stackMax = drop.stackMax, m_weight = 1f });
            return table;
        }

        static GameObject Thing<T>(string name, System.Action<T> setup) where T : Component, new()
        {
            GameObject prefab = Host.Prefab(name);
            prefab.AddComponent<ZNetView>();
            setup(prefab.AddComponent<T>());
            return prefab;
        }

        /// <summary>Spawns the thing, hits it once with the given skill at the given level and counts what lies on the ground.</summary>
        static void Hit(GameObject prefab, Skills.SkillType skill, float level, int seed = 11)
        {
            ClearGround();
            Host.SetSkill(skill, level);
            // Using the same seed at both levels means the two runs draw the same random numbers
            // and differ only by skill.
            Random.InitState(seed);
            GameObject thing = Object.Instantiate(prefab, new Vector3(3f, 30f, 3f), Quaternion.identity);
            var hit = new HitData { m_skill = skill, m_attacker = Me, m_point = thing.transform.position };
            // The pickaxe skill deals pickaxe damage; any other skill deals chop.
            if (skill == Skills.SkillType.Pickaxes) hit.m_damage.m_pickaxe = 100f; else hit.m_damage.m_chop = 100f;
            // Only the component the prefab actually has gets hit, because the others return null
            // and the null-conditional skips them.
            thing.GetComponent<TreeBase>()?.Damage(hit);
            thing.GetComponent<TreeLog>()?.Damage(hit);
            thing.GetComponent<Destructible>()?.Damage(hit);
            thing.GetComponent<MineRock5>()?.Damage(hit);
            thing.GetComponent<MineRock>()?.Damage(hit);
            // Unity's overloaded equality makes a destroyed object equal to null, so this proves
            // the single hit destroyed the thing.
            Assert.True(thing == null);
        }

        [Fact]
        public void AnAxeMasterGetsMoreFromTrunksLogsAndBushes()
        {
            GameObject tree = Thing<TreeBase>("Beech1", t => t.m_dropWhenDestroyed = Table(1, 1, ("Wood", 2, 3)));
            GameObject log = Thing<TreeLog>("beech_log", t => t.m_dropWhenDestroyed = Table(1, 1, ("Wood", 2, 3)));
            GameObject bush = Thing<Destructible>("Bush01", d => d.gameObject.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Table(1, 1, ("Wood", 1, 1)));
            foreach (GameObject prefab in new[] { tree, log, bush })
            {
                Hit(prefab, Skills.SkillType.WoodCutting, 0f);
                int novice = OnGround("Wood");
                Hit(prefab, Skills.SkillType.WoodCutting, 100f);
                // The prefab name in the message shows which of the three failed.
                Assert.True(OnGround("Wood") > novice, prefab.name);
            }
        }

        [Fact]
        public void APickaxeOnATreePaysNothingExtra()
        {
            GameObject tree = Thing<TreeBase>("Birch1", t => t.m_dropWhenDestroyed = Table(1, 1, ("Wood", 2, 3)));
            Hit(tree, Skills.SkillType.Pickaxes, 0f);
            int novice = OnGround("Wood");
            Hit(tree, Skills.SkillType.Pickaxes, 100f);
            // A pickaxe gets the same wood from a tree at both levels, so trees pay the bonus only
            // for woodcutting.
            Assert.Equal(novice, OnGround("Wood"));
        }

        [Fact]
        public void OreRocksPayOreWithoutStoneWhilePlainRocksPayStone()
        {
            GameObject ore = Thing<MineRock5>("rock4_copper", r => r.m_dropItems = Table(2, 3, ("CopperOre", 1, 2), ("Stone", 1, 2)));
            Hit(ore, Skills.SkillType.Pickaxes, 0f);
            int oreBefore = OnGround("CopperOre"), stoneBefore = OnGround("Stone");
            Hit(ore, Skills.SkillType.Pickaxes, 100f);
            Assert.True(OnGround("CopperOre") > oreBefore);
            // On the ore rock the bonus raises ore but leaves stone at its skill 0 count.
            Assert.Equal(stoneBefore, OnGround("Stone"));

            GameObject rock = Thing<MineRock>("Rock_3", r => r.m_dropItems = Table(1, 2, ("Stone", 2, 4)));
            Hit(rock, Skills.SkillType.Pickaxes, 0f);
            int plain = OnGround("Stone");
            Hit(rock, Skills.SkillType.Pickaxes, 100f);
            // A rock holding only stone does pay more stone.
            Assert.True(OnGround("Stone") > plain);
        }

        [Fact]
        public void ExcludedMiningItemsAreNeverCopied()
        {
            GameObject pile = Thing<Destructible>("BonePile", d =>
            {
                d.m_damages.m_chop = HitData.DamageModifier.Immune;
                d.gameObject.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Table(2, 2, ("WitheredBone", 1, 1), ("Flint", 1, 1));
            });
            Hit(pile, Skills.SkillType.Pickaxes, 0f);
            int bones = OnGround("WitheredBone"), flint = OnGround("Flint");
            Hit(pile, Skills.SkillType.Pickaxes, 100f);
            // WitheredBone is expected to be excluded and stay at its skill 0 count, while flint
            // from the same pile still rises, so the exclusion applies per item.
            Assert.Equal(bones, OnGround("WitheredBone"));
            Assert.True(OnGround("Flint") > flint);
        }
    }
}
