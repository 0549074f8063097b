/*
 * Keeps touch targets at least 44 units in each dimension, either as a computed size or by
 * enlarging a RectTransform's fixed-size axes.
 */
using CrystalCommand.Core;
using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>タップ面の最小寸法（44pt）。</summary>
    public static class HitAreaUtil
    {
        public const float MinimumTouchUnits = 44f;

        /// <summary>幅高のどちらかが最小未満なら広げる。負値・NaN・最小未満は最小値へ。</summary>
        public static Vector2 EnsureMinimum(Vector2 size, float minimum = MinimumTouchUnits)
        {
            // Non-finite or undersized values become the minimum; for example (30, NaN) becomes
            // (44, 44).
            var w = !CoreLimits.Finite(size.x) || size.x < minimum ? minimum : size.x;
            var h = !CoreLimits.Finite(size.y) || size.y < minimum ? minimum : size.y;
            return new Vector2(w, h);
        }

        /// <summary>固定サイズの RectTransform を最小寸法未満にしない。変更したら true。</summary>
        public static bool ApplyMinimum(RectTransform rect, float minimum = MinimumTouchUnits)
        {
            if (rect == null) return false;
            var d = rect.sizeDelta;
            var changed = false;

            // Only an axis whose anchors coincide has sizeDelta equal to its size; stretched axes
            // are left unchanged.
            if (Mathf.Approximately(rect.anchorMin.x, rect.anchorMax.x) && d.x < minimum)
            {
                d.x = minimum;
                changed = true;
            }

            if (Mathf.Approximately(rect.anchorMin.y, rect.anchorMax.y) && d.y < minimum)
            {
                d.y = minimum;
                changed = true;
            }

            // sizeDelta is written back only when an axis changed, so the method reports true
            // exactly when a write happened.
            if (changed)
                rect.sizeDelta = d;
            return changed;
        }
    }
}
