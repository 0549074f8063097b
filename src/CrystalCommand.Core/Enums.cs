namespace CrystalCommand.Core
{
    /// <summary>Why the match refused a command.</summary>
    public enum SafeRefusal
    {
        None,
        NotCommander,
        InsufficientCredits,
        LimitReached,
        InvalidDefinition,
        InvalidLane,
        InvalidMode,
        MatchAlreadyFinished,
        AlreadyClaimed,
        UpgradeLocked,
    }

    /// <summary>Unit commands the HUD sends to the match.</summary>
    public enum CommandKind
    {
        UnitsAbility,
        Unload,
        Ungarrison,
        Stop,
        Scatter,
        SetStance,
    }

    /// <summary>How units answer enemies on their own.</summary>
    public enum UnitStance
    {
        Aggressive,
        Guard,
        HoldFire,
    }

    /// <summary>The timed ability a unit definition carries.</summary>
    public enum UnitAbilityKind
    {
        Sprint,
        Turbo,
    }

    public enum EntityKind
    {
        Unit,
        Building,
        Resource,
    }

    /// <summary>The kinds of match the game runs.</summary>
    public enum MatchKind
    {
        Pvp,
        Coop,
        Blitz,
        Sandbox,
        Training,
    }

    /// <summary>What became of a match's local XP award.</summary>
    public enum LocalAwardStatus
    {
        NoReward,
        Saved,
        Pending,
        Offline,
    }

    public enum SupplyDeployState
    {
        Mobile,
        Deploying,
        Deployed,
        Packing,
    }

    public enum ObstacleKind
    {
        BlockingWater,
        BlockingRock,
        Bridge,
        Cover,
    }
}
