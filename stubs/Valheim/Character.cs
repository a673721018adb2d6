// Stand-in for the game's characters (global namespace): health and hits, death and drops, the
// skills a character learns and loses, and the player with food, building, crafting and messages.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public Vector3 m_point;
    [NonSerialized] public Character m_attacker;

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe;
    }

    public enum DamageModifier { Normal, Immune, Ignore }

    public struct DamageModifiers
    {
        public DamageModifier m_chop, m_pickaxe;
    }

    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour
{
    public bool m_boss;
    public float m_health = 10f;
    public int m_level = 1;
    [NonSerialized] public HitData m_lastHit;

    public bool IsBoss() => m_boss;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    /// <summary>Dungeons sit high above the world.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    /// <summary>
    /// Takes the raw total straight off health, with no resistances, weaknesses or network call,
    /// unlike the game.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_lastHit = hit;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) OnDeath();
    }

    public virtual void OnDeath()
    {
        GetComponent<CharacterDrop>()?.OnDeath();
        Destroy(gameObject);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    /// <summary>Each entry rolls its chance, then an amount in its range; a levelled creature
    /// pays its level times over; a one-per-player entry pays one for each player.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        int level = GetComponent<Character>()?.m_level ?? 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = drop.m_onePerPlayer ? 1 : UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier && !drop.m_onePerPlayer) amount *= level;
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }

    public void OnDeath()
    {
        foreach (var drop in GenerateDropList()) ItemDrop.DropItem(drop.Key, drop.Value, transform.position);
    }
}

public class Humanoid : Character
{
    [NonSerialized] public Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110,
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>What the next point costs at this level.</summary>
        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;

        /// <summary>True when the raise made a new level.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor * Game.m_skillGainRate;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public float m_DeathLowerFactor = 0.05f;
    public List<SkillDef> m_skills = new List<SkillDef>();
    [NonSerialized] public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    [NonSerialized] public Player m_player;

    /// <summary>The skills other mods registered are learnt too.</summary>
    public void Awake()
    {
        m_player = GetComponent<Player>();
        foreach (SkillDef def in Jotunn.Managers.SkillManager.Instance.m_skills)
            if (!m_skills.Contains(def)) m_skills.Add(def);
    }

    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill skill)) return skill;
        SkillDef def = m_skills.FirstOrDefault(d => d.m_skill == type);
        if (def == null) return null;
        return m_skillData[type] = new Skill(def);
    }

    /// <summary>
    /// Returns the stored level alone, which is 0 for a skill never fetched through GetSkill. The
    /// game's version also lets status effects adjust that level.
    /// </summary>
    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out Skill skill) ? skill.m_level : 0f;
    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        Skill record = GetSkill(skill);
        if (record != null && record.Raise(factor)) m_player?.OnSkillLevelup(skill, record.m_level);
    }

    /// <summary>A death takes a share of every level and all progress toward the next.</summary>
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor * Game.m_skillReductionRate;
            skill.m_accumulator = 0f;
        }
    }
}
