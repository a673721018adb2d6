/*
 * Turns a skill level into a bonus roll count. The level divided by 100, clamped to 0..1 and
 * multiplied by the maximum, gives an expected value whose whole part is always paid, while any
 * fraction above 0.5 buys a chance at one more roll.
 */
using System;
using UnityEngine;

namespace LorsaVel.Talented
{
    internal static class BonusRoll
    {
        internal static int Count(float skillLevel, float maxRolls, out float expected, out float draw)
        {
            expected = Expected(skillLevel, maxRolls);
            draw = UnityEngine.Random.value;
            return Whole(expected) + (draw < Chance(expected) ? 1 : 0);
        }

        internal static float Expected(float skillLevel, float maxRolls)
        {
            return Mathf.Clamp01(skillLevel / 100f) * maxRolls;
        }

        internal static int Whole(float expected)
        {
            return (int)expected;
        }

        internal static float Chance(float expected)
        {
            // Fractions up to 0.5 give no chance, and above that the chance rises linearly to 1,
            // so 2.7 gives 0.4 and 2.25 gives 0.
            return Mathf.Clamp01((expected - (int)expected - 0.5f) * 2f);
        }

        internal static bool WasLucky(float expected, float draw)
        {
            return draw < Chance(expected);
        }
    }
}
