/*
 * Drives the private-room service for the signed-in account. Each public action checks what it can
 * locally, then goes through Run, which takes the identity's session token, allows one call at a
 * time via PendingRequest, checks the reply's protocol and room shape, and either stores the room
 * or maps the server's error code to PartyError. The stored room is tagged with the account id
 * that fetched it, and Room hides it while a different account or none is signed in, so State and
 * InviteCode follow the current identity. A service-closed reply latches the Closed state, and
 * every later call is refused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CrystalCommand.Core;
using CrystalCommand.Platform;

namespace CrystalCommand.Networking
{
    /// <summary>
    /// The game's client of the private-room server for the signed-in account: one request at a time, cancelable,
    /// the room kept as the server last reported it and dropped when another account signs in.
    /// </summary>
    public sealed class PartyCoordinator
    {
        /// <summary>
        /// Every reply must carry exactly this number, or the call fails with Compatibility.
        /// </summary>
        public const int Protocol = 1;

        private readonly IPartyService service;
        private readonly IdentityAdapter identity;
        private readonly PendingRequest request = new PendingRequest();
        private PartyRoom room;
        private string inviteCode;
        /// <summary>
        /// Account id that was signed in when room was stored; Room compares it with OwnOwner.
        /// </summary>
        private long roomOwner;
        /// <summary>
        /// Set only by a service-closed reply and never cleared, so State stays Closed and Run
        /// refuses with Transport.
        /// </summary>
        private bool closed;

        public PartyCoordinator(IPartyService service, IdentityAdapter identity)
        {
            this.service = service;
            this.identity = identity;
        }

        public bool IsBusy { get { return request.IsBusy; } }
        public PartyError Error { get; private set; }
        /// <summary>The signed-in account's owner id in rooms and matches; 0 when signed out.</summary>
        public long OwnOwner { get { return identity != null && identity.IsAuthenticated ? identity.Account.AccountId : 0L; } }
        /// <summary>
        /// Hides another account's room, e.g. a room stored for owner 7 while owner 9 is signed in
        /// reads as null.
        /// </summary>
        public PartyRoom Room { get { return room != null && roomOwner == OwnOwner ? room : null; } }
        /// <summary>
        /// Empty rather than null when no room is visible or the server sent no code.
        /// </summary>
        public string InviteCode { get { return Room != null ? inviteCode ?? string.Empty : string.Empty; } }

        public PartyState State
        {
            get
            {
                // The order matters: Closed outranks being signed out, which outranks the room
                // checks.
                if (closed) return PartyState.Closed;
                if (OwnOwner == 0L) return PartyState.Idle;
                PartyRoom current = Room;
                if (current == null) return PartyState.Ready;
                // A running room that got this far carries a descriptor, since Readable requires
                // one, so the state is Launching.
                return current.Phase == "running" ? PartyState.Launching : PartyState.InRoom;
            }
        }

        public Task<bool> CreateAsync(string mode)
        {
            // Only the two known modes reach the server; anything else fails locally with
            // Validation.
            if (mode != "pvp" && mode != "coop") return Refuse(PartyError.Validation);
            return Run((session, ct) => service.CreateAsync(session, mode, ct));
        }

        public Task<bool> JoinAsync(string code)
        {
            // A null or blank code is refused before any request; the trimmed code is what gets
            // sent.
            string trimmed = code == null ? string.Empty : code.Trim();
            if (trimmed.Length == 0) return Refuse(PartyError.Validation);
            return Run((session, ct) => service.JoinAsync(session, trimmed, ct));
        }

        public Task<bool> SetReadyAsync(bool ready, Faction faction)
        {
            // Checked against the cached room only; the server's answer still decides.
            if (Room == null) return Refuse(PartyError.NotFound);
            return Run((session, ct) => service.SetReadyAsync(session, ready, faction, ct));
        }

        public Task<bool> StartAsync()
        {
            PartyRoom current = Room;
            if (current == null) return Refuse(PartyError.NotFound);
            // A local host check against the cached room; the server may still answer not-host.
            if (current.HostOwner != OwnOwner) return Refuse(PartyError.NotHost);
            return Run((session, ct) => service.StartAsync(session, ct));
        }

        public Task<bool> LeaveAsync()
        {
            // Sent even without a cached room; as with every call, a successful reply stores the
            // room and invite code it carries.
            return Run((session, ct) => service.LeaveAsync(session, ct));
        }

        public Task<bool> RefreshAsync()
        {
            return Run((session, ct) => service.GetAsync(session, ct));
        }

        /// <summary>Drops the request in flight (its late answer is ignored); with <paramref name="leaveRoom"/> also leaves the room.</summary>
        public void Cancel(bool leaveRoom)
        {
            // Error changes only if a call was in flight.
            if (request.Cancel()) Error = PartyError.Canceled;
            // The leave is started without awaiting; its outcome shows only through Error and
            // Room.
            if (leaveRoom && Room != null) _ = LeaveAsync();
        }

        private Task<bool> Refuse(PartyError error)
        {
            // A refusal while busy leaves Error to the running call; the result is always false.
            if (!IsBusy) Error = error;
            return Task.FromResult(false);
        }

        private async Task<bool> Run(Func<string, CancellationToken, Task<PartyReply>> call)
        {
            // A closed or missing service refuses with Transport before the busy check.
            if (service == null || closed) return await Refuse(PartyError.Transport);
            if (IsBusy)
            {
                Error = PartyError.Busy;
                return false;
            }
            string session = identity != null ? identity.SessionToken : null;
            // Captured before the await, so the stored room is tagged with the account that sent
            // the call even if the sign-in changes meanwhile.
            long owner = OwnOwner;
            if (session == null || owner == 0L) return await Refuse(PartyError.Authentication);
            // No caller token exists here, so cancellation comes only through the request gate.
            CancellationToken token = request.Begin(CancellationToken.None, out long ticket);
            PartyReply reply;
            try
            {
                reply = await call(session, token);
            }
            catch (Exception)
            {
                // A dropped call's failure is ignored; otherwise any exception, cancellation
                // included, is reported as Transport.
                if (!request.End(ticket)) return false;
                Error = PartyError.Transport;
                return false;
            }
            if (!request.End(ticket)) return false;  // canceled meanwhile
            // The room shape is checked only on success replies. A reply with protocol 2, or a
            // running room without a descriptor, gives Compatibility and leaves the cached room
            // untouched.
            if (reply == null || reply.Protocol != Protocol || (reply.Error == null && reply.Room != null && !Readable(reply.Room)))
            {
                Error = PartyError.Compatibility;
                return false;
            }
            if (reply.Error != null)
            {
                Error = Map(reply.Error);
                // The server reports no room or no session, so the cached room is forgotten and
                // Room and State stop showing it.
                if (Error == PartyError.NotFound || Error == PartyError.Authentication) room = null;
                // Latches closure; Map has already turned this code into Transport.
                if (reply.Error == PartyErrors.ServiceClosed) closed = true;
                return false;
            }
            // Success replaces the cached room, and a null room means the caller is in none; the
            // invite code is kept only alongside a room.
            room = reply.Room;
            inviteCode = reply.Room != null ? reply.InviteCode : null;
            roomOwner = owner;
            Error = PartyError.None;
            return true;
        }

        private static bool Readable(PartyRoom value)
        {
            // A room needs an id and a known mode; a lobby is then enough, while a running room
            // must also carry its descriptor.
            if (string.IsNullOrEmpty(value.RoomId) || (value.Mode != "pvp" && value.Mode != "coop")) return false;
            if (value.Phase == "lobby") return true;
            return value.Phase == "running" && value.Descriptor != null;
        }

        private static PartyError Map(string error)
        {
            switch (error)
            {
                case PartyErrors.Unauthorized: return PartyError.Authentication;
                case PartyErrors.Invalid:
                case PartyErrors.Full: return PartyError.Validation;
                case PartyErrors.NotFound: return PartyError.NotFound;
                case PartyErrors.NotHost: return PartyError.NotHost;
                case PartyErrors.NotAllReady: return PartyError.NotAllReady;
                case PartyErrors.ServiceClosed: return PartyError.Transport;
                // Unknown codes are treated as a protocol mismatch.
                default: return PartyError.Compatibility;
            }
        }
    }
}
