/*
 * Drives the Pathfinding skill through map exploration and location discovery. The constructor
 * sets the minimap to one pixel per unit and an explore radius of 10, and sets the skill to 50.
 * WalkTo moves the character, advances Time.time by two seconds and runs one Update so the
 * discovery checks run. Location builds a prefab with a Location component, optionally adds an
 * entrance whose Teleport text names it, and instantiates it. Path reads the skill's progress
 * after each step.
 */
using System.Linq;
using LorsaVel.Talented;
using UnityEngine;
using Xunit;

namespace Talented.Tests
{
    public class PathfindingTests : Game
    {
        public PathfindingTests()
        {
            Minimap.instance.m_pixelSize = 1f;
            Minimap.instance.m_exploreRadius = 10f;
            Host.SetSkill(PathSkill.Skill, 50f);
        }

        static float Path => Progress(PathSkill.Skill);

        static int Explored() => Minimap.instance.m_explored.Count(e => e);

        static void WalkTo(Vector3 spot)
        {
            Me.transform.position = spot;
            Time.time += 2f;
            Me.Update();
        }

        static GameObject Location(string name, Vector3 at, bool interior = false, string enterText = null, bool networked = true)
        {
            GameObject prefab = Host.Prefab(name);
            if (networked) prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Location>().m_hasInterior = interior;
            if (enterText != null)
            {
                var door = new GameObject("Entrance");
                door.transform.SetParent(prefab.transform);
                door.AddComponent<Teleport>().m_enterText = enterText;
            }
            return Object.Instantiate(prefab, at, Quaternion.identity);
        }

        [Fact]
        public void EachTenThousandthOfTheMapIsAPointTimesTheGainRate()
        {
            Settings.PathExploreRadiusBonus.Value = 0f;
            Settings.PathSkillGainRate.Value = 250f;
            Minimap.instance.Update();
            // The explored pixel count becomes ten-thousandths of a 256 by 256 map, so each 6.5536
            // pixels is one point. At rate 250 each point is worth 2.5 progress, and the range
            // allows one point of rounding on either side.
            float points = Explored() / (256f * 256f / 10000f);
            Assert.InRange(Path, 2.5f * (Mathf.Floor(points) - 1f), 2.5f * (points + 1f));
            // Progress must pass 100, so the first reveal alone is over 40 points at this rate.
            Assert.True(Path > 100f);

            // With the rate at zero, a walk that uncovers more map leaves progress unchanged.
            Settings.PathSkillGainRate.Value = 0f;
            float before = Path;
            WalkTo(new Vector3(40f, 30f, 0f));
            Minimap.instance.Update();
            Assert.Equal(before, Path);
        }

        [Fact]
        public void AtOneHundredTheMapUncoversThreeTimesAsFar()
        {
            // The farthest explored pixel centre is measured from the map centre. With a base
            // radius of 10 at one unit per pixel, a reach between 29 and 30 means three times as
            // far at Pathfinding 100.
            Host.SetSkill(PathSkill.Skill, 100f);
            Minimap.instance.Update();
            int size = Minimap.instance.m_textureSize;
            float reach = Enumerable.Range(0, size * size).Where(i => Minimap.instance.m_explored[i])
                .Max(i => new Vector2Distance(i % size + 0.5f - size / 2f, i / size + 0.5f - size / 2f).Length);
            Assert.InRange(reach, 29f, 30f);
        }

        struct Vector2Distance
        {
            /// <summary>
            /// Distance of a pixel centre from the map centre, in pixels.
            /// </summary>
            public readonly float Length;
            public Vector2Distance(float x, float y) { Length = Mathf.Sqrt(x * x + y * y); }
        }

        [Fact]
        public void ReachingADungeonPaysOnceAndNamesIt()
        {
            Settings.LogBonusRolls.Value = true;
            // The crypt sits at x 200. Standing 30 away pays nothing, while 15 away pays 15 and
            // names the dungeon from its entrance text.
            Location("Crypt2", new Vector3(200f, 30f, 200f), true, "$location_forestcrypt");
            WalkTo(new Vector3(230f, 30f, 200f));
            Assert.Equal(0f, Path);
            WalkTo(new Vector3(215f, 30f, 200f));
            Assert.Equal(15f, Path);
            Assert.Equal(new[] { "[card] Dungeon Found - Burial Chambers" }, Shown("[card]"));

            // A second crypt from the same prefab at the same spot pays nothing more and shows no
            // new card, even when stood right beside it.
            Location("Crypt2", new Vector3(200f, 30f, 200f), true, "$location_forestcrypt");
            WalkTo(new Vector3(201f, 30f, 200f));
            Assert.Equal(15f, Path);
            Assert.Single(Shown("[card]"));
        }

        [Fact]
        public void AltarsPayFiftyAndPlainLocationsFive()
        {
            // A location with an OfferingBowl counts as a boss altar and pays 50, and a plain
            // location pays 5, so progress goes to 50 and then to 55.
            Location("Eikthyrnir", new Vector3(-300f, 30f, 0f)).AddComponent<OfferingBowl>();
            WalkTo(new Vector3(-300f, 30f, 5f));
            Assert.Equal(50f, Path);
            Location("WoodHouse1", new Vector3(300f, 30f, 0f));
            WalkTo(new Vector3(300f, 30f, 5f));
            Assert.Equal(55f, Path);
            Assert.Equal(new[] { "[card] Boss Altar Found - Boss Altar", "[card] Location Found - Wood House" }, Shown("[card]"));
        }

        [Fact]
        public void RunestonesVegvisirsAndNewChestsPayOnce()
        {
            GameObject chestPrefab = Host.Prefab("TreasureChest_meadows");
            chestPrefab.AddComponent<ZNetView>();
            chestPrefab.AddComponent<Container>();
            var stone = new GameObject("RuneStone_Boars").AddComponent<RuneStone>();
            var vegvisir = new GameObject("Vegvisir_Eikthyr").AddComponent<Vegvisir>();
            vegvisir.transform.position = new Vector3(50f, 30f, 50f);
            Container chest = Object.Instantiate(chestPrefab, new Vector3(9f, 30f, 9f), Quaternion.identity).GetComponent<Container>();

            // Reading the runestone twice pays 20 once. Using the Vegvisir twice pays 25 once,
            // taking progress from 20 to 45.
            Assert.True(stone.Interact(Me, false, false));
            Assert.True(stone.Interact(Me, false, false));
            Assert.Equal(20f, Path);
            vegvisir.Interact(Me, false, false);
            vegvisir.Interact(Me, false, false);
            Assert.Equal(45f, Path);

            // A hold interaction on the chest pays nothing. The first normal open pays 5 and the
            // second open pays nothing.
            chest.Interact(Me, true, false);
            Assert.Equal(45f, Path);
            Assert.True(chest.Interact(Me, false, false));
            Assert.True(chest.Interact(Me, false, false));
            Assert.Equal(50f, Path);
        }

        [Fact]
        public void NothingFromAnEndedGameIsPending()
        {
            // The StoneCircle has no ZNetView and is seen from 100 units away before the game is
            // replaced. After NewGame, walking onto its spot must pay nothing, so nothing recorded
            // in the ended game carries into the new one.
            Location("StoneCircle", new Vector3(0f, 30f, -400f), networked: false);
            WalkTo(new Vector3(0f, 30f, -500f));
            Host.NewGame();
            Host.SetSkill(PathSkill.Skill, 50f);
            WalkTo(new Vector3(0f, 30f, -400f));
            Assert.Equal(0f, Path);
        }
    }
}
