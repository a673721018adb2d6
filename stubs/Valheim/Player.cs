// Stand-in for the game's player (global namespace): skills, messages, food, crafting station,
// stamina and building with a placement ghost, as plainly as the game does them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, MoreSpace, NeedCultivated }
    public enum Stats { TreasureFound, HousesFound }

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public string m_playerName = "Viking";
    public long m_playerID = 1;
    public float m_baseHP = 25f, m_baseStamina = 50f;
    public float m_stamina = 50f;
    public float m_buildStamina = 10f;
    public float m_scrollAmountThreshold = 0.1f;
    public bool m_noPlacementCost;
    [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    [NonSerialized] public List<Food> m_foods = new List<Food>();
    [NonSerialized] public CraftingStation m_currentStation;
    [NonSerialized] public Ship m_controlledShip;
    [NonSerialized] public Dictionary<int, float> m_upgradeRolls = new Dictionary<int, float>();

    // Building: the piece table in hand, the ghost and where the player aims (set by the host's part).
    [NonSerialized] public PieceTable m_buildPieces;
    [NonSerialized] public GameObject m_placementGhost;
    [NonSerialized] public string m_placementGhostLast;
    [NonSerialized] public int m_manualSnapPoint = -1;
    [NonSerialized] public int m_placeRotation;
    [NonSerialized] public PlacementStatus m_placementStatus;
    [NonSerialized] public int m_buildRemoveDebt;
    [NonSerialized] public Vector3 m_aimPoint;
    [NonSerialized] Skills m_skills;

    public void Update()
    {
        if (this != m_localPlayer) return;
        UpdatePlacement(true, Time.deltaTime);
        UpdateFood(Time.deltaTime, false);
    }

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Skills GetSkills() => m_skills ? m_skills : m_skills = GetComponent<Skills>();
    public float GetSkillLevel(Skills.SkillType skill) => GetSkills()?.GetSkillLevel(skill) ?? 0f;
    public float GetSkillFactor(Skills.SkillType skill) => GetSkills()?.GetSkillFactor(skill) ?? 0f;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetSkills()?.RaiseSkill(skill, value);

    public void OnSkillLevelup(Skills.SkillType skill, float level)
        => Message(MessageHud.MessageType.TopLeft, "$skill_" + skill.ToString().ToLower() + " " + (int)level);

    public override void OnDeath()
    {
        GetSkills()?.OnDeath();
        m_foods.Clear();
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
        => MessageHud.instance?.ShowMessage(type, msg, amount, icon);

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public Ship GetControlledShip() => m_controlledShip;

    /// <summary>The roll an upgrade of this item to this quality will meet, drawn once until used.</summary>
    public float GetItemUpgradeChance(int hash)
    {
        if (!m_upgradeRolls.TryGetValue(hash, out float roll)) m_upgradeRolls[hash] = roll = UnityEngine.Random.value;
        return roll;
    }

    // ---- food ----

    public List<Food> GetFoods() => m_foods;

    /// <summary>A food still more than half full can't be eaten again; one past that is topped up.</summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_foodBurnTime <= 0f) return false;
        Food same = m_foods.FirstOrDefault(f => f.m_name == FoodName(item));
        if (same != null) return same.m_time <= shared.m_foodBurnTime / 2f;
        return m_foods.Count < 3;
    }

    static string FoodName(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (!CanEat(item, false)) return false;
        string name = FoodName(item);
        Food same = m_foods.FirstOrDefault(f => f.m_name == name);
        if (same == null) m_foods.Add(same = new Food { m_name = name });
        same.m_item = item;
        same.m_time = shared.m_foodBurnTime;
        same.m_health = shared.m_food;
        same.m_stamina = shared.m_foodStamina;
        same.m_eitr = shared.m_foodEitr;
        return true;
    }

    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in m_foods) food.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        // The totals are worked out and then dropped in this stub; the game sets the player's
        // maximum health, stamina and eitr from them.
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
    }

    /// <summary>Each food gives its value times (time left / burn time)^0.3, over the base values.</summary>
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
            float share = Mathf.Pow(Mathf.Clamp01(food.m_time / shared.m_foodBurnTime), 0.3f);
            food.m_health = shared.m_food * share;
            food.m_stamina = shared.m_foodStamina * share;
            food.m_eitr = shared.m_foodEitr * share;
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    // ---- stamina and resources ----

    public float GetStamina() => m_stamina;
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }
    public float GetBuildStamina() => m_buildStamina;
    public bool PlacementCostDisabled => m_noPlacementCost;

    public bool HaveRequirements(Piece.Requirement[] resources, int qualityLevel)
        => m_noPlacementCost || resources.All(r => r.m_resItem == null
            || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel));

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem != null)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel));
    }

    // ---- building ----

    /// <summary>A ghost of the selected piece: a copy with network init off and its colliders off.</summary>
    public void SetupPlacementGhost()
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = m_buildPieces?.GetSelectedPiece();
        if (piece == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(piece.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        m_placementGhostLast = piece.gameObject.name;
        m_manualSnapPoint = -1;
    }

    /// <summary>Puts the ghost on the ground where the player aims, turned by the rotation steps,
    /// and judges the spot.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        Vector3 point = m_aimPoint;
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        Piece piece = m_placementGhost.GetComponent<Piece>();
        Plant plant = m_placementGhost.GetComponent<Plant>();
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        if (piece.m_cultivatedGroundOnly && (heightmap == null || !heightmap.IsCultivated(point)))
            m_placementStatus = PlacementStatus.NeedCultivated;
        else if (plant != null && Physics.OverlapSphereNonAlloc(point, plant.m_growRadius, new Collider[1],
                     LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid")) > 0)
            m_placementStatus = PlacementStatus.MoreSpace;
        else
            m_placementStatus = PlacementStatus.Valid;
    }

    /// <summary>The wheel turns the piece a step; the place button places it where the ghost
    /// stands and pays for it, unless placing costs nothing.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (m_buildPieces == null) return;
        if (takeInput)
        {
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel > 0f) m_placeRotation++;
            else if (wheel < 0f) m_placeRotation--;
        }
        UpdatePlacementGhost(false);
        if (!takeInput || !ZInput.GetButtonDown("Attack") || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid) return;
        Piece piece = m_buildPieces.GetSelectedPiece();
        if (!HaveRequirements(piece.m_resources, 0)) return;
        if (!PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false)) return;
        if (PlacementCostDisabled) return;
        ConsumeResources(piece.m_resources, 0);
        UseStamina(GetBuildStamina());
        if (m_buildRemoveDebt > 0) m_buildRemoveDebt--;
        else RaiseSkill(m_buildPieces.m_skill);
    }

    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool silent)
        => Instantiate(piece.gameObject, pos, rot) != null;
}
