using CrystalCommand.Definitions;
using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Small, allocation-free helpers for the match result UI.
    ///
    /// Localized copy is resolved through <see cref="LocaleAdapter"/>.
    /// </summary>
    public static class MatchResultPresenter
    {
        /// <summary>
        /// Localized title for the supplied outcome, e.g. "Victory" or
        /// "Defeat". Returns an empty string for any other outcome.
        /// </summary>
        public static string GetOutcomeTitle(MatchOutcome outcome, UiLocale locale)
        {
            // Outcomes other than these three give an empty title.
            switch (outcome)
            {
                case MatchOutcome.Victory:
                    return LocaleAdapter.Get("victory", locale);
                case MatchOutcome.Defeat:
                    return LocaleAdapter.Get("defeat", locale);
                case MatchOutcome.Draw:
                    return LocaleAdapter.Get("draw", locale);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Color for the outcome title: Victory=#78FF8C,
        /// Defeat=#FF6E6E, Draw=#FFD77D. Other outcomes fall back to plain white.
        /// </summary>
        public static Color GetOutcomeColor(MatchOutcome outcome)
        {
            switch (outcome)
            {
                case MatchOutcome.Victory:
                    // Components are the hex bytes divided by 255. For example, 0x78 = 120 gives
                    // 120/255 = 0.47058824.
                    return new Color(0.47058824f, 1.0f, 0.54901963f);
                case MatchOutcome.Defeat:
                    return new Color(1.0f, 0.43137255f, 0.43137255f);
                case MatchOutcome.Draw:
                    return new Color(1.0f, 0.84313726f, 0.49019608f);
                default:
                    return Color.white;
            }
        }

        /// <summary>
        /// Returns the localized label for the match-result restart/lobby
        /// button. When the local player is not the host the label resolves
        /// to the "waitingForHost" text, otherwise to the "playAgain" text.
        /// </summary>
        public static string GetRestartButtonText(bool canRestart, bool isHost, UiLocale locale)
        {
            // The label depends on isHost alone. A non-host always gets "waitingForHost".
            if (!isHost)
            {
                return LocaleAdapter.Get("waitingForHost", locale);
            }

            return LocaleAdapter.Get("playAgain", locale);
        }
    }
}
