/*
 * Stores the local player's Crafting skill on each building piece they place, and turns off
 * weather wear without a roof once the stored skill reaches a configured level. PlacePiece is
 * bracketed so that pieces woken during placement write the builder's skill into their shared
 * network data, and every piece applies the stored value when it wakes. Repairing a piece raises
 * the stored value to the repairer's skill when that is higher.
 */
using HarmonyLib;

namespace LorsaVel.Talented
{
    internal static class BuildWear
    {
        internal const string SkillKey = "talented.craftingAtBuilding";

        /// <summary>
        /// Set only during a local player's PlacePiece call; pieces woken at any other time see
        /// null and just apply what is already stored.
        /// </summary>
        private static Player s_builder;

        internal static void BeginBuilding(Player player)
        {
            s_builder = player == Player.m_localPlayer ? player : null;
        }

        internal static void EndBuilding()
        {
            s_builder = null;
        }

        internal static Player Builder => s_builder;

        internal static void Apply(WearNTear wear)
        {
            ZNetView view = wear.GetComponent<ZNetView>();
            if (view == null)
                return;

            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return;

            if (s_builder != null)
                zdo.Set(SkillKey, s_builder.GetSkillLevel(Skills.SkillType.Crafting));

            // -1 marks a piece with no recorded skill, and ApplyFlag ignores it.
            ApplyFlag(wear, zdo.GetFloat(SkillKey, -1f));
        }

        internal static void Reinforce(WearNTear wear)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            ZNetView view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return;

            float skill = player.GetSkillLevel(Skills.SkillType.Crafting);
            ZDO zdo = view.GetZDO();
            // Only a higher skill is written, so a repair never lowers a piece's recorded level.
            if (zdo == null || skill <= zdo.GetFloat(SkillKey, -1f))
                return;

            view.ClaimOwnership();
            zdo.Set(SkillKey, skill);
            ApplyFlag(wear, skill);

            Fireplace fireplace = wear.GetComponent<Fireplace>();
            if (fireplace != null)
                FireFuel.Apply(fireplace);
        }

        /// <summary>
        /// Acts only when a skill is recorded and crafting is enabled; below the threshold, the
        /// flag is left as it is.
        /// </summary>
        private static void ApplyFlag(WearNTear wear, float built)
        {
            if (built < 0f)
                return;
            if (!TalentedPlugin.Settings.CraftingEnabled.Value)
                return;

            if (built >= TalentedPlugin.Settings.BuildWeatherWearStopsAt.Value)
                wear.m_noRoofWear = false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Repair")]
    internal static class BuildWearRepairPatch
    {
        private static void Prefix(WearNTear __instance)
        {
            BuildWear.Reinforce(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class BuildWearAwakePatch
    {
        private static void Postfix(WearNTear __instance)
        {
            BuildWear.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class BuildWearPlacePatch
    {
        private static void Prefix(Player __instance)
        {
            BuildWear.BeginBuilding(__instance);
        }

        /// <summary>
        /// The finalizer runs even when PlacePiece throws, so the builder is always cleared.
        /// </summary>
        private static void Finalizer()
        {
            BuildWear.EndBuilding();
        }
    }
}
