/*
 * Tests how crafting skill changes forge upgrade outcomes. Upgrades builds an upgrader station
 * whose recipe upgrades a quality 3 sword using an idol resource with a 0.65 upgrade chance and a
 * certain break chance. It repeats the upgrade many times from a cleared inventory and sorts each
 * result into three buckets: went up to 4, came back at 2, or vanished.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class ForgeTests : Game
    {
        /// <summary>Upgrades a q3 sword many times at the forge: how many came back at 4, at 2, and none.</summary>
        static (int up, int down, int gone) Upgrades(float crafting, int times = 300)
        {
            GameObject sword = Host.Item("SwordMistwalker", s => { s.m_name = "$item_mistwalker"; s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon; s.m_maxQuality = 5; });
            GameObject idol = Host.Item("ForgeIdol", s => { s.m_name = "$item_idol"; s.m_maxStackSize = 10; s.m_upgradeChance = 0.65f; s.m_breakChance = 1f; });
            CraftingStation forge = new GameObject("forge_potential").AddComponent<CraftingStation>();
            forge.m_upgrader = true;
            Me.m_currentStation = forge;
            InventoryGui.instance.m_craftBonusChance = 0f;
            InventoryGui.instance.m_craftRecipe = new Recipe
            {
                m_item = sword.GetComponent<ItemDrop>(), m_craftingStation = forge,
                m_resources = new[] { new Piece.Requirement { m_resItem = idol.GetComponent<ItemDrop>(), m_amount = 1, m_amountPerLevel = 1, m_upgraderResource = true } },
            };
            int up = 0, down = 0, gone = 0;
            for (int i = 0; i < times; i++)
            {
                // The inventory is cleared and the skill reset each round, so every attempt starts
                // from one q3 sword and three idols.
                Me.GetInventory().GetAllItems().Clear();
                Host.SetSkill(Skills.SkillType.Crafting, crafting);
                Host.Give("ForgeIdol", 3);
                InventoryGui.instance.m_craftUpgradeItem = Host.Give("SwordMistwalker", 1);
                InventoryGui.instance.m_craftUpgradeItem.m_quality = 3;
                InventoryGui.instance.DoCrafting(Me);
                int[] made = Me.GetInventory().GetAllItems().Where(x => x.m_shared.m_name == "$item_mistwalker").Select(x => x.m_quality).ToArray();
                if (made.Length == 0) gone++;
                else if (made.Single() == 4) up++;
                else if (made.Single() == 2) down++;
                // The idol's shared odds must be unchanged after every craft, so any
                // skill-adjusted odds never persist on the prefab's shared data.
                Assert.Equal(0.65f, idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance);
                Assert.Equal(1f, idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_breakChance);
            }
            // Every round must fall into exactly one bucket.
            Assert.Equal(times, up + down + gone);
            return (up, down, gone);
        }

        [Fact]
        public void TheSkillTurnsBreakingIntoDowngradesThenIntoSuccess()
        {
            var novice = Upgrades(0f);
            // At skill 0, more than 60 of 300 swords break and none are downgraded, and no
            // crafting milestone message shows.
            Assert.True(novice.gone > 60 && novice.down == 0, novice.ToString());
            Assert.Empty(Shown("[centre] Crafting"));

            var immune = Upgrades(40f);
            Assert.Equal(0, immune.gone);
            // At 40 nothing breaks and about 0.65 × 300 = 195 succeed, with ±30 allowed.
            Assert.InRange(immune.up, 165, 225);
            Assert.Equal(new[] { "[centre] Crafting 40: Upgrades no longer destroy the item" }, Shown("[centre] Crafting"));

            var master = Upgrades(100f);
            Assert.Equal(0, master.gone);
            // Skill 100 adds between 60 and 120 successes over skill 40, and the level 40 message
            // is still the only one shown.
            Assert.InRange(master.up - immune.up, 60, 120);
            Assert.Single(Shown("[centre] Crafting"));
        }

        [Fact]
        public void SwitchedOffTheStationKeepsItsOwnOdds()
        {
            Settings.ForgeEnabled.Value = false;
            var master = Upgrades(100f, 100);
            // With the feature off, the station's certain break still destroys more than 15 of 100
            // swords at skill 100.
            Assert.True(master.gone > 15, master.ToString());
        }
    }
}
