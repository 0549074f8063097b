/*
 * Converts a screen-pixel safe-area rectangle into normalized anchor pairs or per-edge pixel
 * insets, clamping it to the screen first. Non-finite, non-positive or inverted input falls back
 * to full-screen anchors or zero insets.
 */
using UnityEngine;
using CrystalCommand.Core;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Per-edge distances in pixels from each screen edge to the safe area, as produced by
    /// SafeAreaMath.Insets.
    /// </summary>
    public readonly struct SafeAreaInsets
    {
        public float Left { get; }   // >= 0
        public float Right { get; }  // >= 0
        public float Bottom { get; } // >= 0
        public float Top { get; }    // >= 0

        public SafeAreaInsets(float left, float right, float bottom, float top)
        {
            Left = left; Right = right; Bottom = bottom; Top = top;
        }
    }

    /// <summary>
    /// Pure safe-area math in screen-pixel and normalized anchor space.
    /// No Canvas dependency.
    /// </summary>
    public static class SafeAreaMath
    {
        /// <summary>
        /// Invalid input, or input that clamps to nothing, yields anchors (0,0)-(1,1), the whole
        /// screen. With symmetricHorizontal the larger horizontal inset is used on both sides; for
        /// example, a 2400-pixel screen with safe x from 132 to 2400 gives insets 132 and 0,
        /// widened to 132 each, so the anchors run from x 0.055 to 0.945.
        /// </summary>
        public static void ComputeAnchors(Rect safe, Vector2 screen, bool symmetricHorizontal,
            out Vector2 anchorMin, out Vector2 anchorMax)
        {
            if (!CoreLimits.Finite(screen.x) || !CoreLimits.Finite(screen.y) ||
                screen.x <= 0f || screen.y <= 0f ||
                !CoreLimits.Finite(safe.x) || !CoreLimits.Finite(safe.y) ||
                !CoreLimits.Finite(safe.width) || !CoreLimits.Finite(safe.height) ||
                safe.width <= 0f || safe.height <= 0f)
            {
                anchorMin = Vector2.zero; anchorMax = Vector2.one;
                return;
            }

            float left = Mathf.Clamp(safe.xMin, 0f, screen.x);
            float right = Mathf.Clamp(safe.xMax, 0f, screen.x);
            float bottom = Mathf.Clamp(safe.yMin, 0f, screen.y);
            float top = Mathf.Clamp(safe.yMax, 0f, screen.y);

            if (right <= left || top <= bottom)
            {
                anchorMin = Vector2.zero; anchorMax = Vector2.one;
                return;
            }

            float leftInset = left;
            float rightInset = screen.x - right;

            if (symmetricHorizontal)
            {
                // Symmetric inset so a centered dialog keeps the same pivot.
                float inset = Mathf.Max(leftInset, rightInset);
                leftInset = rightInset = inset;
                left = leftInset;
                right = screen.x - rightInset;
                // Insets of half the screen width or more leave no width, so the full screen is
                // used instead.
                if (right <= left)
                {
                    anchorMin = Vector2.zero; anchorMax = Vector2.one;
                    return;
                }
            }

            anchorMin = new Vector2(left / screen.x, bottom / screen.y);
            anchorMax = new Vector2(right / screen.x, top / screen.y);
        }

        /// <summary>
        /// Clamps the safe rectangle to the screen and measures the gap at each edge; for example,
        /// a 1080×2400 screen with safe y from 0 to 2310 gives a top inset of 90 and zero
        /// elsewhere, and invalid input gives all zeros.
        /// </summary>
        public static SafeAreaInsets Insets(Rect safe, Vector2 screen)
        {
            if (!CoreLimits.Finite(screen.x) || !CoreLimits.Finite(screen.y) ||
                screen.x <= 0f || screen.y <= 0f ||
                !CoreLimits.Finite(safe.x) || !CoreLimits.Finite(safe.y) ||
                !CoreLimits.Finite(safe.width) || !CoreLimits.Finite(safe.height) ||
                safe.width <= 0f || safe.height <= 0f)
            {
                return new SafeAreaInsets(0f, 0f, 0f, 0f);
            }

            float left = Mathf.Clamp(safe.xMin, 0f, screen.x);
            float right = Mathf.Clamp(safe.xMax, 0f, screen.x);
            float bottom = Mathf.Clamp(safe.yMin, 0f, screen.y);
            float top = Mathf.Clamp(safe.yMax, 0f, screen.y);

            return new SafeAreaInsets(
                Mathf.Max(0f, left),
                Mathf.Max(0f, screen.x - right),
                Mathf.Max(0f, bottom),
                Mathf.Max(0f, screen.y - top));
        }
    }
}
