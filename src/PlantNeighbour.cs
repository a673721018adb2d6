using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// A plant or pickable already in the field that a pattern can snap onto.
    /// </summary>
    internal struct PlantNeighbour
    {
        /// <summary>
        /// Flattened to the ground plane, so comparisons ignore height.
        /// </summary>
        internal Vector3 Pos;
    }
}
