// Stand-in for the game's items (global namespace): items in the world and in an inventory with
// stacking, the item database, recipes and crafting at a station, the cooking station, the
// smelting stations and the food bar of the HUD.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, TwoHandedWeapon, Shoulder,
            Attach_Atgeir, TwoHandedWeaponLeft,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public float m_upgradeChance, m_breakChance;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other)
            => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality
                && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;
    }

    /// <summary>The shared data is the prefab's own, and the item knows the prefab it drops as.</summary>
    public void Awake()
    {
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (prefab == null) return;
        m_itemData.m_dropPrefab = prefab;
        m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    }

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize)); }

    /// <summary>Runs for every item newly made in the world.</summary>
    public static void OnCreateNew(ItemDrop item, bool spawned = true)
    {
    }

    /// <summary>Puts this many of the prefab on the ground, a full stack at a time.</summary>
    public static void DropItem(GameObject prefab, int amount, Vector3 position)
    {
        while (amount > 0)
        {
            Vector2 jitter = UnityEngine.Random.insideUnitCircle * 0.5f;
            ItemDrop drop = Instantiate(prefab, position + new Vector3(jitter.x, 0.5f, jitter.y), Quaternion.identity).GetComponent<ItemDrop>();
            if (drop == null) return;
            drop.SetStack(amount);
            amount -= drop.m_itemData.m_stack;
            OnCreateNew(drop);
        }
    }
}

public class Inventory
{
    public int m_width = 8, m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so every matching stack counts whatever its world
    /// level; the game uses this flag to count only items whose world level matches.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
        => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality
            && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>Fills the partial stacks of the same item first, then takes a free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item) => Add(item, new Vector2i(-1, -1));

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => Add(item, pos);

    bool Add(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData free;
        while (item.m_stack > 0 && (free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)) != null)
        {
            int moved = Mathf.Min(item.m_stack, free.m_shared.m_maxStackSize - free.m_stack);
            free.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack <= 0) return true;
        if (pos.x < 0 || GetItemAt(pos.x, pos.y) != null) pos = FindEmptySlot();
        if (pos.x < 0) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>Moves this many of the item onto the slot: an empty one, or a stack of the same kind with room.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool autoStack = false)
    {
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData held = GetItemAt(x, y);
        if (held == item) return true;
        if (held != null)
        {
            if (!held.IsSameType(item)) return false;
            amount = Mathf.Min(amount, held.m_shared.m_maxStackSize - held.m_stack);
            if (amount <= 0) return false;
            held.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(moved);
        }
        item.m_stack -= amount;
        m_inventory.RemoveAll(i => i.m_stack <= 0);
        return true;
    }

    /// <summary>Makes an item of the named prefab and adds it.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool silent, bool noRoom)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return (position.x >= 0 ? AddItem(item, position) : AddItem(item)) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) return;
        }
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

/// <summary>
/// Recipe derives straight from UnityEngine.Object in this stub, while the game's Recipe is a
/// ScriptableObject asset.
/// </summary>
public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>Each quality past the first wants one more station level.</summary>
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public bool m_upgrader;
    public int m_level = 1;

    /// <summary>
    /// checkExtensions is ignored and the level is the fixed m_level here; in the game a station's
    /// level is one plus the extensions built near it.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    [NonSerialized] public Recipe m_craftRecipe;
    [NonSerialized] public ItemDrop.ItemData m_craftUpgradeItem;
    public float m_craftBonusChance = 0.1f;
    public int m_craftBonusAmount = 1;

    public void Awake() { instance = this; }

    /// <summary>Takes the resources, makes the item (or upgrades the one chosen), may add a bonus
    /// with a chance that grows with the station's skill, and raises that skill. A station that
    /// upgrades rolls the idol's odds: success, destroyed, or two levels below the target.</summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || player == null) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
        Inventory inventory = player.GetInventory();
        if (!player.HaveRequirements(recipe.m_resources, quality)) return;
        player.ConsumeResources(recipe.m_resources, quality);
        if (upgrade != null) inventory.RemoveItem(upgrade);
        if (station != null && station.m_upgrader && upgrade != null)
        {
            Piece.Requirement idol = recipe.m_resources.FirstOrDefault(r => r.m_upgraderResource && r.m_resItem != null);
            ItemDrop.ItemData.SharedData odds = idol?.m_resItem.m_itemData.m_shared;
            int hash = recipe.m_item.gameObject.name.GetStableHashCode() + quality;
            float roll = player.GetItemUpgradeChance(hash);
            player.m_upgradeRolls.Remove(hash);
            if (odds != null && odds.m_upgradeChance < roll)
            {
                if (odds.m_breakChance >= 1f - roll)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_upgradefailed_destroyed");
                    return;
                }
                quality = Mathf.Max(1, quality - 2);
                player.Message(MessageHud.MessageType.Center, "$msg_upgradefailed_downgraded");
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "$msg_upgradesucceeded");
            }
        }
        inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, quality, 0, player.GetPlayerID(), player.GetPlayerName(),
            new Vector2i(-1, -1), false, false, false);
        Skills.SkillType skill = station != null ? station.m_craftingSkill : Skills.SkillType.None;
        int bonus = 0;
        if (station != null && UnityEngine.Random.value < m_craftBonusChance * player.GetSkillFactor(skill))
        {
            bonus += m_craftBonusAmount;
            AddBonus(bonus, player, recipe, quality);
        }
        if (skill != Skills.SkillType.None) player.RaiseSkill(skill, 1f);
    }

    void AddBonus(int amount, Player player, Recipe recipe, int quality)
    {
        player.GetInventory().AddItem(recipe.m_item.gameObject.name, amount, quality, 0, player.GetPlayerID(), player.GetPlayerName(),
            new Vector2i(-1, -1), false, false, false);
        player.Message(MessageHud.MessageType.Center, "$msg_craftbonus", amount);
    }
}

/// <summary>Raw food goes on a free slot; once cooked the station makes the cooked item.</summary>
public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_slots = 2;
    [NonSerialized] ZNetView m_nview;

    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    ItemConversion Conversion(string prefab) => m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == prefab);

    public bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        ZDO zdo = m_nview.GetZDO();
        ItemConversion conversion = Conversion(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        if (conversion == null) return false;
        for (int slot = 0; slot < m_slots; slot++)
        {
            if (zdo.GetString("slot" + slot) != "") continue;
            user.GetInventory().RemoveOneItem(item);
            zdo.Set("slot" + slot, conversion.m_from.gameObject.name);
            zdo.Set("slot" + slot + "_time", 0f);
            zdo.Set(ZDOVars.s_playerID + slot, user == Player.m_localPlayer ? ZDOMan.GetSessionID() : 0L);
            return true;
        }
        return false;
    }

    public void UpdateCooking(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        for (int slot = 0; slot < m_slots; slot++)
        {
            ItemConversion conversion = Conversion(zdo.GetString("slot" + slot));
            if (conversion == null) continue;
            float time = zdo.GetFloat("slot" + slot + "_time") + dt;
            zdo.Set("slot" + slot + "_time", time);
            if (time < conversion.m_cookTime) continue;
            SpawnItem(conversion.m_to.gameObject.name, slot, transform.position + Vector3.up);
            zdo.Set("slot" + slot, "");
            zdo.Set(ZDOVars.s_playerID + slot, 0L);
        }
    }

    public void SpawnItem(string name, int slot, Vector3 spawnPoint)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        ItemDrop.OnCreateNew(Instantiate(prefab, spawnPoint, Quaternion.identity).GetComponent<ItemDrop>());
    }
}

/// <summary>A lever, button or hatch that hands an item to the station it belongs to.</summary>
public class Switch : MonoBehaviour
{
}

/// <summary>A smelter, kiln, furnace, refinery, windmill or spinning wheel: ore and fuel queue up.</summary>
public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    [NonSerialized] public List<string> m_queue = new List<string>();
    [NonSerialized] public int m_fuel;

    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    bool Accepts(ItemDrop.ItemData item) => m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? user.GetInventory().GetAllItems().FirstOrDefault(Accepts);
        if (item == null || !Accepts(item) || m_queue.Count >= m_maxOre) return false;
        user.GetInventory().RemoveOneItem(item);
        m_queue.Add(item.m_shared.m_name);
        return true;
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        item = item ?? user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == fuel);
        if (item == null || item.m_shared.m_name != fuel || m_fuel >= m_maxFuel) return false;
        user.GetInventory().RemoveOneItem(item);
        m_fuel++;
        return true;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text[] m_foodTime;

    public void Awake() { instance = this; }

    /// <summary>Each food slot shows its minutes left, white unless nearly out.</summary>
    public void UpdateFood(Player player)
    {
        List<Player.Food> foods = player.GetFoods();
        for (int i = 0; i < m_foodTime.Length; i++)
        {
            if (i >= foods.Count) { m_foodTime[i].text = ""; continue; }
            float time = foods[i].m_time;
            m_foodTime[i].text = Mathf.CeilToInt(time / 60f) + "m";
            m_foodTime[i].color = time < 60f ? Color.red : time < 120f ? Color.yellow : Color.white;
        }
    }
}
