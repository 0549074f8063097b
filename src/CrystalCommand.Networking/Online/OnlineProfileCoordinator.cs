/*
 * Talks to the match and profile service through IMatchHttpClient. Both refresh methods go through
 * Fetch, which allows one request at a time via a shared PendingRequest, maps the HTTP status to
 * State and Error, checks the apiVersion field, and then hands the JSON root to a callback that
 * replaces Profile or Leaderboard. Any expected parse failure becomes the Incompatible state
 * rather than partial data. GetMatchFeedback reads only the last parsed profile. A profile fetch
 * that fails for a reason other than cancellation makes it report MetadataFailed until a later
 * profile parses.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CrystalCommand.Platform;

namespace CrystalCommand.Networking
{
    /// <summary>
    /// The game's client of the match/profile service: the confirmed online profile, the Top 50 in two pages of 25,
    /// and the server's award for a match. One request at a time, cancelable; a response it can't read marks the
    /// service incompatible instead of showing guessed values.
    /// </summary>
    public sealed class OnlineProfileCoordinator : IDisposable
    {
        /// <summary>
        /// Must equal the root apiVersion field of every response; any other value is treated as an
        /// incompatible service.
        /// </summary>
        public const int ApiVersion = 1;
        public const int PageSize = 25;
        /// <summary>
        /// TopCount / PageSize gives the number of valid leaderboard pages, 50 / 25 = 2.
        /// </summary>
        public const int TopCount = 50;

        private readonly IMatchHttpClient http;
        /// <summary>
        /// One gate shared by both fetch kinds, so a profile refresh and a leaderboard refresh
        /// can't overlap.
        /// </summary>
        private readonly PendingRequest request = new PendingRequest();
        /// <summary>
        /// Set by Dispose; once true, Fetch returns at once without touching any state.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// True after a profile fetch failed by status, transport or parsing; it makes
        /// GetMatchFeedback report MetadataFailed for every match until a profile parses again.
        /// </summary>
        private bool feedbackFailed;

        public OnlineProfileCoordinator(IMatchHttpClient http)
        {
            this.http = http;
        }

        public OnlineProfileState State { get; private set; }
        public OnlineProfileError Error { get; private set; }
        public bool IsBusy { get { return request.IsBusy; } }
        public OnlineCommanderProfile Profile { get; private set; }
        public OnlineLeaderboardPage Leaderboard { get; private set; }

        public Task RefreshProfileAsync(CancellationToken cancellation)
        {
            // The true flag marks this as a profile fetch, so failures also set feedbackFailed.
            return Fetch("/v1/profile", cancellation, true, root =>
            {
                Profile = ParseProfile(root);
                // Runs only after ParseProfile returned; if it throws, the previous Profile stays
                // and the failure flag is set by Fetch instead.
                feedbackFailed = false;
            });
        }

        /// <summary>Loads page 1 or 2 of the Top 50.</summary>
        public Task RefreshLeaderboardAsync(int page, CancellationToken cancellation)
        {
            // Only pages 1 and 2 are accepted; page 0 or 3 is refused without any request.
            if (page < 1 || page > TopCount / PageSize)
            {
                // While a request runs, Error is left to that request, so a bad page number can't
                // overwrite its outcome.
                if (!IsBusy) Error = OnlineProfileError.InvalidPage;
                return Task.CompletedTask;
            }
            // Not a profile fetch, so a leaderboard failure leaves match feedback untouched; the
            // page goes to the parser to check the echoed page and the ranks.
            return Fetch("/v1/leaderboard?page=" + page, cancellation, false, root => Leaderboard = ParseLeaderboard(root, page));
        }

        /// <summary>What the server decided for a match, as of the last profile loaded.</summary>
        public OnlineMatchProgress GetMatchFeedback(MatchStamp? match)
        {
            // No match to look up: Pending with no stamp and zero XP.
            if (!match.HasValue) return new OnlineMatchProgress(null, OnlineMatchProgressStatus.Pending, 0L);
            // After a failed profile refresh the cached decisions are not trusted, so every match
            // reports MetadataFailed with zero XP.
            if (feedbackFailed) return new OnlineMatchProgress(match, OnlineMatchProgressStatus.MetadataFailed, 0L);
            if (Profile != null)
            {
                foreach (OnlineMatchProgress recent in Profile.RecentMatches)
                {
                    // The first entry with an equal stamp wins; entries without a stamp never
                    // match.
                    if (recent.Match.HasValue && recent.Match.Value.Equals(match.Value)) return recent;
                }
            }
            // The match is not in the last profile, or no profile is loaded, so the server's
            // decision is still unknown here.
            return new OnlineMatchProgress(match, OnlineMatchProgressStatus.Pending, 0L);
        }

        /// <summary>Drops the request in flight; its late answer is ignored.</summary>
        public void Cancel()
        {
            // Error changes only when a request was actually in flight; Fetch's ticket check then
            // drops that request's late reply.
            if (request.Cancel()) Error = OnlineProfileError.Cancelled;
        }

        public void Dispose()
        {
            // Cancel first so a request still running is dropped; the disposed flag then stops new
            // fetches.
            Cancel();
            disposed = true;
        }

        private async Task Fetch(string path, CancellationToken cancellation, bool profile, Action<JsonElement> apply)
        {
            // Does nothing once disposed or without an HTTP client; State and Error keep their
            // values.
            if (disposed || http == null) return;
            if (IsBusy)
            {
                Error = OnlineProfileError.Busy;
                return;
            }
            // Begin returns the token for the HTTP call and a ticket; End(ticket) later tells
            // whether this request is still the current one.
            CancellationToken token = request.Begin(cancellation, out long ticket);
            MatchHttpResponse response;
            try
            {
                response = await http.GetAsync(path, token);
            }
            catch (Exception e)
            {
                // A ticket that is no longer current belongs to a dropped request, so its
                // exception must not change State or Error.
                if (!request.End(ticket)) return;
                // Cancellation through the caller's token sets only Error; State keeps its last
                // value and feedbackFailed is not set.
                if (e is OperationCanceledException) Error = OnlineProfileError.Cancelled;
                else Fail(OnlineProfileError.RequestFailed, profile);
                return;
            }
            if (!request.End(ticket)) return;  // canceled meanwhile
            // A null response counts as status 0 and ends up as RequestFailed.
            int code = response != null ? response.StatusCode : 0;
            // A missing or rejected session clears both cached results, so nothing from before
            // stays available.
            if (code == 401 || code == 403)
            {
                Profile = null;
                Leaderboard = null;
                State = OnlineProfileState.NotSignedIn;
                Error = OnlineProfileError.MissingSession;
                return;
            }
            if (code == 400)
            {
                // A 400 is read as a rejected page number; State stays as it was.
                Error = OnlineProfileError.InvalidPage;
                return;
            }
            if (code != 200)
            {
                // 426 marks the service incompatible; any other non-200 status, e.g. 500 or the 0
                // of a null response, is a plain request failure.
                Fail(code == 426 ? OnlineProfileError.Incompatible : OnlineProfileError.RequestFailed, profile);
                return;
            }
            try
            {
                // The JsonDocument is disposed after apply, so the parsers copy values out instead
                // of keeping JsonElement references.
                using (JsonDocument document = JsonDocument.Parse(response.Body))
                {
                    JsonElement root = document.RootElement;
                    // The version check comes before apply, so a mismatched service never replaces
                    // Profile or Leaderboard.
                    if (root.GetProperty("apiVersion").GetInt32() != ApiVersion) throw new FormatException("api version");
                    apply(root);
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException || e is KeyNotFoundException)
            {
                // Missing properties, wrongly typed values, unparsable JSON and the parsers' own
                // range checks land here; any other exception propagates to the caller.
                Fail(OnlineProfileError.Incompatible, profile);
                return;
            }
            // Reached only after a 200 response whose body parsed.
            State = OnlineProfileState.Confirmed;
            Error = OnlineProfileError.None;
        }

        private void Fail(OnlineProfileError error, bool profile)
        {
            Error = error;
            // Only Incompatible has a state of its own; every other error becomes Failed.
            State = error == OnlineProfileError.Incompatible ? OnlineProfileState.Incompatible : OnlineProfileState.Failed;
            if (profile) feedbackFailed = true;
        }

        private static OnlineCommanderProfile ParseProfile(JsonElement root)
        {
            // Both "pvp" and "coop" must be present; a missing one throws and the whole profile is
            // rejected.
            JsonElement modes = root.GetProperty("modes");
            Dictionary<string, OnlineCommanderStats> stats = new Dictionary<string, OnlineCommanderStats>();
            foreach (string mode in new[] { "pvp", "coop" })
            {
                JsonElement m = modes.GetProperty(mode);
                stats[mode] = new OnlineCommanderStats(Count(m, "matches"), Count(m, "wins"), Count(m, "losses"));
            }
            List<OnlineMatchProgress> recent = new List<OnlineMatchProgress>();
            foreach (JsonElement r in root.GetProperty("recentMatches").EnumerateArray())
            {
                // An entry whose stamp fails TryCreate is skipped rather than rejecting the
                // profile; missing fields still throw.
                if (!MatchStamp.TryCreate(r.GetProperty("matchUid").GetInt64(), r.GetProperty("epoch").GetInt64(), r.GetProperty("generation").GetInt32(), out MatchStamp stamp)) continue;
                string status = r.GetProperty("status").GetString();
                long xp = r.GetProperty("xp").GetInt64();
                // Awarded needs both the status text and positive XP. "awarded" with 0 XP, or any
                // unrecognised status, becomes MetadataFailed, and only Awarded keeps its XP, so a
                // "not-eligible" entry with xp 40 is stored with 0.
                OnlineMatchProgressStatus decided = status == "awarded" && xp > 0L ? OnlineMatchProgressStatus.Awarded
                    : status == "not-eligible" ? OnlineMatchProgressStatus.NotEligible : OnlineMatchProgressStatus.MetadataFailed;
                recent.Add(new OnlineMatchProgress(stamp, decided, decided == OnlineMatchProgressStatus.Awarded ? xp : 0L));
            }
            long totalXp = root.GetProperty("totalXp").GetInt64();
            int level = root.GetProperty("level").GetInt32();
            // Checked before anything is returned, so an invalid total or level rejects the whole
            // profile, including its already-built recent list.
            if (totalXp < 0L || level < 1) throw new FormatException("profile");
            return new OnlineCommanderProfile(root.GetProperty("username").GetString(), level, totalXp, stats, recent);
        }

        private static OnlineLeaderboardPage ParseLeaderboard(JsonElement root, int page)
        {
            int loaded = root.GetProperty("loadedCount").GetInt32();
            // The server must echo the requested page and report a Top 50 size from 0 to 50.
            if (root.GetProperty("page").GetInt32() != page || loaded < 0 || loaded > TopCount) throw new FormatException("page");
            List<OnlineLeaderboardEntry> rows = new List<OnlineLeaderboardEntry>();
            foreach (JsonElement r in root.GetProperty("rows").EnumerateArray())
            {
                int rank = r.GetProperty("rank").GetInt32();
                // Ranks must run consecutively from the page's first rank, with at most 25 rows.
                // Page 2 expects 26, 27 and so on; a gap such as 26 then 28, or a 26th row,
                // throws.
                if (rows.Count == PageSize || rank != (page - 1) * PageSize + rows.Count + 1) throw new FormatException("rank");
                rows.Add(new OnlineLeaderboardEntry(rank, r.GetProperty("username").GetString(), r.GetProperty("level").GetInt32(), r.GetProperty("totalXp").GetInt64()));
            }
            return new OnlineLeaderboardPage(page, loaded, rows);
        }

        private static int Count(JsonElement parent, string name)
        {
            // A negative count throws FormatException and rejects the profile.
            int value = parent.GetProperty(name).GetInt32();
            if (value < 0) throw new FormatException(name);
            return value;
        }
    }
}
