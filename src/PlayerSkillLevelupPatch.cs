/*
 * A Harmony postfix runs after each Player.OnSkillLevelup call and passes the skill and level to
 * SkillMilestone.Reached for unlock announcements.
 */
using HarmonyLib;

namespace LorsaVel.Talented {
  [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
  static internal class PlayerSkillLevelupPatch {
    static void Postfix(Player __instance, Skills.SkillType skill, float level) {
      SkillMilestone.Reached(__instance, skill, level);
    }
  }
}
