using System;
using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>Open-a-URL seam for the published player-facing help and contact pages.</summary>
    public static class WebLink
    {
        /// <summary>The published help landing page.</summary>
        public const string HelpUrl = "https://www.game-studio.example/help/";

        /// <summary>The contact form.</summary>
        public const string FeedbackUrl = "https://www.game-studio.example/contact/";

        /// <summary>Opens a URL through Unity. A refused open is logged as a warning and otherwise
        /// ignored; there is no fallback browser.</summary>
        public static void OpenUrl(string url)
        {
            // Null or empty URLs return silently, without a warning.
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                Application.OpenURL(url);
            }
            catch (Exception e)
            {
                // Only the message is logged, and the exception goes no further.
                Debug.LogWarning("[WebLink] Application.OpenURL failed: " + e.Message);
            }
        }

        /// <summary>Opens the help landing page.</summary>
        public static void OpenHelp() => OpenUrl(HelpUrl);

        /// <summary>Opens the contact form as feedback, with the version/platform query attached.</summary>
        public static void OpenFeedback() => OpenUrl(FeedbackUrl + "?type=feedback&" + BuildQuery());

        /// <summary>Opens the contact form as a bug report, with the version/platform query attached.</summary>
        public static void OpenBugReport() => OpenUrl(FeedbackUrl + "?type=bug&" + BuildQuery());

        /// <summary>The version/platform query the contact form reads, already URL-encoded.</summary>
        public static string BuildQuery()
        {
            // An empty version string is sent as "alpha".
            string version = string.IsNullOrEmpty(Application.version) ? "alpha" : Application.version;
            // Both values are escaped so spaces or & in them cannot split the query, e.g. "1.0 b"
            // becomes "1.0%20b". There is no leading &, since callers add it.
            return "v=" + Uri.EscapeDataString(version) + "&platform=" + Uri.EscapeDataString(Application.platform.ToString());
        }
    }
}
