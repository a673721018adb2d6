/*
 * Tests the cooking plateau, a fraction stored as an invariant-culture string under the
 * talented.cookPlateau custom-data key of a food item. Cook and the crafting test show where the
 * plateau is stamped. Meat builds cooked meat with a chosen plateau so the tests can check stack
 * blending and eating. The last tests read the food value, the HUD colours and the talented_food
 * console listing that the plateau drives.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class CookingTests : Game
    {
        const string Key = "talented.cookPlateau";

        /// <summary>
        /// Parsing with the invariant culture matches the format Meat writes, so values round-trip
        /// the same way on any machine locale.
        /// </summary>
        static float Plateau(ItemDrop.ItemData item) => float.Parse(item.m_customData[Key], CultureInfo.InvariantCulture);

        static ItemDrop.ItemData Meat(int stack, float plateau)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab("CookedMeat");
            item.m_stack = stack;
            // The R format keeps every digit, so a value such as 0.6 reads back unchanged.
            item.m_customData[Key] = plateau.ToString("R", CultureInfo.InvariantCulture);
            return item;
        }

        static float Cook(float cooking)
        {
            ClearGround();
            GameObject prefab = Host.Prefab("piece_cookingstation");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion
            {
                m_from = ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>(),
                m_to = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>(),
            });
            var station = Object.Instantiate(prefab, new Vector3(2f, 30f, 2f), Quaternion.identity).GetComponent<CookingStation>();
            // Cooking is high only while the raw meat goes on and is zeroed before the station
            // finishes; the result therefore shows the plateau is fixed by the skill at placement,
            // not at completion.
            Host.SetSkill(Skills.SkillType.Cooking, cooking);
            Assert.True(station.CookItem(Me, Host.Give("RawMeat", 1)));
            Host.SetSkill(Skills.SkillType.Cooking, 0f);
            // The first 5 s tick must leave nothing on the ground; only after the second does a
            // single cooked item appear, and Single fails if the ground holds more or fewer.
            station.UpdateCooking(5f);
            Assert.Equal(0, OnGround("CookedMeat"));
            station.UpdateCooking(5f);
            return Plateau(Object.FindObjectsOfType<ItemDrop>().Single().m_itemData);
        }

        [Fact]
        public void FoodOffTheStationCarriesItsCooksPlateau()
        {
            // Level 100 yields a 0.75 plateau and level 0 yields none.
            Assert.Equal(0.75f, Cook(100f));
            Assert.Equal(0f, Cook(0f));
        }

        [Fact]
        public void FoodCraftedAtACookingStationCarriesTheCraftersPlateau()
        {
            GameObject soup = Host.Item("CarrotSoup", s => { s.m_name = "$item_carrotsoup"; s.m_maxStackSize = 10; s.m_food = 15f; s.m_foodStamina = 25f; s.m_foodBurnTime = 1500f; });
            Me.m_currentStation = new GameObject("piece_cauldron").AddComponent<CraftingStation>();
            Me.m_currentStation.m_craftingSkill = Skills.SkillType.Cooking;
            InventoryGui.instance.m_craftRecipe = new Recipe { m_item = soup.GetComponent<ItemDrop>(), m_craftingStation = Me.m_currentStation };
            InventoryGui.instance.DoCrafting(Me);
            // 0.375 is half the 0.75 that level 100 gives.
            Assert.Equal(0.375f, Plateau(Me.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_carrotsoup")));
        }

        [Fact]
        public void StacksBlendWhenStackingIsOnAndStayApartWhenItIsOff()
        {
            Inventory bag = Me.GetInventory();
            Assert.True(bag.AddItem(Meat(2, 0.6f)));
            Assert.True(bag.AddItem(Meat(6, 0.2f)));
            ItemDrop.ItemData[] meat = bag.GetAllItems().Where(i => i.m_shared.m_name == "$item_meat_cooked").ToArray();
            Assert.Equal(8, meat.Single().m_stack);
            // Blending weights each plateau by its stack size: (2 × 0.6 + 6 × 0.2) / 8 = 2.4 / 8 =
            // 0.3.
            Assert.Equal(0.3f, Plateau(meat[0]), 4);

            Settings.CookStackFoods.Value = false;
            Assert.True(bag.AddItem(Meat(2, 0.1f)));
            meat = bag.GetAllItems().Where(i => i.m_shared.m_name == "$item_meat_cooked").ToArray();
            Assert.Equal(new[] { 8, 2 }, meat.Select(i => i.m_stack));
            // With stacking off, dropping the stack of 2 onto the cell of the stack of 8 must fail
            // and leave the 8 untouched.
            Assert.False(bag.AddItem(meat[1], 2, meat[0].m_gridPos.x, meat[0].m_gridPos.y));
            Assert.Equal(8, meat[0].m_stack);
        }

        [Fact]
        public void APlateauHoldsFullValueUntilItEndsAndTheHudShowsIt()
        {
            Me.m_foods.Clear();
            Assert.True(Me.EatFood(Meat(1, 0.5f)));
            // Eating the same food again is refused, even at a different plateau.
            Assert.False(Me.EatFood(Meat(1, 0.1f)));
            Assert.True(Me.EatFood(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData));
            Me.UpdateFood(500f, false);
            Me.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            // The berries' term assumes a 600 s burn with 100 s left after 500 s, decayed by the
            // 0.3 power. The meat's 30 stays whole because 700 of its 1200 s, about 0.58, is still
            // above its 0.5 plateau.
            float berries = 7f * Mathf.Pow(100f / 600f, 0.3f);
            Assert.Equal(25f + 30f + berries, hp, 3);

            Hud.instance.UpdateFood(Me);
            // The meat's slot is green while it holds full value; the berries' slot shows yellow.
            Assert.Equal(new Color(0.55f, 0.9f, 0.45f), Hud.instance.m_foodTime[0].color);
            Assert.Equal(Color.yellow, Hud.instance.m_foodTime[1].color);

            Me.UpdateFood(200f, false);
            Me.GetTotalFoodValue(out hp, out stamina, out eitr);
            // After 700 s, 500 of 1200 s (about 0.417) remain, which is below the 0.5 plateau. The
            // meat therefore decays as if its fraction were 0.417 / 0.5 ≈ 0.833 raised to 0.3. The
            // berries, past their 600 s, add nothing.
            Assert.Equal(25f + 30f * Mathf.Pow((500f / 1200f) / 0.5f, 0.3f), hp, 3);
            Hud.instance.UpdateFood(Me);
            // Once the plateau has ended, the meat's slot turns white.
            Assert.Equal(Color.white, Hud.instance.m_foodTime[0].color);
        }

        [Fact]
        public void TalentedFoodShowsThePlateausEatenAndCarried()
        {
            Me.m_foods.Clear();
            Me.EatFood(Meat(1, 0.5f));
            Me.GetInventory().AddItem(Meat(3, 0.25f));
            Host.Run("talented_food");
            var lines = Host.Console.m_chatBuffer;
            // A 0.5 plateau prints as 50%, and 1200 s prints as 20 of 20 minutes because the meat
            // was just eaten.
            Assert.Contains("  Cooked meat   50% plateau   20 of 20 min left   AT FULL VALUE", lines);
            Assert.Contains("  3x Cooked meat   25% plateau", lines);
            // Items without the key, such as the raspberries, get the no-plateau line.
            Assert.Contains("  5x Raspberries   no plateau - cooked before the mod, by someone else, or found in the world", lines);
        }
    }
}
