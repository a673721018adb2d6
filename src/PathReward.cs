using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    internal static class PathReward
    {
        /// <summary>
        /// The local player's Pathfinding as a factor. Zero without a local player or
        /// a registered skill, which leaves the vanilla radius and wind as the game gave them.
        /// </summary>
        private static float Factor()
        {
            var player = Player.m_localPlayer;
            if (player == null || PathSkill.Skill == 0) return 0f;
            return player.GetSkillFactor(PathSkill.Skill);
        }

        /// <summary>
        /// Larger radius with a higher level; a bonus of 0 leaves the vanilla radius as the
        /// game gave it. This multiplies whatever radius the caller asked for.
        /// </summary>
        internal static float Radius(float vanilla)
        {
            float bonus = TalentedPlugin.Settings.PathExploreRadiusBonus.Value / 100f;
            if (bonus <= 0f || !TalentedPlugin.Settings.PathfindingEnabled.Value) return vanilla;
            // With a 50% bonus and a factor of 0.5, a radius of 100 becomes 100 * 1.25 = 125.
            return vanilla * (1f + bonus * Factor());
        }

        /// <summary>
        /// Faster sailing with a higher level, and the vanilla result is returned untouched unless
        /// the local player controls this ship.
        /// </summary>
        internal static Vector3 Sail(Ship ship, Vector3 vanilla)
        {
            float bonus = TalentedPlugin.Settings.PathSailBonus.Value / 100f;
            if (bonus <= 0f || ship == null || !TalentedPlugin.Settings.PathfindingEnabled.Value) return vanilla;
            var player = Player.m_localPlayer;
            // Other ships, and ships nobody local is steering, keep their vanilla force.
            if (player == null || player.GetControlledShip() != ship) return vanilla;
            return vanilla * (1f + bonus * Factor());
        }
    }

    [HarmonyPatch(typeof(Minimap), "Explore",
        new[] { typeof(Vector3), typeof(float) })]
    internal static class PathExploreRadiusPatch
    {
        private static void Prefix(ref float radius)
        {
            // The prefix changes the argument before Explore uses it, so every caller's radius is
            // scaled.
            radius = PathReward.Radius(radius);
        }
    }

    [HarmonyPatch(typeof(Ship), "GetSailForce")]
    internal static class PathSailForcePatch
    {
        private static void Postfix(Ship __instance, ref Vector3 __result)
        {
            // Only the returned force is scaled. The ship's own state is left unchanged.
            __result = PathReward.Sail(__instance, __result);
        }
    }
}
