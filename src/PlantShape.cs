using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorsaVel.Talented {
  /// <summary>
  /// Value equality, so List.Contains in Remembered finds a stored shape by its sizes.
  /// </summary>
  internal struct PlantShape : IEquatable<PlantShape> {
    // Plants in each direction, where the player is facing.
    internal readonly int Across;
    internal readonly int Deep;

    /// <summary>
    /// Changing this key loses every character's saved shape.
    /// </summary>
    const string CustomDataKey = "talented.plantShape";

    internal PlantShape(int across, int deep) {
      Across = across;
      Deep = deep;
    }

    internal int Cells { get { return Across * Deep; } }

    internal int LongSide { get { return Mathf.Max(Across, Deep); } }
    internal int ShortSide { get { return Mathf.Min(Across, Deep); } }

    internal static PlantShape Single { get { return new PlantShape(1, 1); } }
    internal bool IsSingle { get { return (Across == 1) && (Deep == 1); } }

    // "6x1", as it goes into the character's custom data.
    public override string ToString() {
      return Across + "x" + Deep;
    }

    /// <summary>
    /// The inverse of ToString. It accepts only two positive whole numbers separated by a lower
    /// case x, and on failure shape is Single.
    /// </summary>
    internal static bool TryParse(string text, out PlantShape shape) {
      shape = Single;
      if (string.IsNullOrEmpty(text)) {
        return false;
      }
      var parts = text.Split('x');
      if (parts.Length != 2) {
        return false;
      }
      if (!int.TryParse(parts[0], out int across)) {
        return false;
      }
      if (!int.TryParse(parts[1], out int deep)) {
        return false;
      }
      if ((across < 1) || (deep < 1)) {
        return false;
      }
      shape = new PlantShape(across, deep);
      return true;
    }

    // Every shape this farming level has unlocked; only a single plant when
    // planting is switched off.
    internal static List<PlantShape> Available(float farmingLevel) {
      var config = TalentedPlugin.Settings;
      if (!config.PlantingEnabled.Value) {
        return new List<PlantShape>{Single};
      }
      int deepest = config.PlantRowUnlocks.TierAt(farmingLevel);
      int widest = config.PlantWidthUnlocks.TierAt(farmingLevel);
      var shapes = new List<PlantShape>();
      for (int deep = 1; deep <= deepest; deep++) {
        // Width never exceeds depth. With depth 3 and width 2 unlocked, this gives 1x1, 1x2, 2x2,
        // 1x3, 2x3, in that order. A tier below 1 leaves the list empty.
        for (int across = 1; across <= Mathf.Min(deep, widest); across++) {
          shapes.Add(new PlantShape(across, deep));
        }
      }
      return shapes;
    }

    // Per character, and checked against what is on offer now, so a character
    // never comes back holding a size it no longer has.
    internal static PlantShape Remembered(Player player, List<PlantShape> available) {
      string text;
      if (player.m_customData.TryGetValue(CustomDataKey, out text)) {
        PlantShape shape;
        if (TryParse(text, out shape) && available.Contains(shape)) {
          return shape;
        }
      }
      // Nothing stored, unparsable, or no longer on offer: the character falls back to a single
      // plant.
      return Single;
    }

    internal static void Remember(Player player, PlantShape shape) {
      player.m_customData[CustomDataKey] = shape.ToString();
    }

    public bool Equals(PlantShape other) {
      return (other.Across == Across) && (other.Deep == Deep);
    }

    public override bool Equals(object other) {
      return (other is PlantShape) && Equals((PlantShape)other);
    }

    /// <summary>
    /// Consistent with Equals.
    /// </summary>
    public override int GetHashCode() {
      return (Across * 31) + Deep;
    }
  }
}
