/*
 * Builds a small UI at runtime under this object: a countdown ribbon and a centered result card
 * with replay and leave buttons. Each frame it polls two injected callbacks to choose which of the
 * two to show. Bind stores the callbacks and resets state, then Update calls Refresh. Refresh
 * builds the hierarchy on first need, tracks canvas scale and safe area, reads the remaining time
 * and the result token, and rewrites texts only when something visible changed or 0.25 s passed.
 * The last* fields are the cache it compares against. HudCanvasUtil supplies a screen-space canvas
 * when no ancestor has one, and rescales it from DPI and a user factor.
 */
using System;
using System.Collections.Generic;
using CrystalCommand.Core;
using CrystalCommand.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Player-local Blitz countdown and result card for solo and team play.
    /// Non-finite remaining time is ignored.
    /// </summary>
    public sealed class BlitzPanel : MonoBehaviour
    {
        /// <summary>
        /// Exception types already logged by LogExceptionOnce. The set is never cleared, so a
        /// provider that throws every frame logs its first exception of each type once for this
        /// component's lifetime.
        /// </summary>
        private readonly HashSet<Type> loggedExceptionTypes = new HashSet<Type>();

        /// <summary>
        /// Seconds left. Only values that CoreLimits.Finite accepts count as countdown data, and
        /// negatives are clamped to zero. Bind requires it to be non-null.
        /// </summary>
        private Func<double> remainingSecondsProvider;
        /// <summary>
        /// Returns the result token: null or empty while the match runs, otherwise "outcome" or
        /// "outcome:reason", which ParseResult splits.
        /// </summary>
        private Func<string> resultProvider;
        /// <summary>
        /// Optional. When null, Refresh hides the replay button and keeps it non-interactable.
        /// </summary>
        private Action replayHandler;
        /// <summary>
        /// Optional. When null, Refresh hides the leave button and keeps it non-interactable.
        /// </summary>
        private Action leaveHandler;
        private Font labelFont;
        private Font bodyFont;
        /// <summary>
        /// Starts true, so a panel that is never told otherwise shows its surfaces as soon as data
        /// arrives.
        /// </summary>
        private bool isVisible = true;
        private bool touchLayout;
        private bool disposed;
        /// <summary>
        /// Set by the first button click and blocks further clicks. It is cleared by
        /// ResetMatchLifecycle or by the result returning to the running (empty) state.
        /// </summary>
        private bool actionLatched;

        // Cached UI layout fields
        private string lastResult;
        /// <summary>
        /// Far in the past, so the first Refresh after a reset is never held back by the 0.25 s
        /// throttle.
        /// </summary>
        private float lastRefreshTime = -100f;
        /// <summary>
        /// Cast of -1, so the first comparison in Refresh counts as a locale change unless
        /// LocaleAdapter.CurrentLocale itself yields that value.
        /// </summary>
        private UiLocale lastLocale = (UiLocale)(-1);
        /// <summary>
        /// -1 is also the "no data" value Refresh computes for wholeSeconds, so a provider still
        /// returning non-finite time does not count as a second change.
        /// </summary>
        private int lastSeconds = -1;
        private bool lastHasCountdownData;
        /// <summary>
        /// Makes EnsureCanvas run once; it stays false if that call throws, so the check is retried
        /// on the next Refresh.
        /// </summary>
        private bool canvasChecked;
        /// <summary>
        /// True only when EnsureCanvas added the Canvas itself; UpdateScale rescales only such a
        /// canvas.
        /// </summary>
        private bool ownsCanvas;
        /// <summary>
        /// Holds whichever canvas EnsureCanvas found or created, including an ancestor canvas not
        /// owned here.
        /// </summary>
        private Canvas ownedCanvas;
        /// <summary>
        /// Screen metrics from the last relayout. They start at zero, so the first
        /// UpdateScaleAndSafeArea normally sees a change and lays out.
        /// </summary>
        private Rect lastScreenSafeArea;
        private Vector2 lastScreenSize;
        private float lastScaleFactor;

        /// <summary>
        /// English and Romanian forms of one UI string.
        /// </summary>
        private struct LocalizedText
        {
            public readonly string En;
            public readonly string Ro;
            public LocalizedText(string en, string ro) { En = en; Ro = ro; }
        }

        /// <summary>
        /// Ordinal-keyed strings. The {0} in the timer and warning entries receives the "m:ss"
        /// string built in Refresh.
        /// </summary>
        private static readonly Dictionary<string, LocalizedText> Literals =
            new Dictionary<string, LocalizedText>(StringComparer.Ordinal)
            {
                {
                    "blitz_timer",
                    new LocalizedText(
                        "BLITZ {0} • Income ×3 • Build/production ×2",
                        "BLITZ {0} • Venit ×3 • Construcție/producție ×2")
                },
                {
                    "blitz_warning",
                    new LocalizedText("Final minute • {0}", "Ultimul minut • {0}")
                },
                {
                    "blitz_reason_timeout",
                    new LocalizedText(
                        "Time expired. Surviving bases decide the result.",
                        "Timp expirat. Bazele rămase decid rezultatul.")
                },
                {
                    "blitz_reason_bases",
                    new LocalizedText(
                        "The opposing team has no surviving base.",
                        "Echipa adversă nu mai are baze.")
                },
                {
                    "blitz_reason_abandon",
                    new LocalizedText("Match abandoned.", "Meci abandonat.")
                },
                {
                    "blitz_replay",
                    new LocalizedText("Play again", "Joacă din nou")
                },
                {
                    "blitz_lobby",
                    new LocalizedText("Return to lobby", "Revino în lobby")
                },
                {
                    "victory",
                    new LocalizedText("VICTORY", "VICTORIE")
                },
                {
                    "defeat",
                    new LocalizedText("DEFEAT", "ÎNFRÂNGERE")
                },
                {
                    "draw",
                    new LocalizedText("DRAW", "REMIZĂ")
                }
            };

        /// <summary>
        /// Returns the Ro text only for UiLocale.Ro and the En text for every other locale. An
        /// unknown key comes back as the key itself, so a missing entry shows its raw key rather
        /// than throwing.
        /// </summary>
        private static string GetLiteral(string key, UiLocale locale)
        {
            if (Literals.TryGetValue(key, out LocalizedText text))
            {
                return locale == UiLocale.Ro ? text.Ro : text.En;
            }
            return key;
        }

        // Hierarchy
        private GameObject safeAreaObj;
        /// <summary>
        /// Built by EnsureHierarchy under safeAreaObj, and nulled together by Dispose after the
        /// root is destroyed.
        /// </summary>
        private RectTransform safeAreaRect;
        private GameObject countdownObj;
        private RectTransform countdownRect;
        private Text countdownText;
        private GameObject resultCardObj;
        private RectTransform resultCardRect;
        private Text resultTitleText;
        private Text resultBodyText;
        private Button replayBtn;
        private RectTransform replayBtnRect;
        private Text replayBtnText;
        private Button leaveBtn;
        private RectTransform leaveBtnRect;
        private Text leaveBtnText;

        /// <summary>True when the framed result card is active.</summary>
        public bool IsResultVisible =>
            !disposed && isVisible && resultCardObj != null && resultCardObj.activeSelf;

        /// <summary>Current timer text, or empty when there is none.</summary>
        public string CountdownText => countdownText != null ? countdownText.text : string.Empty;

        /// <summary>
        /// Binds local runtime callbacks.
        /// Null return means still running; non-empty result names this player's outcome.
        /// </summary>
        public void Bind(Func<double> remainingSeconds, Func<string> result, Action replay, Action leave)
        {
            // A disposed panel ignores rebinding.
            if (disposed) return;
            // The time provider is assigned before the result provider is checked. A null result
            // argument therefore throws after the new time provider is already stored.
            remainingSecondsProvider = remainingSeconds ?? throw new ArgumentNullException("remainingSeconds");
            resultProvider = result ?? throw new ArgumentNullException("result");
            replayHandler = replay;
            leaveHandler = leave;
            // Clears any earlier result and latch, and refreshes at once with the new callbacks.
            ResetMatchLifecycle();
        }

        /// <summary>Shows or hides the timer/result surfaces without destroying handlers.</summary>
        public void SetVisible(bool visible)
        {
            if (disposed) return;
            isVisible = visible;
            if (countdownObj != null)
            {
                // Uses cached state from the last rebuild rather than polling. The ribbon shows
                // only while visible, with no result and with finite time last seen.
                countdownObj.SetActive(isVisible && string.IsNullOrEmpty(lastResult) && lastHasCountdownData);
            }

            if (resultCardObj != null)
            {
                // The card shows only while visible and a non-empty result is cached.
                resultCardObj.SetActive(isVisible && !string.IsNullOrEmpty(lastResult));
            }
        }

        /// <summary>Applies injected fonts to the built hierarchy.</summary>
        public void SetFonts(Font label, Font body)
        {
            if (disposed) return;
            labelFont = label;
            bodyFont = body;
            // Fonts are reapplied to all existing texts. Before the hierarchy exists the stored
            // fonts are just kept, and EnsureHierarchy uses them instead of the built-in font.
            ApplyFonts();
        }

        /// <summary>Applies Runtime touch geometry without changing outcome handlers.</summary>
        public void SetTouchLayout(bool touch)
        {
            if (disposed) return;
            touchLayout = touch;
            // Relayout at once, because the touch flag changes button row height and card height.
            LayoutElements();
        }

        /// <summary>
        /// Clears the previous player-local result and repeated-button latches before live match start.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            if (disposed) return;
            // Unlatches; each button becomes clickable only if its handler exists.
            actionLatched = false;
            if (replayBtn != null) replayBtn.interactable = replayHandler != null;
            if (leaveBtn != null) leaveBtn.interactable = leaveHandler != null;
            // Hides the card directly, because the Refresh below may still see the same result and
            // not rebuild.
            if (resultCardObj != null) resultCardObj.SetActive(false);
            
            // Resetting the caches to their initial values makes the next comparison treat
            // everything as new.
            lastRefreshTime = -100f;
            lastResult = null;
            lastSeconds = -1;
            lastHasCountdownData = false;
            
            // Rebuilds immediately instead of waiting for the next Update.
            Refresh();
        }

        /// <summary>Releases Unity listeners before old HUD/root destruction.</summary>
        public void Dispose()
        {
            // Idempotent: OnDestroy calls it again after an explicit Dispose.
            if (disposed) return;
            disposed = true;
            // Stops Update calls; Refresh is guarded separately for direct callers.
            enabled = false;
            remainingSecondsProvider = null;
            resultProvider = null;
            replayHandler = null;
            leaveHandler = null;
            // Listeners are removed so the button lambdas no longer reach this panel's handlers.
            if (replayBtn != null) replayBtn.onClick.RemoveAllListeners();
            if (leaveBtn != null) leaveBtn.onClick.RemoveAllListeners();
            if (safeAreaObj != null)
            {
                // Destroy is deferred to the end of the frame. The child references below are
                // nulled now because they all live under this root.
                UnityEngine.Object.Destroy(safeAreaObj);
                safeAreaObj = null;
                safeAreaRect = null;
            }
            countdownObj = null; countdownRect = null; countdownText = null;
            resultCardObj = null; resultCardRect = null;
            resultTitleText = null; resultBodyText = null;
            replayBtn = null; replayBtnRect = null; replayBtnText = null;
            leaveBtn = null; leaveBtnRect = null; leaveBtnText = null;
        }

        /// <summary>
        /// Awake builds the hierarchy before any Bind, with the ribbon hidden until finite time
        /// arrives.
        /// </summary>
        private void OnDestroy() { Dispose(); }
        private void Awake() { EnsureHierarchy(); }

        private void Update()
        {
            // Each frame rebuilds at most as often as Refresh's throttle allows.
            if (disposed) return;
            Refresh();
        }

        /// <summary>
        /// Polls the providers and rebuilds the texts when state changed or at least 0.25 seconds have passed.
        /// </summary>
        public void Refresh()
        {
            if (disposed) return;

            // Does nothing after the first build or after Dispose.
            EnsureHierarchy();
            UpdateScaleAndSafeArea();

            UiLocale currentLocale = LocaleAdapter.CurrentLocale;
            // Unscaled time keeps the 0.25 s throttle running when Time.timeScale is zero.
            float now = Time.unscaledTime;

            // Data polling (exception-guarded)
            string newResult = null;
            if (resultProvider != null)
            {
                // A throwing result provider is treated as "still running".
                try { newResult = resultProvider(); }
                catch (Exception caught) { LogExceptionOnce(caught); newResult = null; }
            }

            bool hasNewData = false;
            double newSeconds = 0;
            if (remainingSecondsProvider != null)
            {
                try
                {
                    double t = remainingSecondsProvider();
                    // Non-finite time leaves hasNewData false, which later hides the ribbon.
                    if (CoreLimits.Finite(t))
                    {
                        hasNewData = true;
                        // Clamps negative time to zero, so an overrun shows 0:00 rather than a
                        // negative time.
                        newSeconds = t < 0.0 ? 0.0 : t;
                    }
                }
                catch (Exception caught) { LogExceptionOnce(caught); hasNewData = false; }
            }

            // Rounds up so the display never runs ahead: 59.2 s shows 60 and 60.1 s shows 61.
            // Ceiling(0) stays 0.
            int wholeSeconds = hasNewData ? (int)Math.Ceiling(newSeconds) : -1;

            // Flag state changes that demand immediate updates
            bool newResultEmpty = string.IsNullOrEmpty(newResult);
            // Compared with the last rebuilt result, not the last poll.
            bool oldResultWasRunning = string.IsNullOrEmpty(lastResult);
            bool resultChanged = !string.Equals(newResult, lastResult, StringComparison.Ordinal);
            bool secondChanged = wholeSeconds != lastSeconds;
            bool localeChanged = currentLocale != lastLocale;
            bool dataPresenceChanged = hasNewData != lastHasCountdownData;

            // Reset latched buttons when transitioning back to the running timer state
            if (!oldResultWasRunning && newResultEmpty)
            {
                actionLatched = false;
                if (replayBtn != null) replayBtn.interactable = replayHandler != null;
                if (leaveBtn != null) leaveBtn.interactable = leaveHandler != null;
            }

            // Text rebuilds run when state differs or the 0.25s interval has elapsed.
            bool isDirty = localeChanged || resultChanged || secondChanged || dataPresenceChanged;
            // Skipped calls leave the caches untouched. A ticking timer therefore rebuilds once
            // per whole second, and at least every 0.25 s otherwise.
            if (!isDirty && (now - lastRefreshTime) < 0.25f)
            {
                return;
            }

            // Caches are updated only on a rebuild, so the next change check compares against what
            // is on screen.
            lastLocale = currentLocale;
            lastResult = newResult;
            lastSeconds = wholeSeconds;
            lastHasCountdownData = hasNewData;
            lastRefreshTime = now;

            // Apply current outcome to the UI elements
            if (newResultEmpty)
            {
                if (resultCardObj != null) resultCardObj.SetActive(false);

                // No finite time and no result: both surfaces stay hidden and the text is blanked.
                if (!hasNewData)
                {
                    // Nothing to show: hide the countdown surface until the timer is enabled.
                    if (countdownObj != null) countdownObj.SetActive(false);
                    if (countdownText != null) countdownText.text = string.Empty;
                }
                else
                {
                    // The ribbon follows the visibility flag; SetVisible can flip it later from
                    // the caches.
                    if (countdownObj != null) countdownObj.SetActive(isVisible);

                    if (countdownText != null)
                    {
                        // Minutes are not capped at an hour: 125 gives "2:05" and 3725 gives
                        // "62:05".
                        int mins = wholeSeconds / 60;
                        int secs = wholeSeconds % 60;
                        string timeStr = string.Format("{0}:{1:D2}", mins, secs);

                        string primaryTxt = string.Format(GetLiteral("blitz_timer", currentLocale), timeStr);

                        // The final-minute line starts at a displayed 60, so 60.0 s shows it and
                        // 60.1 s (shown as 61) does not. It also covers 0.
                        if (wholeSeconds <= 60)
                        {
                            string warningFmt = GetLiteral("blitz_warning", currentLocale);
                            string warningTxt = string.Format(warningFmt, timeStr);
                            countdownText.text = primaryTxt + "\n" + warningTxt;
                            countdownText.color = new Color(1.0f, 0.7647059f, 0.3529412f);
                        }
                        else
                        {
                            countdownText.text = primaryTxt;
                            countdownText.color = new Color(0.88235295f, 0.92156863f, 0.8235294f);
                        }
                    }
                }
            }
            else
            {
                // Show result card
                if (countdownObj != null) countdownObj.SetActive(false);
                // The countdown always hides while a result is shown; the card appears only if the
                // panel is visible.
                if (resultCardObj != null) resultCardObj.SetActive(isVisible);

                ParseResult(newResult, out string outcome, out string reason);

                // The outcome is already trimmed and lower-cased by ParseResult, so
                // "VICTORY:timeout" matches here.
                if (string.Equals(outcome, "victory", StringComparison.Ordinal))
                {
                    if (resultTitleText != null)
                    {
                        resultTitleText.gameObject.SetActive(true);
                        resultTitleText.text = GetLiteral("victory", currentLocale);
                        resultTitleText.color = new Color(0.47058824f, 1.0f, 0.54901963f);
                    }
                }
                else if (string.Equals(outcome, "defeat", StringComparison.Ordinal))
                {
                    if (resultTitleText != null)
                    {
                        resultTitleText.gameObject.SetActive(true);
                        resultTitleText.text = GetLiteral("defeat", currentLocale);
                        resultTitleText.color = new Color(1.0f, 0.43137255f, 0.43137255f);
                    }
                }
                else if (string.Equals(outcome, "draw", StringComparison.Ordinal))
                {
                    if (resultTitleText != null)
                    {
                        resultTitleText.gameObject.SetActive(true);
                        resultTitleText.text = GetLiteral("draw", currentLocale);
                        resultTitleText.color = new Color(1.0f, 0.84313726f, 0.49019608f);
                    }
                }
                else
                {
                    // Unknown or empty outcomes hide the title and fall back to the "bases" reason
                    // text.
                    if (resultTitleText != null)
                    {
                        resultTitleText.text = string.Empty;
                        resultTitleText.gameObject.SetActive(false);
                    }
                    reason = "bases";
                }

                // ParseResult allows only bases, timeout or abandon, so this key always exists in
                // Literals.
                string reasonKey = "blitz_reason_" + reason;
                if (resultBodyText != null)
                {
                    resultBodyText.text = GetLiteral(reasonKey, currentLocale);
                }

                if (replayBtnText != null)
                {
                    replayBtnText.text = GetLiteral("blitz_replay", currentLocale);
                }
                if (leaveBtnText != null)
                {
                    leaveBtnText.text = GetLiteral("blitz_lobby", currentLocale);
                }

                // Handler presence decides visibility. The latch keeps both buttons disabled
                // across rebuilds once one was clicked.
                if (replayBtn != null)
                {
                    replayBtn.gameObject.SetActive(replayHandler != null);
                    replayBtn.interactable = !actionLatched && replayHandler != null;
                }
                if (leaveBtn != null)
                {
                    leaveBtn.gameObject.SetActive(leaveHandler != null);
                    leaveBtn.interactable = !actionLatched && leaveHandler != null;
                }
            }
        }

        /// <summary>
        /// Splits at the first colon, then trims and lower-cases both parts. " Victory : Timeout "
        /// gives victory and timeout, and "defeat" alone gives defeat and bases.
        /// </summary>
        private static void ParseResult(string token, out string outcome, out string reason)
        {
            outcome = string.Empty;
            reason = "bases";
            // The running state keeps an empty outcome, though Refresh calls this only with a
            // non-empty token.
            if (string.IsNullOrEmpty(token)) return;

            int sep = token.IndexOf(':');
            if (sep < 0)
            {
                outcome = token.Trim().ToLowerInvariant();
            }
            else
            {
                outcome = token.Substring(0, sep).Trim().ToLowerInvariant();
                reason = token.Substring(sep + 1).Trim().ToLowerInvariant();
            }

            // Any other reason, such as "abandon:x" from "draw:abandon:x", becomes "bases".
            if (reason != "bases" && reason != "timeout" && reason != "abandon")
            {
                reason = "bases";
            }
        }

        /// <summary>
        /// The latch is set and both buttons are disabled before the handler runs, so a second
        /// click or a reentrant call cannot fire another handler.
        /// </summary>
        private void OnButtonClicked(Action handler)
        {
            if (disposed || actionLatched) return;
            actionLatched = true;
            if (replayBtn != null) replayBtn.interactable = false;
            if (leaveBtn != null) leaveBtn.interactable = false;
            // A throwing handler is logged and swallowed. The latch stays set until a reset or a
            // return to running.
            SafeInvoke(handler);
        }

        private void SafeInvoke(Action action)
        {
            if (action == null) return;
            try
            {
                action();
            }
            catch (Exception caught)
            {
                LogExceptionOnce(caught);
            }
        }

        /// <summary>
        /// Deduplicates by concrete exception type, so the message of a repeated exception is never
        /// logged again.
        /// </summary>
        private void LogExceptionOnce(Exception ex)
        {
            if (ex == null) return;
            Type t = ex.GetType();
            // HashSet.Add returns false for a type already present.
            if (loggedExceptionTypes.Add(t))
            {
                Debug.LogException(ex);
            }
        }

        #region Runtime Hierarchy Builder

        /// <summary>
        /// Builds the hierarchy once; the safeAreaObj check makes repeat calls from Refresh cheap.
        /// </summary>
        private void EnsureHierarchy()
        {
            if (disposed || safeAreaObj != null) return;

            // The built-in font fills only fonts not already injected through SetFonts.
            Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (labelFont == null) labelFont = builtin;
            if (bodyFont == null) bodyFont = builtin;

            safeAreaObj = new GameObject("BlitzSafeArea", typeof(RectTransform));
            safeAreaObj.transform.SetParent(transform, false);
            safeAreaRect = safeAreaObj.GetComponent<RectTransform>();
            // The root is fitted to the safe area now and again by UpdateScaleAndSafeArea when the
            // screen changes.
            HudSidebarLayout.ApplySafeArea(safeAreaRect);

            // 1. Compact Dark Ribbon
            countdownObj = new GameObject("BlitzCountdown", typeof(RectTransform), typeof(Image));
            countdownObj.transform.SetParent(safeAreaRect, false);
            countdownRect = countdownObj.GetComponent<RectTransform>();
            var countdownImg = countdownObj.GetComponent<Image>();
            countdownImg.color = new Color(0.09411765f, 0.12156863f, 0.08627451f, 0.85f);

            var txtObj = new GameObject("CountdownText", typeof(RectTransform), typeof(Text));
            txtObj.transform.SetParent(countdownObj.transform, false);
            var txtRt = txtObj.GetComponent<RectTransform>();
            txtRt.anchorMin = Vector2.zero;
            txtRt.anchorMax = Vector2.one;
            // Insets the text 6 px horizontally and 4 px vertically inside the ribbon.
            txtRt.offsetMin = new Vector2(6, 4);
            txtRt.offsetMax = new Vector2(-6, -4);

            countdownText = txtObj.GetComponent<Text>();
            countdownText.font = labelFont;
            countdownText.fontSize = 13;
            countdownText.alignment = TextAnchor.UpperLeft;
            countdownText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow lets the warning's second line extend past the 52 px ribbon rather
            // than being cut off.
            countdownText.verticalOverflow = VerticalWrapMode.Overflow;
            countdownText.color = new Color(0.88235295f, 0.92156863f, 0.8235294f);

            // 2. Modal Result Card
            resultCardObj = new GameObject("BlitzResultCard", typeof(RectTransform), typeof(Image));
            resultCardObj.transform.SetParent(safeAreaRect, false);
            resultCardRect = resultCardObj.GetComponent<RectTransform>();
            var cardImg = resultCardObj.GetComponent<Image>();
            cardImg.color = new Color(0.078431375f, 0.09411765f, 0.1254902f, 0.96f);

            // Title and body start with bodyFont, as do button labels. Title and labels switch to
            // labelFont only when SetFonts calls ApplyFonts.
            resultTitleText = CreateText(
                resultCardObj.transform, "Title", 22, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);
            resultBodyText = CreateText(
                resultCardObj.transform, "Body", 13, FontStyle.Normal, new Color(0.8235294f, 0.84313726f, 0.88235295f), TextAnchor.MiddleCenter);

            // The lambdas read the handler fields at click time, so a later Bind changes the
            // action without rewiring listeners.
            replayBtn = CreateButton(resultCardObj.transform, "ReplayBtn",
                new Color(0.23529412f, 0.43137255f, 0.23529412f), out replayBtnRect, out replayBtnText,
                () => OnButtonClicked(replayHandler));

            leaveBtn = CreateButton(resultCardObj.transform, "LeaveBtn",
                new Color(0.19607843f, 0.21176471f, 0.25882354f), out leaveBtnRect, out leaveBtnText,
                () => OnButtonClicked(leaveHandler));

            // Starts hidden. The ribbon shows only if cached time data exists, so it stays hidden
            // when built from Awake.
            resultCardObj.SetActive(false);
            countdownObj.SetActive(isVisible && lastHasCountdownData);

            LayoutElements();
        }

        private void UpdateScaleAndSafeArea()
        {
            try
            {
                // The canvas search runs once; later screen changes only rescale and relayout.
                if (!canvasChecked)
                {
                    ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out ownedCanvas);
                    canvasChecked = true;
                }
            }
            catch { }

            var currentSafeArea = Screen.safeArea;
            var currentScreenSize = new Vector2(Screen.width, Screen.height);
            // Falls back to 1 when no canvas was found, so the scale term then never triggers a
            // relayout.
            float currentScale = ownedCanvas != null ? ownedCanvas.scaleFactor : 1f;

            // Relayout runs only when the safe area, screen size or canvas scale factor changed.
            if (currentSafeArea != lastScreenSafeArea ||
                currentScreenSize != lastScreenSize ||
                !Mathf.Approximately(currentScale, lastScaleFactor))
            {
                lastScreenSafeArea = currentSafeArea;
                lastScreenSize = currentScreenSize;
                lastScaleFactor = currentScale;

                try
                {
                    if (ownedCanvas != null)
                    {
                        // UpdateScale ignores canvases not owned here.
                        HudCanvasUtil.UpdateScale(ownedCanvas, ownsCanvas);
                    }
                }
                catch { }

                try
                {
                    if (safeAreaRect != null)
                    {
                        HudSidebarLayout.ApplySafeArea(safeAreaRect);
                    }
                }
                catch { }

                // Relayout follows the new safe-area size, because ribbon and card widths derive
                // from it.
                LayoutElements();
            }
        }

        private void LayoutElements()
        {
            if (safeAreaRect == null) return;
            // Width falls back to the screen width before the layout pass gives the rect a size,
            // then to 800 if that is also zero.
            float areaW = safeAreaRect.rect.width > 0 ? safeAreaRect.rect.width : Screen.width;
            if (areaW <= 0) areaW = 800;

            // Ribbon width is the area less 32 px, kept between 200 and 470. Areas of 300, 150 and
            // 1000 give 268, 200 and 470.
            float ribbonW = Mathf.Min(470f, Mathf.Max(200f, areaW - 32f));
            if (countdownRect != null)
            {
                countdownRect.anchorMin = new Vector2(0f, 1f);
                countdownRect.anchorMax = new Vector2(0f, 1f);
                countdownRect.pivot = new Vector2(0f, 1f);
                // Pinned to the top-left corner, 8 px right and 58 px down.
                countdownRect.anchoredPosition = new Vector2(8f, -58f);
                countdownRect.sizeDelta = new Vector2(ribbonW, 52f);
            }

            float rowHeight = touchLayout ? 44f : 36f;
            // Card width is the area less 24 px, capped at 380, so a 300 px area gives 276.
            float cardW = Mathf.Min(380f, areaW - 24f);
            float cardH = touchLayout ? 240f : 210f;

            if (resultCardRect != null)
            {
                resultCardRect.anchorMin = new Vector2(0.5f, 0.5f);
                resultCardRect.anchorMax = new Vector2(0.5f, 0.5f);
                resultCardRect.pivot = new Vector2(0.5f, 0.5f);
                resultCardRect.anchoredPosition = Vector2.zero;
                resultCardRect.sizeDelta = new Vector2(cardW, cardH);
            }

            if (resultTitleText != null)
            {
                // The title stretches across the card with 16 px side insets, 32 px tall and 16 px
                // below the top edge.
                SetRect(resultTitleText.rectTransform,
                    new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0, -16), new Vector2(-32, 32));
            }

            if (resultBodyText != null)
            {
                // The body sits 56 px below the top and is 44 px tall, just under the title.
                SetRect(resultBodyText.rectTransform,
                    new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0, -56), new Vector2(-32, 44));
            }

            if (replayBtnRect != null)
            {
                // Replay sits rowHeight + 20 above the bottom. With touch rows of 44 that spans 64
                // to 108, over leave's 12 to 56, leaving an 8 px gap.
                SetRect(replayBtnRect,
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(0, rowHeight + 20), new Vector2(-40, rowHeight));
            }

            if (leaveBtnRect != null)
            {
                SetRect(leaveBtnRect,
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(0, 12), new Vector2(-40, rowHeight));
            }
        }

        private void ApplyFonts()
        {
            // Only texts that exist are updated; new texts keep getting fonts from EnsureHierarchy
            // and CreateText.
            if (countdownText != null) countdownText.font = labelFont;
            if (resultTitleText != null) resultTitleText.font = labelFont;
            if (resultBodyText != null) resultBodyText.font = bodyFont;
            if (replayBtnText != null) replayBtnText.font = labelFont;
            if (leaveBtnText != null) leaveBtnText.font = labelFont;
        }

        /// <summary>
        /// Every created text starts with bodyFont; callers that need labelFont rely on ApplyFonts.
        /// </summary>
        private Text CreateText(Transform parent, string name, int size, FontStyle style, Color color, TextAnchor anchor)
        {
            var textObj = new GameObject(name, typeof(RectTransform), typeof(Text));
            textObj.transform.SetParent(parent, false);
            var text = textObj.GetComponent<Text>();
            text.font = bodyFont;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.alignment = anchor;
            return text;
        }

        private Button CreateButton(Transform parent, string name, Color bgColor,
            out RectTransform btnRt, out Text btnText, UnityEngine.Events.UnityAction onClick)
        {
            var btnObj = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            btnObj.transform.SetParent(parent, false);
            btnRt = btnObj.GetComponent<RectTransform>();
            var img = btnObj.GetComponent<Image>();
            img.color = bgColor;

            var btn = btnObj.GetComponent<Button>();
            // The listener is the only wiring from a click to OnButtonClicked; Dispose removes it.
            btn.onClick.AddListener(onClick);

            btnText = CreateText(btnObj.transform, "Label", 13, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);
            // The label fills the whole button rect.
            SetRect(btnText.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            return btn;
        }

        /// <summary>
        /// Sets anchors, pivot, position and size together, so sizeDelta is read relative to the
        /// anchors just set.
        /// </summary>
        private static void SetRect(RectTransform rt, Vector2 min, Vector2 max, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        #endregion
    }

    /// <summary>
    /// Canvas helpers shared by HUD panels: creation, scaling and destruction of owned objects.
    /// </summary>
    internal static class HudCanvasUtil
    {
        /// <summary>
        /// Deactivates first so the object disappears this frame. Play mode uses deferred Destroy,
        /// and edit mode uses DestroyImmediate.
        /// </summary>
        public static void DestroyOwned(GameObject owned)
        {
            if (owned == null) return;
            owned.SetActive(false);
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(owned);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(owned);
            }
        }

        /// <summary>
        /// Base scale times the user factor, clamped to 0.4 to 6. A base of 2 with User 1.5 gives
        /// 3, and a base of 5 with User 2 gives 6.
        /// </summary>
        public static float CalculateScale()
        {
            float baseScale = BaseScale();
            return Mathf.Clamp(baseScale * UiScale.User, 0.4f, 6f);
        }

        private static float BaseScale()
        {
            // 160 DPI maps to 1, so 320 DPI gives 2 and 100 DPI is clamped to 1. An unknown DPI of
            // 0 gives 1.
            float dpiFactor = Screen.dpi > 0f ? Mathf.Clamp(Screen.dpi / 160f, 1f, 4f) : 1f;
            float autoFactor = UiScale.AutoResolutionFactor(Application.platform, Screen.height);
            // The larger of the DPI and resolution factors wins.
            return Mathf.Max(dpiFactor, autoFactor);
        }

        /// <summary>
        /// Returns true only when it adds a new Canvas. An existing canvas is still handed back
        /// through the out parameter, and the result is false.
        /// </summary>
        public static bool EnsureCanvas(GameObject target, out Canvas canvas)
        {
            canvas = target.GetComponentInParent<Canvas>();
            if (canvas != null) return false;

            canvas = target.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = target.AddComponent<Canvas>();
                // The new canvas is a screen overlay with a constant-pixel scaler and a raycaster,
                // so its buttons receive clicks.
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                var scaler = target.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                scaler.scaleFactor = CalculateScale();
                target.AddComponent<GraphicRaycaster>();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only an owned canvas with a constant-pixel scaler is rescaled; other canvases keep their
        /// own scaling.
        /// </summary>
        public static void UpdateScale(Canvas canvas, bool ownsCanvas)
        {
            if (ownsCanvas && canvas != null)
            {
                var scaler = canvas.GetComponent<CanvasScaler>();
                if (scaler != null && scaler.uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize)
                {
                    scaler.scaleFactor = CalculateScale();
                }
            }
        }
    }
}
