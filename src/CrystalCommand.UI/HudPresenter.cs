/*
 * Turns economy and train-menu views into HUD text, colors and flags, keeping no state of its own;
 * each method is static and reads only its arguments and LocaleAdapter. Power and credits fall
 * back to dash placeholders when the view is null or unavailable. The train signature packs a menu
 * into one comparable string. Build entries map their availability state to a color, an
 * interactable flag and a two-line label.
 */
using System.Text;
using CrystalCommand.Core;
using CrystalCommand.Definitions;
using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Headless presenter for HUD strings and states.
    /// </summary>
    public sealed class HudPresenter
    {
        public static (string Text, Color TextColor, bool Shaking) FormatPower(IHudEconomyView view, float pulseTime)
        {
            if (view == null || !view.IsAvailable)
            {
                return ("⚡ -", new Color(0.8039216f, 0.9411765f, 0.8039216f), false);
            }

            // Both values are floored before they are compared, so 12.9 produced against 13.0
            // consumed shows "12/13" and counts as a deficit, while 12.5 against 12.9 shows
            // "12/12" with no deficit.
            int produced = (int)System.Math.Floor(view.EnergyProduced);
            int consumed = (int)System.Math.Floor(view.EnergyConsumed);
            bool deficit = produced < consumed;

            string text = string.Format("⚡ {0}/{1}", produced, consumed);

            if (deficit)
            {
                // Sin keeps pulse within 0..1, so green swings from 70 to 140 and blue from 70 to
                // 110 (out of 255) against full red; at pulseTime 0 the pulse is 0.5, giving green
                // 105 and blue 90.
                float pulse = 0.5f + 0.5f * Mathf.Sin(pulseTime * 7f);
                Color color = new Color(1.0f, (70f + 70f * pulse) / 255f, (70f + 40f * pulse) / 255f);
                return (text, color, true);
            }

            return (text, new Color(0.8039216f, 0.9411765f, 0.8039216f), false);
        }

        public static string FormatCredits(IHudEconomyView view)
        {
            if (view == null || !view.IsAvailable)
            {
                return "$ -";
            }

            return "$ " + LocaleAdapter.FormatCredits(view.Credits);
        }

        public static string ComputeTrainSignature(IHudTrainMenuView view)
        {
            if (view == null || !view.IsAvailable || view.TrainEntries == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            // The string holds the building id, then "id:state:cost|" for each non-null entry with
            // the cost truncated to int, so building 7 with entry "x", state 1 and cost 150.6
            // gives "7#x:1:150|"; a cost change under one credit leaves the string equal.
            sb.Append(view.ActiveBuildingId).Append('#');

            foreach (var entry in view.TrainEntries)
            {
                if (entry != null)
                {
                    sb.Append(entry.DefinitionId)
                      .Append(':')
                      .Append((int)entry.State)
                      .Append(':')
                      .Append((int)entry.Cost)
                      .Append('|');
                }
            }

            return sb.ToString();
        }

        public static Color GetBuildEntryColor(BuildAvailabilityState state)
        {
            switch (state)
            {
                case BuildAvailabilityState.Available:
                    return new Color(0.11764706f, 0.23529412f, 0.3529412f);
                case BuildAvailabilityState.Unaffordable:
                    return new Color(0.3137255f, 0.15686275f, 0.15686275f);
                // Locked and any unlisted value share the gray default.
                case BuildAvailabilityState.Locked:
                default:
                    return new Color(0.15686275f, 0.15686275f, 0.15686275f);
            }
        }

        public static bool IsEntryInteractable(BuildAvailabilityState state)
        {
            return state == BuildAvailabilityState.Available;
        }

        public static string FormatEntryLabel(IHudBuildEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            return string.Format("{0}\n${1}", entry.DisplayName, (int)entry.Cost);
        }

        public static string GetTrainPanelTitle(UiLocale? locale = null)
        {
            UiLocale active = locale ?? LocaleAdapter.CurrentLocale;
            string title = LocaleAdapter.Get("train", active);

            // An empty result or one equal to the key itself counts as a missing translation; then
            // Ro gets the built-in Romanian title and every other locale the English one.
            if (!string.IsNullOrEmpty(title) && title != "train")
            {
                return title;
            }

            return active == UiLocale.Ro ? "ANTRENEAZĂ" : "TRAIN";
        }
    }
}
