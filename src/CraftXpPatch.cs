using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftXpPatch
    {
        // Prefix and finalizer bracket all of DoCrafting: the finalizer runs
        // on a craft that throws mid-way too, so the bracket can never be left
        // open behind us.
        private static void Prefix(InventoryGui __instance)
        {
            CraftXp.BeforeCrafting(__instance);
        }

        private static void Finalizer()
        {
            CraftXp.AfterCrafting();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
    internal static class PlayerRaiseSkillPatch
    {
        /// <summary>
        /// Every RaiseSkill call passes through here, for any skill. The amount is taken by ref, so
        /// whatever CraftXp.Scale does changes what RaiseSkill actually adds.
        /// </summary>
        private static void Prefix(ref float value)
        {
            CraftXp.Scale(ref value);
        }
    }

    /// <summary>
    /// Loading ore into a smelting station; only a load the game accepted returns true.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    internal static class SmelterAddOrePatch
    {
        private static void Postfix(Humanoid user, bool __result)
        {
            CraftXp.StationLoaded(user, __result);
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    internal static class SmelterAddFuelPatch
    {
        private static void Postfix(Humanoid user, bool __result)
        {
            CraftXp.StationLoaded(user, __result);
        }
    }
}
