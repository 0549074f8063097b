/*
 * Builds and drives a modal profile dialog on a Unity canvas entirely in code. EnsureHierarchy
 * creates a blocker, a safe-area container and a dialog of text rows plus a progress bar, all
 * inactive until the panel is opened. Callers bind a snapshot delegate and open the panel. Refresh
 * runs each frame from Update and after every setter: it shows or hides the roots, re-lays out
 * when the screen changes, and rewrites text from a fresh snapshot when dirty, when the locale
 * changes, or at most every quarter second. The static helpers validate progress and format status
 * lines. Once Dispose runs, every public instance method returns early.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using CrystalCommand.Core;

namespace CrystalCommand.UI
{
    public sealed class ProfilePanel : MonoBehaviour
    {
        private static readonly Color ColorBlocker = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color ColorPanelBg = new Color(0.078431375f, 0.08627451f, 0.07058824f, 0.95f);
        private static readonly Color ColorOutline = new Color(0.27450982f, 0.2901961f, 0.22745098f, 1f);
        private static readonly Color ColorAmber = new Color(1f, 0.8039216f, 0.33333334f, 1f);
        private static readonly Color ColorBodyText = new Color(0.882353f, 0.901961f, 0.921569f, 1f);
        private static readonly Color ColorMuted = new Color(0.627451f, 0.627451f, 0.6666667f, 1f);
        private static readonly Color ColorBtnNorm = new Color(0.14902f, 0.172549f, 0.133333f, 1f);
        private static readonly Color ColorBarBg = new Color(0.11764706f, 0.13333334f, 0.10980392f, 1f);

        /// <summary>
        /// Supplies the current profile snapshot; it is invoked on every content redraw, and
        /// UpdateView catches any exception it throws.
        /// </summary>
        private Func<ProfileDisplaySnapshot> _snapshotView;

        private Font _labelFont;
        private Font _bodyFont;

        private bool _isOpen;
        private bool _isVisible = true;
        /// <summary>
        /// Forces the next visible Refresh to redraw content, bypassing the 0.25 s throttle; it
        /// starts true so the first open draws immediately.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Unscaled time of the last content redraw; -1 means none yet, which disables the throttle
        /// check.
        /// </summary>
        private float _lastRefreshTime = -1f;
        /// <summary>
        /// Holds the exception types already logged, so a snapshot delegate that throws every frame
        /// logs each type once instead of flooding the console.
        /// </summary>
        private readonly HashSet<Type> _loggedExceptionTypes = new HashSet<Type>();

        /// <summary>
        /// Set by SetTouchLayout; when true, the compact touch layout is used whatever the
        /// safe-area size.
        /// </summary>
        private bool _touchOverride;
        private bool _isTouchEffective;
        private bool _hierarchyCreated;
        private bool _disposed;
        private Canvas _canvas;
        /// <summary>
        /// True when EnsureCanvas created the canvas here rather than finding one; only then is the
        /// sorting order set, and the flag is passed to UpdateScale.
        /// </summary>
        private bool _ownsCanvas;

        /// <summary>
        /// Cached from the last redraw; Refresh redraws when the current locale differs.
        /// </summary>
        private UiLocale _lastLocale;
        /// <summary>
        /// Cached from the last layout pass; CheckResponsiveLayout compares against these to skip
        /// re-layout when nothing changed.
        /// </summary>
        private Rect _lastSafeArea;
        private Vector2 _lastScreenSize;
        private float _lastScaleFactor;

        private GameObject _blockerGo;
        private RectTransform _safeAreaRect;
        private GameObject _dialogPanel;

        private Text _titleText;
        private Text _subtitleText;
        private Button _closeButton;
        private Text _closeButtonText;

        private Text _statusText;
        private Text _levelText;
        private Text _xpText;
        private RectTransform _barBgRt;
        private Image _barFillImage;
        private Text _progressText;
        private Text _rankText;

        /// <summary>
        /// True only while opened, visible and not disposed. Toggle on a hidden panel therefore
        /// returns false even though it records the open request, which shows as soon as
        /// SetVisible(true) is called.
        /// </summary>
        public bool IsOpen => _isOpen && _isVisible && !_disposed;

        /// <summary>
        /// Replacing the delegate marks the view dirty so the next visible Refresh queries it at
        /// once; a null delegate leaves the panel showing the loading status and dashes.
        /// </summary>
        public void Bind(Func<ProfileDisplaySnapshot> view)
        {
            if (_disposed) return;
            _snapshotView = view;
            _dirty = true;
            Refresh();
        }

        public void SetOpen(bool open)
        {
            if (_disposed) return;
            _isOpen = open;
            _dirty = true;
            Refresh();
        }

        public bool Toggle()
        {
            if (_disposed) return false;
            SetOpen(!_isOpen);
            return IsOpen;
        }

        /// <summary>
        /// Null fonts fall back to the built-in LegacyRuntime font when applied; fonts set before
        /// the hierarchy exists are applied at the end of EnsureHierarchy, since ApplyFonts waits
        /// for it.
        /// </summary>
        public void SetFonts(Font labelFont, Font bodyFont)
        {
            if (_disposed) return;
            _labelFont = labelFont;
            _bodyFont = bodyFont;
            _dirty = true;
            ApplyFonts();
            Refresh();
        }

        /// <summary>
        /// Forcing the layout pass applies the change even when screen size, safe area and scale
        /// factor are unchanged.
        /// </summary>
        public void SetTouchLayout(bool touch)
        {
            if (_disposed) return;
            _touchOverride = touch;
            _dirty = true;
            CheckResponsiveLayout(force: true);
            Refresh();
        }

        /// <summary>
        /// Hiding also clears the open flag, so showing the panel again with SetVisible(true) keeps
        /// the dialog closed until SetOpen(true) or Toggle.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_disposed) return;
            _isVisible = visible;
            if (!visible)
            {
                _isOpen = false;
            }
            _dirty = true;
            Refresh();
        }

        /// <summary>
        /// Only marks the content dirty so the next visible Refresh redraws from a fresh snapshot;
        /// no state is cleared.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            if (_disposed) return;
            _dirty = true;
            Refresh();
        }

        /// <summary>
        /// The _disposed guard makes the call from OnDestroy after an explicit Dispose do nothing.
        /// Disabling the component stops Update, and destroying the three roots created by
        /// EnsureHierarchy takes their children with them.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            enabled = false;

            _snapshotView = null;

            if (_dialogPanel != null) { Destroy(_dialogPanel); _dialogPanel = null; }
            if (_safeAreaRect != null) { Destroy(_safeAreaRect.gameObject); _safeAreaRect = null; }
            if (_blockerGo != null) { Destroy(_blockerGo); _blockerGo = null; }
        }

        /// <summary>
        /// Fixed English/Romanian pairs for strings resolved with L rather than through
        /// LocaleBindings.
        /// </summary>
        private static readonly (string en, string ro) TextSubtitle = ("Local profile · offline · not verified online", "Profil local · offline · neverificat online");
        private static readonly (string en, string ro) TextSaveFailed = ("Local save failed", "Salvarea locală a eșuat");
        private static readonly (string en, string ro) TextOfflineOnly = ("Offline · progress kept on this device only", "Offline · progresul rămâne doar pe acest dispozitiv");
        private static readonly (string en, string ro) TextUnverified = ("Unverified source — values hidden", "Sursă neverificată — valori ascunse");
        private static readonly (string en, string ro) TextLvlUnavailable = ("Level unavailable", "Nivel indisponibil");
        private static readonly (string en, string ro) TextRankSuffix = (" · Top Commanders needs the online service", " · Top Commanders necesită serviciul online");

        /// <summary>
        /// Any locale other than Ro gets the English text.
        /// </summary>
        private static string L((string en, string ro) pair, UiLocale loc) => loc == UiLocale.Ro ? pair.ro : pair.en;

        /// <summary>
        /// The level must lie in 1..MaxLevel, the XP must be finite, non-negative and within the
        /// exact-integer double range, and the level derived from the floored XP must equal the
        /// reported level. Any exception from LevelForXp counts as invalid. For example, Level 3
        /// with Xp 120.9 passes only if LevelForXp(120) returns 3.
        /// </summary>
        public static bool HasValidProgress(ProfileDisplaySnapshot s)
        {
            if (s == null || s.IsTrusted) return false;
            if (s.Level < 1 || s.Level > LocalProgress.MaxLevel) return false;
            if (double.IsNaN(s.Xp) || double.IsInfinity(s.Xp) || s.Xp < 0 || s.Xp > 9.007199254740991E+15) return false; // exact double integer range (2^53-1)
            // Floors before the cast so fractional XP such as 120.9 is checked as 120, the same
            // value UpdateView displays.
            long xpLong = (long)Math.Floor(s.Xp);
            try
            {
                return LocalProgress.LevelForXp(xpLong) == s.Level;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null snapshot reads as loading. Otherwise the Status string picks the base message,
        /// and unknown or null statuses fall to "unavailable". A non-empty Message is localized,
        /// cut to 160 characters and appended on its own line.
        /// </summary>
        public static string StatusLine(ProfileDisplaySnapshot s, UiLocale locale)
        {
            if (s == null) return LocaleBindings.Text("profileAvailability_loading", locale);
            string baseMsg;
            if (s.IsTrusted)
            {
                baseMsg = L(TextUnverified, locale);
            }
            else
            {
                switch (s.Status)
                {
                    case "loading": baseMsg = LocaleBindings.Text("profileAvailability_loading", locale); break;
                    case "pending": baseMsg = LocaleBindings.Text("profilePersistence_pending", locale); break;
                    case "saved": baseMsg = LocaleBindings.Text("profilePersistence_saved", locale); break;
                    case "error": baseMsg = L(TextSaveFailed, locale); break;
                    case "offline": baseMsg = L(TextOfflineOnly, locale); break;
                    default: baseMsg = LocaleBindings.Text("profileAvailability_unavailable", locale); break;
                }
            }

            if (!string.IsNullOrEmpty(s.Message))
            {
                string msg = LocaleAdapter.Get(s.Message, locale);
                if (msg.Length > 160) msg = msg.Substring(0, 160);
                return baseMsg + "\n" + msg;
            }
            return baseMsg;
        }

        /// <summary>
        /// Returns "Lv —" for any snapshot HasValidProgress rejects, otherwise for example "Lv 7 ·
        /// local".
        /// </summary>
        public static string LevelBadge(ProfileDisplaySnapshot s, UiLocale locale)
        {
            if (!HasValidProgress(s)) return "Lv —";
            return "Lv " + s.Level + " · local";
        }

        /// <summary>
        /// Builds the hierarchy when the component is created, so layout and font calls made before
        /// the first frame have objects to act on.
        /// </summary>
        private void Awake()
        {
            EnsureHierarchy();
        }

        /// <summary>
        /// Polled every frame; the throttle in Refresh limits content redraws to about four per
        /// second while the dialog is open and nothing is dirty.
        /// </summary>
        private void Update()
        {
            if (_disposed) return;
            Refresh();
        }

        /// <summary>
        /// Makes sure the created roots are destroyed with this component; the guard in Dispose
        /// turns a repeat call into a no-op.
        /// </summary>
        private void OnDestroy()
        {
            Dispose();
        }

        private Font GetResolvedLabelFont()
        {
            return _labelFont ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        private Font GetResolvedBodyFont()
        {
            return _bodyFont ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        /// <summary>
        /// Title, level and close label use the label font; the other rows use the body font.
        /// Returns early until the hierarchy exists, which is why EnsureHierarchy sets its flag
        /// before calling this.
        /// </summary>
        private void ApplyFonts()
        {
            if (!_hierarchyCreated) return;
            Font lf = GetResolvedLabelFont();
            Font bf = GetResolvedBodyFont();

            if (_titleText != null) _titleText.font = lf;
            if (_subtitleText != null) _subtitleText.font = bf;
            if (_closeButtonText != null) _closeButtonText.font = lf;
            if (_statusText != null) _statusText.font = bf;
            if (_levelText != null) _levelText.font = lf;
            if (_xpText != null) _xpText.font = bf;
            if (_progressText != null) _progressText.font = bf;
            if (_rankText != null) _rankText.font = bf;
        }

        /// <summary>
        /// HashSet.Add returns false for a type already seen, so only the first exception of each
        /// type is logged.
        /// </summary>
        private void LogExceptionOnce(Exception ex)
        {
            if (ex != null && _loggedExceptionTypes.Add(ex.GetType()))
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// The hierarchy is ensured first. The three roots are then activated or deactivated, only
        /// where their state differs, to match open-and-visible, and layout and content work happen
        /// only while visible. Content is redrawn when dirty, when the locale changed, or once 0.25
        /// s of unscaled time has passed; for example, after a redraw at 10.00 s, a call at 10.10 s
        /// returns early and one at 10.30 s redraws.
        /// </summary>
        public void Refresh()
        {
            if (_disposed) return;
            EnsureHierarchy();

            bool visible = _isOpen && _isVisible;

            if (_blockerGo != null && _blockerGo.activeSelf != visible) _blockerGo.SetActive(visible);
            if (_safeAreaRect != null && _safeAreaRect.gameObject.activeSelf != visible) _safeAreaRect.gameObject.SetActive(visible);
            if (_dialogPanel != null && _dialogPanel.activeSelf != visible) _dialogPanel.SetActive(visible);

            if (!visible) return;

            CheckResponsiveLayout(false);

            UiLocale loc = LocaleAdapter.CurrentLocale;
            bool localeChanged = (loc != _lastLocale);
            // Unscaled time keeps the refresh cadence going when Time.timeScale is 0.
            float t = Time.unscaledTime;

            if (!_dirty && !localeChanged)
            {
                if (_lastRefreshTime >= 0f && (t - _lastRefreshTime) < 0.25f) return;
            }

            _dirty = false;
            _lastRefreshTime = t;
            _lastLocale = loc;

            UpdateView(loc);
        }

        /// <summary>
        /// Rewrites every text row from one snapshot call. A throwing delegate is logged once per
        /// type and shown as unavailable, with dashed rows and an empty bar. A missing delegate
        /// yields a null snapshot, shown as loading with the same dashes.
        /// </summary>
        private void UpdateView(UiLocale loc)
        {
            SetTextSafe(_titleText, LocaleBindings.Text("profileTitle", loc) + "  [ALPHA]");
            SetTextSafe(_subtitleText, L(TextSubtitle, loc));
            SetTextSafe(_closeButtonText, LocaleBindings.Text("profileClose", loc));

            ProfileDisplaySnapshot snap = null;
            bool snapshotError = false;
            if (_snapshotView != null)
            {
                try { snap = _snapshotView(); }
                catch (Exception ex) { LogExceptionOnce(ex); snapshotError = true; }
            }

            string statusLine = snapshotError
                ? LocaleBindings.Text("profileAvailability_unavailable", loc)
                : StatusLine(snap, loc);
            SetTextSafe(_statusText, statusLine);

            if (!snapshotError && HasValidProgress(snap))
            {
                SetTextSafe(_levelText, LocaleBindings.Format("profileLevel", loc, snap.Level));
                long xpLong = (long)Math.Floor(snap.Xp);
                SetTextSafe(_xpText, LocaleBindings.Format("profileXp", loc, xpLong));

                // At or above the cap the bar is full and the max-level text replaces the numbers,
                // so XpForLevel is never asked for level MaxLevel+1.
                if (snap.Level >= LocalProgress.MaxLevel)
                {
                    SetTextSafe(_progressText, LocaleBindings.Text("profileMaxLevel", loc));
                    if (_barFillImage != null) _barFillImage.fillAmount = 1f;
                }
                else
                {
                    // Progress is measured within the current level. For example, if XpForLevel
                    // gives 100 for this level and 250 for the next, 175 XP yields a span of 150,
                    // progress 75 and a fill of 0.5.
                    long currentLevelFloor = LocalProgress.XpForLevel(snap.Level);
                    long nextLevelFloor = LocalProgress.XpForLevel(snap.Level + 1);
                    long levelSpan = nextLevelFloor - currentLevelFloor;
                    long currentLevelProgress = xpLong - currentLevelFloor;

                    // Clamped to 0..levelSpan so the bar is never negative or overfull and the
                    // text never shows progress past the span; a zero or negative span shows a
                    // full bar.
                    if (currentLevelProgress < 0) currentLevelProgress = 0;
                    if (levelSpan > 0 && currentLevelProgress > levelSpan) currentLevelProgress = levelSpan;

                    float fill = levelSpan > 0 ? Mathf.Clamp01((float)((double)currentLevelProgress / (double)levelSpan)) : 1f;
                    if (_barFillImage != null) _barFillImage.fillAmount = fill;

                    SetTextSafe(_progressText, LocaleBindings.Format("profileProgress", loc, currentLevelProgress, levelSpan));
                }
            }
            else
            {
                SetTextSafe(_levelText, "—  ·  " + L(TextLvlUnavailable, loc));
                SetTextSafe(_xpText, "—");
                SetTextSafe(_progressText, "—");
                if (_barFillImage != null) _barFillImage.fillAmount = 0f;
            }

            string rankLine = LocaleBindings.Text("topRankUnavailable", loc) + L(TextRankSuffix, loc);
            SetTextSafe(_rankText, rankLine);
        }

        /// <summary>
        /// Null components are ignored, and identical text is not reassigned on each throttled
        /// redraw.
        /// </summary>
        private void SetTextSafe(Text textComponent, string val)
        {
            if (textComponent != null && textComponent.text != val) textComponent.text = val;
        }

        /// <summary>
        /// Touch layout is used when overridden or when the safe area in canvas units is narrower
        /// than 1100 or shorter than 600; for example, a 1000×700 safe area is touch and 1280×720
        /// is not. Re-layout runs only when forced or when safe area, screen size, scale factor or
        /// the touch flag differ from the cached values.
        /// </summary>
        private void CheckResponsiveLayout(bool force)
        {
            // Runs before the scale factor is read below, so the cached value reflects this
            // update.
            HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);

            Rect safeArea = HudSidebarLayout.SafeAreaInCanvasUnits(_canvas);
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            float scaleFactor = _canvas != null ? _canvas.scaleFactor : 1f;
            bool touch = _touchOverride || safeArea.width < 1100f || safeArea.height < 600f;

            if (!force && safeArea == _lastSafeArea && screen == _lastScreenSize && Mathf.Approximately(scaleFactor, _lastScaleFactor) && touch == _isTouchEffective)
            {
                return;
            }

            _lastSafeArea = safeArea;
            _lastScreenSize = screen;
            _lastScaleFactor = scaleFactor;
            _isTouchEffective = touch;

            if (_safeAreaRect != null) HudSidebarLayout.ApplySafeArea(_safeAreaRect);
            LayoutDialog(touch, safeArea);
        }

        /// <summary>
        /// Sizes the dialog to fit the safe area with a 16-unit margin per side, capped at 380 wide
        /// (touch) or 430 wide and at 480 tall; for example, a 1000×500 touch safe area gives
        /// 380×468. Rows are then stacked down from the top edge: y starts negative and each row
        /// subtracts its height plus a gap, and touch uses smaller rows and gaps.
        /// </summary>
        private void LayoutDialog(bool touch, Rect sa)
        {
            if (_dialogPanel == null) return;

            RectTransform dRt = _dialogPanel.GetComponent<RectTransform>();
            float w = Mathf.Min(sa.width - 32f, touch ? 380f : 430f);
            float h = Mathf.Min(sa.height - 32f, 480f);
            dRt.sizeDelta = new Vector2(w, h);

            float closeW = touch ? 44f : 80f;
            float closeH = touch ? 44f : 32f;
            // The close button and text rows are created together with the dialog, so they exist
            // whenever the dialog does.
            RectTransform cRt = _closeButton.GetComponent<RectTransform>();
            cRt.anchorMin = new Vector2(1f, 1f);
            cRt.anchorMax = new Vector2(1f, 1f);
            cRt.pivot = new Vector2(1f, 1f);
            cRt.anchoredPosition = new Vector2(-16f, touch ? -10f : -14f);
            cRt.sizeDelta = new Vector2(closeW, closeH);

            float y = touch ? -12f : -16f;

            float titleH = touch ? 26f : 28f;
            // The right inset leaves room for the close button plus a 24-unit gap.
            SetBoxStretch(_titleText.rectTransform, 20f, y, closeW + 24f, titleH);
            y -= (titleH + (touch ? 2f : 4f));

            float subH = touch ? 18f : 20f;
            SetBoxStretch(_subtitleText.rectTransform, 20f, y, 20f, subH);
            y -= (subH + (touch ? 4f : 8f));

            float statusH = touch ? 36f : 44f;
            SetBoxStretch(_statusText.rectTransform, 20f, y, 20f, statusH);
            y -= (statusH + (touch ? 4f : 8f));

            float levelH = touch ? 24f : 30f;
            SetBoxStretch(_levelText.rectTransform, 20f, y, 20f, levelH);
            y -= (levelH + (touch ? 2f : 4f));

            float xpH = touch ? 20f : 24f;
            SetBoxStretch(_xpText.rectTransform, 20f, y, 20f, xpH);
            y -= (xpH + (touch ? 4f : 8f));

            float barH = touch ? 12f : 14f;
            if (_barBgRt != null)
            {
                // The bar is stretched across the top with its pivot at top centre, so a sizeDelta
                // x of -40 leaves 20 units each side, matching the text-row insets.
                _barBgRt.anchoredPosition = new Vector2(0f, y);
                _barBgRt.sizeDelta = new Vector2(-40f, barH);
            }
            y -= (barH + (touch ? 4f : 6f));

            float progH = touch ? 18f : 22f;
            SetBoxStretch(_progressText.rectTransform, 20f, y, 20f, progH);
            y -= (progH + (touch ? 4f : 8f));

            float rankH = touch ? 28f : 34f;
            SetBoxStretch(_rankText.rectTransform, 20f, y, 20f, rankH);
        }

        /// <summary>
        /// Stretches the box across the parent's top edge. The offsets set the left and right
        /// insets, and the top edge sits at top (negative, downward) with the given height; for
        /// example, top -16 with height 28 spans -44 to -16 below the parent's top.
        /// </summary>
        private void SetBoxStretch(RectTransform rt, float left, float top, float right, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.offsetMin = new Vector2(left, top - height);
            rt.offsetMax = new Vector2(-right, top);
        }

        /// <summary>
        /// Runs once, and the flag is set first so the ApplyFonts call at the end, which checks it,
        /// applies the fonts. Builds the blocker, safe-area container and dialog under this object,
        /// then deactivates the three roots so nothing shows until Refresh opens the panel.
        /// </summary>
        private void EnsureHierarchy()
        {
            if (_hierarchyCreated) return;
            _hierarchyCreated = true;

            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);
            // Sorting order 40 is set only on a canvas created here; a found canvas keeps its own
            // order.
            if (_ownsCanvas && _canvas != null)
            {
                _canvas.sortingOrder = 40;
            }

            _blockerGo = new GameObject("Blocker", typeof(RectTransform), typeof(Image));
            _blockerGo.transform.SetParent(transform, false);
            // As first sibling the blocker draws beneath the dialog; as a raycast target stretched
            // over the whole parent, it receives clicks that miss the dialog.
            _blockerGo.transform.SetAsFirstSibling();
            RectTransform blockerRt = _blockerGo.GetComponent<RectTransform>();
            blockerRt.anchorMin = Vector2.zero;
            blockerRt.anchorMax = Vector2.one;
            blockerRt.sizeDelta = Vector2.zero;
            Image blockerImg = _blockerGo.GetComponent<Image>();
            blockerImg.color = ColorBlocker;
            blockerImg.raycastTarget = true;

            var safeAreaGo = new GameObject("SafeArea", typeof(RectTransform));
            safeAreaGo.transform.SetParent(transform, false);
            _safeAreaRect = safeAreaGo.GetComponent<RectTransform>();
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);

            _dialogPanel = new GameObject("DialogPanel", typeof(RectTransform), typeof(Image), typeof(Outline));
            _dialogPanel.transform.SetParent(_safeAreaRect, false);
            RectTransform dRt = _dialogPanel.GetComponent<RectTransform>();
            dRt.anchorMin = new Vector2(0.5f, 0.5f);
            dRt.anchorMax = new Vector2(0.5f, 0.5f);
            dRt.pivot = new Vector2(0.5f, 0.5f);
            dRt.sizeDelta = new Vector2(430f, 480f);

            Image dImg = _dialogPanel.GetComponent<Image>();
            dImg.color = ColorPanelBg;
            Outline dOut = _dialogPanel.GetComponent<Outline>();
            dOut.effectColor = ColorOutline;
            dOut.effectDistance = new Vector2(1f, -1f);

            _titleText = CreateLabel(_dialogPanel.transform, "Title", 20, ColorAmber);
            _subtitleText = CreateLabel(_dialogPanel.transform, "Subtitle", 12, ColorMuted);

            // Created with an empty label; UpdateView fills in the localized close text.
            _closeButton = CreateButton(_dialogPanel.transform, "CloseButton", "", ColorBtnNorm);
            _closeButtonText = _closeButton.GetComponentInChildren<Text>();
            // Closing goes through SetOpen, so the panel is marked dirty and hidden in the same
            // call.
            _closeButton.onClick.AddListener(() =>
            {
                SetOpen(false);
            });

            _statusText = CreateLabel(_dialogPanel.transform, "Status", 13, ColorAmber);
            _levelText = CreateLabel(_dialogPanel.transform, "Level", 22, ColorAmber);
            _xpText = CreateLabel(_dialogPanel.transform, "Xp", 15, ColorBodyText);

            var barBgGo = new GameObject("ProgressBarBg", typeof(RectTransform), typeof(Image));
            barBgGo.transform.SetParent(_dialogPanel.transform, false);
            _barBgRt = barBgGo.GetComponent<RectTransform>();
            _barBgRt.anchorMin = new Vector2(0f, 1f);
            _barBgRt.anchorMax = new Vector2(1f, 1f);
            _barBgRt.pivot = new Vector2(0.5f, 1f);

            Image barBgImg = barBgGo.GetComponent<Image>();
            barBgImg.color = ColorBarBg;

            var barFillGo = new GameObject("BarFill", typeof(RectTransform), typeof(Image));
            barFillGo.transform.SetParent(barBgGo.transform, false);
            RectTransform barFillRt = barFillGo.GetComponent<RectTransform>();
            barFillRt.anchorMin = Vector2.zero;
            barFillRt.anchorMax = Vector2.one;
            barFillRt.sizeDelta = Vector2.zero;

            _barFillImage = barFillGo.GetComponent<Image>();
            _barFillImage.color = ColorAmber;
            // A horizontal Filled image anchored at the left lets fillAmount 0..1 show progress
            // without resizing the bar.
            _barFillImage.type = Image.Type.Filled;
            _barFillImage.fillMethod = Image.FillMethod.Horizontal;
            _barFillImage.fillOrigin = (int)Image.OriginHorizontal.Left;
            _barFillImage.fillAmount = 0f;

            _progressText = CreateLabel(_dialogPanel.transform, "ProgressText", 13, ColorMuted);
            _rankText = CreateLabel(_dialogPanel.transform, "RankText", 13, ColorMuted);

            ApplyFonts();

            _blockerGo.SetActive(false);
            _safeAreaRect.gameObject.SetActive(false);
            _dialogPanel.SetActive(false);
        }

        private Text CreateLabel(Transform parent, string name, int size, Color col)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.fontSize = size;
            t.color = col;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        private Button CreateButton(Transform parent, string name, string label, Color bg)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            // White because the Button's colour tint multiplies the image colour, so the
            // ColorBlock alone sets the visible colour.
            img.color = Color.white;
            Button btn = go.GetComponent<Button>();
            SetBtnColor(btn, bg);

            var textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(go.transform, false);
            RectTransform tRt = textGo.GetComponent<RectTransform>();
            tRt.anchorMin = Vector2.zero;
            tRt.anchorMax = Vector2.one;
            tRt.sizeDelta = Vector2.zero;

            Text t = textGo.GetComponent<Text>();
            t.text = label;
            t.fontSize = 13;
            t.color = ColorBodyText;
            t.alignment = TextAnchor.MiddleCenter;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;

            return btn;
        }

        /// <summary>
        /// Skips the update when the normal colour already matches. Hover is 1.2× and pressed 0.8×
        /// the base with alpha forced to 1, and disabled keeps the base at 0.45 alpha. For example,
        /// base (0.149, 0.173, 0.133) gives hover about (0.179, 0.207, 0.160) and pressed about
        /// (0.119, 0.138, 0.107).
        /// </summary>
        private void SetBtnColor(Button btn, Color c)
        {
            if (btn == null) return;
            ColorBlock cb = btn.colors;
            if (cb.normalColor == c) return;
            cb.normalColor = c;
            Color h = c * 1.2f; h.a = 1f;
            Color p = c * 0.8f; p.a = 1f;
            cb.highlightedColor = h;
            cb.pressedColor = p;
            cb.selectedColor = c;
            cb.disabledColor = new Color(c.r, c.g, c.b, 0.45f);
            cb.colorMultiplier = 1f;
            btn.colors = cb;
        }
    }
}
