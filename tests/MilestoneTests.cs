/*
 * Raises skills through the game's own RaiseSkill and checks which milestone messages appear,
 * reading them back through Shown with a prefix filter: [centre] for the centre-screen
 * announcement and [card] for cards. Rise sets the skill one level below the target and then adds
 * a very large amount, so each call crosses exactly one level, onto the target.
 */
using System;
using System.IO;
using LorsaVel.Talented;
using Xunit;

namespace Talented.Tests
{
    public class MilestoneTests : Game
    {
        static void Rise(Skills.SkillType skill, float to)
        {
            Host.SetSkill(skill, to - 1f);
            // The assertion that follows requires this oversized raise to end exactly at the
            // target level, never beyond it.
            Me.RaiseSkill(skill, 100000f);
            Assert.Equal(to, Me.GetSkillLevel(skill));
        }

        [Fact]
        public void FarmingAnnouncesSnappingOnceInTheCentreThenPatternsOnACard()
        {
            Rise(Skills.SkillType.Farming, 10f);
            Assert.Equal(new[] { "[centre] Farming 10: Seeds line up with the plants already there" }, Shown("[centre]"));
            // Reaching Farming 10 a second time adds no second centre announcement, and the card
            // for that rung is what appears instead.
            Rise(Skills.SkillType.Farming, 10f);
            Assert.Single(Shown("[centre]"));
            Assert.Equal(new[] { "[card] Seeds line up with the plants already there - Farming 10" }, Shown("[card]"));

            // Farming 15 adds a second card after the first, so cards accumulate in order.
            Rise(Skills.SkillType.Farming, 15f);
            Assert.Equal("[card] A larger planting patch - Farming 15", Shown("[card]")[1]);
        }

        [Fact]
        public void CombatLaddersCrossOnlyAtAWholeDrop()
        {
            // Rise to 26 starts from 25, so the 25 rung is never crossed and no card appears. The
            // next Rise starts from 24 and crosses it.
            Rise(Skills.SkillType.Swords, 26f);
            Assert.Empty(Shown("[card]"));
            Rise(Skills.SkillType.Swords, 25f);
            Assert.Equal(new[] { "[card] More drops from the creatures you kill - Swords 25" }, Shown("[card]"));
        }

        [Fact]
        public void ASwitchedOffUnlockIsOnlyLogged()
        {
            // With crafting switched off and bonus logging on, the milestone only goes to standard
            // output. That output is captured in a StringWriter, and the finally block restores
            // the console so later tests still write to it.
            Settings.CraftingEnabled.Value = false;
            Settings.LogBonusRolls.Value = true;
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { Rise(Skills.SkillType.Crafting, 15f); }
            finally { Console.SetOut(console); }
            // The "[c" prefix matches both [centre] and [card] messages.
            Assert.Empty(Shown("[c"));
            Assert.Contains("milestone: Crafting 15: fuel is switched off", log.ToString());
        }

        [Fact]
        public void PathfindingPutsItsDungeonRungOnACard()
        {
            Rise(PathSkill.Skill, 50f);
            Assert.Equal(new[] { "[card] More from what you pick up in dungeons - Pathfinding 50" }, Shown("[card]"));
        }
    }
}
