/*
 * Makes the bonus block of InventoryGui.DoCrafting take its amount from PerCraft, so a bonus craft
 * grants the recipe's own amount. A transpiler finds the first place DoCrafting loads
 * m_craftBonusAmount and adds it, then replaces the later reuse of the local at i + 2 with a call
 * to PerCraft on the same InventoryGui, so PerCraft's value is what gets pushed there. PerCraft
 * reads the private m_craftRecipe through a field reference. When the pattern is absent, the
 * method is left unchanged and an error is logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// The amount a crafting bonus grants: the recipe's own amount, at least one.
    /// </summary>
    internal static class CraftBonus
    {
        internal static int PerCraft(InventoryGui gui)
        {
            Recipe recipe = gui == null ? null : s_recipe(gui);
            // A missing GUI or recipe gives 1, and Max raises a zero or negative m_amount to 1; a
            // recipe with an amount of 3 gives 3.
            return recipe == null ? 1 : Mathf.Max(1, recipe.m_amount);
        }
        
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> s_recipe
            = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
    }

    /// <summary>
    /// Replaces the amount a crafting bonus adds in DoCrafting with <see cref="CraftBonus.PerCraft"/>.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftBonusPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo amount = AccessTools.Field(typeof(InventoryGui), "m_craftBonusAmount");
            MethodInfo perCraft = AccessTools.Method(typeof(CraftBonus), nameof(CraftBonus.PerCraft));

            // m_craftBonusAmount; add; a local at i + 2; the same local again at i + 4, which is
            // replaced by ldarg.0; call PerCraft.
            for (int i = 0; i < code.Count - 6; i++)
            {
                // The loop bound keeps i + 4 inside the list for every i that is tested.
                if (!code[i].LoadsField(amount))
                {
                    continue;
                }
                if (code[i + 1].opcode != OpCodes.Add)
                {
                    continue;
                }
                // Index gives the same number for the ldloc and stloc forms of one local, so a
                // store at i + 2 matches a load at i + 4; -1 means the instruction is not a local
                // access and never matches.
                int after = Index(code[i + 2]);
                if (after < 0 || Index(code[i + 4]) != after)
                {
                    continue;
                }

                CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                // The replacement takes over the old load's labels, so a branch that jumped to the
                // load now lands on ldarg.0 and still runs the call.
                load.labels.AddRange(code[i + 4].labels);
                code[i + 4] = load;
                // ldarg.0 pushes the InventoryGui that PerCraft takes, and the call leaves its int
                // on the stack where the load used to leave the local's value. Only the first
                // match is rewritten.
                code.Insert(i + 5, new CodeInstruction(OpCodes.Call, perCraft));
                return code;
            }

            TalentedPlugin.Log.LogError(
                "CraftBonus: the bonus block was not found in DoCrafting; a bonus craft will grant one item, as in vanilla.");
            return code;
        }

        private static int Index(CodeInstruction instruction)
        {
            OpCode op = instruction.opcode;
            if (op == OpCodes.Ldloc_0 || op == OpCodes.Stloc_0)
            {
                return 0;
            }
            if (op == OpCodes.Ldloc_1 || op == OpCodes.Stloc_1)
            {
                return 1;
            }
            if (op == OpCodes.Ldloc_2 || op == OpCodes.Stloc_2)
            {
                return 2;
            }
            if (op == OpCodes.Ldloc_3 || op == OpCodes.Stloc_3)
            {
                return 3;
            }
            if (op != OpCodes.Ldloc && op != OpCodes.Ldloc_S && op != OpCodes.Stloc && op != OpCodes.Stloc_S)
            {
                return -1;
            }
            // Long-form operands arrive either as a LocalVariableInfo, which LocalBuilder derives
            // from, or as a plain index.
            switch (instruction.operand)
            {
                case LocalVariableInfo info:
                    return info.LocalIndex;
                case int index:
                    return index;
                default:
                    return -1;
            }
        }
    }

}
