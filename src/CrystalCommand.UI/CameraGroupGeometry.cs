using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>Grid geometry for a group of camera buttons.</summary>
    public struct CameraGroupGeometry
    {
        public Rect Bounds;
        /// <summary>
        /// Grid size in buttons. Bounds is the whole group's rectangle.
        /// </summary>
        public int Columns;
        public int Rows;
        public float Cell;
        public float Spacing;
    }
}
