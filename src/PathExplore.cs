using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// Walking uncovers the map. Each tile counts for the share of the map it is, and each
    /// ten thousandth of the map walked is a point, kept as a fraction until it is whole.
    /// </summary>
    internal static class PathExplore
    {
        /// <summary>
        /// Tiles revealed but not yet banked. A float so that the part short of a whole point
        /// carries over.
        /// </summary>
        private static float s_pixels;
        /// <summary>
        /// The map details are logged only once per run.
        /// </summary>
        private static bool s_reported;

        /// <summary>A tile was newly revealed.</summary>
        internal static void Uncovered()
        {
            s_pixels++;
        }

        /// <summary>
        /// At the end of every sweep: bank the share of the map now walked, if a whole
        /// point's worth has accumulated.
        /// </summary>
        internal static void Flush()
        {
            Minimap map = Minimap.instance;
            int size = map == null ? 0 : map.m_textureSize;
            // Without a map, nothing is banked and the count is kept.
            if (size <= 0)
            {
                return;
            }
            ReportMap(map);

            if (s_pixels <= 0f)
            {
                return;
            }

            // A point per ten thousandth of the map. The whole points are raised and the
            // rest carried to the next time.
            float tilesPerPoint = (float)size * size / 10000f;
            if (tilesPerPoint <= 0f || s_pixels < tilesPerPoint)
            {
                return;
            }

            int points = Mathf.FloorToInt(s_pixels / tilesPerPoint);
            s_pixels -= points * tilesPerPoint;
            PathSkill.Raise(points * PathSkill.ExploreGain, string.Format("{0:0.##}% of the map", points * 0.01f));
        }

        private static void ReportMap(Minimap map)
        {
            if (s_reported)
            {
                return;
            }
            s_reported = true;

            float pixelSize = map.m_pixelSize;
            float radius = map.m_exploreRadius;
            string reach = pixelSize > 0f
                ? string.Format("{0:0}", Mathf.Ceil(radius / pixelSize))
                : "?";

            TalentedPlugin.Log.LogInfo(
                $"path: minimap {map.m_textureSize}px at {pixelSize:0.###}m per pixel "
                + $"({map.m_textureSize * pixelSize:0}m across); explore radius {radius:0.##}m "
                + "= " + reach + " pixels.");
        }
    }

    /// <summary>
    /// Counting each tile the game newly reveals.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new System.Type[] { typeof(int), typeof(int) })]
    internal static class MinimapExplorePixelPatch
    {
        private static void Postfix(bool __result)
        {
            // Only tiles the game reports as newly revealed are counted.
            if (__result)
            {
                PathExplore.Uncovered();
            }
        }
    }

    /// <summary>
    /// The end of a sweep around a point, which covers several reveals; the count is
    /// banked there.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new System.Type[] { typeof(Vector3), typeof(float) })]
    internal static class MinimapExploreSweepPatch
    {
        private static void Postfix()
        {
            // Banked once per sweep rather than per tile, so the division and the log happen once
            // for many reveals.
            PathExplore.Flush();
        }
    }
}
