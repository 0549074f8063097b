namespace CrystalCommand.Definitions
{
    /// <summary>Settings of the match modes.</summary>
    public static class ModeDefinitions
    {
        public static class Sandbox
        {
            /// <summary>Seconds between two scene resets.</summary>
            public const double ResetCooldown = 10.0;
        }
    }

    /// <summary>The sandbox switches, in the order the sandbox panel shows them.</summary>
    public sealed class SandboxOptionsDefinition
    {
        public SandboxOptionsDefinition(bool freeCredits, bool unlockTech, bool revealFog, bool instant)
        {
            FreeCredits = freeCredits;
            UnlockTech = unlockTech;
            RevealFog = revealFog;
            Instant = instant;
        }

        /// <summary>Spending costs nothing.</summary>
        public bool FreeCredits { get; }
        /// <summary>Every building and unit is available without its prerequisites.</summary>
        public bool UnlockTech { get; }
        /// <summary>The fog of war is lifted.</summary>
        public bool RevealFog { get; }
        /// <summary>Building and training finish at once.</summary>
        public bool Instant { get; }
    }

    /// <summary>Map size of a standard match.</summary>
    public sealed class GameDefinition
    {
        public static GameDefinition Default { get; } = new GameDefinition { MapWidth = 768, MapHeight = 768, GridSize = 8 };

        /// <summary>World units across.</summary>
        public int MapWidth { get; init; }
        public int MapHeight { get; init; }
        /// <summary>World units per grid cell.</summary>
        public int GridSize { get; init; }
    }
}
