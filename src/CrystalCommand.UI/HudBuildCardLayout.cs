/*
 * Derives a build card's row heights, font sizes and icon geometry from its height, and formats
 * build time and power for card labels. Heights under 60 switch rows and fonts to the compact
 * sizes. The icon is square and fills the height minus an inset on each side.
 */
using System;
using UnityEngine;

namespace CrystalCommand.UI
{
    public static class HudBuildCardLayout
    {
        public const float IconInset = 4f;
        public const float TextGap = 6f;
        public const float RightInset = 4f;
        public const float StatsRowMinHeight = 52f;

        /// <summary>
        /// Edge of the square icon. For example, height 56 gives 56 - 8 = 48, and heights of 8 or
        /// less give 0.
        /// </summary>
        public static float IconSize(float height)
        {
            return Mathf.Max(0f, height - IconInset * 2f);
        }

        /// <summary>
        /// Left edge of the card text: inset plus icon plus gap, e.g. 4 + 48 + 6 = 58 at height 56.
        /// </summary>
        public static float TextLeft(float height)
        {
            return IconInset + IconSize(height) + TextGap;
        }

        public static bool IsCompact(float height)
        {
            return height < 60f;
        }

        /// <summary>
        /// The stats row is shown only on cards at least 52 tall.
        /// </summary>
        public static bool StatsRowFits(float height)
        {
            return height >= StatsRowMinHeight;
        }

        public static float NameRowHeight(float height)
        {
            return IsCompact(height) ? 13f : 15f;
        }

        public static float PriceRowHeight(float height)
        {
            return IsCompact(height) ? 12f : 13f;
        }

        public static float StatsRowHeight(float height)
        {
            return IsCompact(height) ? 11f : 12f;
        }

        public static int NameFontSize(float height)
        {
            return IsCompact(height) ? 11 : 12;
        }

        public static int PriceFontSize(float height)
        {
            return IsCompact(height) ? 10 : 11;
        }

        public static int StatsFontSize(float height)
        {
            return IsCompact(height) ? 9 : 10;
        }

        public static float StatsIconSize(float height)
        {
            return IsCompact(height) ? 10f : 11f;
        }

        /// <summary>
        /// Total height of the text block. For example, height 56 (compact) with stats gives 13 +
        /// 12 + 11 = 36; height 72 without stats gives 15 + 13 = 28.
        /// </summary>
        public static float BlockHeight(float height, bool statsVisible)
        {
            return NameRowHeight(height) + PriceRowHeight(height) +
                   (statsVisible ? StatsRowHeight(height) : 0f);
        }

        // Whole seconds (integer rounding), "16s" / "1m40s" / "2m", minimum "1s", NaN/Inf/<=0 -> "".
        public static string FormatTime(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0)
            {
                return string.Empty;
            }
            // Math.Round uses banker's rounding, so 2.5 becomes 2. The clamp below turns 0.3,
            // which rounds to 0, into "1s".
            int total = (int)Math.Round(seconds);
            if (total < 1)
            {
                total = 1;
            }
            // Values up to 99 stay in seconds; 100 becomes "1m40s" and 120 becomes "2m".
            if (total < 100)
            {
                return total.ToString() + "s";
            }
            int minutes = total / 60;
            int remainder = total % 60;
            if (remainder != 0)
            {
                return minutes.ToString() + "m" + remainder.ToString() + "s";
            }
            return minutes.ToString() + "m";
        }

        // Locale-independent power delta: "+12" / "-5"; 0 or non-finite input -> "".
        public static string FormatPower(double power)
        {
            if (double.IsNaN(power) || double.IsInfinity(power))
            {
                return string.Empty;
            }
            // For example, -4.6 rounds to -5 and gives "-5"; 0.4 rounds to 0 and gives an empty
            // string.
            int rounded = (int)Math.Round(power);
            if (rounded == 0)
            {
                return string.Empty;
            }
            if (rounded > 0)
            {
                return "+" + rounded.ToString();
            }
            return "-" + (-rounded).ToString();
        }
    }
}
