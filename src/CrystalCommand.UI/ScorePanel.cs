/*
 * Builds a scoreboard overlay entirely in code and fills up to eight pooled rows from a row source
 * supplied by the caller. The hierarchy is built once, on Awake or on the first later call, and
 * stays hidden until opened. Bind and SetScoreSource install delegates. Update calls Refresh every
 * frame: Refresh always tracks screen size, safe area and canvas scale, but it rebuilds content
 * only while open, at most every half second unless the locale changes. RecomputeScores calls both
 * delegates, logs each exception type once, and shows an unavailable message when the view or the
 * rows are missing. After Dispose, most entry points return early.
 */
using System;
using System.Collections.Generic;
using CrystalCommand.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Read-only snapshot of one scoreboard line. The row view shows a null Kills, Losses or
    /// Credits as a dash and cuts Name to 20 characters.
    /// </summary>
    public sealed class HudScoreRow
    {
        public HudScoreRow(string name, int team, long? kills, long? losses, long? credits, HudScoreRelation relation)
        {
            Name = name;
            Team = team;
            Kills = kills;
            Losses = losses;
            Credits = credits;
            Relation = relation;
        }

        public string Name { get; }
        public int Team { get; }
        public long? Kills { get; }
        public long? Losses { get; }
        public long? Credits { get; }
        public HudScoreRelation Relation { get; }
    }

    public sealed class ScorePanel : MonoBehaviour
    {
        /// <summary>
        /// The projection's contents are never read here. A missing delegate, a null result or a
        /// throwing call only switches the panel to the unavailable message.
        /// </summary>
        private Func<ViewProjection> _view;
        private Func<IReadOnlyList<HudScoreRow>> _scoreSource;
        /// <summary>
        /// The requested open state. IsOpen also requires the built panel to be active.
        /// </summary>
        private bool _isOpen;
        private bool _touch;
        private bool _disposed;
        /// <summary>
        /// Holds the result of HudCanvasUtil.EnsureCanvas. When true, the canvas gets sortingOrder
        /// 20, and the value is passed on to UpdateScale.
        /// </summary>
        private bool _ownsCanvas;

        // Exception tracking
        private readonly HashSet<Type> _loggedExceptions = new HashSet<Type>();

        // Hierarchy refs
        private Canvas _canvas;
        private RectTransform _safeAreaRect;
        private RectTransform _panelRoot;
        private Image _panelBg;
        private Text _titleText;
        private RectTransform _titleRect;
        private Button _closeButton;
        private RectTransform _closeButtonRect;
        private RectTransform _headerContainer;
        /// <summary>
        /// One label per column, in the same order as the row views: name, team, kills, losses,
        /// credits.
        /// </summary>
        private Text[] _headerCols = new Text[5];
        private Text _singleHeaderLabel;
        private RectTransform _rowsContainer;
        private RectTransform _unavailableRect;
        private Text _unavailableText;

        // Pooled row views
        private readonly HudScoreRowView[] _rowPool = new HudScoreRowView[8];

        // State
        private UiLocale _lastLocale = (UiLocale)(-1);
        /// <summary>
        /// Set to -1 so the first RecomputeScores sees a changed locale and writes the title and
        /// headers, unless UiLocale defines -1.
        /// </summary>
        private UiLocale _cachedHeaderLocale = (UiLocale)(-1);
        private Font _labelFont;
        private Font _bodyFont;
        /// <summary>
        /// A deadline in unscaled time. Setting it to 0 makes the next Refresh recompute at once,
        /// as long as the panel is open.
        /// </summary>
        private float _nextUpdateTime;
        /// <summary>
        /// These three fields start at default values, so the first UpdateScaleAndSafeArea on a
        /// real screen sees a change and lays out once.
        /// </summary>
        private Rect _lastScreenSafeArea;
        private Vector2 _lastScreenSize;
        private float _lastScaleFactor;

        /// <summary>
        /// Reports true only when the panel is open, not disposed, and the built root is active.
        /// </summary>
        public bool IsOpen => !_disposed && _isOpen && _panelRoot != null && _panelRoot.gameObject.activeSelf;

        /// <summary>
        /// Builds the hidden hierarchy early so that SetFonts and SetTouchLayout have targets to
        /// act on.
        /// </summary>
        private void Awake() => EnsureHierarchy();

        private void Update() => Refresh();

        private void OnDestroy() => Dispose();

        /// <summary>
        /// Clearing the deadline makes the new delegate's data appear on the next Refresh instead
        /// of up to 0.5 s later.
        /// </summary>
        public void Bind(Func<ViewProjection> view)
        {
            if (_disposed) return;
            _view = view;
            _nextUpdateTime = 0f;
        }

        public void SetScoreSource(Func<IReadOnlyList<HudScoreRow>> rows)
        {
            if (_disposed) return;
            _scoreSource = rows;
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// Calls that don't change the state are ignored. Opening shows the panel, moves it to the
        /// front and recomputes right away instead of waiting for the throttle.
        /// </summary>
        public void SetOpen(bool open)
        {
            if (_disposed || _isOpen == open) return;
            _isOpen = open;
            EnsureHierarchy();
            if (_panelRoot != null)
            {
                _panelRoot.gameObject.SetActive(open);
                if (open)
                {
                    // Putting the root last among its siblings under the safe-area rect makes it
                    // draw above them.
                    _panelRoot.SetAsLastSibling();
                    _nextUpdateTime = 0f;
                    RecomputeScores();
                }
            }
        }

        /// <summary>
        /// Returns the state after the call. After Dispose, SetOpen ignores the request, so the
        /// unchanged state comes back.
        /// </summary>
        public bool Toggle()
        {
            SetOpen(!_isOpen);
            return _isOpen;
        }

        /// <summary>
        /// Either font may be null. ApplyFonts then falls back to the built-in legacy font for that
        /// role.
        /// </summary>
        public void SetFonts(Font labelFont, Font bodyFont)
        {
            if (_disposed) return;
            _labelFont = labelFont;
            _bodyFont = bodyFont;
            ApplyFonts();
        }

        /// <summary>
        /// Switches between the two header layouts and panel heights. The order matters only in
        /// that both must run; calls with the current value do nothing.
        /// </summary>
        public void SetTouchLayout(bool touch)
        {
            if (_disposed || _touch == touch) return;
            _touch = touch;
            UpdateTouchLayoutSizes();
            UpdatePanelGeometry();
        }

        /// <summary>
        /// Called every frame through Update. Scale and safe-area tracking runs even while closed,
        /// so the geometry is already correct when the panel opens.
        /// </summary>
        public void Refresh()
        {
            if (_disposed) return;
            EnsureHierarchy();

            // Monitor canvas scale and safe area on each frame
            UpdateScaleAndSafeArea();

            if (!_isOpen) return;

            // Example: a recompute at t=10.0 sets the deadline to 10.5. A locale change at t=10.2
            // skips the wait, recomputes, and moves the deadline to 10.7.
            if (Time.unscaledTime < _nextUpdateTime &&
                LocaleAdapter.CurrentLocale == _lastLocale) return;

            _nextUpdateTime = Time.unscaledTime + 0.5f;
            _lastLocale = LocaleAdapter.CurrentLocale;
            RecomputeScores();
        }

        /// <summary>
        /// Closes the panel and clears the throttle so a later open or Refresh starts fresh.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            SetOpen(false);
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// Can be called more than once; only the first call acts. It disables the component so
        /// Update stops, drops both delegates and destroys the created objects. The canvas from
        /// EnsureHierarchy is not destroyed here.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            enabled = false;
            _view = null;
            _scoreSource = null;
            if (_panelRoot != null)
            {
                Destroy(_panelRoot.gameObject);
                _panelRoot = null;
            }
            if (_safeAreaRect != null)
            {
                Destroy(_safeAreaRect.gameObject);
                _safeAreaRect = null;
            }
        }

        // ─── Hierarchy construction ───

        private void EnsureHierarchy()
        {
            // _panelRoot also serves as the built flag. The chain is this object, then SafeArea,
            // then ScorePanelRoot, which holds the title, close button, header, rows and
            // unavailable label.
            if (_panelRoot != null) return;

            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);
            // The sorting order is set only on a canvas this panel created, so a canvas found on
            // the object keeps its order.
            if (_ownsCanvas && _canvas != null) _canvas.sortingOrder = 20;

            var safeAreaGo = new GameObject("SafeArea", typeof(RectTransform));
            safeAreaGo.transform.SetParent(transform, false);
            _safeAreaRect = safeAreaGo.GetComponent<RectTransform>();
            // Fits the rect to the screen safe area through HudSidebarLayout.
            // UpdateScaleAndSafeArea applies it again when the screen changes.
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);

            var rootGo = new GameObject("ScorePanelRoot", typeof(RectTransform), typeof(Image), typeof(Outline));
            rootGo.transform.SetParent(_safeAreaRect, false);
            _panelRoot = rootGo.GetComponent<RectTransform>();
            _panelBg = rootGo.GetComponent<Image>();
            _panelBg.color = new Color(14f / 255f, 14f / 255f, 18f / 255f, 0.90f);
            // With raycasting on, the background takes pointer hits over the panel area instead of
            // passing them to what lies behind.
            _panelBg.raycastTarget = true;
            var panelOutline = rootGo.GetComponent<Outline>();
            panelOutline.effectColor = new Color(70f / 255f, 74f / 255f, 58f / 255f, 1f);
            panelOutline.effectDistance = new Vector2(1f, -1f);

            // Title
            var titleGo = new GameObject("Title", typeof(RectTransform), typeof(Text));
            titleGo.transform.SetParent(_panelRoot, false);
            _titleRect = titleGo.GetComponent<RectTransform>();
            _titleRect.anchorMin = new Vector2(0f, 1f);
            _titleRect.anchorMax = new Vector2(1f, 1f);
            // Top-left pivot and top-stretch anchors. The band's height and insets come from the
            // offsets set in UpdateTouchLayoutSizes.
            _titleRect.pivot = new Vector2(0f, 1f);
            _titleText = titleGo.GetComponent<Text>();
            _titleText.color = new Color(180f / 255f, 220f / 255f, 1f, 1f);
            _titleText.fontSize = 16;
            _titleText.alignment = TextAnchor.MiddleLeft;
            _titleText.raycastTarget = false;
            _titleText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _titleText.verticalOverflow = VerticalWrapMode.Truncate;

            // Close button
            var closeGo = new GameObject("CloseBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            closeGo.transform.SetParent(_panelRoot, false);
            _closeButtonRect = closeGo.GetComponent<RectTransform>();
            _closeButtonRect.anchorMin = new Vector2(1f, 1f);
            _closeButtonRect.anchorMax = new Vector2(1f, 1f);
            _closeButtonRect.pivot = new Vector2(1f, 1f);
            // A 44x44 button in the top-right corner. The title's right inset of 48 in touch mode
            // leaves room for it.
            _closeButtonRect.sizeDelta = new Vector2(44f, 44f);
            _closeButtonRect.anchoredPosition = new Vector2(0f, 0f);
            closeGo.GetComponent<Image>().color = new Color(38f / 255f, 44f / 255f, 34f / 255f, 1f);
            _closeButton = closeGo.GetComponent<Button>();
            // Closing goes through SetOpen, so it gets the same no-op and dispose checks as a code
            // call.
            _closeButton.onClick.AddListener(() => SetOpen(false));
            var closeTextGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            closeTextGo.transform.SetParent(_closeButtonRect, false);
            var closeTextRect = closeTextGo.GetComponent<RectTransform>();
            closeTextRect.anchorMin = Vector2.zero;
            closeTextRect.anchorMax = Vector2.one;
            closeTextRect.offsetMin = Vector2.zero;
            closeTextRect.offsetMax = Vector2.zero;
            var closeText = closeTextGo.GetComponent<Text>();
            closeText.text = "✕";
            closeText.fontSize = 18;
            closeText.color = new Color(225f / 255f, 230f / 255f, 235f / 255f, 1f);
            closeText.alignment = TextAnchor.MiddleCenter;
            closeText.raycastTarget = false;
            // Starts hidden. Only the touch layout shows it.
            _closeButtonRect.gameObject.SetActive(false);

            // Header row 5 columns
            var headerGo = new GameObject("Header", typeof(RectTransform));
            headerGo.transform.SetParent(_panelRoot, false);
            _headerContainer = headerGo.GetComponent<RectTransform>();
            _headerContainer.anchorMin = new Vector2(0f, 1f);
            _headerContainer.anchorMax = new Vector2(1f, 1f);
            _headerContainer.pivot = new Vector2(0f, 1f);

            // Columns: Name(0..190), Team(190..245), Kills(245..310), Losses(310..375), Credits(375..454)
            var xStarts = new float[] { 0f, 190f, 245f, 310f, 375f };
            var widths = new float[] { 190f, 55f, 65f, 65f, 79f };

            // Each column is anchored to the left edge and stretches vertically. The x position
            // and width come from the arrays.
            for (int i = 0; i < 5; i++)
            {
                var colGo = new GameObject("HdrCol" + i, typeof(RectTransform), typeof(Text));
                colGo.transform.SetParent(_headerContainer, false);
                var colRect = colGo.GetComponent<RectTransform>();
                colRect.anchorMin = new Vector2(0f, 0f);
                colRect.anchorMax = new Vector2(0f, 1f);
                colRect.pivot = new Vector2(0f, 0.5f);
                colRect.anchoredPosition = new Vector2(xStarts[i], 0f);
                colRect.sizeDelta = new Vector2(widths[i], 0f);
                
                var colText = colGo.GetComponent<Text>();
                colText.color = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f);
                colText.fontSize = 12;
                colText.alignment = TextAnchor.MiddleLeft;
                colText.raycastTarget = false;
                colText.horizontalOverflow = HorizontalWrapMode.Overflow;
                colText.verticalOverflow = VerticalWrapMode.Truncate;
                _headerCols[i] = colText;
            }

            // Single-run fallback header
            var singleHeaderGo = new GameObject("SingleHdr", typeof(RectTransform), typeof(Text));
            singleHeaderGo.transform.SetParent(_headerContainer, false);
            var singleRect = singleHeaderGo.GetComponent<RectTransform>();
            singleRect.anchorMin = Vector2.zero;
            singleRect.anchorMax = Vector2.one;
            singleRect.offsetMin = Vector2.zero;
            singleRect.offsetMax = Vector2.zero;
            _singleHeaderLabel = singleHeaderGo.GetComponent<Text>();
            _singleHeaderLabel.color = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f);
            _singleHeaderLabel.fontSize = 12;
            _singleHeaderLabel.alignment = TextAnchor.MiddleLeft;
            _singleHeaderLabel.raycastTarget = false;
            _singleHeaderLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            _singleHeaderLabel.verticalOverflow = VerticalWrapMode.Truncate;
            _singleHeaderLabel.gameObject.SetActive(false);

            // Rows container
            var rowsGo = new GameObject("RowsContainer", typeof(RectTransform));
            rowsGo.transform.SetParent(_panelRoot, false);
            _rowsContainer = rowsGo.GetComponent<RectTransform>();
            _rowsContainer.anchorMin = new Vector2(0f, 0f);
            _rowsContainer.anchorMax = new Vector2(1f, 1f);
            // Bottom and left inset of 8. The top inset depends on the layout: 64 in touch mode,
            // 44 otherwise.
            _rowsContainer.offsetMin = new Vector2(8f, 8f);

            // Build 8 row views (pooled once)
            for (int i = 0; i < 8; i++)
            {
                // Each view places itself 18 px below the one before, so all eight are created up
                // front and only toggled later.
                _rowPool[i] = new HudScoreRowView(_rowsContainer, i, xStarts, widths);
            }

            // Unavailable label
            var unavGo = new GameObject("UnavailableLabel", typeof(RectTransform), typeof(Text));
            unavGo.transform.SetParent(_panelRoot, false);
            _unavailableRect = unavGo.GetComponent<RectTransform>();
            _unavailableRect.anchorMin = new Vector2(0f, 0f);
            _unavailableRect.anchorMax = new Vector2(1f, 1f);
            _unavailableRect.offsetMin = new Vector2(16f, 16f);
            _unavailableText = unavGo.GetComponent<Text>();
            _unavailableText.fontSize = 12;
            _unavailableText.color = new Color(160f / 255f, 160f / 255f, 170f / 255f, 1f);
            _unavailableText.alignment = TextAnchor.MiddleCenter;
            _unavailableText.raycastTarget = false;
            _unavailableText.gameObject.SetActive(false);

            // Fonts and sizes need every element to exist, so they run last. Geometry is applied
            // again when the screen or the layout changes.
            ApplyFonts();
            UpdateTouchLayoutSizes();
            UpdatePanelGeometry();
            // Starts closed. SetOpen is the only place that activates the root.
            _panelRoot.gameObject.SetActive(false);
        }

        private void ApplyFonts()
        {
            // Used for any role whose font was not set or was set to null.
            var builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var labelFont = _labelFont != null ? _labelFont : builtin;
            var bodyFont = _bodyFont != null ? _bodyFont : builtin;

            if (_titleText != null) _titleText.font = labelFont;
            for (int i = 0; i < 5; i++)
                if (_headerCols[i] != null) _headerCols[i].font = bodyFont;
            if (_singleHeaderLabel != null) _singleHeaderLabel.font = bodyFont;
            if (_unavailableText != null) _unavailableText.font = bodyFont;
            for (int i = 0; i < 8; i++)
                _rowPool[i]?.SetFont(bodyFont);
        }

        /// <summary>
        /// Touch mode makes the title band 44 tall next to the close button and the header band run
        /// from -46 to -62, with rows starting at -64. Otherwise the title is 24 tall, the header
        /// runs from -26 to -42, and rows start at -44.
        /// </summary>
        private void UpdateTouchLayoutSizes()
        {
            if (_closeButtonRect == null || _titleRect == null) return;
            if (_touch)
            {
                _closeButtonRect.gameObject.SetActive(true);
                _titleRect.offsetMin = new Vector2(8f, -44f);
                _titleRect.offsetMax = new Vector2(-48f, 0f);
                if (_headerContainer != null)
                {
                    _headerContainer.offsetMin = new Vector2(8f, -62f);
                    _headerContainer.offsetMax = new Vector2(-8f, -46f);
                }
                if (_rowsContainer != null)
                {
                    _rowsContainer.offsetMax = new Vector2(-8f, -64f);
                }
                if (_unavailableRect != null)
                {
                    _unavailableRect.offsetMax = new Vector2(-16f, -64f);
                }
            }
            else
            {
                _closeButtonRect.gameObject.SetActive(false);
                _titleRect.offsetMin = new Vector2(8f, -24f);
                _titleRect.offsetMax = new Vector2(-8f, 0f);
                if (_headerContainer != null)
                {
                    _headerContainer.offsetMin = new Vector2(8f, -42f);
                    _headerContainer.offsetMax = new Vector2(-8f, -26f);
                }
                if (_rowsContainer != null)
                {
                    _rowsContainer.offsetMax = new Vector2(-8f, -44f);
                }
                if (_unavailableRect != null)
                {
                    _unavailableRect.offsetMax = new Vector2(-16f, -44f);
                }
            }
        }

        /// <summary>
        /// Re-lays out only when the safe area, screen size or canvas scale factor has changed
        /// since the last call. The scale factor is compared with Mathf.Approximately to allow for
        /// float noise.
        /// </summary>
        private void UpdateScaleAndSafeArea()
        {
            if (_canvas == null) return;
            var curSafeArea = Screen.safeArea;
            var curScreenSize = new Vector2(Screen.width, Screen.height);
            float curScaleFactor = _canvas.scaleFactor;

            if (curSafeArea != _lastScreenSafeArea || curScreenSize != _lastScreenSize || !Mathf.Approximately(curScaleFactor, _lastScaleFactor))
            {
                _lastScreenSafeArea = curSafeArea;
                _lastScreenSize = curScreenSize;
                _lastScaleFactor = curScaleFactor;
                // HudCanvasUtil.UpdateScale runs first, so the safe area and the panel size are
                // worked out against the updated scale.
                HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);
                if (_safeAreaRect != null) HudSidebarLayout.ApplySafeArea(_safeAreaRect);
                UpdatePanelGeometry();
            }
        }

        /// <summary>
        /// Centers the panel at the top of the safe area. Example: a safe area 400 wide and 1000
        /// tall gives a panel 384 wide, 200 tall (220 in touch mode) and 80 below the top. In both
        /// modes the rows get 148 px, and the eighth row ends at 7*18+16 = 142.
        /// </summary>
        private void UpdatePanelGeometry()
        {
            if (_panelRoot == null || _safeAreaRect == null) return;
            float safeWidth = _safeAreaRect.rect.width;
            float safeHeight = _safeAreaRect.rect.height;

            float panelWidth = Mathf.Min(470f, safeWidth - 16f);
            float panelHeight = _touch ? 220f : 200f;

            float topOffset = -safeHeight * 0.08f;

            _panelRoot.anchorMin = new Vector2(0.5f, 1f);
            _panelRoot.anchorMax = new Vector2(0.5f, 1f);
            _panelRoot.pivot = new Vector2(0.5f, 1f);
            _panelRoot.sizeDelta = new Vector2(panelWidth, panelHeight);
            _panelRoot.anchoredPosition = new Vector2(0f, topOffset);
        }

        /// <summary>
        /// The title and headers change only with the locale. The row content is rebuilt on every
        /// call, but the row views skip labels whose values haven't changed.
        /// </summary>
        private void RecomputeScores()
        {
            var curLoc = LocaleAdapter.CurrentLocale;
            if (_cachedHeaderLocale != curLoc)
            {
                _cachedHeaderLocale = curLoc;
                _titleText.text = LocaleBindings.Text("scoreTitle", curLoc) + "  [ALPHA]";

                // Compute header columns (split on double-space)
                UpdateHeaderColumns(curLoc);
            }

            ViewProjection view = null;
            // Each delegate is wrapped on its own, so an exception only makes the panel show as
            // unavailable and doesn't break the per-frame Update.
            try { view = _view?.Invoke(); }
            catch (Exception ex) { LogExceptionOnce(ex); }

            IReadOnlyList<HudScoreRow> rows = null;
            if (_scoreSource != null)
            {
                try { rows = _scoreSource(); }
                catch (Exception ex) { LogExceptionOnce(ex); }
            }

            // A missing view, a null list or an empty list all lead to the same state: every
            // pooled row and the rows container are hidden, and the message shows in Romanian for
            // UiLocale.Ro and in English otherwise.
            if (view == null || rows == null || rows.Count == 0)
            {
                for (int i = 0; i < 8; i++)
                {
                    _rowPool[i].SetActive(false);
                }
                _unavailableText.text = curLoc == UiLocale.Ro ? "Scor indisponibil" : "Scores unavailable";
                _unavailableText.gameObject.SetActive(true);
                _rowsContainer.gameObject.SetActive(false);
                return;
            }

            _unavailableText.gameObject.SetActive(false);
            _rowsContainer.gameObject.SetActive(true);

            // Rows keep the source's order, and anything past eight is not shown. Example: with 11
            // rows, rows 0 to 7 appear; with 3 rows, slots 3 to 7 are hidden.
            int count = Mathf.Min(8, rows.Count);
            for (int i = 0; i < count; i++)
            {
                _rowPool[i].Populate(rows[i]);
                _rowPool[i].SetActive(true);
            }
            for (int i = count; i < 8; i++)
            {
                _rowPool[i].SetActive(false);
            }
        }

        /// <summary>
        /// The localized header is one string. If splitting it gives exactly five parts, they fill
        /// the columns; otherwise the whole text goes into the single label, and an empty text
        /// gives an empty single label.
        /// </summary>
        private void UpdateHeaderColumns(UiLocale curLoc)
        {
            var headerText = LocaleBindings.Text("scoreHeader", curLoc);
            var headers = SplitRuns(headerText);

            if (headers.Length == 5)
            {
                _singleHeaderLabel.gameObject.SetActive(false);
                for (int i = 0; i < 5; i++)
                {
                    _headerCols[i].text = headers[i];
                    _headerCols[i].gameObject.SetActive(true);
                }
            }
            else
            {
                for (int i = 0; i < 5; i++)
                {
                    _headerCols[i].gameObject.SetActive(false);
                }
                _singleHeaderLabel.text = headerText;
                _singleHeaderLabel.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Splits on runs of two or more spaces, so single spaces stay inside a part. Example:
        /// "Player Name  Team   Kills" becomes "Player Name", "Team" and "Kills". Null or empty
        /// input gives an empty array.
        /// </summary>
        private static string[] SplitRuns(string input)
        {
            if (string.IsNullOrEmpty(input)) return Array.Empty<string>();
            var res = new List<string>(5);
            int len = input.Length;
            int pos = 0;
            while (pos < len)
            {
                while (pos < len && input[pos] == ' ') pos++;
                if (pos >= len) break;
                int start = pos;
                while (pos < len)
                {
                    // A part ends at a space followed by another space. The outer loop then skips
                    // the whole run of spaces.
                    if (input[pos] == ' ' && pos + 1 < len && input[pos + 1] == ' ') break;
                    pos++;
                }
                // Trim removes any trailing whitespace at the end of the input from the last part.
                res.Add(input.Substring(start, pos - start).Trim());
            }
            return res.ToArray();
        }

        /// <summary>
        /// Logs each exception type only once for the component's lifetime. Later failures of the
        /// same type are silent, even when their messages differ.
        /// </summary>
        private void LogExceptionOnce(Exception ex)
        {
            if (ex != null && _loggedExceptions.Add(ex.GetType()))
            {
                Debug.LogException(ex);
            }
        }

        // ─── POOLED ROW VIEWS ───

        private sealed class HudScoreRowView
        {
            private readonly GameObject _root;
            private readonly Text[] _cols = new Text[5];

            // Cache tracking
            private bool _hasContent;
            /// <summary>
            /// Last values written to the labels. Populate compares against them so it sets
            /// Text.text only when a value changes.
            /// </summary>
            private string _cachedName;
            private int _cachedTeam = -1;
            private long? _cachedKills;
            private long? _cachedLosses;
            private long? _cachedCredits;
            private HudScoreRelation _cachedRelation = (HudScoreRelation)(-1);

            /// <summary>
            /// Example: index 3 puts the row at y = -54 with a height of 16, which leaves a 2 px
            /// gap to the next row.
            /// </summary>
            public HudScoreRowView(RectTransform parent, int index, float[] xStarts, float[] widths)
            {
                _root = new GameObject("Row_" + index, typeof(RectTransform));
                _root.transform.SetParent(parent, false);
                var rect = _root.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(0f, -index * 18f);
                rect.sizeDelta = new Vector2(0f, 16f);

                for (int i = 0; i < 5; i++)
                {
                    var colGo = new GameObject("Col_" + i, typeof(RectTransform), typeof(Text));
                    colGo.transform.SetParent(rect, false);
                    var colRect = colGo.GetComponent<RectTransform>();
                    colRect.anchorMin = new Vector2(0f, 0f);
                    colRect.anchorMax = new Vector2(0f, 1f);
                    colRect.pivot = new Vector2(0f, 0.5f);
                    colRect.anchoredPosition = new Vector2(xStarts[i], 0f);
                    colRect.sizeDelta = new Vector2(widths[i], 0f);

                    var colText = colGo.GetComponent<Text>();
                    colText.fontSize = 12;
                    colText.alignment = TextAnchor.MiddleLeft;
                    colText.raycastTarget = false;
                    colText.horizontalOverflow = HorizontalWrapMode.Overflow;
                    colText.verticalOverflow = VerticalWrapMode.Truncate;

                    _cols[i] = colText;
                }

                // Hidden until RecomputeScores populates and activates it.
                _root.SetActive(false);
            }

            public void SetFont(Font font)
            {
                for (int i = 0; i < 5; i++)
                    if (_cols[i] != null) _cols[i].font = font;
            }

            public void SetActive(bool active)
            {
                // Calls SetActive only when the state actually changes.
                if (_root != null && _root.activeSelf != active) _root.SetActive(active);
            }

            /// <summary>
            /// A null row is ignored, and the view keeps its previous labels. Own and Friendly
            /// share the blue color, Enemy is red, and any other relation is grey.
            /// </summary>
            public void Populate(HudScoreRow row)
            {
                if (row == null) return;

                Color relColor;
                switch (row.Relation)
                {
                    case HudScoreRelation.Own: relColor = new Color(120f / 255f, 170f / 255f, 255f / 255f, 1f); break;
                    case HudScoreRelation.Friendly: relColor = new Color(120f / 255f, 170f / 255f, 255f / 255f, 1f); break;
                    case HudScoreRelation.Enemy: relColor = new Color(255f / 255f, 130f / 255f, 130f / 255f, 1f); break;
                    default: relColor = new Color(180f / 255f, 180f / 255f, 180f / 255f, 1f); break;
                }

                string safeName = row.Name ?? string.Empty;
                // The cut name is also what gets cached, so names that differ only after the 20th
                // character don't cause a rewrite.
                if (safeName.Length > 20) safeName = safeName.Substring(0, 20);

                // On first use every column is written, whatever the cached starting values are.
                bool first = !_hasContent;
                _hasContent = true;

                if (first || _cachedRelation != row.Relation)
                {
                    _cachedRelation = row.Relation;
                    for (int i = 0; i < 5; i++) _cols[i].color = relColor;
                }
                if (first || _cachedName != safeName)
                {
                    _cachedName = safeName;
                    _cols[0].text = safeName;
                }
                if (first || _cachedTeam != row.Team)
                {
                    _cachedTeam = row.Team;
                    // Example: team 2 displays as "T2".
                    _cols[1].text = "T" + row.Team;
                }
                // Lifted nullable comparison: null against null counts as unchanged, and null
                // against a number counts as changed.
                if (first || _cachedKills != row.Kills)
                {
                    _cachedKills = row.Kills;
                    _cols[2].text = row.Kills.HasValue ? row.Kills.Value.ToString() : "—";
                }
                if (first || _cachedLosses != row.Losses)
                {
                    _cachedLosses = row.Losses;
                    _cols[3].text = row.Losses.HasValue ? row.Losses.Value.ToString() : "—";
                }
                if (first || _cachedCredits != row.Credits)
                {
                    _cachedCredits = row.Credits;
                    _cols[4].text = row.Credits.HasValue ? row.Credits.Value.ToString() : "—";
                }
            }
        }
    }
}
