/*
 * Gives a craft a chance to come out one quality above what it would otherwise deliver. The
 * DoCrafting prefix rolls once per craft. On a win, it leaves the quality the crafted item is
 * expected to arrive with in s_expect and the raised quality in s_granted. The prefix on
 * AddItem(string, ...) then rewrites its quality argument when it equals s_expect, and clears
 * s_granted so that only one addition is raised. The DoCrafting finalizer clears both fields, so a
 * grant never outlives its craft.
 */
using HarmonyLib;

namespace LorsaVel.Talented
{
    /// <summary>
    /// A craft may come out one quality higher, with a chance off the station's skill.
    ///
    /// The roll is refused past the item's max quality, and where the station is not built high
    /// enough for the target tier. A success raises the quality of the added stack.
    /// </summary>
    internal static class CraftQuality
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> s_recipe
            = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_upgrade
            = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        /// <summary>
        /// Both are 0 when no raise is pending; s_expect only matters while s_granted is positive.
        /// </summary>
        private static int s_expect;
        private static int s_granted;

        /// <summary>
        /// A fresh craft delivers quality 1 and an upgrade the piece's quality plus one;
        /// s_expect is the quality recognised when the item lands.
        /// </summary>
        internal static void BeforeCrafting(InventoryGui gui)
        {
            // These are cleared before any check, so every early return below leaves nothing
            // pending.
            s_expect = 0;
            s_granted = 0;

            if (!TalentedPlugin.Settings.CraftingEnabled.Value)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || gui == null)
            {
                return;
            }

            Recipe recipe = s_recipe(gui);
            if (recipe == null || recipe.m_item == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            if (shared == null || shared.m_maxQuality <= 1)
            {
                return;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || station.m_craftingSkill == Skills.SkillType.None)
            {
                return;
            }

            // Stations with m_upgrader set get no roll.
            if (station.m_upgrader)
            {
                return;
            }

            ItemDrop.ItemData upgrade = s_upgrade(gui);
            // For example, a fresh craft gives current 1 and rolled 2; upgrading a q2 piece gives
            // current 3 and rolled 4.
            int current = upgrade == null ? 1 : upgrade.m_quality + 1;
            int rolled = current + 1;
            string piece = upgrade == null
                ? $"fresh craft q{current} -> q{rolled}"
                : $"UPGRADE of a q{upgrade.m_quality} -> q{rolled}";
            string where = $"{Utils.GetPrefabName(station.gameObject)} lv{station.GetLevel(true)}";

            // Never past the item's max quality, and only where the station is built high enough
            // for the target tier.
            if (rolled > shared.m_maxQuality || recipe.GetRequiredStationLevel(rolled) > station.GetLevel(true))
            {
                // For example, upgrading a q2 item whose max quality is 3 would roll for q4 and is
                // refused here. So is any tier whose required station level exceeds
                // GetLevel(true).
                Report($"{shared.m_name} at {where}, {piece}: no roll - over max " +
                       $"{shared.m_maxQuality}, or wants station level {recipe.GetRequiredStationLevel(rolled)}");
                return;
            }

            // The setting is a percent: 20 becomes 0.2, and with a skill factor of 0.5 the winning
            // threshold is 0.1.
            float chance = TalentedPlugin.Settings.CraftQualityChance.Value / 100f;
            if (chance <= 0f)
            {
                return;
            }
            float win = player.GetSkillFactor(station.m_craftingSkill) * chance;

            // Random.value lies in 0..1, and only a roll strictly below the threshold grants, so a
            // threshold of 0 never wins.
            float roll = UnityEngine.Random.value;
            Report($"{shared.m_name} at {where}, {piece}: rolled {roll:0.###} against " +
                   $"{win * 100f:0.##}%, {(roll < win ? "granted" : "declined")}");
            if (roll >= win)
            {
                return;
            }

            // Nothing changes yet; the raise is applied when the crafted item is added.
            s_expect = current;
            s_granted = rolled;
        }

        private static void Report(string line)
        {
            if (TalentedPlugin.Settings.LogBonusRolls.Value)
            {
                TalentedPlugin.Log.LogInfo("craftquality: " + line);
            }
        }

        internal static void AfterCrafting()
        {
            s_expect = 0;
            s_granted = 0;
        }

        internal static void BeforeAdded(ref int quality)
        {
            // Any addition with a different quality is left as it is.
            if (s_granted <= 0 || quality != s_expect)
            {
                return;
            }
            quality = s_granted;
            // Cleared on first use, so a later AddItem during the same craft keeps its own
            // quality.
            s_granted = 0;

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, "$talented_craftquality");
            }
        }
    }

    // ---- patches -------------------------------------------------------

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftQualityPatch
    {
        private static void Prefix(InventoryGui __instance)
        {
            CraftQuality.BeforeCrafting(__instance);
        }

        /// <summary>
        /// A Harmony finalizer runs even when DoCrafting throws, so a grant cannot carry over to an
        /// AddItem outside the craft.
        /// </summary>
        private static void Finalizer()
        {
            CraftQuality.AfterCrafting();
        }
        
    }

    [HarmonyPatch(typeof(Inventory), "AddItem",
        typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i),
        typeof(bool), typeof(bool), typeof(bool))]
    internal static class InventoryAddCraftedQualityPatch
    {
        /// <summary>
        /// quality is passed by reference, so the rewritten value is the one AddItem creates the
        /// item with.
        /// </summary>
        private static void Prefix(ref int quality)
        {
            CraftQuality.BeforeAdded(ref quality);
        }
    }

}
