using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace LorsaVel.Talented {
  // Everything Talented has to say when a skill level-up unlocks something.
  //
  // Two channels: the centre message for an unlock reached for the first
  // time, and the slide-in card MessageHud draws for item unlocks for the
  // rest. Every token gets a "$" prefix so the game localises it.
  internal static class SkillMilestone {
    /// <summary>
    /// Keys are this prefix, the skill's number and the grant name. Unlocked and FirstTime build
    /// the same key, so for a one-shot of the same name whichever runs first silences the other:
    /// Unlocked writes 1, and rung 1 is never above 1.
    /// </summary>
    const string KeyPrefix = "talented.milestone.";

    internal const string MobToken = "talented_more_mob_drops";
    internal const string MiningToken = "talented_more_mining_drops";
    internal const string DungeonToken = "talented_more_dungeon_drops";
    internal const string TrunkToken = "talented_more_trunk_drops";
    internal const string WoodToken = "talented_more_wood_drops";
    internal const string PatternToken = "talented_more_patterns";
    internal const string SnapToken = "talented_unlock_snapping";
    internal const string BiomeToken = "talented_unlock_any_biome";
    internal const string FuelToken = "talented_unlock_infinite_fire";
    internal const string WeatherToken = "talented_unlock_weather_wear";
    internal const string UpgradeToken = "talented_unlock_safe_upgrade";

    // One rung is one drop, and the curve is BonusRoll's own, so the shout
    // counts the same thing the roll rolls, announced as the whole it rounds to.
    static Grant Ladder(string name, string token, Func<float> ceiling,
        Func<bool> enabled) {
      // Rungs reads the ceiling on every call, so a config change applies from the next level-up.
      return new Grant {
        Name = name, Token = token, Loud = false,
        Enabled = enabled,
        Rungs = level => BonusRoll.Whole(
          BonusRoll.Expected(level, ceiling())),
      };
    }

    // One-shot unlocks: the level is either past it or not, so they are the
    // same grant as a ladder of one, plus the centre announcement.
    static Grant Unlock(string name, string token, Func<float> at,
        Func<bool> enabled) {
      // With the unlock at 30, level 30 gives 1 and level 29 gives 0, so reaching 30 is the
      // crossing.
      return new Grant {
        Name = name, Token = token, Loud = true, Enabled = enabled,
        Rungs = level => level >= at() ? 1 : 0,
      };
    }

    // Pattern width/depth: the tier of the offer, not a drop count.
    static Grant Tiers(string name, string token, Func<LevelList> list,
        Func<bool> enabled) {
      // Row and width share PatternToken, so if both cross on one level-up the name is shown once.
      return new Grant {
        Name = name, Token = token, Loud = false, Enabled = enabled,
        Rungs = level => list().TierAt(level),
      };
    }

    /// <summary>
    /// The grant tables hold lambdas that read S only when called, so the tables can be built
    /// before Settings is set.
    /// </summary>
    static Config S { get { return TalentedPlugin.Settings; } }

    // What one skill can unlock. An unlock that is switched off is still a
    // row here, so Reached can report it as switched off.
    static readonly Grant[] None = new Grant[0];

    static readonly Grant[] Combat = new[] {
      Ladder("mob", MobToken, () => S.MaxBonusRolls.Value,
        () => S.BonusDropsEnabled.Value),
    };

    static readonly Grant[] Mining = new[] {
      Ladder("mining", MiningToken, () => S.MiningMaxBonusRolls.Value,
        () => S.MiningDropsEnabled.Value),
    };

    // Trunks and logs each climb a ladder of their own.
    static readonly Grant[] Trees = new[] {
      Ladder("trunk", TrunkToken, () => S.TrunkMaxBonusRolls.Value,
        () => S.TreeDropsEnabled.Value),
      Ladder("wood", WoodToken, () => S.LogMaxBonusRolls.Value,
        () => S.TreeDropsEnabled.Value),
    };

    static readonly Grant[] Farming = new[] {
      Unlock("snap", SnapToken, () => S.PlantSnapStartsAt.Value,
        () => S.PlantingEnabled.Value),
      Unlock("biome", BiomeToken, () => S.PlantAnyBiomeAt.Value,
        () => S.PlantingEnabled.Value),
      Tiers("row", PatternToken, () => S.PlantRowUnlocks,
        () => S.PlantingEnabled.Value),
      Tiers("width", PatternToken, () => S.PlantWidthUnlocks,
        () => S.PlantingEnabled.Value),
    };

    static readonly Grant[] Crafting = new[] {
      Unlock("fuel", FuelToken, () => S.FireNoFuelAt.Value,
        () => S.CraftingEnabled.Value),
      Unlock("weather", WeatherToken, () => S.BuildWeatherWearStopsAt.Value,
        () => S.CraftingEnabled.Value),
    };

    static readonly Grant[] Pathfinding = new[] {
      Ladder("dungeon", DungeonToken, () => S.PathDungeonMaxBonusRolls.Value,
        () => S.PathfindingEnabled.Value),
    };

    static Grant[] GrantsFor(Skills.SkillType skill) {
      // Checked before the switch because the path skill is not one of the named cases. The None
      // test keeps an unregistered path skill from claiming SkillType.None.
      if ((PathSkill.Skill != Skills.SkillType.None) && (skill == PathSkill.Skill)) {
        return Pathfinding;
      }
      switch (skill) {
        case Skills.SkillType.Pickaxes: return Mining;
        case Skills.SkillType.WoodCutting: return Trees;
        case Skills.SkillType.Farming: return Farming;
        case Skills.SkillType.Crafting: return Crafting;
      }
      // Any other skill either is in the combat list or gets no grants.
      return BonusDrops.Combat.Contains(skill) ? Combat : None;
    }

    //   One message per channel per level-up, however many rungs it crosses.
    // Tokens are deduplicated for the same reason, and split both ways: the
    // centre gets what was not seen before, the card the rest.
    internal static void Reached(Player player, Skills.SkillType skill, float level) {
      // Only the local player counts, because the messages and the custom data belong to this
      // client.
      if ((player == null) || (player != Player.m_localPlayer)) {
        return;
      }
      List<string> fresh = null;
      List<string> again = null;
      foreach (var grant in GrantsFor(skill)) {
        if (!grant.Enabled()) {
          Report(skill + " " + (int)level + ": " + grant.Name
            + " is switched off");
          continue;
        }
        int now = grant.Rungs(level);
        // level is the new level, so a crossing shows up as a rung count that rose over the last
        // point.
        int before = grant.Rungs(level - 1f);
        if (now <= before) {
          Report(skill + " " + (int)level + ": " + grant.Name + " still at " + now
            + ", nothing crossed");
          continue;
        }
        // The && keeps quiet grants from writing custom data. A loud grant that was seen before
        // goes to the card instead.
        bool first = grant.Loud && FirstTime(player, skill, grant, now);
        // Both lists start null and are created on first use; Shout and Card treat null as nothing
        // to say.
        var bucket = first ? (fresh = fresh ?? new List<string>())
          : (again = again ?? new List<string>());
        if (!bucket.Contains(grant.Token)) {
          bucket.Add(grant.Token);
        }
        Report(skill + " " + (int)level + ": " + grant.Name + " " + before + " -> "
          + now + ", " + (first ? "centre" : "card"));
      }
      Shout(player, skill, level, fresh);
      Card(player, skill, level, again);
    }

    static void Report(string line) {
      if (TalentedPlugin.Settings.LogBonusRolls.Value) {
        TalentedPlugin.Log.LogInfo("milestone: " + line);
      }
    }

    // A one-shot unlock found at a crafting station, announced in the centre
    // once per character.
    internal static void Unlocked(Player player, Skills.SkillType skill,
        float level, string name, string token) {
      if ((player == null) || (player != Player.m_localPlayer)) {
        return;
      }
      var key = KeyPrefix + ((int)skill) + "." + name;
      if (Seen(player, key) > 0) {
        return;
      }
      // The unlock is marked before the shout, so a second call for it stays quiet.
      player.m_customData[key] = "1";
      Report(skill + " " + (int)level + ": " + name + " unlocked at the station, centre");
      Shout(player, skill, level, new List<string>{token});
    }

    // rung is the rung reached - for pattern tiers that is the tier, so a
    //   given size is announced once and never again.
    static bool FirstTime(Player player, Skills.SkillType skill, Grant grant,
        int rung) {
      var key = KeyPrefix + ((int)skill) + "." + grant.Name;
      // The highest rung announced is stored, so losing a level and regaining it does not announce
      // the same rung twice.
      if (rung <= Seen(player, key)) {
        return false;
      }
      // Invariant culture, to match the parse in Seen.
      player.m_customData[key] = rung.ToString(CultureInfo.InvariantCulture);
      return true;
    }

    static void Shout(Player player, Skills.SkillType skill, float level,
        List<string> tokens) {
      if ((tokens == null) || (tokens.Count == 0)) {
        return;
      }
      // "$skill_pickaxes", not "$skill_Pickaxes" - the localisation keys are
      // lower case. The skill's token, the level, and then what it bought.
      player.Message(MessageHud.MessageType.Center,
        "$skill_" + skill.ToString().ToLower() + " " + (int)level
        + ": " + Join(tokens), 0, IconFor(player, skill));
    }

    // The slide-in card, with the skill's own icon, so a miner's card reads
    // as mining.
    static void Card(Player player, Skills.SkillType skill, float level,
        List<string> tokens) {
      if ((tokens == null) || (tokens.Count == 0)) {
        return;
      }
      MessageHud hud = MessageHud.instance;
      // No HUD means no card.
      if (hud == null) {
        return;
      }
      hud.QueueUnlockMsg(IconFor(player, skill), Join(tokens),
        "$skill_" + skill.ToString().ToLower() + " " + (int)level);
    }

    static string Join(List<string> tokens) {
      string text = "";
      foreach (var token in tokens) {
        // ["a", "b"] becomes "$a, $b", and an empty list gives "".
        text += text.Length == 0 ? "$" + token : ", $" + token;
      }
      return text;
    }

    // The skill's own icon, as the Skills panel draws it.
    //   null where the character has no skills object, no record of the
    // skill, or the record has no definition - all of which mean there is
    // no icon to show.
    static Sprite IconFor(Player player, Skills.SkillType skill) {
      var skills = player.GetSkills();
      if (skills == null) {
        return null;
      }
      var data = DeathPenalty.SkillData(skills);
      Skills.Skill record;
      if ((data == null) || !data.TryGetValue(skill, out record) || (record == null)) {
        return null;
      }
      return record.m_info?.m_icon;
    }

    static int Seen(Player player, string key) {
      string text;
      if (!player.m_customData.TryGetValue(key, out text)) {
        return 0;
      }
      int seen;
      // A missing or unparsable value counts as never seen.
      return int.TryParse(text, NumberStyles.Integer,
        CultureInfo.InvariantCulture, out seen) ? seen : 0;
    }

    sealed class Grant {
      internal string Name;   // part of the custom data key, and the name in the log
      internal string Token;  // the localisation key for the unlock's name
      internal bool Loud;     // true where the first crossing goes to the centre
      /// <summary>
      /// When this is false the grant keeps its row, but Reached only logs it as switched off.
      /// </summary>
      internal Func<bool> Enabled;
      /// <summary>
      /// The rung count reached at a level. Reached compares it at the new level and one point
      /// below.
      /// </summary>
      internal Func<float, int> Rungs;
    }
  }
}
