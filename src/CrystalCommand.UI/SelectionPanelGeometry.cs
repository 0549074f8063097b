/*
 * A plain value holder for anchors, pivot, anchored position and size delta, plus an IsElevated
 * flag.
 */
using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>Resolved RectTransform values for the selection card.</summary>
    public struct SelectionPanelGeometry
    {
        public Vector2 AnchorMin;
        public Vector2 AnchorMax;
        public Vector2 Pivot;
        public Vector2 AnchoredPosition;
        public Vector2 SizeDelta;
        public bool IsElevated;
    }
}
