using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace LorsaVel.Talented {
  // The skills the current game actually has, as the names Talented's own
  // exemption lists take. A modded skill is only visible from the console,
  // so ask the game rather than keep a list by hand.
  //   Every skill comes with its level, its progress toward the next one, and
  // how many raises the next level, 50 and 100 still cost, next to what the
  // game is set to give and take: gain and loss both.
  internal class SkillsCommand : ConsoleCommand {
    public override string Name { get { return "talented_skills"; } }

    public override string Help {
      get {
        return "Lists every skill in this game with the name to use in Talented's "
          + "exemption list.";
      }
    }

    public override void Run(string[] args, Terminal context) {
      Skills skills = Player.m_localPlayer?.GetSkills();
      // No character is loaded, or the game has not set up its skills yet.
      if (skills?.m_skills == null) {
        Write(context, "talented_skills: load a character first - the list comes from "
          + "the skills the game registered for it.");
        return;
      }

      DeathPenalty.RefreshCustom();
      // The share of a skill that one death takes: a factor of 0.05 at rate 1 prints 5%.
      float loss = skills.m_DeathLowerFactor * Game.m_skillReductionRate;
      Write(context, string.Format("talented_skills: skill gain x{0:0.##}, ", Game.m_skillGainRate)
        + string.Format("skill loss x{0:0.##} ", Game.m_skillReductionRate)
        + string.Format("(a death costs {0:0.##}% of every skill it is allowed to ", loss * 100f)
        + "touch, and wipes the progress toward the current level)");

      var data = DeathPenalty.SkillData(skills);
      var vanilla = new List<string>();
      var modded = new List<string>();
      foreach (Skills.SkillDef def in skills.m_skills) {
        if ((def == null) || (def.m_skill == Skills.SkillType.None)) {
          continue;
        }
        string name = def.m_skill.ToString();
        string line = "  " + name + " - " + Describe(name)
          + (DeathPenalty.IsExempt(def.m_skill) ? " [exempt]" : "")
          + Progress(data, def);
        // A modded skill is a number outside the enum, which is how the two lists are told apart.
        if (Enum.IsDefined(typeof(Skills.SkillType), def.m_skill)) {
          vanilla.Add(line);
        } else {
          modded.Add(line);
        }
      }
      // Each line starts with the skill name, so this sorts by name.
      vanilla.Sort();
      modded.Sort();

      Write(context, string.Format("talented_skills: {0} vanilla, {1} modded. ",
          vanilla.Count, modded.Count)
        + "Paste the name on the left into 'Also Exempt', comma separated.");
      foreach (string line in vanilla) {
        Write(context, line);
      }
      if (modded.Count > 0) {
        Write(context, "  -- modded --");
        foreach (string line in modded) {
          Write(context, line);
        }
      }
    }

    static string Progress(Dictionary<Skills.SkillType, Skills.Skill> data,
        Skills.SkillDef def) {
      Skills.Skill skill;
      if ((data == null) || !data.TryGetValue(def.m_skill, out skill) || (skill == null)) {
        // No record means the character has never raised this skill.
        return string.Format("  unused, step {0:0.##}", def.m_increseStep);
      }
      float level = skill.m_level;
      float requirement = Requirement(level);
      string text = string.Format("  lv {0:0.#}  {1:0.#}/{2:0.#}", level,
          skill.m_accumulator, requirement)
        + string.Format("  step {0:0.##}", def.m_increseStep);
      // At 100 there is nothing left to count.
      if (level >= 100f) {
        return text + "  maxed";
      }
      string next = string.Format("  next {0}",
        Raises(def, level, skill.m_accumulator, Mathf.Floor(level) + 1f));
      if (level < 50f) {
        next += string.Format(", to 50 {0}", Raises(def, level, skill.m_accumulator, 50f));
      }
      return text + next + string.Format(", to 100 {0}", Raises(def, level, skill.m_accumulator, 100f));
    }

    // What the game asks for the next point at this level.
    static float Requirement(float level) {
      // Level 0 needs 1, level 10 about 18.7, and level 99 needs 500.5.
      return Mathf.Pow(Mathf.Floor(level + 1f), 1.5f) * 0.5f + 0.5f;
    }

    // Raises from this level, less the progress already made on it, to the
    // target; -1 where a raise earns nothing.
    static int Raises(Skills.SkillDef def, float level, float progress, float target) {
      float step = def.m_increseStep * Game.m_skillGainRate;
      // A step or gain rate of zero would never reach the target.
      if (step <= 0f) {
        return -1;
      }
      int raises = 0;
      for (float at = Mathf.Floor(level); at < target; at++) {
        // Each level's requirement is rounded up on its own, because raises come whole. At step
        // 0.5, level 10 alone costs 38. The progress counts toward the current level only.
        raises += Mathf.CeilToInt((Requirement(at) - progress) / step);
        progress = 0f;
      }
      return raises;
    }

    static string Describe(string token) {
      string text = Localization.instance?.Localize("$skill_" + token.ToLowerInvariant());
      if (!string.IsNullOrEmpty(text)) {
        return text;
      }
      // Either no localisation is loaded or the lookup gave an empty result.
      return "?";
    }

    static void Write(Terminal context, string line) {
      // The line is logged even when there is no terminal.
      context?.AddString(line);
      TalentedPlugin.Log.LogInfo(line);
    }
  }
}
