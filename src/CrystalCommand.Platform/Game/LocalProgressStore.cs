/*
 * Keeps offline XP in one text file: a header line, then schema, revision and totalXp lines, then
 * a SHA-256 hex checksum of those three body lines. Load reads the primary file. If it is missing
 * or fails validation, Load falls back to the .bak copy or a fresh record and writes the result at
 * once; a newer schema or an I/O error on read keeps the record in memory and turns writing off.
 * When writing is allowed, Award raises the total and revision and calls Save. Save writes a .tmp
 * file, rereads it to verify, copies the known-good primary to .bak and moves the temp file over
 * the primary. Status is rebuilt after each step and carries the count of unwritten changes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CrystalCommand.Core;

namespace CrystalCommand.Platform.Game
{
    /// <summary>
    /// The game's local save of offline progress: one small text file with a checksum, the previous good copy kept
    /// beside it as "&lt;file&gt;.bak". A save from a newer version, or one that can't be read, is left untouched and
    /// the store stops writing. With no path the progress lives in memory only.
    /// </summary>
    public sealed class LocalProgressStore
    {
        /// <summary>
        /// The only schema this code writes and the highest it accepts; a file with a larger number
        /// is Newer and left alone.
        /// </summary>
        public const int Schema = 1;
        /// <summary>
        /// Upper bound on totalXp, both in files and after Award; a file above it is Corrupt.
        /// </summary>
        public const long MaxXp = 9007199254740991L;
        /// <summary>
        /// Must match the file's first line exactly.
        /// </summary>
        private const string Header = "cc-local-progress";

        /// <summary>
        /// Missing and Corrupt lead to recovery in Load; Newer and Unreadable stop writing.
        /// </summary>
        private enum ReadKind { Missing, Good, Newer, Corrupt, Unreadable }

        private readonly string path;
        /// <summary>
        /// Reports Loading with revision -1 until Load replaces it.
        /// </summary>
        private LocalStoreStatus status = new LocalStoreStatus(LocalStoreState.Loading, LocalStoreSource.Memory, string.Empty, -1, -1, false, 0);
        private LocalProgressRecord record;
        /// <summary>
        /// True only after Load found a path and neither a newer schema nor a read error; it
        /// decides whether Award calls Save.
        /// </summary>
        private bool writable;
        /// <summary>
        /// True when the file at path holds a verified save; only then is it copied to .bak, so a
        /// damaged primary never overwrites a good backup.
        /// </summary>
        private bool primaryGood;
        /// <summary>
        /// Changes not yet on disk: raised by each Award that can't write and by each Save attempt,
        /// reset to 0 by Load or by a successful Save.
        /// </summary>
        private int pendingWrites;

        public LocalProgressStore(string path)
        {
            this.path = path;
        }

        public LocalStoreStatus Status { get { return status; } }
        /// <summary>The progress in memory; null until <see cref="Load"/>.</summary>
        public LocalProgressRecord Record { get { return record; } }

        public void Load()
        {
            pendingWrites = 0;
            if (string.IsNullOrEmpty(path))
            {
                // No path: an empty record in memory; writable is never set on this branch, so
                // later awards report Offline.
                record = Make(0L, 0);
                SetStatus(LocalStoreState.Offline, LocalStoreSource.Memory, "storage-unavailable", false);
                return;
            }
            // Assumed writable; the Newer and Unreadable branches turn it off.
            writable = true;
            ReadKind kind = Read(path, out LocalProgressRecord found, out int schema);
            switch (kind)
            {
                case ReadKind.Good:
                    record = found;
                    primaryGood = true;
                    SetStatus(LocalStoreState.Saved, LocalStoreSource.Primary, string.Empty, true);
                    return;
                case ReadKind.Newer:
                    record = Make(0L, 0);
                    // Built directly so the status reports the file's own schema number instead of
                    // Schema.
                    status = new LocalStoreStatus(LocalStoreState.Incompatible, LocalStoreSource.Memory, "incompatible", schema, -1, false, 0);
                    writable = false;
                    return;
                case ReadKind.Unreadable:
                    record = Make(0L, 0);
                    // A read error says nothing about the file's content, so no recovery runs and
                    // nothing is written over it.
                    status = new LocalStoreStatus(LocalStoreState.Error, LocalStoreSource.Memory, "read-failed", -1, -1, false, 0);
                    writable = false;
                    return;
            }
            // Primary missing or damaged: fall back to the previous good copy, else start fresh.
            primaryGood = false;
            // The backup must pass the same checks as the primary.
            if (Read(path + ".bak", out LocalProgressRecord previous, out schema) == ReadKind.Good)
            {
                record = previous;
                // Writes the recovered record back as the primary at once; primaryGood is false,
                // so the damaged primary is not copied over the backup first.
                Save(LocalStoreSource.Backup, "recovered-previous-good");
            }
            else
            {
                record = Make(0L, 0);
                // A fresh start gets the reason corrupt-reset only when a damaged primary existed;
                // a first run without a file gets an empty reason.
                Save(LocalStoreSource.New, kind == ReadKind.Corrupt ? "corrupt-reset" : string.Empty);
            }
        }

        /// <summary>Adds a match's offline XP and saves it: Saved, Offline (kept in memory only), Pending (not yet
        /// written, kept in memory) or NoReward (nothing to add, or the XP was refused).</summary>
        public LocalAwardStatus Award(long xp)
        {
            // Loads on demand, so Award also works on a store that was never loaded.
            if (record == null) Load();
            // Rejects negative XP and any amount that would push the total past MaxXp. The check
            // is written as a subtraction so it cannot overflow: with TotalXp at MaxXp - 10, an
            // award of 11 is refused.
            if (xp < 0L || xp > MaxXp - record.TotalXp)
            {
                // The record is unchanged; only the status reports the refusal.
                status = new LocalStoreStatus(LocalStoreState.Error, status.Source, "invalid-record", Schema, record.Revision, writable, pendingWrites);
                return LocalAwardStatus.NoReward;
            }
            // Zero XP changes nothing and does not advance the revision.
            if (xp == 0L) return LocalAwardStatus.NoReward;
            // Each award advances the revision by one: revision 4 with 100 XP plus an award of 50
            // becomes revision 5 with 150 XP, and the level is recomputed.
            record = Make(record.TotalXp + xp, record.Revision + 1);
            if (!writable)
            {
                pendingWrites++;
                // Keeps state, source and reason; only the pending count and the writable flag
                // change.
                status = new LocalStoreStatus(status.State, status.Source, status.Reason, status.SchemaVersion, status.Revision, false, pendingWrites);
                // A store without a path reports Offline; a store blocked by a newer or unreadable
                // file reports Pending.
                return status.State == LocalStoreState.Offline ? LocalAwardStatus.Offline : LocalAwardStatus.Pending;
            }
            // A failed write keeps the new total in memory and reports Pending; the next award
            // tries to write the whole record again.
            return Save(status.Source, string.Empty) ? LocalAwardStatus.Saved : LocalAwardStatus.Pending;
        }

        private bool Save(LocalStoreSource from, string reason)
        {
            pendingWrites++;
            SetStatus(LocalStoreState.Pending, from, reason, true);
            // Writes go to a side file first, so the primary is replaced only by a complete,
            // verified file.
            string temp = path + ".tmp";
            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(temp, Format(record));
                // The read-back must parse, pass its checksum and hold exactly the in-memory total
                // and revision.
                if (Read(temp, out LocalProgressRecord written, out int schema) != ReadKind.Good || written.TotalXp != record.TotalXp || written.Revision != record.Revision)
                {
                    SetStatus(LocalStoreState.Error, from, "verify-failed", true);
                    return false;
                }
                // Keep the last good save as the backup; a damaged primary never replaces it.
                if (primaryGood && File.Exists(path)) File.Copy(path, path + ".bak", true);
                // Overwrite is allowed because the primary usually exists already.
                File.Move(temp, path, true);
                // The primary now holds this verified record, so the next save may back it up.
                primaryGood = true;
                pendingWrites = 0;
                SetStatus(LocalStoreState.Saved, from, reason, true);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException || e is ArgumentException)
            {
                // Filesystem and bad-path errors land here; a leftover temp file is overwritten by
                // the next attempt.
                SetStatus(LocalStoreState.Error, from, "write-failed", true);
                return false;
            }
        }

        private void SetStatus(LocalStoreState state, LocalStoreSource from, string reason, bool canWrite)
        {
            // Always stamps the current Schema and the record's revision, or -1 before any record
            // exists.
            status = new LocalStoreStatus(state, from, reason, Schema, record != null ? record.Revision : -1, canWrite, pendingWrites);
        }

        private static LocalProgressRecord Make(long totalXp, int revision)
        {
            // The level is not stored in the file; it is recomputed from the XP each time.
            return new LocalProgressRecord(totalXp, LocalProgress.LevelForXp(totalXp), revision);
        }

        private static string Body(long totalXp, int revision)
        {
            // Three body lines joined by \n with invariant-culture digits; this exact text is what
            // the checksum covers.
            return "schema=" + Schema.ToString(CultureInfo.InvariantCulture) + "\nrevision=" + revision.ToString(CultureInfo.InvariantCulture)
                + "\ntotalXp=" + totalXp.ToString(CultureInfo.InvariantCulture);
        }

        private static string Checksum(string body)
        {
            // Uppercase hex of the SHA-256 of the UTF-8 body; Read compares it case-sensitively.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        }

        private static string Format(LocalProgressRecord value)
        {
            string body = Body(value.TotalXp, value.Revision);
            // Layout: header, three body lines, checksum line and a trailing newline, which gives
            // five lines once the trailing newline is trimmed.
            return Header + "\n" + body + "\nchecksum=" + Checksum(body) + "\n";
        }

        private static ReadKind Read(string file, out LocalProgressRecord value, out int schema)
        {
            value = null;
            schema = -1;
            string text;
            try
            {
                if (!File.Exists(file)) return ReadKind.Missing;
                text = File.ReadAllText(file);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return ReadKind.Unreadable;
            }
            // CRLF endings are accepted, and trailing newlines are trimmed before splitting.
            string[] lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            if (lines.Length < 2 || lines[0] != Header || !Field(lines[1], "schema", out long schemaValue)) return ReadKind.Corrupt;
            // The clamp keeps the reported schema an int even for a huge value.
            schema = (int)Math.Min(int.MaxValue, schemaValue);
            // Newer is decided from the first two lines alone, so a newer file is recognised
            // whatever its remaining layout.
            if (schemaValue > Schema) return ReadKind.Newer;
            // Schemas lower than Schema count as corrupt, as does any line count other than five.
            if (schemaValue != Schema || lines.Length != 5) return ReadKind.Corrupt;
            if (!Field(lines[2], "revision", out long revision) || !Field(lines[3], "totalXp", out long totalXp)) return ReadKind.Corrupt;
            // The range checks keep the casts to int in range and reject totals above MaxXp.
            if (revision < 0 || revision > int.MaxValue || totalXp < 0 || totalXp > MaxXp) return ReadKind.Corrupt;
            // The checksum is recomputed from the parsed numbers in canonical form, not from the
            // raw lines.
            if (lines[4] != "checksum=" + Checksum(Body(totalXp, (int)revision))) return ReadKind.Corrupt;
            value = Make(totalXp, (int)revision);
            return ReadKind.Good;
        }

        private static bool Field(string line, string name, out long value)
        {
            value = 0L;
            // NumberStyles.None accepts digits only, so "-5", " 5" or "1,000" fail.
            return line.StartsWith(name + "=", StringComparison.Ordinal)
                && long.TryParse(line.Substring(name.Length + 1), NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }
}
