/*
 * Maps local-store status and progress records into display strings for the UI without touching
 * Unity. ToDisplayStatus collapses a store state into a short status token. Message turns a status
 * reason code into an English or Romanian sentence. ToProfileSnapshot combines both with the
 * record's level and total XP into a ProfileDisplaySnapshot.
 */
using CrystalCommand.Core;
using CrystalCommand.Platform;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Pure mapping layer: store status + snapshot -> view-model strings.
    /// No Unity dependency, fully unit-testable.
    /// </summary>
    public static class LocalPersistenceAdapter
    {
        /// <summary>
        /// Incompatible, Error and any value outside the listed states all collapse to the same
        /// "error" token, so at most five distinct tokens come out: loading, pending, saved,
        /// offline and error.
        /// </summary>
        public static string ToDisplayStatus(LocalStoreState state)
        {
            switch (state)
            {
                case LocalStoreState.Loading: return "loading";
                case LocalStoreState.Pending: return "pending";
                case LocalStoreState.Saved: return "saved";
                case LocalStoreState.Offline: return "offline";
                case LocalStoreState.Incompatible:
                case LocalStoreState.Error:
                    return "error";
                default: return "error";
            }
        }

        public static string Message(LocalStoreStatus status, UiLocale locale)
        {
            // A null status or a missing reason yields an empty string, which LocalPersistenceView
            // treats as no second line; a reason code not listed below also falls through to
            // empty.
            if (status == null || string.IsNullOrEmpty(status.Reason)) return string.Empty;
            // Every locale other than Ro gets the English text.
            bool ro = locale == UiLocale.Ro;
            switch (status.Reason)
            {
                case "recovered-previous-good": return ro ? "Recuperat din salvarea de rezervă" : "Recovered from backup save";
                case "corrupt-reset": return ro ? "Salvarea era deteriorată — profil nou" : "Save was damaged — started fresh";
                case "incompatible": return ro ? "Salvare dintr-o versiune nouă păstrată intactă — nu se salvează" : "Save from a newer version kept untouched — not saving";
                case "storage-unavailable": return ro ? "Stocare indisponibilă — progresul nu se păstrează" : "Storage unavailable — progress not kept";
                case "read-failed": return ro ? "Salvarea nu a putut fi citită — nu se salvează" : "Could not read save — not saving";
                // Verify and write failures share one message.
                case "verify-failed":
                case "write-failed": return ro ? "Salvarea nu a putut fi scrisă" : "Could not write save";
                case "invalid-record": return ro ? "Date locale invalide — nesalvate" : "Invalid local data — not saved";
                default: return string.Empty;
            }
        }

        public static ProfileDisplaySnapshot ToProfileSnapshot(LocalStoreStatus status, LocalProgressRecord record, UiLocale locale)
        {
            // Without a status, while still loading, or without a record, this returns a
            // placeholder snapshot with zero level and XP instead of reading the record.
            if (status == null || status.State == LocalStoreState.Loading || record == null)
                return new ProfileDisplaySnapshot("loading", string.Empty, 0, 0.0, false);

            return new ProfileDisplaySnapshot(
                ToDisplayStatus(status.State),
                Message(status, locale),
                record.Level,
                record.TotalXp,
                false);
        }
    }
}
