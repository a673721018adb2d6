using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// A parsed comma separated list of prefab names, re-read only when the text changes.
    /// </summary>
    internal sealed class NameList
    {
        private readonly ConfigEntry<string> m_entry;
        private string m_raw;
        /// <summary>
        /// Names match without regard to case.
        /// </summary>
        private HashSet<string> m_names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        internal NameList(ConfigEntry<string> entry) { m_entry = entry; }

        internal bool IsEmpty
        {
            get
            {
                Refresh();
                return m_names.Count == 0;
            }
        }

        internal bool Contains(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            Refresh();
            return m_names.Contains(name);
        }

        private void Refresh()
        {
            // A null value reads as empty. m_raw starts null, so the first call always parses.
            string raw = m_entry.Value ?? "";
            if (raw == m_raw) return;
            m_raw = raw;
            HashSet<string> names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Blank parts are skipped and repeated names collapse, e.g. " Boar, ,boar" holds one
            // name.
            foreach (string part in raw.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0) names.Add(name);
            }
            m_names = names;
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class CharacterDropGenerateDropListPatch
    {
        /// <summary>
        /// Adds to the list the game already made, after it is complete.
        /// </summary>
        static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            BonusDrops.Append(__instance, __result);
        }
    }

    /// <summary>
    /// Stamps the skill level on each hit before it lands, so that the creature's drop
    /// list, which is made without knowing the attacker, can make use of it.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new System.Type[] { typeof(HitData) })]
    internal static class CharacterDamagePatch
    {
        static void Prefix(HitData hit)
        {
            BonusDrops.StampSkillLevel(hit);
        }
    }
}
