/*
 * Holds an immutable snapshot of one finished match for the lobby HUD; every value is fixed in the
 * constructor and exposed through get-only properties.
 */
using CrystalCommand.Core;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Screen fülünden bağımsız, küçük ve test edilebilir sonuç özeti.
    /// Backend/reward/economy sonucu veya service yönetim yetkisi üretmez.
    /// </summary>
    public sealed class HudLobbyResult
    {
        /// <summary>
        /// Because isOnline defaults to false, a caller that omits it builds an offline result.
        /// </summary>
        public HudLobbyResult(
            string matchKey,
            MatchKind kind,
            MatchOutcome outcome,
            string reasonKey,
            LocalAwardStatus? award,
            long awardedXp,
            int levelBefore,
            int levelAfter,
            bool canReplay,
            bool isOnline = false)
        {
            // Null match and reason keys become empty strings, so readers of these two properties
            // never get null; all other arguments are stored exactly as given.
            MatchKey = matchKey ?? "";
            Kind = kind;
            Outcome = outcome;
            ReasonKey = reasonKey ?? "";
            Award = award;
            AwardedXp = awardedXp;
            LevelBefore = levelBefore;
            LevelAfter = levelAfter;
            CanReplay = canReplay;
            IsOnline = isOnline;
        }

        public string MatchKey { get; }
        public MatchKind Kind { get; }
        public MatchOutcome Outcome { get; }
        public string ReasonKey { get; }
        /// <summary>
        /// Unlike the other values, the award status is nullable and stays null when the caller
        /// passes none.
        /// </summary>
        public LocalAwardStatus? Award { get; }
        public long AwardedXp { get; }
        public int LevelBefore { get; }
        public int LevelAfter { get; }
        public bool CanReplay { get; }
        public bool IsOnline { get; }
    }
}
