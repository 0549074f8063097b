/*
 * Wraps Unity's Screen API so native desktop builds can switch fullscreen and step through window
 * sizes; on other platforms the toggle and the stepping do nothing. Sizes builds a de-duplicated
 * list of usable sizes sorted by area. ClosestIndex finds the entry nearest the current window.
 * Cycle combines the two to move one entry up or down the list, wrapping at the ends, and keeps
 * the current fullscreen mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>Native desktop display controls. Unavailable on mobile and WebGL builds.</summary>
    public static class DesktopDisplay
    {
        public static bool Available => UiScale.IsNativeDesktop(Application.platform);
        public static bool IsFullscreen => Screen.fullScreen;

        public static void ToggleFullscreen()
        {
            if (!Available) return;
            // Only windowed and borderless full-screen window are used here; exclusive fullscreen
            // is never chosen.
            Screen.fullScreenMode = Screen.fullScreen
                ? FullScreenMode.Windowed
                : FullScreenMode.FullScreenWindow;
        }

        /// <summary>Distinct supported sizes ordered by pixel count. If Unity reports no usable list on
        /// an unusual platform/window state, fall back to the current size so the GUI never loops.</summary>
        public static List<Vector2Int> Sizes()
        {
            var raw = Screen.resolutions;
            var sizes = new List<Vector2Int>(raw.Length);
            foreach (Resolution r in raw)
            {
                var size = new Vector2Int(r.width, r.height);
                // Sizes under 960×540 are dropped, and Contains removes repeats, such as one size
                // listed at several refresh rates.
                bool usable = size.x >= 960 && size.y >= 540;
                if (usable && !sizes.Contains(size)) sizes.Add(size);
            }
            if (sizes.Count == 0)
                sizes.Add(new Vector2Int(Screen.width, Screen.height));
            // Sorting by area puts the smallest first; List.Sort is not stable, so the order of
            // two sizes with equal area is not fixed.
            sizes.Sort((a, b) => (a.x * a.y).CompareTo(b.x * b.y));
            return sizes;
        }

        public static string CurrentLabel => Screen.width + " × " + Screen.height;

        public static int ClosestIndex(List<Vector2Int> sizes, int w, int h)
        {
            int best = 0;
            long bestDelta = long.MaxValue;
            for (int i = 0; i < sizes.Count; i++)
            {
                // Squared distance in long; the first minimum wins a tie. For [1280×720,
                // 1920×1080] and a 1600×900 window both give 320²+180² = 134800, so index 0 is
                // returned.
                long dw = sizes[i].x - w, dh = sizes[i].y - h;
                long d = dw * dw + dh * dh;
                if (d < bestDelta) { bestDelta = d; best = i; }
            }
            return best;
        }

        public static void Cycle(int direction)
        {
            if (!Available) return;
            var sizes = Sizes();
            int i = ClosestIndex(sizes, Screen.width, Screen.height);
            // Adding Count keeps the sum non-negative for a step of -1: index 0 of 3 sizes gives
            // (0-1+3)%3 = 2, the largest. Sizes never returns an empty list, so the modulo cannot
            // divide by zero.
            i = (i + direction + sizes.Count) % sizes.Count;
            Screen.SetResolution(sizes[i].x, sizes[i].y, Screen.fullScreenMode);
        }
    }
}
