/*
 * Status string constants and an immutable snapshot that carries a profile's status, message,
 * level, xp and trusted flag for display.
 */
namespace CrystalCommand.UI
{
    public static class ProfileDisplayStatus
    {
        public const string Loading = "loading";
        public const string Pending = "pending";
        public const string Saved = "saved";
        public const string Error = "error";
        public const string Offline = "offline";

        /// <summary>
        /// Exact, case-sensitive match against the five constants; null or empty gives false.
        /// </summary>
        public static bool IsKnown(string? status)
            => status is Loading or Pending or Saved or Error or Offline;
    }

    public sealed class ProfileDisplaySnapshot
    {
        /// <summary>
        /// Null status or message become empty strings, so readers never see null.
        /// </summary>
        public ProfileDisplaySnapshot(string? status, string? message, int level, double xp, bool isTrusted)
        {
            Status = status ?? "";
            Message = message ?? "";
            Level = level;
            Xp = xp;
            IsTrusted = isTrusted;
        }

        public string Status { get; }
        public string Message { get; }
        public int Level { get; }
        public double Xp { get; }
        public bool IsTrusted { get; }
    }
}
