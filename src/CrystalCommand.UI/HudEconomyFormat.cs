/*
 * Turns the economy view into HUD strings and warning flags. Every method returns a placeholder or
 * false for a null view, an unavailable view, or any exception thrown while reading it, so the HUD
 * never fails on bad data.
 */
using System;
using CrystalCommand.Core;

namespace CrystalCommand.UI
{
    /// <summary>
    /// 経済 HUD の表示整形。Unity に依存しない純粋ロジック。
    /// 値が無いときは落ちずにプレースホルダーを返す。
    /// </summary>
    public static class HudEconomyFormat
    {
        /// <summary>所持 Credits の表示。値が無いときはプレースホルダー（欠落明示）。</summary>
        public static string Credits(IHudEconomyView view)
        {
            if (view == null) return "$ -";
            try
            {
                if (!view.IsAvailable) return "$ -";
                // Number formatting is delegated to LocaleAdapter.FormatCredits.
                return "$ " + LocaleAdapter.FormatCredits(view.Credits);
            }
            catch
            {
                return "$ -";
            }
        }

        /// <summary>保管上限の接尾表示（"/ n"）。上限が無い・不正なら空文字。</summary>
        public static string StorageCap(IHudEconomyView view)
        {
            if (view == null) return string.Empty;
            try
            {
                if (!view.IsAvailable) return string.Empty;
                var cap = view.MaxStorage;
                // A cap that is zero, negative, NaN or infinite is treated as no cap, so no suffix
                // is shown.
                if (double.IsNaN(cap) || double.IsInfinity(cap) || cap <= 0d) return string.Empty;
                return "/ " + LocaleAdapter.FormatCredits(cap);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>所持 Credits が有効な保管上限に達していれば true。</summary>
        public static bool IsStorageFull(IHudEconomyView view)
        {
            if (view == null) return false;
            try
            {
                if (!view.IsAvailable) return false;
                var cap = view.MaxStorage;
                if (double.IsNaN(cap) || double.IsInfinity(cap) || cap <= 0d) return false;
                // Reaching the cap counts as full; for example 500 credits with a cap of 500
                // returns true.
                return view.Credits >= cap;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>電力の生産量/消費量表示（"PWR 生産/消費"、各値は切り捨て）。値が無いときはプレースホルダー。</summary>
        public static string Power(IHudEconomyView view)
        {
            if (view == null) return "PWR -";
            try
            {
                if (!view.IsAvailable) return "PWR -";
                // Both values are floored before display; for example 12.9 produced and 13.0
                // consumed shows "PWR 12/13".
                var produced = (long)Math.Floor(view.EnergyProduced);
                var consumed = (long)Math.Floor(view.EnergyConsumed);
                return "PWR " + produced.ToString() + "/" + consumed.ToString();
            }
            catch
            {
                return "PWR -";
            }
        }

        /// <summary>電力不足（生産 &lt; 消費）なら true。</summary>
        public static bool IsLowPower(IHudEconomyView view)
        {
            if (view == null) return false;
            try
            {
                if (!view.IsAvailable) return false;
                // Comparing the floored values keeps this flag consistent with the Power text; for
                // example 12.4 and 12.9 both floor to 12, which does not count as low.
                var produced = (long)Math.Floor(view.EnergyProduced);
                var consumed = (long)Math.Floor(view.EnergyConsumed);
                return produced < consumed;
            }
            catch
            {
                return false;
            }
        }
    }
}
