/*
 * Reads the mod's settings from a BepInEx config file and tints the food bar so a player can see
 * which foods are still at full value. Config binds every setting once, in its constructor, into
 * numbered sections, and wraps the comma-separated lists in NameList or LevelList objects. CookHud
 * runs from a Harmony postfix each time the game refreshes its food bar. It pairs each food icon
 * with the player's food in the same position and asks CookPlateau for that food's stored plateau
 * fraction. It turns an icon green only while the food's remaining time is still within that
 * plateau and vanilla has left the icon white.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace LorsaVel.Talented
{
    #region Config

    /// <summary>
    /// All of the options the mod reads from its config file.
    /// </summary>
    internal class Config
    {
        /// <summary>
        /// Each group of properties below belongs to one numbered section bound in the constructor.
        /// The getter-only properties are set once there, so the same ConfigEntry objects are kept
        /// for the life of the Config.
        /// </summary>
        public ConfigEntry<bool> BonusDropsEnabled { get; }
        public ConfigEntry<float> MaxBonusRolls { get; }
        public ConfigEntry<bool> AllowBossDrops { get; }
        public NameList ExcludedCombatItems { get; }

        public ConfigEntry<bool> TreeDropsEnabled { get; }
        public ConfigEntry<float> TrunkMaxBonusRolls { get; }
        public ConfigEntry<float> LogMaxBonusRolls { get; }
        public NameList ExcludedTreeItems { get; }

        public ConfigEntry<bool> MiningDropsEnabled { get; }
        public ConfigEntry<float> MiningMaxBonusRolls { get; }
        public NameList MiningByProducts { get; }
        public NameList ExcludedMiningItems { get; }

        public ConfigEntry<bool> PlantingEnabled { get; }
        public ConfigEntry<float> PlantExtraStamina { get; }
        public ConfigEntry<float> PlantAnyBiomeAt { get; }
        public ConfigEntry<float> PlantSnapStartsAt { get; }
        public LevelList PlantRowUnlocks { get; }
        public LevelList PlantWidthUnlocks { get; }
        public ConfigEntry<KeyboardShortcut> CycleShapeModifier { get; }

        public ConfigEntry<bool> CookingEnabled { get; }
        public ConfigEntry<float> CookPlateauPercent { get; }
        public ConfigEntry<bool> CookStackFoods { get; }

        public ConfigEntry<bool> CraftingEnabled { get; }
        public ConfigEntry<float> BuildWeatherWearStopsAt { get; }
        public ConfigEntry<float> CraftQualityChance { get; }
        public ConfigEntry<float> StationCraftXp { get; }

        public ConfigEntry<bool> ForgeEnabled { get; }
        public ConfigEntry<float> UpgradeBreakImmunityAt { get; }
        public ConfigEntry<float> UpgradeSuccessBonus { get; }

        /// <summary>
        /// These two fire settings are bound under the crafting section and have no switch of their
        /// own.
        /// </summary>
        public ConfigEntry<float> FireNoFuelAt { get; }
        /// <summary>
        /// Kept as a raw string rather than a NameList, so whatever reads it has to split the
        /// comma-separated names itself.
        /// </summary>
        public ConfigEntry<string> FireAlwaysNeedsFuel { get; }

        public ConfigEntry<bool> PathfindingEnabled { get; }
        public ConfigEntry<float> PathSkillGainRate { get; }
        public ConfigEntry<bool> PathAnnounce { get; }
        public ConfigEntry<float> PathExploreRadiusBonus { get; }
        public ConfigEntry<float> PathSailBonus { get; }
        public ConfigEntry<float> PathDungeonMaxBonusRolls { get; }
        public ConfigEntry<float> PathDungeonStackPercent { get; }
        public NameList ExcludedDungeonItems { get; }

        public ConfigEntry<bool> ExemptNonCombatSkills { get; }
        /// <summary>
        /// Also a raw comma-separated string; an empty value exempts no extra skills.
        /// </summary>
        public ConfigEntry<string> AlsoExemptSkills { get; }

        public ConfigEntry<bool> LogBonusRolls { get; }
        public ConfigEntry<bool> LogPlanting { get; }
        public ConfigEntry<bool> LogCooking { get; }

        /// <summary>
        /// Binds the entries in the order they appear below. Exclusion and Names wrap a bound
        /// string entry, so each list option is still a single config key.
        /// </summary>
        public Config(ConfigFile config)
        {
            // Each local factory builds a new attributes object on every call, so no two entries
            // share an instance. AdminOnly only marks an entry admin-only. Primary adds Order 100
            // and Switch adds Order 200, which puts a section's on/off switch above its tuning
            // values in the configuration manager.
            ConfigurationManagerAttributes AdminOnly() => new ConfigurationManagerAttributes { IsAdminOnly = true };
            ConfigurationManagerAttributes Primary() => new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 100 };
            ConfigurationManagerAttributes Switch() => new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 200 };

            // ---- 01 - Combat Drops ----
            BonusDropsEnabled = config.Bind("01 - Combat Drops", "Extra Drops Per Kill", true,
                new ConfigDescription("Your weapon skill pays extra loot on a kill.",
                    null, Switch()));
            // Bound with a 0 to 10 range. As its description states, the value is the number of
            // rolls at skill 100, so 0 pays no bonus rolls.
            MaxBonusRolls = config.Bind("01 - Combat Drops", "Max Bonus Rolls", 4f,
                new ConfigDescription("How many bonus rolls of a creature's loot a kill pays at skill 100.",
                    new AcceptableValueRange<float>(0f, 10f), Primary()));
            AllowBossDrops = config.Bind("01 - Combat Drops", "Allow Extra Boss Drops", false,
                new ConfigDescription("Bosses pay the bonus too.",
                    null, AdminOnly()));
            // Each section gets its own "Excluded Items" key. The keys share a name, but they do
            // not collide because BepInEx scopes keys by section.
            ExcludedCombatItems = Exclusion(config, "01 - Combat Drops");

            // ---- 02 - Death Penalty ----
            ExemptNonCombatSkills = config.Bind("02 - Death Penalty", "Exempt Non-Combat Skills", true,
                new ConfigDescription("Dying costs you no progress in the skills you do not fight with.",
                    null, Switch()));
            // The default is empty, so by default only the non-combat exemption above applies.
            AlsoExemptSkills = config.Bind("02 - Death Penalty", "Also Exempt", "",
                new ConfigDescription("Extra skills a death should leave alone, comma separated. Run talented_skills in the console for the names.",
                    null, AdminOnly()));

            // ---- 03 - Woodcutting Drops ----
            TreeDropsEnabled = config.Bind("03 - Woodcutting Drops", "Extra Drops Per Tree", true,
                new ConfigDescription("Your woodcutting skill pays extra from a felled tree, from its logs and from the small trees and bushes you clear.",
                    null, Switch()));
            TrunkMaxBonusRolls = config.Bind("03 - Woodcutting Drops", "Trunk Max Bonus Rolls", 6f,
                new ConfigDescription("How many bonus rolls a felled trunk pays at skill 100.",
                    new AcceptableValueRange<float>(0f, 10f), Primary()));
            LogMaxBonusRolls = config.Bind("03 - Woodcutting Drops", "Log Max Bonus Rolls", 2f,
                new ConfigDescription("How many bonus rolls the logs and small trees pay at skill 100.",
                    new AcceptableValueRange<float>(0f, 10f), Primary()));
            ExcludedTreeItems = Exclusion(config, "03 - Woodcutting Drops");

            // ---- 04 - Mining Drops ----
            MiningDropsEnabled = config.Bind("04 - Mining Drops", "Extra Drops Per Rock", true,
                new ConfigDescription("Your pickaxe skill pays extra from the rocks and ore you mine.",
                    null, Switch()));
            MiningMaxBonusRolls = config.Bind("04 - Mining Drops", "Max Bonus Rolls", 4f,
                new ConfigDescription("How many bonus rolls a mined rock pays at skill 100.",
                    new AcceptableValueRange<float>(0f, 10f), Primary()));
            // Unlike the Excluded Items lists, these names are given as an entry bound inline here
            // and then passed through Names, because the key and description differ.
            MiningByProducts = Names(config.Bind("04 - Mining Drops", "By-Products", "Stone",
                new ConfigDescription("Items the bonus skips only when the break also produced something else, comma separated. Stone here means an ore vein pays ore without the stone, while a plain stone rock still pays its stone. Use Excluded Items instead to refuse an item outright. Clear this to multiply everything a rock drops.",
                    null, AdminOnly())));
            // Mining is the only exclusion list that starts with entries; the other sections pass
            // no defaults and start empty.
            ExcludedMiningItems = Exclusion(config, "04 - Mining Drops", "LeatherScraps, WitheredBone");

            // ---- 05 - Planting ----
            PlantingEnabled = config.Bind("05 - Planting", "Enabled", true,
                new ConfigDescription("Your farming skill lets you plant a patch at a time, line seeds up with the plants already there, and grow crops outside the biome they belong to.",
                    null, Switch()));
            PlantExtraStamina = config.Bind("05 - Planting", "Extra Plant Stamina Percent", 75f,
                new ConfigDescription("How much stamina each plant after the first costs, as a percentage of a normal planting. 100 charges full stamina for every plant, 0 charges none for the extras.",
                    new AcceptableValueRange<float>(0f, 100f), Primary()));
            PlantAnyBiomeAt = config.Bind("05 - Planting", "Any Biome At", 60f,
                new ConfigDescription("The farming level at which crops you plant grow in any biome.",
                    new AcceptableValueRange<float>(0f, 100f), Primary()));
            PlantSnapStartsAt = config.Bind("05 - Planting", "Snapping Starts At", 10f,
                new ConfigDescription("The farming level at which seeds start lining up with the plants already there.",
                    new AcceptableValueRange<float>(0f, 100f), Primary()));
            // Both unlock lists are string entries wrapped by Levels. Each listed level adds one
            // step, so three levels lead to a side of four, as the description's example shows.
            PlantRowUnlocks = Levels(config.Bind("05 - Planting", "Row Unlocks", "15, 35, 60",
                new ConfigDescription("Farming levels that each add one to the longest side you can plant, comma separated. With 15, 35, 60 you can plant two in a row at 15, three at 35 and four at 60.",
                    null, Primary())));
            PlantWidthUnlocks = Levels(config.Bind("05 - Planting", "Width Unlocks", "25, 50, 80",
                new ConfigDescription("Farming levels that each add one to the shortest side you can plant, comma separated. With 25, 50, 80 a patch can be two wide at 25, three at 50 and four at 80.",
                    null, Primary())));
            // Bound with no attributes, so unlike the other planting entries it is not marked
            // admin-only and carries no Order.
            CycleShapeModifier = config.Bind("05 - Planting", "Cycle Shape Modifier", new KeyboardShortcut(KeyCode.LeftAlt),
                new ConfigDescription("Hold this and scroll to change the planting shape."));

            // ---- 06 - Cooking ----
            CookingEnabled = config.Bind("06 - Cooking", "Enabled", true,
                new ConfigDescription("Your cooking skill holds a cooked food at its full value for part of its life. Off, food already carrying a plateau fades as it does in vanilla.",
                    null, Switch()));
            // Capped at 100 because the value is a share of the food's duration. CookHud compares
            // a fraction of the food's life against this plateau.
            CookPlateauPercent = config.Bind("06 - Cooking", "Max Plateau Percent", 75f,
                new ConfigDescription("How long a cooked food holds its full value before it starts fading, as a percentage of its duration, at cooking level 100. With 75, a 30 minute food from a maxed cook stays at full value for its first 22 minutes, and for 11 at level 50.",
                    new AcceptableValueRange<float>(0f, 100f), Primary()));
            CookStackFoods = config.Bind("06 - Cooking", "Stack Foods", true,
                new ConfigDescription("Whether newly cooked food stacks with food already in your inventory. On, the merged stack is worth the average of the two. Off, food cooked at a different skill keeps a stack of its own.",
                    null, Primary()));

            // ---- 07 - Crafting ----
            CraftingEnabled = config.Bind("07 - Crafting", "Enabled", true,
                new ConfigDescription("Your crafting skill stops rain wearing down what you build, pays a chance of a higher quality on what you make, and keeps your fires lit without fuel. Loading a smelter, kiln, furnace or refinery also raises it.",
                    null, Switch()));
            BuildWeatherWearStopsAt = config.Bind("07 - Crafting", "Weather Wear Stops At", 30f,
                new ConfigDescription("The crafting level at which rain stops wearing down and darkening what you build. Pieces already standing keep whatever their builder knew.",
                    new AcceptableValueRange<float>(0f, 100f), Primary()));
            CraftQualityChance = config.Bind("07 - Crafting", "Quality Bonus Chance", 25f,
                new ConfigDescription("The chance at crafting level 100 that a weapon, tool or piece of armour comes out one quality level higher, whether freshly crafted or upgraded. Scales down with the level, and needs a station good enough to have made that quality. The Forge of Potential rolls its own odds and is not affected.",
                    new AcceptableValueRange<float>(0f, 100f), Primary()));
            FireNoFuelAt = config.Bind("07 - Crafting", "Fire Needs No Fuel At", 15f,
                new ConfigDescription("The crafting level at which fires you place keep burning without fuel. Fires already standing keep whatever their builder knew.",
                    new AcceptableValueRange<float>(0f, 100f), Primary()));
            FireAlwaysNeedsFuel = config.Bind("07 - Crafting", "Always Needs Fuel", "piece_bathtub, piece_oven",
                new ConfigDescription("Pieces that keep needing fuel whatever your level, comma separated. Matched against a piece's name in whole or in part.",
                    null, Primary()));
            // Bound with a 0 to 1 range. The description sets this against the 0.25 an ordinary
            // craft is worth, so the top of the range pays four times an ordinary craft.
            StationCraftXp = config.Bind("07 - Crafting", "Station Craft Xp", 0.2f,
                new ConfigDescription("The crafting skill gained for each ore or fuel put into a smelter, kiln, furnace, refinery, windmill or spinning wheel. An ordinary craft is worth 0.25. 0 pays nothing.",
                    new AcceptableValueRange<float>(0f, 1f), Primary()));

            // ---- 08 - Forge of Potential ----
            ForgeEnabled = config.Bind("08 - Forge of Potential", "Enabled", true,
                new ConfigDescription("Your crafting skill improves the odds at a station that can destroy an item it upgrades.",
                    null, Switch()));
            // Bound with a 0 to 100 range; the description gives 0 the meaning of leaving the
            // destroy chance unchanged.
            UpgradeBreakImmunityAt = config.Bind("08 - Forge of Potential", "Upgrade Break Immunity At", 40f,
                new ConfigDescription("The crafting level at which a station that can destroy an item it upgrades no longer can. The chance of destroying it falls away as the level approaches this. 0 leaves that chance as it is.",
                    new AcceptableValueRange<float>(0f, 100f), Primary()));
            UpgradeSuccessBonus = config.Bind("08 - Forge of Potential", "Upgrade Success Bonus", 30f,
                new ConfigDescription("Percentage points added at crafting level 100 to the chance such an upgrade succeeds rather than dropping the item two levels. Scales up from the level where destroying stops.",
                    new AcceptableValueRange<float>(0f, 100f), Primary()));

            // ---- 09 - Pathfinding ----
            PathfindingEnabled = config.Bind("09 - Pathfinding", "Enabled", true,
                new ConfigDescription("Pathfinding gains levels and pays its rewards. Turning it off removes the skill at the next restart, and any level it had reached is lost for good.",
                    null, Switch()));
            // A percentage of the normal rate, allowed up to 500, so at most five times the normal
            // gain.
            PathSkillGainRate = config.Bind("09 - Pathfinding", "Skill Gain Rate", 100f,
                new ConfigDescription("How fast Pathfinding levels, as a percentage of its normal rate. 0 stops it gaining entirely.",
                    new AcceptableValueRange<float>(0f, 500f), Primary()));
            PathAnnounce = config.Bind("09 - Pathfinding", "Announce Finds", true,
                new ConfigDescription("Show a card naming what you just found.",
                    null, Primary()));
            // The worked numbers in the description assume 50 metres at level 0. With the 200
            // default, 200 percent of 50 adds 100, giving 150 at level 100.
            PathExploreRadiusBonus = config.Bind("09 - Pathfinding", "Explore Radius Bonus", 200f,
                new ConfigDescription("Percentage added at Pathfinding 100 to how far from you the map uncovers as you walk. With 200 the map uncovers 50 metres around you at Pathfinding 0 and 150 metres at Pathfinding 100.",
                    new AcceptableValueRange<float>(0f, 400f), Primary()));
            PathSailBonus = config.Bind("09 - Pathfinding", "Sailing Speed Bonus", 25f,
                new ConfigDescription("Percentage added at Pathfinding 100 to the speed of a ship you are steering. Everyone aboard sails faster.",
                    new AcceptableValueRange<float>(0f, 200f), Primary()));
            PathDungeonMaxBonusRolls = config.Bind("09 - Pathfinding", "Dungeon Drop Rolls", 2f,
                new ConfigDescription("How many extra items picking up a single thing inside a dungeon pays at Pathfinding 100. A stack uses Dungeon Stack Percent instead. Nothing picked up out in the world is affected. 0 pays nothing.",
                    new AcceptableValueRange<float>(0f, 10f), Primary()));
            // Worked example from the description: at 100 percent and Pathfinding 20, a stack of
            // five scales to 5 × 1.0 × 0.2 = 1 extra. A stack of four only reaches 1 at level 25.
            PathDungeonStackPercent = config.Bind("09 - Pathfinding", "Dungeon Stack Percent", 100f,
                new ConfigDescription("The share of a stack picked up inside a dungeon that it pays extra at Pathfinding 100, as a percentage, rounded down and scaled by the level. With 100 a stack of five pays one more from Pathfinding 20 and a stack of four from 25. Picking up a single thing uses Dungeon Drop Rolls instead. 0 pays nothing.",
                    new AcceptableValueRange<float>(0f, 200f), Primary()));
            ExcludedDungeonItems = Exclusion(config, "09 - Pathfinding");

            // ---- 10 - Debug ----
            LogBonusRolls = config.Bind("10 - Debug", "Log Bonus Rolls", false,
                new ConfigDescription("Write a line to the log for each kill that pays a bonus."));
            LogPlanting = config.Bind("10 - Debug", "Log Planting", false,
                new ConfigDescription("Write a line to the log for each patch planted, with the shape, every cell's verdict and what it cost."));
            LogCooking = config.Bind("10 - Debug", "Log Cooking", false,
                new ConfigDescription("Write a line to the log each time food is cooked, stacked or eaten, with the cook's skill and the plateau it earned. Run talented_food in the console for the food you are carrying right now."));
        }

        /// <summary>
        /// Binds the shared "Excluded Items" key in the given section and wraps it as a NameList.
        /// Defaults is empty unless a caller passes names, as mining does.
        /// </summary>
        static NameList Exclusion(ConfigFile config, string section, string defaults = "")
            => Names(config.Bind(section, "Excluded Items", defaults,
                new ConfigDescription("Items the bonus never pays, whatever else the break produced, comma separated. For anything a mod would rather hand out itself, and for anything that is not a reward. Use the prefab name, which dev_hover shows in game and the debug log prints.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true })));

        /// <summary>
        /// Thin wrapper, so each list entry becomes a NameList built from its ConfigEntry.
        /// </summary>
        static NameList Names(ConfigEntry<string> entry) => new NameList(entry);

        /// <summary>
        /// Same pattern as Names, building a LevelList from the entry.
        /// </summary>
        static LevelList Levels(ConfigEntry<string> entry) => new LevelList(entry);
    }

    #endregion

    #region Cook

    /// <summary>
    /// Shows which food still holds its full value by painting its icon on the
    /// food bar green.
    /// </summary>
    internal static class CookHud
    {
        /// <summary>
        /// The green painted over a food icon that is still at full value; CookHud uses it only in
        /// place of white.
        /// </summary>
        static readonly Color Full = new Color(0.55f, 0.9f, 0.45f);

        /// <summary>
        /// Called after every food bar refresh. It returns without changes when the hud, the player
        /// or the hud's icon array is missing.
        /// </summary>
        public static void Tint(Hud hud, Player player)
        {
            if (hud == null || player == null || hud.m_foodTime == null)
            {
                return;
            }

            List<Player.Food> foods = player.GetFoods();
            // Capping at the smaller of the two lengths keeps both the icon array and the food
            // list in range when the player has more foods than slots, or fewer.
            int count = Mathf.Min(hud.m_foodTime.Length, foods.Count);

            // Icons and foods are paired by index, so slot i is coloured according to the player's
            // i-th food.
            for (int i = 0; i < count; i++)
            {
                // An empty slot in the icon array is skipped rather than stopping the loop.
                if (hud.m_foodTime[i] == null)
                {
                    continue;
                }

                // Only where vanilla has left it alone. A food on its way down
                // keeps the yellow-red signal the player already reads.
                if (AtFullValue(player, foods[i]) && hud.m_foodTime[i].color == Color.white)
                {
                    // Only the colour is changed. A later refresh that sets the icon to something
                    // other than white will not be turned green.
                    hud.m_foodTime[i].color = Full;
                }
            }
        }

        /// <summary>
        /// Reports whether a food is still inside its plateau. Take a stored fraction of 0.75 and a
        /// burn time of 1800 s. With 600 s left the remaining share is 0.33, which is at least
        /// 0.25, so the result is true. With 400 s left the share is 0.22, so the result is false.
        /// </summary>
        static bool AtFullValue(Player player, Player.Food food)
        {
            // A missing food or item counts as not at full value, which leaves the icon to
            // vanilla.
            if (food == null || food.m_item == null)
            {
                return false;
            }

            // The fraction is looked up by the food's name, so every food with the same name
            // shares one stored value.
            float fraction = CookPlateau.Stored(player, food.m_name);
            // Zero or a negative fraction means no plateau was earned. Such a food is never
            // painted, even when it is fresh.
            if (fraction <= 0f)
            {
                return false;
            }

            // Remaining time as a share of the food's whole life.
            float remaining = Mathf.Clamp01(food.m_time / food.m_item.m_shared.m_foodBurnTime);
            // The plateau covers the start of the food's life, so the food is at full value while
            // the remaining share has not dropped below one minus the plateau fraction.
            return remaining >= 1f - fraction;
        }
    }

    /// <summary>
    /// Runs after the game has refreshed the food bar, then lays the green over
    /// whatever is still at full value.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "UpdateFood")]
    static class HudUpdateFoodPatch
    {
        /// <summary>
        /// Harmony fills __instance with the Hud being refreshed and matches player to the patched
        /// method's argument of that name. Running as a postfix means vanilla has already set this
        /// frame's colours before the tint is checked.
        /// </summary>
        static void Postfix(Hud __instance, Player player)
        {
            CookHud.Tint(__instance, player);
        }
    }

    #endregion
}
