/*
 * Rewards the pathfinding skill for reaching map locations and for reading runestones and
 * vegvisirs or opening undiscovered chests. Every location is queued as it wakes. Once a second,
 * the local player's update checks the queue by horizontal distance. A location in reach leaves
 * the queue and is classified as a boss altar, dungeon or plain location, then rewarded only if
 * PathSkill.FirstTime allows that kind and position. The queue is emptied when the scene shuts
 * down.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// Raising the pathfinding skill for reaching locations, dungeons and boss altars, and
    /// for discovering runestones, vegvisirs and treasure chests.
    /// </summary>
    internal static class PathDiscovery
    {
        /// <summary>
        /// Locations still waiting to be reached. Track keeps duplicates out.
        /// </summary>
        private static readonly List<Location> Pending = new List<Location>();
        private static float s_nextTick;
        /// <summary>
        /// Added to a location's exterior radius. For example, a radius of 20 counts as reached
        /// within 24 m horizontally.
        /// </summary>
        private const float ReachMargin = 4f;

        internal static void Track(Location location)
        {
            if (location != null && !Pending.Contains(location))
            {
                Pending.Add(location);
            }
        }

        internal static void Tick(Vector3 here)
        {
            // Throttled to once per second. While the feature is disabled, the queue is kept but
            // not checked.
            if (Time.time < s_nextTick || !TalentedPlugin.Settings.PathfindingEnabled.Value)
            {
                return;
            }
            s_nextTick = Time.time + 1f;

            // Iterates backwards so that RemoveAt does not skip the next entry.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Location location = Pending[i];
                // Destroyed locations compare equal to null in Unity and are dropped.
                if (location == null)
                {
                    Pending.RemoveAt(i);
                    continue;
                }

                Vector3 spot = location.transform.position;
                if (Utils.DistanceXZ(here, spot) > location.m_exteriorRadius + ReachMargin)
                {
                    continue;
                }

                // Removed before the reward, so each tracked location is judged once even when
                // FirstTime refuses it.
                Pending.RemoveAt(i);
                Reached(location, spot);
            }
        }

        internal static void Clear()
        {
            Pending.Clear();
            s_nextTick = 0f;
        }

        /// <summary>
        /// Checks run in order, so a location holding a runestone never counts as an altar, and an
        /// altar with an interior counts as an altar, not a dungeon.
        /// </summary>
        private static void Reached(Location location, Vector3 pos)
        {
            // Runestones and vegvisirs are rewarded when they are read, not when reached.
            if (Holds<RuneStone>(location, pos) || Holds<Vegvisir>(location, pos))
            {
                return;
            }

            // A location with an offering bowl counts as a boss altar.
            string kind;
            float reward;
            if (Holds<OfferingBowl>(location, pos))
            {
                kind = "altar";
                reward = PathSkill.AltarGain;
            }
            else if (location.m_hasInterior)
            {
                kind = "dungeon";
                reward = PathSkill.DungeonGain;
            }
            else
            {
                kind = "location";
                reward = PathSkill.LocationGain;
            }

            // Nothing is raised or announced for a kind and position already rewarded.
            if (!PathSkill.FirstTime(kind, pos))
            {
                return;
            }

            string prefab = Name(location);
            // Only dungeons look up an entrance text for naming.
            string read = kind == "dungeon" ? EnterText(location) : null;
            PathSkill.Raise(reward, kind + " " + prefab);

            PathSkill.Announce(Described(kind), PathNames.For(prefab, kind, read));
        }

        private static string EnterText(Location location)
        {
            // Includes inactive children and skips the exit text, taking the first other entrance
            // text found.
            foreach (Teleport spot in location.GetComponentsInChildren<Teleport>(true))
            {
                if (spot != null && !string.IsNullOrEmpty(spot.m_enterText)
                    && spot.m_enterText != "$location_exit")
                {
                    return spot.m_enterText;
                }
            }
            return null;
        }

        private static string Described(string kind)
        {
            switch (kind)
            {
                case "altar": return "Boss Altar Found";
                case "dungeon": return "Dungeon Found";
                default: return "Location Found";
            }
        }

        /// <summary>
        /// Looks first among the location's children, then at every loaded T within the exterior
        /// radius or 10 m, whichever is larger.
        /// </summary>
        private static bool Holds<T>(Location location, Vector3 pos) where T : Component
        {
            if (location.GetComponentInChildren<T>() != null)
            {
                return true;
            }

            float range = Mathf.Max(location.m_exteriorRadius, 10f);
            foreach (T found in Object.FindObjectsOfType<T>())
            {
                if (found != null && Utils.DistanceXZ(found.transform.position, pos) <= range)
                {
                    return true;
                }
            }
            return false;
        }

        private static string Name(Location location)
        {
            return location == null ? "" : Utils.GetPrefabName(location.gameObject);
        }

        /// <summary>
        /// A chest the local player has not discovered yet, going by the discovery flag the
        /// game keeps for each player on the chest.
        /// </summary>
        internal static bool IsNewTreasure(Container container)
        {
            // Containers whose discovery stat is HousesFound are never counted as treasure.
            if (container == null || container.m_discoverStat == Player.Stats.HousesFound)
            {
                return false;
            }

            ZNetView view = container.GetComponent<ZNetView>();
            Player player = Player.m_localPlayer;
            if (view == null || !view.IsValid() || player == null)
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            // New when the chest's per-player flag, keyed by the local player's name, is not yet
            // set.
            return zdo != null && !zdo.GetBool("Discovered_" + player.GetPlayerName());
        }

        internal static void Treasure()
        {
            PathSkill.Raise(PathSkill.ChestGain, "a treasure chest");
        }

        internal static void Runestone(RuneStone stone)
        {
            if (stone == null || !PathSkill.FirstTime("runestone", stone.transform.position))
            {
                return;
            }
            PathSkill.Raise(PathSkill.RunestoneGain, "a runestone");
        }

        internal static void Vegvisir(Vegvisir stone)
        {
            if (stone == null || !PathSkill.FirstTime("vegvisir", stone.transform.position))
            {
                return;
            }
            PathSkill.Raise(PathSkill.VegvisirGain, "a vegvisir");
        }
    }

    [HarmonyPatch(typeof(Location), nameof(Location.Awake))]
    internal static class PathLocationAwakePatch
    {
        /// <summary>
        /// Every location that wakes is queued, whatever its distance.
        /// </summary>
        private static void Postfix(Location __instance)
        {
            PathDiscovery.Track(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class PathPlayerUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                PathDiscovery.Tick(__instance.transform.position);
            }
        }
    }

    /// <summary>
    /// Dropping the list when a game ends, so nothing from one game reaches another.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
    internal static class PathSceneShutdownPatch
    {
        private static void Postfix()
        {
            PathDiscovery.Clear();
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class PathContainerInteractPatch
    {
        private static void Prefix(Container __instance, bool hold, out bool __state)
        {
            // Decided before the game's Interact runs, so the discovery flag read is the one from
            // before this interaction. Hold interactions never count.
            __state = !hold && PathDiscovery.IsNewTreasure(__instance);
        }

        private static void Postfix(bool __result, bool __state)
        {
            // Only rewarded when the interaction succeeded and the chest was new beforehand.
            if (__result && __state)
            {
                PathDiscovery.Treasure();
            }
        }
    }

    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
    internal static class PathRuneStonePatch
    {
        private static void Postfix(RuneStone __instance, bool __result)
        {
            // Only successful reads reach the reward, which FirstTime then limits to once per
            // stone position.
            if (__result)
            {
                PathDiscovery.Runestone(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Vegvisir), nameof(Vegvisir.Interact))]
    internal static class PathVegvisirPatch
    {
        private static void Postfix(Vegvisir __instance, bool __result)
        {
            if (__result)
            {
                PathDiscovery.Vegvisir(__instance);
            }
        }
    }
}
