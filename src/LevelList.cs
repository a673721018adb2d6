using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace LorsaVel.Talented
{
    // A tier is one more than the count of the entries its level has reached.
    // Parsed on change and re-read only when the text differs, so a changed
    // setting takes effect without a reload and a lookup pays no parsing.
    internal sealed class LevelList
    {
        private readonly ConfigEntry<string> m_entry;
        private string m_raw;
        /// <summary>
        /// With no entries the tier is always 1, and MaxTier is 1.
        /// </summary>
        private int[] m_levels = s_none;

        internal LevelList(ConfigEntry<string> entry) { m_entry = entry; }

        // Tier for a skill level: 1 below the first entry, 2 at or past it,
        // and so on up the list.
        internal int TierAt(float skillLevel)
        {
            Refresh();

            int tier = 1;
            // Tiers count the entries reached, so duplicates count twice. With "20,20" a level of
            // 25 gives tier 3, and with "10,30,60" a level of 45 gives tier 3.
            for (int i = 0; i < m_levels.Length; i++)
                if (skillLevel >= m_levels[i]) tier++;
            return tier;
        }

        // The highest tier the list allows.
        internal int MaxTier { get { Refresh(); return 1 + m_levels.Length; } }

        private void Refresh()
        {
            string raw = m_entry.Value ?? "";
            if (raw == m_raw) return;

            m_raw = raw;
            var parsed = new List<int>();
            foreach (string token in raw.Split(','))
            {
                string trimmed = token.Trim();
                if (trimmed.Length == 0) continue;
                // Non-numbers, zeros and negatives are dropped silently.
                if (int.TryParse(trimmed, out int level) && level > 0) parsed.Add(level);
            }

            parsed.Sort();
            m_levels = parsed.ToArray();
        }

        private static readonly int[] s_none = new int[0];
    }
}
