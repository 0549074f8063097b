/*
 * Builds a Unity uGUI settings overlay entirely in code and connects it to host-supplied getter
 * and setter delegates; the panel stores no settings of its own. EnsureHierarchy creates the
 * objects once: a dimming blocker, a safe-area root holding two launcher buttons, and a centred
 * panel. The panel holds fixed rows above a scroll view, which lists audio rows, music and credits
 * rows, and a bottom bar. Each frame, Update calls Refresh, which reapplies scale and safe area
 * when screen metrics change and, while the panel is open, pulls values through
 * SyncValuesFromGetters at most every 0.25 s unless the locale changed or _nextSyncTime was reset
 * to 0. UpdatePanelDimensions stacks the rows from fixed heights and runs whenever row visibility,
 * touch mode or screen metrics change. Dispose, also reached from OnDestroy, sets _disposed; after
 * that the Bind, Set and Refresh methods return at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CrystalCommand.Presentation;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Settings panel with a menu launcher, audio, graphics, display and music rows.
    /// </summary>
    public sealed class SettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Records which exception types have already been logged. Only the first exception of each
        /// type reaches the console, so a host getter that throws on every 0.25 s sync does not
        /// flood the log. Later exceptions of the same type are dropped even if their messages
        /// differ.
        /// </summary>
        private readonly HashSet<Type> _loggedExceptions = new HashSet<Type>();

        /// <summary>
        /// Logs an exception only the first time its runtime type is seen. HashSet.Add returns
        /// false for a type already present, so repeats are silent. A null exception is ignored.
        /// </summary>
        private void LogExceptionOnce(Exception ex)
        {
            if (ex == null) return;
            Type t = ex.GetType();
            if (_loggedExceptions.Add(t))
            {
                Debug.LogException(ex);
            }
        }
        /// <summary>
        /// Locale accessors supplied by Bind. The getter's string is matched case-insensitively
        /// against "ro" and "en" in ResolveCurrentLocale, and SelectLocale passes those same codes
        /// to the setter.
        /// </summary>
        private Func<string> _getLocale;
        private Action<string> _setLocale;
        /// <summary>
        /// Master-only volume pair, set by the first Bind overload. It is cleared when the
        /// per-group overload is used, so only one of the two pairs is non-null at a time.
        /// </summary>
        private Func<float> _getMasterVolume;
        private Action<float> _setMasterVolume;
        /// <summary>
        /// Per-group volume pair, set by the second Bind overload. _isGroupBind tells the slider
        /// and sync code to use this pair instead of the master pair.
        /// </summary>
        private Func<AudioGroup, float> _getGroupVolume;
        private Action<AudioGroup, float> _setGroupVolume;
        
        /// <summary>
        /// Mute handlers. Mute buttons are created only when both are non-null and only for
        /// non-Master groups, and only in group-bind mode.
        /// </summary>
        private Func<AudioGroup, bool> _isMuted;
        private Action<AudioGroup, bool> _setMuted;
        private Action _leaveGame;
        /// <summary>
        /// Graphics tier handlers. The graphics row is shown when either one is set.
        /// </summary>
        private Func<GraphicsQuality> _getGraphicsTier;
        private Action<GraphicsQuality> _setGraphicsTier;
        /// <summary>
        /// Last tier selected in the panel. SyncGraphicsTierHighlight uses it as the highlighted
        /// tier when no getter is bound, and overwrites it with the getter's value when one is.
        /// </summary>
        private GraphicsQuality _currentGfxTier;
        /// <summary>
        /// Fullscreen handlers. The display row appears only when both the availability check and
        /// the toggle are set and the check returns true.
        /// </summary>
        private Func<bool> _fullscreenAvailable;
        private Func<bool> _isFullscreen;
        private Action _toggleFullscreen;
        /// <summary>
        /// Host visibility flag. While it is false, SetOpen(true) is refused and both launchers are
        /// hidden.
        /// </summary>
        private bool _visible = true;
        private bool _launcherVisible = true;
        /// <summary>
        /// A locale cast from -1 serves as an "unset" marker. Assigning it makes the next
        /// SyncFullscreenRow comparison fail, so the fullscreen and display labels are rewritten.
        /// </summary>
        private UiLocale _lastFullscreenLocale = (UiLocale)(-1);
        private UiLocale _lastLocale = (UiLocale)(-1);
        /// <summary>
        /// Launcher insets in canvas units. A value of -1 means use the default: sidebar width plus
        /// 8 on the right, 8 at the top. SetLauncherInsets stores only finite, non-negative values.
        /// </summary>
        private float _customLauncherInsetRight = -1f;
        private float _customLauncherInsetTop = -1f;

        /// <summary>
        /// Holds one row in master mode, or one row per group (five) in group mode. The list order
        /// is the vertical order inside the scroll content.
        /// </summary>
        private readonly List<HudAudioRowView> _audioRows = new List<HudAudioRowView>(5);
        
        /// <summary>
        /// Selects which volume delegate pair the slider callback and the sync loop use.
        /// RebuildAudioRows also reads it to decide between one row and five.
        /// </summary>
        private bool _isGroupBind;
        private bool _isOpen;
        /// <summary>
        /// Touch mode. Nearly every height and width in the layout code has a larger touch value,
        /// for example rows of 52 instead of 36 and sections of 56 instead of 40.
        /// </summary>
        private bool _touch;
        private bool _disposed;

        /// <summary>
        /// True when HudCanvasUtil.EnsureCanvas reports that it supplied the canvas. Only then is
        /// the sorting order forced to 30, and the flag is passed on to HudCanvasUtil.UpdateScale.
        /// </summary>
        private bool _ownsCanvas;
        private Canvas _canvas;
        /// <summary>
        /// Parent of both launchers and the panel root. HudSidebarLayout.ApplySafeArea sizes it,
        /// and its rect drives the panel's width and height limits.
        /// </summary>
        private RectTransform _safeAreaRect;
        
        /// <summary>
        /// Full-screen dimmer shown only while the panel is open. Because it is a raycast target,
        /// clicks outside the panel land on it instead of the game UI below.
        /// </summary>
        private GameObject _blockerGo;
        private Image _blockerImage;
        
        private RectTransform _panelRoot;
        private Image _panelBg;

        // Header
        private Text _titleText;
        private Button _closeButton;
        private Text _closeButtonText;
        private RectTransform _closeButtonRect;

        private Button _helpButton;
        private Text _helpButtonText;
        private RectTransform _helpButtonRect;

        private Button _launcherButton;
        private RectTransform _launcherButtonRect;
        private Text _launcherButtonText;

        private Button _launcherHelpButton;
        private RectTransform _launcherHelpButtonRect;
        private Text _launcherHelpButtonText;

        // Locale toggle row
        private RectTransform _langRowRect;
        private Text _langLabelText;
        private Button _btnLangEn;
        private Image _btnLangEnBg;
        private Text _btnLangEnText;
        private Button _btnLangRo;
        private Image _btnLangRoBg;
        private Text _btnLangRoText;

        // Graphics quality row
        private RectTransform _gfxRowRect;
        private Text _gfxLabelText;
        private Button _btnGfxAuto;
        private Image _btnGfxAutoBg;
        private Text _btnGfxAutoText;
        private Button _btnGfxLow;
        private Image _btnGfxLowBg;
        private Text _btnGfxLowText;
        private Button _btnGfxMed;
        private Image _btnGfxMedBg;
        private Text _btnGfxMedText;
        private Button _btnGfxHigh;
        private Image _btnGfxHighBg;
        private Text _btnGfxHighText;

        // Display row
        private RectTransform _displayRowRect;
        // Per-user UI scale — stepper, independent of window resolution.
        private RectTransform _resRowRect;
        private RectTransform _uiRowRect;
        private Text _resLabelText;
        private Text _resValueText;
        private Text _uiLabelText;
        private Text _uiValueText;
        private Button _btnResPrev;
        private Button _btnResNext;
        private Button _btnUiMinus;
        private Button _btnUiPlus;
        private Text _btnResPrevText;
        private Text _btnResNextText;
        private Text _btnUiMinusText;
        private Text _btnUiPlusText;

        private Text _displayLabelText;
        private Button _btnFullscreen;
        private Text _btnFullscreenText;
        /// <summary>
        /// Last fullscreen state written to the button label. Together with _lastFullscreenLocale,
        /// it lets SyncFullscreenRow skip the localisation lookup when nothing changed.
        /// </summary>
        private bool _lastFullscreenState;

        // Scroll views
        private ScrollRect _scrollRect;
        private RectTransform _contentRect;

        // Bottom leave
        private Button _leaveButton;
        private RectTransform _leaveButtonRect;
        private Image _leaveButtonBg;
        private Text _leaveButtonText;

        // Fonts
        private Font _labelFont;
        private Font _bodyFont;

        /// <summary>
        /// Unscaled time before which Refresh skips a resync. Setting it to 0 after any user action
        /// makes the next Refresh sync at once; for example, clicking a volume slider shows the new
        /// percentage on the following frame.
        /// </summary>
        private float _nextSyncTime;
        /// <summary>
        /// Screen metrics from the last scale and safe-area pass. UpdateScaleAndSafeArea compares
        /// against them so layout is redone only on change.
        /// </summary>
        private Rect _lastScreenSafeArea;
        private Vector2 _lastScreenSize;
        private float _lastScaleFactor;
        /// <summary>
        /// Set while SyncValuesFromGetters pushes values into the sliders. While it is set,
        /// OnSliderValueChanged ignores callbacks so a sync cannot echo back into the setters.
        /// </summary>
        private bool _isSyncing;

        /// <summary>
        /// Music transport delegates from SetMusicHandlers. The music and credits rows exist only
        /// when both the title and toggle delegates are set (see HasMusicRow).
        /// </summary>
        private Func<string> _musicTitle;
        private Func<bool> _musicStopped;
        private Action _musicPrev;
        private Action _musicToggle;
        private Action _musicNext;

        private RectTransform _musicRowRect;
        private Text _musicLabelText;
        private Text _musicTitleText;
        private Button _btnMusicPrev;
        private Button _btnMusicToggle;
        private Button _btnMusicNext;
        private Text _btnMusicPrevText;
        private Text _btnMusicToggleText;
        private Text _btnMusicNextText;

        private RectTransform _linksRowRect;
        private Button _btnFeedback;
        private Button _btnBug;
        private Text _btnFeedbackText;
        private Text _btnBugText;

        /// <summary>
        /// Pause flag. It switches the header title between the normal settings title and the
        /// paused-match title.
        /// </summary>
        private bool _paused;
        private Image _musicToggleIcon;
        /// <summary>
        /// Whether the toggle icon currently shows "play". It starts false to match the "stop" icon
        /// created in BuildContentExtras, and SyncMusicRow changes the sprite only when the stopped
        /// state flips.
        /// </summary>
        private bool _musicToggleShowsPlay;
        /// <summary>
        /// Number of section-heights the credits row occupies. ContentExtraRows and
        /// LayoutContentExtras both count it, so the scroll height and row positions agree.
        /// </summary>
        private const int CreditsRows = 3;
        /// <summary>
        /// Attribution text shown in the credits row. SyncContentExtras prefixes it with a
        /// localised "MUSIC:" label.
        /// </summary>
        public const string MusicCreditsText =
            "\"Crossing the Chasm\", \"Ossuary 6 - Air\", \"Deep Haze\", \"Movement Proposition\", \"Five Armies\", \"Volatile Reaction\", \"Clash Defiant\", \"Prelude and Action\", \"Grave Blow\"\n" +
            "Kevin MacLeod (incompetech.com)\n" +
            "Licensed under Creative Commons: By Attribution 4.0 License\n" +
            "http://creativecommons.org/licenses/by/4.0/";
        private RectTransform _creditsRowRect;
        private Text _creditsText;

        /// <summary>
        /// Checks the root's activeSelf as well as the flags, so a disposed panel, or one whose
        /// root was deactivated by other code, reports closed.
        /// </summary>
        public bool IsOpen => !_disposed && _isOpen && _panelRoot != null && _panelRoot.gameObject.activeSelf;

        private bool HasMusicRow => _musicTitle != null && _musicToggle != null;
        /// <summary>
        /// Extra scroll sections beyond the audio rows: one music row plus three credits rows when
        /// music is bound, else 0. With group bind and music that gives 5 + 4 = 9 sections.
        /// </summary>
        private int ContentExtraRows => HasMusicRow ? (1 + CreditsRows) : 0;

        /// <summary>
        /// Builds the hierarchy on Awake, so the objects exist before any Bind or Set call. Calls
        /// made earlier still work, because each later path calls EnsureHierarchy or tolerates null
        /// fields.
        /// </summary>
        private void Awake()
        {
            EnsureHierarchy();
        }

        /// <summary>
        /// Per-frame driver. All change detection and throttled syncing happens inside Refresh.
        /// </summary>
        private void Update()
        {
            Refresh();
        }

        /// <summary>
        /// Tears down the created objects and delegates when the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Dispose();
        }

        /// <summary>
        /// Master-only mode. It clears the group pair and rebuilds the audio list as a single
        /// Master row without a mute button, then forces a sync on the next Refresh.
        /// </summary>
        public void Bind(Func<string> getLocale, Action<string> setLocale,
                         Func<float> getVolume, Action<float> setVolume)
        {
            if (_disposed) return;

            _getLocale = getLocale;
            _setLocale = setLocale;
            _getMasterVolume = getVolume;
            _setMasterVolume = setVolume;
            _getGroupVolume = null;
            _setGroupVolume = null;
            _isGroupBind = false;

            RebuildAudioRows();
            _nextSyncTime = 0f;
        }

        /// <summary>
        /// Per-group mode. It clears the master pair and rebuilds five rows, which get mute buttons
        /// if mute handlers are already set.
        /// </summary>
        public void Bind(Func<string> getLocale, Action<string> setLocale,
                         Func<AudioGroup, float> getGroupVolume, Action<AudioGroup, float> setGroupVolume)
        {
            if (_disposed) return;

            _getLocale = getLocale;
            _setLocale = setLocale;
            _getGroupVolume = getGroupVolume;
            _setGroupVolume = setGroupVolume;
            _getMasterVolume = null;
            _setMasterVolume = null;
            _isGroupBind = true;

            RebuildAudioRows();
            _nextSyncTime = 0f;
        }

        /// <summary>
        /// Mute buttons exist only if present when a row is built, so the rows are rebuilt here.
        /// Setting mute handlers before or after Bind gives the same result.
        /// </summary>
        public void SetMuteHandlers(Func<AudioGroup, bool> isMuted, Action<AudioGroup, bool> setMuted)
        {
            if (_disposed) return;
            _isMuted = isMuted;
            _setMuted = setMuted;
            RebuildAudioRows();
            _nextSyncTime = 0f;
        }

        /// <summary>
        /// PositionAudioRows runs LayoutContentExtras, which shows or hides the music and credits
        /// rows. UpdatePanelDimensions then grows the panel and scroll content by ContentExtraRows
        /// sections.
        /// </summary>
        public void SetMusicHandlers(Func<string> title, Func<bool> stopped,
            Action prev, Action toggle, Action next)
        {
            if (_disposed) return;
            _musicTitle = title;
            _musicStopped = stopped;
            _musicPrev = prev;
            _musicToggle = toggle;
            _musicNext = next;
            EnsureHierarchy();
            PositionAudioRows();
            UpdatePanelDimensions();
            _nextSyncTime = 0f;
        }

        /// <summary>Retitle the panel as the in-match pause sheet.</summary>
        public void SetPaused(bool paused)
        {
            // Resetting _cachedSyncLocale is what rewrites the title. SyncValuesFromGetters
            // updates its static texts only when the locale differs from the cached one, and the
            // pause state is not part of that check.
            if (_disposed) return;
            if (_paused == paused) return;
            _paused = paused;
            _cachedSyncLocale = (UiLocale)(-1);
            if (_isOpen) SyncValuesFromGetters();
        }

        /// <summary>
        /// The leave button is active only while an action is set. UpdatePanelDimensions reruns the
        /// bottom bar layout, which gives the links 62% of the width with a leave button and the
        /// full width without one.
        /// </summary>
        public void SetLeaveAction(Action leaveGame)
        {
            if (_disposed) return;
            _leaveGame = leaveGame;
            UpdateLeaveButtonVisibility();
            UpdatePanelDimensions();
        }

        /// <summary>
        /// Also syncs values right away, even while the panel is closed. The tier highlight is
        /// therefore correct before the first open.
        /// </summary>
        public void SetGraphicsHandlers(Func<GraphicsQuality> getTier, Action<GraphicsQuality> setTier)
        {
            if (_disposed) return;
            _getGraphicsTier = getTier;
            _setGraphicsTier = setTier;
            _cachedSyncLocale = (UiLocale)(-1);
            UpdateGraphicsRowVisibility();
            UpdatePanelDimensions();
            SyncValuesFromGetters();
        }

        /// <summary>
        /// Resets the locale marker so the next SyncFullscreenRow rewrites the label, and
        /// recomputes dimensions because HasFullscreenRow may now add a row.
        /// </summary>
        public void SetFullscreenHandlers(Func<bool> available, Func<bool> isFullscreen, Action toggle)
        {
            if (_disposed) return;
            _fullscreenAvailable = available;
            _isFullscreen = isFullscreen;
            _toggleFullscreen = toggle;
            _lastFullscreenLocale = (UiLocale)(-1);
            UpdatePanelDimensions();
            SyncFullscreenRow();
        }

        /// <summary>
        /// Calls the host availability check every time it is read, including on every
        /// UpdatePanelDimensions pass. If the check throws, the row is treated as absent.
        /// </summary>
        private bool HasFullscreenRow
        {
            get
            {
                if (_toggleFullscreen == null || _fullscreenAvailable == null) return false;
                try { return _fullscreenAvailable(); }
                catch (Exception ex) { LogExceptionOnce(ex); return false; }
            }
        }

        /// <summary>
        /// Resets only the locale marker, not _nextSyncTime. The label therefore updates at the
        /// next throttled sync, up to 0.25 s later, and even if the toggle threw it is rewritten
        /// once.
        /// </summary>
        private void OnFullscreenClicked()
        {
            try { _toggleFullscreen?.Invoke(); }
            catch (Exception ex) { LogExceptionOnce(ex); }
            _lastFullscreenLocale = (UiLocale)(-1);
        }

        /// <summary>
        /// Rewrites the button and display label only when the fullscreen state or the locale
        /// differs from what was last written. It looks up "exitFullscreen" when fullscreen and
        /// "fullscreen" otherwise.
        /// </summary>
        private void SyncFullscreenRow()
        {
            if (_btnFullscreenText == null) return;
            bool fs = false;
            try { fs = _isFullscreen != null && _isFullscreen(); }
            catch (Exception ex) { LogExceptionOnce(ex); }
            UiLocale loc = ResolveCurrentLocale();
            if (fs == _lastFullscreenState && loc == _lastFullscreenLocale) return;
            _lastFullscreenState = fs;
            _lastFullscreenLocale = loc;
            _btnFullscreenText.text = LocaleAdapter.Get(fs ? "exitFullscreen" : "fullscreen", loc);
            if (_displayLabelText != null)
            {
                _displayLabelText.text = LocaleAdapter.Get("display", loc).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Independent of SetVisible: the launchers show only when both flags are true.
        /// </summary>
        public void SetLauncherVisible(bool visible)
        {
            if (_disposed || _launcherVisible == visible) return;
            _launcherVisible = visible;
            UpdateLauncherVisibility();
        }

        /// <summary>
        /// Validates each inset on its own. For example, (-5, 20) stores right = -1 (use the
        /// sidebar default) and top = 20, and NaN or infinity also fall back to the default.
        /// </summary>
        public void SetLauncherInsets(float right, float top)
        {
            if (_disposed) return;
            _customLauncherInsetRight = float.IsFinite(right) && right >= 0f ? right : -1f;
            _customLauncherInsetTop = float.IsFinite(top) && top >= 0f ? top : -1f;
            UpdateLauncherPosition();
        }

        /// <summary>
        /// An open request is refused while the host has hidden the panel. The flag is set before
        /// EnsureHierarchy, so a first-time build, which leaves the root inactive, is followed by
        /// this method activating it.
        /// </summary>
        public void SetOpen(bool open)
        {
            if (_disposed) return;
            if (_isOpen == open) return;
            if (open && !_visible) return;

            _isOpen = open;
            EnsureHierarchy();

            if (_blockerGo != null)
            {
                _blockerGo.SetActive(open);
            }

            if (_panelRoot != null)
            {
                _panelRoot.gameObject.SetActive(open);
                if (open)
                {
                    // Moves the panel after the launchers in the safe-area root, so it draws above
                    // them.
                    _panelRoot.SetAsLastSibling();
                    if (_scrollRect != null)
                    {
                        // A vertical normalised position of 1 is the top of a ScrollRect, so every
                        // open starts scrolled to the top.
                        _scrollRect.verticalNormalizedPosition = 1f;
                    }
                    // Pulls fresh values on open instead of waiting for the next throttled
                    // Refresh.
                    SyncValuesFromGetters();
                }
            }
        }

        /// <summary>
        /// Returns the resulting state. If opening was refused because the panel is hidden, it
        /// returns false.
        /// </summary>
        public bool Toggle()
        {
            SetOpen(!_isOpen);
            return _isOpen;
        }

        /// <summary>
        /// Null fonts fall back to the built-in legacy font in ApplyFonts.
        /// </summary>
        public void SetFonts(Font labelFont, Font bodyFont)
        {
            if (_disposed) return;
            _labelFont = labelFont;
            _bodyFont = bodyFont;
            ApplyFonts();
        }

        /// <summary>
        /// Touch mode changes every control size, so both the per-control sizes and the overall
        /// stacking are redone.
        /// </summary>
        public void SetTouchLayout(bool touch)
        {
            if (_disposed) return;
            if (_touch == touch) return;
            _touch = touch;
            UpdateTouchLayoutSizes();
            UpdatePanelDimensions();
        }

        /// <summary>
        /// Hiding closes the panel first, so the blocker disappears together with the launchers.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_disposed) return;
            if (_visible == visible) return;
            _visible = visible;
            if (!visible)
            {
                SetOpen(false);
            }
            UpdateLauncherVisibility();
        }

        /// <summary>
        /// EnsureHierarchy and the scale check run even while closed, so the launcher stays placed
        /// after a screen change. Value syncing happens only while the panel is open.
        /// </summary>
        public void Refresh()
        {
            if (_disposed) return;

            EnsureHierarchy();
            UpdateScaleAndSafeArea();

            if (!_isOpen)
            {
                return;
            }

            UiLocale curLoc = ResolveCurrentLocale();
            // Skips the sync until the 0.25 s interval has passed, unless the resolved locale
            // differs from the one used at the last text sync. A language switch made outside the
            // panel therefore shows up on the next frame.
            if (Time.unscaledTime < _nextSyncTime && curLoc == _cachedSyncLocale)
            {
                return;
            }
            _nextSyncTime = Time.unscaledTime + 0.25f;

            _lastLocale = curLoc;
            SyncValuesFromGetters();
        }

        /// <summary>Called when a match scene ends so stale panel state does not linger.</summary>
        public void ResetMatchLifecycle()
        {
            // Also clears the throttle, so the next open syncs immediately.
            SetOpen(false);
            _nextSyncTime = 0f;
        }

        /// <summary>
        /// Idempotent. Disabling the component stops Update, the delegates listed here are dropped,
        /// and each created root is destroyed. Unity destroys objects at the end of the frame, not
        /// at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            enabled = false;

            _getLocale = null;
            _setLocale = null;
            _getMasterVolume = null;
            _setMasterVolume = null;
            _getGroupVolume = null;
            _setGroupVolume = null;
            _isMuted = null;
            _setMuted = null;
            _leaveGame = null;
            _getGraphicsTier = null;
            _setGraphicsTier = null;

            if (_panelRoot != null)
            {
                UnityEngine.Object.Destroy(_panelRoot.gameObject);
                _panelRoot = null;
            }
            if (_launcherButtonRect != null)
            {
                UnityEngine.Object.Destroy(_launcherButtonRect.gameObject);
                _launcherButtonRect = null;
            }
            if (_launcherHelpButtonRect != null)
            {
                UnityEngine.Object.Destroy(_launcherHelpButtonRect.gameObject);
                _launcherHelpButtonRect = null;
            }
            if (_safeAreaRect != null)
            {
                UnityEngine.Object.Destroy(_safeAreaRect.gameObject);
                _safeAreaRect = null;
            }
            // The blocker is a direct child of this object and not of the safe-area root, so it
            // needs its own Destroy.
            if (_blockerGo != null)
            {
                UnityEngine.Object.Destroy(_blockerGo);
                _blockerGo = null;
            }
        }

        /// <summary>
        /// Builds the whole object tree once; a non-null _panelRoot marks it as built. Steps run in
        /// dependency order: the safe area before the launchers and panel, the content rect before
        /// BuildContentExtras and the audio rows. The final layout passes run after everything
        /// exists.
        /// </summary>
        private void EnsureHierarchy()
        {
            if (_panelRoot != null) return;

            // Reuses an existing canvas when HudCanvasUtil finds one. The sorting order is forced
            // to 30 only when this component supplied the canvas.
            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);
            if (_ownsCanvas && _canvas != null)
            {
                _canvas.sortingOrder = 30;
            }

            // 1. Blocker
            _blockerGo = new GameObject("SettingsBlocker", typeof(RectTransform), typeof(Image));
            _blockerGo.transform.SetParent(transform, false);
            RectTransform blockerRT = _blockerGo.GetComponent<RectTransform>();
            // Zero offsets on full-stretch anchors make the blocker exactly cover this object's
            // rect.
            blockerRT.anchorMin = Vector2.zero;
            blockerRT.anchorMax = Vector2.one;
            blockerRT.offsetMin = Vector2.zero;
            blockerRT.offsetMax = Vector2.zero;
            // As the first sibling it draws beneath the safe-area root, and with it the panel,
            // created next.
            _blockerGo.transform.SetAsFirstSibling();

            _blockerImage = _blockerGo.GetComponent<Image>();
            _blockerImage.color = new Color(0f, 0f, 0f, 0.35f);
            _blockerImage.raycastTarget = true;
            _blockerGo.SetActive(false);

            // 2. Safe Area Root
            GameObject safeGo = new GameObject("SafeArea", typeof(RectTransform));
            safeGo.transform.SetParent(transform, false);
            _safeAreaRect = safeGo.GetComponent<RectTransform>();
            // Fits the root to the device safe area; UpdateScaleAndSafeArea reapplies this when
            // the screen changes.
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);

            // 3. Gear Launcher
            GameObject btnGo = new GameObject("LauncherButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
            btnGo.transform.SetParent(_safeAreaRect, false);
            _launcherButtonRect = btnGo.GetComponent<RectTransform>();
            // Anchored and pivoted at the top-right corner, so UpdateLauncherPosition's negative
            // anchoredPosition moves the button left and down by the inset.
            _launcherButtonRect.anchorMin = new Vector2(1f, 1f);
            _launcherButtonRect.anchorMax = new Vector2(1f, 1f);
            _launcherButtonRect.pivot = new Vector2(1f, 1f);

            Image btnBg = btnGo.GetComponent<Image>();
            btnBg.color = new Color(0.149f, 0.173f, 0.133f, 1f);
            btnBg.raycastTarget = true;

            _launcherButton = btnGo.GetComponent<Button>();
            // The launcher toggles the panel, so a second press closes it.
            _launcherButton.onClick.AddListener(() => Toggle());

            Outline btnOutline = btnGo.GetComponent<Outline>();
            btnOutline.effectColor = new Color(0.275f, 0.290f, 0.227f, 1f);
            btnOutline.effectDistance = new Vector2(1f, -1f);

            GameObject btnTxtGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            btnTxtGo.transform.SetParent(_launcherButtonRect, false);
            RectTransform btnTxtRT = btnTxtGo.GetComponent<RectTransform>();
            btnTxtRT.anchorMin = Vector2.zero;
            btnTxtRT.anchorMax = Vector2.one;
            btnTxtRT.offsetMin = Vector2.zero;
            btnTxtRT.offsetMax = Vector2.zero;

            _launcherButtonText = btnTxtGo.GetComponent<Text>();
            _launcherButtonText.text = "MENU";
            _launcherButtonText.fontSize = 18;
            _launcherButtonText.alignment = TextAnchor.MiddleCenter;
            _launcherButtonText.color = new Color(0.886f, 0.902f, 0.922f, 1f);
            _launcherButtonText.raycastTarget = false;

            GameObject helpBtnGo = new GameObject("LauncherHelpButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
            helpBtnGo.transform.SetParent(_safeAreaRect, false);
            _launcherHelpButtonRect = helpBtnGo.GetComponent<RectTransform>();
            _launcherHelpButtonRect.anchorMin = new Vector2(1f, 1f);
            _launcherHelpButtonRect.anchorMax = new Vector2(1f, 1f);
            _launcherHelpButtonRect.pivot = new Vector2(1f, 1f);

            Image helpBtnBg = helpBtnGo.GetComponent<Image>();
            helpBtnBg.color = new Color(0.149f, 0.173f, 0.133f, 1f);
            helpBtnBg.raycastTarget = true;

            _launcherHelpButton = helpBtnGo.GetComponent<Button>();
            _launcherHelpButton.onClick.AddListener(() => WebLink.OpenHelp());

            Outline helpOutline = helpBtnGo.GetComponent<Outline>();
            helpOutline.effectColor = new Color(0.275f, 0.290f, 0.227f, 1f);
            helpOutline.effectDistance = new Vector2(1f, -1f);

            GameObject helpTxtGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            helpTxtGo.transform.SetParent(_launcherHelpButtonRect, false);
            RectTransform helpTxtRT = helpTxtGo.GetComponent<RectTransform>();
            helpTxtRT.anchorMin = Vector2.zero;
            helpTxtRT.anchorMax = Vector2.one;
            helpTxtRT.offsetMin = Vector2.zero;
            helpTxtRT.offsetMax = Vector2.zero;

            _launcherHelpButtonText = helpTxtGo.GetComponent<Text>();
            _launcherHelpButtonText.text = "?";
            _launcherHelpButtonText.fontSize = 18;
            _launcherHelpButtonText.alignment = TextAnchor.MiddleCenter;
            _launcherHelpButtonText.color = new Color(1f, 0.804f, 0.333f, 1f);
            _launcherHelpButtonText.raycastTarget = false;

            // 4. Settings Panel Root
            GameObject panelGo = new GameObject("SettingsPanelRoot", typeof(RectTransform), typeof(Image), typeof(Outline));
            // The panel root is centred and sized in UpdatePanelDimensions; here it only gets its
            // background and outline.
            panelGo.transform.SetParent(_safeAreaRect, false);
            _panelRoot = panelGo.GetComponent<RectTransform>();

            _panelBg = panelGo.GetComponent<Image>();
            _panelBg.color = new Color(0.0784f, 0.0862f, 0.0706f, 0.95f);
            _panelBg.raycastTarget = true;

            Outline panelOutline = panelGo.GetComponent<Outline>();
            panelOutline.effectColor = new Color(0.275f, 0.290f, 0.227f, 1f);
            panelOutline.effectDistance = new Vector2(1f, -1f);

            // 5. Header
            GameObject titleGo = new GameObject("HeaderTitle", typeof(RectTransform), typeof(Text));
            titleGo.transform.SetParent(_panelRoot, false);
            RectTransform titleRT = titleGo.GetComponent<RectTransform>();
            titleRT.anchorMin = new Vector2(0f, 1f);
            titleRT.anchorMax = new Vector2(1f, 1f);
            titleRT.pivot = new Vector2(0f, 1f);
            // These offsets give a 36-unit-high title strip with 12 units of left padding.
            // UpdateTouchLayoutSizes later widens the right margin so the title clears the close
            // and help buttons.
            titleRT.offsetMin = new Vector2(12f, -36f);
            titleRT.offsetMax = new Vector2(-48f, 0f);

            _titleText = titleGo.GetComponent<Text>();
            _titleText.fontSize = 13;
            _titleText.alignment = TextAnchor.MiddleLeft;
            _titleText.color = new Color(1f, 0.804f, 0.333f, 1f);
            _titleText.raycastTarget = false;

            // Close in-panel button
            GameObject closeBtnGo = new GameObject("CloseBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            closeBtnGo.transform.SetParent(_panelRoot, false);
            _closeButtonRect = closeBtnGo.GetComponent<RectTransform>();
            _closeButtonRect.anchorMin = new Vector2(1f, 1f);
            _closeButtonRect.anchorMax = new Vector2(1f, 1f);
            _closeButtonRect.pivot = new Vector2(1f, 1f);

            Image closeBg = closeBtnGo.GetComponent<Image>();
            closeBg.color = new Color(0.149f, 0.173f, 0.133f, 1f);
            closeBg.raycastTarget = true;

            _closeButton = closeBtnGo.GetComponent<Button>();
            // Closing through SetOpen also hides the blocker.
            _closeButton.onClick.AddListener(() => SetOpen(false));

            GameObject closeTxtGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            closeTxtGo.transform.SetParent(_closeButtonRect, false);
            RectTransform closeTxtRT = closeTxtGo.GetComponent<RectTransform>();
            closeTxtRT.anchorMin = Vector2.zero;
            closeTxtRT.anchorMax = Vector2.one;
            closeTxtRT.offsetMin = Vector2.zero;
            closeTxtRT.offsetMax = Vector2.zero;

            _closeButtonText = closeTxtGo.GetComponent<Text>();
            _closeButtonText.text = "X";
            _closeButtonText.fontSize = 14;
            _closeButtonText.alignment = TextAnchor.MiddleCenter;
            _closeButtonText.color = new Color(0.886f, 0.902f, 0.922f, 1f);
            _closeButtonText.raycastTarget = false;

            // Help button
            GameObject helpBtnPGo = new GameObject("HelpBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            // The help button sits to the left of the close button; its offset is computed in
            // UpdateTouchLayoutSizes from the close button's size.
            helpBtnPGo.transform.SetParent(_panelRoot, false);
            _helpButtonRect = helpBtnPGo.GetComponent<RectTransform>();
            _helpButtonRect.anchorMin = new Vector2(1f, 1f);
            _helpButtonRect.anchorMax = new Vector2(1f, 1f);
            _helpButtonRect.pivot = new Vector2(1f, 1f);

            Image helpPBg = helpBtnPGo.GetComponent<Image>();
            helpPBg.color = new Color(0.149f, 0.173f, 0.133f, 1f);
            helpPBg.raycastTarget = true;

            _helpButton = helpBtnPGo.GetComponent<Button>();
            _helpButton.onClick.AddListener(() => WebLink.OpenHelp());

            GameObject helpPTxtGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            helpPTxtGo.transform.SetParent(_helpButtonRect, false);
            RectTransform helpPTxtRT = helpPTxtGo.GetComponent<RectTransform>();
            helpPTxtRT.anchorMin = Vector2.zero;
            helpPTxtRT.anchorMax = Vector2.one;
            helpPTxtRT.offsetMin = Vector2.zero;
            helpPTxtRT.offsetMax = Vector2.zero;

            _helpButtonText = helpPTxtGo.GetComponent<Text>();
            _helpButtonText.text = "?";
            _helpButtonText.fontSize = 14;
            _helpButtonText.alignment = TextAnchor.MiddleCenter;
            _helpButtonText.color = new Color(1f, 0.804f, 0.333f, 1f);
            _helpButtonText.raycastTarget = false;


            // 6. Language row
            GameObject langRowGo = new GameObject("LanguageRow", typeof(RectTransform));
            // Vertical offsets for this row are written in UpdatePanelDimensions, directly under
            // the 36-unit header.
            langRowGo.transform.SetParent(_panelRoot, false);
            _langRowRect = langRowGo.GetComponent<RectTransform>();
            _langRowRect.anchorMin = new Vector2(0f, 1f);
            _langRowRect.anchorMax = new Vector2(1f, 1f);
            _langRowRect.pivot = new Vector2(0f, 1f);

            GameObject langLblGo = new GameObject("LanguageLabel", typeof(RectTransform), typeof(Text));
            langLblGo.transform.SetParent(_langRowRect, false);
            RectTransform langLblRT = langLblGo.GetComponent<RectTransform>();
            langLblRT.anchorMin = new Vector2(0f, 0f);
            langLblRT.anchorMax = new Vector2(0.5f, 1f);
            langLblRT.offsetMin = new Vector2(12f, 0f);
            langLblRT.offsetMax = Vector2.zero;

            _langLabelText = langLblGo.GetComponent<Text>();
            _langLabelText.fontSize = 11;
            _langLabelText.alignment = TextAnchor.MiddleLeft;
            _langLabelText.color = new Color(0.886f, 0.902f, 0.922f, 1f);
            _langLabelText.raycastTarget = false;

            // Both buttons send lowercase codes, and SelectLocale returns early when the current
            // locale already matches, ignoring case.
            _btnLangEn = CreateButton(_langRowRect, "EN", () => SelectLocale("en"), out _btnLangEnBg, out _btnLangEnText);
            _btnLangRo = CreateButton(_langRowRect, "RO", () => SelectLocale("ro"), out _btnLangRoBg, out _btnLangRoText);

            // 7. Graphics Row
            GameObject gfxRowGo = new GameObject("GraphicsRow", typeof(RectTransform));
            gfxRowGo.transform.SetParent(_panelRoot, false);
            _gfxRowRect = gfxRowGo.GetComponent<RectTransform>();
            _gfxRowRect.anchorMin = new Vector2(0f, 1f);
            _gfxRowRect.anchorMax = new Vector2(1f, 1f);
            _gfxRowRect.pivot = new Vector2(0f, 1f);

            GameObject gfxLblGo = new GameObject("GraphicsLabel", typeof(RectTransform), typeof(Text));
            gfxLblGo.transform.SetParent(_gfxRowRect, false);
            RectTransform gfxLblRT = gfxLblGo.GetComponent<RectTransform>();
            gfxLblRT.anchorMin = new Vector2(0f, 0f);
            gfxLblRT.anchorMax = new Vector2(0.26f, 1f);
            gfxLblRT.offsetMin = new Vector2(12f, 0f);
            gfxLblRT.offsetMax = Vector2.zero;

            _gfxLabelText = gfxLblGo.GetComponent<Text>();
            _gfxLabelText.fontSize = 11;
            _gfxLabelText.alignment = TextAnchor.MiddleLeft;
            _gfxLabelText.color = new Color(0.886f, 0.902f, 0.922f, 1f);
            _gfxLabelText.raycastTarget = false;

            _btnGfxAuto = CreateButton(_gfxRowRect, "Auto", () => SelectGraphicsTier(GraphicsQuality.Auto), out _btnGfxAutoBg, out _btnGfxAutoText);
            _btnGfxLow = CreateButton(_gfxRowRect, "Low", () => SelectGraphicsTier(GraphicsQuality.Low), out _btnGfxLowBg, out _btnGfxLowText);
            _btnGfxMed = CreateButton(_gfxRowRect, "Medium", () => SelectGraphicsTier(GraphicsQuality.Medium), out _btnGfxMedBg, out _btnGfxMedText);
            _btnGfxHigh = CreateButton(_gfxRowRect, "High", () => SelectGraphicsTier(GraphicsQuality.High), out _btnGfxHighBg, out _btnGfxHighText);

            // Shown when either graphics delegate already exists. Usually neither does at build
            // time, so the row starts hidden until SetGraphicsHandlers.
            bool hasGfx = (_getGraphicsTier != null || _setGraphicsTier != null);
            _gfxRowRect.gameObject.SetActive(hasGfx);

            // 8. Display row (hidden until fullscreen handlers reveal it).
            GameObject displayRowGo = new GameObject("DisplayRow", typeof(RectTransform));
            displayRowGo.transform.SetParent(_panelRoot, false);
            _displayRowRect = displayRowGo.GetComponent<RectTransform>();
            _displayRowRect.anchorMin = new Vector2(0f, 1f);
            _displayRowRect.anchorMax = new Vector2(1f, 1f);
            _displayRowRect.pivot = new Vector2(0f, 1f);

            GameObject displayLblGo = new GameObject("DisplayLabel", typeof(RectTransform), typeof(Text));
            displayLblGo.transform.SetParent(_displayRowRect, false);
            RectTransform displayLblRT = displayLblGo.GetComponent<RectTransform>();
            displayLblRT.anchorMin = new Vector2(0f, 0f);
            displayLblRT.anchorMax = new Vector2(0.30f, 1f);
            displayLblRT.offsetMin = new Vector2(12f, 0f);
            displayLblRT.offsetMax = Vector2.zero;

            _displayLabelText = displayLblGo.GetComponent<Text>();
            _displayLabelText.fontSize = 11;
            _displayLabelText.alignment = TextAnchor.MiddleLeft;
            _displayLabelText.color = new Color(0.886f, 0.902f, 0.922f, 1f);
            _displayLabelText.raycastTarget = false;

            // Discards the background image because the fullscreen button is never highlighted;
            // only its label changes.
            _btnFullscreen = CreateButton(_displayRowRect, "Fullscreen", OnFullscreenClicked, out _, out _btnFullscreenText);
            _btnFullscreen.gameObject.name = "BtnFullscreen";
            // Starts hidden. UpdatePanelDimensions activates it only when HasFullscreenRow is
            // true.
            _displayRowRect.gameObject.SetActive(false);

            // 7b. Resolution and per-user UI scale steppers.
            _resRowRect = CreateStepperRow("ResolutionRow", out _resLabelText, out _resValueText,
                () => { DesktopDisplay.Cycle(-1); _nextSyncTime = 0f; },
                () => { DesktopDisplay.Cycle(1); _nextSyncTime = 0f; },
                out _btnResPrev, out _btnResPrevText, out _btnResNext, out _btnResNextText, "◂", "▸");
            // Icons replace the text glyphs passed in just above; AddButtonIcon clears the label
            // text.
            AddButtonIcon(_btnResPrev, _btnResPrevText, "prev");
            AddButtonIcon(_btnResNext, _btnResNextText, "next");

            // UI scale steps refresh the value label at once through SyncScaleValues, whereas
            // resolution steps reset the throttle and wait for the next Refresh.
            _uiRowRect = CreateStepperRow("UiScaleRow", out _uiLabelText, out _uiValueText,
                () => { UiScale.StepBy(-1); SyncScaleValues(); },
                () => { UiScale.StepBy(1); SyncScaleValues(); },
                out _btnUiMinus, out _btnUiMinusText, out _btnUiPlus, out _btnUiPlusText,
                "−", "+");

            // 8. Scroll View
            GameObject scrollGo = new GameObject("ScrollRect", typeof(RectTransform), typeof(ScrollRect), typeof(RectMask2D));
            // RectMask2D clips the content to this rect, and the same rect serves as the viewport.
            scrollGo.transform.SetParent(_panelRoot, false);
            RectTransform scrollRT = scrollGo.GetComponent<RectTransform>();
            // Anchored to top area below header
            scrollRT.anchorMin = Vector2.zero;
            scrollRT.anchorMax = Vector2.one;
            // Offsets are set dynamically in UpdatePanelDimensions
            _scrollRect = scrollGo.GetComponent<ScrollRect>();
            // Vertical-only scrolling; the content width always follows the viewport.
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            _scrollRect.scrollSensitivity = 15f;

            // Content
            GameObject contentGo = new GameObject("Content", typeof(RectTransform));
            // Content is anchored to the top edge with a top pivot, so rows placed at negative y
            // stack downward. Its height is set to the section total in UpdatePanelDimensions.
            contentGo.transform.SetParent(scrollRT, false);
            _contentRect = contentGo.GetComponent<RectTransform>();
            _contentRect.anchorMin = new Vector2(0f, 1f);
            _contentRect.anchorMax = new Vector2(1f, 1f);
            _contentRect.pivot = new Vector2(0f, 1f);
            _scrollRect.content = _contentRect;
            _scrollRect.viewport = scrollRT;

            // Must run after _contentRect exists, because the music and credits rows are parented
            // to it.
            BuildContentExtras();
            // 9. Leave Game Button
            GameObject leaveGo = new GameObject("LeaveButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
            leaveGo.transform.SetParent(_panelRoot, false);
            _leaveButtonRect = leaveGo.GetComponent<RectTransform>();
            _leaveButtonRect.anchorMin = new Vector2(0f, 0f);
            _leaveButtonRect.anchorMax = new Vector2(1f, 0f);
            // Anchored to the bottom edge; LayoutBottomBar rewrites these anchors and sets the
            // offsets.
            _leaveButtonRect.pivot = new Vector2(0.5f, 0f);

            _leaveButtonBg = leaveGo.GetComponent<Image>();
            _leaveButtonBg.color = new Color(0.1882353f, 0.0862745f, 0.10980392f, 1f);
            _leaveButtonBg.raycastTarget = true;

            _leaveButton = leaveGo.GetComponent<Button>();
            _leaveButton.onClick.AddListener(() => OnLeaveClicked());

            Outline leaveOutline = leaveGo.GetComponent<Outline>();
            leaveOutline.effectColor = new Color(0.275f, 0.290f, 0.227f, 1f);
            leaveOutline.effectDistance = new Vector2(1f, -1f);

            GameObject leaveTxtGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            leaveTxtGo.transform.SetParent(_leaveButtonRect, false);
            RectTransform leaveTxtRT = leaveTxtGo.GetComponent<RectTransform>();
            leaveTxtRT.anchorMin = Vector2.zero;
            leaveTxtRT.anchorMax = Vector2.one;
            leaveTxtRT.offsetMin = Vector2.zero;
            leaveTxtRT.offsetMax = Vector2.zero;

            _leaveButtonText = leaveTxtGo.GetComponent<Text>();
            _leaveButtonText.alignment = TextAnchor.MiddleCenter;
            _leaveButtonText.fontSize = 12;
            _leaveButtonText.color = new Color(1f, 0.7254902f, 0.7254902f, 1f);
            _leaveButtonText.raycastTarget = false;

            // Final passes after every object exists. RebuildAudioRows creates the rows, then lays
            // out and sizes the panel itself; UpdatePanelDimensions runs again after it.
            ApplyFonts();
            UpdateLauncherVisibility();
            UpdateLeaveButtonVisibility();
            UpdateTouchLayoutSizes();
            RebuildAudioRows();
            UpdatePanelDimensions();

            // The tree is built hidden; SetOpen activates the root.
            _panelRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a label-plus-value row with previous and next buttons as a direct child of the
        /// panel root, outside the scroll view. The row stays inactive until UpdatePanelDimensions
        /// lays it out and shows it.
        /// </summary>
        private RectTransform CreateStepperRow(string name, out Text label, out Text value,
            Action prev, Action next, out Button prevBtn, out Text prevTxt, out Button nextBtn, out Text nextTxt,
            string prevGlyph, string nextGlyph)
        {
            GameObject rowGo = new GameObject(name, typeof(RectTransform));
            rowGo.transform.SetParent(_panelRoot, false);
            RectTransform row = rowGo.GetComponent<RectTransform>();
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(1f, 1f);
            row.pivot = new Vector2(0f, 1f);

            GameObject lblGo = new GameObject(name + "Label", typeof(RectTransform), typeof(Text));
            lblGo.transform.SetParent(row, false);
            RectTransform lblRT = lblGo.GetComponent<RectTransform>();
            lblRT.anchorMin = new Vector2(0f, 0f);
            lblRT.anchorMax = new Vector2(0.42f, 1f);
            lblRT.offsetMin = new Vector2(12f, 0f);
            lblRT.offsetMax = Vector2.zero;
            label = lblGo.GetComponent<Text>();
            label.fontSize = 11;
            label.alignment = TextAnchor.MiddleLeft;
            label.raycastTarget = false;
            label.color = new Color(0.886f, 0.902f, 0.922f, 1f);
            // Uses the current label font, or the built-in legacy font if none is set yet;
            // ApplyFonts overrides it later.
            label.font = _labelFont != null ? _labelFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            GameObject valGo = new GameObject(name + "Value", typeof(RectTransform), typeof(Text));
            valGo.transform.SetParent(row, false);
            value = valGo.GetComponent<Text>();
            value.fontSize = 12;
            value.alignment = TextAnchor.MiddleCenter;
            value.raycastTarget = false;
            value.color = new Color(1f, 0.8235294f, 0.47843137f, 1f);
            value.font = label.font;

            Image bgUnused;
            prevBtn = CreateButton(row, prevGlyph, prev, out bgUnused, out prevTxt);
            nextBtn = CreateButton(row, nextGlyph, next, out bgUnused, out nextTxt);
            // Both buttons' texts take the label's font so the glyphs match the row.
            prevTxt.font = nextTxt.font = label.font;

            // Hidden until a Bind function shows it.
            row.gameObject.SetActive(false);
            return row;
        }

        /// <summary>
        /// Places the row between top and top + h below the panel's top edge and arranges its
        /// controls right to left. Desktop example: next spans x -52..-12, the 104-wide value spans
        /// -160..-56, and prev spans -204..-164, with 4-unit gaps.
        /// </summary>
        private void LayoutStepper(RectTransform row, Text value, Button prev, Button next, float btnH, float top, float h)
        {
            if (row == null) return;
            // Offsets count down from the panel top: top = 180 and h = 36 put the row between y
            // -216 and -180.
            row.offsetMin = new Vector2(0f, -top - h);
            row.offsetMax = new Vector2(0f, -top);
            float sideW = _touch ? 52f : 40f;
            float valueW = _touch ? 120f : 104f;
            const float pad = 12f;
            SetButtonLayout(next, sideW, btnH, -pad);
            RectTransform vRT = value.rectTransform;
            vRT.pivot = new Vector2(1f, 0.5f);
            vRT.anchorMin = vRT.anchorMax = new Vector2(1f, 0.5f);
            vRT.sizeDelta = new Vector2(valueW, btnH);
            vRT.anchoredPosition = new Vector2(-pad - sideW - 4f, 0f);
            SetButtonLayout(prev, sideW, btnH, -pad - sideW - 4f - valueW - 4f);
        }

        /// <summary>
        /// Shows the user scale as a whole percentage, for example 1.25 gives "125%", along with
        /// the current resolution label.
        /// </summary>
        private void SyncScaleValues()
        {
            if (_uiValueText != null)
            {
                _uiValueText.text = Mathf.RoundToInt(UiScale.User * 100f) + "%";
            }

            if (_resValueText != null)
            {
                _resValueText.text = DesktopDisplay.CurrentLabel;
            }
        }

        /// <summary>
        /// Every button made here gets the same dark background, outline and centred 11-point
        /// label. The object name starts with "BtnLang_" for every caller, and some callers rename
        /// it afterward.
        /// </summary>
        private Button CreateButton(RectTransform parent, string label, Action onClick, out Image bg, out Text txt)
        {
            GameObject go = new GameObject("BtnLang_" + label, typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
            go.transform.SetParent(parent, false);

            bg = go.GetComponent<Image>();
            bg.color = new Color(0.149f, 0.173f, 0.133f, 1f);
            bg.raycastTarget = true;

            Button btn = go.GetComponent<Button>();
            // Wraps the callback in a lambda, so the listener is bound to the Action passed at
            // creation time.
            btn.onClick.AddListener(() => onClick());

            Outline outline = go.GetComponent<Outline>();
            outline.effectColor = new Color(0.275f, 0.290f, 0.227f, 1f);
            outline.effectDistance = new Vector2(1f, -1f);

            GameObject txtGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            txtGo.transform.SetParent(go.transform, false);
            RectTransform txtRT = txtGo.GetComponent<RectTransform>();
            txtRT.anchorMin = Vector2.zero;
            txtRT.anchorMax = Vector2.one;
            txtRT.offsetMin = Vector2.zero;
            txtRT.offsetMax = Vector2.zero;

            txt = txtGo.GetComponent<Text>();
            txt.text = label;
            txt.fontSize = 11;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = new Color(0.886f, 0.902f, 0.922f, 1f);
            txt.raycastTarget = false;

            return btn;
        }

        /// <summary>
        /// Creates a row inside the scroll content, anchored to the top and stretched across the
        /// width. Its y position and height are set in LayoutContentExtras.
        /// </summary>
        private RectTransform CreateContentRow(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_contentRect, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            return rt;
        }

        /// <summary>
        /// Creates a wrapping, best-fit text that shrinks down to size 8 and never grows above its
        /// nominal size. Long track titles and the credits block fit their rows without
        /// overflowing.
        /// </summary>
        private Text CreateRowText(RectTransform row, string name, int size, TextAnchor align,
            Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(row, false);
            Text text = go.GetComponent<Text>();
            text.fontSize = size;
            text.alignment = align;
            text.color = color;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 8;
            text.resizeTextMaxSize = size;
            text.font = _labelFont != null ? _labelFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            return text;
        }

        /// <summary>
        /// Creates the music row, credits row and links row once; a non-null _linksRowRect marks
        /// them as built. All three start inactive or unpositioned until the layout passes run.
        /// </summary>
        private void BuildContentExtras()
        {
            if (_contentRect == null || _linksRowRect != null) return;
            Color primary = new Color(0.886f, 0.902f, 0.922f, 1f);

            _musicRowRect = CreateContentRow("MusicPlayerRow");
            _musicLabelText = CreateRowText(_musicRowRect, "MusicLabel", 11, TextAnchor.MiddleLeft, primary);
            _musicTitleText = CreateRowText(_musicRowRect, "MusicTitle", 11, TextAnchor.MiddleLeft, new Color(1f, 0.8235294f, 0.47843137f, 1f));
            // Each transport button swallows host exceptions, logging them once, and resets the
            // throttle so the title and toggle icon update on the next frame.
            _btnMusicPrev = CreateButton(_musicRowRect, "◂", () => {
                try { _musicPrev?.Invoke(); } catch (Exception ex) { LogExceptionOnce(ex); }
                _nextSyncTime = 0f;
            }, out _, out _btnMusicPrevText);
            _btnMusicToggle = CreateButton(_musicRowRect, "STOP", () => {
                try { _musicToggle?.Invoke(); } catch (Exception ex) { LogExceptionOnce(ex); }
                _nextSyncTime = 0f;
            }, out _, out _btnMusicToggleText);
            _btnMusicNext = CreateButton(_musicRowRect, "▸", () => {
                try { _musicNext?.Invoke(); } catch (Exception ex) { LogExceptionOnce(ex); }
                _nextSyncTime = 0f;
            }, out _, out _btnMusicNextText);
            _btnMusicPrev.gameObject.name = "BtnMusicPrev";
            _btnMusicToggle.gameObject.name = "BtnMusicToggle";
            _btnMusicNext.gameObject.name = "BtnMusicNext";
            AddButtonIcon(_btnMusicPrev, _btnMusicPrevText, "prev");
            AddButtonIcon(_btnMusicNext, _btnMusicNextText, "next");
            // The returned icon image is kept so SyncMusicRow can switch its sprite between "stop"
            // and "play".
            _musicToggleIcon = AddButtonIcon(_btnMusicToggle, _btnMusicToggleText, "stop");
            _musicRowRect.gameObject.SetActive(false);

            _creditsRowRect = CreateContentRow("MusicCreditsRow");
            _creditsText = CreateRowText(_creditsRowRect, "MusicCredits", 10, TextAnchor.UpperLeft,
                new Color(0.784f, 0.804f, 0.824f, 0.90f));
            _creditsText.resizeTextMinSize = 7;
            _creditsText.text = MusicCreditsText;
            _creditsRowRect.gameObject.SetActive(false);

            // Parented to the panel root, not the scroll content, so the links stay fixed in the
            // bottom bar while the content scrolls.
            GameObject linksGo = new GameObject("FeedbackRow", typeof(RectTransform));
            linksGo.transform.SetParent(_panelRoot, false);
            _linksRowRect = linksGo.GetComponent<RectTransform>();

            // Split across the bottom bar beside Leave; positioned by
            // LayoutBottomBar.
            _btnFeedback = CreateButton(_linksRowRect, "FEEDBACK", () => WebLink.OpenFeedback(),
                out _, out _btnFeedbackText);
            // The links call WebLink directly and need no host delegate, so they are present even
            // with no handlers bound.
            _btnBug = CreateButton(_linksRowRect, "REPORT BUG", () => WebLink.OpenBugReport(),
                out _, out _btnBugText);
            // Renamed after CreateButton's generic name, so each button can be found by name.
            _btnFeedback.gameObject.name = "BtnFeedback";
            _btnBug.gameObject.name = "BtnReportBug";
        }

        /// <summary>
        /// Replaces a button's text glyph with a centred 16×16 sprite from HudIconSprites, tinted
        /// like the value texts. Returns the image, or null when there is no button, so callers can
        /// swap the sprite later.
        /// </summary>
        private static Image AddButtonIcon(Button button, Text label, string icon)
        {
            if (button == null) return null;
            // Clears the glyph so it does not show behind the icon; the Text object itself stays.
            if (label != null) label.text = string.Empty;
            GameObject go = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(button.transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(16f, 16f);
            Image image = go.GetComponent<Image>();
            image.sprite = HudIconSprites.Get(icon);
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.color = new Color(1f, 0.8235294f, 0.47843137f, 1f);
            return image;
        }

        /// <summary>
        /// Places the music row and then the credits block below the audio rows, starting at
        /// section index firstIndex. Desktop example with five audio rows: rowH 40 puts the music
        /// row at y -200 and the credits row at -240 with height 120.
        /// </summary>
        private void LayoutContentExtras(float rowH, int firstIndex)
        {
            // Button height inside the music row, 44 for touch and 28 for desktop, fits within
            // section heights of 56 and 40.
            float controlH = _touch ? 44f : 28f;
            int row = firstIndex;

            if (_musicRowRect != null)
            {
                // Visibility follows HasMusicRow on every layout pass, so unbinding the title or
                // toggle hides the row on the next pass.
                _musicRowRect.gameObject.SetActive(HasMusicRow);
                if (HasMusicRow)
                {
                    _musicRowRect.anchoredPosition = new Vector2(0f, -row * rowH);
                    _musicRowRect.sizeDelta = new Vector2(0f, rowH);
                    float sideW = _touch ? 48f : 34f;
                    float toggleW = _touch ? 72f : 52f;
                    float gap = 4f;
                    float pad = 8f;
                    // Transport buttons are laid out right to left: next at the padding edge, then
                    // the toggle, then prev, each separated by a 4-unit gap.
                    SetButtonLayout(_btnMusicNext, sideW, controlH, -pad);
                    SetButtonLayout(_btnMusicToggle, toggleW, controlH, -pad - sideW - gap);
                    SetButtonLayout(_btnMusicPrev, sideW, controlH, -pad - sideW - gap - toggleW - gap);
                    // Width reserved on the right for the controls: 8 + 34 + 4 + 52 + 4 + 34 + 6 =
                    // 142 on desktop, or 190 on touch. The title stretches from x 70 up to that
                    // margin.
                    float controlsW = pad + sideW + gap + toggleW + gap + sideW + 6f;
                    RectTransform labelRT = _musicLabelText.rectTransform;
                    labelRT.anchorMin = Vector2.zero;
                    labelRT.anchorMax = new Vector2(0f, 1f);
                    labelRT.pivot = new Vector2(0f, 0.5f);
                    labelRT.offsetMin = new Vector2(4f, 0f);
                    // The "TRACK" label gets a fixed 62-unit strip from x 4 to 66 at the left
                    // edge.
                    labelRT.offsetMax = new Vector2(66f, 0f);
                    RectTransform titleRT = _musicTitleText.rectTransform;
                    titleRT.anchorMin = Vector2.zero;
                    titleRT.anchorMax = Vector2.one;
                    titleRT.offsetMin = new Vector2(70f, 2f);
                    titleRT.offsetMax = new Vector2(-controlsW, -2f);
                    row++;
                }
            }

            if (_creditsRowRect != null)
            {
                _creditsRowRect.gameObject.SetActive(HasMusicRow);
                if (HasMusicRow)
                {
                    _creditsRowRect.anchoredPosition = new Vector2(0f, -row * rowH);
                    // The credits text spans CreditsRows sections, matching the three sections
                    // counted in ContentExtraRows.
                    _creditsRowRect.sizeDelta = new Vector2(0f, CreditsRows * rowH);
                    RectTransform creditsRT = _creditsText.rectTransform;
                    creditsRT.anchorMin = Vector2.zero;
                    creditsRT.anchorMax = Vector2.one;
                    creditsRT.offsetMin = new Vector2(6f, 4f);
                    creditsRT.offsetMax = new Vector2(-6f, -2f);
                    row += CreditsRows;
                }
            }
        }

        // Feedback / Report Bug share the bottom bar with Leave when it
        // exists: bar height = controlH, the two links side by side on
        // the left, Leave on the right. With no Leave, the links span the
        // bar width.
        private void LayoutBottomBar()
        {
            // Bottom bar height: 52 on touch, 36 on desktop, the same values as leaveH in
            // UpdatePanelDimensions, so the scroll view's bottom margin clears the bar.
            float controlH = _touch ? 52f : 36f;
            bool hasLeave = _leaveGame != null;
            // With a leave action the links take the left 62% of the panel and leave takes the
            // rest; without one the links span the full width.
            float linksFrac = hasLeave ? 0.62f : 1f;
            if (_linksRowRect != null)
            {
                _linksRowRect.anchorMin = new Vector2(0f, 0f);
                _linksRowRect.anchorMax = new Vector2(linksFrac, 0f);
                _linksRowRect.pivot = new Vector2(0f, 0f);
                _linksRowRect.offsetMin = new Vector2(12f, 8f);
                // The right inset is 3 next to the leave button, which adds its own 3 for a 6-unit
                // gap, and 12 at the panel edge otherwise.
                _linksRowRect.offsetMax = new Vector2(hasLeave ? -3f : -12f, 8f + controlH);
                Button[] linkBtns = { _btnFeedback, _btnBug };
                foreach (Button lb in linkBtns)
                {
                    if (lb == null) continue;
                    RectTransform lRT = lb.GetComponent<RectTransform>();
                    bool first = lb == _btnFeedback;
                    // Internal 6px gap between the two link cells.
                    lRT.anchorMin = new Vector2(first ? 0f : 0.5f, 0f);
                    lRT.anchorMax = new Vector2(first ? 0.5f : 1f, 1f);
                    lRT.pivot = new Vector2(0.5f, 0.5f);
                    // Each link takes half the row, inset 3 units toward the middle.
                    lRT.offsetMin = new Vector2(first ? 0f : 3f, 0f);
                    lRT.offsetMax = new Vector2(first ? -3f : 0f, 0f);
                }
            }
            if (_leaveButtonRect != null)
            {
                // Shares the 62% split point with the links row, so the two never overlap.
                _leaveButtonRect.anchorMin = new Vector2(linksFrac, 0f);
                _leaveButtonRect.anchorMax = new Vector2(1f, 0f);
                _leaveButtonRect.pivot = new Vector2(0.5f, 0f);
                _leaveButtonRect.offsetMin = new Vector2(3f, 8f);
                _leaveButtonRect.offsetMax = new Vector2(-12f, 8f + controlH);
            }
        }

        /// <summary>
        /// Writes the locale-dependent texts of the music, credits and link rows. The best-fit
        /// range on the link labels, 8 to 11, keeps longer Romanian strings inside half-width
        /// buttons.
        /// </summary>
        private void SyncContentExtras(bool isRo)
        {
            if (_musicLabelText != null) _musicLabelText.text = isRo ? "PISTĂ" : "TRACK";
            if (_creditsText != null) _creditsText.text = (isRo ? "MUZICĂ: " : "MUSIC: ") + MusicCreditsText;
            if (_btnFeedbackText != null) _btnFeedbackText.text = isRo ? "PĂRERI" : "FEEDBACK";
            if (_btnBugText != null) _btnBugText.text = isRo ? "RAPORT BUG" : "REPORT BUG";
            // Reapplies best-fit on each locale sync; CreateButton does not enable it.
            Text[] labels = { _btnFeedbackText, _btnBugText };
            foreach (Text label in labels)
            {
                if (label == null) continue;
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 8;
                label.resizeTextMaxSize = 11;
            }
        }

        /// <summary>
        /// Reads the title and stopped state in a single try block. If the title getter throws,
        /// stopped stays false and the title shows a dash.
        /// </summary>
        private void SyncMusicRow()
        {
            if (!HasMusicRow || _musicTitleText == null) return;
            string title = null;
            bool stopped = false;
            try
            {
                title = _musicTitle();
                stopped = _musicStopped != null && _musicStopped();
            }
            catch (Exception ex) { LogExceptionOnce(ex); }
            // A null or empty title shows a dash, so the row is never blank.
            _musicTitleText.text = string.IsNullOrEmpty(title) ? "—" : title;
            // Swaps the icon only when the stopped state flips: a stopped player shows "play", a
            // playing one shows "stop".
            if (_musicToggleIcon != null && _musicToggleShowsPlay != stopped)
            {
                _musicToggleShowsPlay = stopped;
                _musicToggleIcon.sprite = HudIconSprites.Get(stopped ? "play" : "stop");
            }
        }

        /// <summary>
        /// Assigns the label font to headers, buttons and row labels and the body font to the
        /// credits and audio row texts, falling back to the built-in legacy font for either.
        /// </summary>
        private void ApplyFonts()
        {
            Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font labels = _labelFont != null ? _labelFont : builtin;
            Font body = _bodyFont != null ? _bodyFont : builtin;

            if (_titleText != null) _titleText.font = labels;
            if (_closeButtonText != null) _closeButtonText.font = labels;
            if (_helpButtonText != null) _helpButtonText.font = labels;
            if (_launcherButtonText != null) _launcherButtonText.font = labels;
            if (_launcherHelpButtonText != null) _launcherHelpButtonText.font = labels;

            if (_langLabelText != null) _langLabelText.font = labels;
            if (_btnLangEnText != null) _btnLangEnText.font = labels;
            if (_btnLangRoText != null) _btnLangRoText.font = labels;

            if (_gfxLabelText != null) _gfxLabelText.font = labels;
            if (_btnGfxAutoText != null) _btnGfxAutoText.font = labels;
            if (_btnGfxLowText != null) _btnGfxLowText.font = labels;
            if (_btnGfxMedText != null) _btnGfxMedText.font = labels;
            if (_btnGfxHighText != null) _btnGfxHighText.font = labels;

            if (_displayLabelText != null) _displayLabelText.font = labels;
            if (_btnFullscreenText != null) _btnFullscreenText.font = labels;
            Text[] scaleFonts = { _resLabelText, _resValueText, _uiLabelText, _uiValueText, _btnResPrevText, _btnResNextText, _btnUiMinusText, _btnUiPlusText };
            foreach (Text st in scaleFonts) { if (st != null) st.font = labels; }
            if (_leaveButtonText != null) _leaveButtonText.font = labels;

            Text[] contentLabels = { _musicLabelText, _musicTitleText, _btnMusicPrevText,
                _btnMusicToggleText, _btnMusicNextText, _btnFeedbackText, _btnBugText };
            foreach (Text ct in contentLabels)
            {
                if (ct != null) ct.font = labels;
            }
            if (_creditsText != null) _creditsText.font = body;

            // Audio rows take both fonts: body for the name and value, label for the mute text.
            for (int i = 0; i < _audioRows.Count; i++)
            {
                _audioRows[i].SetFonts(labels, body);
            }
        }

        /// <summary>
        /// Resizes and places the header controls and the language, graphics and fullscreen buttons
        /// for the current touch mode, then refreshes the bottom bar and audio rows. Vertical
        /// placement of whole rows is left to UpdatePanelDimensions.
        /// </summary>
        private void UpdateTouchLayoutSizes()
        {
            if (_launcherButtonRect != null)
            {
                // The desktop menu button is 36 wide by 32 high, wider than tall for the "MENU"
                // text; the help launcher is square at the button height.
                float btnSize = _touch ? 44f : 32f;
                float width = _touch ? 44f : 36f;
                _launcherButtonRect.sizeDelta = new Vector2(width, btnSize);
                if (_launcherHelpButtonRect != null)
                {
                    _launcherHelpButtonRect.sizeDelta = new Vector2(btnSize, btnSize);
                }
                UpdateLauncherPosition();
            }

            if (_closeButtonRect != null)
            {
                float btnSize = _touch ? 44f : 26f;
                _closeButtonRect.sizeDelta = new Vector2(btnSize, btnSize);
                // Close sits 5 units in from the top-right corner on desktop and 4 on touch.
                _closeButtonRect.anchoredPosition = _touch ? new Vector2(-4f, -4f) : new Vector2(-5f, -5f);

                if (_helpButtonRect != null)
                {
                    _helpButtonRect.sizeDelta = new Vector2(btnSize, btnSize);
                    // The help button sits left of close with a 4-unit gap: desktop x = -5 - 26 -
                    // 4 = -35, touch x = -4 - 44 - 4 = -52.
                    float xOff = _touch ? (-4f - btnSize - 4f) : (-5f - btnSize - 4f);
                    _helpButtonRect.anchoredPosition = _touch ? new Vector2(xOff, -4f) : new Vector2(xOff, -5f);
                }

                if (_titleText != null)
                {
                    RectTransform titleRT = _titleText.rectTransform;
                    // The title's right margin grows to 72 on desktop or 104 on touch, so it
                    // clears both header buttons.
                    titleRT.offsetMax = new Vector2(_touch ? -104f : -72f, 0f);
                }
            }

            // Language row (0-height slot).
            float rowH = _touch ? 52f : 36f;
            // This height is overwritten when UpdatePanelDimensions sets both vertical offsets,
            // and the offset values give the same height.
            if (_langRowRect != null)
            {
                _langRowRect.sizeDelta = new Vector2(0f, rowH);
            }

            float langBtnWidth = 50f;
            float langBtnHeight = _touch ? 44f : 24f;
            if (_btnLangRo != null)
            {
                RectTransform rRT = _btnLangRo.GetComponent<RectTransform>();
                rRT.anchorMin = new Vector2(1f, 0.5f);
                rRT.anchorMax = new Vector2(1f, 0.5f);
                rRT.pivot = new Vector2(1f, 0.5f);
                rRT.sizeDelta = new Vector2(langBtnWidth, langBtnHeight);
                rRT.anchoredPosition = new Vector2(-12f, 0f);
            }
            if (_btnLangEn != null)
            {
                RectTransform eRT = _btnLangEn.GetComponent<RectTransform>();
                eRT.anchorMin = new Vector2(1f, 0.5f);
                eRT.anchorMax = new Vector2(1f, 0.5f);
                eRT.pivot = new Vector2(1f, 0.5f);
                eRT.sizeDelta = new Vector2(langBtnWidth, langBtnHeight);
                // EN sits left of RO: RO's right edge is at -12, EN's at -12 - 50 - 8 = -70.
                eRT.anchoredPosition = new Vector2(-12f - langBtnWidth - 8f, 0f);
            }

            // Graphics row
            float gfxRowH = _touch ? 52f : 36f;
            if (_gfxRowRect != null)
            {
                _gfxRowRect.sizeDelta = new Vector2(0f, gfxRowH);
            }

            // Four tier buttons right to left with a 6-unit gap. On desktop (width 58, step 64),
            // High is at -12, Medium at -76, Low at -140 and Auto at -204.
            float gfxBtnWidth = _touch ? 66f : 58f;
            float gfxBtnOffset = -12f;
            // The tier buttons reuse the language button height, 24 on desktop or 44 on touch.
            SetButtonLayout(_btnGfxHigh, gfxBtnWidth, langBtnHeight, gfxBtnOffset);
            SetButtonLayout(_btnGfxMed, gfxBtnWidth, langBtnHeight, gfxBtnOffset - (gfxBtnWidth + 6f));
            SetButtonLayout(_btnGfxLow, gfxBtnWidth, langBtnHeight, gfxBtnOffset - ((gfxBtnWidth + 6f) * 2f));
            SetButtonLayout(_btnGfxAuto, gfxBtnWidth, langBtnHeight, gfxBtnOffset - ((gfxBtnWidth + 6f) * 3f));

            if (_btnFullscreen != null)
            {
                RectTransform fRT = _btnFullscreen.GetComponent<RectTransform>();
                fRT.pivot = new Vector2(1f, 0.5f);
                fRT.anchorMin = fRT.anchorMax = new Vector2(1f, 0.5f);
                // The fullscreen button is wider than other buttons to fit both "fullscreen" and
                // "exit fullscreen" labels.
                fRT.sizeDelta = new Vector2(_touch ? 196f : 168f, langBtnHeight);
                fRT.anchoredPosition = new Vector2(-12f, 0f);
            }

            if (_leaveButtonRect != null)
            {
                LayoutBottomBar();
            }

            for (int i = 0; i < _audioRows.Count; i++)
            {
                _audioRows[i].SetTouch(_touch);
            }

            // Positioning runs here because row spacing depends on touch mode; it also relays the
            // music and credits rows.
            PositionAudioRows();
        }

        private void UpdateLauncherVisibility()
        {
            // Both launchers share one rule: the host visibility and the launcher flag must both
            // be true.
            bool shown = _visible && _launcherVisible;
            if (_launcherButtonRect != null) _launcherButtonRect.gameObject.SetActive(shown);
            if (_launcherHelpButtonRect != null) _launcherHelpButtonRect.gameObject.SetActive(shown);
        }

        /// <summary>
        /// Places the menu launcher at the configured insets, or by default just left of the HUD
        /// sidebar, and puts the help launcher to its left.
        /// </summary>
        private void UpdateLauncherPosition()
        {
            if (_launcherButtonRect == null || _safeAreaRect == null) return;

            float safeWidth = _safeAreaRect.rect.width;
            // The default right inset is the sidebar width for the current compactness plus 8
            // units, so the launcher sits beside the sidebar rather than over it.
            float sidebar = HudSidebarLayout.SidebarWidth(HudSidebarLayout.IsCompact(_touch, safeWidth)) + 8f;
            float topOffset = 8f;

            float inX = _customLauncherInsetRight >= 0f ? _customLauncherInsetRight : sidebar;
            float inY = _customLauncherInsetTop >= 0f ? _customLauncherInsetTop : topOffset;

            _launcherButtonRect.anchoredPosition = new Vector2(-inX, -inY);
            if (_launcherHelpButtonRect != null)
            {
                float btnSize = _touch ? 44f : 36f; // Match width of MENU button
                // The help launcher sits left of the menu button with a 4-unit gap. For example,
                // inset 200 on desktop puts menu at x -200 and help at -240.
                float help = -inX - btnSize - 4f;
                _launcherHelpButtonRect.anchoredPosition = new Vector2(help, -inY);
            }
        }

        private void UpdateLeaveButtonVisibility()
        {
            if (_leaveButtonRect != null)
            {
                _leaveButtonRect.gameObject.SetActive(_leaveGame != null);
            }
        }

        private void UpdateGraphicsRowVisibility()
        {
            if (_gfxRowRect != null)
            {
                bool hasGfx = (_getGraphicsTier != null || _setGraphicsTier != null);
                _gfxRowRect.gameObject.SetActive(hasGfx);
            }
        }

        /// <summary>
        /// Right-anchors a button at mid-height of its parent. The x value is the distance of its
        /// right edge from the parent's right edge, so negative values move it left.
        /// </summary>
        private static void SetButtonLayout(Button btn, float w, float h, float x)
        {
            if (btn == null) return;
            RectTransform rt = btn.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, 0f);
        }

        /// <summary>
        /// Reapplies canvas scaling, safe area, launcher position and panel size only when the safe
        /// area, screen size or canvas scale factor changed since the last call. The scale factor
        /// is compared with Mathf.Approximately to ignore float noise.
        /// </summary>
        private void UpdateScaleAndSafeArea()
        {
            // Before EnsureHierarchy has run there is no canvas and nothing to update.
            if (_canvas == null) return;

            Rect screenSafeArea = Screen.safeArea;
            Vector2 screenSize = new Vector2(Screen.width, Screen.height);
            float currentScaleFactor = _canvas.scaleFactor;

            // The first call always passes, because the cached values start at zero while a live
            // screen reports non-zero size.
            if (screenSafeArea != _lastScreenSafeArea || screenSize != _lastScreenSize || !Mathf.Approximately(currentScaleFactor, _lastScaleFactor))
            {
                _lastScreenSafeArea = screenSafeArea;
                _lastScreenSize = screenSize;
                _lastScaleFactor = currentScaleFactor;
                // The owned flag is passed on so HudCanvasUtil can treat a canvas it supplied
                // differently from a shared one.
                HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);
                if (_safeAreaRect != null)
                {
                    HudSidebarLayout.ApplySafeArea(_safeAreaRect);
                }
                UpdateLauncherPosition();
                UpdatePanelDimensions();
            }
        }

        /// <summary>
        /// Computes the panel size from the visible rows and stacks them top-down from the header,
        /// then sizes the scroll view and its content. Every row's y offset is the sum of the
        /// heights above it, so adding or hiding a row shifts all rows below it.
        /// </summary>
        private void UpdatePanelDimensions()
        {
            if (_panelRoot == null || _safeAreaRect == null) return;

            float safeWidth = _safeAreaRect.rect.width;
            float safeHeight = _safeAreaRect.rect.height;

            // Width is at most 360 and otherwise keeps 8 units of margin on each side of the safe
            // area; on a 300-wide safe area the panel is 284.
            float width = Mathf.Min(360f, safeWidth - 16f);
            
            // Row heights
            float headerH = 36f;
            float langH = _touch ? 52f : 36f;
            bool hasGfx = (_getGraphicsTier != null || _setGraphicsTier != null);
            // Optional rows contribute zero height when hidden, so later rows move up into their
            // place.
            float gfxH = hasGfx ? (_touch ? 52f : 36f) : 0f;
            bool hasDisplay = HasFullscreenRow;
            float dispH = hasDisplay ? (_touch ? 52f : 36f) : 0f;
            // The resolution stepper depends on a static check, not a delegate, so its row can
            // appear with no handlers bound.
            bool hasScreenSettings = DesktopDisplay.Available;
            float screenSettingsH = hasScreenSettings ? (_touch ? 52f : 36f) : 0f;
            float uiScaleH = _touch ? 52f : 36f;
            float steppersH = screenSettingsH + uiScaleH;
            float sectionH = _touch ? 56f : 40f;
            // One section per audio row plus the extras. With group bind and music on desktop, 9 ×
            // 40 = 360.
            float scrollH = (_audioRows.Count + ContentExtraRows) * sectionH;
            float leaveH = _touch ? 52f : 36f;
            float safePad = 12f;

            // Total height: header + lang + gfx + display + steppers + scroll + leave + padding
            float height = headerH + langH + gfxH + dispH + steppersH + scrollH + leaveH + safePad + 12f;
            // Desktop example with graphics, the resolution stepper, group audio and music: 36 +
            // 36 + 36 + 0 + 72 + 360 + 36 + 12 + 12 = 600, then capped at safe height minus 16.
            // When capped, the scroll view shrinks and the content scrolls.
            height = Mathf.Min(height, safeHeight - 16f);

            // The panel is centred in the safe area, independent of the launcher's position.
            _panelRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _panelRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _panelRoot.pivot = new Vector2(0.5f, 0.5f);
            _panelRoot.sizeDelta = new Vector2(width, height);
            _panelRoot.anchoredPosition = Vector2.zero;

            // Layout Language row
            if (_langRowRect != null)
            {
                // The language row always sits directly under the 36-unit header.
                _langRowRect.offsetMin = new Vector2(0f, -headerH - langH);
                _langRowRect.offsetMax = new Vector2(0f, -headerH);
            }

            // Layout Graphics row
            if (_gfxRowRect != null)
            {
                // Visibility is recomputed from the delegates on each pass, not only in
                // UpdateGraphicsRowVisibility.
                _gfxRowRect.gameObject.SetActive(hasGfx);
                if (hasGfx)
                {
                    _gfxRowRect.offsetMin = new Vector2(0f, -headerH - langH - gfxH);
                    _gfxRowRect.offsetMax = new Vector2(0f, -headerH - langH);
                }
            }

            // Layout Display row
            if (_displayRowRect != null)
            {
                _displayRowRect.gameObject.SetActive(hasDisplay);
                if (hasDisplay)
                {
                    // The display row follows the graphics row, or sits directly under the
                    // language row when graphics is hidden.
                    _displayRowRect.offsetMin = new Vector2(0f, -headerH - langH - gfxH - dispH);
                    _displayRowRect.offsetMax = new Vector2(0f, -headerH - langH - gfxH);
                }
            }

            float stepperBtnH = _touch ? 44f : 28f;
            float afterGfxDisp = headerH + langH + gfxH + dispH;
            if (_resRowRect != null)
            {
                _resRowRect.gameObject.SetActive(hasScreenSettings);
                if (hasScreenSettings)
                {
                    LayoutStepper(_resRowRect, _resValueText, _btnResPrev, _btnResNext, stepperBtnH, afterGfxDisp, screenSettingsH);
                }
            }

            if (_uiRowRect != null)
            {
                // The UI scale stepper is always shown, directly below the resolution stepper or
                // in its place when that row is hidden.
                _uiRowRect.gameObject.SetActive(true);
                LayoutStepper(_uiRowRect, _uiValueText, _btnUiMinus, _btnUiPlus, stepperBtnH, afterGfxDisp + screenSettingsH, uiScaleH);
            }

            if (_scrollRect != null)
            {
                RectTransform scrollRT = _scrollRect.GetComponent<RectTransform>();
                // The scroll view starts below the fixed rows and a 4-unit gap. In the 600-high
                // example its top is 184 below the panel top.
                float topMargin = headerH + langH + gfxH + dispH + steppersH;
                float bottomHeight = leaveH + safePad + 8f;
                // The bottom margin clears the bar: 36 + 12 + 8 = 56 on desktop. In the uncapped
                // example this leaves 600 - 184 - 56 = 360, exactly the content height.
                scrollRT.offsetMin = new Vector2(8f, bottomHeight);
                scrollRT.offsetMax = new Vector2(-8f, -topMargin - 4f);
            }

            if (_contentRect != null)
            {
                // Content height is the full section total; the ScrollRect scrolls whenever it
                // exceeds the viewport.
                _contentRect.sizeDelta = new Vector2(0f, scrollH);
            }

            // Layout Leave button
            LayoutBottomBar();
        }

        /// <summary>
        /// Destroys and recreates every audio row, because the row count and the presence of mute
        /// buttons are fixed when a row is built. It does nothing until the content rect exists,
        /// and EnsureHierarchy calls it again once it does.
        /// </summary>
        private void RebuildAudioRows()
        {
            if (_contentRect == null) return;

            for (int i = 0; i < _audioRows.Count; i++)
            {
                _audioRows[i].Destroy();
            }
            _audioRows.Clear();

            Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font lbl = _labelFont != null ? _labelFont : builtin;
            Font bodyF = _bodyFont != null ? _bodyFont : builtin;

            // Master mode gets a single Master row with no mute button and no mute callback.
            if (!_isGroupBind)
            {
                var row = new HudAudioRowView(_contentRect, AudioGroup.Master, false, OnSliderValueChanged, null);
                row.SetFonts(lbl, bodyF);
                row.SetTouch(_touch);
                _audioRows.Add(row);
            }
            else
            {
                // Group mode always builds these five groups in this order, which is also their
                // top-to-bottom order in the list.
                AudioGroup[] groups = { AudioGroup.Master, AudioGroup.Bgm, AudioGroup.Voice, AudioGroup.Sfx, AudioGroup.Ambient };
                bool canMute = _isMuted != null && _setMuted != null;
                foreach (var group in groups)
                {
                    // Master never gets a mute button, even when mute handlers exist.
                    bool hasRowMute = canMute && group != AudioGroup.Master;
                    var row = new HudAudioRowView(_contentRect, group, hasRowMute, OnSliderValueChanged, OnMuteClicked);
                    row.SetFonts(lbl, bodyF);
                    row.SetTouch(_touch);
                    _audioRows.Add(row);
                }
            }
            // Rows are positioned, the panel resized and values pulled immediately, even when
            // closed, so the sliders match the host state before the next open.
            PositionAudioRows();
            UpdatePanelDimensions();
            SyncValuesFromGetters();
        }

        private void PositionAudioRows()
        {
            float sectionH = _touch ? 56f : 40f;
            for (int i = 0; i < _audioRows.Count; i++)
            {
                _audioRows[i].SetPosition(i, sectionH);
            }
            // The extras start at index Count, directly after the last audio row.
            LayoutContentExtras(sectionH, _audioRows.Count);
        }

        /// <summary>
        /// Forwards a slider change to the matching setter, then forces a resync so the percentage
        /// label follows on the next frame.
        /// </summary>
        private void OnSliderValueChanged(AudioGroup group, float val)
        {
            // Ignores changes while the panel is pushing values into the sliders, so a sync never
            // writes back into the host.
            if (_isSyncing) return;
            if (!float.IsFinite(val)) return;

            // The slider range is already 0 to 1; clamping also guards against any value outside
            // it before it reaches the host.
            float clamped = Mathf.Clamp01(val);
            try
            {
                if (!_isGroupBind)
                {
                    _setMasterVolume?.Invoke(clamped);
                }
                else
                {
                    _setGroupVolume?.Invoke(group, clamped);
                }
            }
            catch (Exception ex)
            {
                LogExceptionOnce(ex);
            }
            _nextSyncTime = 0f;
        }

        /// <summary>
        /// Toggles by reading the current mute state first, so the button stays correct even if the
        /// host changed mute elsewhere. If the read throws, no write happens.
        /// </summary>
        private void OnMuteClicked(AudioGroup group)
        {
            if (_isMuted == null || _setMuted == null) return;
            try
            {
                bool cur = _isMuted(group);
                _setMuted(group, !cur);
            }
            catch (Exception ex)
            {
                LogExceptionOnce(ex);
            }
            _nextSyncTime = 0f;
        }

        /// <summary>
        /// The panel closes even if the leave action throws.
        /// </summary>
        private void OnLeaveClicked()
        {
            try { _leaveGame?.Invoke(); }
            catch (Exception ex) { LogExceptionOnce(ex); }
            SetOpen(false);
        }

        /// <summary>
        /// Does nothing when the host already reports the requested locale, ignoring case.
        /// Otherwise it applies the locale and calls Refresh at once; with the throttle cleared,
        /// the panel's texts are rewritten in the same frame.
        /// </summary>
        private void SelectLocale(string loc)
        {
            string current = null;
            try { current = _getLocale != null ? _getLocale() : null; }
            catch (Exception ex) { LogExceptionOnce(ex); }
            if (string.Equals(current, loc, StringComparison.OrdinalIgnoreCase)) return;

            try { _setLocale?.Invoke(loc); }
            catch (Exception ex) { LogExceptionOnce(ex); }
            _nextSyncTime = 0f;
            Refresh();
        }

        /// <summary>
        /// Stores the choice before calling the setter, so the highlight moves even with no getter
        /// bound. With a getter, SyncGraphicsTierHighlight shows whatever tier the host actually
        /// accepted.
        /// </summary>
        private void SelectGraphicsTier(GraphicsQuality tier)
        {
            _currentGfxTier = tier;
            try { _setGraphicsTier?.Invoke(tier); }
            catch (Exception ex) { LogExceptionOnce(ex); }
            _nextSyncTime = 0f;
            SyncGraphicsTierHighlight();
        }

        /// <summary>
        /// Highlights the active tier's button. The host getter wins when present; when it throws,
        /// the last locally selected tier is used.
        /// </summary>
        private void SyncGraphicsTierHighlight()
        {
            GraphicsQuality active = _currentGfxTier;
            if (_getGraphicsTier != null)
            {
                try
                {
                    active = _getGraphicsTier();
                    _currentGfxTier = active;
                }
                catch (Exception ex) { LogExceptionOnce(ex); }
            }

            Color selColor = new Color(1f, 0.804f, 0.333f, 0.35f);
            Color unselColor = new Color(0.149f, 0.173f, 0.133f, 1f);

            if (_btnGfxAutoBg != null) _btnGfxAutoBg.color = (active == GraphicsQuality.Auto) ? selColor : unselColor;
            if (_btnGfxLowBg != null) _btnGfxLowBg.color = (active == GraphicsQuality.Low) ? selColor : unselColor;
            if (_btnGfxMedBg != null) _btnGfxMedBg.color = (active == GraphicsQuality.Medium) ? selColor : unselColor;
            if (_btnGfxHighBg != null) _btnGfxHighBg.color = (active == GraphicsQuality.High) ? selColor : unselColor;
        }

        /// <summary>
        /// Maps the host's locale string to Ro or En, ignoring case. Any other value, a null getter
        /// or a throwing getter falls back to LocaleAdapter.CurrentLocale; for example "RO" gives
        /// Ro, while "de" uses the fallback.
        /// </summary>
        private UiLocale ResolveCurrentLocale()
        {
            if (_getLocale != null)
            {
                try
                {
                    string raw = _getLocale();
                    if (string.Equals(raw, "ro", StringComparison.OrdinalIgnoreCase)) return UiLocale.Ro;
                    if (string.Equals(raw, "en", StringComparison.OrdinalIgnoreCase)) return UiLocale.En;
                }
                catch (Exception ex)
                {
                    LogExceptionOnce(ex);
                }
            }
            return LocaleAdapter.CurrentLocale;
        }

        /// <summary>
        /// Locale used when the static texts were last written. Resetting it to the -1 marker
        /// forces the next SyncValuesFromGetters to rewrite the title, labels and language
        /// highlight.
        /// </summary>
        private UiLocale _cachedSyncLocale = (UiLocale)(-1);

        /// <summary>
        /// Writes locale-dependent static texts only when the locale changed. The graphics
        /// highlight, music row, fullscreen label, scale values and every audio row are refreshed
        /// on each call.
        /// </summary>
        private void SyncValuesFromGetters()
        {
            UiLocale curLoc = ResolveCurrentLocale();
            if (_cachedSyncLocale != curLoc)
            {
                _cachedSyncLocale = curLoc;
                // The title depends on both the pause flag and the locale, which is why SetPaused
                // invalidates the cached locale.
                if (_titleText != null) _titleText.text = _paused ? (curLoc == UiLocale.Ro ? "SETĂRI · JOC ÎN PAUZĂ" : "SETTINGS · GAME PAUSED") : (curLoc == UiLocale.Ro ? "CRYSTAL COMMAND [ALPHA] · SETĂRI" : "CRYSTAL COMMAND [ALPHA] · SETTINGS");
                SyncContentExtras(curLoc == UiLocale.Ro);
                if (_langLabelText != null) _langLabelText.text = curLoc == UiLocale.Ro ? "LIMBĂ" : "LANGUAGE";
                if (_leaveButtonText != null) _leaveButtonText.text = LocaleBindings.Text("hub_leave_match", curLoc).ToUpperInvariant();

                bool isRo = curLoc == UiLocale.Ro;
                // The language highlight uses the same translucent and dark colours as the
                // graphics tier buttons.
                Color selColor = new Color(1f, 0.8039216f, 0.33333334f, 0.35f);
                Color unselColor = new Color(0.14901961f, 0.17254902f, 0.13333334f, 1f);
                if (_btnLangRoBg != null) _btnLangRoBg.color = isRo ? selColor : unselColor;
                if (_btnLangEnBg != null) _btnLangEnBg.color = !isRo ? selColor : unselColor;

                if (_gfxLabelText != null) _gfxLabelText.text = isRo ? "GRAFICĂ" : "GRAPHICS";
                if (_resLabelText != null) _resLabelText.text = isRo ? "REZOLUȚIE" : "RESOLUTION";
                if (_uiLabelText != null) _uiLabelText.text = isRo ? "MĂRIME TEXT ȘI UI" : "TEXT & UI SIZE";
                if (_btnGfxAutoText != null) _btnGfxAutoText.text = "Auto";
                if (_btnGfxLowText != null) _btnGfxLowText.text = isRo ? "Scăzut" : "Low";
                if (_btnGfxMedText != null) _btnGfxMedText.text = isRo ? "Mediu" : "Medium";
                if (_btnGfxHighText != null) _btnGfxHighText.text = isRo ? "Ridicat" : "High";
            }

            SyncGraphicsTierHighlight();

            SyncMusicRow(); // music transport shows live controller state
            SyncFullscreenRow();
            SyncScaleValues();

            // The flag is cleared in a finally block, so an exception inside the loop cannot leave
            // the slider callbacks ignored for good.
            _isSyncing = true;
            try
            {
                for (int i = 0; i < _audioRows.Count; i++)
                {
                    HudAudioRowView row = _audioRows[i];
                    // A volume starts invalid and becomes valid only if the getter exists, does
                    // not throw and returns a finite number. An invalid row disables its slider
                    // and shows a dash instead of a percentage.
                    float vol = 1f;
                    bool valid = false;
                    try
                    {
                        if (!_isGroupBind)
                        {
                            if (_getMasterVolume != null)
                            {
                                vol = _getMasterVolume();
                                valid = float.IsFinite(vol);
                            }
                        }
                        else
                        {
                            if (_getGroupVolume != null)
                            {
                                vol = _getGroupVolume(row.Group);
                                valid = float.IsFinite(vol);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogExceptionOnce(ex);
                        valid = false;
                    }

                    bool muted = false;
                    // The mute state is read only for rows that have a mute button, so Master and
                    // master-mode rows always pass false.
                    if (row.HasMuteButton && _isMuted != null)
                    {
                        try
                        {
                            muted = _isMuted(row.Group);
                        }
                        catch (Exception ex)
                        {
                            LogExceptionOnce(ex);
                        }
                    }

                    // Each row compares these values with its own cache and rewrites text only on
                    // a change.
                    row.Sync(vol, valid, muted, curLoc);
                }
            }
            finally
            {
                _isSyncing = false;
            }
        }

        /// <summary>
        /// One audio row: a name label, a percentage label, a 0 to 1 slider and an optional mute
        /// button, built under the scroll content. It caches the last written values so syncs that
        /// change nothing skip the text and colour writes.
        /// </summary>
        private sealed class HudAudioRowView
        {
            public AudioGroup Group { get; }
            public bool HasMuteButton { get; }

            private readonly GameObject _root;
            private readonly Text _nameText;
            private readonly Text _valueText;
            private readonly Slider _slider;
            private readonly RectTransform _sliderRect;
            private readonly Image _fillImage;
            private readonly Button _muteButton;
            private readonly RectTransform _muteButtonRect;
            private readonly Image _muteButtonBg;
            private readonly Text _muteButtonText;

            /// <summary>
            /// Cached display state. A percentage of -1 stands for invalid, and _hasSynced forces
            /// the first Sync to write everything.
            /// </summary>
            private int _cachedPct = -1;
            private bool _cachedValid = false;
            private bool _hasSynced = false;
            private bool _cachedMuted = false;
            private UiLocale _cachedLocale = (UiLocale)(-1);

            /// <summary>
            /// Builds the row's objects and connects the slider and mute callbacks with this row's
            /// group. When there is a mute button, the slider stops at 72% of the width and the
            /// button starts at 75%, leaving a gap.
            /// </summary>
            public HudAudioRowView(RectTransform parent, AudioGroup group, bool hasMute, Action<AudioGroup, float> onValChanged, Action<AudioGroup> onMute)
            {
                Group = group;
                HasMuteButton = hasMute;

                _root = new GameObject("AudioRow_" + group.ToString(), typeof(RectTransform));
                _root.transform.SetParent(parent, false);
                RectTransform rowRT = _root.GetComponent<RectTransform>();
                rowRT.anchorMin = new Vector2(0f, 1f);
                rowRT.anchorMax = new Vector2(1f, 1f);
                rowRT.pivot = new Vector2(0f, 1f);

                GameObject nameGo = new GameObject("Name", typeof(RectTransform), typeof(Text));
                nameGo.transform.SetParent(rowRT, false);
                RectTransform nameRT = nameGo.GetComponent<RectTransform>();
                nameRT.anchorMin = new Vector2(0f, 1f);
                nameRT.anchorMax = new Vector2(0.7f, 1f);
                nameRT.pivot = new Vector2(0f, 1f);
                nameRT.offsetMin = new Vector2(8f, -18f);
                nameRT.offsetMax = new Vector2(0f, 0f);

                _nameText = nameGo.GetComponent<Text>();
                _nameText.fontSize = 11;
                _nameText.alignment = TextAnchor.MiddleLeft;
                _nameText.color = new Color(0.784f, 0.863f, 0.941f, 1f);
                _nameText.raycastTarget = false;

                GameObject valGo = new GameObject("Value", typeof(RectTransform), typeof(Text));
                valGo.transform.SetParent(rowRT, false);
                RectTransform valRT = valGo.GetComponent<RectTransform>();
                valRT.anchorMin = new Vector2(0.7f, 1f);
                valRT.anchorMax = new Vector2(1f, 1f);
                valRT.pivot = new Vector2(1f, 1f);
                valRT.offsetMin = new Vector2(0f, -18f);
                valRT.offsetMax = new Vector2(-8f, 0f);

                _valueText = valGo.GetComponent<Text>();
                _valueText.fontSize = 11;
                _valueText.alignment = TextAnchor.MiddleRight;
                _valueText.color = new Color(0.784f, 0.863f, 0.941f, 1f);
                _valueText.raycastTarget = false;

                GameObject sliderGo = new GameObject("Slider", typeof(RectTransform), typeof(Slider));
                sliderGo.transform.SetParent(rowRT, false);
                _sliderRect = sliderGo.GetComponent<RectTransform>();
                _sliderRect.anchorMin = new Vector2(0f, 0f);
                _sliderRect.anchorMax = new Vector2(hasMute ? 0.72f : 1f, 0f);
                _sliderRect.pivot = new Vector2(0f, 0f);

                _slider = sliderGo.GetComponent<Slider>();
                _slider.minValue = 0f;
                _slider.maxValue = 1f;
                _slider.wholeNumbers = false;

                GameObject bgGo = new GameObject("Background", typeof(RectTransform), typeof(Image));
                bgGo.transform.SetParent(_sliderRect, false);
                RectTransform bgRT = bgGo.GetComponent<RectTransform>();
                bgRT.anchorMin = Vector2.zero;
                bgRT.anchorMax = Vector2.one;
                bgRT.offsetMin = Vector2.zero;
                bgRT.offsetMax = Vector2.zero;
                Image bgImg = bgGo.GetComponent<Image>();
                bgImg.color = new Color(0.118f, 0.125f, 0.110f, 1f);

                GameObject fillAreaGo = new GameObject("Fill Area", typeof(RectTransform));
                fillAreaGo.transform.SetParent(_sliderRect, false);
                RectTransform fillAreaRT = fillAreaGo.GetComponent<RectTransform>();
                fillAreaRT.anchorMin = Vector2.zero;
                fillAreaRT.anchorMax = Vector2.one;
                // The fill area is inset 4 units and the handle area 8 units from the slider
                // edges, so the handle stays inside the track at both ends.
                fillAreaRT.offsetMin = new Vector2(4f, 0f);
                fillAreaRT.offsetMax = new Vector2(-4f, 0f);

                GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                fillGo.transform.SetParent(fillAreaRT, false);
                RectTransform fillRT = fillGo.GetComponent<RectTransform>();
                fillRT.offsetMin = Vector2.zero;
                fillRT.offsetMax = Vector2.zero;
                _fillImage = fillGo.GetComponent<Image>();
                _fillImage.color = new Color(1f, 0.804f, 0.333f, 1f);

                // Setting fillRect and handleRect lets the Slider component size the fill and move
                // the handle as the value changes.
                _slider.fillRect = fillRT;

                GameObject handleAreaGo = new GameObject("Handle Slide Area", typeof(RectTransform));
                handleAreaGo.transform.SetParent(_sliderRect, false);
                RectTransform handleAreaRT = handleAreaGo.GetComponent<RectTransform>();
                handleAreaRT.anchorMin = Vector2.zero;
                handleAreaRT.anchorMax = Vector2.one;
                handleAreaRT.offsetMin = new Vector2(8f, 0f);
                handleAreaRT.offsetMax = new Vector2(-8f, 0f);

                GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
                handleGo.transform.SetParent(handleAreaRT, false);
                RectTransform handleRT = handleGo.GetComponent<RectTransform>();
                handleRT.sizeDelta = new Vector2(16f, 0f);
                Image handleImg = handleGo.GetComponent<Image>();
                handleImg.color = new Color(0.886f, 0.902f, 0.922f, 1f);

                _slider.handleRect = handleRT;
                _slider.targetGraphic = handleImg;

                // The lambda reads the Group property, so every callback reports this row's group.
                _slider.onValueChanged.AddListener((float v) => onValChanged?.Invoke(Group, v));

                if (hasMute)
                {
                    GameObject muteGo = new GameObject("MuteBtn", typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
                    muteGo.transform.SetParent(rowRT, false);
                    _muteButtonRect = muteGo.GetComponent<RectTransform>();
                    _muteButtonRect.anchorMin = new Vector2(0.75f, 0f);
                    _muteButtonRect.anchorMax = new Vector2(1f, 0f);
                    _muteButtonRect.pivot = new Vector2(1f, 0f);

                    _muteButtonBg = muteGo.GetComponent<Image>();
                    _muteButtonBg.raycastTarget = true;

                    _muteButton = muteGo.GetComponent<Button>();
                    _muteButton.onClick.AddListener(() => onMute?.Invoke(Group));

                    Outline muteOutline = muteGo.GetComponent<Outline>();
                    muteOutline.effectColor = new Color(0.275f, 0.290f, 0.227f, 1f);
                    muteOutline.effectDistance = new Vector2(1f, -1f);

                    GameObject muteTxtGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
                    muteTxtGo.transform.SetParent(_muteButtonRect, false);
                    RectTransform muteTxtRT = muteTxtGo.GetComponent<RectTransform>();
                    muteTxtRT.anchorMin = Vector2.zero;
                    muteTxtRT.anchorMax = Vector2.one;
                    muteTxtRT.offsetMin = Vector2.zero;
                    muteTxtRT.offsetMax = Vector2.zero;

                    _muteButtonText = muteTxtGo.GetComponent<Text>();
                    _muteButtonText.fontSize = 10;
                    _muteButtonText.alignment = TextAnchor.MiddleCenter;
                    _muteButtonText.color = new Color(0.886f, 0.902f, 0.922f, 1f);
                    _muteButtonText.raycastTarget = false;
                }
            }

            /// <summary>
            /// Name and value use the body font, while the mute button uses the label font to match
            /// other buttons.
            /// </summary>
            public void SetFonts(Font labelFont, Font bodyFont)
            {
                if (_nameText != null) _nameText.font = bodyFont;
                if (_valueText != null) _valueText.font = bodyFont;
                if (_muteButtonText != null) _muteButtonText.font = labelFont;
            }

            /// <summary>
            /// Sets the heights of the slider, handle and mute button for touch or desktop. The
            /// slider sits 2 units above the row's bottom edge, and the offsets written after
            /// sizeDelta fix its final rect.
            /// </summary>
            public void SetTouch(bool touch)
            {
                float sliderH = touch ? 28f : 16f;
                _sliderRect.sizeDelta = new Vector2(0f, sliderH);
                _sliderRect.offsetMin = new Vector2(8f, 2f);
                _sliderRect.offsetMax = new Vector2(-8f, 2f + sliderH);

                if (_slider.handleRect != null)
                {
                    float handleW = touch ? 32f : 16f;
                    _slider.handleRect.sizeDelta = new Vector2(handleW, 0f);
                }

                if (HasMuteButton && _muteButtonRect != null)
                {
                    float btnH = touch ? 32f : 16f;
                    _muteButtonRect.sizeDelta = new Vector2(0f, btnH);
                    _muteButtonRect.offsetMin = new Vector2(8f, 2f);
                    _muteButtonRect.offsetMax = new Vector2(-8f, 2f + btnH);
                }
            }

            /// <summary>
            /// Rows hang downward from the content top: index 2 at height 40 sits at y -80.
            /// </summary>
            public void SetPosition(int index, float rowHeight)
            {
                RectTransform rowRT = _root.GetComponent<RectTransform>();
                rowRT.anchoredPosition = new Vector2(0f, -index * rowHeight);
                rowRT.sizeDelta = new Vector2(0f, rowHeight);
            }

            /// <summary>
            /// Pushes host values into the row without firing the slider callback. An invalid
            /// volume disables the slider and leaves its position unchanged; a valid one re-enables
            /// it.
            /// </summary>
            public void Sync(float vol, bool valid, bool muted, UiLocale curLoc)
            {
                if (!valid)
                {
                    if (_slider.interactable) _slider.interactable = false;
                }
                else
                {
                    if (!_slider.interactable) _slider.interactable = true;
                    float target = Mathf.Clamp01(vol);
                    // Moves the slider only when it is more than 0.0005 from the target, so tiny
                    // float differences from the host do not nudge a slider the user is holding.
                    if (Mathf.Abs(_slider.value - target) > 0.0005f)
                    {
                        _slider.SetValueWithoutNotify(target);
                    }
                }

                // The label shows a rounded whole percentage: 0.456 gives 46. Invalid volumes use
                // -1, which no valid value can produce.
                int pct = valid ? (int)Math.Round(Mathf.Clamp01(vol) * 100f) : -1;
                bool force = !_hasSynced;
                bool localeChanged = force || _cachedLocale != curLoc;
                // Any change in locale, validity, percentage or mute state rewrites the texts and
                // colours; otherwise the row is left as it is.
                bool needsUpdate = localeChanged || force || _cachedValid != valid || _cachedPct != pct || _cachedMuted != muted;

                if (localeChanged)
                {
                    _cachedLocale = curLoc;
                    _nameText.text = GetLocalizedGroupName(Group, curLoc);
                }

                if (needsUpdate)
                {
                    _hasSynced = true;
                    _cachedValid = valid;
                    _cachedPct = pct;
                    _cachedMuted = muted;

                    // Priority: invalid shows a grey dash, muted shows the percentage with a red
                    // tag, and otherwise the plain percentage is shown.
                    if (!valid)
                    {
                        _valueText.text = "—";
                        _valueText.color = new Color(0.627f, 0.627f, 0.667f, 1f);
                    }
                    else if (muted)
                    {
                        string mutedText = curLoc == UiLocale.Ro ? "[MUT]" : "[MUTED]";
                        _valueText.text = pct + "% " + mutedText;
                        _valueText.color = new Color(0.941f, 0.314f, 0.314f, 1f);
                    }
                    else
                    {
                        _valueText.text = pct + "%";
                        _valueText.color = new Color(0.784f, 0.863f, 0.941f, 1f);
                    }

                    // The mute button text names the action it will perform: "UNMUTE" on a red
                    // background while muted, "MUTE" otherwise.
                    if (HasMuteButton && _muteButton != null)
                    {
                        if (muted)
                        {
                            _muteButtonText.text = curLoc == UiLocale.Ro ? "SONOR" : "UNMUTE";
                            _muteButtonBg.color = new Color(0.627f, 0.157f, 0.157f, 1f);
                        }
                        else
                        {
                            _muteButtonText.text = curLoc == UiLocale.Ro ? "MUT" : "MUTE";
                            _muteButtonBg.color = new Color(0.141f, 0.173f, 0.227f, 1f);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the localised display name for each known group. Any other value falls back
            /// to the enum name.
            /// </summary>
            private static string GetLocalizedGroupName(AudioGroup group, UiLocale curLoc)
            {
                bool isRo = curLoc == UiLocale.Ro;
                switch (group)
                {
                    case AudioGroup.Master: return isRo ? "PRINCIPAL" : "MASTER";
                    case AudioGroup.Bgm: return isRo ? "MUZICĂ (BGM)" : "MUSIC (BGM)";
                    case AudioGroup.Voice: return isRo ? "VOCE / AI COMANDĂ" : "VOICE / COMMAND AI";
                    case AudioGroup.Sfx: return isRo ? "SFX / LUPTĂ" : "SFX / COMBAT";
                    case AudioGroup.Ambient: return isRo ? "AMBIENT / MOTOARE" : "AMBIENT / MOTORS";
                    default: return group.ToString();
                }
            }

            /// <summary>
            /// Destroys only the row root; its children go with it. Unity removes them at the end
            /// of the frame.
            /// </summary>
            public void Destroy()
            {
                if (_root != null)
                {
                    UnityEngine.Object.Destroy(_root);
                }
            }
        }
    }
}
