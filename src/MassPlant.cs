/*
 * Lets the local player plant a pattern of extra plants around the one they place. It offers a
 * shape choice on the mouse wheel and shows one extra placement ghost per additional cell. It then
 * places, and charges for, the extra plants after the game's own placement. The UpdatePlacement
 * prefix reads input and keeps the rotation. During that update, the PlacePiece postfix records
 * the placed piece with the current cell list, and the UpdatePlacementGhost postfix lays out and
 * draws the cells. The UpdatePlacement postfix then corrects the rotation and plants the extras.
 * All state is static and shared. The flags s_planting and s_borrowing stop the reentrant
 * PlacePiece and SetupPlacementGhost calls made from here from being recorded or destroying the
 * extra ghosts.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// Planting a pattern of extra plants around the one placed, shown as extra ghosts
    /// while placing and paid for with resources, stamina and farming skill per plant.
    /// </summary>
    internal static class MassPlant
    {
        /// <summary>
        /// Set by NotePlaced and taken and cleared by PlantExtras, so a non-null value means a
        /// piece was placed during the current placement update.
        /// </summary>
        static Piece s_justPlaced;
        /// <summary>
        /// Holds the same list object as s_cells at the moment of placing, so it survives Hide or
        /// DestroyGhosts nulling s_cells afterwards.
        /// </summary>
        static List<PlantCell> s_plan;
        static Quaternion s_planRotation;
        /// <summary>
        /// True only while PlantExtras calls PlacePiece, so those placements are not recorded as
        /// new ones and no ghosts are drawn or destroyed meanwhile.
        /// </summary>
        static bool s_planting;
        internal static bool Planting { get { return s_planting; } }

        /// <summary>
        /// Bound once by reflection to the player's private method, which gives the stamina cost of
        /// one placement.
        /// </summary>
        static readonly System.Func<Player, float> s_buildStamina =
            AccessTools.MethodDelegate<System.Func<Player, float>>(
                AccessTools.Method(typeof(Player), "GetBuildStamina"));

        /// <summary>
        /// The player's count of removals still owed. RaiseFarming pays it off before any skill is
        /// raised.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, int> s_buildRemoveDebt =
            AccessTools.FieldRefAccess<Player, int>("m_buildRemoveDebt");
        static readonly AccessTools.FieldRef<Player, int> s_placeRotation =
            AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        /// <summary>
        /// Used only by BorrowGhost, which calls the game's own ghost setup to get a copy of the
        /// held piece.
        /// </summary>
        static readonly System.Action<Player> s_setupGhost =
            AccessTools.MethodDelegate<System.Action<Player>>(
                AccessTools.Method(typeof(Player), "SetupPlacementGhost"));
        static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        static readonly AccessTools.FieldRef<Player, string> s_ghostLast =
            AccessTools.FieldRefAccess<Player, string>("m_placementGhostLast");
        static readonly AccessTools.FieldRef<Player, int> s_manualSnapPoint =
            AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");

        /// <summary>
        /// Read by PlacementGhostSetupPatch so that the ghost setup BorrowGhost triggers does not
        /// destroy the list being filled.
        /// </summary>
        internal static bool Borrowing { get { return s_borrowing; } }
        static bool s_borrowing;

        internal static float BuildStamina(Player player) { return s_buildStamina(player); }

        /// <summary>
        /// Multiplier applied to each rotation step while snapped, so one step of 1 becomes 4.
        /// </summary>
        const int QuarterTurn = 4;

        /// <summary>
        /// Stamina for each extra plant as a percentage of one build. For example, a build cost of
        /// 10 with the setting at 50 gives 5.
        /// </summary>
        internal static float ExtraStamina(Player player)
        {
            return s_buildStamina(player) * TalentedPlugin.Settings.PlantExtraStamina.Value / 100f;
        }

        /// <summary>
        /// One extra ghost per cell after the first. s_ghostSource is the name of the held ghost
        /// they were copied from and decides whether they can be reused.
        /// </summary>
        static readonly List<GameObject> s_ghosts = new List<GameObject>();
        static string s_ghostSource;
        /// <summary>
        /// Accumulates wheel movement across frames until it passes the player's scroll threshold.
        /// </summary>
        static float s_scroll;
        static PlantShape s_shape = PlantShape.Single;
        /// <summary>
        /// Latest layout, where index 0 is the held ghost's own cell. It is null when nothing is
        /// shown, so a placement at that time records no plan.
        /// </summary>
        static List<PlantCell> s_cells;

        static Plant Selected(GameObject ghost)
        {
            // A missing or inactive ghost, or one that is not a plant, gives null, which turns off
            // all pattern handling.
            return ghost != null && ghost.activeSelf ? ghost.GetComponent<Plant>() : null;
        }

        static float FarmingLevel(Player player)
        {
            return player.GetSkillLevel(Skills.SkillType.Farming);
        }

        /// <summary>
        /// Reads the pattern remembered for the shapes on offer at this farming level and,
        /// while the cycle modifier is held, lets the mouse wheel switch between them.
        /// </summary>
        internal static void TakeInput(Player player, GameObject ghost)
        {
            if (Selected(ghost) == null)
            {
                return;
            }

            List<PlantShape> choices = PlantShape.Available(FarmingLevel(player));
            // Re-read on every call, so the shape follows whatever is remembered for this player
            // and level even without wheel input.
            s_shape = PlantShape.Remembered(player, choices);

            // The wheel only switches shapes while the modifier is held and there are at least two
            // choices.
            if (!TalentedPlugin.Settings.CycleShapeModifier.Value.IsPressed() || choices.Count < 2)
            {
                return;
            }

            s_scroll += ZInput.GetMouseScrollWheel();
            // A step of plus or minus 1 is taken once the accumulated scroll passes the threshold.
            // The total is then reset, so each crossing moves exactly one shape.
            int step = s_scroll > player.m_scrollAmountThreshold ? 1
                : s_scroll < -player.m_scrollAmountThreshold ? -1 : 0;
            if (step == 0)
            {
                return;
            }
            s_scroll = 0;

            // A shape not among the choices counts as position 0.
            int at = choices.IndexOf(s_shape);
            if (at < 0)
            {
                at = 0;
            }
            // Adding the count before the modulo wraps backwards. For example, with 3 choices at 0
            // and a step of -1, (0 - 1 + 3) % 3 = 2, the last shape.
            s_shape = choices[(at + step + choices.Count) % choices.Count];
            PlantShape.Remember(player, s_shape);
        }

        /// <summary>
        /// Lays out the pattern's cells, moves the held ghost onto the first cell and shows
        /// an extra ghost on each of the others, marking the cells that cannot be planted.
        /// </summary>
        internal static void UpdateGhosts(Player player, GameObject ghost, ref Player.PlacementStatus status)
        {
            Plant selected = Selected(ghost);
            if (selected == null)
            {
                Hide();
                return;
            }

            // Snapping needs the feature enabled, the AltPlace button released and farming at
            // least the configured level.
            bool snapping = TalentedPlugin.Settings.PlantingEnabled.Value
                && !ZInput.GetButton("AltPlace")
                && FarmingLevel(player) >= TalentedPlugin.Settings.PlantSnapStartsAt.Value;

            // A single plant without snapping needs neither extra ghosts nor a layout.
            if (s_shape.IsSingle && !snapping)
            {
                Hide();
                s_cells = null;
                return;
            }

            // Ghosts are made ready before the layout, with the count taken from the shape rather
            // than from the cells built.
            EnsureGhosts(player, ghost, s_shape.Cells);
            s_cells = PlantGrid.Build(player, selected, ghost.transform.position,
                ghost.transform.rotation, s_shape, snapping);

            // The held ghost itself is moved onto the first cell, which may be a snapped position.
            ghost.transform.position = s_cells[0].Pos;
            if (!s_cells[0].Plantable)
            {
                // Only a Valid status is overridden, so a failure the game already set is kept.
                if (status == Player.PlacementStatus.Valid)
                {
                    status = s_cells[0].Status;
                }
                ghost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(true);
            }

            // Bounded by both lists, since borrowing may have produced fewer ghosts than cells.
            for (int i = 0; i < s_ghosts.Count && i + 1 < s_cells.Count; i++)
            {
                GameObject extra = s_ghosts[i];
                if (extra == null)
                {
                    // A destroyed ghost is skipped here. EnsureGhosts rebuilds the set on its next
                    // call.
                    continue;
                }
                PlantCell cell = s_cells[i + 1];
                extra.transform.position = cell.Pos;
                extra.transform.rotation = ghost.transform.rotation;
                extra.SetActive(true);
                extra.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(!cell.Plantable);
            }
        }

        /// <summary>
        /// Records the piece just placed, together with the cells shown at that moment and
        /// its rotation, so the extra plants can follow once placing is done.
        /// </summary>
        internal static void NotePlaced(Piece piece, Quaternion rotation)
        {
            // Ignores the extra plants PlantExtras places itself, so they do not overwrite the
            // recorded plan.
            if (s_planting)
            {
                return;
            }
            s_justPlaced = piece;
            s_plan = s_cells;
            s_planRotation = rotation;
        }

        static void Trace(string reason)
        {
            if (TalentedPlugin.Settings.LogPlanting.Value)
            {
                TalentedPlugin.Log.LogInfo("no patch: " + reason);
            }
        }

        internal static void PlantExtras(Player player, PieceTable table, GameObject ghost)
        {
            // Taken and cleared before any check, so a recorded placement is acted on at most
            // once.
            Piece piece = s_justPlaced;
            List<PlantCell> plan = s_plan;
            Quaternion rotation = s_planRotation;
            s_justPlaced = null;
            s_plan = null;
            if (piece == null)
            {
                return;
            }
            if (piece.GetComponent<Plant>() == null)
            {
                Trace("placed " + piece.gameObject.name + ", which is not a plant");
                return;
            }
            if (plan == null)
            {
                Trace("no cell list at the moment of placing");
                return;
            }
            if (plan.Count < 2)
            {
                Trace("shape is " + s_shape + ", so there is nothing to add");
                return;
            }
            // With placement cost disabled, extras are placed without resources, stamina or skill
            // gain.
            bool free = player.PlacementCostDisabled;
            int planted = 0;

            s_planting = true;
            try
            {
                // Starts at 1 because the first cell is the plant the game itself just placed.
                for (int i = 1; i < plan.Count; i++)
                {
                    if (!plan[i].Plantable)
                    {
                        continue;
                    }
                    // Runs with s_planting set, so NotePlaced, DrawGhosts and the ghost setup
                    // patch all ignore this call.
                    player.PlacePiece(piece, plan[i].Pos, rotation, false, false);
                    planted++;

                    if (!free)
                    {
                        // Resources, stamina and skill are charged per extra plant actually
                        // placed, after placing it.
                        player.ConsumeResources(piece.m_resources, 0);
                        player.UseStamina(ExtraStamina(player));
                        RaiseFarming(player, table);
                    }
                }
            }
            finally
            {
                // The flag is reset even if a placement throws, so later placements are still
                // recorded.
                s_planting = false;
            }

            if (!TalentedPlugin.Settings.LogPlanting.Value)
            {
                return;
            }
            StringBuilder verdicts = new StringBuilder();
            for (int i = 0; i < plan.Count; i++)
            {
                // The first verdict is marked as the game's own placement.
                verdicts.Append(i == 0 ? "[vanilla " : " [").Append(plan[i].Status).Append(']');
            }
            TalentedPlugin.Log.LogInfo("planted " + piece.gameObject.name
                + " as " + s_shape + ": " + (planted + 1) + " of " + plan.Count + " cells, "
                + (free ? "free" : BuildStamina(player).ToString("0.0") + " then "
                    + ExtraStamina(player).ToString("0.0") + " stamina each")
                + ", farming " + FarmingLevel(player).ToString("0.0")
                + ", ring of " + PlantShape.Available(FarmingLevel(player)).Count + " - "
                + verdicts);
        }

        /// <summary>Raises the skill of the piece table, first paying off any debt left by
        /// removed pieces.</summary>
        private static void RaiseFarming(Player player, PieceTable table)
        {
            if (table == null || table.m_skill == Skills.SkillType.None)
            {
                return;
            }
            // Each extra plant pays off one owed removal instead of raising skill. For example,
            // with a debt of 2 and three extras, only the third raises the skill.
            if (s_buildRemoveDebt(player) > 0)
            {
                s_buildRemoveDebt(player)--;
                return;
            }
            player.RaiseSkill(table.m_skill);
        }

        /// <summary>
        /// Makes sure there is one extra ghost of the held piece for every cell but the first,
        /// rebuilding them when the count or the piece changes or one was destroyed.
        /// </summary>
        static void EnsureGhosts(Player player, GameObject source, int cells)
        {
            // A shape of 0 or 1 cells needs no extra ghosts.
            int extra = Mathf.Max(0, cells - 1);

            // The existing ghosts are kept when their count and source match and none has been
            // destroyed.
            if (s_ghosts.Count == extra && s_ghostSource == source.name)
            {
                bool kept = true;
                foreach (GameObject ghost in s_ghosts)
                {
                    // Unity's null comparison is also true for destroyed objects.
                    kept = kept && ghost != null;
                }
                if (kept)
                {
                    return;
                }
            }

            // Otherwise everything is thrown away and rebuilt for the current piece.
            DestroyGhosts();
            s_ghostSource = source.name;
            for (int i = 0; i < extra; i++)
            {
                GameObject ghost = BorrowGhost(player);
                if (ghost == null)
                {
                    // Stops if the game's setup produced no ghost, leaving fewer ghosts than
                    // cells.
                    break;
                }
                s_ghosts.Add(ghost);
            }
        }

        static GameObject BorrowGhost(Player player)
        {
            // Saves the four player fields the game's ghost setup can change, so the held ghost
            // and its placement state come back unchanged.
            GameObject held = s_ghost(player);
            string heldName = s_ghostLast(player);
            int snap = s_manualSnapPoint(player);
            int rotation = s_placeRotation(player);

            s_borrowing = true;
            try
            {
                // With the field cleared, the ghost the setup leaves in it is the new copy to
                // return. The finally block then puts the held ghost back.
                s_ghost(player) = null;
                s_setupGhost(player);
                return s_ghost(player);
            }
            finally
            {
                s_ghost(player) = held;
                s_ghostLast(player) = heldName;
                s_manualSnapPoint(player) = snap;
                s_placeRotation(player) = rotation;
                s_borrowing = false;
            }
        }

        /// <summary>
        /// Only deactivates the ghosts, keeping them for reuse while the same piece is held.
        /// </summary>
        static void Hide()
        {
            foreach (GameObject ghost in s_ghosts)
            {
                if (ghost != null && ghost.activeSelf)
                {
                    ghost.SetActive(false);
                }
            }
            s_cells = null;
        }

        /// <summary>
        /// Also reached from the ghost setup patch whenever the game sets up a ghost of its own.
        /// </summary>
        internal static void DestroyGhosts()
        {
            foreach (GameObject ghost in s_ghosts)
            {
                if (ghost != null)
                {
                    Object.Destroy(ghost);
                }
            }
            s_ghosts.Clear();
            s_ghostSource = null;
            s_cells = null;
        }

        /// <summary>
        /// Takes the pattern input for the local player and remembers the placing rotation
        /// from before the game's own update.
        /// </summary>
        /// <returns>The rotation before the update, or int.MinValue when no plant is held.</returns>
        internal static int BeforePlacement(Player player, bool takeInput, GameObject ghost)
        {
            // Only the local player with input enabled takes part. int.MinValue marks that no
            // rotation was kept.
            if (player != Player.m_localPlayer || !takeInput)
            {
                return int.MinValue;
            }
            TakeInput(player, ghost);
            return Selected(ghost) == null ? int.MinValue : s_placeRotation(player);
        }

        internal static void AfterPlacement(Player player, PieceTable table, GameObject ghost, int keptRotation)
        {
            if (player != Player.m_localPlayer)
            {
                return;
            }

            // NotePlaced runs after PlacePiece, so the flag tells us whether anything was placed.
            bool placedNow = s_justPlaced != null;

            // The rotation is only adjusted when a plant was held before the update and nothing
            // was placed during it.
            if (keptRotation != int.MinValue && !placedNow)
            {
                if (TalentedPlugin.Settings.CycleShapeModifier.Value.IsPressed())
                {
                    // The wheel switched the pattern, so the rotation it caused is undone.
                    s_placeRotation(player) = keptRotation;
                }
                else if (s_cells != null && PlantGrid.Snapped)
                {
                    // While snapped to the grid, each rotation step turns a quarter.
                    int move = s_placeRotation(player) - keptRotation;
                    // For example, a kept rotation of 2 that the update moved to 3 becomes 2 + 1 ×
                    // 4 = 6.
                    if (move != 0)
                    {
                        s_placeRotation(player) = keptRotation + move * QuarterTurn;
                    }
                }
            }

            // Keep the rotation the pattern was placed with.
            bool restoreRotation = placedNow && keptRotation != int.MinValue && !s_shape.IsSingle;
            // Called on every update for the local player, and it returns at once when nothing was
            // placed.
            PlantExtras(player, table, ghost);
            // Undoes any rotation change made during the update in which a multi-cell pattern was
            // placed.
            if (restoreRotation)
            {
                s_placeRotation(player) = keptRotation;
            }
        }

        internal static void DrawGhosts(Player player, GameObject ghost, ref Player.PlacementStatus status)
        {
            // No drawing while extras are being placed or for other players.
            if (s_planting || player != Player.m_localPlayer)
            {
                return;
            }
            UpdateGhosts(player, ghost, ref status);
        }

    }

    /// <summary>
    /// Dropping the extra ghosts whenever the game sets up a new placement ghost of its own.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
    internal static class PlacementGhostSetupPatch
    {
        static void Postfix()
        {
            // Ghost setups triggered by BorrowGhost or during planting do not count as the game
            // changing the held piece.
            if (!MassPlant.Borrowing && !MassPlant.Planting)
            {
                MassPlant.DestroyGhosts();
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class PlacementGhostPatch
    {
        /// <summary>
        /// Harmony injects the private ghost field and the status by reference, so a status set by
        /// UpdateGhosts reaches the player.
        /// </summary>
        static void Postfix(Player __instance, GameObject ___m_placementGhost,
            ref Player.PlacementStatus ___m_placementStatus)
        {
            MassPlant.DrawGhosts(__instance, ___m_placementGhost, ref ___m_placementStatus);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    internal static class PlacePieceNoticePatch
    {
        /// <summary>
        /// Runs after every PlacePiece, including the game's own. NotePlaced filters out those made
        /// by PlantExtras.
        /// </summary>
        static void Postfix(Piece piece, Quaternion rot)
        {
            MassPlant.NotePlaced(piece, rot);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    internal static class UpdatePlacementPatch
    {
        /// <summary>
        /// The rotation kept in the prefix is handed to the postfix through __state.
        /// </summary>
        static void Prefix(Player __instance, bool takeInput, GameObject ___m_placementGhost,
            out int __state)
        {
            __state = MassPlant.BeforePlacement(__instance, takeInput, ___m_placementGhost);
        }

        static void Postfix(Player __instance, PieceTable ___m_buildPieces, GameObject ___m_placementGhost, int __state)
        {
            MassPlant.AfterPlacement(__instance, ___m_buildPieces, ___m_placementGhost, __state);
        }
    }
}
