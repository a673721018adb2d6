/*
 * Gives extra drops from wood and stone by rolling the struck object's own DropTable again. Damage
 * prefixes first stamp the local attacker's Woodcutting or Pickaxes level onto the HitData. The
 * RPC and Destroy prefixes then Open a harvest that holds that hit and a stage, and their
 * finalizers Close it. While a harvest is open, the GetDropList postfix passes each list the game
 * produces to Append. Append counts bonus rolls from the hit's level through BonusRoll, calls
 * GetDropList again that many times, and filters the items before adding them to the same list.
 * The open harvest lives in static fields shared by every patch.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    // Extra rolls through the game's own drop table on anything you chop or
    // mine. While a tree, log, rock or ore node is being damaged or destroyed,
    // each drop list its table produces is followed by bonus rolls of the same
    // table, counted from the Woodcutting or Pickaxes level the hit carries.
    internal static class HarvestDrops
    {
        /// <summary>
        /// Trunk, Log and Sapling want WoodCutting and Rock wants Pickaxes. The stage also picks
        /// the enable switch, roll cap, exclusion list and log label.
        /// </summary>
        internal enum Stage { Trunk, Log, Sapling, Rock }

        // Set in Open's prefix and cleared in its finalizer, which runs whatever
        // the original method does - including when it throws.
        private static HitData s_hit;
        /// <summary>
        /// Impact point of the open hit, where the effect for a lucky roll is played.
        /// </summary>
        private static Vector3 s_pos;
        private static Stage s_stage;
        /// <summary>
        /// True only while Append is re-rolling the table, so the postfix on those nested
        /// GetDropList calls returns at once instead of appending to itself.
        /// </summary>
        private static bool s_rolling;
        private static string s_name;      // prefab, for the log

        internal static void Open(HitData hit, Stage stage, Component source)
        {
            s_hit = hit;
            s_pos = hit != null ? hit.m_point : Vector3.zero;
            s_stage = stage;
            s_name = source == null ? "?" : Utils.GetPrefabName(source.gameObject);
        }
        /// <summary>
        /// Clearing the hit alone is enough: Append does nothing while s_hit is null, and the next
        /// Open overwrites the other fields.
        /// </summary>
        internal static void Close() { s_hit = null; }

        internal static void Append(DropTable table, List<GameObject> result)
        {
            if (s_rolling || s_hit == null || result == null || table == null) return;

            if (!Enabled()) return;

            // Only a blow carrying the stage's own skill earns bonus rolls.
            HitData hit = s_hit;
            if (hit.m_skill != SkillFor(s_stage))
            {
                Rejected(hit);
                return;
            }

            // Count returns the whole number of rolls. It also gives back the expected value and
            // the random draw it used, which the lucky check and the log reuse.
            int rolls = BonusRoll.Count(hit.m_skillLevel, MaxRolls(), out float expected, out float draw);

            if (rolls <= 0)
            {
                Log(table, hit, expected, draw, 0, null, 0);
                return;
            }

            bool lucky = BonusRoll.WasLucky(expected, draw);

            int vanillaCount = result.Count;
            int firstLucky = 0;
            var candidates = new List<GameObject>();
            s_rolling = true;
            try
            {
                for (int i = 0; i < rolls; i++)
                {
                    // On a lucky roll, firstLucky marks where the last roll's items begin. For
                    // example, with 3 rolls where the first two gave 4 items, it is 4, and only
                    // candidates from index 4 on count toward luckyItems.
                    if (lucky && i == rolls - 1) firstLucky = candidates.Count;

                    foreach (GameObject item in table.GetDropList())
                        if (Eligible(item)) candidates.Add(item);
                }
            }
            finally { s_rolling = false; }

            // By-products are held back only on rocks, and only when the swing also pays something
            // else.
            bool mixed = s_stage == Stage.Rock && MixedYield(result, vanillaCount, candidates);

            var paid = new Dictionary<string, int>();
            int luckyItems = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                GameObject item = candidates[i];
                if (mixed && TalentedPlugin.Settings.MiningByProducts.Contains(item.name)) continue;

                result.Add(item);
                // Counts by prefab name, for the log line only.
                paid[item.name] = paid.TryGetValue(item.name, out int n) ? n + 1 : 1;
                if (lucky && i >= firstLucky) luckyItems++;
            }

            // The effect plays once per call, however many lucky items were paid.
            if (luckyItems > 0) BonusEffect.Play(s_pos);

            Log(table, hit, expected, draw, rolls, paid, luckyItems);
        }

        // A hit from the local player on wood or stone carries that player's
        // own Woodcutting or Pickaxes level.
        internal static void StampSkillLevel(HitData hit)
        {
            if (hit == null) return;
            if (hit.m_skill != Skills.SkillType.WoodCutting && hit.m_skill != Skills.SkillType.Pickaxes) return;

            Player player = Player.m_localPlayer;
            if (player == null || hit.GetAttacker() != player) return;

            // This overwrites whatever level the hit arrived with, so the roll count follows the
            // local player's current skill.
            hit.m_skillLevel = player.GetSkillLevel(hit.m_skill);
        }

        private static void Rejected(HitData hit)
        {
            if (!TalentedPlugin.Settings.LogBonusRolls.Value) return;

            TalentedPlugin.Log.LogInfo($"harvest: {s_name} opened as a {Label()}, which wants {SkillFor(s_stage)}, but " +
                $"the blow carried {hit.m_skill} - nothing paid");
        }

        // A Destructible that takes the pickaxe and not the axe is a rock;
        // anything else counts as a sapling.
        internal static Stage StageFor(Destructible destructible, HitData hit)
        {
            bool mineable = Mineable(destructible);

            // Logged only for pickaxe blows, to show why a Destructible was or was not read as a
            // rock.
            if (hit != null && hit.m_skill == Skills.SkillType.Pickaxes && TalentedPlugin.Settings.LogBonusRolls.Value)
            {
                var m = destructible.m_damages;
                TalentedPlugin.Log.LogInfo($"harvest: {Utils.GetPrefabName(destructible.gameObject)} is " +
                    $"{(mineable ? "mineable" : "not mineable")} (pickaxe {m.m_pickaxe}, chop {m.m_chop})");
            }

            return mineable ? Stage.Rock : Stage.Sapling;
        }

        private static bool Mineable(Destructible destructible)
        {
            if (destructible == null) return false;

            HitData.DamageModifiers m = destructible.m_damages;
            // A modifier counts as taking damage unless it is Immune or Ignore. So pickaxe Normal
            // with chop Immune is a rock, while a Destructible that takes both is a sapling.
            return Takes(m.m_pickaxe) && !Takes(m.m_chop);
        }

        private static bool Takes(HitData.DamageModifier modifier)
            => modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;

        private static Skills.SkillType SkillFor(Stage stage) => stage switch
        {
            Stage.Rock => Skills.SkillType.Pickaxes,
            _          => Skills.SkillType.WoodCutting,
        };

        private static bool Enabled() => s_stage switch
        {
            Stage.Rock     => TalentedPlugin.Settings.MiningDropsEnabled.Value,
            _              => TalentedPlugin.Settings.TreeDropsEnabled.Value,
        };

        /// <summary>
        /// Log and Sapling share the log cap, and Trunk falls to the default arm.
        /// </summary>
        private static float MaxRolls() => s_stage switch
        {
            Stage.Log      => TalentedPlugin.Settings.LogMaxBonusRolls.Value,
            Stage.Sapling  => TalentedPlugin.Settings.LogMaxBonusRolls.Value,
            Stage.Rock     => TalentedPlugin.Settings.MiningMaxBonusRolls.Value,
            _              => TalentedPlugin.Settings.TrunkMaxBonusRolls.Value,
        };

        private static string Label() => s_stage switch
        {
            Stage.Log      => "log",
            Stage.Sapling  => "sapling",
            Stage.Rock     => "rock",
            _              => "trunk",
        };

        private static NameList Excluded() => s_stage == Stage.Rock
            ? TalentedPlugin.Settings.ExcludedMiningItems
            : TalentedPlugin.Settings.ExcludedTreeItems;

        // Whether this swing pays anything besides the configured by-products,
        // in vanilla's drops or in the extra rolls; if it does, the extra rolls
        // leave the by-products out.
        private static bool MixedYield(List<GameObject> result, int vanillaCount, List<GameObject> candidates)
        {
            NameList split = TalentedPlugin.Settings.MiningByProducts;
            // With no by-products configured, nothing is ever mixed and every candidate is paid.
            if (split.IsEmpty) return false;

            // Only vanilla's part needs the Eligible check, because the candidates were already
            // filtered by it.
            for (int i = 0; i < vanillaCount; i++)
            {
                GameObject item = result[i];
                if (Eligible(item) && !split.Contains(item.name)) return true;
            }

            // A single candidate outside the by-product list is enough to make the swing mixed.
            foreach (GameObject item in candidates)
                if (!split.Contains(item.name)) return true;

            return false;
        }

        // Only real items that are not on the stage's exclusion list are copied.
        private static bool Eligible(GameObject prefab)
        {
            // Prefabs without an ItemDrop component are not items and are never copied.
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null) return false;
            return !Excluded().Contains(prefab.name);
        }

        private static void Log(DropTable table, HitData hit, float expected, float draw, int rolls,
            Dictionary<string, int> paid, int luckyItems)
        {
            if (!TalentedPlugin.Settings.LogBonusRolls.Value) return;

            // The expected count is split into whole and fractional parts, so 2.4 expected reads
            // as 2 + 0.400 in the log.
            int whole = (int)expected;
            float fraction = expected - whole;
            TalentedPlugin.Log.LogInfo($"{Label()}: {hit.m_skill} {hit.m_skillLevel:0.#} -> {expected:0.000} rolls " +
                $"({whole} + {fraction:0.000} into the interval = {BonusRoll.Chance(expected):0.000} chance, drew {draw:0.000}) " +
                $"-> {rolls} roll(s), {Describe(paid)} " +
                $"[table pays {table.m_dropMin}-{table.m_dropMax} at {table.m_dropChance:0.##}]" +
                (luckyItems > 0 ? $", lucky roll paid {luckyItems} and sparked" : ""));
        }

        private static string Describe(Dictionary<string, int> paid)
        {
            if (paid == null || paid.Count == 0) return "nothing";

            var sb = new System.Text.StringBuilder();
            foreach (var pair in paid)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(pair.Key).Append(" x").Append(pair.Value);
            }
            return sb.ToString();
        }
    }

    // --- Hitting things ----------------------------------------------------
    //
    // Each patch opens the harvest for exactly one patched call, with the
    // stage the call stands for.

    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    internal static class TreeBaseDamagePatch
    {
        /// <summary>
        /// A trunk harvest covers one RPC_Damage call, and the finalizer closes it even if that
        /// call throws.
        /// </summary>
        private static void Prefix(TreeBase __instance, HitData hit) => HarvestDrops.Open(hit, HarvestDrops.Stage.Trunk, __instance);
        private static void Finalizer() => HarvestDrops.Close();
    }

    [HarmonyPatch(typeof(TreeLog), "Destroy", new Type[] { typeof(HitData), typeof(bool) })]
    internal static class TreeLogDestroyPatch
    {
        // The prefix parameter is named hitData so that Harmony binds it to the method's own
        // argument of that name.
        private static void Prefix(TreeLog __instance, HitData hitData) => HarvestDrops.Open(hitData, HarvestDrops.Stage.Log, __instance);
        private static void Finalizer() => HarvestDrops.Close();
    }

    [HarmonyPatch(typeof(Destructible), "Destroy")]
    internal static class DestructibleDestroyPatch
    {
        /// <summary>
        /// The stage is decided per Destructible from its damage modifiers, so the same patch
        /// serves both saplings and rocks.
        /// </summary>
        private static void Prefix(Destructible __instance, HitData hit)
            => HarvestDrops.Open(hit, HarvestDrops.StageFor(__instance, hit), __instance);
        private static void Finalizer() => HarvestDrops.Close();
    }

    [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
    internal static class MineRock5DamagePatch
    {
        private static void Prefix(MineRock5 __instance, HitData hit) => HarvestDrops.Open(hit, HarvestDrops.Stage.Rock, __instance);
        private static void Finalizer() => HarvestDrops.Close();
    }

    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    internal static class MineRockHitPatch
    {
        private static void Prefix(MineRock __instance, HitData hit) => HarvestDrops.Open(hit, HarvestDrops.Stage.Rock, __instance);
        private static void Finalizer() => HarvestDrops.Close();
    }

    // --- The roll itself ---------------------------------------------------

    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { })]
    internal static class DropTableGetDropListPatch
    {
        // Runs after every parameterless GetDropList, including the nested calls Append makes;
        // s_rolling stops those from being handled twice.
        private static void Postfix(DropTable __instance, List<GameObject> __result)
            => HarvestDrops.Append(__instance, __result);
    }

    // --- What the drop is keyed on -----------------------------------------
    //
    // Each Damage prefix stamps the local attacker's own Woodcutting or
    // Pickaxes level onto the hit before it is applied.

    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
    internal static class TreeBaseStampPatch
    {
        /// <summary>
        /// The stamp uses the same HitData the harvest later reads, so the level set here is the
        /// one Append counts rolls from.
        /// </summary>
        private static void Prefix(HitData hit) => HarvestDrops.StampSkillLevel(hit);
    }

    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
    internal static class TreeLogStampPatch
    {
        private static void Prefix(HitData hit) => HarvestDrops.StampSkillLevel(hit);
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    internal static class DestructibleStampPatch
    {
        private static void Prefix(HitData hit) => HarvestDrops.StampSkillLevel(hit);
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
    internal static class MineRock5StampPatch
    {
        private static void Prefix(HitData hit) => HarvestDrops.StampSkillLevel(hit);
    }

    [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
    internal static class MineRockStampPatch
    {
        private static void Prefix(HitData hit) => HarvestDrops.StampSkillLevel(hit);
    }
}
