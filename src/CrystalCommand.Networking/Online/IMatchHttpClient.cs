using System.Threading;
using System.Threading.Tasks;

namespace CrystalCommand.Networking
{
    /// <summary>
    /// HTTP access to the match/profile service for the signed-in account (the client presents its session itself).
    /// Routes: GET /v1/profile and GET /v1/leaderboard?page=N, answered with JSON.
    /// </summary>
    public interface IMatchHttpClient
    {
        Task<MatchHttpResponse> GetAsync(string path, CancellationToken cancellation);
    }

    public sealed class MatchHttpResponse
    {
        public MatchHttpResponse(int statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body ?? string.Empty;
        }

        public int StatusCode { get; }
        public string Body { get; }
    }
}
