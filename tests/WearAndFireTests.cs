/*
 * Builds pieces at different Crafting levels and checks that rain wear and fuel use depend on the
 * skill of whoever built or repaired them, also after the object is recreated from its ZDO. Piece
 * creates a networked prefab with WearNTear and, when asked, a Fireplace fuelled by wood. Build
 * sets Crafting, places the prefab at a fixed spot and returns the last Piece found in the scene.
 * Worn runs ten seconds of wear and reports whether health dropped.
 */
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class WearAndFireTests : Game
    {
        static GameObject Piece(string name, bool fire = false)
        {
            GameObject prefab = Host.Prefab(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>();
            prefab.AddComponent<WearNTear>();
            if (fire)
            {
                Fireplace fireplace = prefab.AddComponent<Fireplace>();
                fireplace.m_name = "$piece_" + name;
                fireplace.m_fuelItem = Host.Item("Wood", s => { s.m_name = "$item_wood"; s.m_maxStackSize = 50; }).GetComponent<ItemDrop>();
            }
            return prefab;
        }

        static GameObject Build(GameObject prefab, float crafting)
        {
            Host.SetSkill(Skills.SkillType.Crafting, crafting);
            Me.PlacePiece(prefab.GetComponent<Piece>(), new Vector3(4f, 30f, 4f), Quaternion.identity, true, false);
            return Object.FindObjectsOfType<Piece>()[Object.FindObjectsOfType<Piece>().Length - 1].gameObject;
        }

        static bool Worn(WearNTear wear)
        {
            wear.UpdateWear(10f);
            // Any drop below full health counts as worn.
            return wear.m_currentHealth < wear.m_health;
        }

        [Fact]
        public void RainSparesWhatASkilledCrafterBuiltAlsoAfterAReload()
        {
            GameObject wall = Piece("woodwall");
            // Crafting 30 is the line: a wall built at 30 takes no wear, and one built at 29 does.
            WearNTear skilled = Build(wall, 30f).GetComponent<WearNTear>(), unskilled = Build(wall, 29f).GetComponent<WearNTear>();
            Assert.False(Worn(skilled));
            Assert.True(Worn(unskilled));

            // With the current skill at 0, recreating each wall from its ZDO keeps its result, so
            // the builder's level travels with the saved object.
            Host.SetSkill(Skills.SkillType.Crafting, 0f);
            Assert.False(Worn(ZNetScene.instance.CreateObject(skilled.GetComponent<ZNetView>().GetZDO()).GetComponent<WearNTear>()));
            Assert.True(Worn(ZNetScene.instance.CreateObject(unskilled.GetComponent<ZNetView>().GetZDO()).GetComponent<WearNTear>()));
        }

        [Fact]
        public void ARepairBySomeoneSkilledStopsTheWear()
        {
            WearNTear wear = Build(Piece("woodwall"), 10f).GetComponent<WearNTear>();
            Assert.True(Worn(wear));
            Host.SetSkill(Skills.SkillType.Crafting, 30f);
            // A repair at Crafting 30 of a wall built at 10 stops its wear from then on.
            Assert.True(wear.Repair());
            Assert.False(Worn(wear));
        }

        [Fact]
        public void FiresBuiltBySkilledCraftersNeedNoFuelButOvensDo()
        {
            Settings.LogBonusRolls.Value = true;
            GameObject pit = Piece("fire_pit", true);
            // A fire pit built at Crafting 15 still burns after 120 seconds without fuel, while
            // one built at 14 goes out. The oven goes out even when built at 100.
            Fireplace skilled = Build(pit, 15f).GetComponent<Fireplace>(), unskilled = Build(pit, 14f).GetComponent<Fireplace>();
            Fireplace oven = Build(Piece("piece_oven", true), 100f).GetComponent<Fireplace>();
            foreach (Fireplace fire in new[] { skilled, unskilled, oven }) fire.UpdateFireplace(120f);
            Assert.True(skilled.IsBurning());
            Assert.False(unskilled.IsBurning());
            Assert.False(oven.IsBurning());
        }

        [Fact]
        public void TendingByASkilledCrafterMakesTheFireFuelFree()
        {
            Settings.LogBonusRolls.Value = true;
            Fireplace fire = Build(Piece("fire_pit", true), 14f).GetComponent<Fireplace>();
            // The fire is built at 14 and tended at Crafting 20. One of the two wood is used, and
            // the fire is still burning after 600 seconds.
            Host.SetSkill(Skills.SkillType.Crafting, 20f);
            Host.Give("Wood", 2);
            Assert.True(fire.Interact(Me, false, false));
            fire.UpdateFireplace(600f);
            Assert.True(fire.IsBurning());
            Assert.Equal(1, Me.GetInventory().CountItems("$item_wood"));
        }
    }
}
