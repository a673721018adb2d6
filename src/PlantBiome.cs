using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;

namespace LorsaVel.Talented
{
    /// <summary>
    /// Planting anywhere: a plant planted with enough Farming skill ignores the biome
    /// it would otherwise need.
    /// </summary>
    internal static class PlantBiome
    {
        /// <summary>
        /// The planter's Farming level, saved on the plant.
        /// </summary>
        private const string SkillKey = "talented.farmingAtPlanting";

        /// <summary>
        /// Set only while PlacePiece runs, and only for the local player.
        /// </summary>
        private static Player s_planter;

        internal static void BeginPlanting(Player player) { s_planter = player == Player.m_localPlayer ? player : null; }
        internal static void EndPlanting() { s_planter = null; }

        /// <summary>
        /// The skill is saved whether or not the feature is currently on, so the feature
        /// also applies to a plant planted before it was switched on.
        /// </summary>
        internal static void Apply(Plant plant)
        {
            var view = plant.GetComponent<ZNetView>();
            if (view == null) return;
            var zdo = view.GetZDO();
            if (zdo == null) return;

            // The level is recorded only when the plant awakes inside the local player's
            // PlacePiece. On later loads the planter is null and the saved value is read back.
            if (s_planter != null)
                zdo.Set(SkillKey, s_planter.GetSkillLevel(Skills.SkillType.Farming));

            // -1 marks a plant with no recorded level.
            float planted = zdo.GetFloat(SkillKey, -1f);
            if (planted < 0f) return; // not one of this mod's plants, vanilla behaviour

            if (!TalentedPlugin.Settings.PlantingEnabled.Value) return;

            // -1 sets every bit, so the plant's biome requirement matches any biome.
            if (planted >= TalentedPlugin.Settings.PlantAnyBiomeAt.Value)
                plant.m_biome = (Heightmap.Biome) (-1);
        }
    }

    [HarmonyPatch(typeof(Plant), "Awake")]
    internal static class PlantBiomeAwakePatch
    {
        private static void Postfix(Plant __instance)
        {
            PlantBiome.Apply(__instance);
        }
    }

    /// <summary>
    /// Remembers the local planter while a piece is being placed.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class PlantBiomePlacePatch
    {
        private static void Prefix(Player __instance)  => PlantBiome.BeginPlanting(__instance);
        /// <summary>
        /// A finalizer runs even if PlacePiece throws, so the planter is always cleared.
        /// </summary>
        private static void Finalizer() => PlantBiome.EndPlanting();
    }
}
