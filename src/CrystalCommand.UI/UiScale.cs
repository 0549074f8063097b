/*
 * Keeps the player's HUD scale factor, stored in PlayerPrefs and limited to steps of 0.05 between
 * 0.75 and 1.75, and applies it to every constant-pixel-size CanvasScaler. User reads the stored
 * value once, on first access. SetUser snaps the value, saves it, reapplies canvases and raises
 * Changed. It also offers the desktop platform test and a height-based auto factor.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>Shared global HUD scale contract for CanvasScaler-owned UI.</summary>
    public static class UiScale
    {
        public const string PrefKey = "cc.uiScale";
        public const float Min = 0.75f;
        public const float Max = 1.75f;
        public const float Step = 0.05f;
        public const float ReferenceHeight = 1080f;

        /// <summary>
        /// Cached scale; loaded makes User read PlayerPrefs only once.
        /// </summary>
        private static float user = 1f;
        private static bool loaded;

        /// <summary>Explicitly raised after any Canvas HUD must refresh its scaler. The host owns every
        /// subscribe/unsubscribe lifetime pair; this type never inspects menu or in-game states.</summary>
        public static event Action Changed;

        public static float User
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    // A read that throws leaves the scale at 1.
                    try { user = Clamp(PlayerPrefs.GetFloat(PrefKey, 1f)); }
                    catch { user = 1f; }
                }
                return user;
            }
        }

        public static float Clamp(float v)
        {
            // NaN and infinities become 1 rather than a range end.
            if (float.IsNaN(v) || float.IsInfinity(v)) return 1f;
            // Snaps to the nearest step, then clamps: 1.23 → 24.6 steps → 25 → 1.25, while 2.0
            // becomes 1.75.
            return Mathf.Clamp(Mathf.Round(v / Step) * Step, Min, Max);
        }

        public static void SetUser(float value)
        {
            float clamped = Clamp(value);
            // Reading User loads the stored value before comparing; an unchanged value skips
            // saving, applying and the event.
            if (Mathf.Approximately(clamped, User)) return;
            user = clamped;
            // A failed save is logged, and the new scale is still applied and announced.
            try
            {
                PlayerPrefs.SetFloat(PrefKey, clamped);
                PlayerPrefs.Save();
            }
            catch (Exception e) { Debug.LogException(e); }
            ApplyToAllCanvases();
            // Exceptions from handlers are logged, so one failing subscriber does not break
            // SetUser.
            try { Changed?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// direction +1 or −1 moves one step; larger values move that many steps before clamping.
        /// </summary>
        public static void StepBy(int direction) => SetUser(User + direction * Step);

        public static bool IsNativeDesktop(RuntimePlatform p) =>
            p == RuntimePlatform.WindowsPlayer ||
            p == RuntimePlatform.OSXPlayer ||
            p == RuntimePlatform.LinuxPlayer;

        /// <summary>Native-only auto factor. Non-desktop platforms return 1.</summary>
        public static float AutoResolutionFactor(RuntimePlatform platform, int screenHeight)
        {
            if (!IsNativeDesktop(platform) || screenHeight <= 0) return 1f;
            // Height over 1080, held between 1 and 3: 2160 gives 2, and 720 gives 1 rather than
            // 0.67.
            return Mathf.Clamp(screenHeight / ReferenceHeight, 1f, 3f);
        }

        public static void ApplyToAllCanvases()
        {
            // Includes inactive canvases; scalers in other scale modes are left alone.
            float s = HudCanvasUtil.CalculateScale();
            CanvasScaler[] scalers = UnityEngine.Object.FindObjectsByType<CanvasScaler>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < scalers.Length; i++)
                if (scalers[i] != null && scalers[i].uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize)
                    scalers[i].scaleFactor = s;
        }
    }
}
