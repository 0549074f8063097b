/*
 * Resolves UI strings from the EN and RO locale tables, renders them with a small printf-style
 * subset, and maps a fixed set of audio cues to alert text keys. Text and Format both go through
 * ResolveTemplate, which tries RO and then EN. Format also consults a lazily built EN/RO
 * comparison of missing keys, extra keys and placeholder-signature mismatches, and uses the EN
 * template when RO's placeholders differ. GetPlaceholderSignature and FormatTemplate share
 * TryParsePlaceholder, so validation and rendering agree on what counts as a placeholder. All
 * state is static: counters that lookups and formatting increment, and validation lists computed
 * once on first read and then reused. Exceptions from the locale and audio definition lookups are
 * caught and turned into fallbacks, counters or messages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CrystalCommand.Definitions;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Helper that resolves UI copy against the localization definitions
    /// (<see cref="LocaleDefinitions"/>) and the alert cue binding
    /// (<see cref="AudioDefinitions"/>).
    /// </summary>
    public static class LocaleBindings
    {
        /// <summary>
        /// Repository-relative authority path for all gameplay copy.
        /// </summary>
        public const string LocaleSourcePath = "src/shared/config/Strings.luau";

        /// <summary>
        /// Repository-relative authority path for cue -> alert text bindings.
        /// </summary>
        public const string AlertSourcePath = "src/client/ui/AudioManager.luau";

        /// <summary>
        /// Upper bounds for parsed placeholder width and float precision.
        /// </summary>
        private const int MaxFieldWidth = 65536;
        /// <summary>
        /// MaxFieldWidth caps every digit run that ParseBoundedInt reads, for both width and
        /// precision. MaxFloatPrecision then caps the precision that %f actually uses.
        /// </summary>
        private const int MaxFloatPrecision = 99;

        /// <summary>
        /// One-time RO/EN placeholder validation flag, shared by
        /// <see cref="MissingRoKeys"/>, <see cref="ExtraRoKeys"/>,
        /// <see cref="PlaceholderParityOk"/>, and the Format
        /// placeholder-mismatch fallback. Validation runs lazily on first read.
        /// </summary>
        private static bool _validated;

        /// <summary>
        /// Number of times a requested string could not be resolved in either
        /// locale.
        /// </summary>
        public static long MissingKeyCount { get; private set; }

        /// <summary>
        /// Number of times the RO locale fell back to EN.
        /// </summary>
        public static long EnFallbackCount { get; private set; }

        /// <summary>
        /// Number of times an RO template placeholder set did not match EN.
        /// </summary>
        public static long PlaceholderFallbackCount { get; private set; }

        /// <summary>
        /// Number of placeholders that had no matching argument.
        /// </summary>
        public static long FormatArgumentMissCount { get; private set; }

        /// <summary>
        /// Number of format calls that received surplus arguments.
        /// </summary>
        public static long FormatArgumentExtraCount { get; private set; }

        /// <summary>
        /// Number of placeholders whose argument could not be safely coerced.
        /// </summary>
        public static long FormatCoercionCount { get; private set; }

        /// <summary>
        /// Number of cue-alert lookups that requested a cue not in AudioDefinitions.
        /// </summary>
        public static long UnknownCueCount { get; private set; }

        /// <summary>
        /// True if validation could not inspect the localized contract.
        /// </summary>
        public static bool ValidationFailed { get; private set; }

        /// <summary>
        /// SHA-256 recorded for <see cref="LocaleSourcePath"/> in the EN
        /// locale's source hashes, or an empty string if unavailable.
        /// </summary>
        public static string LocaleSourceSha256
        {
            get
            {
                try
                {
                    // Reads the EN locale's hash table, keyed by the repository path.
                    IReadOnlyDictionary<string, string> hashes = LocaleDefinitions.En.SourceHashes;
                    string hash;
                    // A missing table, a missing entry and a present entry holding null all end in
                    // the empty-string result.
                    if (hashes != null && hashes.TryGetValue(LocaleSourcePath, out hash) && hash != null)
                    {
                        return hash;
                    }
                }
                catch (Exception)
                {
                    // Fall through; never throw from a diagnostic read.
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Diagnostic snapshot of the most recent missing key (empty string if
        /// none has been seen since the last <see cref="ResetCounters"/>).
        /// </summary>
        public static string LastMissingKey { get; private set; } = string.Empty;

        /// <summary>
        /// Resets diagnostic counters. Tests should call this in setup so
        /// counter assertions are deterministic.
        /// </summary>
        public static void ResetCounters()
        {
            // Clears every counter and LastMissingKey. The cached validation lists and
            // ValidationFailed are left as they are, so validation does not run again.
            MissingKeyCount = 0;
            EnFallbackCount = 0;
            PlaceholderFallbackCount = 0;
            FormatArgumentMissCount = 0;
            FormatArgumentExtraCount = 0;
            FormatCoercionCount = 0;
            UnknownCueCount = 0;
            LastMissingKey = string.Empty;
        }

        /// <summary>EN keys absent from RO, sorted ordinally.</summary>
        public static IReadOnlyList<string> MissingRoKeys
        {
            get
            {
                // The first read of any of these properties triggers the one-time EN/RO
                // comparison. Later reads return the same cached collection.
                EnsureValidated();
                return _missingRoKeys;
            }
        }

        /// <summary>Keys where the ordered EN/RO placeholder signatures differ.</summary>
        public static IReadOnlyList<string> PlaceholderMismatchKeys
        {
            get
            {
                EnsureValidated();
                return _placeholderMismatchKeys;
            }
        }

        /// <summary>RO keys absent from EN, sorted ordinally.</summary>
        public static IReadOnlyList<string> ExtraRoKeys
        {
            get
            {
                EnsureValidated();
                return _extraRoKeys;
            }
        }

        /// <summary>
        /// True when every EN key exists in RO, every RO key exists in EN,
        /// and all ordered placeholder signatures match.
        /// </summary>
        public static bool PlaceholderParityOk
        {
            get
            {
                EnsureValidated();
                // A failed validation reports false even when the lists are empty, because the
                // lists hold only what was collected before the exception.
                if (ValidationFailed)
                {
                    return false;
                }
                return _missingRoKeys.Count == 0
                    && _placeholderMismatchKeys.Count == 0
                    && _extraRoKeys.Count == 0;
            }
        }

        /// <summary>
        /// Returns the ordered placeholder signature for a translation
        /// template. Escaped percents and unsupported formats are ignored.
        /// </summary>
        public static IReadOnlyList<string> GetPlaceholderSignature(string template)
        {
            // Example: "%5.2f of %s (100%%)" yields ["%f", "%s"]. Flags, width and precision are
            // dropped from each token, and the escaped percent is skipped.
            List<string> tokens = new List<string>();
            if (template == null)
            {
                // A null template yields an empty signature. In validation, a null EN value
                // therefore matches any RO value that has no supported placeholders.
                return new ReadOnlyCollection<string>(tokens);
            }

            int length = template.Length;
            int index = 0;
            while (index < length)
            {
                if (template[index] != '%')
                {
                    index++;
                    continue;
                }

                // A doubled percent is a literal and is skipped as a pair, so the second '%' is
                // never read as the start of a placeholder.
                if (index + 1 < length && template[index + 1] == '%')
                {
                    index += 2;
                    continue;
                }

                Placeholder placeholder;
                // On success the scan jumps past the whole placeholder text, including its flags,
                // width and precision.
                if (TryParsePlaceholder(template, index, out placeholder))
                {
                    tokens.Add(placeholder.Token);
                    index = placeholder.Start + placeholder.Length;
                    continue;
                }

                // A '%' that does not parse, such as "%x" or a trailing '%', adds no token.
                // Scanning resumes at the next character.
                index++;
            }

            return new ReadOnlyCollection<string>(tokens);
        }

        private static void EnsureValidated()
        {
            // Results are computed once. After the flag is set, later changes to the locale tables
            // are not reflected in the lists.
            if (_validated)
            {
                return;
            }

            // The lists are filled locally and assigned to the static fields only at the end, so
            // the fields keep their empty defaults until the comparison finishes.
            List<string> missingRoKeys = new List<string>();
            List<string> placeholderMismatchKeys = new List<string>();
            List<string> extraRoKeys = new List<string>();

            try
            {
                LocaleDefinition en = LocaleDefinitions.En;
                LocaleDefinition ro = LocaleDefinitions.Ro;

                // EN-driven pass: find EN keys missing from RO or whose
                // ordered placeholder signature differs.
                IReadOnlyDictionary<string, string> enStrings = en.Strings;
                IReadOnlyDictionary<string, string> roStrings = ro.Strings;

                // The EN pass drives both the missing check and the mismatch check. Because of the
                // continue, a key missing from RO is never also listed as a mismatch.
                foreach (KeyValuePair<string, string> kvp in enStrings)
                {
                    string roValue;
                    // An RO entry that exists but holds null counts as missing. This matches
                    // ResolveTemplate, which also falls back to EN for a null RO value.
                    if (!ro.TryGet(kvp.Key, out roValue) || roValue == null)
                    {
                        missingRoKeys.Add(kvp.Key);
                        continue;
                    }

                    // Signatures compare order as well as kind. EN "%s has %d" against RO "%d ...
                    // %s" is a mismatch even though both hold one %s and one %d.
                    if (!SignaturesEqual(
                            GetPlaceholderSignature(kvp.Value),
                            GetPlaceholderSignature(roValue)))
                    {
                        placeholderMismatchKeys.Add(kvp.Key);
                    }
                }

                // RO-driven pass: find RO keys missing from EN.
                foreach (KeyValuePair<string, string> kvp in roStrings)
                {
                    string enValue;
                    // Only TryGet's result is checked here. This differs from the EN pass, which
                    // also treats a null RO value as missing.
                    if (!en.TryGet(kvp.Key, out enValue))
                    {
                        extraRoKeys.Add(kvp.Key);
                    }
                }
            }
            catch (Exception)
            {
                // An exception stops the whole comparison. Whatever keys were collected so far are
                // still sorted and stored below, and PlaceholderParityOk then reports false.
                ValidationFailed = true;
            }

            // Stable ordinal ordering so tests can use deterministic comparisons.
            missingRoKeys.Sort(StringComparer.Ordinal);
            placeholderMismatchKeys.Sort(StringComparer.Ordinal);
            extraRoKeys.Sort(StringComparer.Ordinal);

            _missingRoKeys = new ReadOnlyCollection<string>(missingRoKeys);
            _placeholderMismatchKeys = new ReadOnlyCollection<string>(placeholderMismatchKeys);
            _extraRoKeys = new ReadOnlyCollection<string>(extraRoKeys);
            // The flag is set even when validation failed, so a failure is not retried on later
            // reads.
            _validated = true;
        }

        private static bool SignaturesEqual(
            IReadOnlyList<string> left,
            IReadOnlyList<string> right)
        {
            // Different token counts mean an argument is added or dropped between the two locales.
            if (left.Count != right.Count)
            {
                return false;
            }

            for (int i = 0; i < left.Count; i++)
            {
                // Ordinal comparison is exact here, since each token is '%' plus one of four ASCII
                // verbs.
                if (!string.Equals(left[i], right[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Linear search over the sorted mismatch list. Format calls it only for RO, and it ensures
        /// validation has run before reading the list.
        /// </summary>
        private static bool IsPlaceholderMismatch(string key)
        {
            EnsureValidated();
            for (int i = 0; i < _placeholderMismatchKeys.Count; i++)
            {
                if (string.Equals(_placeholderMismatchKeys[i], key, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves a translation key for the requested locale. RO falls back
        /// to EN on a missing RO key, and finally to the key itself if EN also
        /// misses.
        /// </summary>
        public static string Text(string key, UiLocale? locale = null)
        {
            // Null or empty keys return empty text without touching any counter.
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // Without an explicit locale, the adapter's current locale decides which table is
            // tried first.
            UiLocale target = locale ?? LocaleAdapter.CurrentLocale;
            string value = ResolveTemplate(key, target);
            // When neither locale has the key, the key itself is returned as the visible text and
            // the miss is recorded in both MissingKeyCount and LastMissingKey.
            if (value == null)
            {
                MissingKeyCount++;
                LastMissingKey = key;
                return key;
            }

            return value;
        }

        /// <summary>
        /// Resolves and formats a translation key for the requested locale.
        /// For RO, a placeholder mismatch falls back to the EN template.
        /// </summary>
        public static string Format(string key, UiLocale? locale, params object[] args)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // Resolution and miss handling are the same as in Text. A missing key is returned
            // unformatted, and the arguments are never inspected.
            UiLocale target = locale ?? LocaleAdapter.CurrentLocale;
            string template = ResolveTemplate(key, target);
            if (template == null)
            {
                MissingKeyCount++;
                LastMissingKey = key;
                return key;
            }

            // RO placeholder mismatch -> explicit EN template fallback first.
            string enTemplate;
            // Only RO takes this path. The EN template replaces the RO one when validation
            // recorded a signature mismatch for this key, so the arguments line up with EN's
            // placeholders. Example: EN "%d of %d" with an RO value holding a single %d formats
            // with the EN text.
            if (target == UiLocale.Ro
                && IsPlaceholderMismatch(key)
                && TryGetEnValue(key, out enTemplate))
            {
                // The counter rises only when the EN template was actually found and swapped in.
                PlaceholderFallbackCount++;
                template = enTemplate;
            }

            return FormatTemplate(template, args);
        }

        private static string ResolveTemplate(string key, UiLocale target)
        {
            try
            {
                // For RO, a missing or null RO value falls back to EN and increments
                // EnFallbackCount. For EN there is no further fallback.
                if (target == UiLocale.Ro)
                {
                    string roValue;
                    if (LocaleDefinitions.Ro.TryGet(key, out roValue) && roValue != null)
                    {
                        return roValue;
                    }

                    string fallbackValue;
                    if (LocaleDefinitions.En.TryGet(key, out fallbackValue) && fallbackValue != null)
                    {
                        EnFallbackCount++;
                        return fallbackValue;
                    }

                    // Null tells Text and Format to count a miss and return the key.
                    return null;
                }

                string enValue;
                if (LocaleDefinitions.En.TryGet(key, out enValue) && enValue != null)
                {
                    return enValue;
                }

                return null;
            }
            catch (Exception)
            {
                // Any exception from the definition tables is treated the same as a missing key.
                return null;
            }
        }

        private static bool TryGetEnValue(string key, out string value)
        {
            try
            {
                // Used only by Format's RO fallback. Unlike ResolveTemplate, it changes no
                // counter.
                if (LocaleDefinitions.En.TryGet(key, out value) && value != null)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Formats a template using the supported printf subset.
        ///
        /// Behavior summary:
        /// - Supported verbs only: %s, %d, %i, %f, with optional flags,
        ///   width, and '.precision'.
        /// - Unsupported verbs pass through literally and do NOT consume args.
        /// - Missing args increment FormatArgumentMissCount and the
        ///   placeholder is left literal.
        /// - Surplus args increment FormatArgumentExtraCount and are ignored.
        /// - Integral floating-point values are accepted for %d/%i; other
        ///   floating-point values are truncated and counted as coercions.
        /// - A non-numeric argument for a numeric verb increments FormatCoercionCount;
        ///   the placeholder is left literal.
        /// </summary>
        public static string FormatTemplate(string template, params object[] args)
        {
            // A null template formats to empty text without counting argument misses or extras.
            if (template == null)
            {
                return string.Empty;
            }

            // A null params array, as from FormatTemplate(t, null), is treated as no arguments, so
            // every supported placeholder becomes a miss.
            if (args == null)
            {
                args = new object[0];
            }

            int length = template.Length;
            StringBuilder builder = new StringBuilder(length);
            int index = 0;
            // argIndex counts parsed placeholders. Each one takes one argument position whether or
            // not an argument exists there.
            int argIndex = 0;

            while (index < length)
            {
                char c = template[index];
                if (c != '%')
                {
                    builder.Append(c);
                    index++;
                    continue;
                }

                // %% writes a single '%' and consumes no argument.
                if (index + 1 < length && template[index + 1] == '%')
                {
                    builder.Append('%');
                    index += 2;
                    continue;
                }

                Placeholder placeholder;
                // A '%' that does not begin a supported placeholder is copied as is, and the
                // characters after it are copied normally. No argument is consumed, so "%x and %s"
                // with ["a"] gives "%x and a".
                if (!TryParsePlaceholder(template, index, out placeholder))
                {
                    builder.Append('%');
                    index++;
                    continue;
                }

                int currentArg = argIndex;
                argIndex++;
                // Example: "%s vs %s" with the single argument "Red" gives "Red vs %s" and adds 1
                // to FormatArgumentMissCount.
                if (currentArg >= args.Length)
                {
                    FormatArgumentMissCount++;
                    // Leave the literal placeholder text in place.
                    builder.Append(template, placeholder.Start, placeholder.Length);
                    index = placeholder.Start + placeholder.Length;
                    continue;
                }

                // A coercion failure inside AppendFormatted still uses up this argument, so the
                // next placeholder takes the next one.
                AppendFormatted(builder, template, placeholder, args[currentArg]);
                index = placeholder.Start + placeholder.Length;
            }

            // Surplus is counted once per call, however many extra arguments there are: "%s" with
            // three arguments adds 1.
            if (argIndex < args.Length)
            {
                FormatArgumentExtraCount += 1;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Parsed form of one placeholder. Start and Length locate the full text, such as "%-8.2f",
        /// so it can be copied back literally. Token is only '%' plus the verb and forms the
        /// validation signature. Width and Precision are -1 when absent.
        /// </summary>
        private struct Placeholder
        {
            public int Start;
            public int Length;
            public string Token;
            public char Conversion;
            public string Flags;
            public int Width;
            public int Precision;

            public Placeholder(
                int start,
                int length,
                string token,
                char conversion,
                string flags,
                int width,
                int precision)
            {
                Start = start;
                Length = length;
                Token = token;
                Conversion = conversion;
                // Flags is non-null after this constructor, so AppendPadded can call IndexOf on
                // it. Only placeholders from a successful parse reach the append methods.
                Flags = flags ?? string.Empty;
                Width = width;
                Precision = precision;
            }
        }

        private static void AppendFormatted(
            StringBuilder builder,
            string template,
            Placeholder placeholder,
            object argument)
        {
            // Dispatch is by verb only. Flags other than '-' and '0', such as '+', ' ' and '#',
            // are accepted by the parser but change nothing in any branch.
            switch (placeholder.Conversion)
            {
                case 's':
                    AppendString(builder, placeholder, argument);
                    break;
                case 'd':
                case 'i':
                    AppendInteger(builder, template, placeholder, argument);
                    break;
                case 'f':
                    AppendFixed(builder, template, placeholder, argument);
                    break;
                default:
                    // Unsupported verbs should have been filtered during parsing.
                    builder.Append(template, placeholder.Start, placeholder.Length);
                    break;
            }
        }

        private static void AppendString(
            StringBuilder builder,
            Placeholder placeholder,
            object argument)
        {
            string text;
            // A null argument still consumes its slot and renders as the text nil. It is not
            // counted as a miss.
            if (argument == null)
            {
                text = "nil";
            }
            else
            {
                try
                {
                    // IFormattable values use the invariant culture, so 1.5 renders as "1.5" under
                    // any current culture. Precision is ignored for %s, so "%.3s" does not
                    // truncate.
                    IFormattable formattable = argument as IFormattable;
                    text = formattable != null
                        ? formattable.ToString(null, CultureInfo.InvariantCulture)
                        : argument.ToString();
                }
                catch (Exception)
                {
                    // An exception from the argument's own ToString yields empty text instead of
                    // propagating.
                    text = string.Empty;
                }
            }

            if (text == null)
            {
                text = string.Empty;
            }

            // numeric is false, so zero padding on %s puts zeros before the whole text and does no
            // sign handling.
            AppendPadded(builder, text, placeholder, false);
        }

        private static void AppendInteger(
            StringBuilder builder,
            string template,
            Placeholder placeholder,
            object argument)
        {
            string text;
            // Integer types format directly. Precision is ignored for %d and %i. Example: "%05d"
            // with -42 becomes "-0042" through AppendPadded.
            if (TryFormatIntegral(argument, out text))
            {
                AppendPadded(builder, text, placeholder, true);
                return;
            }

            if (IsFloatingPoint(argument))
            {
                // An integral floating-point value is rendered like an integer.
                if (TryFormatIntegralFloatingPoint(argument, out text))
                {
                    AppendPadded(builder, text, placeholder, true);
                    return;
                }

                // Example: 3.0 prints "3" with no counter change. 3.7 prints "3" and -3.7 prints
                // "-3", and each of those increments FormatCoercionCount.
                FormatCoercionCount++;
                // Non-integral float routed through %d: truncate toward zero.
                if (TryTruncateFloatingPoint(argument, out text))
                {
                    AppendPadded(builder, text, placeholder, true);
                    return;
                }

                // NaN and infinity cannot be truncated, so the placeholder text stays literal. The
                // coercion was already counted above.
                builder.Append(template, placeholder.Start, placeholder.Length);
                return;
            }

            // Any other type, including null, bool and strings such as "12", is not parsed. The
            // placeholder stays literal and counts as one coercion.
            FormatCoercionCount++;
            builder.Append(template, placeholder.Start, placeholder.Length);
        }

        private static void AppendFixed(
            StringBuilder builder,
            string template,
            Placeholder placeholder,
            object argument)
        {
            string text;
            // Non-numeric arguments, NaN, infinity and formatting exceptions all leave the
            // placeholder literal and count one coercion.
            if (!IsNumeric(argument) || !TryFormatFixedPoint(argument, placeholder, out text))
            {
                FormatCoercionCount++;
                builder.Append(template, placeholder.Start, placeholder.Length);
                return;
            }

            AppendPadded(builder, text, placeholder, true);
        }

        private static void AppendPadded(
            StringBuilder builder,
            string text,
            Placeholder placeholder,
            bool numeric)
        {
            if (text == null)
            {
                text = string.Empty;
            }

            int width = placeholder.Width;
            // An absent width of -1 is always at most the text length, so no padding applies.
            if (width <= text.Length)
            {
                builder.Append(text);
                return;
            }

            int padding = width - text.Length;
            // '-' takes precedence over '0': "%-05d" with 7 gives "7" followed by four spaces.
            bool leftAlign = placeholder.Flags.IndexOf('-') >= 0;
            bool zeroPad = !leftAlign
                && placeholder.Flags.IndexOf('0') >= 0;

            if (leftAlign)
            {
                builder.Append(text);
                builder.Append(' ', padding);
                return;
            }

            if (zeroPad)
            {
                // Numeric zero padding keeps a leading sign first.
                int signPrefix = 0;
                // For %s, numeric is false, so a leading '-' is treated as ordinary text and the
                // zeros go before it.
                if (numeric && text.Length > 0)
                {
                    char first = text[0];
                    if (first == '-' || first == '+')
                    {
                        signPrefix = 1;
                    }
                }

                // With signPrefix 0, this first Append copies nothing.
                builder.Append(text, 0, signPrefix);
                builder.Append('0', padding);
                builder.Append(text, signPrefix, text.Length - signPrefix);
                return;
            }

            // Right alignment is the default: "%6.2f" with 3.14159 gives "  3.14".
            builder.Append(' ', padding);
            builder.Append(text);
        }

        /// <summary>
        /// Covers the eight built-in integer types. char and bool are not included, so they fall to
        /// the coercion path.
        /// </summary>
        private static bool IsIntegral(object argument)
        {
            return argument is sbyte
                || argument is byte
                || argument is short
                || argument is ushort
                || argument is int
                || argument is uint
                || argument is long
                || argument is ulong;
        }

        /// <summary>
        /// decimal is grouped with float and double. %d therefore treats it like a floating value,
        /// and %f formats it with decimal's own formatting.
        /// </summary>
        private static bool IsFloatingPoint(object argument)
        {
            return argument is float
                || argument is double
                || argument is decimal;
        }

        private static bool IsNumeric(object argument)
        {
            return IsIntegral(argument) || IsFloatingPoint(argument);
        }

        /// <summary>
        /// Each type is unboxed to its exact type and printed with the invariant culture, so the
        /// output has no group separators and uses a plain '-' sign.
        /// </summary>
        private static bool TryFormatIntegral(object argument, out string text)
        {
            if (argument is sbyte)
            {
                text = ((sbyte)argument).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is byte)
            {
                text = ((byte)argument).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is short)
            {
                text = ((short)argument).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is ushort)
            {
                text = ((ushort)argument).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is int)
            {
                text = ((int)argument).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is uint)
            {
                text = ((uint)argument).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is long)
            {
                text = ((long)argument).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is ulong)
            {
                text = ((ulong)argument).ToString(CultureInfo.InvariantCulture);
                return true;
            }

            text = null;
            return false;
        }

        private static bool TryFormatIntegralFloatingPoint(object argument, out string text)
        {
            if (argument is float)
            {
                float value = (float)argument;
                // Infinity would pass the fractional test because Truncate returns it unchanged,
                // hence the explicit check before comparing.
                if (float.IsNaN(value) || float.IsInfinity(value)
                    || value != Math.Truncate(value))
                {
                    text = null;
                    return false;
                }
                // F0 prints every digit of the whole number with no exponent: 1e20 as a double
                // renders as a 1 followed by twenty zeros, not "1E+20".
                text = Math.Truncate(value).ToString("F0", CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is double)
            {
                double value = (double)argument;
                if (double.IsNaN(value) || double.IsInfinity(value)
                    || value != Math.Truncate(value))
                {
                    text = null;
                    return false;
                }
                text = Math.Truncate(value).ToString("F0", CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is decimal)
            {
                decimal value = (decimal)argument;
                // decimal has no NaN or infinity, so only the fractional check is needed. 5.00m
                // passes and prints "5".
                if (value != decimal.Truncate(value))
                {
                    text = null;
                    return false;
                }
                text = decimal.Truncate(value).ToString("F0", CultureInfo.InvariantCulture);
                return true;
            }

            text = null;
            return false;
        }

        /// <summary>
        /// Reached only after the fractional test failed. It rounds toward zero rather than to
        /// nearest: 2.9 gives "2" and -2.9 gives "-2".
        /// </summary>
        private static bool TryTruncateFloatingPoint(object argument, out string text)
        {
            if (argument is float)
            {
                float value = (float)argument;
                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    text = null;
                    return false;
                }
                text = Math.Truncate(value).ToString("F0", CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is double)
            {
                double value = (double)argument;
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    text = null;
                    return false;
                }
                text = Math.Truncate(value).ToString("F0", CultureInfo.InvariantCulture);
                return true;
            }
            if (argument is decimal)
            {
                decimal value = (decimal)argument;
                // decimal always succeeds here, since it cannot be NaN or infinite.
                text = decimal.Truncate(value).ToString("F0", CultureInfo.InvariantCulture);
                return true;
            }

            text = null;
            return false;
        }

        private static bool TryFormatFixedPoint(
            object argument,
            Placeholder placeholder,
            out string text)
        {
            // An absent precision of -1 means six digits: "%f" with 2.5 gives "2.500000".
            int precision = placeholder.Precision >= 0 ? placeholder.Precision : 6;
            // Parsed precision can reach 65536, so it is clamped again before the F format string
            // is built: "%.150f" uses F99.
            if (precision > MaxFloatPrecision)
            {
                precision = MaxFloatPrecision;
            }
            string format = "F" + precision.ToString(CultureInfo.InvariantCulture);

            try
            {
                // decimal keeps its own digits, so 0.1m with "%.2f" prints "0.10".
                if (argument is decimal)
                {
                    text = ((decimal)argument).ToString(format, CultureInfo.InvariantCulture);
                    return true;
                }
                if (argument is double)
                {
                    double value = (double)argument;
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        text = null;
                        return false;
                    }
                    text = value.ToString(format, CultureInfo.InvariantCulture);
                    return true;
                }
                if (argument is float)
                {
                    float value = (float)argument;
                    if (float.IsNaN(value) || float.IsInfinity(value))
                    {
                        text = null;
                        return false;
                    }
                    // float is widened to double first, and the widened value can expose binary
                    // digits. 0.1f with "%.10f" prints 0.1000000015.
                    text = ((double)value).ToString(format, CultureInfo.InvariantCulture);
                    return true;
                }
                if (IsIntegral(argument))
                {
                    // Integer arguments go through double, so "%.2f" with 7 prints "7.00".
                    double value = Convert.ToDouble(argument, CultureInfo.InvariantCulture);
                    text = value.ToString(format, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception)
            {
                // Any exception from conversion or formatting becomes a coercion in AppendFixed.
                text = null;
                return false;
            }

            text = null;
            return false;
        }

        /// <summary>
        /// Accepted form is '%', then flags, then optional width digits, then an optional '.' with
        /// digits, then one of d, i, s, f. Anything else returns false, and the caller treats the
        /// '%' as a literal. Example: "%-08.3f" gives flags "-0", width 8, precision 3, token "%f"
        /// and length 7.
        /// </summary>
        private static bool TryParsePlaceholder(string template, int index, out Placeholder placeholder)
        {
            placeholder = default(Placeholder);
            if (template == null)
            {
                return false;
            }

            int length = template.Length;
            if (index < 0 || index >= length || template[index] != '%')
            {
                return false;
            }

            if (index + 1 >= length || template[index + 1] == '%')
            {
                // %% is handled by the caller; guard defensively here too.
                return false;
            }

            int cursor = index + 1;

            // Flags: any combination of '-', '+', ' ', '#', '0' is accepted
            // syntactically; the conversion check below rejects anything
            // other than the four supported verbs.
            int flagStart = cursor;
            // Because '0' is a flag, "%08d" is read as flag '0' plus width 8. "%00d" has flags
            // "00" and no width.
            while (cursor < length && IsFlag(template[cursor]))
            {
                cursor++;
            }
            string flags = template.Substring(flagStart, cursor - flagStart);

            // Width: a run of one or more digits.
            int width = -1;
            int widthStart = cursor;
            while (cursor < length && template[cursor] >= '0' && template[cursor] <= '9')
            {
                cursor++;
            }
            if (cursor > widthStart)
            {
                // Very large widths are capped instead of overflowing; see ParseBoundedInt.
                width = ParseBoundedInt(template, widthStart, cursor - widthStart);
            }

            // Precision: '.' followed by one or more digits.
            int precision = -1;
            // Without a '.', precision stays -1. A '.' with no digits after it fails the whole
            // parse.
            if (cursor < length && template[cursor] == '.')
            {
                int precisionStart = cursor + 1;
                int precisionEnd = precisionStart;
                while (precisionEnd < length
                    && template[precisionEnd] >= '0'
                    && template[precisionEnd] <= '9')
                {
                    precisionEnd++;
                }

                if (precisionEnd == precisionStart)
                {
                    // '.' without digits is treated as an unsupported form.
                    return false;
                }

                precision = ParseBoundedInt(template, precisionStart, precisionEnd - precisionStart);
                cursor = precisionEnd;
            }

            // A template that ends inside a placeholder, such as "50%" or "%5", has no verb, so
            // that text is not a placeholder.
            if (cursor >= length)
            {
                return false;
            }

            char conversion = template[cursor];
            switch (conversion)
            {
                case 'd':
                case 'i':
                case 's':
                case 'f':
                    break;
                default:
                    return false;
            }

            // The token drops flags, width and precision, so "%5d" and "%d" compare equal in the
            // EN/RO signature check.
            string token = "%" + conversion.ToString();
            placeholder = new Placeholder(
                start: index,
                length: (cursor + 1) - index,
                token: token,
                conversion: conversion,
                flags: flags,
                width: width,
                precision: precision);
            return true;
        }

        private static bool IsFlag(char value)
        {
            return value == '-' || value == '+' || value == ' ' || value == '#' || value == '0';
        }

        /// <summary>
        /// Reads the digit run left to right and returns MaxFieldWidth instead of overflowing.
        /// "70000" reaches 7000, and on the last digit 7000 &gt; (65536 - 0) / 10 = 6553, so 65536
        /// is returned. "65535" reaches 6553, and 6553 is not &gt; 6553, so it yields 65535.
        /// </summary>
        private static int ParseBoundedInt(string template, int start, int count)
        {
            int value = 0;
            for (int i = start; i < start + count; i++)
            {
                int digit = template[i] - '0';
                if (value > (MaxFieldWidth - digit) / 10)
                {
                    return MaxFieldWidth;
                }
                value = value * 10 + digit;
            }
            return value;
        }

        /// <summary>
        /// Looks up the locale-text key that backs an audio cue's HUD alert.
        /// Returns false when the cue has no bound text key.
        /// </summary>
        public static bool TryGetCueAlertKey(string cueId, out string textKey)
        {
            // A null or empty cue ID never matches. textKey is always set to a non-null string, so
            // callers can use it without a null check.
            if (string.IsNullOrEmpty(cueId))
            {
                textKey = string.Empty;
                return false;
            }

            string key;
            // The lookup is ordinal and case-sensitive, because of the comparer given in
            // CreateCueAlertKeys.
            if (CueAlertKeys.TryGetValue(cueId, out key))
            {
                textKey = key;
                return true;
            }

            textKey = string.Empty;
            return false;
        }

        /// <summary>
        /// Resolves the localized HUD alert text for an audio cue. Returns
        /// empty string and increments <see cref="UnknownCueCount"/> for
        /// unknown cues.
        /// </summary>
        public static string CueAlertText(string cueId, UiLocale? locale = null)
        {
            // A cue must be known to AudioDefinitions before the local table is consulted. Only
            // this check counts unknown cues, so a known cue with no bound alert key returns empty
            // without a count.
            if (string.IsNullOrEmpty(cueId) || !IsKnownCue(cueId))
            {
                UnknownCueCount++;
                return string.Empty;
            }

            string textKey;
            if (!TryGetCueAlertKey(cueId, out textKey))
            {
                return string.Empty;
            }
            // Text applies the usual RO-to-EN-to-key fallback and its missing-key counter.
            return Text(textKey, locale);
        }

        /// <summary>
        /// Validates that every cue ID listed in <see cref="CueIds"/> is
        /// present in <see cref="AudioDefinitions"/> and that its alert key
        /// exists in both EN and RO. Returns a list of human readable problem
        /// messages; an empty list means valid.
        /// </summary>
        public static IReadOnlyList<string> ValidateCueBindings()
        {
            List<string> problems = new List<string>();
            try
            {
                // Index i pairs the two parallel arrays, so CueIds and CueTextKeys must keep the
                // same length and order.
                for (int i = 0; i < CueIds.Length; i++)
                {
                    string cueId = CueIds[i];
                    string alertKey = CueTextKeys[i];

                    // All three checks run for every cue, so one cue can produce up to three
                    // messages, and the loop does not stop at the first problem.
                    if (!IsKnownCue(cueId))
                    {
                        problems.Add("Cue '" + cueId + "' is not present in AudioDefinitions.");
                    }

                    string en;
                    // Only key presence is checked here. The alert text's placeholders are not
                    // compared.
                    if (!LocaleDefinitions.En.TryGet(alertKey, out en))
                    {
                        problems.Add("Alert key '" + alertKey + "' for cue '" + cueId + "' is missing in locale 'en'.");
                    }

                    string ro;
                    if (!LocaleDefinitions.Ro.TryGet(alertKey, out ro))
                    {
                        problems.Add("Alert key '" + alertKey + "' for cue '" + cueId + "' is missing in locale 'ro'.");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop. Problems found before it stay in the list next to
                // this message.
                problems.Add("Cue binding validation failed: " + ex.GetType().Name);
            }

            return new ReadOnlyCollection<string>(problems);
        }

        private static bool IsKnownCue(string cueId)
        {
            try
            {
                // Any exception from the audio table counts as an unknown cue.
                return AudioDefinitions.Contains(cueId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the ordinal map from the parallel arrays. Because the indexer assigns, a repeated
        /// cue ID would keep its last key rather than throw.
        /// </summary>
        private static Dictionary<string, string> CreateCueAlertKeys()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>(
                CueIds.Length,
                StringComparer.Ordinal);
            for (int i = 0; i < CueIds.Length; i++)
            {
                dictionary[CueIds[i]] = CueTextKeys[i];
            }
            return dictionary;
        }

        // Cue IDs that have a bound HUD alert text.
        private static readonly string[] CueIds =
        {
            "BaseAttacked",
            "AllyAttacked",
            "HarvesterAttacked",
        };

        /// <summary>
        /// Per-cue localization keys that line up positionally with
        /// <see cref="CueIds"/>.
        /// </summary>
        private static readonly string[] CueTextKeys =
        {
            "baseUnderAttack",
            "allyUnderAttack",
            "harvesterUnderAttack",
        };

        /// <summary>
        /// Static initializers run in text order, so CueIds and CueTextKeys above are already set
        /// when this runs. Moving this field above them would make CreateCueAlertKeys read null
        /// arrays.
        /// </summary>
        private static readonly Dictionary<string, string> CueAlertKeys = CreateCueAlertKeys();

        /// <summary>
        /// Must stay above the three fields below for the same text-order reason. They share this
        /// empty list until EnsureValidated replaces them.
        /// </summary>
        private static readonly ReadOnlyCollection<string> EmptyKeyList =
            new ReadOnlyCollection<string>(new string[0]);

        private static ReadOnlyCollection<string> _missingRoKeys = EmptyKeyList;
        private static ReadOnlyCollection<string> _placeholderMismatchKeys = EmptyKeyList;
        private static ReadOnlyCollection<string> _extraRoKeys = EmptyKeyList;
    }
}
