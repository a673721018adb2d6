using System;
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// Bonus items for what the local player picks up inside a dungeon. Pathfinding
    /// decides how many, using the game's random rolls.
    /// </summary>
    internal static class PathHarvest
    {
        /// <summary>
        /// These private flags are read before and after Interact, so a bonus follows only a pick
        /// that actually happened during this call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, bool> s_picked =
            AccessTools.FieldRefAccess<Pickable, bool>("m_picked");
        private static readonly AccessTools.FieldRef<Pickable, bool> s_pickedLocal =
            AccessTools.FieldRefAccess<Pickable, bool>("m_pickedLocal");
        private static readonly AccessTools.FieldRef<PickableItem, bool> s_itemPicked =
            AccessTools.FieldRefAccess<PickableItem, bool>("m_picked");

        /// True when this pickable should be ticked off at the end of the Interact.
        /// Only the locally picked is counted.
        internal static bool Starting(Pickable pickable, Humanoid character)
        {
            // Casting to object compares references only, bypassing Unity's overloaded null test.
            if ((object)pickable == null || (object)pickable.m_itemPrefab == null || !Enabled()) return false;
            var player = character as Player;
            // Other players' picks are seen here too, and only the local player's pick earns a
            // bonus.
            if ((object)player == null || (object)player != (object)Player.m_localPlayer) return false;
            if (!Character.InInterior(pickable.transform.position)) return false;
            // The prefix returns true only for a pickable not yet picked, so Finished sees just
            // the change made by this one Interact.
            return !s_picked(pickable) && !s_pickedLocal(pickable);
        }

        internal static void Finished(Pickable pickable)
        {
            // If the pick was refused or went to someone else, the flag stays false and nothing is
            // paid.
            if (!s_pickedLocal(pickable)) return;
            // Bonus items spawn at the same offset the pickable uses for its own drop.
            Pay(pickable.m_itemPrefab, pickable.transform.position + SpawnOffset(pickable), Amount(pickable));
        }

        /// <summary>What the pickup gives: the pickable's amount, scaled by the world
        /// unless the pickable is not scaled.</summary>
        private static int Amount(Pickable pickable)
        {
            // Without a Game instance there is no world scaling, so the plain amount is used.
            if (pickable.m_dontScale || (object)Game.instance == null) return pickable.m_amount;
            // Scaled drops never fall below the pickable's own scaled minimum.
            return Mathf.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
        }

        /// <summary>The same pair, for the loose items that are pickable by hand.</summary>
        internal static bool StartingItem(PickableItem pickable, Humanoid character)
        {
            if ((object)pickable == null || (object)pickable.m_itemPrefab == null || !Enabled()) return false;
            var player = character as Player;
            if ((object)player == null || (object)player != (object)Player.m_localPlayer) return false;
            if (!Character.InInterior(pickable.transform.position)) return false;
            return !s_itemPicked(pickable);
        }

        internal static void FinishedItem(PickableItem pickable)
        {
            // The flag only turns true when this Interact took the item.
            if (!s_itemPicked(pickable)) return;
            Pay(pickable.m_itemPrefab.gameObject, pickable.transform.position + Vector3.up * 0.2f, Amount(pickable));
        }

        /// <summary>A loose item's own stack, or the prefab's stack when it has none.</summary>
        private static int Amount(PickableItem pickable)
        {
            // A stack of zero or less falls back to the prefab's stack size.
            if (pickable.m_stack > 0) return pickable.m_stack;
            var data = pickable.m_itemPrefab.m_itemData;
            // Never less than one, even when the prefab has no item data or a zero stack.
            return data != null ? Mathf.Max(1, data.m_stack) : 1;
        }

        private static void Pay(GameObject prefab, Vector3 at, int amount)
        {
            if ((object)prefab == null) return;

            var name = prefab.name;

            if (TalentedPlugin.Settings.ExcludedDungeonItems.Contains(name))
            {
                Report(name + ": excluded");
                return;
            }

            // Only single pickups roll for bonuses. A larger pickup is paid a share instead.
            if (amount > 1)
            {
                PayShare(prefab, at, name, amount);
                return;
            }

            var maxRolls = TalentedPlugin.Settings.PathDungeonMaxBonusRolls.Value;
            var level = Player.m_localPlayer.GetSkillLevel(PathSkill.Skill);
            float rolls, draw;
            var extra = BonusRoll.Count(level, maxRolls, out rolls, out draw);
            // With 2.35 rolls, whole is 2 and extraChance is 0.35. Both only feed the log line.
            int whole = (int)rolls;
            float extraChance = rolls - whole;

            Report(string.Format("{0}: Pathfinding {1:0.#} -> {2:0.000} rolls ", name, level, rolls)
                + string.Format("({0} + {1:0.000} into the interval = ", whole, extraChance)
                + string.Format("{0:0.000} chance, drew {1:0.000}) ", BonusRoll.Chance(rolls), draw)
                + string.Format("-> {0} roll(s), {0} item(s)", extra));
            // With no bonus, nothing drops and no effect plays.
            if (extra <= 0) return;

            for (int i = 0; i < extra; i++) Drop(prefab, at, i);
            // The effect plays only on a lucky draw, not on every bonus.
            if (BonusRoll.WasLucky(rolls, draw)) BonusEffect.Play(at);
        }

        /// <summary>A pickup of more than one pays a share of the picked amount by skill
        /// level, rounded down and paid without a roll.</summary>
        private static void PayShare(GameObject prefab, Vector3 at, string name, int amount)
        {
            var percent = TalentedPlugin.Settings.PathDungeonStackPercent.Value;
            // Clamping keeps the share at most that percentage of the amount, whatever the skill
            // level.
            var level = Mathf.Clamp(Player.m_localPlayer.GetSkillLevel(PathSkill.Skill), 0f, 100f);
            // With 5 picked, level 80 and 50%, the share is 5 * 80 * 50 / 10000 = 2.0, which pays
            // 2. With 3 picked, level 50 and 40%, it is 0.6, which pays nothing.
            var shares = amount * level * percent / 10000.0;
            // The small epsilon stops a share like 1.9999999 from rounding down to 1.
            int whole = (int)Math.Floor(shares + 1e-9);

            Report(string.Format("{0}: picked {1}, Pathfinding {2:0.#} of {3:0.#}% ", name, amount, level, percent)
                + string.Format("-> {0:0.000} rounded down -> {1} item(s), paid outright", shares, whole));
            if (whole <= 0) return;

            for (int i = 0; i < whole; i++) Drop(prefab, at, i);
            BonusEffect.Play(at);
        }

        /// <summary>Used by every path above, so the switch is checked in one place.</summary>
        private static bool Enabled()
        {
            // A max bonus rolls setting of 0 also switches off the stack share, because both paths
            // pass through here.
            return TalentedPlugin.Settings.PathfindingEnabled.Value
                && PathSkill.Skill != 0
                && TalentedPlugin.Settings.PathDungeonMaxBonusRolls.Value > 0f
                && Player.m_localPlayer != null;
        }

        private static void Drop(GameObject prefab, Vector3 at, int offset)
        {
            // Each item is scattered within 0.2 units horizontally and raised 0.5 units per index,
            // so drops don't spawn inside one another.
            var jitter = UnityEngine.Random.insideUnitCircle * 0.2f;
            var pos = at + new Vector3(jitter.x, 0.5f * offset, jitter.y);
            var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
            var item = UnityEngine.Object.Instantiate(prefab, pos, rot).GetComponent<ItemDrop>();
            if ((object)item != null)
            {
                // Every bonus item is a separate drop holding a stack of one.
                item.SetStack(1);
                ItemDrop.OnCreateNew(item);
            }
        }

        private static Vector3 SpawnOffset(Pickable pickable)
        {
            // This matches how the pickable offsets its own drop: along its local up axis when
            // set, otherwise world up.
            return (pickable.m_spawnOffsetLocalTransform ? pickable.transform.up : Vector3.up)
                 * pickable.m_spawnOffset;
        }

        private static void Report(string line)
        {
            if (TalentedPlugin.Settings.LogBonusRolls.Value)
                TalentedPlugin.Log.LogInfo("pathharvest: " + line);
        }
    }

    /// <summary>
    /// The pickers' own Interact. Only the local pick is counted.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    internal static class PickableInteractPatch
    {
        /// <summary>
        /// __state carries the prefix's decision over to the postfix of the same call.
        /// </summary>
        private static void Prefix(Pickable __instance, Humanoid character, out bool __state)
        {
            __state = PathHarvest.Starting(__instance, character);
        }

        private static void Postfix(Pickable __instance, bool __state)
        {
            if (__state) PathHarvest.Finished(__instance);
        }
    }

    /// <summary>The loose-item pickup.</summary>
    [HarmonyPatch(typeof(PickableItem), nameof(PickableItem.Interact))]
    internal static class PickableItemInteractPatch
    {
        private static void Prefix(PickableItem __instance, Humanoid character, out bool __state)
        {
            __state = PathHarvest.StartingItem(__instance, character);
        }

        private static void Postfix(PickableItem __instance, bool __state)
        {
            if (__state) PathHarvest.FinishedItem(__instance);
        }
    }
}
