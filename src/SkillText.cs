/*
 * Registers one English table with Jotunn's localization manager, mapping each token Talented
 * shows to its text. The eleven milestone keys are read from SkillMilestone's constants, so they
 * match that class wherever it uses them. The craft quality and Pathfinding keys are literal
 * strings, so any lookup of them has to spell them exactly the same way.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace LorsaVel.Talented {
  // The English text behind every token Talented shows: the unlocks a
  // level-up announces, the craft quality message and the Pathfinding skill.
  internal static class SkillText {
    internal static void Register() {
      // The collection initializer calls Add for every pair. So if two milestone constants share a
      // value, Add throws ArgumentException, and this happens before anything is registered.
      LocalizationManager.Instance.GetLocalization().AddTranslation("English",
        new Dictionary<string, string> {
          { SkillMilestone.MobToken, "More drops from the creatures you kill" },
          { SkillMilestone.MiningToken, "More from the rocks and ore you mine" },
          { SkillMilestone.DungeonToken, "More from what you pick up in dungeons" },
          { SkillMilestone.TrunkToken, "More wood from the trees you fell" },
          { SkillMilestone.WoodToken, "More wood from logs, small trees and bushes" },
          { SkillMilestone.PatternToken, "A larger planting patch" },
          { SkillMilestone.SnapToken, "Seeds line up with the plants already there" },
          { SkillMilestone.BiomeToken, "Crops you plant grow in any biome" },
          { SkillMilestone.FuelToken, "Fires you place need no fuel" },
          { SkillMilestone.WeatherToken, "Rain no longer wears down what you build" },
          { SkillMilestone.UpgradeToken, "Upgrades no longer destroy the item" },
          { "talented_craftquality", "Crafted one quality higher!" },
          { "talented_pathfinder", "Pathfinding" },
          { "talented_pathfinder_desc", "Finding your way: the map uncovers further around you, the ship you steer sails faster and dungeons pay extra for what you pick up. Discoveries raise it." },
        });
    }
  }
}
