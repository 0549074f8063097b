namespace CrystalCommand.Platform
{
    public enum LocalStoreState { Loading, Pending, Saved, Offline, Incompatible, Error }

    /// <summary>Where the progress in memory came from.</summary>
    public enum LocalStoreSource { Memory, New, Primary, Backup }

    /// <summary>
    /// What the local save is doing. <see cref="Reason"/> is one of: recovered-previous-good, corrupt-reset,
    /// incompatible, storage-unavailable, read-failed, write-failed, verify-failed, invalid-record, or empty.
    /// </summary>
    public sealed class LocalStoreStatus
    {
        public LocalStoreStatus(LocalStoreState state, LocalStoreSource source, string reason, int schemaVersion, int revision, bool writable, int pendingWrites)
        {
            State = state;
            Source = source;
            Reason = reason ?? string.Empty;
            SchemaVersion = schemaVersion;
            Revision = revision;
            Writable = writable;
            PendingWrites = pendingWrites;
        }

        public LocalStoreState State { get; }
        public LocalStoreSource Source { get; }
        public string Reason { get; }
        /// <summary>Schema of the save on disk; -1 when unknown.</summary>
        public int SchemaVersion { get; }
        /// <summary>Revision of the record last saved or loaded; -1 when unknown.</summary>
        public int Revision { get; }
        /// <summary>False once the store stopped writing (newer save kept untouched, unreadable save, no storage).</summary>
        public bool Writable { get; }
        /// <summary>Changes held in memory that are not on disk.</summary>
        public int PendingWrites { get; }
    }

    /// <summary>The local (offline) progress: lifetime XP and the level it gives.</summary>
    public sealed class LocalProgressRecord
    {
        public LocalProgressRecord(long totalXp, int level, int revision)
        {
            TotalXp = totalXp;
            Level = level;
            Revision = revision;
        }

        public long TotalXp { get; }
        public int Level { get; }
        public int Revision { get; }
    }
}
