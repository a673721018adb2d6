/*
 * When the network scene wakes, the bonus effect looks for its fallback among the scene's prefabs.
 */
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            BonusEffect.Resolve(__instance);
        }
    }
}
