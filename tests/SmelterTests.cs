/*
 * Checks that putting ore or fuel into a smelter raises Crafting. Smelter creates the ore and coal
 * items and a smelter that converts ore into itself. It sets Crafting's increase step to 0.25 and
 * its level to 50, and gives five of each item. The tests then call OnAddOre and OnAddFuel as Me
 * with null for the other two arguments, and read Crafting's progress after each call.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class SmelterTests : Game
    {
        static Smelter Smelter(int maxOre)
        {
            GameObject ore = Host.Item("CopperOre", s => { s.m_name = "$item_copperore"; s.m_maxStackSize = 50; });
            GameObject coal = Host.Item("Coal", s => { s.m_name = "$item_coal"; s.m_maxStackSize = 50; });
            Smelter smelter = new GameObject("smelter").AddComponent<Smelter>();
            smelter.m_maxOre = maxOre;
            smelter.m_fuelItem = coal.GetComponent<ItemDrop>();
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>(), m_to = ore.GetComponent<ItemDrop>() });
            Me.GetSkills().m_skills.Single(d => d.m_skill == Skills.SkillType.Crafting).m_increseStep = 0.25f;
            Host.SetSkill(Skills.SkillType.Crafting, 50f);
            Host.Give("CopperOre", 5);
            Host.Give("Coal", 5);
            return smelter;
        }

        [Fact]
        public void EachOreOrFuelRaisesCraftingByStationCraftXp()
        {
            Smelter smelter = Smelter(10);
            Assert.True(smelter.OnAddOre(null, Me, null));
            Assert.True(smelter.OnAddOre(null, Me, null));
            // Two ores give 0.4 progress and one fuel brings it to 0.6, which is 0.2 for each
            // addition. The two ores also leave the bag, 5 − 2 = 3.
            Assert.Equal(0.4f, Progress(Skills.SkillType.Crafting), 4);
            Assert.True(smelter.OnAddFuel(null, Me, null));
            Assert.Equal(0.6f, Progress(Skills.SkillType.Crafting), 4);
            Assert.Equal(3, Me.GetInventory().CountItems("$item_copperore"));
        }

        [Fact]
        public void AFullSmelterNoXpOrCraftingOffPayNothing()
        {
            Smelter smelter = Smelter(1);
            Assert.True(smelter.OnAddOre(null, Me, null));
            // With room for only one ore, the second add is refused and pays nothing, so progress
            // stays at 0.2.
            Assert.False(smelter.OnAddOre(null, Me, null));
            Assert.Equal(0.2f, Progress(Skills.SkillType.Crafting), 4);

            // Fuel is still accepted with StationCraftXp at 0, and again with crafting switched
            // off after the rate is restored, but neither pays, so progress stays at 0.2.
            Settings.StationCraftXp.Value = 0f;
            Assert.True(smelter.OnAddFuel(null, Me, null));
            Settings.StationCraftXp.Value = 0.2f;
            Settings.CraftingEnabled.Value = false;
            Assert.True(smelter.OnAddFuel(null, Me, null));
            Assert.Equal(0.2f, Progress(Skills.SkillType.Crafting), 4);
        }
    }
}
