/*
 * Drives cultivator placement through UpdatePlacement to test multi-seed planting patches,
 * snapping to an existing row, and biome freedom for crops planted by a skilled farmer. Cultivator
 * builds the carrot sapling prefab once and caches it. On every call it then equips a new piece
 * table holding that prefab, gives seeds and sets Farming. Frame sets the aim point and scroll,
 * optionally presses Attack for one update, and always clears input afterwards. Choose holds
 * LeftAlt and scrolls once per step to move through the shapes.
 */
using System.Linq;
using LorsaVel.Talented;
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class PlantingTests : Game
    {
        /// <summary>
        /// Built on first use and reused by later calls, so the prefab's components are only added
        /// that first time.
        /// </summary>
        static GameObject s_carrot;

        /// <summary>The cultivator in hand with carrot seeds selected, seeds in the bag and the player aiming at the point.</summary>
        static void Cultivator(int seeds, float farming)
        {
            if (s_carrot == null)
            {
                GameObject seed = Host.Item("CarrotSeeds", s => { s.m_name = "$item_carrotseeds"; s.m_maxStackSize = 100; });
                s_carrot = Host.Prefab("sapling_carrot");
                s_carrot.layer = LayerMask.NameToLayer("piece_nonsolid");
                s_carrot.AddComponent<ZNetView>();
                Piece piece = s_carrot.AddComponent<Piece>();
                piece.m_cultivatedGroundOnly = true;
                // Each planted cell costs one seed, which is what the seed counts below check.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = seed.GetComponent<ItemDrop>(), m_amount = 1 } };
                s_carrot.AddComponent<Plant>().m_growRadius = 0.5f;
                s_carrot.AddComponent<Collider>().radius = 0.2f;
            }
            var tool = new GameObject("Cultivator").AddComponent<PieceTable>();
            tool.m_pieces.Add(s_carrot);
            tool.m_skill = Skills.SkillType.Farming;
            Me.m_buildPieces = tool;
            // The ghost is rebuilt after the new piece table is set, so placement uses the carrot
            // from this table.
            Me.SetupPlacementGhost();
            if (seeds > 0) Host.Give("CarrotSeeds", seeds);
            Host.SetSkill(Skills.SkillType.Farming, farming);
        }

        static void Frame(Vector3 aim, bool place = false, float scroll = 0f)
        {
            Me.m_aimPoint = aim;
            ZInput.scroll = scroll;
            if (place) ZInput.pressed.Add("Attack");
            try { Me.UpdatePlacement(true, 0.02f); }
            finally { ZInput.pressed.Clear(); ZInput.scroll = 0f; }
        }

        /// <summary>
        /// Only plants whose ZNetView holds a ZDO count as planted.
        /// </summary>
        static Plant[] Planted() => Object.FindObjectsOfType<Plant>().Where(p => p.GetComponent<ZNetView>().GetZDO() != null).ToArray();

        static void Choose(int steps)
        {
            Input.held.Add(KeyCode.LeftAlt);
            for (int i = 0; i < steps; i++) Frame(new Vector3(0f, 0f, 20f), scroll: 1f);
            Input.held.Clear();
        }

        [Fact]
        public void ShapesFollowTheUnlocks()
        {
            // At Farming 60 nine shapes are unlocked, in this order; at 24 only the first two are.
            string[] shapes = PlantShape.Available(60f).Select(s => s.ToString()).ToArray();
            Assert.Equal(new[] { "1x1", "1x2", "2x2", "1x3", "2x3", "3x3", "1x4", "2x4", "3x4" }, shapes);
            Assert.Equal(new[] { "1x1", "1x2" }, PlantShape.Available(24f).Select(s => s.ToString()));
        }

        [Fact]
        public void APatchChosenWithTheWheelPlantsAndPaysForEveryCell()
        {
            Settings.LogPlanting.Value = true;
            Cultivator(10, 60f);
            // Four scroll steps from 1x1 go through 1x2, 2x2 and 1x3 to 2x3, the fifth shape, and
            // the choice is stored in custom data under talented.plantShape.
            Choose(4);
            Assert.Equal("2x3", Me.m_customData["talented.plantShape"]);
            // Choosing with Alt held leaves the placement rotation at zero, so the wheel does not
            // also turn the piece.
            Assert.Equal(0, Me.m_placeRotation);

            Frame(new Vector3(0f, 0f, 20f), place: true);
            Assert.Equal(6, Planted().Length);
            Assert.Equal(4, Me.GetInventory().CountItems("$item_carrotseeds"));
            // Six cells use six of the ten seeds. Stamina starts at 50 and drops by 10 for the
            // first cell and 7.5 for each of the other five, leaving 2.5.
            Assert.Equal(50f - 10f - 5 * 7.5f, Me.GetStamina(), 3);
            // Farming progress is 6, one for each planted cell.
            Assert.Equal(6f, Progress(Skills.SkillType.Farming));
        }

        [Fact]
        public void SeedsAndGroundLimitThePatch()
        {
            Cultivator(4, 60f);
            Choose(4);
            // With only four seeds, the 2x3 patch plants four cells and empties the bag.
            Frame(new Vector3(0f, 0f, 20f), place: true);
            Assert.Equal(4, Planted().Length);
            Assert.Equal(0, Me.GetInventory().CountItems("$item_carrotseeds"));

            foreach (Plant plant in Planted()) Object.Destroy(plant.gameObject);
            Host.Give("CarrotSeeds", 10);
            // Aimed at z 27.5, only two cells land, and both lie within 8 of z 20, so cells off
            // usable ground are dropped rather than planted.
            Frame(new Vector3(0f, 0f, 27.5f), place: true);
            Assert.Equal(2, Planted().Length);
            Assert.All(Planted(), p => Assert.True(Utils.DistanceXZ(p.transform.position, new Vector3(0f, 0f, 20f)) <= 8f));

            // Across a zone border each cell is checked on its own zone's ground.
            foreach (Plant plant in Planted()) Object.Destroy(plant.gameObject);
            // Ground is cultivated at z 31 on the first heightmap and at z 33 on a second one
            // placed at z 64, so the patch straddles the border and all six cells plant.
            Heightmap.FindHeightmap(Vector3.zero).Cultivate(new Vector3(0f, 0f, 31f), 1.5f);
            var next = new GameObject("Heightmap").AddComponent<Heightmap>();
            next.transform.position = new Vector3(0f, 0f, 64f);
            next.Cultivate(new Vector3(0f, 0f, 33f), 1.5f);
            // Stamina is refilled so the six cells are not limited by what the earlier placements
            // spent.
            Me.m_stamina = 50f;
            Frame(new Vector3(0f, 0f, 31f), place: true);
            Assert.Equal(6, Planted().Length);
        }

        [Fact]
        public void ASeedSnapsOntoTheRowUnlessAltPlaceIsHeld()
        {
            Cultivator(10, 12f);
            Me.m_noPlacementCost = true;
            // With placement cost off, four carrots are placed in a row at x 0 to 3 along z 20.
            for (int x = 0; x < 4; x++) Me.PlacePiece(s_carrot.GetComponent<Piece>(), new Vector3(x, 30f, 20f), Quaternion.identity, false, false);
            // Aiming at (1.3, 21.2) snaps the ghost to (1, 21), in step with the row.
            Frame(new Vector3(1.3f, 0f, 21.2f));
            Assert.Equal(new Vector3(1f, 30f, 21f), Me.m_placementGhost.transform.position);
            Assert.Equal(Player.PlacementStatus.Valid, Me.m_placementStatus);

            // Holding AltPlace keeps the exact aim point.
            ZInput.held.Add("AltPlace");
            try { Frame(new Vector3(1.3f, 0f, 21.2f)); }
            finally { ZInput.held.Clear(); }
            Assert.Equal(new Vector3(1.3f, 30f, 21.2f), Me.m_placementGhost.transform.position);

            // Below Farming 10 snapping is not unlocked, so the aim point stands.
            Host.SetSkill(Skills.SkillType.Farming, 9f);
            Frame(new Vector3(1.3f, 0f, 21.2f));
            Assert.Equal(new Vector3(1.3f, 30f, 21.2f), Me.m_placementGhost.transform.position);
        }

        [Fact]
        public void CropsPlantedByAFarmerGrowInAnyBiomeAlsoAfterAReload()
        {
            Cultivator(10, 60f);
            Frame(new Vector3(0f, 0f, 20f), place: true);
            // The second carrot is planted at Farming 59, one below the 60 used for the first, and
            // only the first may grow in the Mountain.
            Host.SetSkill(Skills.SkillType.Farming, 59f);
            Frame(new Vector3(3f, 0f, 20f), place: true);
            Plant skilled = Planted().Single(p => p.transform.position.x == 0f), unskilled = Planted().Single(p => p.transform.position.x == 3f);
            Assert.True(skilled.CanGrowIn(Heightmap.Biome.Mountain));
            Assert.False(unskilled.CanGrowIn(Heightmap.Biome.Mountain));

            ZDO saved = skilled.GetComponent<ZNetView>().GetZDO(), other = unskilled.GetComponent<ZNetView>().GetZDO();
            // Both plants are recreated from their saved ZDOs with Farming at 0, and each keeps
            // its result, so the exemption follows the object's saved data rather than the current
            // skill.
            Host.SetSkill(Skills.SkillType.Farming, 0f);
            Assert.True(ZNetScene.instance.CreateObject(saved).GetComponent<Plant>().CanGrowIn(Heightmap.Biome.Mountain));
            Assert.False(ZNetScene.instance.CreateObject(other).GetComponent<Plant>().CanGrowIn(Heightmap.Biome.Mountain));
        }
    }
}
