using System;
using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Keeps a HUD / menu fitted to <see cref="UnityEngine.Screen.safeArea"/>. It polls every frame
    /// and reflows only when the safe area, screen size or orientation changed.
    ///
    /// Place at the root of any HUD/menu canvas. Provide a <see cref="UnityEngine.Rect"/> via
    /// <see cref="SetOverride"/> if you have an aspect-ratio fallback (e.g. an 18:9 inset):
    ///
    ///   var fitter = hud.AddComponent&lt;SafeAreaFitter&gt;();
    ///   fitter.SetOverride(safeRect, new Vector2(Screen.width, Screen.height));
    /// </summary>
    public sealed class SafeAreaFitter : MonoBehaviour
    {
        /// <summary>
        /// Raised with the safe rect after every reflow, including forced ones where nothing
        /// changed.
        /// </summary>
        public event Action<Rect> Changed;

        bool                  hasOverride;
        Rect                  overrideSafe;
        Vector2               overrideScreen;

        Rect                  lastSafe;
        Vector2               lastScreen;
        ScreenOrientation     lastOrientation;

        /// <summary>Symmetric horizontal inset.</summary>
        public bool SymmetricHorizontal { get; set; } = true;

        /// <summary>The safe area used for the last layout pass.</summary>
        public Rect LastSafeArea => lastSafe;

        /// <summary>Override the safe area + screen size used for layout (device-aware fallback).</summary>
        public void SetOverride(Rect safe, Vector2 screen)
        {
            hasOverride    = true;
            overrideSafe   = safe;
            overrideScreen = screen;
            // Takes effect immediately rather than on the next Update.
            ForceApply();
        }

        public void ClearOverride()
        {
            hasOverride = false;
            ForceApply();
        }

        public void ForceApply() => Apply(force: true);

        // ---- Unity lifecycle ------------------------------------------------------------------
        void Start()  => ForceApply();
        void Update() => Apply(force: false);

        // ---- Core -----------------------------------------------------------------------------
        void Apply(bool force)
        {
            Rect safe   = hasOverride ? overrideSafe   : Screen.safeArea;
            // Screen size and rect are taken from the same source, because the anchors are
            // computed from both together.
            Vector2 scr = hasOverride ? overrideScreen : new Vector2(Screen.width, Screen.height);
            // Orientation always comes from Screen, even under an override, so a device rotation
            // still reflows an otherwise unchanged override.
            ScreenOrientation ori = Screen.orientation;

            // no change → no work
            if (!force && safe == lastSafe && scr == lastScreen && ori == lastOrientation) return;

            // Recorded before the RectTransform check, so even without one the fitter raises
            // Changed only when something differs.
            lastSafe = safe; lastScreen = scr; lastOrientation = ori;

            RectTransform rt = GetComponent<RectTransform>();
            if (rt != null)
            {
                SafeAreaMath.ComputeAnchors(safe, scr, SymmetricHorizontal, out Vector2 min, out Vector2 max);
                rt.anchorMin = min;
                rt.anchorMax = max;
                // Zero offsets make the rect cover exactly the anchored region; any leftover
                // offsets would push it off the safe area.
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }

            try { Changed?.Invoke(safe); } catch { /* subscribers must not break layout */ }
        }
    }
}
