// Stand-in for the outside match/profile HTTP server of Crystal Command's online alpha: it keeps the match
// results the match server reports, grants online XP from them (levels from the game's XP curve), and answers
// GET /v1/profile and GET /v1/leaderboard?page=N (Top 50, pages of 25) with JSON, in-process instead of over HTTP.
// Callers are identified by their identity session (checked with IdentityServer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CrystalCommand.Core;
using CrystalCommand.Networking;

namespace CrystalCommand.Servers
{
    public sealed class MatchProfileServer
    {
        private const int PageSize = OnlineProfileCoordinator.PageSize;
        private const int TopCount = OnlineProfileCoordinator.TopCount;
        private const int RecentKept = 10;

        private sealed class Stats
        {
            public int Matches, Wins, Losses;
        }

        private sealed class Award
        {
            public MatchStamp Stamp;
            public bool Eligible;
            public long Xp;
        }

        private sealed class Commander
        {
            public long Id;
            public long TotalXp;
            public long ReachedAt;
            public readonly Dictionary<string, Stats> Modes = new Dictionary<string, Stats> { { "pvp", new Stats() }, { "coop", new Stats() } };
            public readonly List<Award> Recent = new List<Award>();
        }

        private sealed class Client : IMatchHttpClient
        {
            private readonly MatchProfileServer server;
            private readonly Func<string> session;

            public Client(MatchProfileServer server, Func<string> session)
            {
                this.server = server;
                this.session = session;
            }

            public Task<MatchHttpResponse> GetAsync(string path, CancellationToken cancellation)
            {
                cancellation.ThrowIfCancellationRequested();
                return Task.FromResult(server.Get(session != null ? session() : null, path));
            }
        }

        private readonly object gate = new object();
        private readonly IdentityServer identity;
        private readonly Dictionary<long, Commander> commanders = new Dictionary<long, Commander>();
        private readonly HashSet<MatchStamp> recorded = new HashSet<MatchStamp>();
        private long sequence;

        public MatchProfileServer(IdentityServer identity)
        {
            this.identity = identity;
        }

        /// <summary>An HTTP client of this service that presents the session the function gives at each request.</summary>
        public IMatchHttpClient Connect(Func<string> session)
        {
            return new Client(this, session);
        }

        /// <summary>
        /// The match server reports a finished pvp or co-op match (owners are account ids). A match counts when it lasted
        /// at least two minutes and, in pvp, had a winner and a loser: 100 XP for a win, 40 for a loss, plus 2 per full
        /// minute up to 30 minutes. A match reported twice counts once.
        /// </summary>
        public void RecordMatch(MatchStamp match, string mode, double seconds, IReadOnlyCollection<long> winners, IReadOnlyCollection<long> losers)
        {
            winners = winners ?? Array.Empty<long>();
            losers = losers ?? Array.Empty<long>();
            lock (gate)
            {
                if (!recorded.Add(match)) return;
                bool known = mode == "pvp" || mode == "coop";
                bool eligible = known && seconds >= LocalProgress.MinMatchSeconds && (mode == "coop" || (winners.Count > 0 && losers.Count > 0));
                foreach (long owner in winners) Credit(owner, match, mode, eligible, true, LocalProgress.MatchXp(true, seconds));
                foreach (long owner in losers) Credit(owner, match, mode, eligible, false, LocalProgress.MatchXp(false, seconds));
            }
        }

        private void Credit(long owner, MatchStamp match, string mode, bool eligible, bool won, long xp)
        {
            if (!commanders.TryGetValue(owner, out Commander c)) commanders[owner] = c = new Commander { Id = owner };
            c.Recent.Insert(0, new Award { Stamp = match, Eligible = eligible, Xp = eligible ? xp : 0L });
            if (c.Recent.Count > RecentKept) c.Recent.RemoveAt(RecentKept);
            if (!eligible) return;
            Stats stats = c.Modes[mode];
            stats.Matches++;
            if (won) stats.Wins++; else stats.Losses++;
            c.TotalXp += xp;
            c.ReachedAt = ++sequence;
        }

        private MatchHttpResponse Get(string session, string path)
        {
            if (!identity.TryResolve(session, out long accountId, out string username)) return Json(401, new { error = "unauthorized" });
            string route = path ?? string.Empty;
            string query = string.Empty;
            int mark = route.IndexOf('?');
            if (mark >= 0)
            {
                query = route.Substring(mark + 1);
                route = route.Substring(0, mark);
            }
            lock (gate)
            {
                if (route == "/v1/profile") return Profile(accountId, username);
                if (route == "/v1/leaderboard")
                {
                    if (!query.StartsWith("page=", StringComparison.Ordinal)
                        || !int.TryParse(query.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out int page)
                        || page < 1 || page > TopCount / PageSize) return Json(400, new { error = "invalid-page" });
                    return Leaderboard(page);
                }
            }
            return Json(404, new { error = "not-found" });
        }

        private MatchHttpResponse Profile(long accountId, string username)
        {
            commanders.TryGetValue(accountId, out Commander c);
            Stats pvp = c != null ? c.Modes["pvp"] : new Stats();
            Stats coop = c != null ? c.Modes["coop"] : new Stats();
            List<object> recent = new List<object>();
            if (c != null)
            {
                foreach (Award a in c.Recent)
                {
                    recent.Add(new { matchUid = a.Stamp.MatchUid, epoch = a.Stamp.Epoch, generation = a.Stamp.Generation, status = a.Eligible ? "awarded" : "not-eligible", xp = a.Xp });
                }
            }
            long totalXp = c != null ? c.TotalXp : 0L;
            return Json(200, new
            {
                apiVersion = OnlineProfileCoordinator.ApiVersion,
                username,
                level = LocalProgress.LevelForXp(totalXp),
                totalXp,
                modes = new
                {
                    pvp = new { matches = pvp.Matches, wins = pvp.Wins, losses = pvp.Losses },
                    coop = new { matches = coop.Matches, wins = coop.Wins, losses = coop.Losses },
                },
                recentMatches = recent,
            });
        }

        // Most lifetime XP first; on a tie, whoever reached it first. Deleted accounts drop out.
        private MatchHttpResponse Leaderboard(int page)
        {
            List<(Commander c, string name)> ranked = new List<(Commander, string)>();
            foreach (Commander c in commanders.Values)
            {
                if (c.TotalXp > 0L && identity.TryGetUsername(c.Id, out string name)) ranked.Add((c, name));
            }
            ranked.Sort((a, b) => a.c.TotalXp != b.c.TotalXp ? b.c.TotalXp.CompareTo(a.c.TotalXp) : a.c.ReachedAt.CompareTo(b.c.ReachedAt));
            int loaded = Math.Min(TopCount, ranked.Count);
            List<object> rows = new List<object>();
            for (int i = (page - 1) * PageSize; i < loaded && rows.Count < PageSize; i++)
            {
                rows.Add(new { rank = i + 1, username = ranked[i].name, level = LocalProgress.LevelForXp(ranked[i].c.TotalXp), totalXp = ranked[i].c.TotalXp });
            }
            return Json(200, new { apiVersion = OnlineProfileCoordinator.ApiVersion, page, pageSize = PageSize, loadedCount = loaded, rows });
        }

        private static MatchHttpResponse Json(int status, object body)
        {
            return new MatchHttpResponse(status, JsonSerializer.Serialize(body));
        }
    }
}
