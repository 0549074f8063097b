/*
 * Resolves UI strings for the current locale or a given one. Get searches the chosen locale's
 * LocaleDefinition, then the English one, then a built-in table of English and Romanian pairs, and
 * finally returns the key itself. GetRefusalText maps a SafeRefusal to a key and uses Get, falling
 * back to built-in refusal pairs and then the enum name. CurrentLocale is shared static state read
 * by callers such as LocalPersistenceView on every refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CrystalCommand.Core;
using CrystalCommand.Definitions;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Stringuri RO interne care lipsesc din LocaleDefinitions.
    /// </summary>
    public static class LocaleAdapter
    {
        /// <summary>
        /// Global and settable from anywhere; it defaults to Ro, so callers that pass no override
        /// get Romanian until it is changed.
        /// </summary>
        public static UiLocale CurrentLocale { get; set; } = UiLocale.Ro;

        public static string Get(string key, UiLocale? overrideLocale = null)
        {
            // A null or empty key gives an empty string, not the key.
            if (string.IsNullOrEmpty(key)) return string.Empty;
            UiLocale locale = overrideLocale ?? CurrentLocale;
            // Any locale other than Ro reads the English definitions.
            LocaleDefinition dict = locale == UiLocale.Ro ? LocaleDefinitions.Ro : LocaleDefinitions.En;
            // An entry that is present but empty counts as missing and falls through.
            if (dict != null && dict.TryGet(key, out string value) && !string.IsNullOrEmpty(value)) return value;
            // The English fallback is skipped when English was already the first lookup.
            if (locale != UiLocale.En && LocaleDefinitions.En != null && LocaleDefinitions.En.TryGet(key, out string enValue) && !string.IsNullOrEmpty(enValue))
                return enValue;
            // Example: with locale Ro, "audio_on" missing from both definitions returns "Sunet
            // activ", while an unknown key such as "foo" comes back as "foo".
            if (ExtraLiterals.TryGetValue(key, out var extra))
                return locale == UiLocale.Ro ? extra.ro : extra.en;
            return key;
        }

        /// <summary>
        /// Only these refusals have a lookup key; the others go straight to the fallback table or
        /// the enum name.
        /// </summary>
        private static readonly Dictionary<SafeRefusal, string> RefusalToKey = new()
        {
            { SafeRefusal.NotCommander, "refusal_not_commander" },
            { SafeRefusal.InsufficientCredits, "refusal_insufficient_credits" },
            { SafeRefusal.LimitReached, "refusal_limit_reached" },
            { SafeRefusal.InvalidDefinition, "refusal_invalid_definition" },
            { SafeRefusal.InvalidLane, "refusal_invalid_lane" },
            { SafeRefusal.InvalidMode, "refusal_invalid_mode" },
            { SafeRefusal.MatchAlreadyFinished, "refusal_match_already_finished" },
            { SafeRefusal.AlreadyClaimed, "refusal_already_claimed" },
            { SafeRefusal.UpgradeLocked, "refusal_upgrade_locked" }
        };

        /// <summary>
        /// Covers five refusals; any other refusal with no definition entry shows its enum member
        /// name.
        /// </summary>
        private static readonly Dictionary<SafeRefusal, (string en, string ro)> FallbackRefusalStrings = new()
        {
            { SafeRefusal.NotCommander, ("Only the commander may do that", "Doar comandantul poate face asta") },
            { SafeRefusal.InsufficientCredits, ("Not enough credits", "Credite insuficiente") },
            { SafeRefusal.LimitReached, ("Limit reached", "Limita atinsa") },
            { SafeRefusal.InvalidDefinition, ("That id is not valid", "Acest id nu este valid") },
            { SafeRefusal.InvalidLane, ("That lane is not valid", "Coridorul nu este valid") }
        };

        private static readonly Dictionary<string, (string en, string ro)> ExtraLiterals = new()
        {
            { "results_no_reward", ("Short run — no rewards claimed this run", "Misiune scurta — nu au fost revendicate recompense") },
            { "results_progression_saved", ("Progression saved", "Progres salvat") },
            { "results_pending_claim", ("Pending claim", "Revendicare in asteptare") },
            { "results_offline", ("Offline", "Offline") },
            { "results_secure_seed_ready", ("Secure seed ready", "Seed sigur gata") },
            { "results_dev_seed_used", ("Development seed used", "Seed de dezvoltare folosit") },
            { "results_replay_v1_ready", ("Replay v1 ready", "Replay v1 gata") },
            { "review_match_waiting", ("Waiting for server review", "In asteptarea revizuirii serverului") },
            { "review_match_claimed", ("Claimed and reviewed", "Revendicat si revizuit") },
            { "audio_muted", ("Muted", "Fara sunet") },
            { "audio_on", ("Audio on", "Sunet activ") },
            { "leader_Guardian", ("Guardian", "Gardian") },
            { "leader_Archivist", ("Archivist", "Arhivar") },
            { "leader_SkyForge", ("Sky Forge", "Forja Cerului") },
            { "match_start_paused", ("Off-server preview paused — secure offline or online preview starts the macro match.", "Previzualizare off-server pe pauza — porneste un meci macro securizat, offline sau online.") },
            { "total_xp", ("Total XP", "XP total") },
            { "credits_won", ("Credits won", "Credite castigate") },
            { "waiting_opponent", ("Waiting for opponent", "In asteptarea adversarului") },
            { "start_private", ("Create a private match", "Creeaza un meci privat") }
        };

        public static string GetRefusalText(SafeRefusal refusal, UiLocale? overrideLocale = null)
        {
            // None means no refusal and yields empty text.
            if (refusal == SafeRefusal.None) return string.Empty;
            UiLocale locale = overrideLocale ?? CurrentLocale;
            if (RefusalToKey.TryGetValue(refusal, out string key))
            {
                string localized = Get(key, locale);
                // Get returns the key itself when nothing matched, so a result equal to the key
                // means no localized text exists.
                if (!string.IsNullOrEmpty(localized) && localized != key) return localized;
            }
            if (FallbackRefusalStrings.TryGetValue(refusal, out var fb))
                return locale == UiLocale.Ro ? fb.ro : fb.en;
            return refusal.ToString();
        }

        // Separatori de mii independenti de cultura pentru creditele afisate.
        public static string FormatCredits(double amount)
        {
            // Negative amounts show as 0 and fractions are dropped, not rounded; for example,
            // 1234567.9 becomes "1,234,567" with the invariant comma separator.
            long whole = (long)Math.Max(0, Math.Floor(amount));
            return whole.ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
