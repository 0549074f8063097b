namespace CrystalCommand.Core
{
    /// <summary>The two playable sides. Player (0) is the default side.</summary>
    public enum Faction
    {
        Player = 0,
        Syndicate = 1,
    }

    /// <summary>
    /// Opposite maps every value except Syndicate, even an undefined one, to Syndicate.
    /// </summary>
    public static class FactionIds
    {
        /// <summary>The other side.</summary>
        public static Faction Opposite(Faction faction) => faction == Faction.Syndicate ? Faction.Player : Faction.Syndicate;
    }
}
