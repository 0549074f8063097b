using System.Threading;
using System.Threading.Tasks;
using CrystalCommand.Core;

namespace CrystalCommand.Networking
{
    /// <summary>
    /// The private-room (party) server as the game talks to it. Every call carries the caller's identity session and
    /// answers with the room the caller is in now (or none), or one of the <see cref="PartyErrors"/> codes.
    /// </summary>
    public interface IPartyService
    {
        /// <summary>Creates a room of mode "pvp" or "coop" with the caller as host (leaving any room the caller was in).</summary>
        Task<PartyReply> CreateAsync(string session, string mode, CancellationToken cancellation);
        Task<PartyReply> JoinAsync(string session, string inviteCode, CancellationToken cancellation);
        Task<PartyReply> SetReadyAsync(string session, bool ready, Faction faction, CancellationToken cancellation);
        /// <summary>Host only, every player ready: the room turns "running" and gets its match descriptor.</summary>
        Task<PartyReply> StartAsync(string session, CancellationToken cancellation);
        Task<PartyReply> LeaveAsync(string session, CancellationToken cancellation);
        /// <summary>The room the caller is in.</summary>
        Task<PartyReply> GetAsync(string session, CancellationToken cancellation);
    }

    public static class PartyErrors
    {
        public const string Unauthorized = "unauthorized";
        public const string Invalid = "invalid";
        public const string Full = "full";
        public const string NotFound = "not-found";
        public const string NotHost = "not-host";
        public const string NotAllReady = "not-all-ready";
        public const string ServiceClosed = "service-closed";
    }

    public sealed class PartyReply
    {
        public PartyReply(int protocol, string error, PartyRoom room, string inviteCode)
        {
            Protocol = protocol;
            Error = error;
            Room = room;
            InviteCode = inviteCode;
        }

        /// <summary>Protocol version the server speaks; the client accepts <see cref="PartyCoordinator.Protocol"/> only.</summary>
        public int Protocol { get; }
        public string Error { get; }
        public PartyRoom Room { get; }
        public string InviteCode { get; }
    }
}
