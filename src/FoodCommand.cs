/*
 * Adds a console command that reports, for the local player, three things: the cooking plateau
 * their current Cooking level gives, each eaten food slot's health, stamina and eitr beside the
 * figure the vanilla curve would give, and the plateau recorded on each food item they carry. Run
 * checks that a character is loaded, prints the headline, then passes the same terminal to Slots
 * and Carried. Every line goes through Write, which prints to the console when there is one and
 * always writes to the plugin log. Plateau values are read and formatted through CookPlateau.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace LorsaVel.Talented
{
    // What a food slot is worth now, and what vanilla would have given it,
    // in the log and at the console.
    internal class FoodCommand : ConsoleCommand
    {
        public override string Name => "talented_food";

        public override string Help => "Shows what each food slot is worth now, what vanilla would give it, and which food you are carrying has a cooking plateau.";

        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Write(context, "talented_food: load a character first.");
                return;
            }

            float raw = player.GetSkillLevel(Skills.SkillType.Cooking);
            // The plateau is worked out from the skill factor, not the raw level. It describes
            // food cooked from now on, not food already eaten.
            float plateau = CookPlateau.Plateau(player.GetSkillFactor(Skills.SkillType.Cooking));
            Write(context, $"talented_food: up to {TalentedPlugin.Settings.CookPlateauPercent.Value:0.#}% at Cooking "
                + $"100. You are at Cooking {raw:0.#}, so food you cook now holds "
                + $"full value for {CookPlateau.Percent(plateau)} of its life.");

            Slots(context, player);
            Carried(context, player);
        }

        private static void Slots(Terminal context, Player player)
        {
            List<Player.Food> foods = player.GetFoods();
            if (foods.Count == 0) { Write(context, "  no food eaten."); return; }

            // Totals start from the player's base health and stamina. There is no base eitr here,
            // so both eitr totals start at zero.
            float totalHp = player.m_baseHP, totalStam = player.m_baseStamina;
            float vanillaHp = player.m_baseHP, vanillaStam = player.m_baseStamina;
            float totalEitr = 0f, vanillaEitr = 0f;

            Write(context, "  -- food slots --");
            foreach (var slot in foods)
            {
                ItemDrop.ItemData.SharedData shared = slot.m_item.m_shared;
                float plateau = CookPlateau.Stored(player, slot.m_name);
                // life is the fraction of burn time still left, clamped to 0..1. Vanilla's share
                // is life raised to 0.3, so a slot with half its time left would give about
                // 0.5^0.3 ≈ 0.81 of its listed value.
                float life = Mathf.Clamp01(slot.m_time / shared.m_foodBurnTime);
                float vanillaShare = Mathf.Pow(life, 0.3f);
                // A slot is at full value during the first plateau share of its life. With a 0.25
                // plateau, life 0.8 is at or above 0.75 and qualifies, while life 0.7 does not.
                bool full = plateau > 0f && life >= 1f - plateau;

                Write(context,
                    $"  {CookPlateau.Name(shared)}   " + (plateau > 0f ? CookPlateau.Percent(plateau) + " plateau" : "no plateau")
                    + $"   {CookPlateau.Minutes(slot.m_time):0.#} of {CookPlateau.Minutes(shared.m_foodBurnTime):0.#} min left"
                    + (full ? "   AT FULL VALUE" : ""));
                Write(context,
                    $"      health {slot.m_health:0.#} (vanilla {shared.m_food * vanillaShare:0.#})"
                    + $"   stamina {slot.m_stamina:0.#} (vanilla {shared.m_foodStamina * vanillaShare:0.#})"
                    + $"   eitr {slot.m_eitr:0.#} (vanilla {shared.m_foodEitr * vanillaShare:0.#})");

                totalHp += slot.m_health; totalStam += slot.m_stamina; totalEitr += slot.m_eitr;
                vanillaHp += shared.m_food * vanillaShare;
                vanillaStam += shared.m_foodStamina * vanillaShare;
                vanillaEitr += shared.m_foodEitr * vanillaShare;
            }

            Write(context, $"  totals: {totalHp:0.#} hp / {totalStam:0.#} stamina / {totalEitr:0.#} eitr"
                + $"   (vanilla: {vanillaHp:0.#} / {vanillaStam:0.#} / {vanillaEitr:0.#})");
        }

        private static void Carried(Terminal context, Player player)
        {
            int shown = 0;
            foreach (var slot in player.GetInventory().GetAllItems())
            {
                ItemDrop.ItemData.SharedData shared = slot.m_shared;
                // Items with no burn time, or with no health, stamina or eitr, are not food and
                // are skipped.
                if (shared.m_foodBurnTime <= 0f) continue;
                if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f) continue;

                // The heading is printed only before the first food item, so nothing is printed
                // when none is carried.
                if (shown == 0) Write(context, "  -- food you are carrying --");
                shown++;

                float plateau;
                // An item with no recorded plateau is passed on as null, and Details then explains
                // why it has none.
                bool recorded = CookPlateau.TryRead(slot, out plateau);
                Write(context, $"  {slot.m_stack}x {CookPlateau.Name(shared)}   "
                    + Details(recorded ? plateau : (float?)null));
            }
        }

        private static string Details(float? plateau)
        {
            if (plateau == null)
                return "no plateau - cooked before the mod, by someone else, or found in the world";

            return $"{CookPlateau.Percent(plateau.Value)} plateau";
        }

        private static void Write(Terminal context, string line)
        {
            // context can be null, for example when the command runs with no terminal. The line
            // then goes only to the log.
            context?.AddString(line);
            TalentedPlugin.Log.LogInfo(line);
        }
    }
}
