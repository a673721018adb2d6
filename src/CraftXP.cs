using System.Collections.Generic;
using HarmonyLib;

namespace LorsaVel.Talented
{
    /// <summary>
    /// Crafting a piece of gear is worth a fixed amount of the station's skill: the skill gain is
    /// scaled so that one craft raises it by <see cref="Gain"/> instead of the skill's own step.
    /// </summary>
    internal static class CraftXp
    {
        private const float Gain = 1f;

        /// <summary>
        /// The scale for the craft in progress, held from before to after the craft; 0 when none.
        /// </summary>
        private static float s_factor;

        internal static void BeforeCrafting(InventoryGui gui)
        {
            s_factor = 0f;
            if (gui == null)
            {
                return;
            }
            Recipe recipe = s_recipe(gui);
            if (recipe == null || recipe.m_item == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            if (shared == null || !Gear.Contains(shared.m_itemType))
            {
                return;
            }
            // Uses the recipe's own station, not the one the player stands at.
            if (recipe.m_craftingStation == null)
            {
                return;
            }
            Skills.SkillType skill = recipe.m_craftingStation.m_craftingSkill;
            if (skill == Skills.SkillType.None)
            {
                return;
            }

            float step = StepOf(skill);
            // Gain is only ever raised. A step of Gain or more, or a missing step (-1), leaves it
            // unscaled.
            if (step <= 0f || Gain <= step)
            {
                return;
            }
            // For example, a step of 0.25 gives a factor of 4.
            s_factor = Gain / step;

            if (TalentedPlugin.Settings.LogBonusRolls.Value)
            {
                TalentedPlugin.Log.LogInfo($"craftxp: {shared.m_name} ({shared.m_itemType}) raises {skill} by {Gain:0.##} " +
                                           $"instead of {step:0.##}, factor x{s_factor:0.##}");
            }
        }

        internal static void AfterCrafting()
        {
            s_factor = 0f;
        }

        internal static void Scale(ref float value)
        {
            // A factor of 0 means no gear craft is in progress, and the value is left as it is.
            if (s_factor > 0f)
            {
                value *= s_factor;
            }
        }

        /// <summary>
        /// Each ore or fuel the local player puts into a smelter, kiln, furnace, refinery, windmill or
        /// spinning wheel raises Crafting by StationCraftXp, scaled against the skill's own step the way
        /// an ordinary craft gains that step.
        /// </summary>
        internal static void StationLoaded(Humanoid user, bool added)
        {
            Player player = Player.m_localPlayer;
            if (!added || player == null || user != player || !TalentedPlugin.Settings.CraftingEnabled.Value)
            {
                return;
            }
            float wanted = TalentedPlugin.Settings.StationCraftXp.Value;
            float step = StepOf(Skills.SkillType.Crafting);
            // 0 pays nothing, and without a step (-1) there is nothing to scale against.
            if (wanted <= 0f || step <= 0f)
            {
                return;
            }
            // For example, 0.2 wanted at a step of 0.25 raises with a factor of 0.8.
            player.RaiseSkill(Skills.SkillType.Crafting, wanted / step);

            if (TalentedPlugin.Settings.LogBonusRolls.Value)
            {
                TalentedPlugin.Log.LogInfo($"craftxp: station loaded, Crafting raised by {wanted:0.##}, factor x{wanted / step:0.##}");
            }
        }

        /// <summary>m_increseStep of a skill from the local player's table, -1 without one.</summary>
        internal static float StepOf(Skills.SkillType type)
        {
            Skills skills = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetSkills();
            if (skills == null || skills.m_skills == null)
            {
                return -1f;
            }
            foreach (Skills.SkillDef def in skills.m_skills)
            {
                if (def != null && def.m_skill == type)
                {
                    return def.m_increseStep;
                }
            }
            return -1f;
        }

        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> s_recipe
            = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

        /// <summary>
        /// Any item type not listed keeps the skill's own gain.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.ItemType> Gear = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Attach_Atgeir,
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Hands,
        };
    }
}
