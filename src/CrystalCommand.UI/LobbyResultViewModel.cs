using CrystalCommand.Core;
using CrystalCommand.Platform.Game;

namespace CrystalCommand.UI
{
    /// <summary>Lobby panel display states.</summary>
    public enum LobbyPanelState { Hidden, Lobby, Starting, Result }
    /// <summary>
    /// None is first, so it is the default value of an unset MatchOutcome.
    /// </summary>
    public enum MatchOutcome { None, Victory, Defeat, Draw }

    /// <summary>Outcome payload provider for the match result panel.</summary>
    public interface IMatchResultView
    {
        MatchOutcome Outcome { get; }
        bool CanRestart { get; }
        bool IsHost { get; }
        string Reason { get; }
        int WinnerTeam { get; }
    }
}
