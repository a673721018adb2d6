using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// Cooking gives every food a plateau: the share of its burn time during which it keeps its
    /// full effect.
    ///
    /// A cooked food stores its plateau in its own customData under talented.cookPlateau, and
    /// eating it copies that value onto the player under the food's prefab name, where
    /// GetTotalFoodValue reads it.
    /// </summary>
    internal static class CookPlateau
    {
        private const string ItemKey = "talented.cookPlateau";
        private const string FoodKey = "talented.cookPlateau.";
        /// <summary>
        /// Stamped onto a station's ZDO when the local player cooks there, under their session id.
        /// </summary>
        private const string ZdoKey = FoodKey + "by.";
        /// <summary>
        /// The ceiling keeps 1 - plateau at 0.05 or more, so the division in Totals never divides
        /// by zero.
        /// </summary>
        private const float Ceiling = 0.95f;

        /// <summary>
        /// CookingStation.SpawnItem is the only place that knows which station a spawned food
        /// came from, so it publishes both here for StampSpawned to read.
        /// </summary>
        private static CookingStation s_station;

        /// <summary>
        /// Set while a craft runs at a cooking station, with the plateau of the local player's
        /// cooking skill, so everything else Inventory.AddItem can make is unaffected.
        /// </summary>
        private static bool s_crafting;
        /// <summary>
        /// Meaningful only while s_crafting is set.
        /// </summary>
        private static float s_craftPlateau;

        /// <summary>
        /// The plateau of an item being added, so the stack it would join can be judged.
        /// </summary>
        private static bool s_arriving;
        /// <summary>
        /// Read by MayStack only while s_arriving is set. EndArrival clears the flag but leaves
        /// this value.
        /// </summary>
        private static float s_arrivingPlateau;

        private static bool Logging
        {
            // Read on every call, so a changed setting applies at once.
            get { return TalentedPlugin.Settings.LogCooking.Value; }
        }

        private static void Log(string line)
        {
            TalentedPlugin.Log.LogInfo("cook: " + line);
        }

        /// <summary>
        /// How long a portion keeps feeding, in minutes: the burn time over the food rate.
        /// </summary>
        internal static float Minutes(float ticks)
        {
            // A rate of zero or less counts as 1 to avoid dividing by zero. For example, 3600
            // ticks at rate 1 is 60 minutes.
            float rate = Game.m_foodRate;
            return ticks / (rate > 0f ? rate : 1f) / 60f;
        }

        internal static string Percent(float plateau)
        {
            // Uses the current culture and only feeds log lines. For example, 0.456 gives "45.6%".
            return (plateau * 100f).ToString("0.#") + "%";
        }

        internal static string Name(ItemDrop.ItemData.SharedData shared)
        {
            // Falls back to the raw name token when localization is not ready or yields nothing.
            string localized = Localization.instance != null ? Localization.instance.Localize(shared.m_name): null;
            return string.IsNullOrEmpty(localized) ? shared.m_name : localized;
        }

        /// <summary>
        /// PlateauPercent x skill factor, within [0, 0.95]. Returns 0 while CookingEnabled is off.
        /// </summary>
        internal static float Plateau(float skillFactor)
        {
            if (!TalentedPlugin.Settings.CookingEnabled.Value)
            {
                return 0f;
            }
            float percent = TalentedPlugin.Settings.CookPlateauPercent.Value;
            // For example, a skill factor of 0.5 at 60 percent gives 0.3. A factor of 1 at 100
            // percent is clamped to 0.95.
            return Mathf.Clamp(skillFactor * percent / 100f, 0f, Ceiling);
        }

        /// <summary>
        /// The foods this change is for: a burn time, and at least one of the three values that
        /// decay over that time.
        /// </summary>
        private static bool IsFood(ItemDrop.ItemData item)
        {
            // Only items that pass this are ever stamped, blended or refused a stack.
            var shared = item == null ? null : item.m_shared;
            return shared != null
                && shared.m_foodBurnTime > 0f
                && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
        }

        private static void Write(ItemDrop.ItemData item, float plateau)
        {
            // The "R" format with the invariant culture parses back to the same float on any
            // locale. This overwrites any earlier value.
            item.m_customData[ItemKey] = plateau.ToString("R", Invariant);
        }

        /// <returns>False when the item carries no readable plateau, which then reads as fresh.</returns>
        internal static bool TryRead(ItemDrop.ItemData item, out float plateau)
        {
            plateau = 0f;
            if (item == null)
            {
                return false;
            }
            if (!TalentedPlugin.Settings.CookingEnabled.Value)
            {
                // A meal stamped earlier is read as fresh while cooking is off, matching Plateau's
                // factor of 0, so the effect comes back when the setting does.
                return false;
            }
            string value;
            if (!item.m_customData.TryGetValue(ItemKey, out value))
            {
                return false;
            }
            float parsed;
            if (!float.TryParse(value, NumberStyles.Float, Invariant, out parsed))
            {
                return false;
            }
            // Clamped so a stored value out of range still reads within [0, 0.95].
            plateau = Mathf.Clamp(parsed, 0f, Ceiling);
            return true;
        }

        // ---- merging -------------------------------------------------

        /// <summary>
        /// The plateau of each partial stack of the same food is averaged with the arriving one,
        /// weighted by how many items each side brings.
        /// </summary>
        private static void BlendCandidates(Inventory inventory, ItemDrop.ItemData sample,
            int arriving, float incoming)
        {
            // Non-stackable foods and empty arrivals leave every stack as it is. So does cooking
            // switched off, when every plateau reads 0, so the stored ones come back with it.
            if (inventory == null || !IsFood(sample) || sample.m_shared.m_maxStackSize <= 1 || arriving <= 0
                || !TalentedPlugin.Settings.CookingEnabled.Value)
            {
                return;
            }
            // With stacking off, differing plateaus are kept apart by MayStack and NextStack, so
            // nothing is blended here.
            if (!TalentedPlugin.Settings.CookStackFoods.Value)
            {
                return;
            }
            // The matching partial stacks are filled in order, as the game fills them, and each
            // is blended with the share it takes.
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
            {
                if (held.m_shared.m_name == sample.m_shared.m_name
                    && held.m_quality == sample.m_quality
                    && held.m_worldLevel == sample.m_worldLevel
                    && held.m_stack < held.m_shared.m_maxStackSize)
                {
                    // Capped by the room left. For example, holding 7 of 10 with 5 arriving gives
                    // 3.
                    int moved = Mathf.Min(arriving, held.m_shared.m_maxStackSize - held.m_stack);
                    if (moved <= 0)
                    {
                        continue;
                    }
                    arriving -= moved;
                    float heldPlateau;
                    bool stamped = TryRead(held, out heldPlateau);
                    if (!stamped)
                    {
                        heldPlateau = 0f;
                    }
                    // For example, 6 held at 0.5 plus 3 moved at 0.2 gives (3 + 0.6) / 9 = 0.4.
                    // The divisor is positive because moved > 0.
                    float blended = (heldPlateau * held.m_stack + incoming * moved) / (held.m_stack + moved);
                    Write(held, blended);
                    // Logs only a first stamp or a real change.
                    if (Logging && (!stamped || !Mathf.Approximately(heldPlateau, blended)))
                    {
                        Log($"{Name(held.m_shared)} x{held.m_stack} + {moved} merge, "
                            + Percent(heldPlateau) + " + " + Percent(incoming) + " -> " + Percent(blended));
                    }
                }
            }
        }

        // ---- the cooking station -------------------------------------

        internal static void BeginSpawn(CookingStation station, int slot)
        {
            // Cleared by EndSpawn from the SpawnItem finalizer. Until then, every OnCreateNew is
            // treated as this station's output.
            s_station = station;
            s_slot = slot;
        }

        internal static void EndSpawn()
        {
            s_station = null;
            s_slot = -1;
        }

        /// <summary>
        /// Records the local player's plateau on the station when they put something on it. What
        /// comes off is checked for food where it is stamped.
        /// </summary>
        internal static void RecordCook(CookingStation station, Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            // Only the local player's own cooking is recorded. Other clients record their own.
            if (station == null || player == null || player != Player.m_localPlayer)
            {
                return;
            }
            ZNetView view = station.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            // The station's ZDO is claimed before this client writes to it.
            view.ClaimOwnership();
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            float plateau = Plateau(player.GetSkillFactor(Skills.SkillType.Cooking));
            // There is one value per session id, not per slot. A second food put on by the same
            // player overwrites the plateau recorded for the first.
            zdo.Set(ZdoKey + ZDOMan.GetSessionID().ToString(), plateau);
            if (Logging)
            {
                Log(Name(item.m_shared) + " on, Cooking "
                    + player.GetSkillLevel(Skills.SkillType.Cooking).ToString("0.#")
                    + ", plateau " + Percent(plateau));
            }
        }

        /// <summary>
        /// Stamps a food spawned by a cooking station with the plateau recorded for the cook of
        /// its slot, or with the local player's own when the slot names nobody.
        /// </summary>
        internal static void StampSpawned(ItemDrop item)
        {
            var player = Player.m_localPlayer;
            // Outside a SpawnItem call s_station is null, so foods created anywhere else are never
            // stamped here.
            if (s_station == null || player == null || item == null || !IsFood(item.m_itemData))
            {
                return;
            }
            var view = s_station.GetComponent<ZNetView>();
            var zdo = view == null ? null : view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // The cook the station keeps for this slot; 0 when none is recorded. A slot with no
            // cook falls back to the local player's own plateau.
            long cook = zdo.GetLong(ZDOVars.s_playerID + s_slot, 0L);
            float plateau = cook == 0L
                ? Plateau(player.GetSkillFactor(Skills.SkillType.Cooking))
                : zdo.GetFloat(ZdoKey + cook.ToString(), -1f);
            // A known cook without a record leaves the meal unstamped, so it reads as fresh.
            if (plateau < 0f)
            {
                if (Logging)
                {
                    Log($"{Name(item.m_itemData.m_shared)} off, no record for {cook}");
                }
                return;
            }
            Write(item.m_itemData, plateau);
            if (Logging)
            {
                Log(Name(item.m_itemData.m_shared) + " off, plateau " + Percent(plateau));
            }
        }

        // ---- things not cooked where they stand ----------------------

        internal static void BeginArrival(float plateau)
        {
            s_arriving = true;
            s_arrivingPlateau = plateau;
        }

        internal static void EndArrival()
        {
            s_arriving = false;
        }

        /// <summary>Unless CookStackFoods is on, foods only stack with the same plateau.</summary>
        internal static bool MayStack(ItemDrop.ItemData held)
        {
            // With stacking on, plateaus are blended in BlendCandidates instead. Outside an
            // arrival, nothing is restricted.
            if (TalentedPlugin.Settings.CookStackFoods.Value || !s_arriving || !IsFood(held))
            {
                return true;
            }
            float read;
            if (!TryRead(held, out read))
            {
                read = 0f;
            }
            // The 0.001 tolerance absorbs float rounding from blending. For example, 0.3 and
            // 0.3004 count as equal.
            return Mathf.Abs(read - s_arrivingPlateau) < 0.001f;
        }

        /// <summary>
        /// FindFreeStackItem stops at the first partial stack. When that one refuses the arriving
        /// plateau, another acceptable partial stack is offered instead; none means a new stack.
        /// </summary>
        internal static ItemDrop.ItemData NextStack(Inventory inventory, string name, int quality,
            float worldLevel, ItemDrop.ItemData found)
        {
            if (found == null || inventory == null || MayStack(found))
            {
                return found;
            }
            foreach (ItemDrop.ItemData slot in inventory.GetAllItems())
            {
                // Uses the same match as BlendCandidates: name, quality, world level and room
                // left.
                if (ReferenceEquals(slot, found) || slot.m_shared.m_name != name
                    || slot.m_quality != quality || slot.m_worldLevel != worldLevel
                    || slot.m_stack >= slot.m_shared.m_maxStackSize || !MayStack(slot))
                {
                    continue;
                }
                return slot;
            }
            if (Logging)
            {
                float read;
                TryRead(found, out read);
                Log(Name(found.m_shared) + " new stack, " + Percent(s_arrivingPlateau)
                    + " joins none of the " + Percent(read) + " already held");
            }
            return null;
        }

        /// <summary>
        /// An item dropped onto an occupied slot of the same food: refused when the plateaus differ
        /// and CookStackFoods is off, otherwise the held stack takes the blended plateau.
        /// </summary>
        internal static bool MayMerge(Inventory inventory, ItemDrop.ItemData item, int amount, int x, int y)
        {
            // Returning true lets the original AddItem run unchanged.
            if (inventory == null || !IsFood(item) || item.m_shared.m_maxStackSize <= 1)
            {
                return true;
            }
            ItemDrop.ItemData held = inventory.GetItemAt(x, y);
            // A drop onto its own slot, or onto another kind of item, is left to the game.
            if (held == null || ReferenceEquals(held, item) || !held.IsSameType(item))
            {
                return true;
            }
            // Limited by room, the requested amount and the item's own stack. For example, holding
            // 8 of 10 with amount 5 and a stack of 3 gives 2.
            int moved = Mathf.Min(held.m_shared.m_maxStackSize - held.m_stack, Mathf.Min(amount, item.m_stack));
            if (moved <= 0)
            {
                return true;
            }
            float heldPlateau;
            if (!TryRead(held, out heldPlateau))
            {
                heldPlateau = 0f;
            }
            float incoming;
            if (!TryRead(item, out incoming))
            {
                incoming = 0f;
            }
            // Equal plateaus need neither a refusal nor a blend.
            if (Mathf.Abs(heldPlateau - incoming) < 0.001f)
            {
                return true;
            }
            if (!TalentedPlugin.Settings.CookStackFoods.Value)
            {
                if (Logging)
                {
                    Log(Name(held.m_shared) + " drop refused, " + Percent(heldPlateau) + " + " + Percent(incoming));
                }
                return false;
            }
            // Weighted by what actually moves, so a partial drop counts only its moved share.
            float blended = (heldPlateau * held.m_stack + incoming * moved) / (held.m_stack + moved);
            Write(held, blended);
            if (Logging)
            {
                Log($"{Name(held.m_shared)} x{held.m_stack} + {moved} dropped, "
                    + Percent(heldPlateau) + " + " + Percent(incoming) + " -> " + Percent(blended));
            }
            return true;
        }

        // ---- crafting ------------------------------------------------

        internal static void BeginCrafting()
        {
            // Reset first, so a craft away from a cooking station never reuses the previous
            // plateau.
            s_crafting = false;
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // Only a station whose skill is Cooking gives a crafted food a plateau.
            var station = player.GetCurrentCraftingStation();
            if (station == null || station.m_craftingSkill != Skills.SkillType.Cooking)
            {
                return;
            }
            s_crafting = true;
            // The skill factor is taken once, when the craft starts.
            s_craftPlateau = Plateau(player.GetSkillFactor(Skills.SkillType.Cooking));
        }

        internal static void EndCrafting()
        {
            s_crafting = false;
        }

        internal static void BeforeCraftedAdded(Inventory inventory, string name, int arriving)
        {
            if (!s_crafting || ObjectDB.instance == null)
            {
                return;
            }
            // The string overload only has a prefab name, so the item's shared data comes from
            // ObjectDB.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return;
            }
            // Must precede the add, so FindFreeStackItem's postfix sees the craft plateau. The
            // finalizer ends it.
            BeginArrival(s_craftPlateau);
            BlendCandidates(inventory, drop.m_itemData, arriving, s_craftPlateau);
        }

        internal static void AfterCraftedAdded(Inventory inventory, ItemDrop.ItemData item)
        {
            // A null result fails IsFood. An already stamped item keeps its value.
            if (!s_crafting || !IsFood(item) || TryRead(item, out _))
            {
                return;
            }
            Write(item, s_craftPlateau);
            // Logs only when the result actually sits in this inventory.
            if (Logging && inventory != null && inventory.GetAllItems().Contains(item))
            {
                Log($"{Name(item.m_shared)} x{item.m_stack} crafted, plateau " + Percent(s_craftPlateau));
            }
        }

        /// <summary>
        /// Before the AddItem(ItemDrop.ItemData ...) overloads: a crafted food gets the craft's
        /// plateau, anything else blends its plateau across the stacks already held.
        /// </summary>
        internal static void BeforeAdded(Inventory inventory, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }
            // While crafting, the food is stamped without an arrival or a blend, so MayStack does
            // not restrict its stacking.
            if (s_crafting)
            {
                if (IsFood(item) && !TryRead(item, out _))
                {
                    Write(item, s_craftPlateau);
                }
                return;
            }
            float plateau;
            if (!TryRead(item, out plateau))
            {
                plateau = 0f;
            }
            BeginArrival(plateau);
            // Blends with the item's whole stack as the arriving count.
            BlendCandidates(inventory, item, item.m_stack, plateau);
        }

        /// <summary>
        /// The eaten food's plateau is remembered on the player under its drop prefab's name.
        /// </summary>
        internal static void BeforeEaten(Player player, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return;
            }
            float plateau;
            if (!TryRead(item, out plateau))
            {
                plateau = 0f;
            }
            // Stored under the drop prefab's name, and Totals looks it up by food.m_name, so the
            // two must match. Eating the same food again overwrites this value.
            player.m_customData[FoodKey + item.m_dropPrefab.name] = plateau.ToString("R", Invariant);
            // Cleared so the new portion's plateau end is logged afresh.
            s_inPlateau.Remove(item.m_dropPrefab.name);
        }

        internal static void OnEaten(Player player, ItemDrop.ItemData item, bool eaten)
        {
            if (!Logging || !eaten || item == null)
            {
                return;
            }
            float duration = item.m_shared.m_foodBurnTime;
            float plateau = Stored(player, item.m_dropPrefab.name);
            Log("ate " + Name(item.m_shared) + ", plateau " + Percent(plateau)
                + ", " + Minutes(duration * plateau).ToString("0.#") + " of "
                + Minutes(duration).ToString("0.#") + " min");
        }

        /// <summary>
        /// The stored plateau of an eaten food by its name.
        /// </summary>
        internal static float Stored(Player player, string name)
        {
            string value;
            // With cooking off every plateau reads as 0, so Totals keeps the game's own values.
            if (name == null || !TalentedPlugin.Settings.CookingEnabled.Value
                || !player.m_customData.TryGetValue(FoodKey + name, out value))
            {
                return 0f;
            }
            float parsed;
            return float.TryParse(value, NumberStyles.Float, Invariant, out parsed)
                ? Mathf.Clamp(parsed, 0f, Ceiling)
                : 0f;
        }

        /// <summary>
        /// GetTotalFoodValue with eaten foods scaled by their own plateau: full value while the
        /// remaining share is within the plateau, then a curve down to empty. The totals are only
        /// replaced when at least one food has a plateau.
        /// </summary>
        internal static void Totals(Player player, ref float totalHp, ref float totalStamina, ref float totalEitr)
        {
            List<Player.Food> foods = player.GetFoods();
            bool touched = false;
            // The totals are rebuilt from the base values. Foods without a plateau add their
            // values unchanged.
            float hp = player.m_baseHP;
            float stamina = player.m_baseStamina;
            float eitr = 0f;

            foreach (Player.Food food in foods)
            {
                ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
                float plateau = Stored(player, food.m_name);
                if (plateau > 0f)
                {
                    touched = true;
                    // The share of burn time left: 1 when fresh, 0 when empty.
                    float decay = Mathf.Clamp01(food.m_time / shared.m_foodBurnTime);
                    // With plateau 0.4, the food stays full while 0.6 or more remains. At 0.3 left
                    // it gives (0.3 / 0.6)^0.3 ≈ 0.81.
                    float factor = decay >= 1f - plateau ? 1f
                        : Mathf.Pow(decay / (1f - plateau), 0.3f);

                    // These are written onto the player's Food entries themselves, not only into
                    // the totals.
                    food.m_health = shared.m_food * factor;
                    food.m_stamina = shared.m_foodStamina * factor;
                    food.m_eitr = shared.m_foodEitr * factor;

                    if (Logging)
                    {
                        NotePlateau(food, decay >= 1f - plateau);
                    }
                }

                hp += food.m_health;
                stamina += food.m_stamina;
                eitr += food.m_eitr;
            }

            // Runs even when no food has a plateau, so records of expired foods are still dropped.
            Prune(player, foods);

            if (!touched)
            {
                return;
            }

            totalHp = hp;
            totalStamina = stamina;
            totalEitr = eitr;
        }

        private static void NotePlateau(Player.Food food, bool inside)
        {
            bool was;
            bool seen = s_inPlateau.TryGetValue(food.m_name, out was);
            // Logs only changes of state. The first sighting of a food is recorded silently.
            if (seen && was == inside)
            {
                return;
            }
            s_inPlateau[food.m_name] = inside;
            if (seen && was && !inside)
            {
                Log(Name(food.m_item.m_shared) + " plateau ended, "
                    + Minutes(food.m_time).ToString("0.#") + " min left");
            }
        }

        /// <summary>
        /// A stored plateau is dropped once no food of its name is active any more.
        /// </summary>
        private static void Prune(Player player, List<Player.Food> foods)
        {
            List<string> gone = null;
            // Keys are collected first, because removing from a dictionary while enumerating it
            // throws.
            foreach (var pair in player.m_customData)
            {
                if (pair.Key.StartsWith(FoodKey))
                {
                    string name = pair.Key.Substring(FoodKey.Length);
                    bool held = false;
                    foreach (Player.Food food in foods)
                    {
                        if (food.m_name == name)
                        {
                            held = true;
                            break;
                        }
                    }
                    if (!held)
                    {
                        if (gone == null)
                        {
                            gone = new List<string>();
                        }
                        gone.Add(pair.Key);
                    }
                }
            }
            if (gone != null)
            {
                foreach (string key in gone)
                {
                    player.m_customData.Remove(key);
                    // The log state goes with the record.
                    s_inPlateau.Remove(key.Substring(FoodKey.Length));
                }
            }
        }

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly Dictionary<string, bool> s_inPlateau = new Dictionary<string, bool>();
        /// <summary>
        /// -1 means no spawn is in progress.
        /// </summary>
        private static int s_slot = -1;
    }

    // ---- patches -------------------------------------------------------

    [HarmonyPatch(typeof(CookingStation), "CookItem")]
    internal static class CookingStationCookItemPatch
    {
        private static void Prefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item)
        {
            CookPlateau.RecordCook(__instance, user, item);
        }
    }

    [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
    internal static class CookingStationSpawnItemPatch
    {
        private static void Prefix(CookingStation __instance, int slot)
        {
            CookPlateau.BeginSpawn(__instance, slot);
        }

        /// <summary>
        /// Finalizers run even when SpawnItem throws, so the station never leaks into later item
        /// creation.
        /// </summary>
        private static void Finalizer()
        {
            CookPlateau.EndSpawn();
        }
    }

    /// <summary>
    /// OnCreateNew fires for every new item. StampSpawned acts only while a spawn is in progress.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "OnCreateNew", typeof(ItemDrop), typeof(bool))]
    internal static class ItemDropOnCreateNewPatch
    {
        private static void Postfix(ItemDrop item)
        {
            CookPlateau.StampSpawned(item);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class InventoryGuiDoCraftingPatch
    {
        private static void Prefix()
        {
            CookPlateau.BeginCrafting();
        }

        private static void Finalizer()
        {
            // Clears crafting state even when DoCrafting throws.
            CookPlateau.EndCrafting();
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem",
        typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i),
        typeof(bool), typeof(bool), typeof(bool))]
    internal static class InventoryAddCraftedPatch
    {
        private static void Prefix(Inventory __instance, string name, int stack)
        {
            CookPlateau.BeforeCraftedAdded(__instance, name, stack);
        }

        private static void Postfix(Inventory __instance, ItemDrop.ItemData __result)
        {
            CookPlateau.AfterCraftedAdded(__instance, __result);
        }

        private static void Finalizer()
        {
            // Ends the arrival begun in BeforeCraftedAdded, even if AddItem throws.
            CookPlateau.EndArrival();
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData))]
    internal static class InventoryAddItemPatch
    {
        private static void Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            CookPlateau.BeforeAdded(__instance, item);
        }

        private static void Finalizer()
        {
            CookPlateau.EndArrival();
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(Vector2i))]
    internal static class InventoryAddItemAtPatch
    {
        private static void Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            CookPlateau.BeforeAdded(__instance, item);
        }

        private static void Finalizer()
        {
            CookPlateau.EndArrival();
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem",
        typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    internal static class InventoryAddItemToSlotPatch
    {
        /// <summary>
        /// Before an item is dropped onto an occupied slot of the same food.
        /// </summary>
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
        {
            if (CookPlateau.MayMerge(__instance, item, amount, x, y))
            {
                return true;
            }
            // Skips the original, which then reports failure.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
    internal static class InventoryFindFreeStackItemPatch
    {
        private static void Postfix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
        {
            // Replaces the game's choice; null when no partial stack accepts the plateau.
            __result = CookPlateau.NextStack(__instance, name, quality, worldLevel, __result);
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    internal static class PlayerEatFoodPatch
    {
        private static void Prefix(Player __instance, ItemDrop.ItemData item)
        {
            // Runs before EatFood, so the value is stored when the food's totals are next
            // computed. A portion the game refuses leaves the active food's value alone.
            if (__instance.CanEat(item, false))
            {
                CookPlateau.BeforeEaten(__instance, item);
            }
        }

        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            CookPlateau.OnEaten(__instance, item, __result);
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class PlayerGetTotalFoodValuePatch
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            CookPlateau.Totals(__instance, ref hp, ref stamina, ref eitr);
        }
    }
}
