/*
 * Immutable result types built by the online coordinator: state and error enums, per-mode counts,
 * the commander profile with its recent award decisions, and leaderboard rows and pages. The
 * classes only store their constructor arguments; all checks happen in the parser that builds
 * them.
 */
using System.Collections.Generic;

namespace CrystalCommand.Networking
{
    /// <summary>
    /// Idle is the value before any refresh and Confirmed follows each successful parse; the other
    /// values record how the last request ended badly.
    /// </summary>
    public enum OnlineProfileState { Idle, Confirmed, Failed, NotSignedIn, Incompatible }

    /// <summary>
    /// Busy, InvalidPage and Cancelled change Error without changing OnlineProfileState.
    /// </summary>
    public enum OnlineProfileError { None, MissingSession, Busy, InvalidPage, Cancelled, Incompatible, RequestFailed }

    /// <summary>
    /// Pending means no decision was found; MetadataFailed covers unreadable decisions as well as
    /// failed profile fetches.
    /// </summary>
    public enum OnlineMatchProgressStatus { Pending, Awarded, NotEligible, MetadataFailed }

    public sealed class OnlineCommanderStats
    {
        /// <summary>
        /// The parser has checked each count to be non-negative.
        /// </summary>
        public OnlineCommanderStats(int matches, int wins, int losses)
        {
            Matches = matches;
            Wins = wins;
            Losses = losses;
        }

        public int Matches { get; }
        public int Wins { get; }
        public int Losses { get; }
    }

    /// <summary>The signed-in commander's confirmed online progress; <see cref="ModeStats"/> holds "pvp" and "coop".</summary>
    public sealed class OnlineCommanderProfile
    {
        /// <summary>
        /// The collections are stored as given, not copied; the coordinator builds a new dictionary
        /// and list for each parse.
        /// </summary>
        public OnlineCommanderProfile(string username, int level, long totalXp, IReadOnlyDictionary<string, OnlineCommanderStats> modeStats, IReadOnlyList<OnlineMatchProgress> recentMatches)
        {
            Username = username;
            Level = level;
            TotalXp = totalXp;
            ModeStats = modeStats;
            RecentMatches = recentMatches;
        }

        public string Username { get; }
        public int Level { get; }
        public long TotalXp { get; }
        public IReadOnlyDictionary<string, OnlineCommanderStats> ModeStats { get; }
        /// <summary>The server's award decisions for the account's latest matches.</summary>
        public IReadOnlyList<OnlineMatchProgress> RecentMatches { get; }
    }

    public sealed class OnlineMatchProgress
    {
        /// <summary>
        /// In the coordinator, Match is null only when no match was asked about, and Xp is nonzero
        /// only for Awarded.
        /// </summary>
        public OnlineMatchProgress(MatchStamp? match, OnlineMatchProgressStatus status, long xp)
        {
            Match = match;
            Status = status;
            Xp = xp;
        }

        public MatchStamp? Match { get; }
        public OnlineMatchProgressStatus Status { get; }
        public long Xp { get; }
    }

    public sealed class OnlineLeaderboardEntry
    {
        /// <summary>
        /// Rank is the absolute Top 50 position, e.g. the first row of page 2 has rank 26.
        /// </summary>
        public OnlineLeaderboardEntry(int rank, string username, int level, long totalXp)
        {
            Rank = rank;
            Username = username;
            Level = level;
            TotalXp = totalXp;
        }

        public int Rank { get; }
        public string Username { get; }
        public int Level { get; }
        public long TotalXp { get; }
    }

    /// <summary>One page (25 rows) of the Top 50; <see cref="LoadedCount"/> is how many commanders the Top 50 holds.</summary>
    public sealed class OnlineLeaderboardPage
    {
        /// <summary>
        /// Rows holds at most PageSize entries, while LoadedCount counts the whole Top 50, so it
        /// can exceed Rows.Count.
        /// </summary>
        public OnlineLeaderboardPage(int page, int loadedCount, IReadOnlyList<OnlineLeaderboardEntry> rows)
        {
            Page = page;
            LoadedCount = loadedCount;
            Rows = rows;
        }

        public int Page { get; }
        public int LoadedCount { get; }
        public IReadOnlyList<OnlineLeaderboardEntry> Rows { get; }
    }
}
