using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// At a station that can destroy the item it upgrades, the crafting skill improves the odds: the
    /// chance of destroying it falls away up to UpgradeBreakImmunityAt, and from there on
    /// UpgradeSuccessBonus points are added to the chance of success, all of them at level 100.
    ///
    /// The odds live on the shared data of the recipe's idol, so they are changed for the length of
    /// one craft and put back afterwards.
    /// </summary>
    internal static class ForgeOdds
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> s_recipe
            = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_upgrade
            = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        /// <summary>
        /// The idol's own odds, carried from before the craft to after it. Null means nothing was
        /// changed.
        /// </summary>
        internal sealed class Held
        {
            public ItemDrop.ItemData.SharedData Idol;
            public float UpgradeChance, BreakChance;
        }

        internal static Held BeforeCrafting(InventoryGui gui)
        {
            if (gui == null || !TalentedPlugin.Settings.ForgeEnabled.Value)
            {
                return null;
            }
            Player player = Player.m_localPlayer;
            CraftingStation station = player == null ? null : player.GetCurrentCraftingStation();
            Recipe recipe = s_recipe(gui);
            ItemDrop.ItemData upgrade = s_upgrade(gui);
            // Only an upgrade at a station that can destroy the item rolls these odds.
            if (station == null || !station.m_upgrader || recipe == null || upgrade == null)
            {
                return null;
            }
            ItemDrop.ItemData.SharedData idol = Idol(recipe);
            if (idol == null)
            {
                return null;
            }

            var held = new Held { Idol = idol, UpgradeChance = idol.m_upgradeChance, BreakChance = idol.m_breakChance };
            float level = player.GetSkillLevel(Skills.SkillType.Crafting);
            float immuneAt = TalentedPlugin.Settings.UpgradeBreakImmunityAt.Value;

            // 0 leaves the break chance as it is. Otherwise it falls in a straight line, e.g. half of
            // it at level 20 with immunity at 40, and none from 40 on.
            if (immuneAt > 0f)
            {
                idol.m_breakChance = held.BreakChance * Mathf.Clamp01(1f - level / immuneAt);
            }
            // The bonus is in percentage points, in proportion from the immunity level to 100: with
            // immunity at 40 and a bonus of 30, level 70 adds 15 points.
            if (level >= immuneAt)
            {
                float span = 100f - immuneAt;
                float share = span <= 0f ? 1f : Mathf.Clamp01((level - immuneAt) / span);
                idol.m_upgradeChance = Mathf.Clamp01(held.UpgradeChance + TalentedPlugin.Settings.UpgradeSuccessBonus.Value / 100f * share);
            }

            if (TalentedPlugin.Settings.LogBonusRolls.Value)
            {
                TalentedPlugin.Log.LogInfo($"forge: {recipe.m_item.m_itemData.m_shared.m_name} q{upgrade.m_quality} -> q{upgrade.m_quality + 1} " +
                    $"at Crafting {level:0.#}: success {held.UpgradeChance:0.###} -> {idol.m_upgradeChance:0.###}, " +
                    $"break {held.BreakChance:0.###} -> {idol.m_breakChance:0.###}");
            }

            // The first upgrade made past the immunity level is announced once per character.
            if (immuneAt > 0f && level >= immuneAt)
            {
                SkillMilestone.Unlocked(player, Skills.SkillType.Crafting, level, "upgrade", SkillMilestone.UpgradeToken);
            }
            return held;
        }

        internal static void AfterCrafting(Held held)
        {
            if (held == null)
            {
                return;
            }
            held.Idol.m_upgradeChance = held.UpgradeChance;
            held.Idol.m_breakChance = held.BreakChance;
        }

        /// <summary>
        /// The shared data of the requirement that holds the station's odds, or null without one.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Idol(Recipe recipe)
        {
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement != null && requirement.m_upgraderResource && requirement.m_resItem != null)
                {
                    return requirement.m_resItem.m_itemData.m_shared;
                }
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class ForgeOddsPatch
    {
        /// <summary>
        /// __state carries the idol's own odds to the finalizer of the same call.
        /// </summary>
        private static void Prefix(InventoryGui __instance, out ForgeOdds.Held __state)
        {
            __state = ForgeOdds.BeforeCrafting(__instance);
        }

        /// <summary>
        /// The finalizer puts the odds back whatever the craft does, including when it throws.
        /// </summary>
        private static void Finalizer(ForgeOdds.Held __state)
        {
            ForgeOdds.AfterCrafting(__state);
        }
    }
}
