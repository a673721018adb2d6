// Stand-in for the game's world objects (global namespace): what trees, logs, bushes and rocks
// drop, pickables, pieces and plants, ground and cultivation, wear, fires, locations and what is
// found there, the map that uncovers as the player walks, and ships under sail.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }

    /// <summary>With the table's chance, between m_dropMin and m_dropMax picks by weight, each a stack in its range.</summary>
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        float total = m_drops.Sum(d => d.m_weight);
        for (int picks = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1); picks > 0; picks--)
        {
            float at = UnityEngine.Random.Range(0f, total);
            DropData pick = m_drops.Last();
            foreach (DropData drop in m_drops)
            {
                if (at < drop.m_weight) { pick = drop; break; }
                at -= drop.m_weight;
            }
            for (int n = UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1); n > 0; n--) result.Add(pick.m_item);
        }
        return result;
    }

    public static void Drop(List<GameObject> items, Vector3 position)
    {
        foreach (GameObject item in items) ItemDrop.DropItem(item, 1, position);
    }

    /// <summary>Takes the damage off the health; at none left the thing drops its table and goes.</summary>
    public static void Break(Component thing, ref float health, float damage, DropTable table)
    {
        if (health <= 0f) return;
        health -= damage;
        if (health > 0f) return;
        Drop(table.GetDropList(), thing.transform.position);
        UnityEngine.Object.Destroy(thing.gameObject);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public void OnDestroyed() => DropTable.Drop(m_dropWhenDestroyed.GetDropList(), transform.position);
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 10f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>
    /// The whole total damage comes off here, with no tool tier or damage modifier checks; the
    /// game's tree checks both and also spawns its log when it falls.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit) => DropTable.Break(this, ref m_health, hit.GetTotalDamage(), m_dropWhenDestroyed);
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 10f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(hit, true);
    }

    public void Destroy(HitData hitData, bool destroyedByDamage)
    {
        DropTable.Drop(m_dropWhenDestroyed.GetDropList(), transform.position);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public HitData.DamageModifiers m_damages;

    static float Taken(float damage, HitData.DamageModifier modifier)
        => modifier == HitData.DamageModifier.Immune || modifier == HitData.DamageModifier.Ignore ? 0f : damage;

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        HitData.DamageTypes d = hit.m_damage;
        // Only Immune and Ignore are honoured, and only for chop and pickaxe; the game scales
        // every damage type by its modifier, including resistant and weak, and checks the tool
        // tier.
        m_health -= d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + Taken(d.m_chop, m_damages.m_chop) + Taken(d.m_pickaxe, m_damages.m_pickaxe);
        if (m_health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit)
    {
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class MineRock5 : MonoBehaviour
{
    public float m_health = 10f;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>
    /// This stub keeps one health for the whole rock; the game keeps a health for each hit area and
    /// breaks the areas one by one.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit) => DropTable.Break(this, ref m_health, hit.m_damage.m_pickaxe + hit.m_damage.m_blunt, m_dropItems);
}

public class MineRock : MonoBehaviour
{
    public float m_health = 10f;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit) => RPC_Hit(0L, hit, 0);

    /// <summary>
    /// area is ignored here, so every hit lands on one shared health; in the game it picks which
    /// hit area takes the damage.
    /// </summary>
    public void RPC_Hit(long sender, HitData hit, int area) => DropTable.Break(this, ref m_health, hit.m_damage.m_pickaxe + hit.m_damage.m_blunt, m_dropItems);
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public float m_spawnOffset = 0.5f;
    public bool m_spawnOffsetLocalTransform;
    public EffectList m_bonusEffect = new EffectList();
    [NonSerialized] public bool m_picked, m_pickedLocal;

    /// <summary>Picked once: drops its item, its amount scaled by the world unless it is not scaled.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat) return false;
        m_picked = true;
        m_pickedLocal = character == Player.m_localPlayer;
        int amount = m_dontScale || Game.instance == null ? m_amount : Mathf.Max(m_minAmountScaled, Game.instance.ScaleDrops(m_itemPrefab, m_amount));
        Vector3 offset = (m_spawnOffsetLocalTransform ? transform.up : Vector3.up) * m_spawnOffset;
        ItemDrop.DropItem(m_itemPrefab, amount, transform.position + offset);
        return true;
    }
}

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_stack;
    [NonSerialized] public bool m_picked;

    /// <summary>Takes the item into the character's inventory and leaves.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat) return false;
        m_picked = true;
        ItemDrop.ItemData item = m_itemPrefab.m_itemData.Clone();
        item.m_dropPrefab = m_itemPrefab.gameObject;
        item.m_stack = m_stack > 0 ? m_stack : Mathf.Max(1, item.m_stack);
        character.GetInventory().AddItem(item);
        UnityEngine.Object.Destroy(gameObject);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
    public bool m_cultivatedGroundOnly;
    public Requirement[] m_resources = new Requirement[0];
    [NonSerialized] public bool m_invalidPlacementHeightlight;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public void SetInvalidPlacementHeightlight(bool enabled) { m_invalidPlacementHeightlight = enabled; }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selected;
    public Skills.SkillType m_skill = Skills.SkillType.None;

    public Piece GetSelectedPiece() => m_selected < m_pieces.Count ? m_pieces[m_selected]?.GetComponent<Piece>() : null;
}

public class Plant : MonoBehaviour
{
    public float m_growRadius = 0.5f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public void Awake()
    {
    }

    /// <summary>A plant grows only in the biomes it may.</summary>
    public bool CanGrowIn(Heightmap.Biome biome) => (m_biome & biome) != 0;
}

/// <summary>The ground of the world; the host's part cultivates patches of it.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { Meadows = 1, Mountain = 4 }

    readonly List<KeyValuePair<Vector3, float>> m_cultivated = new List<KeyValuePair<Vector3, float>>();

    /// <summary>The heightmap of the 64 m zone around its position that holds the point.</summary>
    public static Heightmap FindHeightmap(Vector3 point) => FindObjectsOfType<Heightmap>().FirstOrDefault(h =>
        Mathf.Abs(point.x - h.transform.position.x) <= 32f && Mathf.Abs(point.z - h.transform.position.z) <= 32f);

    public void Cultivate(Vector3 center, float radius) => m_cultivated.Add(new KeyValuePair<Vector3, float>(center, radius));
    public bool IsCultivated(Vector3 worldPos) => m_cultivated.Any(c => Utils.DistanceXZ(c.Key, worldPos) <= c.Value);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_groundHeight = 30f;

    public void Awake() { instance = this; }
    /// <summary>
    /// The point is ignored and one fixed height comes back for the whole world; the game returns
    /// the terrain height under the point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

/// <summary>A built piece; rain wears it while it is not sheltered.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    [NonSerialized] public float m_currentHealth = -1f;

    public void Awake() { m_currentHealth = m_health; }

    public void UpdateWear(float dt)
    {
        // Wear runs every update at a fixed rate whenever m_noRoofWear is set, with no check for
        // rain or a roof; the game wears a piece only while it is wet and has no roof over it.
        if (m_noRoofWear) m_currentHealth = Mathf.Max(0f, m_currentHealth - dt * 0.1f);
    }

    public bool Repair()
    {
        if (m_currentHealth >= m_health) return false;
        m_currentHealth = m_health;
        return true;
    }
}

/// <summary>A fire burns its fuel away and goes out when empty, unless its fuel is endless.</summary>
public class Fireplace : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f, m_startFuel = 1f, m_secPerFuel = 60f;
    public bool m_infiniteFuel;
    [NonSerialized] ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview?.GetZDO();
        if (zdo != null && zdo.GetFloat("fuel", -1f) < 0f) zdo.Set("fuel", m_startFuel);
    }

    public float GetFuel() => m_nview?.GetZDO()?.GetFloat("fuel") ?? 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public void UpdateFireplace(float dt)
    {
        if (!m_infiniteFuel && m_nview.IsValid()) m_nview.GetZDO().Set("fuel", Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null) return false;
        ItemDrop.ItemData fuel = user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name);
        return fuel != null && UseItem(user, fuel);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || GetFuel() > m_maxFuel - 1f) return false;
        user.GetInventory().RemoveOneItem(item);
        RPC_AddFuel(0L);
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        m_nview.GetZDO().Set("fuel", Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }
}

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;

    public void Awake()
    {
    }
}

public class Teleport : MonoBehaviour
{
    public string m_enterText = "";
}

public class OfferingBowl : MonoBehaviour
{
}

public class RuneStone : MonoBehaviour
{
    public string m_text = "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        (character as Player)?.Message(MessageHud.MessageType.Center, m_text);
        return true;
    }
}

public class Vegvisir : MonoBehaviour
{
    public string m_locationName = "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        (character as Player)?.Message(MessageHud.MessageType.Center, "$msg_vegvisir " + m_locationName);
        return true;
    }
}

/// <summary>Opening a chest marks it discovered by that player on its ZDO.</summary>
public class Container : MonoBehaviour
{
    public Player.Stats m_discoverStat = Player.Stats.TreasureFound;
    [NonSerialized] public Inventory m_inventory = new Inventory();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (character is Player player && zdo != null) zdo.Set("Discovered_" + player.GetPlayerName(), true);
        return true;
    }
}

/// <summary>The map: a square of pixels, each revealed once, around the local player as they walk.</summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 50f;
    [NonSerialized] public bool[] m_explored;

    public void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
    }

    public void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    public void Explore(Vector3 p, float radius)
    {
        int reach = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2f), cy = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2f);
        for (int y = cy - reach; y <= cy + reach; y++)
            for (int x = cx - reach; x <= cx + reach; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                var centre = new Vector3((x + 0.5f - m_textureSize / 2f) * m_pixelSize, p.y, (y + 0.5f - m_textureSize / 2f) * m_pixelSize);
                if (Utils.DistanceXZ(centre, p) <= radius) Explore(x, y);
            }
    }

    public bool Explore(int x, int y)
    {
        if (m_explored[y * m_textureSize + x]) return false;
        m_explored[y * m_textureSize + x] = true;
        return true;
    }
}

/// <summary>A ship's sail pushes it along the wind.</summary>
public class Ship : MonoBehaviour
{
    public static Vector3 s_wind = Vector3.forward;
    public float m_sailForceFactor = 0.05f;

    /// <summary>
    /// dt and the ship's heading are ignored, so the force is simply the wind scaled by the sail
    /// size; the game's force depends on the angle between the wind and the ship.
    /// </summary>
    public Vector3 GetSailForce(float sailSize, float dt) => s_wind * (m_sailForceFactor * sailSize);
}
