using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>Web fullscreen seam; in this build it is unavailable and toggling is a no-op.</summary>
    public static class WebFullscreen
    {
        /// <summary>
        /// All values are constant, and Toggle changes nothing, so IsFullscreen always stays false.
        /// </summary>
        public static bool Available => false;
        public static bool IsFullscreen => false;
        public static void Toggle() { }
    }
}
