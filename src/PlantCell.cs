/*
 * Holds a candidate planting position and whether placement there is valid.
 */
using UnityEngine;

namespace LorsaVel.Talented
{
    internal struct PlantCell
    {
        internal Vector3 Pos;
        internal Player.PlacementStatus Status;

        internal bool Plantable => Status == Player.PlacementStatus.Valid;
    }
}
