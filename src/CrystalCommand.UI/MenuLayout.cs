/*
 * Maps a safe-area size in layout units to a menu breakpoint, checking width and height thresholds
 * in a fixed order so the first matching rule wins.
 */
using UnityEngine;

namespace CrystalCommand.UI
{
    public static class MenuLayout
    {
        public const float CompactMaxHeight = 560f;
        public const float CompactMaxWidth  = 900f;
        public const float NarrowMaxWidth   = 600f;

        public const float WideMinWidth = 1500f;

        /// <summary>
        /// Examples: 500 wide gives Narrow. 800×1200 gives Compact because of the width. 1600×500
        /// gives Compact because of the height, even though it is wide enough for Wide. 1200×700
        /// gives Medium, and 1600×900 gives Wide.
        /// </summary>
        public static MenuBreakpoint Classify(Vector2 safeAreaUnits)
        {
            // Narrow: mobile portrait (стек вертикально)
            if (safeAreaUnits.x < NarrowMaxWidth)
                return MenuBreakpoint.Narrow;

            // Compact: маленький landscape или широкий portrait
            if (safeAreaUnits.y < CompactMaxHeight || safeAreaUnits.x < CompactMaxWidth)
                return MenuBreakpoint.Compact;

            // Wide: большой desktop
            if (safeAreaUnits.x >= WideMinWidth)
                return MenuBreakpoint.Wide;

            // Medium: стандартный desktop
            return MenuBreakpoint.Medium;
        }
    }
}
