/*
 * Checks that loading the plugin registers all of its Harmony patches, its extra skill, its
 * localized texts and its config sections, then runs the two console commands and compares the
 * lines they print. The load test counts patch methods in the plugin assembly by reflection and
 * compares that with what Harmony reports as owned by the plugin's Guid, so the two counts match
 * only when every declared patch was applied. The command tests run each command with Host.Run and
 * read the printed lines back from Host.Console.m_chatBuffer.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LorsaVel.Talented;
using Xunit;

namespace Talented.Tests
{
    public class LoadTests : Game
    {
        [Fact]
        public void LoadsWithEveryPatchTheSkillAndTheTexts()
        {
            // Harmony recognises patch methods by these names, so the declared count is the number
            // of static methods with these names in every class that carries a HarmonyPatch
            // attribute.
            string[] kinds = { "Prefix", "Postfix", "Finalizer", "Transpiler" };
            int declared = typeof(TalentedPlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any())
                .Sum(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Count(m => kinds.Contains(m.Name)));
            // Every patch Harmony applied under the plugin's Guid is counted across all four
            // kinds, so a class that failed to patch makes this number smaller than the declared
            // one.
            int applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .Sum(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers).Concat(p.Transpilers).Count(x => x.owner == TalentedPlugin.Guid));
            Assert.Equal(declared, applied);
            // The floor keeps the equality from passing when both sides are zero, for example if
            // no patch class were found at all.
            Assert.True(declared > 50);

            // The custom skill must have a real type, its definition must be in the skill list
            // with the mapicon sprite, and its name token, built from the numeric skill type, must
            // localize to Pathfinding.
            Assert.NotEqual(Skills.SkillType.None, PathSkill.Skill);
            Skills.SkillDef path = Me.GetSkills().m_skills.Single(d => d.m_skill == PathSkill.Skill);
            Assert.Equal("mapicon", path.m_icon.name);
            Assert.Equal("Pathfinding", Localization.instance.Localize("$skill_" + (int)PathSkill.Skill));

            // Every const string field in SkillMilestone whose name ends in Token, plus three
            // extra keys, must give 14 keys, and the assertion treats any $ left after localizing
            // one of them as an untranslated key.
            string[] tokens = typeof(SkillMilestone).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => f.IsLiteral && f.Name.EndsWith("Token")).Select(f => (string)f.GetValue(null))
                .Concat(new[] { "talented_craftquality", "talented_pathfinder", "talented_pathfinder_desc" }).ToArray();
            Assert.Equal(14, tokens.Length);
            Assert.All(tokens, t => Assert.DoesNotContain("$", Localization.instance.Localize("$" + t)));
            // The config entries must spread over exactly ten distinct sections.
            Assert.Equal(10, Host.Plugin.Config.Values.Select(e => e.Section).Distinct().Count());
        }
    }

    public class CommandTests : Game
    {
        [Fact]
        public void SkillsListsEachSkillWithItsExemptionAndProgress()
        {
            Me.GetSkills().GetSkill(Skills.SkillType.Swords).m_accumulator = 40f;
            Host.Run("talented_skills");
            var lines = Host.Console.m_chatBuffer;
            Assert.StartsWith("talented_skills: skill gain x1, skill loss x1", lines[0]);
            // Cooking at 50 with nothing accumulated shows 0 of 182.6 and has no "to 50" entry.
            // Swords at 20 with 40 accumulated needs 48.6 − 40 = 8.6, which prints as 9, and also
            // lists the points to 50 because it is below that level.
            Assert.Contains("  Cooking - Cooking [exempt]  lv 50  0/182.6  step 1  next 183, to 100 16675", lines);
            Assert.Contains("  Swords - Swords  lv 20  40/48.6  step 1  next 9, to 50 3233, to 100 19908", lines);
            Assert.Contains("  -- modded --", lines);
            // Skills that do not come from the base game follow the modded separator, and the
            // Pathfinding line ends in "unused" and its step instead of progress figures.
            Assert.Contains(lines, l => l.EndsWith(" - Pathfinding  unused, step 1"));
        }

        [Fact]
        public void FoodShowsTheEatenAndTheCarried()
        {
            Host.Run("talented_food");
            var lines = Host.Console.m_chatBuffer;
            // At Cooking 50 the share is 37.5%, half of the 75% cap at 100, so the share follows
            // the level linearly.
            Assert.Contains("talented_food: up to 75% at Cooking 100. You are at Cooking 50, so food you cook now holds full value for 37.5% of its life.", lines);
            Assert.Contains("  Cooked meat   no plateau   20 of 20 min left", lines);
            // The totals line puts the values with the plugin's effect beside the vanilla values,
            // and here the two are equal.
            Assert.Contains("  totals: 55 hp / 60 stamina / 0 eitr   (vanilla: 55 / 60 / 0)", lines);
            Assert.Contains(lines, l => l.StartsWith("  5x Raspberries   no plateau"));
        }

        [Fact]
        public void WithoutACharacterBothSaySo()
        {
            // With the local player cleared, each command prints only its one refusal line, as the
            // exact buffer comparison shows.
            Player.m_localPlayer = null;
            Host.Run("talented_skills");
            Host.Run("talented_food");
            Assert.Equal(new[] { "talented_skills: load a character first - the list comes from the skills the game registered for it.",
                "talented_food: load a character first." }, Host.Console.m_chatBuffer);
        }
    }
}
