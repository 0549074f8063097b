using System.Collections.Generic;
using CrystalCommand.Core;

namespace CrystalCommand.Networking
{
    public enum PartyState { Idle, Ready, InRoom, Launching, Closed }

    public enum PartyError { None, Authentication, Busy, Validation, NotFound, NotHost, NotAllReady, Compatibility, Canceled, Transport }

    public sealed class PartyPlayer
    {
        public PartyPlayer(long owner, string name, bool ready, Faction faction)
        {
            Owner = owner;
            Name = name;
            Ready = ready;
            Faction = faction;
        }

        public long Owner { get; }
        public string Name { get; }
        public bool Ready { get; }
        public Faction Faction { get; }
    }

    /// <summary>A room as the server last reported it. Phase is "lobby" or "running"; mode is "pvp" or "coop".</summary>
    public sealed class PartyRoom
    {
        public PartyRoom(string roomId, string mode, string phase, long hostOwner, bool factionsSupported, IReadOnlyList<PartyPlayer> players, PartyMatchDescriptor descriptor)
        {
            RoomId = roomId;
            Mode = mode;
            Phase = phase;
            HostOwner = hostOwner;
            FactionsSupported = factionsSupported;
            Players = players ?? new PartyPlayer[0];
            Descriptor = descriptor;
        }

        public string RoomId { get; }
        public string Mode { get; }
        public string Phase { get; }
        public long HostOwner { get; }
        public bool FactionsSupported { get; }
        public IReadOnlyList<PartyPlayer> Players { get; }
        /// <summary>The launched match; null while in the lobby.</summary>
        public PartyMatchDescriptor Descriptor { get; }

        /// <summary>At least two players, every one ready.</summary>
        public bool AllReady
        {
            get
            {
                if (Players.Count < 2) return false;
                foreach (PartyPlayer player in Players) if (!player.Ready) return false;
                return true;
            }
        }
    }

    /// <summary>The match a room launched: its stamp, mode and each player's team and side.</summary>
    public sealed class PartyMatchDescriptor
    {
        private readonly IReadOnlyDictionary<long, int> teams;

        public PartyMatchDescriptor(MatchStamp stamp, string mode, IReadOnlyList<PartyPlayer> players, IReadOnlyDictionary<long, int> teams)
        {
            Stamp = stamp;
            Mode = mode;
            Players = players ?? new PartyPlayer[0];
            this.teams = teams ?? new Dictionary<long, int>();
        }

        public MatchStamp Stamp { get; }
        public string Mode { get; }
        public MatchKind Kind { get { return Mode == "coop" ? MatchKind.Coop : MatchKind.Pvp; } }
        public IReadOnlyList<PartyPlayer> Players { get; }

        /// <summary>The team of a player (1 or 2; the computer is team 2 in co-op); 0 if the owner did not launch with the room.</summary>
        public int TeamFor(long owner)
        {
            return teams.TryGetValue(owner, out int team) ? team : 0;
        }
    }
}
