using System;

namespace CrystalCommand.Networking
{
    /// <summary>Identifies one played match on the online services: the match uid, the server epoch it ran in, and its generation.</summary>
    public readonly struct MatchStamp : IEquatable<MatchStamp>
    {
        private MatchStamp(long matchUid, long epoch, int generation)
        {
            MatchUid = matchUid;
            Epoch = epoch;
            Generation = generation;
        }

        public long MatchUid { get; }
        public long Epoch { get; }
        public int Generation { get; }

        /// <summary>A stamp needs a positive match uid and epoch and a generation of 0 or more.</summary>
        public static bool TryCreate(long matchUid, long epoch, int generation, out MatchStamp stamp)
        {
            if (matchUid <= 0L || epoch <= 0L || generation < 0)
            {
                stamp = default;
                return false;
            }
            stamp = new MatchStamp(matchUid, epoch, generation);
            return true;
        }

        public bool Equals(MatchStamp other) => MatchUid == other.MatchUid && Epoch == other.Epoch && Generation == other.Generation;
        public override bool Equals(object obj) => obj is MatchStamp other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(MatchUid, Epoch, Generation);
        public override string ToString() => MatchUid + "@" + Epoch + "#" + Generation;
    }
}
