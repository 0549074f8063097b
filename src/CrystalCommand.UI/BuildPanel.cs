/*
 * Builds a right-anchored, scrollable uGUI sidebar of build cards in code and re-syncs it from the
 * bound build-menu and economy views on every Update through Refresh. Refresh runs a fixed
 * pipeline: create the hierarchy once, follow safe-area and scale changes, follow locale changes,
 * snapshot the views, sort the entries, rebuild cards only when the ordered ID list differs, then
 * push per-card visual state. Cards report clicks and hovers back through callbacks that forward
 * to the build-request delegate or the shared tooltip. Exceptions from the views, the icon
 * resolver and the request delegate are caught and logged once per type. After Dispose, Refresh
 * and the visibility setters do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    // Build catalog sidebar. Pure render + intent: clicking a card only
    // requests world placement via the delegate passed to Bind.
    public sealed class BuildPanel : MonoBehaviour
    {
        /// <summary>
        /// Source of build entries; it is read only inside SnapshotViews, under a try block.
        /// </summary>
        private IHudBuildMenuView _view;
        private IHudEconomyView _economy;
        private Action<string> _requestBuild;
        private Func<string, string, Sprite> _resolveIcon;
        private Font _labelFont;
        private Font _bodyFont;
        private string _placementActiveId;
        /// <summary>
        /// Defaults to the platform's mobile flag. Touch layout suppresses hover tooltips and feeds
        /// the compact-size decision.
        /// </summary>
        private bool _touchLayout = Application.isMobilePlatform;
        /// <summary>
        /// Pixels reserved above the panel; UpdatePanelLayout applies this as the negative top
        /// offset.
        /// </summary>
        private float _topInset = 34f;
        private bool _visible = true;
        /// <summary>
        /// Holds the previous SetVisible value so that only a hidden-to-visible transition scrolls
        /// the list back to the top.
        /// </summary>
        private bool _wasVisible = true;
        private bool _sidebarCollapsed;
        /// <summary>
        /// Set once by Dispose. After that, Refresh, SetVisible, SetSidebarCollapsed and
        /// EnsureHierarchy return immediately.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Filtered copy of the view's entries, taken on each Refresh, so sorting and rendering
        /// never touch the live view.
        /// </summary>
        private readonly List<BuildEntrySnapshot> _rawBuildEntries = new List<BuildEntrySnapshot>();
        /// <summary>
        /// Exception types already logged. Refresh runs every frame, so without this set a
        /// persistent failure would log on every frame.
        /// </summary>
        private readonly HashSet<Type> _loggedExceptionTypes = new HashSet<Type>();

        /// <summary>
        /// Value copy of the economy view. The default value means unavailable, with all figures
        /// zero.
        /// </summary>
        private struct EconomySnapshot : IHudEconomyView
        {
            public bool IsAvailable { get; set; }
            public double Credits { get; set; }
            public double MaxStorage { get; set; }
            public double EnergyProduced { get; set; }
            public double EnergyConsumed { get; set; }
        }

        /// <summary>
        /// Value copy of one build entry, detached from the view that supplied it.
        /// </summary>
        private struct BuildEntrySnapshot : IHudBuildEntry
        {
            public string DefinitionId { get; set; }
            public string DisplayName { get; set; }
            public double Cost { get; set; }
            public BuildAvailabilityState State { get; set; }
            public double BuildTime { get; set; }
            public double Power { get; set; }
        }

        private EconomySnapshot _economySnapshot;
        /// <summary>
        /// True only after a successful snapshot of an available view whose entry list was
        /// non-null.
        /// </summary>
        private bool _buildMenuAvailable;

        private bool _ownsCanvas;
        private Canvas _canvas;
        private RectTransform _safeAreaRect;
        private RectTransform _panelRoot;
        private Text _titleText;
        private Text _unavailableText;
        private ScrollRect _scrollRect;
        private RectTransform _contentRect;
        private Text _tooltipText;
        private GameObject _tooltipContainer;
        /// <summary>
        /// Safe area, screen size and scale factor as last applied; UpdateSafeArea compares against
        /// these to skip frames where nothing changed.
        /// </summary>
        private Rect _lastSafeArea;
        private int _lastScreenWidth;
        private int _lastScreenHeight;
        private float _lastScaleFactor;
        /// <summary>
        /// Locale that the panel texts were last localized for; it is also passed to each card.
        /// </summary>
        private UiLocale _lastLocale;

        /// <summary>
        /// _sortedEntries, _cardItems and _cachedEntryIds line up by index: card i shows entry i
        /// and was built for ID i.
        /// </summary>
        private readonly List<BuildEntrySnapshot> _sortedEntries = new List<BuildEntrySnapshot>();
        private readonly List<HudBuildCardItem> _cardItems = new List<HudBuildCardItem>();
        /// <summary>
        /// ID order the current cards were built for. Clearing it forces a rebuild on the next
        /// Refresh whenever entries exist.
        /// </summary>
        private readonly List<string> _cachedEntryIds = new List<string>();

        /// <summary>
        /// Logs only the first exception of each concrete type for this panel's lifetime. A null
        /// exception is ignored.
        /// </summary>
        private void LogExceptionOnce(Exception ex)
        {
            if (ex != null && _loggedExceptionTypes.Add(ex.GetType()))
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Replaces both the view and the delegate, then refreshes at once instead of waiting for
        /// the next Update.
        /// </summary>
        public void Bind(IHudBuildMenuView view, Action<string> requestBuild)
        {
            _view = view;
            _requestBuild = requestBuild;
            Refresh();
        }

        /// <summary>
        /// Takes effect on the next Refresh, when SnapshotViews copies its values.
        /// </summary>
        public void SetEconomyView(IHudEconomyView economy)
        {
            _economy = economy;
        }

        /// <summary>
        /// Each existing card is notified through InvalidateIcon. Actual resolution happens later,
        /// in UpdateCardVisualStates.
        /// </summary>
        public void SetIconResolver(Func<string, string, Sprite> resolveIcon)
        {
            _resolveIcon = resolveIcon;
            for (int i = 0; i < _cardItems.Count; i++)
            {
                _cardItems[i].InvalidateIcon();
            }
        }

        public void SetFonts(Font labelFont, Font bodyFont)
        {
            _labelFont = labelFont;
            _bodyFont = bodyFont;
            ApplyFonts();
        }

        /// <summary>
        /// Does nothing when the value is unchanged. Card height depends on compactness, which
        /// depends on touch layout. The cached IDs are therefore cleared to force RebuildCards on
        /// the next Refresh. The panel width is recomputed right away if the hierarchy exists.
        /// </summary>
        public void SetTouchLayout(bool touch)
        {
            if (_touchLayout == touch)
            {
                return;
            }
            _touchLayout = touch;
            if (_touchLayout)
            {
                HideTooltip();
            }
            _cachedEntryIds.Clear();
            if (_panelRoot != null)
            {
                UpdatePanelLayout();
            }
        }

        /// <summary>
        /// Null or empty clears the highlight. The ID is matched ordinally against each card's
        /// DefinitionId.
        /// </summary>
        public void SetPlacementActive(string definitionIdOrNull)
        {
            _placementActiveId = definitionIdOrNull;
            UpdateCardVisualStates();
        }

        /// <summary>
        /// Applied immediately when the panel exists; otherwise EnsureHierarchy picks it up when it
        /// calls UpdatePanelLayout.
        /// </summary>
        public void SetTopInset(float pixels)
        {
            _topInset = pixels;
            if (_panelRoot != null)
            {
                UpdatePanelLayout();
            }
        }

        /// <summary>
        /// The panel shows only when it is visible and not collapsed. Collapsing leaves _visible
        /// untouched, so expanding again restores the earlier visibility.
        /// </summary>
        public void SetSidebarCollapsed(bool collapsed)
        {
            if (_disposed)
            {
                return;
            }
            _sidebarCollapsed = collapsed;
            if (collapsed)
            {
                HideTooltip();
            }
            if (_panelRoot != null)
            {
                _panelRoot.gameObject.SetActive(_visible && !_sidebarCollapsed);
            }
        }

        /// <summary>
        /// The scroll resets to the top only on a hidden-to-visible change, e.g. SetVisible(false)
        /// followed by SetVisible(true). Repeated SetVisible(true) calls keep the scroll position.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_disposed)
            {
                return;
            }
            bool wasHidden = !_wasVisible;
            _visible = visible;
            _wasVisible = visible;
            if (!visible)
            {
                HideTooltip();
            }
            if (_panelRoot != null)
            {
                _panelRoot.gameObject.SetActive(visible && !_sidebarCollapsed);
            }
            if (visible && wasHidden && _scrollRect != null)
            {
                _scrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Order matters here. The hierarchy must exist before the safe area is applied. The locale
        /// must be current before the unavailable message is localized. The snapshot must come
        /// before sorting.
        /// </summary>
        public void Refresh()
        {
            if (_disposed)
            {
                return;
            }
            EnsureHierarchy();
            UpdateSafeArea();
            UpdateLocale();
            SnapshotViews();

            // The menu is unavailable when the view is missing, reports not available, returns
            // null entries or threw. In that case the cards are destroyed and the message is shown
            // instead.
            if (!_buildMenuAvailable)
            {
                if (_unavailableText != null)
                {
                    _unavailableText.gameObject.SetActive(true);
                    _unavailableText.text = LocaleAdapter.Get("unavailable", _lastLocale);
                }
                ClearCards();
                return;
            }
            if (_unavailableText != null)
            {
                _unavailableText.gameObject.SetActive(false);
            }

            // Cards are rebuilt only when the ordered ID list changes. Cost, name or state changes
            // that keep the order only update visuals below.
            SortEntries();
            if (EntriesSignatureChanged())
            {
                RebuildCards();
            }
            UpdateCardVisualStates();
        }

        /// <summary>
        /// Returns the panel to its start-of-match state. Cards are recreated from the view on the
        /// next Refresh.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            _placementActiveId = null;
            _cachedEntryIds.Clear();
            ClearCards();
            HideTooltip();
            if (_scrollRect != null)
            {
                _scrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// An available view with an empty entry list still counts as available; it simply yields
        /// no cards. Entries with a null or empty DefinitionId are dropped.
        /// </summary>
        private void SnapshotViews()
        {
            _buildMenuAvailable = false;
            _rawBuildEntries.Clear();
            if (_view != null)
            {
                try
                {
                    if (_view.IsAvailable)
                    {
                        IReadOnlyList<IHudBuildEntry> entries = _view.Entries;
                        if (entries != null)
                        {
                            for (int i = 0; i < entries.Count; i++)
                            {
                                IHudBuildEntry entry = entries[i];
                                if (entry == null || string.IsNullOrEmpty(entry.DefinitionId))
                                {
                                    continue;
                                }
                                _rawBuildEntries.Add(new BuildEntrySnapshot
                                {
                                    DefinitionId = entry.DefinitionId,
                                    DisplayName = entry.DisplayName,
                                    Cost = entry.Cost,
                                    State = entry.State,
                                    BuildTime = entry.BuildTime,
                                    Power = entry.Power
                                });
                            }
                            _buildMenuAvailable = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception discards the partial list and marks the menu unavailable, so a
                    // half-read catalog is never shown.
                    LogExceptionOnce(ex);
                    _buildMenuAvailable = false;
                    _rawBuildEntries.Clear();
                }
            }

            // Economy is a display-only affordability input for card states.
            _economySnapshot = default(EconomySnapshot);
            // Because of the reset above, a missing, unavailable or throwing economy view leaves
            // IsAvailable false. UpdateCardVisualStates turns that into a credits value of -1.
            if (_economy != null)
            {
                try
                {
                    if (_economy.IsAvailable)
                    {
                        _economySnapshot.IsAvailable = true;
                        _economySnapshot.Credits = _economy.Credits;
                        _economySnapshot.MaxStorage = _economy.MaxStorage;
                        _economySnapshot.EnergyProduced = _economy.EnergyProduced;
                        _economySnapshot.EnergyConsumed = _economy.EnergyConsumed;
                    }
                }
                catch (Exception ex)
                {
                    LogExceptionOnce(ex);
                    _economySnapshot = default(EconomySnapshot);
                }
            }
        }

        /// <summary>
        /// Builds the whole panel subtree once; the _safeAreaRect check makes later calls from
        /// Refresh cheap no-ops. The hierarchy is SafeArea &gt; BuildPanelRoot &gt; Title,
        /// ScrollRect (Viewport &gt; Content), TooltipContainer and Unavailable.
        /// </summary>
        private void EnsureHierarchy()
        {
            if (_disposed || _safeAreaRect != null)
            {
                return;
            }
            // The return value records whether the canvas was created here; it is passed to
            // HudCanvasUtil.UpdateScale on later refreshes.
            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);

            GameObject safeAreaObj = new GameObject("SafeArea", typeof(RectTransform));
            safeAreaObj.transform.SetParent(transform, false);
            _safeAreaRect = safeAreaObj.GetComponent<RectTransform>();
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);

            GameObject root = new GameObject("BuildPanelRoot", typeof(RectTransform), typeof(Image), typeof(Outline));
            root.transform.SetParent(_safeAreaRect, false);
            _panelRoot = root.GetComponent<RectTransform>();

            Image bg = root.GetComponent<Image>();
            bg.color = new Color(0.078431375f, 0.08627451f, 0.07058824f, 0.92f);
            // Raycast target, so pointer input over the panel background lands on the panel.
            bg.raycastTarget = true;

            Outline outline = root.GetComponent<Outline>();
            outline.effectColor = new Color(0.27450982f, 0.2901961f, 0.22745098f, 1f);
            outline.effectDistance = new Vector2(1, -1);

            UpdatePanelLayout();

            // Title text
            GameObject titleObj = new GameObject("Title", typeof(RectTransform), typeof(Text));
            titleObj.transform.SetParent(_panelRoot, false);
            RectTransform titleRect = titleObj.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -4f);
            // A negative width in sizeDelta on a stretched anchor leaves 6 units of margin on each
            // side. The title spans y -4 to -24 from the top.
            titleRect.sizeDelta = new Vector2(-12f, 20f);

            _titleText = titleObj.GetComponent<Text>();
            _titleText.fontSize = 13;
            _titleText.fontStyle = FontStyle.Bold;
            _titleText.alignment = TextAnchor.MiddleLeft;
            _titleText.color = new Color(0.91764706f, 0.89411765f, 0.80784315f, 1f);
            _titleText.text = LocaleBindings.Text("build");
            _titleText.raycastTarget = false;

            // Scroll Rect
            GameObject scrollObj = new GameObject("ScrollRect", typeof(RectTransform), typeof(ScrollRect));
            scrollObj.transform.SetParent(_panelRoot, false);
            RectTransform scrollRectTransform = scrollObj.GetComponent<RectTransform>();
            scrollRectTransform.anchorMin = Vector2.zero;
            scrollRectTransform.anchorMax = Vector2.one;
            scrollRectTransform.offsetMin = new Vector2(4f, 6f);
            // The top offset of -26 keeps the list below the title, with 4 units of horizontal
            // margin and 6 units at the bottom.
            scrollRectTransform.offsetMax = new Vector2(-4f, -26f);
            
            _scrollRect = scrollObj.GetComponent<ScrollRect>();
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;
            _scrollRect.scrollSensitivity = HudSidebarLayout.ScrollWheelStep;

            // RectMask2D clips cards scrolled out of view. The clear Image is a raycast target, so
            // drag and wheel input also register over gaps between cards.
            GameObject viewportObj = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            viewportObj.transform.SetParent(scrollObj.transform, false);
            Image vpImg = viewportObj.GetComponent<Image>();
            vpImg.color = Color.clear;
            vpImg.raycastTarget = true;
            RectTransform vpRect = viewportObj.GetComponent<RectTransform>();
            vpRect.anchorMin = Vector2.zero;
            vpRect.anchorMax = Vector2.one;
            vpRect.offsetMin = Vector2.zero;
            vpRect.offsetMax = Vector2.zero;
            _scrollRect.viewport = vpRect;

            // The layout group stacks cards top to bottom and sets their width. ContentSizeFitter
            // grows the content height to fit, which gives the ScrollRect its scroll range.
            GameObject contentObj = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentObj.transform.SetParent(viewportObj.transform, false);
            _contentRect = contentObj.GetComponent<RectTransform>();
            _contentRect.anchorMin = new Vector2(0f, 1f);
            _contentRect.anchorMax = new Vector2(1f, 1f);
            _contentRect.pivot = new Vector2(0.5f, 1f);
            _contentRect.offsetMin = Vector2.zero;
            _contentRect.offsetMax = Vector2.zero;

            VerticalLayoutGroup vlg = contentObj.GetComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = true;
            // The group does not control height, so each card keeps the height it was created
            // with.
            vlg.childControlHeight = false;
            vlg.spacing = 3f;
            vlg.padding = new RectOffset(2, 2, 2, 2);

            ContentSizeFitter csf = contentObj.GetComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scrollRect.content = _contentRect;

            // Manual tooltip container (anchored under header).
            GameObject tooltipCont = new GameObject("TooltipContainer", typeof(RectTransform), typeof(Image));
            tooltipCont.transform.SetParent(_panelRoot, false);
            _tooltipContainer = tooltipCont;

            RectTransform tooltipContRect = tooltipCont.GetComponent<RectTransform>();
            tooltipContRect.anchorMin = new Vector2(0f, 1f);
            tooltipContRect.anchorMax = new Vector2(1f, 1f);
            tooltipContRect.pivot = new Vector2(0.5f, 1f);
            // Placed at y -26, the same line where the scroll area begins, so the tooltip overlays
            // the top cards instead of shifting them.
            tooltipContRect.anchoredPosition = new Vector2(0f, -26f);
            tooltipContRect.sizeDelta = new Vector2(-12f, 32f);

            Image tooltipBg = tooltipCont.GetComponent<Image>();
            tooltipBg.color = new Color(0.05882353f, 0.05882353f, 0.05882353f, 0.95f);
            tooltipBg.raycastTarget = false;

            GameObject tooltipTextObj = new GameObject("TooltipText", typeof(RectTransform), typeof(Text));
            tooltipTextObj.transform.SetParent(tooltipCont.transform, false);
            RectTransform tooltipTextRect = tooltipTextObj.GetComponent<RectTransform>();
            tooltipTextRect.anchorMin = Vector2.zero;
            tooltipTextRect.anchorMax = Vector2.one;
            tooltipTextRect.offsetMin = new Vector2(4f, 2f);
            tooltipTextRect.offsetMax = new Vector2(-4f, -2f);

            _tooltipText = tooltipTextObj.GetComponent<Text>();
            _tooltipText.fontSize = 10;
            _tooltipText.alignment = TextAnchor.MiddleLeft;
            _tooltipText.color = new Color(0.91764706f, 0.89411765f, 0.80784315f, 1f);
            _tooltipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _tooltipText.raycastTarget = false;

            // Starts hidden; OnCardHoverEnter shows it.
            _tooltipContainer.SetActive(false);

            // Unavailable state text
            GameObject unavailObj = new GameObject("Unavailable", typeof(RectTransform), typeof(Text));
            unavailObj.transform.SetParent(_panelRoot, false);
            RectTransform unavailRect = unavailObj.GetComponent<RectTransform>();
            unavailRect.anchorMin = Vector2.zero;
            unavailRect.anchorMax = Vector2.one;
            unavailRect.offsetMin = new Vector2(8f, 8f);
            // Stretched over the panel with a 40-unit top margin, so the message stays clear of
            // the header.
            unavailRect.offsetMax = new Vector2(-8f, -40f);

            _unavailableText = unavailObj.GetComponent<Text>();
            _unavailableText.fontSize = 12;
            _unavailableText.alignment = TextAnchor.MiddleCenter;
            _unavailableText.color = new Color(0.47058824f, 0.47058824f, 0.47058824f, 1f);
            _unavailableText.raycastTarget = false;
            _unavailableText.gameObject.SetActive(false);

            ApplyFonts();
            // Visibility is taken from the current flags, since SetVisible or SetSidebarCollapsed
            // may have run before the hierarchy existed.
            _panelRoot.gameObject.SetActive(_visible && !_sidebarCollapsed);
        }

        /// <summary>
        /// Pins the panel to the right edge of the safe area, stretched vertically from 8 units
        /// above the bottom to _topInset below the top. Width comes from the compact-or-normal
        /// decision on the safe-area width in canvas units. For example, a 1920-pixel safe area at
        /// scale factor 2 is judged as 960 wide.
        /// </summary>
        private void UpdatePanelLayout()
        {
            if (_panelRoot == null)
            {
                return;
            }
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            // A zero, negative, NaN or infinite scale factor falls back to 1, keeping the division
            // finite.
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
            {
                scale = 1f;
            }
            float safeLogicalWidth = Screen.safeArea.width / scale;
            float panelWidth = HudSidebarLayout.SidebarWidth(HudSidebarLayout.IsCompact(_touchLayout, safeLogicalWidth));
            _panelRoot.anchorMin = new Vector2(1f, 0f);
            _panelRoot.anchorMax = new Vector2(1f, 1f);
            _panelRoot.pivot = new Vector2(1f, 1f);
            _panelRoot.sizeDelta = new Vector2(panelWidth, 0f);
            _panelRoot.offsetMin = new Vector2(-panelWidth, 8f);
            _panelRoot.offsetMax = new Vector2(0f, -_topInset);
        }

        /// <summary>
        /// Skips work unless the safe area, screen size or scale factor changed since the last
        /// apply. The cached values start at their defaults, so the first call normally applies.
        /// </summary>
        private void UpdateSafeArea()
        {
            if (_safeAreaRect == null)
            {
                return;
            }
            // The canvas scale is updated first, so the comparison below sees this frame's factor.
            HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            if (Screen.safeArea != _lastSafeArea ||
                Screen.width != _lastScreenWidth ||
                Screen.height != _lastScreenHeight ||
                !Mathf.Approximately(scale, _lastScaleFactor))
            {
                _lastSafeArea = Screen.safeArea;
                _lastScreenWidth = Screen.width;
                _lastScreenHeight = Screen.height;
                _lastScaleFactor = scale;
                HudSidebarLayout.ApplySafeArea(_safeAreaRect);
                UpdatePanelLayout();
            }
        }

        /// <summary>
        /// The title and a visible unavailable message are relocalized only when the locale
        /// changes. A hidden unavailable message gets its text when Refresh shows it.
        /// </summary>
        private void UpdateLocale()
        {
            UiLocale current = LocaleAdapter.CurrentLocale;
            if (current != _lastLocale)
            {
                _lastLocale = current;
                if (_titleText != null)
                {
                    _titleText.text = LocaleBindings.Text("build", current);
                }
                if (_unavailableText != null && _unavailableText.gameObject.activeSelf)
                {
                    _unavailableText.text = LocaleAdapter.Get("unavailable", current);
                }
            }
        }

        /// <summary>
        /// Missing custom fonts fall back to the engine's built-in LegacyRuntime.ttf. The result is
        /// applied to the panel texts and to every existing card.
        /// </summary>
        private void ApplyFonts()
        {
            Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font title = _labelFont != null ? _labelFont : builtin;
            Font body = _bodyFont != null ? _bodyFont : builtin;

            if (_titleText != null)
            {
                _titleText.font = title;
            }
            if (_unavailableText != null)
            {
                _unavailableText.font = body;
            }
            if (_tooltipText != null)
            {
                _tooltipText.font = body;
            }
            for (int i = 0; i < _cardItems.Count; i++)
            {
                _cardItems[i].ApplyFonts(title, body);
            }
        }

        // --- Cards ---

        private void SortEntries()
        {
            // Sorts a fresh copy by ascending cost and breaks ties by ordinal DefinitionId, so the
            // order is deterministic. For example, (b,500), (z,300), (a,500) becomes z, a, b. A
            // NaN cost sorts before all others.
            _sortedEntries.Clear();
            for (int i = 0; i < _rawBuildEntries.Count; i++)
            {
                _sortedEntries.Add(_rawBuildEntries[i]);
            }
            _sortedEntries.Sort(delegate(BuildEntrySnapshot a, BuildEntrySnapshot b)
            {
                int costCompare = a.Cost.CompareTo(b.Cost);
                if (costCompare != 0)
                {
                    return costCompare;
                }
                return string.CompareOrdinal(a.DefinitionId, b.DefinitionId);
            });
        }

        /// <summary>
        /// Compares IDs position by position, ordinally, against the IDs the cards were built for;
        /// any count change or reordering returns true. Two empty lists compare equal, so no
        /// rebuild happens.
        /// </summary>
        private bool EntriesSignatureChanged()
        {
            if (_sortedEntries.Count != _cachedEntryIds.Count)
            {
                return true;
            }
            for (int i = 0; i < _sortedEntries.Count; i++)
            {
                if (!string.Equals(_sortedEntries[i].DefinitionId, _cachedEntryIds[i], StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hides the tooltip first because it may describe a card that is about to be destroyed.
        /// Clearing the IDs lets the next non-empty entry list trigger a rebuild.
        /// </summary>
        private void ClearCards()
        {
            HideTooltip();
            _cachedEntryIds.Clear();
            for (int i = 0; i < _cardItems.Count; i++)
            {
                if (_cardItems[i].root != null)
                {
                    HudCanvasUtil.DestroyOwned(_cardItems[i].root);
                }
            }
            _cardItems.Clear();
        }

        /// <summary>
        /// Card height is fixed at creation, using the same compact test as the panel width, so a
        /// compactness change reaches the cards only through a rebuild. Each card receives three
        /// callbacks that route clicks and hovers back to this panel.
        /// </summary>
        private void RebuildCards()
        {
            ClearCards();
            _cachedEntryIds.Clear();

            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
            {
                scale = 1f;
            }
            float safeLogicalWidth = Screen.safeArea.width / scale;
            bool compact = HudSidebarLayout.IsCompact(_touchLayout, safeLogicalWidth);
            float cardHeight = HudSidebarLayout.CardHeight(compact);

            Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font title = _labelFont != null ? _labelFont : builtin;
            Font body = _bodyFont != null ? _bodyFont : builtin;

            for (int i = 0; i < _sortedEntries.Count; i++)
            {
                BuildEntrySnapshot entry = _sortedEntries[i];
                // Recorded in card order, which keeps the index alignment that
                // EntriesSignatureChanged and UpdateCardVisualStates rely on.
                _cachedEntryIds.Add(entry.DefinitionId);
                HudBuildCardItem item = HudBuildCardItem.Create(
                    _contentRect,
                    entry.DefinitionId,
                    cardHeight,
                    title,
                    body,
                    OnCardClicked,
                    OnCardHoverEnter,
                    OnCardHoverExit);
                _cardItems.Add(item);
            }
        }

        /// <summary>
        /// Runs on every Refresh after any rebuild, pairing entry i with card i. The loop stops at
        /// the shorter of the two lists.
        /// </summary>
        private void UpdateCardVisualStates()
        {
            // -1 is passed as credits when no economy data is available.
            float credits = _economySnapshot.IsAvailable ? (float)_economySnapshot.Credits : -1f;

            for (int i = 0; i < _sortedEntries.Count && i < _cardItems.Count; i++)
            {
                BuildEntrySnapshot entry = _sortedEntries[i];
                HudBuildCardItem item = _cardItems[i];

                bool placing = !string.IsNullOrEmpty(_placementActiveId) &&
                               string.Equals(_placementActiveId, entry.DefinitionId, StringComparison.Ordinal);

                Sprite icon = null;
                // The resolver runs whenever a card is not marked resolved, so a resolver that
                // returns null is asked again on the next refresh. The one-second wait on unscaled
                // time applies only to a card marked resolved whose cached sprite has since become
                // null.
                if (!item.iconResolved || (item.cachedSprite == null && Time.unscaledTime - item.lastIconResolveTime >= 1f))
                {
                    // Stamped before the call, so the time updates even when no resolver is set or
                    // the call throws.
                    item.lastIconResolveTime = Time.unscaledTime;
                    if (_resolveIcon != null)
                    {
                        try
                        {
                            // Only a non-null sprite marks the card resolved. On an exception, the
                            // previously cached sprite stays.
                            item.cachedSprite = _resolveIcon("building", entry.DefinitionId);
                            item.iconResolved = item.cachedSprite != null;
                        }
                        catch (Exception ex)
                        {
                            LogExceptionOnce(ex);
                        }
                    }
                }
                icon = item.cachedSprite;
                string fallback = HudIconFallback.Building(entry.DefinitionId);
                string prerequisite = HudPrerequisiteText.ForBuilding(entry.DefinitionId);
                item.UpdateVisuals(entry, placing, icon, fallback, prerequisite, credits, _lastLocale);
            }
        }

        /// <summary>
        /// Exceptions from the build-request delegate are logged once per type and swallowed, so
        /// they do not propagate out of the card's click callback.
        /// </summary>
        private void OnCardClicked(string defId)
        {
            try
            {
                if (_requestBuild != null)
                {
                    _requestBuild(defId);
                }
            }
            catch (Exception ex)
            {
                LogExceptionOnce(ex);
            }
        }

        /// <summary>
        /// Hover tooltips are ignored in touch layout. An empty tip leaves the tooltip as it was.
        /// </summary>
        private void OnCardHoverEnter(string tip)
        {
            if (_touchLayout)
            {
                return;
            }
            if (_tooltipContainer != null && _tooltipText != null && !string.IsNullOrEmpty(tip))
            {
                _tooltipText.text = tip;
                // Moving it to the last sibling draws the tooltip above the scroll list, because
                // uGUI renders children in sibling order.
                _tooltipContainer.transform.SetAsLastSibling();
                _tooltipContainer.SetActive(true);
            }
        }

        private void OnCardHoverExit()
        {
            HideTooltip();
        }

        private void HideTooltip()
        {
            if (_tooltipContainer != null)
            {
                _tooltipContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Builds the hierarchy as soon as the component wakes, ahead of the first Update.
        /// </summary>
        private void Awake()
        {
            EnsureHierarchy();
        }

        /// <summary>
        /// Refreshing every frame keeps the cards in step with the views; Dispose disables the
        /// component to stop this.
        /// </summary>
        private void Update()
        {
            Refresh();
        }

        /// <summary>
        /// Repeated calls do nothing. _disposed is set first, so later Refresh, SetVisible,
        /// SetSidebarCollapsed and EnsureHierarchy calls short-circuit. Cards are destroyed through
        /// ResetMatchLifecycle, then the safe-area subtree that holds the whole panel is destroyed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            enabled = false;
            ResetMatchLifecycle();
            _view = null;
            _economy = null;
            _requestBuild = null;
            _resolveIcon = null;
            if (_safeAreaRect != null)
            {
                HudCanvasUtil.DestroyOwned(_safeAreaRect.gameObject);
                _safeAreaRect = null;
                _panelRoot = null;
            }
        }

        /// <summary>
        /// Destroying the component runs the same teardown; an earlier explicit Dispose makes this
        /// call a no-op.
        /// </summary>
        private void OnDestroy()
        {
            Dispose();
        }
    }
}
