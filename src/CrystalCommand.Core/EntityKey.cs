using System;

namespace CrystalCommand.Core
{
    /// <summary>Identity of one entity in one match: the match it belongs to and its id there.</summary>
    public readonly struct EntityKey : IEquatable<EntityKey>
    {
        public EntityKey(long matchUid, long id)
        {
            MatchUid = matchUid;
            Id = id;
        }

        /// <summary>The entity's id inside its match (1 and up).</summary>
        public long Id { get; }

        /// <summary>The match the entity belongs to.</summary>
        public long MatchUid { get; }

        /// <summary>False for the default key and for any key without a positive id.</summary>
        public bool IsValid => Id > 0;

        public bool Equals(EntityKey other) => Id == other.Id && MatchUid == other.MatchUid;

        public override bool Equals(object obj) => obj is EntityKey other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(MatchUid, Id);
    }
}
