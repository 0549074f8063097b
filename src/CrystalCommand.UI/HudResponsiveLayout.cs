/*
 * Pure static layout arithmetic for the HUD, in reference-canvas units, driven by safe-area size
 * and the widths reserved at the left and right edges. CalculateSelectionGeometry is the core: the
 * context bar and camera group both call it to learn whether the selection panel sits
 * bottom-centred or elevated at the left, then stack themselves above it. Resource and status
 * strips subtract the sidebar width from HudSidebarLayout. Nothing is cached or shared, so each
 * result depends only on its arguments and the constants.
 */
using UnityEngine;

namespace CrystalCommand.UI
{
    public static class HudResponsiveLayout
    {
        public const float TopClearance = 64f;
        public const float ContextBarHeight = 48f;
        public const float ContextCellWidth = 56f;
        public const float ContextCellSpacing = 4f;
        public const float ContextBarGap = 6f;
        public const float CameraCell = 44f;
        public const float CameraSpacing = 4f;
        public const float CameraGroupX = 8f;
        public const float MinTouchTarget = 44f;

        public const float MinSelectionWidth = 176f;
        public const float PreferredSelectionWidth = 240f;
        public const float MaxSelectionWidth = 360f;
        public const float SelectionHeight = 68f;
        public const float SelectionBottomOffset = 8f;
        public const float SelectionElevatedX = 8f;
        public const float SelectionElevatedY = 184f;

        // OK/Cancel width caps at 132px, then shrinks toward the 96px floor
        // when the safe strip narrows instead of letting two fixed-width
        // buttons spill past the canvas edge. The reserved-edge offset centers
        // the pair over the playable gap between the reserved edges.
        public const float PlacementButtonWidth = 132f;
        public const float PlacementButtonMinWidth = 96f;
        public const float PlacementButtonHeight = 52f;
        public const float PlacementButtonSpacing = 12f;
        public const float PlacementAnchorBottomReserve = 128f;
        public const float SelectionCloseSize = 44f;
        public const float SelectionCloseInset = 4f;
        public const float SelectionMinInfoWidth = 64f;

        // CanvasScale exposes HudCanvasUtil.CalculateScale; none of the functions
        // below reads it, so their results stay in reference-canvas units.
        public static float CanvasScale => HudCanvasUtil.CalculateScale();

        // Compact when the safe area is narrower than 1000 or shorter than 600.
        public static bool IsCompact(float safeWidth, float safeHeight)
        {
            return safeWidth < 1000f || safeHeight < 600f;
        }

        public static float CommandTop(float safeWidth)
        {
            // Below 640 safe width the command column starts at 160 instead of TopClearance (64).
            return safeWidth < 640f ? 160f : TopClearance;
        }

        public static float SandboxLauncherTop(float safeWidth)
        {
            return safeWidth < 640f ? 112f : 12f;
        }

        /// <summary>
        /// Resource HUD placed under the status pill; it stops 24px before the
        /// sidebar.
        /// </summary>
        public static Rect ResourceBounds(float safeWidth)
        {
            // The width is floored at zero so a narrow screen yields an empty rect, never a
            // negative one. y 56 sits just under StatusBounds, which spans 12 to 48.
            return new Rect(8f, 56f, Mathf.Max(0f, safeWidth - HudSidebarLayout.SidebarWidth(true) - 24f), 52f);
        }

        public static Rect StatusBounds(float safeWidth)
        {
            return new Rect(8f, 12f, Mathf.Max(0f, safeWidth - HudSidebarLayout.SidebarWidth(true) - 76f), 36f);
        }

        public static Rect CalculateContextBarGeometry(
            float safeWidth,
            float safeHeight,
            float reservedLeft,
            float reservedRight,
            bool selectionShown)
        {
            // Keep context-button placement independent of minimap visibility so
            // reserved tablet geometry stays stable.
            SelectionPanelGeometry selectionGeometry = CalculateSelectionGeometry(
                safeWidth,
                safeHeight,
                reservedLeft,
                reservedRight);
            float x;
            float width;
            float y;

            // Bottom-centred case: the bar spans the gap between the reserved edges, inset 4 on
            // each side. With the panel at y 8 and 68 tall, a shown selection puts the bar at 8 +
            // 68 + 6 = 82; a hidden one drops it to 8.
            if (!selectionGeometry.IsElevated)
            {
                x = reservedLeft + ContextCellSpacing;
                width = Mathf.Max(0f, safeWidth - reservedRight - ContextCellSpacing - x);
                y = selectionShown
                    ? selectionGeometry.AnchoredPosition.y + selectionGeometry.SizeDelta.y + ContextBarGap
                    : SelectionBottomOffset;
            }
            else
            {
                // Elevated case: the bar starts at x 8 and stops 8 short of the right reserve.
                // With the selection hidden it takes the panel's own y.
                x = SelectionElevatedX;
                width = Mathf.Max(0f, safeWidth - reservedRight - SelectionElevatedX - x);
                y = selectionShown
                    ? selectionGeometry.AnchoredPosition.y + selectionGeometry.SizeDelta.y + ContextBarGap
                    : selectionGeometry.AnchoredPosition.y;
            }

            return new Rect(x, y, width, ContextBarHeight);
        }

        public static CameraGroupGeometry CalculateCameraGroupGeometry(
            float safeWidth,
            float safeHeight,
            float minimapTop,
            int count,
            float reservedLeft,
            float reservedRight)
        {
            // Negative counts are treated as zero, which later yields zero rows, zero columns and
            // an empty rect.
            count = Mathf.Max(0, count);
            SelectionPanelGeometry selectionGeometry = CalculateSelectionGeometry(
                safeWidth,
                safeHeight,
                reservedLeft,
                reservedRight);
            float bottom = minimapTop + ContextBarGap;
            // An elevated panel plus its context bar (gap, 48 high, gap) can sit above the
            // minimap, so the group is lifted past both.
            if (selectionGeometry.IsElevated)
            {
                bottom = Mathf.Max(
                    bottom,
                    selectionGeometry.AnchoredPosition.y + selectionGeometry.SizeDelta.y + ContextBarGap + ContextBarHeight + ContextBarGap);
            }

            float availableHeight = safeHeight - CommandTop(safeWidth) - bottom;
            // At least one row is allowed even when availableHeight is negative. Example: 336
            // available gives floor((336 + 4) / 48) = 7 rows.
            int maxVisibleRows = Mathf.Max(1, Mathf.FloorToInt((availableHeight + CameraSpacing) / (CameraCell + CameraSpacing)));
            int rows = Mathf.Min(maxVisibleRows, Mathf.Max(1, count));
            int columns = count > 0 ? Mathf.CeilToInt(count / (float)rows) : 0;
            if (columns > 0)
            {
                // Rows are rebalanced once columns are known: 10 cameras with 7 rows give 2
                // columns, then ceil(10 / 2) = 5 rows, so the columns stay even.
                rows = Mathf.CeilToInt(count / (float)columns);
            }
            else
            {
                rows = 0;
            }

            // Width is cells plus gaps between them, for example 2 columns give 2 * 44 + 4 = 92.
            float width = columns > 0 ? columns * CameraCell + (columns - 1) * CameraSpacing : 0f;
            float height = rows > 0 ? rows * CameraCell + (rows - 1) * CameraSpacing : 0f;
            return new CameraGroupGeometry
            {
                Bounds = new Rect(CameraGroupX, bottom, width, height),
                Columns = columns,
                Rows = rows,
                Cell = CameraCell,
                Spacing = CameraSpacing
            };
        }

        public static Vector2 PlacementAnchor(
            float safeWidth,
            float safeHeight,
            float rightReserved)
        {
            // x is the centre of the width left of the right reserve; a negative reserve counts as
            // zero.
            float availableWidth = Mathf.Max(0f, safeWidth - Mathf.Max(0f, rightReserved));
            float bottomUnsafe = Mathf.Min(PlacementAnchorBottomReserve, safeHeight * 0.4f);
            float topUnsafe = Mathf.Min(64f, safeHeight * 0.2f);
            // Keeps the top bound from dropping below the bottom band. Example: height 600 gives
            // bands 128 and 64, topSafe 536 and anchor y (128 + 536) / 2 = 332.
            float topSafe = Mathf.Max(bottomUnsafe, safeHeight - topUnsafe);
            return new Vector2(availableWidth * 0.5f, (bottomUnsafe + topSafe) * 0.5f);
        }

        public static PlacementConfirmGeometry CalculatePlacementConfirmGeometry(
            float safeWidth,
            float safeHeight,
            float reservedLeft,
            float reservedRight)
        {
            float availableWidth = Mathf.Max(
                0f,
                safeWidth - reservedLeft - reservedRight - 16f);
            // Each button takes half the space left after the gap, clamped to 96..132. Example:
            // 384 available gives 186, capped to 132, so the pair is 276 wide.
            float buttonWidth = Mathf.Clamp(
                (availableWidth - PlacementButtonSpacing) * 0.5f,
                PlacementButtonMinWidth,
                PlacementButtonWidth);
            float pairWidth = buttonWidth * 2f + PlacementButtonSpacing;
            // Offsets the centre by half the reserve imbalance, for example left 100 and right 40
            // shift it +30.
            float anchorX = (reservedLeft - reservedRight) * 0.5f;
            if (pairWidth > availableWidth)
            {
                // When even minimum-width buttons overflow, the shift is limited so the pair stays
                // 8 from the canvas edges. If the pair is wider than the canvas less 16, maxShift
                // is zero and the pair is centred.
                float maxShift = Mathf.Max(
                    0f,
                    (safeWidth - pairWidth) * 0.5f - SelectionBottomOffset);
                anchorX = Mathf.Clamp(anchorX, -maxShift, maxShift);
            }

            return new PlacementConfirmGeometry
            {
                AnchoredPosition = new Vector2(anchorX, SelectionBottomOffset),
                ButtonSize = new Vector2(buttonWidth, PlacementButtonHeight),
                Spacing = PlacementButtonSpacing
            };
        }

        public static SelectionPanelGeometry CalculateSelectionGeometry(
            float safeWidth,
            float safeHeight,
            float reservedLeft,
            float reservedRight)
        {
            // availableWidth can be negative when the reserves exceed the safe width; that case
            // falls through to the elevated layout.
            float availableWidth = safeWidth - reservedLeft - reservedRight;
            if (availableWidth >= MinSelectionWidth)
            {
                // Example: 300 available gives 280 wide and 68 tall, while 200 available gives
                // 180, below 240, so the panel becomes 112 tall.
                float width = Mathf.Clamp(
                    availableWidth - 20f,
                    MinSelectionWidth,
                    MaxSelectionWidth);
                float anchorX = (reservedLeft - reservedRight) * 0.5f;
                // Panels narrower than the preferred width get the taller 112px layout.
                return new SelectionPanelGeometry
                {
                    AnchorMin = new Vector2(0.5f, 0f),
                    AnchorMax = new Vector2(0.5f, 0f),
                    Pivot = new Vector2(0.5f, 0f),
                    AnchoredPosition = new Vector2(anchorX, SelectionBottomOffset),
                    SizeDelta = new Vector2(
                        width,
                        width < PreferredSelectionWidth
                            ? 112f
                            : SelectionHeight),
                    IsElevated = false
                };
            }

            // The elevated width ignores reservedLeft and is clamped to 0..360, anchored at the
            // bottom-left corner.
            float elevatedWidth = Mathf.Clamp(
                safeWidth - reservedRight - 16f,
                0f,
                MaxSelectionWidth);
            float elevatedHeight = elevatedWidth < PreferredSelectionWidth
                ? 112f
                : SelectionHeight;
            // y is at least 184, or reservedLeft if that is larger, and is clamped so the panel's
            // top stays inside safeHeight.
            float elevatedY = Mathf.Clamp(
                Mathf.Max(SelectionElevatedY, reservedLeft),
                0f,
                Mathf.Max(0f, safeHeight - elevatedHeight));
            return new SelectionPanelGeometry
            {
                AnchorMin = new Vector2(0f, 0f),
                AnchorMax = new Vector2(0f, 0f),
                Pivot = new Vector2(0f, 0f),
                AnchoredPosition = new Vector2(SelectionElevatedX, elevatedY),
                SizeDelta = new Vector2(elevatedWidth, elevatedHeight),
                IsElevated = true
            };
        }
    }
}
