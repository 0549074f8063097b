using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>Placement confirmation cluster geometry: anchored position, button size, and the
    /// spacing between option centres.</summary>
    public struct PlacementConfirmGeometry
    {
        public Vector2 AnchoredPosition;
        public Vector2 ButtonSize;
        /// <summary>
        /// Measured between option centres, not between button edges.
        /// </summary>
        public float Spacing;
    }
}
