/*
 * Tests the crafting skill's quality bumps, bonus crafts and skill gains by calling
 * InventoryGui.DoCrafting directly. Recipe builds a fresh item prefab and a forge with the given
 * level and upgrader flag. It also zeroes the bonus-craft chance, fixes the crafting step at 0.25
 * and sets the result as the current recipe. Crafted runs the craft and returns the qualities of
 * the matching items in the inventory.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class CraftingTests : Game
    {
        static Recipe Recipe(string item, ItemDrop.ItemData.ItemType type, int maxQuality, int amount, int stationLevel, bool upgrader = false)
        {
            // Ammo stacks to 100 so bonus arrows can merge into one stack; everything else stacks
            // to 1.
            GameObject prefab = Host.Item(item, s => { s.m_name = "$item_" + item.ToLower(); s.m_itemType = type; s.m_maxQuality = maxQuality; s.m_maxStackSize = type == ItemDrop.ItemData.ItemType.Ammo ? 100 : 1; });
            CraftingStation forge = new GameObject("forge").AddComponent<CraftingStation>();
            forge.m_level = stationLevel;
            forge.m_upgrader = upgrader;
            Me.m_currentStation = forge;
            // The bonus chance is zeroed so only the quality rule can change the results, unless a
            // test sets it again.
            InventoryGui.instance.m_craftBonusChance = 0f;
            Me.GetSkills().m_skills.Single(d => d.m_skill == Skills.SkillType.Crafting).m_increseStep = 0.25f;
            return InventoryGui.instance.m_craftRecipe = new Recipe { m_item = prefab.GetComponent<ItemDrop>(), m_amount = amount, m_craftingStation = forge };
        }

        static int[] Crafted(string item)
        {
            InventoryGui.instance.DoCrafting(Me);
            return Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_" + item.ToLower()).Select(i => i.m_quality).ToArray();
        }

        [Fact]
        public void ASkilledCrafterMayMakeAHigherQualityWhereTheStationAllows()
        {
            Settings.CraftQualityChance.Value = 100f;
            Settings.LogBonusRolls.Value = true;
            Host.SetSkill(Skills.SkillType.Crafting, 100f);
            Recipe("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4, 1, 2);
            // With a 100% chance at skill 100, a level 2 station lets a new sword come out at
            // quality 2, and the bump is announced in the centre.
            Assert.Equal(new[] { 2 }, Crafted("SwordIron"));
            Assert.Contains("[centre] Crafted one quality higher!", MessageHud.instance.m_shown);

            Me.GetInventory().GetAllItems().Clear();
            Recipe("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4, 1, 1);
            // A level 1 station caps the new item at quality 1.
            Assert.Equal(new[] { 1 }, Crafted("SwordIron"));

            Me.GetInventory().GetAllItems().Clear();
            Recipe("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4, 1, 2, upgrader: true);
            // An upgrader station gives no quality bump, even at level 2.
            Assert.Equal(new[] { 1 }, Crafted("SwordIron"));

            Me.GetInventory().GetAllItems().Clear();
            Recipe("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4, 1, 5);
            InventoryGui.instance.m_craftUpgradeItem = Host.Give("SwordIron", 1);
            InventoryGui.instance.m_craftUpgradeItem.m_quality = 3;
            // Upgrading from 3 gives 4, which is also the maxQuality, so no bump can go past it.
            Assert.Equal(new[] { 4 }, Crafted("SwordIron"));
            InventoryGui.instance.m_craftUpgradeItem = null;

            Me.GetInventory().GetAllItems().Clear();
            Host.SetSkill(Skills.SkillType.Crafting, 0f);
            Recipe("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4, 1, 2);
            // At skill 0 no bump happens despite the 100% setting.
            Assert.Equal(new[] { 1 }, Crafted("SwordIron"));
        }

        [Fact]
        public void ABonusCraftGivesTheRecipesAmountAgain()
        {
            Host.SetSkill(Skills.SkillType.Crafting, 100f);
            Recipe("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, 1, 4, 1);
            InventoryGui.instance.m_craftBonusChance = 1f;
            InventoryGui.instance.DoCrafting(Me);
            // A bonus craft adds the recipe's 4 again: 4 + 4 = 8.
            Assert.Equal(8, Me.GetInventory().CountItems("$item_arrowwood"));
        }

        [Fact]
        public void GearRaisesTheStationsSkillByOneAndTheRestByItsStep()
        {
            Host.SetSkill(Skills.SkillType.Crafting, 50f);
            Recipe("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4, 1, 1);
            InventoryGui.instance.DoCrafting(Me);
            // A single-stack weapon adds exactly 1 progress at skill 50.
            Assert.Equal(1f, Progress(Skills.SkillType.Crafting), 4);
            Recipe("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, 1, 4, 1);
            InventoryGui.instance.DoCrafting(Me);
            // The ammo adds only the 0.25 step on top: 1 + 0.25 = 1.25.
            Assert.Equal(1.25f, Progress(Skills.SkillType.Crafting), 4);
        }
    }
}
