using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    // Fuel-free fires for skilled builders.
    //
    // The Crafting level of whoever built the fire - or of the most skilled
    // local player to tend it since - is stored on the fire's ZDO. At or above
    // FireNoFuelAt the fire gets m_infiniteFuel, unless its prefab or name
    // matches an entry of FireAlwaysNeedsFuel.
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class FireFuelAwakePatch
    {
        private static void Postfix(Fireplace __instance)
        {
            FireFuel.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    internal static class FireFuelInteractPatch
    {
        /// <summary>
        /// The finalizer always clears s_tending, so a tender never outlives this Interact call,
        /// even when it throws.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Humanoid user)
        {
            FireFuel.BeginTending(user);
        }

        private static void Finalizer()
        {
            FireFuel.EndTending();
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
    internal static class FireFuelUseItemPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Humanoid user)
        {
            FireFuel.BeginTending(user);
        }

        private static void Finalizer()
        {
            FireFuel.EndTending();
        }
    }

    [HarmonyPatch(typeof(Fireplace), "RPC_AddFuel")]
    internal static class FireFuelAddFuelPatch
    {
        private static void Postfix(Fireplace __instance)
        {
            FireFuel.Tended(__instance);
        }
    }

    internal static class FireFuel
    {
        private const string CraftingKey = BuildWear.SkillKey;

        private static string s_raw;
        private static readonly List<string> s_excluded = new List<string>();

        internal static void Apply(Fireplace fire)
        {
            ZNetView view = fire.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo == null) return;

            // A fire that has no recorded level yet takes its builder's.
            Player builder = BuildWear.Builder;
            // -1 means no level recorded yet. Only the first wake while BuildWear.Builder is set
            // stamps a level, and later wakes keep the stored value.
            if (builder != null && zdo.GetFloat(CraftingKey, -1f) < 0f)
                zdo.Set(CraftingKey, builder.GetSkillLevel(Skills.SkillType.Crafting));

            // The level is recorded even with crafting disabled, so turning it on later uses the
            // stored value.
            if (!TalentedPlugin.Settings.CraftingEnabled.Value) return;

            float builtAt = zdo.GetFloat(CraftingKey, -1f);

            // The builtAt >= 0 test keeps unrecorded fires fuelled even when FireNoFuelAt is 0 or
            // below. For example, with a record of -1 and a threshold of 0, the fire still needs
            // fuel.
            bool fuelless = builtAt >= 0f && builtAt >= TalentedPlugin.Settings.FireNoFuelAt.Value;
            string summary = $"{Utils.GetPrefabName(fire.gameObject)} ({fire.m_name})";
            if (!fuelless) return;

            if (Excluded(fire))
            {
                Report($"{summary} keeps its fuel - on the exclusion list");
                return;
            }

            // This flag lives on the component and is not on the ZDO, so it is re-derived from the
            // stored level on every Awake. Nothing here sets it back to false.
            fire.m_infiniteFuel = true;
            Report($"{summary} needs no fuel - built at crafting {builtAt:0.#}");
        }

        // Refuelling by the local player raises the fire's recorded level to
        // the player's Crafting when that is higher, then re-applies the rule.
        internal static void Tended(Fireplace fire)
        {
            if (fire == null) return;
            string summary = Utils.GetPrefabName(fire.gameObject);

            // Fuel added outside a local player's Interact or UseItem call finds s_tending null
            // and stamps nothing.
            Player player = s_tending;
            if (player == null) return;

            ZNetView view = fire.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                Report($"{summary} tended but has no valid ZNetView - nothing to stamp");
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                Report($"{summary} tended but has no ZDO - nothing to stamp");
                return;
            }

            float crafting = player.GetSkillLevel(Skills.SkillType.Crafting);
            float recorded = zdo.GetFloat(CraftingKey, -1f);

            // The level only ever rises. An unrecorded fire (-1) takes any level, even 0, while an
            // equal or lower level is ignored.
            if (crafting <= recorded)
            {
                Report($"{summary} tended at crafting {crafting:0.#}, already marked {recorded:0.#} - left alone");
                return;
            }

            // Ownership of the fire's object is taken before the ZDO is written.
            view.ClaimOwnership();
            zdo.Set(CraftingKey, crafting);

            Report($"{summary} tended at crafting {crafting:0.#}, was {recorded:0.#}");
            Apply(fire);
        }

        // Diagnostic line, written only when bonus-roll logging is on.
        private static void Report(string line)
        {
            if (TalentedPlugin.Settings.LogBonusRolls.Value) TalentedPlugin.Log.LogInfo($"firefuel: {line}");
        }

        // --- Who is tending -----------------------------------------------

        // Set for the length of an Interact or UseItem call on a fire.
        private static Player s_tending;

        internal static void BeginTending(Humanoid user)
        {
            // Other players and non-player humanoids leave s_tending null.
            var player = user as Player;
            // Only the local player's own tending is stamped.
            s_tending = player == Player.m_localPlayer ? player : null;
        }
        internal static void EndTending() { s_tending = null; }

        // --- Exclusion list -----------------------------------------------

        private static void Refresh()
        {
            string raw = TalentedPlugin.Settings.FireAlwaysNeedsFuel.Value ?? "";
            // The list is rebuilt only when the setting's text changes, and empty entries are
            // dropped.
            if (raw == s_raw) return;

            s_raw = raw;
            s_excluded.Clear();
            foreach (string token in raw.Split(','))
            {
                string name = token.Trim();
                if (name.Length > 0) s_excluded.Add(name);
            }
        }

        private static bool Excluded(Fireplace fire)
        {
            Refresh();
            if (s_excluded.Count == 0) return false;

            string prefab = Utils.GetPrefabName(fire.gameObject);
            string visible = fire.m_name;

            for (int i = 0; i < s_excluded.Count; i++)
            {
                string needle = s_excluded[i];
                // This is a case-insensitive substring match on either name. A short entry such as
                // "fire" catches every fire whose prefab or name contains it.
                if (Contains(prefab, needle) || Contains(visible, needle)) return true;
            }
            return false;
        }

        private static bool Contains(string haystack, string needle)
        {
            // A null or empty name never matches anything.
            return !string.IsNullOrEmpty(haystack)
                && haystack.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
