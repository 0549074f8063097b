namespace CrystalCommand.Contracts
{
    /// <summary>Why a match ended, as the match reports it to the result screen: each value is a text key of
    /// the locale definitions.</summary>
    public static class MatchEndReasons
    {
        public const string BaseDestroyed = "reason_base_destroyed";
        public const string Surrender = "reason_surrender";
        public const string TimeUp = "reason_time_up";
    }
}
