using System.Collections.Generic;
using UnityEngine;

namespace LorsaVel.Talented {
  // Where the cells of a planting pattern go. The pattern is laid out from
  // where the cultivator is pointed, optionally snapped onto plants already in
  // the field, and every cell is checked for cultivated ground, grow space and
  // what the player can still afford.
  static internal class PlantGrid {
    // True when the last pattern built was snapped onto a neighbouring plant.
    static internal bool Snapped { get; private set; }

    /// <summary>
    /// -1 until the first lookup; after that the mask is kept for the rest of the game.
    /// </summary>
    static private int s_plantLayer = -1;
    /// <summary>
    /// One buffer serves both the neighbour search and the grow-space test. Neighbours has finished
    /// reading it before Resolve starts, so the two never overlap. Past 128 colliders, the rest of
    /// a sphere goes unseen.
    /// </summary>
    static private readonly Collider[] s_hits = new Collider[128];
    static private readonly string[] SpaceLayers = new string[] {
      "Default", "static_solid", "Default_small", "piece", "piece_nonsolid"
    };
    static private int s_spaceMask = -1;

    static private int PlantLayer {
      get {
        if (s_plantLayer < 0) {
          s_plantLayer = LayerMask.GetMask("piece_nonsolid");
        }
        return s_plantLayer;
      }
    }

    static internal List<PlantCell> Build(Player player, Plant plant, Vector3 origin,
        Quaternion rotation, PlantShape shape, bool snap) {
      // Cells sit two grow radii apart, so the grow spheres of neighbouring cells just touch. A
      // radius of 0.5 gives a pitch of 1.
      float pitch = plant.m_growRadius * 2f;
      Vector3 across = rotation * Vector3.left * pitch;
      Vector3 deep = rotation * Vector3.forward * pitch;
      // The origin is cell (0,0), and the pattern runs to the left and forward from it.
      var cells = new List<Vector3>(shape.Cells);
      for (int j = 0; j < shape.Deep; j++) {
        for (int i = 0; i < shape.Across; i++) {
          cells.Add(origin + across * i + deep * j);
        }
      }
      // This is set again on every build, so it is false whenever snapping is off or finds no
      // anchor.
      Snapped = snap && Snap(cells, origin, across, deep, pitch, shape);
      return Resolve(player, plant, cells, origin);
    }

    // Alignment, then the grid. Of the neighbours within reach, the nearest to
    // where the shovel was pointed is the one the new plants run against: its
    // first neighbour fixes the axis, its lattice fixes the offset. Nothing
    // alive in reach leaves the pattern exactly where it was laid out.
    static private bool Snap(List<Vector3> cells, Vector3 origin, Vector3 across,
        Vector3 deep, float pitch, PlantShape shape) {
      // The search radius is half the pattern's long side plus 2.8 pitches. A 6x1 row at pitch 1
      // searches 5.8 around the origin.
      float reach = pitch * Mathf.Max(shape.Across, shape.Deep) / 2f + pitch * 2.8f;
      List<PlantNeighbour> neighbours = Neighbours(origin, reach);
      if (neighbours.Count == 0) {
        return false;
      }
      float distance = Nearest(origin, neighbours, out PlantNeighbour anchor);
      // An anchor more than 1.8 pitches away is too far off to be the plant the player meant.
      if (distance > pitch * 1.8f) {
        return false;
      }
      bool aligned = RowAxis(anchor, neighbours, pitch, out Vector3 axis);
      // Without a row axis the turn is skipped, but the pattern is still shifted onto the anchor's
      // lattice.
      Quaternion align = aligned ? Align(across, axis) : Quaternion.identity;
      if (aligned) {
        for (int i = 0; i < cells.Count; i++) {
          cells[i] = align * (cells[i] - origin) + origin;
        }
      }
      // across and deep get the same turn as the cells; otherwise the lattice would be measured on
      // the old axes.
      if (TryLattice(cells, anchor, align * across, align * deep, out Vector3 shift)) {
        for (int i = 0; i < cells.Count; i++) {
          cells[i] -= shift;
        }
      }
      return true;
    }

    // The neighbour closest to the origin on the ground plane, and how far it is.
    static private float Nearest(Vector3 origin, List<PlantNeighbour> neighbours,
        out PlantNeighbour anchor) {
      // This only gives the out parameter a starting value, and Snap never passes an empty list.
      // On a tie the earlier neighbour stays.
      anchor = neighbours[0];
      float best = float.MaxValue;
      foreach (PlantNeighbour neighbour in neighbours) {
        float distance = Utils.DistanceXZ(origin, neighbour.Pos);
        if (distance < best) {
          best = distance;
          anchor = neighbour;
        }
      }
      return best;
    }

    // The smallest turn, within a quarter either way, that lays the pattern's
    // rows along the neighbours' axis.
    static private Quaternion Align(Vector3 across, Vector3 axis) {
      float angle = Vector3.SignedAngle(across, axis, Vector3.up);
      // Folds the angle into [-45, 45), because the grid looks the same after every quarter turn.
      // 100 becomes 10, and -80 also becomes 10.
      angle = (angle + 225f) % 90f - 45f;
      return Quaternion.Euler(0f, angle, 0f);
    }

    // The direction to the anchor's closest neighbour that sits about one
    // plant's pitch away.
    static private bool RowAxis(PlantNeighbour anchor, List<PlantNeighbour> neighbours,
        float pitch, out Vector3 axis) {
      axis = Vector3.zero;
      float best = float.MaxValue;
      foreach (PlantNeighbour neighbour in neighbours) {
        Vector3 offset = neighbour.Pos - anchor.Pos;
        float length = offset.magnitude;
        // Only a neighbour within 20% of one pitch counts, which also rules out the anchor itself
        // at length 0. Positions are flat, so this is a ground distance.
        if ((Mathf.Abs(length - pitch) <= pitch * 0.2f) && (length < best)) {
          best = length;
          axis = offset / length;
        }
      }
      return best < float.MaxValue;
    }

    // How far the pattern has to move so the cell nearest the anchor lands on
    // the anchor's lattice.
    static private bool TryLattice(List<Vector3> cells, PlantNeighbour anchor,
        Vector3 across, Vector3 deep, out Vector3 shift) {
      shift = Vector3.zero;
      float best = float.MaxValue;
      Vector3 offset = Vector3.zero;
      foreach (Vector3 cell in cells) {
        float distance = Utils.DistanceXZ(cell, anchor.Pos);
        if (distance < best) {
          best = distance;
          offset = Flat(cell) - anchor.Pos;
        }
      }
      // This happens only when there are no cells.
      if (best == float.MaxValue) {
        return false;
      }
      Vector3 smallest = offset;
      float smallestSqr = offset.sqrMagnitude;
      // Trying one lattice step either way on both axes brings the offset down to its smallest
      // remainder. With unit steps along x and z, an offset of (0.3, 0, 0.7) becomes (0.3, 0,
      // -0.3), and that cell ends up one pitch past the anchor.
      for (int i = -1; i <= 1; i++) {
        for (int j = -1; j <= 1; j++) {
          Vector3 candidate = offset + across * i + deep * j;
          if (candidate.sqrMagnitude < smallestSqr) {
            smallestSqr = candidate.sqrMagnitude;
            smallest = candidate;
          }
        }
      }
      shift = smallest;
      return true;
    }

    // Plants and pickables within the radius, one per ground position.
    static private List<PlantNeighbour> Neighbours(Vector3 around, float radius) {
      var neighbours = new List<PlantNeighbour>();
      int count = Physics.OverlapSphereNonAlloc(around, radius, s_hits, PlantLayer);
      for (int i = 0; i < count; i++) {
        Collider hit = s_hits[i];
        if (hit == null) {
          continue;
        }
        // Only a Plant or Pickable on the hit collider's own object counts; other colliders on the
        // layer are ignored.
        if ((hit.GetComponent<Plant>() == null) && (hit.GetComponent<Pickable>() == null)) {
          continue;
        }
        Vector3 pos = Flat(hit.transform.position);
        // A plant with several colliders shows up once per collider. Exact equality on the
        // flattened position keeps just one entry.
        bool known = false;
        foreach (PlantNeighbour neighbour in neighbours) {
          if (neighbour.Pos == pos) {
            known = true;
          }
        }
        if (!known) {
          neighbours.Add(new PlantNeighbour { Pos = pos });
        }
      }
      return neighbours;
    }

    /// <summary>
    /// Drops the height, so every comparison here is made on the ground plane.
    /// </summary>
    static private Vector3 Flat(Vector3 v) {
      v.y = 0f;
      return v;
    }

    // Each cell on the ground, with whether it can be planted. The plantable
    // cell nearest the origin goes first, since that is the one the game
    // places itself.
    static private List<PlantCell> Resolve(Player player, Plant plant, List<Vector3> cells,
        Vector3 origin) {
      Piece piece = plant.GetComponent<Piece>();
      var result = new List<PlantCell>(cells.Count);
      foreach (Vector3 cell in cells) {
        Vector3 pos = cell;
        pos.y = ZoneSystem.instance.GetGroundHeight(cell);
        // A cell past a zone border lies on the neighbouring zone's heightmap.
        Heightmap heightmap = Heightmap.FindHeightmap(pos);
        var status = Player.PlacementStatus.Valid;
        // Cultivation is checked first, so a cell that fails both checks reports NeedCultivated.
        if ((piece != null) && piece.m_cultivatedGroundOnly
            && ((heightmap == null) || !heightmap.IsCultivated(pos))) {
          status = Player.PlacementStatus.NeedCultivated;
        } else if (!HasGrowSpace(plant, pos)) {
          status = Player.PlacementStatus.MoreSpace;
        }
        result.Add(new PlantCell { Pos = pos, Status = status });
      }
      int first = 0;
      float best = float.MaxValue;
      for (int i = 0; i < result.Count; i++) {
        if (result[i].Plantable) {
          float distance = Vector3.Distance(origin, result[i].Pos);
          if (distance < best) {
            best = distance;
            first = i;
          }
        }
      }
      // If nothing is plantable, first stays 0 and the swap changes nothing.
      PlantCell swap = result[first];
      result[first] = result[0];
      result[0] = swap;
      Afford(player, piece, result);
      return result;
    }

    static private bool HasGrowSpace(Plant plant, Vector3 pos) {
      if (s_spaceMask < 0) {
        s_spaceMask = LayerMask.GetMask(SpaceLayers);
      }
      // Any collider on these layers inside the grow radius blocks the cell, an existing plant
      // included. Only the count matters, so the buffer's cap does not change the answer.
      return Physics.OverlapSphereNonAlloc(pos, plant.m_growRadius, s_hits, s_spaceMask) == 0;
    }

    // Marks the extra cells the player cannot pay for, in seeds or in stamina,
    // as invalid. The first cell is the game's own and is paid the usual way.
    static private void Afford(Player player, Piece piece, List<PlantCell> cells) {
      if (player.PlacementCostDisabled || (piece == null)) {
        return;
      }
      int extra = int.MaxValue;
      foreach (Piece.Requirement requirement in piece.m_resources) {
        if ((requirement.m_resItem == null) || (requirement.m_amount <= 0)) {
          continue;
        }
        int have = player.GetInventory().CountItems(
          requirement.m_resItem.m_itemData.m_shared.m_name, -1, true);
        // Minus one because the game charges the first cell itself. 5 seeds at 1 each leave 4
        // extra cells; 5 at 2 each leave 1.
        extra = Mathf.Min(extra, have / requirement.m_amount - 1);
      }
      float stamina = MassPlant.ExtraStamina(player);
      if (stamina > 0f) {
        // This is the stamina left after the game's own build cost. With 50 stamina, a build cost
        // of 5 and 10 per extra cell, 4 more cells can be planted.
        float left = player.GetStamina() - MassPlant.BuildStamina(player);
        extra = Mathf.Min(extra, Mathf.FloorToInt(left / stamina));
      }
      // With no counted requirement and no stamina cost, there is no limit.
      if (extra == int.MaxValue) {
        return;
      }
      // Having fewer items than one cell costs gives -1 above, so this clamps it to 0.
      extra = Mathf.Max(0, extra);
      // The budget is spent in list order from index 1, on plantable cells only. Cells after it
      // runs out become Invalid.
      for (int i = 1; i < cells.Count; i++) {
        if (!cells[i].Plantable) {
          continue;
        }
        if (extra > 0) {
          extra--;
        } else {
          PlantCell cell = cells[i];
          cell.Status = Player.PlacementStatus.Invalid;
          cells[i] = cell;
        }
      }
    }
  }
}
