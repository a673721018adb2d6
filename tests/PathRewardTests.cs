/*
 * Checks two Pathfinding rewards: extra sail force for the ship being steered, and extra items
 * from pickups at dungeon height. Pick builds a fresh amber item and prefab on each call and picks
 * it up either as a single Pickable or as a stacked PickableItem. It then empties the inventory
 * and returns how many Amber lie on the ground. For a single Pickable that count includes the base
 * item, while a pile goes straight into the inventory, so only its bonus is counted.
 */
using System.Linq;
using LorsaVel.Talented;
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class PathRewardTests : Game
    {
        [Fact]
        public void TheShipThePlayerSteersSailsFaster()
        {
            Host.SetSkill(PathSkill.Skill, 100f);
            Ship steered = new GameObject("Karve").AddComponent<Ship>(), other = new GameObject("Raft").AddComponent<Ship>();
            Me.m_controlledShip = steered;
            // At Pathfinding 100 the steered ship's force is scaled by 1.25, while the unsteered
            // one keeps the 0.5 these arguments give.
            Assert.Equal(0.5f * 1.25f, steered.GetSailForce(10f, 0.02f).z, 5);
            Assert.Equal(0.5f, other.GetSailForce(10f, 0.02f).z, 5);
        }

        static int Pick(Vector3 at, int stack)
        {
            ClearGround();
            GameObject amber = Host.Item("Amber", s => { s.m_name = "$item_amber"; s.m_maxStackSize = 20; });
            GameObject prefab = Host.Prefab(stack > 1 ? "Pickable_AmberPile" : "Pickable_Amber");
            // A pile uses its own prefab name and a PickableItem whose whole stack lands in the
            // inventory, as the assertion inside checks; a single pickup uses a Pickable instead.
            if (stack > 1)
            {
                PickableItem pile = prefab.AddComponent<PickableItem>();
                pile.m_itemPrefab = amber.GetComponent<ItemDrop>();
                pile.m_stack = stack;
                Assert.True(Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<PickableItem>().Interact(Me, false, false));
                Assert.Equal(stack, Me.GetInventory().CountItems("$item_amber"));
            }
            else
            {
                prefab.AddComponent<Pickable>().m_itemPrefab = amber;
                Assert.True(Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Pickable>().Interact(Me, false, false));
            }
            Me.GetInventory().GetAllItems().Clear();
            return OnGround("Amber");
        }

        [Fact]
        public void DungeonPickupsPayExtraByPathfinding()
        {
            Settings.LogBonusRolls.Value = true;
            // A height of 5000 stands for being inside a dungeon, while 30 is ordinary ground
            // level.
            var inside = new Vector3(0f, 5000f, 0f);
            Host.SetSkill(PathSkill.Skill, 100f);
            // At 100 a single pickup gives the base amber plus two bonus ones inside, but only the
            // base one at ground level.
            Assert.Equal(1 + 2, Pick(inside, 1));
            Assert.Equal(1, Pick(new Vector3(0f, 30f, 0f), 1));
            Host.SetSkill(PathSkill.Skill, 20f);
            // At Pathfinding 20 a pile of 5 yields one bonus amber and a pile of 4 yields none.
            Assert.Equal(1, Pick(inside, 5));
            Assert.Equal(0, Pick(inside, 4));

            // Naming Amber in the Excluded Items setting of the Pathfinding section removes the
            // bonus even at 100, leaving only the base item.
            Host.Plugin.Config.Values.First(e => e.Section == "09 - Pathfinding" && e.Key == "Excluded Items").BoxedValue = "Amber";
            Host.SetSkill(PathSkill.Skill, 100f);
            Assert.Equal(1, Pick(inside, 1));
        }
    }
}
