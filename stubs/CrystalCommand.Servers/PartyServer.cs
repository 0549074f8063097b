// Stand-in for the outside private-room (party) server of Crystal Command's online alpha: rooms kept in memory
// with invite codes, players, sides and ready flags; the host launches once everyone is ready, which fixes the
// teams and stamps the match. Callers are identified by their identity session (checked with IdentityServer).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CrystalCommand.Core;
using CrystalCommand.Networking;

namespace CrystalCommand.Servers
{
    public sealed class PartyServer : IPartyService
    {
        public const int MaxPlayers = 6;
        private const string InviteAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private sealed class Member
        {
            public long Owner;
            public string Name;
            public bool Ready;
            public Faction Faction;
        }

        private sealed class Room
        {
            public string Id;
            public string Invite;
            public string Mode;
            public string Phase = "lobby";
            public long Host;
            public List<Member> Members = new List<Member>();
            public PartyMatchDescriptor Descriptor;
        }

        private readonly object gate = new object();
        private readonly IdentityServer identity;
        private readonly Dictionary<string, Room> byInvite = new Dictionary<string, Room>(StringComparer.Ordinal);
        private readonly Dictionary<long, Room> byOwner = new Dictionary<long, Room>();
        private readonly long epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private long nextRoom;
        private long nextMatch;

        public PartyServer(IdentityServer identity)
        {
            this.identity = identity;
        }

        public Task<PartyReply> CreateAsync(string session, string mode, CancellationToken cancellation)
        {
            return Call(session, cancellation, (owner, name) =>
            {
                if (mode != "pvp" && mode != "coop") return Refused(PartyErrors.Invalid);
                RemoveMember(owner);
                Room room = new Room { Id = "room-" + (++nextRoom), Mode = mode, Host = owner };
                do room.Invite = NewInvite(); while (byInvite.ContainsKey(room.Invite));
                room.Members.Add(new Member { Owner = owner, Name = name });
                byInvite[room.Invite] = room;
                byOwner[owner] = room;
                return View(room);
            });
        }

        public Task<PartyReply> JoinAsync(string session, string inviteCode, CancellationToken cancellation)
        {
            return Call(session, cancellation, (owner, name) =>
            {
                string code = (inviteCode ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
                if (!byInvite.TryGetValue(code, out Room room)) return Refused(PartyErrors.NotFound);
                if (byOwner.TryGetValue(owner, out Room current) && current == room) return View(room);
                if (room.Phase != "lobby") return Refused(PartyErrors.NotFound);
                if (room.Members.Count >= MaxPlayers) return Refused(PartyErrors.Full);
                RemoveMember(owner);
                room.Members.Add(new Member { Owner = owner, Name = name });
                byOwner[owner] = room;
                return View(room);
            });
        }

        public Task<PartyReply> SetReadyAsync(string session, bool ready, Faction faction, CancellationToken cancellation)
        {
            return Call(session, cancellation, (owner, name) =>
            {
                if (!byOwner.TryGetValue(owner, out Room room)) return Refused(PartyErrors.NotFound);
                if (room.Phase != "lobby" || !Enum.IsDefined(typeof(Faction), faction)) return Refused(PartyErrors.Invalid);
                Member member = room.Members.Find(m => m.Owner == owner);
                member.Ready = ready;
                member.Faction = faction;
                return View(room);
            });
        }

        public Task<PartyReply> StartAsync(string session, CancellationToken cancellation)
        {
            return Call(session, cancellation, (owner, name) =>
            {
                if (!byOwner.TryGetValue(owner, out Room room)) return Refused(PartyErrors.NotFound);
                if (room.Host != owner) return Refused(PartyErrors.NotHost);
                if (room.Phase != "lobby") return Refused(PartyErrors.Invalid);
                if (!Snapshot(room).AllReady) return Refused(PartyErrors.NotAllReady);
                room.Phase = "running";
                room.Descriptor = Launch(room);
                return View(room);
            });
        }

        public Task<PartyReply> LeaveAsync(string session, CancellationToken cancellation)
        {
            return Call(session, cancellation, (owner, name) =>
            {
                if (!byOwner.ContainsKey(owner)) return Refused(PartyErrors.NotFound);
                RemoveMember(owner);
                return new PartyReply(PartyCoordinator.Protocol, null, null, null);
            });
        }

        public Task<PartyReply> GetAsync(string session, CancellationToken cancellation)
        {
            return Call(session, cancellation, (owner, name) =>
                byOwner.TryGetValue(owner, out Room room) ? View(room) : new PartyReply(PartyCoordinator.Protocol, null, null, null));
        }

        private Task<PartyReply> Call(string session, CancellationToken cancellation, Func<long, string, PartyReply> handle)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!identity.TryResolve(session, out long owner, out string name)) return Task.FromResult(Refused(PartyErrors.Unauthorized));
            lock (gate) return Task.FromResult(handle(owner, name));
        }

        // A player leaves; the next member becomes host and an empty room closes.
        private void RemoveMember(long owner)
        {
            if (!byOwner.TryGetValue(owner, out Room room)) return;
            byOwner.Remove(owner);
            room.Members.RemoveAll(m => m.Owner == owner);
            if (room.Members.Count == 0) byInvite.Remove(room.Invite);
            else if (room.Host == owner) room.Host = room.Members[0].Owner;
        }

        // Co-op: every player on team 1 against the computer. PvP: one team per side when both sides are taken,
        // otherwise players alternate in join order.
        private PartyMatchDescriptor Launch(Room room)
        {
            Dictionary<long, int> teams = new Dictionary<long, int>();
            bool bothSides = room.Members.Exists(m => m.Faction == Faction.Player) && room.Members.Exists(m => m.Faction != Faction.Player);
            for (int i = 0; i < room.Members.Count; i++)
            {
                Member m = room.Members[i];
                teams[m.Owner] = room.Mode == "coop" ? 1 : bothSides ? (m.Faction == Faction.Player ? 1 : 2) : 1 + i % 2;
            }
            MatchStamp.TryCreate(++nextMatch, epoch, 0, out MatchStamp stamp);
            return new PartyMatchDescriptor(stamp, room.Mode, Snapshot(room).Players, teams);
        }

        private static PartyRoom Snapshot(Room room)
        {
            List<PartyPlayer> players = new List<PartyPlayer>();
            foreach (Member m in room.Members) players.Add(new PartyPlayer(m.Owner, m.Name, m.Ready, m.Faction));
            return new PartyRoom(room.Id, room.Mode, room.Phase, room.Host, true, players, room.Descriptor);
        }

        private static PartyReply View(Room room)
        {
            return new PartyReply(PartyCoordinator.Protocol, null, Snapshot(room), room.Invite);
        }

        private static PartyReply Refused(string error)
        {
            return new PartyReply(PartyCoordinator.Protocol, error, null, null);
        }

        private static string NewInvite()
        {
            StringBuilder code = new StringBuilder();
            for (int i = 0; i < 8; i++) code.Append(InviteAlphabet[RandomNumberGenerator.GetInt32(InviteAlphabet.Length)]);
            return code.ToString();
        }
    }
}
