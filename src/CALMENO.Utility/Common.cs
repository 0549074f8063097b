/*
 * Rounds decimals with midpoints going away from zero. The string overload parses
 * invariant-culture text and returns it unchanged when it isn't a number.
 */
using System;
using System.Globalization;

namespace CALMENO.Utility
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class Common
    {
        /// <summary>四舍五入到 intDot 位小数</summary>
        public static decimal RoundPro(decimal dblValue, int intDot)
        {
            // With intDot 0, 2.5 rounds to 3 and -2.5 to -3. The default banker's rounding would
            // give 2 and -2.
            return Math.Round(dblValue, intDot, MidpointRounding.AwayFromZero);
        }

        /// <summary>四舍五入到 intDot 位小数，非数字原样返回</summary>
        public static string RoundPro(string strValue, int intDot)
        {
            decimal d;
            if (!decimal.TryParse(strValue, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
            {
                return strValue;
            }
            return RoundPro(d, intDot).ToString(CultureInfo.InvariantCulture);
        }
    }
}
