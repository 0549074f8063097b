/*
 * Shortens labels so they fit a fixed width, adding a trailing ellipsis. FitToWidth measures
 * candidates through a caller-supplied function and binary-searches the longest one that fits. It
 * falls back to a character-count estimate through Ellipsize when measuring fails, and
 * ConfigureBestFit sets up Unity Text best-fit with a minimum size of at least 8.
 */
using CrystalCommand.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// 呼称・状態語の表示収容。
    /// 文字列が設計幅を超えても枠を押し広げず、測れるときは幅で、測れないときは文字数で末尾を省略する。
    /// </summary>
    public static class LabelFit
    {
        /// <summary>短い省略（「…」1 枚）。</summary>
        public const string Ellipsis = "…";

        /// <summary>最大文字数で末尾省略（決定的）。</summary>
        public static string Ellipsize(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text) || maxChars <= 0) return string.Empty;
            if (text.Length <= maxChars) return text;
            if (maxChars < Ellipsis.Length) return string.Empty;
            // The ellipsis counts toward maxChars; for example "abcdef" with a limit of 4 keeps 3
            // characters and gives "abc…".
            int keep = maxChars - Ellipsis.Length;
            // 代理対の途中で切った末尾を残さない
            if (keep > 0 && char.IsHighSurrogate(text[keep - 1])) keep--;
            if (keep <= 0) return Ellipsis;
            return text.Substring(0, keep) + Ellipsis;
        }

        /// <summary>
        /// 与えた幅に収まる最長の表示呼称（二分探索）。
        /// measure は Text.GetPreferredWidth などの幅測定。
        /// </summary>
        public static string FitToWidth(string text, float maxWidth, System.Func<string, float> measure)
        {
            // 空は空を返す
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // 不正寸法は空を返す
            if (!CoreLimits.Finite(maxWidth) || maxWidth <= 0f) return string.Empty;
            float full = 0f;
            bool measured = false;
            try
            {
                if (measure != null)
                {
                    full = measure(text);
                    measured = CoreLimits.Finite(full);
                }
            }
            catch
            {
                measured = false;
            }

            // A missing measure function, an exception, or a non-finite width all lead to the
            // estimate instead of the search.
            if (!measured)
            {
                // 幅を測れないときは保守的に推定（1文字≒10pt）
                int est = Mathf.Max(0, (int)(maxWidth / 10f));
                // At 10 units per character, a maxWidth of 95 allows 9 characters.
                return Ellipsize(text, est);
            }

            if (full <= maxWidth) return text;

            // Searches over how many original characters to keep; each candidate is Ellipsize with
            // mid + 1 characters, so mid = 0 yields the ellipsis alone.
            int lo = 0, hi = text.Length;
            string bestText = string.Empty;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                var candidate = Ellipsize(text, mid + Ellipsis.Length);
                float w = float.MaxValue;
                // 1候補の幅を測れないときはその候補だけ探索から外す
                try
                {
                    w = measure(candidate);
                }
                catch
                {
                    w = float.MaxValue;
                }
                // A fitting candidate becomes the best result and the search tries longer;
                // otherwise it tries shorter, which assumes width grows with length.
                if (CoreLimits.Finite(w) && w <= maxWidth)
                {
                    bestText = candidate;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            // Empty when not even the ellipsis alone fits.
            return bestText;
        }

        /// <summary>
        /// Text をベストフィットで枠内に収める。
        /// 最小サイズは 8 以上、はみ出しは折り返し・切り捨てにする。
        /// </summary>
        public static void ConfigureBestFit(Text label, int minSize, int maxSize)
        {
            if (label == null) return;
            // Sizes are clamped so that min is at least 8 and max is at least min; for example (5,
            // 4) becomes 8 and 8.
            int min = Mathf.Max(8, minSize);
            int max = Mathf.Max(min, maxSize);
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = min;
            label.resizeTextMaxSize = max;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
        }
    }
}
