/*
 * Builds and runs a right-edge production sidebar in Unity UI: a row of four tab buttons, a
 * sell/repair row for the selected building, a scrolling list of build cards and a scrolling
 * production queue, plus a collapse handle. The whole hierarchy is created in code on first use.
 * Every frame Update calls Refresh, which copies the bound views into local snapshot structs and
 * redraws only what changed. Cached keys decide when cards and queue rows are destroyed and
 * rebuilt. Clicks go back out through the bound delegates, and any exception they or the views
 * throw is logged once per exception type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CrystalCommand.Core;
using CrystalCommand.Definitions;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Right-anchored production sidebar with four tabs. The tabs occupy the top of one persistent
    /// panel; only the selected tab's build items and queue are shown in the area below. Queue,
    /// train, selected building and economy state are owned by the bound views; this panel only
    /// projects snapshots of them into the tab visuals.
    /// </summary>
    public sealed class ProductionPanel : MonoBehaviour
    {
        /// <summary>
        /// Starts in touch layout on mobile platforms. SetTouchLayout can switch it later and then
        /// clears the caches that depend on it.
        /// </summary>
        private bool _touchLayout = Application.isMobilePlatform;
        /// <summary>
        /// Distance from the panel top down to the unit area. UpdateActionsRow recomputes it on
        /// every Refresh as the tab bar height plus 6, adding the action row height when a building
        /// is selected.
        /// </summary>
        private float _contentTopInset = 34f; // tab bar height + action row height if present
        private bool _visible = true;
        private bool _disposed;

        private IHudProductionView _queuesView;
        private IHudTrainMenuView _trainView;
        private Action<string> _requestTrain;
        private Action<int> _requestCancel;
        private Action<int, string> _requestCancelExact;
        private Func<HudSelectedBuildingView> _selectedOwnBuilding;
        private Action<EntityKey> _sellAction;
        private Action<EntityKey> _repairAction;
        private IHudEconomyView _economyView;
        private Func<string, string, Sprite> _resolveIcon;
        private Font _labelFont;
        private Font _bodyFont;
        private Action<HudSidebarTab> _onTabChanged;
        private Action<bool> _onSidebarCollapsed;
        private bool _sidebarCollapsed;
        private RectTransform _sidebarHandle;
        private Text _sidebarHandleText;
        private HudSidebarTab _activeTab = HudSidebarTab.Build;

        /// <summary>
        /// True when HudCanvasUtil.EnsureCanvas reports that the panel owns its canvas.
        /// UpdateSafeArea passes it to HudCanvasUtil.UpdateScale.
        /// </summary>
        private bool _ownsCanvas;
        /// <summary>
        /// Building id from the last NotifySelectedBuilding call. A tab switch happens only when
        /// this id changes, so a building that stays selected does not force its tab back each
        /// frame.
        /// </summary>
        private long _lastNotifiedBuildingId;
        /// <summary>
        /// Touch sell confirmation state: the building armed by the first tap and the unscaled time
        /// when that arming runs out. The default key and 0 mean nothing is armed.
        /// </summary>
        private EntityKey _sellArmedKey;
        private float _sellArmedUntil;

        // Ownership-checked internal refs
        private Canvas _canvas;
        private RectTransform _safeAreaRect;
        private RectTransform _panelRoot; // anchored right, full safe height
        private RectTransform _tabBarRect;
        private RectTransform _actionsRowRect;
        private readonly Button[] _tabButtons = new Button[4];
        private readonly Image[] _tabBackgrounds = new Image[4];
        private readonly Text[] _tabLabels = new Text[4];
        private readonly GameObject[] _tabUnderlines = new GameObject[4];
        private Button _sellButton;
        private Text _sellButtonText;
        private Image _sellButtonBg;
        private Button _repairButton;
        private Text _repairButtonText;
        private Image _repairButtonBg;
        private Text _tooltipText;
        private GameObject _tooltipContainer;
        private RectTransform _unitContentArea;
        private ScrollRect _trainScrollRect;
        private RectTransform _trainContentRect;
        private Text _lowPowerText;
        private Text _queueTitleText;
        private ScrollRect _queueScrollRect;
        private RectTransform _queueContentRect;

        // Safe-area / layout caches
        private Rect _lastSafeArea;
        private int _lastScreenWidth;
        private int _lastScreenHeight;
        private float _lastScaleFactor;
        private UiLocale _lastLocale;
        private float _lastUnitAreaHeight = -1f;
        private int _lastLayoutRowCount = -1;
        private bool _lastLayoutLowPower;
        private bool _lastLayoutTouch;

        // Actions cache
        private EntityKey _lastActionsKey;
        /// <summary>
        /// -1 marks the floored refund and repair cost as not yet seen. The first comparison in
        /// UpdateActionsRow then always differs.
        /// </summary>
        private long _lastRefundFloor = -1L;
        private long _lastRepairCostFloor = -1L;
        private bool _lastIsRepairing;
        private bool _lastCanRepair;
        private bool _lastCanSell;
        private bool _lastSellArmed;
        private UiLocale _lastActionsLocale;
        private bool _actionsStateCached;

        // Build card cache
        private readonly List<HudBuildCardItem> _unitCardItems = new List<HudBuildCardItem>();
        /// <summary>
        /// Producible unit ids for the active tab, refilled on every unit-list update.
        /// _lastUnitCanProduce holds the list the current cards were built from, and the two are
        /// compared in order with ordinal string comparison.
        /// </summary>
        private readonly List<string> _currentCanProduce = new List<string>();
        private readonly List<string> _lastUnitCanProduce = new List<string>();
        /// <summary>
        /// -1 matches no tab, so the next UpdateUnitProductionList has to rebuild the cards.
        /// ClearUnitCards, SetTouchLayout and ResetMatchLifecycle all reset it to this value.
        /// </summary>
        private HudSidebarTab _lastUnitTab = (HudSidebarTab)(-1);

        // Queue row cache
        private readonly List<HudQueueRowItem> _queueRowItems = new List<HudQueueRowItem>();
        private readonly List<string> _cachedQueueUnitIds = new List<string>();
        /// <summary>
        /// Building id the queue rows were built for, with -1 meaning none. Any real id, including
        /// 0 for "no queue", differs from it and causes a rebuild.
        /// </summary>
        private long _lastQueueBuildingId = -1L;

        // Per-refresh view snapshots
        private EconomySnapshot _economySnapshot;
        /// <summary>
        /// Per-frame copies of the queue and train views, filled by SnapshotViews. The flags and
        /// building ids next to them stay false and 0 whenever a view is missing, unavailable or
        /// throwing.
        /// </summary>
        private readonly List<ProductionItemSnapshot> _queueSnapshots = new List<ProductionItemSnapshot>();
        private bool _queuesAvailable;
        private long _queuesActiveBuildingId;
        private readonly List<TrainEntrySnapshot> _trainSnapshots = new List<TrainEntrySnapshot>();
        private bool _trainAvailable;
        private long _trainActiveBuildingId;
        private HudSelectedBuildingView _selectedBuildingSnapshot;
        /// <summary>
        /// Exception types already logged. The set is never cleared, so each type is logged at most
        /// once for the life of this component.
        /// </summary>
        private readonly HashSet<Type> _loggedExceptionTypes = new HashSet<Type>();

        /// <summary>
        /// Logs the first exception of each type through Debug.LogException. Later exceptions of
        /// the same type are dropped, which keeps a view that throws every frame from filling the
        /// log.
        /// </summary>
        private void LogExceptionOnce(Exception ex)
        {
            if (ex != null && _loggedExceptionTypes.Add(ex.GetType()))
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>Currently active tab.</summary>
        public HudSidebarTab ActiveTab => _activeTab;

        public bool SidebarCollapsed => _sidebarCollapsed;

        public float ContentTopInset => _contentTopInset;

        /// <summary>
        /// Tab bar height from HudSidebarLayout. It depends only on the touch flag.
        /// </summary>
        private float TabHeight => HudSidebarLayout.TabBarHeightFor(_touchLayout);

        /// <summary>Binds the queue and train views with an index-only cancel delegate.</summary>
        public void Bind(IHudProductionView queues, IHudTrainMenuView train, Action<string> requestTrain, Action<int> requestCancel)
        {
            // Index-only cancel: this clears the exact-identity delegate, so OnCancelClicked falls
            // through to _requestCancel. The Refresh at the end builds the hierarchy if needed and
            // shows the new bindings at once.
            _queuesView = queues;
            _trainView = train;
            _requestTrain = requestTrain;
            _requestCancel = requestCancel;
            _requestCancelExact = null;
            Refresh();
        }

        /// <summary>Binds queue/train with an exact-identity cancel delegate.</summary>
        public void Bind(IHudProductionView queues, IHudTrainMenuView train, Action<string> requestTrain, Action<int, string> requestCancelExact)
        {
            // Exact-identity cancel: this clears the index-only delegate, so only one cancel path
            // is ever bound. OnCancelClicked passes the one-based index and unit id to it.
            _queuesView = queues;
            _trainView = train;
            _requestTrain = requestTrain;
            _requestCancelExact = requestCancelExact;
            _requestCancel = null;
            Refresh();
        }

        /// <summary>Wires the selected-building sell/repair actions and the selected-building lookup.</summary>
        public void BindBuildingActions(Func<HudSelectedBuildingView> selectedOwnBuilding, Action<EntityKey> sell, Action<EntityKey> repair)
        {
            // The selected-building lookup is called once per Refresh by SnapshotViews. It is also
            // called again fresh on each sell or repair click and on each tooltip hover, so those
            // act on the building selected at that moment.
            _selectedOwnBuilding = selectedOwnBuilding;
            _sellAction = sell;
            _repairAction = repair;
            Refresh();
        }

        /// <summary>Attaches the credits/power economy readout.</summary>
        public void SetEconomyView(IHudEconomyView economy)
        {
            // No Refresh here. The view is first read by SnapshotViews on the next Refresh, which
            // Update runs every frame.
            _economyView = economy;
        }

        /// <summary>Attaches the icon resolver and invalidates the cached card icons.</summary>
        public void SetIconResolver(Func<string, string, Sprite> resolveIcon)
        {
            _resolveIcon = resolveIcon;
            // Existing cards drop their cached sprites. UpdateUnitCardVisualStates then asks the
            // new resolver for them on its next pass.
            for (int i = 0; i < _unitCardItems.Count; i++)
            {
                _unitCardItems[i].InvalidateIcon();
            }
        }

        /// <summary>Applies theme fonts.</summary>
        public void SetFonts(Font labelFont, Font bodyFont)
        {
            // A null font falls back to the built-in legacy font inside ApplyFonts. Cards and
            // queue rows made later get the same fonts in RebuildUnitCards and RebuildQueueRows.
            _labelFont = labelFont;
            _bodyFont = bodyFont;
            ApplyFonts();
        }

        /// <summary>Applies touch vs pointer layout metrics.</summary>
        public void SetTouchLayout(bool touch)
        {
            // ShowTooltip does nothing in touch layout, so a tooltip left open from pointer mode
            // is hidden when switching to touch.
            if (_touchLayout != touch)
            {
                _touchLayout = touch;
                if (_touchLayout)
                {
                    HideTooltip();
                }
                // The sentinels force the cards and queue rows to be rebuilt with the new row
                // heights. The cleared actions cache makes the sell/repair row redraw with the new
                // row height and arming rules.
                _lastUnitTab = (HudSidebarTab)(-1);
                _lastQueueBuildingId = -1L;
                _actionsStateCached = false;
                if (_panelRoot != null)
                {
                    UpdatePanelLayout();
                }
            }
        }

        /// <summary>Registers a callback invoked when the active tab changes.</summary>
        public void SetTabChangedHandler(Action<HudSidebarTab> onTabChanged)
        {
            _onTabChanged = onTabChanged;
        }

        /// <summary>Registers callback for arrow-handle collapse/expand toggle commands.</summary>
        public void SetSidebarCollapsedHandler(Action<bool> onCollapsed)
        {
            _onSidebarCollapsed = onCollapsed;
        }

        /// <summary>
        /// Hides or shows the panel body while the handle stays visible. The handle moves to the
        /// screen edge when collapsed and to the panel's left edge when expanded. Setting the value
        /// it already has does nothing, and the handler is only called on a real change.
        /// </summary>
        public void SetSidebarCollapsed(bool collapsed)
        {
            if (_disposed || _sidebarCollapsed == collapsed)
            {
                return;
            }

            // Layout goes before visibility so the handle is already in its new position when it
            // is shown. The handler runs last, inside a try so that a throwing listener cannot
            // stop the UI change.
            _sidebarCollapsed = collapsed;
            HideTooltip();
            UpdatePanelLayout();
            ApplySidebarVisibility();
            try { _onSidebarCollapsed?.Invoke(collapsed); } catch (Exception ex) { LogExceptionOnce(ex); }
        }

        /// <summary>
        /// The panel body needs both _visible and the expanded state. The handle depends only on
        /// _visible, so a collapsed sidebar can still be reopened. The arrow shows the direction
        /// the next click will move the panel.
        /// </summary>
        private void ApplySidebarVisibility()
        {
            if (_panelRoot != null)
            {
                _panelRoot.gameObject.SetActive(_visible && !_sidebarCollapsed);
            }
            if (_sidebarHandle != null)
            {
                _sidebarHandle.gameObject.SetActive(_visible);
            }
            if (_sidebarHandleText != null)
            {
                _sidebarHandleText.text = _sidebarCollapsed ? "<" : ">";
            }
        }

        /// <summary>Sets the active tab explicitly (idempotent no-op if already active).</summary>
        public void SelectTab(HudSidebarTab tab)
        {
            // Disposed panels ignore the call. Choosing the tab that is already active does
            // nothing, so neither the handler nor Refresh runs.
            if (_disposed)
            {
                return;
            }
            if (_activeTab != tab)
            {
                _activeTab = tab;
                HideTooltip();
                if (_trainScrollRect != null)
                {
                    // A normalized position of 1 is the top, so each new tab opens with its card
                    // list scrolled up.
                    _trainScrollRect.verticalNormalizedPosition = 1f;
                }
                UpdateTabVisuals();
                UpdateVisibilityForActiveTab();
                // The handler is called before Refresh, so a listener sees the new tab before its
                // contents are redrawn. An exception from it is logged and the Refresh still runs.
                try { _onTabChanged?.Invoke(tab); } catch (Exception ex) { LogExceptionOnce(ex); }
                Refresh();
            }
        }

        /// <summary>Switches to the tab matching a selected owned producer.</summary>
        public void NotifySelectedBuilding(string definitionIdOrNull, long buildingIdOrZero)
        {
            // Acts only when the building id changes. A change to 0 or to an id with no definition
            // is stored but leaves the tab alone. So does a producer that HudProductionTabs cannot
            // map to a tab.
            if (buildingIdOrZero != _lastNotifiedBuildingId)
            {
                _lastNotifiedBuildingId = buildingIdOrZero;
                if (buildingIdOrZero != 0L && !string.IsNullOrEmpty(definitionIdOrNull))
                {
                    if (HudProductionTabs.TryTabForProducer(definitionIdOrNull, out HudSidebarTab tab))
                    {
                        SelectTab(tab);
                    }
                }
            }
        }

        /// <summary>Shows or hides the sidebar without disposing views or clearing the binding.</summary>
        public void SetVisible(bool visible)
        {
            if (_disposed)
            {
                return;
            }
            // Hiding does not detach bindings or stop Refresh. Update keeps snapshotting and
            // updating caches while the sidebar is hidden.
            _visible = visible;
            if (!visible)
            {
                HideTooltip();
            }
            ApplySidebarVisibility();
        }

        /// <summary>Re-projects all bound state into the tabs.</summary>
        public void Refresh()
        {
            if (_disposed)
            {
                return;
            }

            // EnsureHierarchy runs first, so binding before Awake still finds the UI in place.
            // UpdateLocale runs before UpdateActionsRow because the actions cache compares against
            // the _lastLocale it sets.
            EnsureHierarchy();
            UpdateSafeArea();
            UpdateLocale();
            // Everything after this line reads only the snapshots, never the live views, so a view
            // that throws affects only its own snapshot.
            SnapshotViews();
            UpdateActionsRow();
            UpdateVisibilityForActiveTab();
            // The Build tab hides the unit area in UpdateVisibilityForActiveTab, so card and queue
            // updates are skipped there. Their caches keep whatever the last non-Build tab left.
            if (_activeTab != HudSidebarTab.Build)
            {
                UpdateUnitProductionList();
                UpdateQueueList();
            }
        }

        /// <summary>Clears per-match cached production display state without detaching views.</summary>
        public void ResetMatchLifecycle()
        {
            // Returns to the Build tab and resets every change-detection key to its sentinel. The
            // next Refresh after that rebuilds cards, queue rows, layout and the actions row from
            // scratch, while bindings and callbacks are kept. No tab-changed callback is raised
            // for this reset.
            _activeTab = HudSidebarTab.Build;
            _lastNotifiedBuildingId = 0L;
            _sellArmedKey = default;
            _sellArmedUntil = 0f;
            _lastUnitTab = (HudSidebarTab)(-1);
            _lastUnitCanProduce.Clear();
            _lastQueueBuildingId = -1L;
            _cachedQueueUnitIds.Clear();
            _actionsStateCached = false;
            _lastUnitAreaHeight = -1f;
            _lastLayoutRowCount = -1;
            // Card and queue GameObjects are destroyed through HudCanvasUtil.DestroyOwned, not
            // just hidden. Both clear methods also reset their own cache keys.
            ClearUnitCards();
            ClearQueueRows();
            HideTooltip();
            if (_trainScrollRect != null)
            {
                _trainScrollRect.verticalNormalizedPosition = 1f;
            }
            UpdateTabVisuals();
            UpdateVisibilityForActiveTab();
        }

        /// <summary>
        /// Releases all UI resources, detaches the bound subviews by dropping the references and
        /// callbacks (NEVER calling their own Dispose), clears callbacks, and destroys owned roots.
        /// Idempotent.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before anything else, so every public entry point and
            // EnsureHierarchy return early from here on. Turning off enabled stops Unity from
            // calling Update, and so Refresh.
            _disposed = true;
            // ResetMatchLifecycle runs while the hierarchy still exists, so the cards and rows it
            // destroys are still valid.
            enabled = false;
            ResetMatchLifecycle();

            _queuesView = null;
            _trainView = null;
            _requestTrain = null;
            _requestCancel = null;
            _requestCancelExact = null;
            _selectedOwnBuilding = null;
            _sellAction = null;
            _repairAction = null;
            _economyView = null;
            _resolveIcon = null;
            _onTabChanged = null;
            _onSidebarCollapsed = null;

            // Destroying the safe-area root removes the panel root, tab bar, action row, lists and
            // collapse handle with it, since all were parented under it. Only the two root
            // references are cleared here.
            if (_safeAreaRect != null)
            {
                HudCanvasUtil.DestroyOwned(_safeAreaRect.gameObject);
                _safeAreaRect = null;
                _panelRoot = null;
            }
        }

        /// <summary>
        /// Builds the hierarchy early. EnsureHierarchy returns at once if a Bind call has already
        /// built it.
        /// </summary>
        private void Awake()
        {
            EnsureHierarchy();
        }

        /// <summary>
        /// Refresh runs every frame. The change checks inside it keep the per-frame cost low when
        /// nothing has changed.
        /// </summary>
        private void Update()
        {
            Refresh();
        }

        /// <summary>
        /// Destroying the GameObject takes the same path as an explicit Dispose, and the _disposed
        /// flag keeps a second call harmless.
        /// </summary>
        private void OnDestroy()
        {
            Dispose();
        }

        /// <summary>
        /// Copies the economy, queue, train and selected-building state into local structs once per
        /// Refresh, so every consumer in that frame sees the same values. Each source is read
        /// inside its own try. On an exception only that source falls back to its empty state:
        /// unavailable, building id 0, no items. Null list entries are skipped.
        /// </summary>
        private void SnapshotViews()
        {
            // default gives IsAvailable false with zero values. UpdateUnitCardVisualStates reads
            // that as unknown credits and passes -1.
            _economySnapshot = default;
            if (_economyView != null)
            {
                try
                {
                    if (_economyView.IsAvailable)
                    {
                        _economySnapshot.IsAvailable = true;
                        _economySnapshot.Credits = _economyView.Credits;
                        _economySnapshot.MaxStorage = _economyView.MaxStorage;
                        _economySnapshot.EnergyProduced = _economyView.EnergyProduced;
                        _economySnapshot.EnergyConsumed = _economyView.EnergyConsumed;
                    }
                }
                catch (Exception ex)
                {
                    LogExceptionOnce(ex);
                    // The reset also throws away fields copied before the failing property.
                    _economySnapshot = default;
                }
            }

            // QueueIndex is copied from the view but not used for cancelling. OnCancelClicked
            // works from each row's position in this list instead.
            _queuesAvailable = false;
            _queuesActiveBuildingId = 0L;
            _queueSnapshots.Clear();
            if (_queuesView != null)
            {
                try
                {
                    if (_queuesView.IsAvailable)
                    {
                        _queuesActiveBuildingId = _queuesView.ActiveBuildingId;
                        IReadOnlyList<IHudProductionItem> items = _queuesView.QueueItems;
                        if (items != null)
                        {
                            for (int i = 0; i < items.Count; i++)
                            {
                                IHudProductionItem item = items[i];
                                if (item != null)
                                {
                                    _queueSnapshots.Add(new ProductionItemSnapshot
                                    {
                                        UnitId = item.UnitId,
                                        DisplayName = item.DisplayName,
                                        Progress = item.Progress,
                                        IsBlocked = item.IsBlocked,
                                        QueueIndex = item.QueueIndex
                                    });
                                }
                            }
                        }
                        // The queue counts as available only after the whole list was copied
                        // without throwing. A null QueueItems list counts as available with no
                        // items.
                        _queuesAvailable = true;
                    }
                }
                catch (Exception ex)
                {
                    // The catch clears the list because the loop may have added some items before
                    // the throw.
                    LogExceptionOnce(ex);
                    _queuesAvailable = false;
                    _queuesActiveBuildingId = 0L;
                    _queueSnapshots.Clear();
                }
            }

            _trainAvailable = false;
            _trainActiveBuildingId = 0L;
            _trainSnapshots.Clear();
            if (_trainView != null)
            {
                try
                {
                    if (_trainView.IsAvailable)
                    {
                        _trainActiveBuildingId = _trainView.ActiveBuildingId;
                        IReadOnlyList<IHudBuildEntry> entries = _trainView.TrainEntries;
                        if (entries != null)
                        {
                            for (int i = 0; i < entries.Count; i++)
                            {
                                IHudBuildEntry entry = entries[i];
                                if (entry != null)
                                {
                                    _trainSnapshots.Add(new TrainEntrySnapshot
                                    {
                                        DefinitionId = entry.DefinitionId,
                                        DisplayName = entry.DisplayName,
                                        Cost = entry.Cost,
                                        State = entry.State,
                                        BuildTime = entry.BuildTime,
                                        Power = entry.Power
                                    });
                                }
                            }
                        }
                        _trainAvailable = true;
                    }
                }
                catch (Exception ex)
                {
                    LogExceptionOnce(ex);
                    _trainAvailable = false;
                    _trainActiveBuildingId = 0L;
                    _trainSnapshots.Clear();
                }
            }

            // The selected-building view object is kept as returned, not copied field by field. A
            // null from the lookup hides the action row.
            _selectedBuildingSnapshot = null;
            if (_selectedOwnBuilding != null)
            {
                try
                {
                    _selectedBuildingSnapshot = _selectedOwnBuilding();
                }
                catch (Exception ex)
                {
                    LogExceptionOnce(ex);
                    _selectedBuildingSnapshot = null;
                }
            }
        }

        /// <summary>
        /// Creates the full UI once. _safeAreaRect acts as the "already built" flag, and _disposed
        /// blocks rebuilding after Dispose. Order: canvas, safe-area root, panel root, then the tab
        /// bar, action row, unit area and handle. After that come layout, fonts, tab colours,
        /// tab-dependent visibility and sidebar visibility.
        /// </summary>
        private void EnsureHierarchy()
        {
            if (_disposed || _safeAreaRect != null)
            {
                return;
            }

            // EnsureCanvas reports whether this component owns the canvas it returns in _canvas.
            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);

            GameObject safeAreaGo = new GameObject("SafeArea", typeof(RectTransform));
            safeAreaGo.transform.SetParent(transform, false);
            _safeAreaRect = safeAreaGo.GetComponent<RectTransform>();
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);

            GameObject panelRootGo = new GameObject("ProductionPanelRoot", typeof(RectTransform));
            panelRootGo.transform.SetParent(_safeAreaRect, false);
            _panelRoot = panelRootGo.GetComponent<RectTransform>();
            // This first layout pass only anchors the empty panel root. The second pass below
            // positions the tab bar, action row, tooltip and handle once they exist.
            UpdatePanelLayout();

            CreateTabBar();
            CreateActionsRow();
            CreateUnitProductionArea();
            CreateSidebarHandle();

            UpdatePanelLayout();
            ApplyFonts();
            UpdateTabVisuals();
            UpdateVisibilityForActiveTab();
            ApplySidebarVisibility();
        }

        /// <summary>
        /// Fixes the panel to the right edge of the safe area at full height, with the bottom edge
        /// raised 8 units. Its width comes from HudSidebarLayout, which chooses the compact width
        /// from the touch flag and the safe-area width in canvas units.
        /// </summary>
        private void UpdatePanelLayout()
        {
            if (_panelRoot == null)
            {
                return;
            }

            // A zero, negative, NaN or infinite scale factor is replaced by 1, so the division
            // below always gives a finite width.
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
            {
                scale = 1f;
            }
            // Screen.safeArea is in pixels. Dividing by the scale factor turns it into canvas
            // units, so 1600 pixels at scale 2 becomes 800.
            float safeWidth = Screen.safeArea.width / scale;
            float panelWidth = HudSidebarLayout.SidebarWidth(
                HudSidebarLayout.IsCompact(_touchLayout, safeWidth));

            // Anchor right: top/bottom fill of safe area.
            _panelRoot.anchorMin = new Vector2(1f, 0f);
            _panelRoot.anchorMax = new Vector2(1f, 1f);
            _panelRoot.pivot = new Vector2(1f, 1f);
            _panelRoot.sizeDelta = new Vector2(panelWidth, 0f);
            // With both horizontal anchors on the right edge, an offsetMin x of -panelWidth and an
            // offsetMax of zero give a panel exactly panelWidth wide that ends at the right edge.
            _panelRoot.offsetMin = new Vector2(-panelWidth, 8f);
            _panelRoot.offsetMax = Vector2.zero;
            ApplyTabBarHeight();
            if (_sidebarHandle != null)
            {
                // The handle is anchored to the right edge. Collapsed, it sits at that edge.
                // Expanded, it moves left by panelWidth so it sits against the panel's left side.
                _sidebarHandle.anchoredPosition = new Vector2(_sidebarCollapsed ? 0f : -panelWidth, 0f);
            }
        }

        /// <summary>
        /// Applies the tab bar height and puts everything below it relative to that height. The
        /// action row sits 2 units under the tabs. The tooltip sits 4 units under the action row,
        /// whose height is 44 in touch layout and 28 otherwise.
        /// </summary>
        private void ApplyTabBarHeight()
        {
            float tabHeight = TabHeight;
            if (_tabBarRect != null)
            {
                _tabBarRect.sizeDelta = new Vector2(0f, tabHeight);
            }
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                if (_tabButtons[i] == null)
                {
                    continue;
                }
                Text label = _tabButtons[i].GetComponentInChildren<Text>(true);
                if (label != null)
                {
                    // Tab labels use size 13 in touch layout and 11 otherwise. The search includes
                    // inactive children, so the label is found even on hidden tabs.
                    label.fontSize = _touchLayout ? 13 : 11;
                }
            }
            if (_actionsRowRect != null)
            {
                _actionsRowRect.anchoredPosition = new Vector2(0f, -tabHeight - 2f);
            }
            if (_tooltipContainer != null)
            {
                // With a hypothetical 30-unit tab bar in pointer layout, the tooltip top sits at
                // -(30 + 28 + 4) = -62.
                float h = _touchLayout ? 44f : 28f;
                ((RectTransform)_tooltipContainer.transform).anchoredPosition = new Vector2(0f, -tabHeight - h - 4f);
            }
        }

        /// <summary>
        /// The handle is a Button with a fully transparent but raycast-enabled Image as its hit
        /// area, anchored to the vertical middle of the right edge. It has a visible child Tab,
        /// with its own width, outline and label, that does not catch raycasts. Clicking it flips
        /// the collapsed state.
        /// </summary>
        private void CreateSidebarHandle()
        {
            GameObject handleGo = new GameObject("SidebarCollapseButton", typeof(RectTransform), typeof(Image), typeof(Button));
            handleGo.transform.SetParent(_safeAreaRect, false);
            _sidebarHandle = handleGo.GetComponent<RectTransform>();
            _sidebarHandle.anchorMin = _sidebarHandle.anchorMax = new Vector2(1f, 0.5f);
            _sidebarHandle.pivot = new Vector2(1f, 0.5f);
            _sidebarHandle.sizeDelta = new Vector2(HudSidebarLayout.HandleHitWidth, HudSidebarLayout.HandleHeight);
            Image hitbox = handleGo.GetComponent<Image>();
            // Alpha 0 makes the hit area invisible. raycastTarget keeps it clickable.
            hitbox.color = new Color(0f, 0f, 0f, 0f);
            hitbox.raycastTarget = true;
            Button button = handleGo.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            // The lambda reads _sidebarCollapsed when clicked, so each click flips whatever the
            // state is at that moment.
            button.onClick.AddListener(() => SetSidebarCollapsed(!_sidebarCollapsed));

            // The visual tab fills the handle's height and is HandleVisualWidth wide, fixed to the
            // handle's right side. Its Image ignores raycasts, so clicks reach the handle's own
            // hit area.
            GameObject tab = new GameObject("Tab", typeof(RectTransform), typeof(Image), typeof(Outline));
            tab.transform.SetParent(handleGo.transform, false);
            RectTransform tabRt = tab.GetComponent<RectTransform>();
            tabRt.anchorMin = new Vector2(1f, 0f);
            tabRt.anchorMax = new Vector2(1f, 1f);
            tabRt.pivot = new Vector2(1f, 0.5f);
            tabRt.sizeDelta = new Vector2(HudSidebarLayout.HandleVisualWidth, 0f);
            tabRt.anchoredPosition = Vector2.zero;
            Image tabImage = tab.GetComponent<Image>();
            tabImage.color = new Color(0.149f, 0.165f, 0.125f, 0.98f);
            tabImage.raycastTarget = false;
            Outline outline = tab.GetComponent<Outline>();
            outline.effectColor = new Color(0.353f, 0.400f, 0.259f, 1f);
            outline.effectDistance = new Vector2(1f, -1f);

            GameObject labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(tab.transform, false);
            RectTransform labelRt = labelGo.GetComponent<RectTransform>();
            // The label fills the tab. Its arrow text is set in ApplySidebarVisibility.
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = labelRt.offsetMax = Vector2.zero;
            _sidebarHandleText = labelGo.GetComponent<Text>();
            _sidebarHandleText.alignment = TextAnchor.MiddleCenter;
            _sidebarHandleText.fontSize = 24;
            _sidebarHandleText.color = new Color(1f, 0.78f, 0.30f);
            _sidebarHandleText.raycastTarget = false;
        }

        /// <summary>
        /// Builds a HorizontalLayoutGroup across the top of the panel with four equal-width,
        /// full-height tab buttons 2 units apart. Each button has a label and an amber underline
        /// that starts hidden. Tab i holds the HudSidebarTab with value i, which is how the arrays
        /// and UpdateTabVisuals line up.
        /// </summary>
        private void CreateTabBar()
        {
            GameObject tabBarGo = new GameObject("TabBar", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            tabBarGo.transform.SetParent(_panelRoot, false);
            _tabBarRect = tabBarGo.GetComponent<RectTransform>();
            _tabBarRect.anchorMin = new Vector2(0f, 1f);
            _tabBarRect.anchorMax = new Vector2(1f, 1f);
            _tabBarRect.pivot = new Vector2(0.5f, 1f);
            _tabBarRect.anchoredPosition = Vector2.zero;
            _tabBarRect.sizeDelta = new Vector2(0f, TabHeight);

            HorizontalLayoutGroup layout = tabBarGo.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.spacing = 2f;
            layout.padding = new RectOffset(0, 0, 0, 0);

            // The loop runs over enum values 0 to 3, and the four-slot arrays assume exactly these
            // values.
            for (int i = 0; i < 4; i++)
            {
                HudSidebarTab tabEnum = (HudSidebarTab)i;
                GameObject tabGo = new GameObject("Tab_" + tabEnum.ToString(), typeof(RectTransform), typeof(Image), typeof(Button));
                tabGo.transform.SetParent(tabBarGo.transform, false);
                Image bg = tabGo.GetComponent<Image>();
                bg.color = new Color(0.149f, 0.165f, 0.204f, 1f);
                bg.raycastTarget = true;
                _tabBackgrounds[i] = bg;
                Button btn = tabGo.GetComponent<Button>();
                _tabButtons[i] = btn;
                // Each lambda captures a copy of the tab made inside the loop body, so every
                // button selects its own tab.
                HudSidebarTab capturedTab = tabEnum;
                btn.onClick.AddListener(() => SelectTab(capturedTab));

                GameObject labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
                labelGo.transform.SetParent(tabGo.transform, false);
                RectTransform labelRt = labelGo.GetComponent<RectTransform>();
                labelRt.anchorMin = Vector2.zero;
                labelRt.anchorMax = Vector2.one;
                labelRt.offsetMin = Vector2.zero;
                labelRt.offsetMax = Vector2.zero;
                Text labelText = labelGo.GetComponent<Text>();
                labelText.alignment = TextAnchor.MiddleCenter;
                labelText.fontSize = 11;
                labelText.fontStyle = FontStyle.Bold;
                labelText.color = new Color(0.882f, 0.902f, 0.933f, 1f);
                // The first label uses a null locale. UpdateLocale swaps in localized text on the
                // first Refresh where the current locale differs from the cached one.
                labelText.text = HudProductionTabs.Label(tabEnum, null);
                labelText.raycastTarget = false;
                _tabLabels[i] = labelText;

                GameObject underlineGo = new GameObject("Underline", typeof(RectTransform), typeof(Image));
                underlineGo.transform.SetParent(tabGo.transform, false);
                RectTransform underlineRt = underlineGo.GetComponent<RectTransform>();
                underlineRt.anchorMin = new Vector2(0f, 0f);
                underlineRt.anchorMax = new Vector2(1f, 0f);
                underlineRt.pivot = new Vector2(0.5f, 0f);
                underlineRt.anchoredPosition = Vector2.zero;
                underlineRt.sizeDelta = new Vector2(0f, 2f);
                Image underlineImage = underlineGo.GetComponent<Image>();
                underlineImage.color = new Color(0.941f, 0.675f, 0.204f, 1f); // #F0AC34 amber
                underlineImage.raycastTarget = false;
                _tabUnderlines[i] = underlineGo;
                // Underlines start hidden. UpdateTabVisuals shows only the active tab's underline.
                underlineGo.SetActive(false);
            }
        }

        /// <summary>
        /// Builds the action row under the tab bar: a sell button on the left half and a repair
        /// button on the right half, each with hover tooltips, plus a shared tooltip strip under
        /// the row. Row height is 44 in touch layout and 28 otherwise. The row starts hidden, and
        /// UpdateActionsRow shows it only when a building is selected.
        /// </summary>
        private void CreateActionsRow()
        {
            float rowHeight = _touchLayout ? 44f : 28f;

            GameObject actionsGo = new GameObject("ActionsRow", typeof(RectTransform));
            actionsGo.transform.SetParent(_panelRoot, false);
            _actionsRowRect = actionsGo.GetComponent<RectTransform>();
            _actionsRowRect.anchorMin = new Vector2(0f, 1f);
            _actionsRowRect.anchorMax = new Vector2(1f, 1f);
            _actionsRowRect.pivot = new Vector2(0.5f, 1f);
            _actionsRowRect.anchoredPosition = new Vector2(0f, -TabHeight - 2f);
            _actionsRowRect.sizeDelta = new Vector2(0f, rowHeight);

            // Sell button
            GameObject sellGo = new GameObject("SellButton", typeof(RectTransform), typeof(Image), typeof(Button));
            sellGo.transform.SetParent(actionsGo.transform, false);
            RectTransform sellRt = sellGo.GetComponent<RectTransform>();
            sellRt.anchorMin = new Vector2(0f, 0f);
            sellRt.anchorMax = new Vector2(0.5f, 1f);
            sellRt.pivot = new Vector2(0.5f, 0.5f);
            sellRt.offsetMin = new Vector2(2f, 0f);
            sellRt.offsetMax = new Vector2(-2f, 0f);
            _sellButtonBg = sellGo.GetComponent<Image>();
            _sellButtonBg.color = new Color(0.353f, 0.176f, 0.176f, 1f);
            _sellButtonBg.raycastTarget = true;
            _sellButton = sellGo.GetComponent<Button>();
            _sellButton.onClick.AddListener(OnSellClicked);

            GameObject sellTextGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            sellTextGo.transform.SetParent(sellGo.transform, false);
            RectTransform sellTextRt = sellTextGo.GetComponent<RectTransform>();
            sellTextRt.anchorMin = Vector2.zero;
            sellTextRt.anchorMax = Vector2.one;
            sellTextRt.offsetMin = new Vector2(2f, 2f);
            sellTextRt.offsetMax = new Vector2(-2f, -2f);
            _sellButtonText = sellTextGo.GetComponent<Text>();
            _sellButtonText.alignment = TextAnchor.MiddleCenter;
            _sellButtonText.fontSize = 11;
            _sellButtonText.fontStyle = FontStyle.Bold;
            _sellButtonText.color = new Color(0.941f, 0.941f, 0.941f, 1f);
            _sellButtonText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _sellButtonText.verticalOverflow = VerticalWrapMode.Truncate;
            _sellButtonText.resizeTextForBestFit = false;
            _sellButtonText.raycastTarget = false;

            // Pointer enter and exit come from an EventTrigger because Button has no hover
            // callbacks. The tooltip text is built at hover time from a fresh lookup of the
            // selected building.
            EventTrigger sellTrigger = sellGo.AddComponent<EventTrigger>();
            EventTrigger.Entry sellPointerEnter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            sellPointerEnter.callback.AddListener((_) => ShowTooltip(GetSellTooltip()));
            sellTrigger.triggers.Add(sellPointerEnter);
            EventTrigger.Entry sellPointerExit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            sellPointerExit.callback.AddListener((_) => HideTooltip());
            sellTrigger.triggers.Add(sellPointerExit);

            // Repair button
            GameObject repairGo = new GameObject("RepairButton", typeof(RectTransform), typeof(Image), typeof(Button));
            repairGo.transform.SetParent(actionsGo.transform, false);
            RectTransform repairRt = repairGo.GetComponent<RectTransform>();
            repairRt.anchorMin = new Vector2(0.5f, 0f);
            repairRt.anchorMax = new Vector2(1f, 1f);
            repairRt.pivot = new Vector2(0.5f, 0.5f);
            repairRt.offsetMin = new Vector2(2f, 0f);
            repairRt.offsetMax = new Vector2(-2f, 0f);
            _repairButtonBg = repairGo.GetComponent<Image>();
            _repairButtonBg.color = new Color(0.176f, 0.294f, 0.216f, 1f);
            _repairButtonBg.raycastTarget = true;
            _repairButton = repairGo.GetComponent<Button>();
            _repairButton.onClick.AddListener(OnRepairClicked);

            GameObject repairTextGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            repairTextGo.transform.SetParent(repairGo.transform, false);
            RectTransform repairTextRt = repairTextGo.GetComponent<RectTransform>();
            repairTextRt.anchorMin = Vector2.zero;
            repairTextRt.anchorMax = Vector2.one;
            repairTextRt.offsetMin = new Vector2(2f, 2f);
            repairTextRt.offsetMax = new Vector2(-2f, -2f);
            _repairButtonText = repairTextGo.GetComponent<Text>();
            _repairButtonText.alignment = TextAnchor.MiddleCenter;
            _repairButtonText.fontSize = 11;
            _repairButtonText.fontStyle = FontStyle.Bold;
            _repairButtonText.color = new Color(0.941f, 0.941f, 0.941f, 1f);
            _repairButtonText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _repairButtonText.verticalOverflow = VerticalWrapMode.Truncate;
            _repairButtonText.resizeTextForBestFit = false;
            _repairButtonText.raycastTarget = false;

            EventTrigger repairTrigger = repairGo.AddComponent<EventTrigger>();
            EventTrigger.Entry repairPointerEnter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            repairPointerEnter.callback.AddListener((_) => ShowTooltip(GetRepairTooltip()));
            repairTrigger.triggers.Add(repairPointerEnter);
            EventTrigger.Entry repairPointerExit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            repairPointerExit.callback.AddListener((_) => HideTooltip());
            repairTrigger.triggers.Add(repairPointerExit);

            // Tooltip
            GameObject tooltipGo = new GameObject("ActionTooltip", typeof(RectTransform), typeof(Image));
            // The tooltip is parented to the panel root, not to the action row, so it can extend
            // below the row. ShowTooltip moves it to last sibling so it draws above the lists.
            tooltipGo.transform.SetParent(_panelRoot, false);
            _tooltipContainer = tooltipGo;
            RectTransform tooltipRt = tooltipGo.GetComponent<RectTransform>();
            tooltipRt.anchorMin = new Vector2(0f, 1f);
            tooltipRt.anchorMax = new Vector2(1f, 1f);
            tooltipRt.pivot = new Vector2(0.5f, 1f);
            tooltipRt.anchoredPosition = new Vector2(0f, -TabHeight - rowHeight - 4f);
            tooltipRt.sizeDelta = new Vector2(0f, 26f);
            Image tooltipImage = tooltipGo.GetComponent<Image>();
            tooltipImage.color = new Color(0.059f, 0.059f, 0.059f, 0.95f);
            tooltipImage.raycastTarget = false;

            GameObject tooltipTextGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            tooltipTextGo.transform.SetParent(tooltipGo.transform, false);
            RectTransform tooltipTextRt = tooltipTextGo.GetComponent<RectTransform>();
            tooltipTextRt.anchorMin = Vector2.zero;
            tooltipTextRt.anchorMax = Vector2.one;
            tooltipTextRt.offsetMin = new Vector2(4f, 2f);
            tooltipTextRt.offsetMax = new Vector2(-4f, -2f);
            _tooltipText = tooltipTextGo.GetComponent<Text>();
            _tooltipText.fontSize = 10;
            _tooltipText.alignment = TextAnchor.MiddleLeft;
            _tooltipText.color = new Color(0.922f, 0.894f, 0.808f, 1f);
            _tooltipText.raycastTarget = false;
            _tooltipContainer.SetActive(false);

            // Starts hidden. A visible row with no building would show stale labels.
            _actionsRowRect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the unit area below the top inset. It holds two vertical ScrollRects, one for
        /// build cards and one for queue rows, plus a low-power warning and a queue title. Their
        /// positions are left to ApplyUnitAreaLayout, which stacks them from the bottom.
        /// </summary>
        private void CreateUnitProductionArea()
        {
            GameObject unitAreaGo = new GameObject("UnitArea", typeof(RectTransform));
            unitAreaGo.transform.SetParent(_panelRoot, false);
            _unitContentArea = unitAreaGo.GetComponent<RectTransform>();
            _unitContentArea.anchorMin = Vector2.zero;
            _unitContentArea.anchorMax = Vector2.one;
            _unitContentArea.offsetMin = Vector2.zero;
            // This first top inset is the field's starting value. UpdateActionsRow replaces it on
            // each Refresh.
            _unitContentArea.offsetMax = new Vector2(0f, -_contentTopInset);

            // Train scroll area
            GameObject trainGo = new GameObject("TrainScrollRect", typeof(RectTransform), typeof(ScrollRect));
            trainGo.transform.SetParent(_unitContentArea, false);
            _trainScrollRect = trainGo.GetComponent<ScrollRect>();
            _trainScrollRect.horizontal = false;
            _trainScrollRect.vertical = true;
            _trainScrollRect.movementType = ScrollRect.MovementType.Clamped;
            _trainScrollRect.scrollSensitivity = HudSidebarLayout.ScrollWheelStep;

            // RectMask2D clips cards to the viewport. The clear Image is a raycast target, so
            // dragging and wheel scrolling also work over empty space between cards.
            GameObject viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            viewportGo.transform.SetParent(trainGo.transform, false);
            viewportGo.GetComponent<Image>().color = Color.clear;
            viewportGo.GetComponent<Image>().raycastTarget = true;
            RectTransform viewportRt = viewportGo.GetComponent<RectTransform>();
            viewportRt.anchorMin = Vector2.zero;
            viewportRt.anchorMax = Vector2.one;
            viewportRt.offsetMin = Vector2.zero;
            viewportRt.offsetMax = Vector2.zero;
            _trainScrollRect.viewport = viewportRt;

            // The VerticalLayoutGroup sets child widths but not heights, so each card keeps the
            // height it was made with. The ContentSizeFitter makes the content as tall as its
            // cards, which gives the ScrollRect something to scroll.
            GameObject contentGo = new GameObject("TrainContent", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentGo.transform.SetParent(viewportGo.transform, false);
            _trainContentRect = contentGo.GetComponent<RectTransform>();
            _trainContentRect.anchorMin = new Vector2(0f, 1f);
            _trainContentRect.anchorMax = new Vector2(1f, 1f);
            _trainContentRect.pivot = new Vector2(0.5f, 1f);
            _trainContentRect.offsetMin = Vector2.zero;
            _trainContentRect.offsetMax = Vector2.zero;

            VerticalLayoutGroup vlg = contentGo.GetComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = true;
            vlg.childControlHeight = false;
            vlg.spacing = 3f;
            vlg.padding = new RectOffset(2, 2, 2, 2);
            ContentSizeFitter fitter = contentGo.GetComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _trainScrollRect.content = _trainContentRect;

            // Low power text
            GameObject lowPowerGo = new GameObject("LowPower", typeof(RectTransform), typeof(Text));
            lowPowerGo.transform.SetParent(_unitContentArea, false);
            _lowPowerText = lowPowerGo.GetComponent<Text>();
            _lowPowerText.fontSize = 11;
            _lowPowerText.fontStyle = FontStyle.Bold;
            _lowPowerText.alignment = TextAnchor.MiddleLeft;
            _lowPowerText.color = new Color(1f, 0.27f, 0.27f, 1f);
            _lowPowerText.text = LocaleBindings.Text("lowPower", null);
            _lowPowerText.raycastTarget = false;
            // The warning starts hidden. ApplyUnitAreaLayout shows it and reserves 16 units for it
            // only in low power.
            _lowPowerText.gameObject.SetActive(false);

            // Queue title
            GameObject queueTitleGo = new GameObject("QueueTitle", typeof(RectTransform), typeof(Text));
            queueTitleGo.transform.SetParent(_unitContentArea, false);
            _queueTitleText = queueTitleGo.GetComponent<Text>();
            _queueTitleText.fontSize = 12;
            _queueTitleText.fontStyle = FontStyle.Bold;
            _queueTitleText.alignment = TextAnchor.MiddleLeft;
            _queueTitleText.color = new Color(0.922f, 0.894f, 0.808f, 1f);
            _queueTitleText.text = LocaleBindings.Text("queue", null);
            _queueTitleText.raycastTarget = false;

            // Queue scroll area
            GameObject queueGo = new GameObject("QueueScrollRect", typeof(RectTransform), typeof(ScrollRect));
            queueGo.transform.SetParent(_unitContentArea, false);
            _queueScrollRect = queueGo.GetComponent<ScrollRect>();
            _queueScrollRect.horizontal = false;
            _queueScrollRect.vertical = true;
            _queueScrollRect.movementType = ScrollRect.MovementType.Clamped;
            _queueScrollRect.scrollSensitivity = HudSidebarLayout.ScrollWheelStep;

            GameObject qViewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            qViewportGo.transform.SetParent(queueGo.transform, false);
            qViewportGo.GetComponent<Image>().color = Color.clear;
            qViewportGo.GetComponent<Image>().raycastTarget = true;
            RectTransform qViewportRt = qViewportGo.GetComponent<RectTransform>();
            qViewportRt.anchorMin = Vector2.zero;
            qViewportRt.anchorMax = Vector2.one;
            qViewportRt.offsetMin = Vector2.zero;
            qViewportRt.offsetMax = Vector2.zero;
            _queueScrollRect.viewport = qViewportRt;

            GameObject qContentGo = new GameObject("QueueContent", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            qContentGo.transform.SetParent(qViewportGo.transform, false);
            _queueContentRect = qContentGo.GetComponent<RectTransform>();
            _queueContentRect.anchorMin = new Vector2(0f, 1f);
            _queueContentRect.anchorMax = new Vector2(1f, 1f);
            _queueContentRect.pivot = new Vector2(0.5f, 1f);
            _queueContentRect.offsetMin = Vector2.zero;
            _queueContentRect.offsetMax = Vector2.zero;

            VerticalLayoutGroup qVlg = qContentGo.GetComponent<VerticalLayoutGroup>();
            qVlg.childAlignment = TextAnchor.UpperCenter;
            qVlg.childForceExpandWidth = true;
            qVlg.childForceExpandHeight = false;
            qVlg.childControlWidth = true;
            qVlg.childControlHeight = false;
            qVlg.spacing = 2f;
            qVlg.padding = new RectOffset(2, 2, 2, 2);
            ContentSizeFitter qFitter = qContentGo.GetComponent<ContentSizeFitter>();
            qFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _queueScrollRect.content = _queueContentRect;
        }

        /// <summary>
        /// Refreshes the canvas scale each frame. The safe area is re-applied and the panel re-laid
        /// only when the safe area, screen size or scale factor changed since the last check.
        /// Scales are compared with Mathf.Approximately to ignore float noise.
        /// </summary>
        private void UpdateSafeArea()
        {
            if (_safeAreaRect == null)
            {
                return;
            }

            // The scale is updated before it is read, so the change check below sees this frame's
            // factor.
            HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;

            if (Screen.safeArea != _lastSafeArea
                || Screen.width != _lastScreenWidth
                || Screen.height != _lastScreenHeight
                || !Mathf.Approximately(scale, _lastScaleFactor))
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
        /// Relabels the tabs, the low-power warning and the queue title only when LocaleAdapter
        /// reports a different locale. _lastLocale also keys the action row cache, so the
        /// sell/repair labels redraw on that same Refresh.
        /// </summary>
        private void UpdateLocale()
        {
            UiLocale locale = LocaleAdapter.CurrentLocale;
            if (locale != _lastLocale)
            {
                _lastLocale = locale;
                for (int i = 0; i < 4; i++)
                {
                    if (_tabLabels[i] != null)
                    {
                        _tabLabels[i].text = HudProductionTabs.Label((HudSidebarTab)i, locale);
                    }
                }
                if (_lowPowerText != null)
                {
                    _lowPowerText.text = LocaleBindings.Text("lowPower", locale);
                }
                if (_queueTitleText != null)
                {
                    _queueTitleText.text = LocaleBindings.Text("queue", locale);
                }
            }
        }

        /// <summary>
        /// Uses the theme fonts where set and the built-in LegacyRuntime.ttf otherwise. Label-style
        /// text gets the label font and only the tooltip gets the body font. Existing cards and
        /// queue rows are updated too, so changing fonts needs no rebuild.
        /// </summary>
        private void ApplyFonts()
        {
            Font legacy = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font resolvedLabel = _labelFont != null ? _labelFont : legacy;
            Font resolvedBody = _bodyFont != null ? _bodyFont : legacy;

            if (_sidebarHandleText != null) _sidebarHandleText.font = resolvedLabel;
            for (int i = 0; i < 4; i++)
            {
                if (_tabLabels[i] != null) _tabLabels[i].font = resolvedLabel;
            }
            if (_sellButtonText != null) _sellButtonText.font = resolvedLabel;
            if (_repairButtonText != null) _repairButtonText.font = resolvedLabel;
            if (_tooltipText != null) _tooltipText.font = resolvedBody;
            if (_lowPowerText != null) _lowPowerText.font = resolvedLabel;
            if (_queueTitleText != null) _queueTitleText.font = resolvedLabel;

            for (int i = 0; i < _unitCardItems.Count; i++)
            {
                _unitCardItems[i].ApplyFonts(resolvedLabel, resolvedBody);
            }
            for (int i = 0; i < _queueRowItems.Count; i++)
            {
                _queueRowItems[i].ApplyFonts(resolvedLabel, resolvedBody);
            }
        }

        /// <summary>
        /// Highlights the active tab with a lighter blue background and shows its underline. All
        /// other tabs go back to the dark background with the underline hidden.
        /// </summary>
        private void UpdateTabVisuals()
        {
            for (int i = 0; i < 4; i++)
            {
                bool isActive = (i == (int)_activeTab);
                if (_tabBackgrounds[i] != null)
                {
                    _tabBackgrounds[i].color = isActive
                        ? new Color(0.275f, 0.373f, 0.510f, 1f) // #465F82
                        : new Color(0.149f, 0.165f, 0.204f, 1f); // #262A34
                }
                if (_tabUnderlines[i] != null)
                {
                    _tabUnderlines[i].SetActive(isActive);
                }
            }
        }

        /// <summary>
        /// On the Build tab the unit area is hidden. Every other tab shows it.
        /// </summary>
        private void UpdateVisibilityForActiveTab()
        {
            bool isBuild = (_activeTab == HudSidebarTab.Build);
            if (_unitContentArea != null)
            {
                _unitContentArea.gameObject.SetActive(!isBuild);
            }
        }

        /// <summary>
        /// Shows the action row when a selected building snapshot exists, and sets the content
        /// inset so the unit area starts below the row. Labels and colours are rewritten only when
        /// the building, the floored refund or repair cost, the repair or sell flags, the arming
        /// state or the locale changes. With no selection the row is hidden, arming is cleared and
        /// the cache is dropped.
        /// </summary>
        private void UpdateActionsRow()
        {
            HudSelectedBuildingView snap = _selectedBuildingSnapshot;
            bool show = (snap != null);
            float rowHeight = _touchLayout ? 44f : 28f;

            if (show)
            {
                if (!_actionsRowRect.gameObject.activeSelf)
                {
                    _actionsRowRect.gameObject.SetActive(true);
                }
                _actionsRowRect.sizeDelta = new Vector2(0f, rowHeight);
                // With a hypothetical 30-unit tab bar and a 28-unit pointer row, the inset is 30 +
                // 28 + 6 = 64. Without a selection it is 30 + 6 = 36.
                _contentTopInset = TabHeight + rowHeight + 6f;
                if (_unitContentArea != null)
                {
                    _unitContentArea.offsetMax = new Vector2(0f, -_contentTopInset);
                }

                // Amounts are floored before caching, so a refund that moves from 149.2 to 149.8
                // keeps the key 149 and does not redraw. It shows as "$+149".
                long refund = (long)Math.Floor(snap.SellRefund);
                long repairCost = (long)Math.Floor(snap.RepairCost);

                // Arming only exists in touch layout and only for the building that was tapped. It
                // expires on unscaled time, so it also runs out while the game is paused.
                bool sellArmed = _touchLayout && snap.Key.Equals(_sellArmedKey)
                    && Time.unscaledTime <= _sellArmedUntil;

                // The arming flag is part of the key, so once the two-second window passes, the
                // next Refresh sees it flip and puts the refund label back without any click.
                bool needUpdate = !_actionsStateCached
                    || !_lastActionsKey.Equals(snap.Key)
                    || _lastRefundFloor != refund
                    || _lastRepairCostFloor != repairCost
                    || _lastIsRepairing != snap.IsRepairing
                    || _lastCanRepair != snap.CanRepair
                    || _lastCanSell != snap.CanSell
                    || _lastSellArmed != sellArmed
                    || _lastActionsLocale != _lastLocale;

                if (needUpdate)
                {
                    _lastActionsKey = snap.Key;
                    _lastRefundFloor = refund;
                    _lastRepairCostFloor = repairCost;
                    _lastIsRepairing = snap.IsRepairing;
                    _lastCanRepair = snap.CanRepair;
                    _lastCanSell = snap.CanSell;
                    _lastSellArmed = sellArmed;
                    _lastActionsLocale = _lastLocale;
                    _actionsStateCached = true;

                    if (snap.CanSell)
                    {
                        _sellButton.gameObject.SetActive(true);
                        // An armed sell button shows the confirm text on a brighter red. Otherwise
                        // it shows the floored refund on the normal dark red.
                        if (sellArmed)
                        {
                            _sellButtonText.text = "SELL?";
                            _sellButtonBg.color = new Color(0.667f, 0.157f, 0.157f, 1f);
                        }
                        else
                        {
                            _sellButtonText.text = "$+" + refund.ToString();
                            _sellButtonBg.color = new Color(0.353f, 0.176f, 0.176f, 1f);
                        }
                    }
                    else
                    {
                        _sellButton.gameObject.SetActive(false);
                    }

                    // While repairing, the label is the localized repair word with an ellipsis.
                    // Otherwise it is the formatted cost cast to int. The repair button stays
                    // visible either way, and only its colour marks whether repair is possible.
                    if (snap.IsRepairing)
                    {
                        _repairButtonText.text = LocaleBindings.Text("repair", _lastLocale) + "…";
                    }
                    else
                    {
                        _repairButtonText.text = LocaleBindings.Format("repairCost", _lastLocale, (int)repairCost);
                    }
                    _repairButtonBg.color = snap.CanRepair
                        ? new Color(0.176f, 0.294f, 0.216f, 1f)
                        : new Color(0.157f, 0.157f, 0.173f, 1f);
                }
            }
            else
            {
                if (_actionsRowRect.gameObject.activeSelf)
                {
                    _actionsRowRect.gameObject.SetActive(false);
                }
                // With no row, the inset is just the tab bar plus 6 units.
                _contentTopInset = TabHeight + 6f;
                if (_unitContentArea != null)
                {
                    _unitContentArea.offsetMax = new Vector2(0f, -_contentTopInset);
                }
                // Deselecting cancels any pending touch confirmation, so reselecting the building
                // later starts over from the first tap.
                _sellArmedKey = default;
                _sellArmedUntil = 0f;
                _actionsStateCached = false;
            }
        }

        /// <summary>
        /// Gets the selected building again at click time instead of using the frame snapshot. It
        /// does nothing if there is none or it cannot be sold. With a pointer it sells at once.
        /// With touch, the first tap arms that building for two seconds and a second tap on the
        /// same building inside that window sells it.
        /// </summary>
        private void OnSellClicked()
        {
            HudSelectedBuildingView snap = null;
            if (_selectedOwnBuilding != null)
            {
                try { snap = _selectedOwnBuilding(); } catch (Exception ex) { LogExceptionOnce(ex); snap = null; }
            }
            if (snap == null || !snap.CanSell)
            {
                return;
            }

            if (_touchLayout)
            {
                // A tap on a different building, or after the window has run out, arms the new key
                // instead of selling.
                if (snap.Key.Equals(_sellArmedKey) && Time.unscaledTime <= _sellArmedUntil)
                {
                    _sellArmedKey = default;
                    _sellArmedUntil = 0f;
                    try { _sellAction?.Invoke(snap.Key); } catch (Exception ex) { LogExceptionOnce(ex); }
                }
                else
                {
                    // Example: a tap at unscaled time 10.0 arms until 12.0. A second tap at 11.5
                    // sells, and one at 12.5 arms again. UpdateActionsRow is called straight away
                    // so the confirm label shows in the same frame.
                    _sellArmedKey = snap.Key;
                    _sellArmedUntil = Time.unscaledTime + 2f;
                    UpdateActionsRow();
                }
            }
            else
            {
                try { _sellAction?.Invoke(snap.Key); } catch (Exception ex) { LogExceptionOnce(ex); }
            }
        }

        /// <summary>
        /// Repair also fetches a fresh selection and calls the delegate only when that building
        /// reports CanRepair. There is no confirmation step on either layout.
        /// </summary>
        private void OnRepairClicked()
        {
            HudSelectedBuildingView snap = null;
            if (_selectedOwnBuilding != null)
            {
                try { snap = _selectedOwnBuilding(); } catch (Exception ex) { LogExceptionOnce(ex); snap = null; }
            }
            if (snap != null && snap.CanRepair)
            {
                try { _repairAction?.Invoke(snap.Key); } catch (Exception ex) { LogExceptionOnce(ex); }
            }
        }

        /// <summary>
        /// Built on each hover from a fresh selection. An empty string makes ShowTooltip keep the
        /// tooltip hidden.
        /// </summary>
        private string GetSellTooltip()
        {
            HudSelectedBuildingView snap = null;
            if (_selectedOwnBuilding != null)
            {
                try { snap = _selectedOwnBuilding(); } catch (Exception ex) { LogExceptionOnce(ex); snap = null; }
            }
            if (snap == null)
            {
                return string.Empty;
            }
            // The refund is floored the same way as on the button, so the two never disagree.
            return LocaleBindings.Text("sell", _lastLocale) + " · +" + ((long)Math.Floor(snap.SellRefund)) + " credits";
        }

        private string GetRepairTooltip()
        {
            HudSelectedBuildingView snap = null;
            if (_selectedOwnBuilding != null)
            {
                try { snap = _selectedOwnBuilding(); } catch (Exception ex) { LogExceptionOnce(ex); snap = null; }
            }
            if (snap == null)
            {
                return string.Empty;
            }
            // Health is floored to a whole percent: a fraction of 0.755 shows as "HP 75%".
            int hpPct = (int)Math.Floor(snap.HitPointFraction * 100.0);
            return LocaleBindings.Text("repair", _lastLocale) + " · " + ((int)Math.Floor(snap.RepairCost)) + " credits · HP " + hpPct + "%";
        }

        /// <summary>
        /// Shows the hover text in pointer layout only. Touch layout and empty text do nothing.
        /// </summary>
        private void ShowTooltip(string tip)
        {
            if (_touchLayout)
            {
                return;
            }
            if (_tooltipContainer != null && _tooltipText != null && !string.IsNullOrEmpty(tip))
            {
                _tooltipText.text = tip;
                // Last sibling draws on top of the panel's other children.
                _tooltipContainer.transform.SetAsLastSibling();
                _tooltipContainer.SetActive(true);
            }
        }

        /// <summary>
        /// Safe to call before the hierarchy exists. Many paths call it to clear stale hover text.
        /// </summary>
        private void HideTooltip()
        {
            if (_tooltipContainer != null)
            {
                _tooltipContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Gets the producer building for the active tab and copies the units it can produce from
        /// BuildingDefinitions. The cards are rebuilt only when the tab or that ordered list
        /// changes. The states of existing cards are updated on every call. An unknown or empty
        /// producer gives an empty list and so no cards.
        /// </summary>
        private void UpdateUnitProductionList()
        {
            string producer = HudProductionTabs.ProducerFor(_activeTab);

            _currentCanProduce.Clear();
            if (!string.IsNullOrEmpty(producer) && BuildingDefinitions.TryGet(producer, out BuildingDefinition bDef))
            {
                if (bDef.CanProduce != null)
                {
                    for (int i = 0; i < bDef.CanProduce.Count; i++)
                    {
                        _currentCanProduce.Add(bDef.CanProduce[i]);
                    }
                }
            }

            // The count is checked first, so the index loop below never reads past the end of the
            // cached list.
            bool rebuild = _lastUnitTab != _activeTab || _lastUnitCanProduce.Count != _currentCanProduce.Count;
            if (!rebuild)
            {
                for (int i = 0; i < _currentCanProduce.Count; i++)
                {
                    if (!string.Equals(_currentCanProduce[i], _lastUnitCanProduce[i], StringComparison.Ordinal))
                    {
                        rebuild = true;
                        break;
                    }
                }
            }

            if (rebuild)
            {
                _lastUnitTab = _activeTab;
                _lastUnitCanProduce.Clear();
                _lastUnitCanProduce.AddRange(_currentCanProduce);
                RebuildUnitCards();
            }

            // Runs every time, since credits, availability and icons can change without the unit
            // list changing.
            UpdateUnitCardVisualStates(producer);
        }

        /// <summary>
        /// Destroys every card GameObject and empties the list. It also resets the card cache keys
        /// to their sentinels, so a later update will rebuild.
        /// </summary>
        private void ClearUnitCards()
        {
            HideTooltip();
            _lastUnitTab = (HudSidebarTab)(-1);
            _lastUnitCanProduce.Clear();
            for (int i = 0; i < _unitCardItems.Count; i++)
            {
                if (_unitCardItems[i].root != null)
                {
                    HudCanvasUtil.DestroyOwned(_unitCardItems[i].root);
                }
            }
            _unitCardItems.Clear();
        }

        /// <summary>
        /// Creates one card per producible unit under the train content, in the same order as
        /// _currentCanProduce. That order is what lets UpdateUnitCardVisualStates pair card i with
        /// unit i.
        /// </summary>
        private void RebuildUnitCards()
        {
            ClearUnitCards();

            // ClearUnitCards just reset the cache keys, so they are set again here. Without this,
            // the next update would see a tab mismatch and rebuild every frame.
            _lastUnitTab = _activeTab;
            _lastUnitCanProduce.Clear();
            _lastUnitCanProduce.AddRange(_currentCanProduce);

            // Card height depends on the compact decision, which uses the same guarded scale and
            // safe-width calculation as UpdatePanelLayout.
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale)) { scale = 1f; }
            float safeWidth = Screen.safeArea.width / scale;
            bool isCompact = HudSidebarLayout.IsCompact(_touchLayout, safeWidth);
            float cardHeight = HudSidebarLayout.CardHeight(isCompact);

            Font legacy = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font resolvedLabel = _labelFont != null ? _labelFont : legacy;
            Font resolvedBody = _bodyFont != null ? _bodyFont : legacy;

            for (int i = 0; i < _currentCanProduce.Count; i++)
            {
                string unitId = _currentCanProduce[i];
                HudBuildCardItem card = HudBuildCardItem.Create(
                    _trainContentRect,
                    unitId,
                    cardHeight,
                    resolvedLabel,
                    resolvedBody,
                    OnUnitClicked,
                    ShowTooltip,
                    HideTooltip);
                _unitCardItems.Add(card);
            }
        }

        /// <summary>
        /// Sets each card's entry, prerequisite text, icon and affordability. Runtime train entries
        /// are used only when the train view clearly describes this producer. Otherwise each card
        /// gets a Locked entry built from UnitDefinitions.
        /// </summary>
        private void UpdateUnitCardVisualStates(string producer)
        {
            // -1 stands for unknown credits when the economy snapshot is unavailable.
            float playerCredits = _economySnapshot.IsAvailable ? (float)_economySnapshot.Credits : -1f;

            bool isTrainAvailable = _trainAvailable;
            long activeBId = isTrainAvailable ? _trainActiveBuildingId : 0L;
            IReadOnlyList<TrainEntrySnapshot> entries = isTrainAvailable ? _trainSnapshots : null;

            // Runtime entries count only if at least one non-empty DefinitionId is in the
            // producer's CanProduce and none falls outside it. Entries with empty ids are ignored.
            // Example: CanProduce [a, b] with entries [a] is accepted, but entries [a, x] are
            // rejected and every card shows Locked.
            bool hasRuntimeEntries = false;
            if (isTrainAvailable && entries != null && entries.Count > 0
                && BuildingDefinitions.TryGet(producer, out BuildingDefinition bDef) && bDef.CanProduce != null)
            {
                int matchCount = 0;
                bool hasUnrelated = false;
                for (int j = 0; j < entries.Count; j++)
                {
                    TrainEntrySnapshot e = entries[j];
                    if (!string.IsNullOrEmpty(e.DefinitionId))
                    {
                        if (System.Linq.Enumerable.Contains(bDef.CanProduce, e.DefinitionId))
                        {
                            matchCount++;
                        }
                        else
                        {
                            hasUnrelated = true;
                            break;
                        }
                    }
                }
                hasRuntimeEntries = matchCount > 0 && !hasUnrelated;
            }

            for (int i = 0; i < _currentCanProduce.Count && i < _unitCardItems.Count; i++)
            {
                string unitId = _currentCanProduce[i];
                HudBuildCardItem card = _unitCardItems[i];

                IHudBuildEntry matchingEntry = null;
                // Units are matched to entries by exact ordinal id. A unit with no entry falls
                // back to the locked path below even when other units matched.
                if (hasRuntimeEntries && entries != null)
                {
                    for (int k = 0; k < entries.Count; k++)
                    {
                        if (string.Equals(entries[k].DefinitionId, unitId, StringComparison.Ordinal))
                        {
                            matchingEntry = entries[k];
                            break;
                        }
                    }
                }

                IHudBuildEntry displayEntry;
                string prerequisiteText;
                if (matchingEntry != null)
                {
                    displayEntry = matchingEntry;
                    prerequisiteText = HudPrerequisiteText.ForUnit(unitId);
                    if (string.IsNullOrEmpty(prerequisiteText))
                    {
                        prerequisiteText = HudPrerequisiteText.BuildingName(producer);
                    }
                }
                else
                {
                    // If no definition is found, the name falls back to the unit id and the cost
                    // and build time to 0. Power is always 0 on locked entries.
                    UnitDefinition uDef = default;
                    UnitDefinitions.TryGet(unitId, out uDef);
                    string dName = uDef != null && !string.IsNullOrEmpty(uDef.DisplayName) ? uDef.DisplayName : unitId;
                    double dCost = uDef != null ? uDef.Cost : 0.0;
                    card.CachedLockedEntry.DefinitionId = unitId;
                    card.CachedLockedEntry.DisplayName = dName;
                    card.CachedLockedEntry.Cost = dCost;
                    card.CachedLockedEntry.State = BuildAvailabilityState.Locked;
                    card.CachedLockedEntry.BuildTime = uDef != null ? uDef.BuildTime : 0.0;
                    card.CachedLockedEntry.Power = 0.0;
                    displayEntry = card.CachedLockedEntry;
                    // Without runtime entries or an active building, the prerequisite text names
                    // the producer building. Otherwise it uses the unit's own prerequisite text,
                    // falling back to the producer name when that is empty.
                    if (!hasRuntimeEntries || activeBId == 0L)
                    {
                        prerequisiteText = HudPrerequisiteText.BuildingName(producer);
                    }
                    else
                    {
                        prerequisiteText = HudPrerequisiteText.ForUnit(unitId);
                        if (string.IsNullOrEmpty(prerequisiteText))
                        {
                            prerequisiteText = HudPrerequisiteText.BuildingName(producer);
                        }
                    }
                }

                // A card marked unresolved asks the resolver on every pass until a sprite comes
                // back. The one-second gap between tries applies only when the card is marked
                // resolved but holds no sprite. An exception leaves the flag as it was.
                if (!card.iconResolved || (card.cachedSprite == null && (Time.unscaledTime - card.lastIconResolveTime) >= 1.0f))
                {
                    card.lastIconResolveTime = Time.unscaledTime;
                    if (_resolveIcon != null)
                    {
                        try
                        {
                            card.cachedSprite = _resolveIcon("unit", unitId);
                            card.iconResolved = (card.cachedSprite != null);
                        }
                        catch (Exception ex)
                        {
                            LogExceptionOnce(ex);
                        }
                    }
                }

                string fallback = HudIconFallback.Unit(unitId);
                // HudIconFallback gives the card something to show when no sprite is cached. The
                // false argument is passed on every call.
                card.UpdateVisuals(displayEntry, false, card.cachedSprite, fallback, prerequisiteText, playerCredits, _lastLocale);
            }
        }

        /// <summary>
        /// Sends the clicked unit id to the train delegate. A missing delegate does nothing, and an
        /// exception is logged once per type.
        /// </summary>
        private void OnUnitClicked(string unitId)
        {
            try
            {
                _requestTrain?.Invoke(unitId);
            }
            catch (Exception ex)
            {
                LogExceptionOnce(ex);
            }
        }

        /// <summary>
        /// Checks low power from the economy snapshot, lays out the unit area for the queue size,
        /// then rebuilds the queue rows only when the active building or the ordered unit ids
        /// change. Otherwise it only pushes progress and blocked state into the existing rows. An
        /// unavailable queue is treated as building 0 with no items.
        /// </summary>
        private void UpdateQueueList()
        {
            bool lowPower = HudEconomyFormat.IsLowPower(_economySnapshot);

            bool isQueueAvailable = _queuesAvailable;
            long activeBId = isQueueAvailable ? _queuesActiveBuildingId : 0L;
            IReadOnlyList<ProductionItemSnapshot> queueItems = isQueueAvailable ? _queueSnapshots : null;
            int itemsCount = queueItems != null ? queueItems.Count : 0;

            // Layout runs before the rows, so a change in row count resizes the queue area in the
            // same frame.
            UpdateUnitAreaLayout(lowPower, itemsCount);

            // Example: the queue goes from [a, b] to [a, b] with new progress, so only progress is
            // updated. When a finishes and the queue becomes [b], the count differs and the rows
            // are rebuilt, which renumbers the indices their cancel buttons capture.
            bool rebuild = _lastQueueBuildingId != activeBId || _cachedQueueUnitIds.Count != itemsCount;
            if (!rebuild && queueItems != null)
            {
                for (int i = 0; i < itemsCount; i++)
                {
                    if (!string.Equals(queueItems[i].UnitId, _cachedQueueUnitIds[i], StringComparison.Ordinal))
                    {
                        rebuild = true;
                        break;
                    }
                }
            }

            // The rebuild also runs when the new state is empty, so old rows are destroyed when
            // the queue goes away.
            if (rebuild)
            {
                RebuildQueueRows(activeBId, queueItems);
                _lastQueueBuildingId = activeBId;
                _cachedQueueUnitIds.Clear();
                if (queueItems != null)
                {
                    for (int i = 0; i < itemsCount; i++)
                    {
                        _cachedQueueUnitIds.Add(queueItems[i].UnitId);
                    }
                }
            }
            else if (queueItems != null)
            {
                // The bound of both counts is a guard. After a rebuild the two counts are equal.
                for (int i = 0; i < itemsCount && i < _queueRowItems.Count; i++)
                {
                    _queueRowItems[i].UpdateProgress(queueItems[i].Progress, queueItems[i].IsBlocked);
                }
            }
        }

        /// <summary>
        /// Re-runs ApplyUnitAreaLayout only when the area height moves by more than half a unit, or
        /// the row count, low-power state or touch flag changes. The half-unit tolerance stops
        /// float noise in rect.height from re-laying the area every frame.
        /// </summary>
        private void UpdateUnitAreaLayout(bool isLowPowerVisible, int rowCount)
        {
            if (_unitContentArea == null)
            {
                return;
            }

            float areaHeight = _unitContentArea.rect.height;
            // _lastUnitAreaHeight starts at -1, so the first call always counts as changed.
            bool changed = Mathf.Abs(areaHeight - _lastUnitAreaHeight) > 0.5f
                || rowCount != _lastLayoutRowCount
                || isLowPowerVisible != _lastLayoutLowPower
                || _touchLayout != _lastLayoutTouch;

            if (changed)
            {
                _lastUnitAreaHeight = areaHeight;
                _lastLayoutRowCount = rowCount;
                _lastLayoutLowPower = isLowPowerVisible;
                _lastLayoutTouch = _touchLayout;
                ApplyUnitAreaLayout(areaHeight, isLowPowerVisible, rowCount);
            }
        }

        /// <summary>
        /// Stacks the unit area from the bottom up. The queue ScrollRect sits 2 units above the
        /// bottom, the title above it, the low-power line above that when shown, and the train list
        /// fills the rest up to 2 units below the top. The queue height is as tall as its rows,
        /// within two limits.
        /// </summary>
        private void ApplyUnitAreaLayout(float areaHeight, bool lowPowerVisible, int rowCount)
        {
            if (_unitContentArea == null)
            {
                return;
            }

            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale)) { scale = 1f; }
            float safeWidth = Screen.safeArea.width / scale;
            bool isCompact = HudSidebarLayout.IsCompact(_touchLayout, safeWidth);
            float cardH = HudSidebarLayout.CardHeight(isCompact);
            float qRowH = HudSidebarLayout.QueueRowHeight(_touchLayout);

            // The queue may take 40% of the area. Before the area has a height, for example on the
            // first frame, the limit is a fixed 200.
            float availableForQueue = areaHeight > 0f ? areaHeight * 0.4f : 200f;
            // Each row takes its height plus 2 for spacing, plus 4 for padding overall. With a
            // hypothetical 24-unit row, 3 rows need 3 × 26 + 4 = 82. In a 300-unit area the 40%
            // limit is 120, so 82 is kept. No rows give 0.
            float queueHeight = Mathf.Min(rowCount > 0 ? (rowCount * (qRowH + 2f)) + 4f : 0f, availableForQueue);

            float lowPowerHeight = lowPowerVisible ? 16f : 0f;
            float titleHeight = 18f;

            // A second limit keeps room for one card row (card height plus 4), the 18-unit title,
            // the low-power line and 8 spare units. The queue never goes below 0 here.
            if (areaHeight > 0f)
            {
                float bpHeight = cardH + 4f;
                float avail = areaHeight - bpHeight - titleHeight - lowPowerHeight - 8f;
                if (avail < 0f) { avail = 0f; }
                if (queueHeight > avail) { queueHeight = avail; }
            }

            // Queue scroll
            if (_queueScrollRect != null)
            {
                RectTransform qRt = _queueScrollRect.GetComponent<RectTransform>();
                qRt.anchorMin = new Vector2(0f, 0f);
                qRt.anchorMax = new Vector2(1f, 0f);
                qRt.pivot = new Vector2(0.5f, 0f);
                qRt.anchoredPosition = new Vector2(0f, 2f);
                qRt.sizeDelta = new Vector2(-4f, queueHeight);
                // A zero-height queue is hidden entirely, not left as an empty strip.
                _queueScrollRect.gameObject.SetActive(queueHeight > 0f);
            }

            // Queue title
            float qTitleY = 2f + queueHeight + (queueHeight > 0f ? 2f : 0f);
            // The title sits 2 units above the queue, or right at the 2-unit base when there is no
            // queue. In the 82-unit example it sits at 2 + 82 + 2 = 86.
            if (_queueTitleText != null)
            {
                RectTransform qtRt = _queueTitleText.GetComponent<RectTransform>();
                qtRt.anchorMin = new Vector2(0f, 0f);
                qtRt.anchorMax = new Vector2(1f, 0f);
                qtRt.pivot = new Vector2(0.5f, 0f);
                qtRt.anchoredPosition = new Vector2(0f, qTitleY);
                qtRt.sizeDelta = new Vector2(-8f, titleHeight);
            }

            // Continuing the example: 86 + 18 + 2 = 106 is the next free height above the title.
            float afterQueueY = qTitleY + titleHeight + 2f;

            // Low power
            if (_lowPowerText != null)
            {
                _lowPowerText.gameObject.SetActive(lowPowerVisible);
                if (lowPowerVisible)
                {
                    RectTransform lpRt = _lowPowerText.GetComponent<RectTransform>();
                    lpRt.anchorMin = new Vector2(0f, 0f);
                    lpRt.anchorMax = new Vector2(1f, 0f);
                    lpRt.pivot = new Vector2(0.5f, 0f);
                    lpRt.anchoredPosition = new Vector2(0f, afterQueueY);
                    lpRt.sizeDelta = new Vector2(-8f, lowPowerHeight);
                    // When low power is shown, the warning takes 16 units at 106 and the train
                    // list starts at 124.
                    afterQueueY += lowPowerHeight + 2f;
                }
            }

            if (_trainScrollRect != null)
            {
                RectTransform tRt = _trainScrollRect.GetComponent<RectTransform>();
                tRt.anchorMin = new Vector2(0f, 0f);
                tRt.anchorMax = new Vector2(1f, 1f);
                tRt.pivot = new Vector2(0.5f, 1f);
                // Both train anchors are stretched, so the list grows or shrinks with the area.
                // Its bottom rides on the stack below, and its top stays 2 units under the area's
                // top.
                tRt.offsetMin = new Vector2(2f, afterQueueY);
                tRt.offsetMax = new Vector2(-2f, -2f);
            }
        }

        /// <summary>
        /// Destroys every queue row GameObject and resets the queue cache keys. A later update then
        /// rebuilds even for an empty queue with building 0.
        /// </summary>
        private void ClearQueueRows()
        {
            _lastQueueBuildingId = -1L;
            _cachedQueueUnitIds.Clear();
            for (int i = 0; i < _queueRowItems.Count; i++)
            {
                if (_queueRowItems[i].root != null)
                {
                    HudCanvasUtil.DestroyOwned(_queueRowItems[i].root);
                }
            }
            _queueRowItems.Clear();
        }

        /// <summary>
        /// Creates one row per snapshot under the queue content. Each row captures the building id,
        /// its one-based position and its unit id, which OnCancelClicked checks before cancelling.
        /// A null list leaves no rows.
        /// </summary>
        private void RebuildQueueRows(long buildingId, IReadOnlyList<ProductionItemSnapshot> items)
        {
            ClearQueueRows();

            if (items == null)
            {
                return;
            }

            float rowH = HudSidebarLayout.QueueRowHeight(_touchLayout);
            Font legacy = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font resolvedLabel = _labelFont != null ? _labelFont : legacy;
            Font resolvedBody = _bodyFont != null ? _bodyFont : legacy;

            for (int i = 0; i < items.Count; i++)
            {
                ProductionItemSnapshot item = items[i];
                // Positions are one-based, so the first queued item is 1, and that is the value
                // sent to the cancel delegates.
                int capturedOneBased = i + 1;
                HudQueueRowItem row = HudQueueRowItem.Create(
                    _queueContentRect,
                    buildingId,
                    capturedOneBased,
                    item.UnitId,
                    item.DisplayName,
                    rowH,
                    _touchLayout,
                    resolvedLabel,
                    resolvedBody,
                    OnCancelClicked);
                row.UpdateProgress(item.Progress, item.IsBlocked);
                _queueRowItems.Add(row);
            }
        }

        /// <summary>
        /// Cancels only if the clicked row still matches the current snapshot: the queue is
        /// available, the active building is the one the row was made for, the index is in range
        /// and the unit id at that index is the same. A row that no longer lines up does nothing,
        /// and no other item is cancelled in its place.
        /// </summary>
        private void OnCancelClicked(long capturedBuildingId, int oneBasedIndex, string capturedUnitId)
        {
            if (_queuesView == null || !_queuesAvailable || _queuesActiveBuildingId != capturedBuildingId)
            {
                return;
            }

            // Example: a row captured as position 2 for unit b checks _queueSnapshots[1]. If the
            // queue has shifted and that slot now holds c, the click is ignored.
            int zeroBased = oneBasedIndex - 1;
            if (zeroBased < 0 || zeroBased >= _queueSnapshots.Count)
            {
                return;
            }
            if (!string.Equals(_queueSnapshots[zeroBased].UnitId, capturedUnitId, StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                // The exact-identity delegate wins when bound. The Bind overloads clear the other
                // delegate, so at most one of them is ever set.
                if (_requestCancelExact != null)
                {
                    _requestCancelExact(oneBasedIndex, capturedUnitId);
                }
                else if (_requestCancel != null)
                {
                    _requestCancel(oneBasedIndex);
                }
            }
            catch (Exception ex)
            {
                LogExceptionOnce(ex);
            }
        }

        // -------- Snapshot structs --------

        private struct EconomySnapshot : IHudEconomyView
        {
            /// <summary>
            /// The snapshot structs implement the view interfaces, so their copies can be passed
            /// wherever those interfaces are expected, as UpdateUnitCardVisualStates does with
            /// train entries. As value types they are copied, not shared, so later changes in the
            /// live views do not reach them within a frame.
            /// </summary>
            public bool IsAvailable { get; set; }
            public double Credits { get; set; }
            public double MaxStorage { get; set; }
            public double EnergyProduced { get; set; }
            public double EnergyConsumed { get; set; }
        }

        /// <summary>
        /// One queue item as copied in SnapshotViews. UnitId, Progress and IsBlocked feed the row
        /// diff and progress updates. DisplayName goes to new rows.
        /// </summary>
        private struct ProductionItemSnapshot : IHudProductionItem
        {
            public string UnitId { get; set; }
            public string DisplayName { get; set; }
            public float Progress { get; set; }
            public bool IsBlocked { get; set; }
            public int QueueIndex { get; set; }
        }

        /// <summary>
        /// One train entry as copied in SnapshotViews. It is boxed when assigned to IHudBuildEntry
        /// for a card.
        /// </summary>
        private struct TrainEntrySnapshot : IHudBuildEntry
        {
            public string DefinitionId { get; set; }
            public string DisplayName { get; set; }
            public double Cost { get; set; }
            public BuildAvailabilityState State { get; set; }
            public double BuildTime { get; set; }
            public double Power { get; set; }
        }
    }
}
