// The host's part, written once for the start and the tests: a small stand-in world (item
// database, scene prefabs, ground, map and HUD), the plug-in loaded as the loader does it
// (AddComponent, so Awake runs), the vanilla-prefabs event raised, and a local player with a few
// skills, one food eaten and one carried.
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using LorsaVel.Talented;
using UnityEngine;

public static class Host
{
    static GameObject s_prefabs;
    static readonly List<GameObject> s_made = new List<GameObject>();
    public static TalentedPlugin Plugin;
    public static Terminal Console;

    static readonly string[] SkillNames =
    {
        "Swords", "Knives", "Clubs", "Polearms", "Spears", "Blocking", "Axes", "Bows", "ElementalMagic", "BloodMagic",
        "Unarmed", "Pickaxes", "WoodCutting", "Crossbows", "Jump", "Sneak", "Run", "Swim", "Fishing", "Cooking",
        "Farming", "Crafting", "Ride",
    };

    /// <summary>Builds the world and loads the plug-in, once; later calls only start a new game.</summary>
    public static void Start()
    {
        if (Plugin != null)
        {
            NewGame();
            return;
        }
        s_prefabs = new GameObject("prefabs");
        s_prefabs.SetActive(false);
        var game = new GameObject("_GameMain");
        game.AddComponent<ObjectDB>();
        game.AddComponent<Game>();
        game.AddComponent<ZoneSystem>();
        game.AddComponent<MessageHud>();
        game.AddComponent<InventoryGui>();
        game.AddComponent<Minimap>();
        Console = game.AddComponent<Terminal>();
        var hud = game.AddComponent<Hud>();
        hud.m_foodTime = new[] { game.AddComponent<TMPro.TMP_Text>(), game.AddComponent<TMPro.TMP_Text>(), game.AddComponent<TMPro.TMP_Text>() };
        foreach (string skill in SkillNames) Localization.instance.AddWord("English", "skill_" + skill.ToLowerInvariant(), skill);

        Item("RawMeat", s => { s.m_name = "$item_meat_raw"; s.m_maxStackSize = 20; });
        Item("CookedMeat", s => { s.m_name = "$item_meat_cooked"; s.m_maxStackSize = 20; s.m_food = 30f; s.m_foodStamina = 10f; s.m_foodBurnTime = 1200f; });
        Item("Raspberry", s => { s.m_name = "$item_raspberries"; s.m_maxStackSize = 50; s.m_food = 7f; s.m_foodStamina = 20f; s.m_foodBurnTime = 600f; });
        Localization.instance.AddWord("English", "item_meat_raw", "Raw meat");
        Localization.instance.AddWord("English", "item_meat_cooked", "Cooked meat");
        Localization.instance.AddWord("English", "item_raspberries", "Raspberries");

        var icon = new Sprite { name = "mapicon" };
        Prefab("piece_cartographytable").AddComponent<Piece>().m_icon = icon;
        GameObject bush = Prefab("RaspberryBush");
        var sparkle = new GameObject("vfx_bonus_pickup") { layer = 8 };
        sparkle.transform.SetParent(s_prefabs.transform);
        sparkle.AddComponent<ZSFX>();
        Pickable pickable = bush.AddComponent<Pickable>();
        pickable.m_itemPrefab = ObjectDB.instance.GetItemPrefab("Raspberry");
        pickable.m_bonusEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sparkle } };

        Plugin = new GameObject("BepInEx_Manager").AddComponent<TalentedPlugin>();

        var scene = new GameObject("_NetScene");
        scene.SetActive(false);
        ZNetScene zNetScene = scene.AddComponent<ZNetScene>();
        zNetScene.m_prefabs.AddRange(s_made);
        scene.SetActive(true);
        PrefabManager.RaiseVanillaPrefabsAvailable();
        NewGame();
    }

    /// <summary>A fresh game: the last one's objects gone, a new ZDO store, ground with a
    /// cultivated patch, and a new local player.</summary>
    public static void NewGame()
    {
        ZNetScene.instance.Shutdown();
        if (Player.m_localPlayer) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        foreach (Heightmap old in UnityEngine.Object.FindObjectsOfType<Heightmap>()) UnityEngine.Object.Destroy(old.gameObject);
        new ZDOMan();
        Minimap.instance.m_explored = new bool[Minimap.instance.m_textureSize * Minimap.instance.m_textureSize];
        new GameObject("Heightmap").AddComponent<Heightmap>().Cultivate(new Vector3(0f, 0f, 20f), 8f);

        var body = new GameObject("Player");
        body.SetActive(false);
        body.AddComponent<ZNetView>();
        Player player = body.AddComponent<Player>();
        body.AddComponent<Skills>().m_skills = new List<Skills.SkillDef>(Array.ConvertAll(SkillNames,
            n => new Skills.SkillDef { m_skill = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), n), m_increseStep = 1f }));
        body.SetActive(true);
        Player.m_localPlayer = player;
        SetSkill(Skills.SkillType.Swords, 20f);
        SetSkill(Skills.SkillType.Cooking, 50f);
        SetSkill(Skills.SkillType.Farming, 12f);

        ItemDrop.ItemData meal = Give("CookedMeat", 1);
        player.EatFood(meal);
        player.GetInventory().RemoveOneItem(meal);
        Give("Raspberry", 5);
    }

    public static void Run(string line) => Console.TryRunCommand(line);

    public static void SetSkill(Skills.SkillType skill, float level)
    {
        Skills.Skill record = Player.m_localPlayer.GetSkills().GetSkill(skill);
        record.m_level = level;
        record.m_accumulator = 0f;
    }

    /// <summary>An item prefab in the item database.</summary>
    public static GameObject Item(string name, Action<ItemDrop.ItemData.SharedData> setup)
    {
        if (ObjectDB.instance.GetItemPrefab(name) != null) return ObjectDB.instance.GetItemPrefab(name);
        GameObject prefab = Prefab(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        setup(drop.m_itemData.m_shared);
        drop.m_itemData.m_dropPrefab = prefab;
        ObjectDB.instance.m_items.Add(prefab);
        return prefab;
    }

    /// <summary>A prefab: kept under an inactive parent, so it never wakes itself; known to the scene.</summary>
    public static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(s_prefabs.transform);
        s_made.Add(prefab);
        if (ZNetScene.instance != null) ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    /// <summary>Puts this many of an item into the local player's inventory.</summary>
    public static ItemDrop.ItemData Give(string name, int amount)
        => Player.m_localPlayer.GetInventory().AddItem(name, amount, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
}
