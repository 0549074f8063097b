/*
 * Shows a bottom HUD panel that describes the current selection and turns its buttons into game
 * commands. Awake builds the whole UI tree in code. Each Update calls Refresh, which checks
 * screen, safe area and scale every frame but rebuilds content at most every 0.25 s, unless a
 * setter or a locale change forces it sooner. Content is rebuilt from the bound projection
 * delegate and SelectionState, as either a units view or a building view. Clicks and the public
 * Request methods re-read the projection, keep only the local player's units and pass a
 * CommandKind and payload to the bound request delegate.
 */
namespace CrystalCommand.UI
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Text;
    using CrystalCommand.Core;
    using CrystalCommand.Definitions;
    using CrystalCommand.Input;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// After Dispose every public setter returns at once. Setters that change what is shown reset
    /// _nextUpdateTime to 0, so the next Refresh skips the 0.25 s throttle and recomputes straight
    /// away.
    /// </summary>
    public sealed class SelectionPanel : MonoBehaviour
    {
        /// <summary>
        /// Called on every content refresh and on every command request to get the current
        /// projection. If it throws while rendering, the exception is logged once per type and the
        /// panel hides because the projection is null.
        /// </summary>
        private Func<ViewProjection> _view;
        private SelectionState _selection;
        /// <summary>
        /// Receives every command the panel issues. Each Request method that uses it returns true
        /// only after calling it at least once.
        /// </summary>
        private Action<CommandKind, CommandPayload> _request;
        /// <summary>
        /// Supplies the local owner id plus per-unit ability and transport snapshots. Without it,
        /// command requests that need TryGetLocalOwner return false, and rendering treats no
        /// selected unit as the player's own.
        /// </summary>
        private IHudSelectionHostView _hostView;
        private Font _labelFont;
        private Font _bodyFont;
        /// <summary>
        /// When _touch and _buildModeActive are both true, RecomputePanelContent hides the panel.
        /// Touch also changes button sizes, labels and icons in the layout pass.
        /// </summary>
        private bool _touch;
        private bool _buildModeActive;
        /// <summary>
        /// Widths kept free on the bottom-left and bottom-right. They are passed to
        /// HudResponsiveLayout.CalculateSelectionGeometry each time the panel is laid out.
        /// </summary>
        private float _reservedLeft;
        private float _reservedRight;
        private bool _visible = true;
        private bool _disposed;

        /// <summary>
        /// Holds the bool returned by HudCanvasUtil.EnsureCanvas. When it is true, EnsureHierarchy
        /// sets the canvas sorting order to 10, and the value is passed on to
        /// HudCanvasUtil.UpdateScale whenever the screen changes.
        /// </summary>
        private bool _ownsCanvas;
        private Canvas _canvas;
        private RectTransform _safeAreaRect;
        private RectTransform _panelRoot;
        private Image _panelBg;
        private Text _infoText;
        private RectTransform _infoTextRect;

        private Button _abilityButton;
        private RectTransform _abilityButtonRect;
        private Image _abilityButtonBg;
        private Outline _abilityButtonOutline;
        private Text _abilityButtonText;

        private Button _unloadButton;
        private RectTransform _unloadButtonRect;
        private Image _unloadButtonBg;
        private Text _unloadButtonText;

        private Button _closeButton;
        private RectTransform _closeButtonRect;
        /// <summary>
        /// Raised only by RequestFpsPossession, with the single own unit found by the last content
        /// refresh.
        /// </summary>
        public Action<EntityKey> OnRequestPossession;
        private Button _fpsButton;
        private RectTransform _fpsButtonRect;
        private Image _fpsButtonBg;
        private Outline _fpsButtonOutline;
        private Text _fpsButtonText;

        private Button _decoyButton;
        private RectTransform _decoyButtonRect;
        private Image _decoyButtonBg;
        private Text _decoyButtonText;
        /// <summary>
        /// Width shared by the truck-mode ability button, the supply variant of the unload button
        /// and the decoy button. Each toolbar slot adds a 6-unit gap to its width.
        /// </summary>
        private const float SupplyButtonWidth = 62f;
        /// <summary>
        /// One icon Image per button RectTransform. SetButtonContent creates each icon the first
        /// time that button is given an icon, then reuses it and only toggles it on or off
        /// afterwards.
        /// </summary>
        private readonly Dictionary<RectTransform, Image> _buttonIcons = new Dictionary<RectTransform, Image>();
        /// <summary>
        /// Signature of the truck-mode content last drawn on the ability button, such as "icon:+on"
        /// on touch. It is null while the button shows normal ability content, so leaving truck
        /// mode can be detected.
        /// </summary>
        private string _cachedTruckLabel;
        /// <summary>
        /// Set on every units render. A non-null value switches the unload button to its supply
        /// variant: a labelled or icon button SupplyButtonWidth wide instead of the 44-wide arrow.
        /// </summary>
        private string _supplyUnloadLabel;
        private bool _supplyDeployed;
        /// <summary>
        /// Holds "DeployMcv", "Reclaim" or null. The decoy button's click handler sends
        /// RequestTacticalAbility when this is set and RequestLoadDecoy otherwise.
        /// </summary>
        private string _tacticalAbility;
        /// <summary>
        /// True only when every own selected engineer is in the projection's reclaim-armed list. It
        /// switches the decoy button to its green colour and the "on" label.
        /// </summary>
        private bool _tacticalArmed;

        /// <summary>
        /// The last seen safe area, screen size and canvas scale factor. UpdateScaleAndSafeArea
        /// compares against them so it rescales and relays out only when one of them changes.
        /// </summary>
        private Rect _lastScreenSafeArea;
        private Vector2 _lastScreenSize;
        private float _lastScaleFactor;
        /// <summary>
        /// Text last written to the info label. Both render paths compare against it so
        /// InfoText.text is assigned only when the content really differs.
        /// </summary>
        private string _cachedText = string.Empty;
        /// <summary>
        /// Unscaled time before which Refresh skips recomputing. Setting it to 0 makes the next
        /// Refresh recompute at once.
        /// </summary>
        private float _nextUpdateTime;
        /// <summary>
        /// Starts at the enum value -1. Refresh compares it with the current locale, and any
        /// mismatch bypasses the throttle so a language switch shows up on the next frame.
        /// </summary>
        private UiLocale _lastLocale = (UiLocale)(-1);
        /// <summary>
        /// True while the last render chose to show the panel. It is kept apart from the
        /// GameObject's active state so IsPanelShown can require both.
        /// </summary>
        private bool _isPanelShown;

        /// <summary>
        /// Copied from the last geometry result, in both UpdatePanelGeometry and ApplyGeometry.
        /// </summary>
        private bool _isElevated;
        public bool IsElevated => _isElevated;
        /// <summary>
        /// True only when the panel is not disposed, is visible, was last rendered as shown, and
        /// its root object exists and is active.
        /// </summary>
        public bool IsPanelShown => !_disposed && _visible && _isPanelShown && _panelRoot != null && _panelRoot.gameObject.activeSelf;

        /// <summary>
        /// Inputs of the last normal-mode ability button render. The button's text and colours are
        /// rebuilt only when mode, kind, seconds, touch layout or locale changes. A seconds value
        /// of -1 never matches, because the render produces 0 for Ready and at least 1 otherwise.
        /// </summary>
        private AbilityButtonMode _cachedAbilityMode;
        private UnitAbilityKind _cachedAbilityKind;
        private int _cachedAbilitySeconds = -1;
        private bool _cachedAbilityTouch;
        private UiLocale _cachedAbilityLocale = (UiLocale)(-1);

        /// <summary>
        /// Exception types already logged. LogExceptionOnce adds to it so each type reaches the
        /// Unity log once for the life of this component.
        /// </summary>
        private readonly HashSet<Type> _loggedExceptions = new HashSet<Type>();
        /// <summary>
        /// Entities of the last projection indexed by key. IndexProjection rebuilds it from scratch
        /// before every render and every command request.
        /// </summary>
        private readonly Dictionary<EntityKey, ViewEntityDto> _cachedEntities = new Dictionary<EntityKey, ViewEntityDto>();
        /// <summary>
        /// Own selected units present in the last units render. It is cleared at the start of every
        /// recompute, so any early exit leaves RequestFpsPossession with nothing to possess.
        /// </summary>
        private readonly List<EntityKey> _visibleOwnUnitKeys = new List<EntityKey>();
        private readonly List<long> _visibleOwnUnitIds = new List<long>();
        /// <summary>
        /// Every selected unit found in the projection, whatever its owner. Its count is the
        /// "Selected" number, and an empty list hides the panel.
        /// </summary>
        private readonly List<long> _allVisibleSelectedUnitIds = new List<long>();
        /// <summary>
        /// Unit definition ids in first-seen selection order, with their counts. A selection of two
        /// tanks then one truck yields the lines "2× tank" then "1× truck".
        /// </summary>
        private readonly List<string> _orderedUnitTypes = new List<string>();
        private readonly Dictionary<string, int> _unitTypeCounts = new Dictionary<string, int>();
        /// <summary>
        /// Reused builder for the info text, cleared at the start of each render.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(256);

        /// <summary>
        /// Builds the UI tree before the first frame. Refresh calls EnsureHierarchy too, but it
        /// returns at once while _panelRoot exists.
        /// </summary>
        private void Awake()
        {
            EnsureHierarchy();
        }

        private void Update()
        {
            Refresh();
        }

        private void OnDestroy()
        {
            // Dispose is guarded by _disposed, so an earlier explicit Dispose makes this call a
            // no-op.
            Dispose();
        }

        /// <summary>
        /// No arguments are null-checked. With a null view or selection, RecomputePanelContent
        /// hides the panel and the Request methods return false. Resetting _nextUpdateTime makes
        /// the next Refresh render at once.
        /// </summary>
        public void Bind(
            Func<ViewProjection> view,
            SelectionState selection,
            Action<CommandKind, CommandPayload> request)
        {
            if (_disposed) return;
            _view = view;
            _selection = selection;
            _request = request;
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// A host view is needed before any unit counts as the player's own, so setting it forces
        /// an immediate recompute.
        /// </summary>
        public void SetHostView(IHudSelectionHostView host)
        {
            if (_disposed) return;
            _hostView = host;
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// Either font may be null; ApplyFonts then falls back to the built-in runtime font for
        /// that role.
        /// </summary>
        public void SetFonts(Font labelFont, Font bodyFont)
        {
            if (_disposed) return;
            _labelFont = labelFont;
            _bodyFont = bodyFont;
            ApplyFonts();
        }

        /// <summary>
        /// Relays the panel out immediately and forces a content refresh, because touch mode
        /// changes button widths and heights, hint text and icon use.
        /// </summary>
        public void SetTouchLayout(bool touch)
        {
            if (_disposed || _touch == touch) return;
            _touch = touch;
            _nextUpdateTime = 0f;
            UpdatePanelGeometry();
        }

        /// <summary>
        /// Only changes the result when touch layout is on, because the panel is hidden just for
        /// touch combined with build mode.
        /// </summary>
        public void SetBuildModeActive(bool active)
        {
            if (_disposed || _buildModeActive == active) return;
            _buildModeActive = active;
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// Approximate float comparison avoids a relayout when the host sends the same reservations
        /// again.
        /// </summary>
        public void SetBottomReservations(float left, float right)
        {
            if (_disposed) return;
            if (Mathf.Approximately(_reservedLeft, left) && Mathf.Approximately(_reservedRight, right)) return;
            _reservedLeft = left;
            _reservedRight = right;
            UpdatePanelGeometry();
        }

        /// <summary>
        /// Hiding deactivates the root at once. Showing does not activate it: the forced Refresh
        /// that follows re-renders, and that render decides whether the panel appears.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_disposed || _visible == visible) return;
            _visible = visible;
            if (!visible && _panelRoot != null)
            {
                _panelRoot.gameObject.SetActive(false);
            }
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// Sends one UnitsAbility command with a null ability name for the player's selected units
        /// that either have an ability in UnitDefinitions or are supply trucks. Units missing from
        /// the projection or owned by others are skipped, and there is no size cap.
        /// </summary>
        public bool RequestAbility()
        {
            if (_disposed || !_visible || _request == null || _view == null || _selection == null) return false;
            try
            {
                if (_hostView == null || !_hostView.TryGetLocalOwner(out long localPlayer)) return false;
                ViewProjection proj = _view();
                if (proj?.Entities == null) return false;
                IndexProjection(proj);
                ReadOnlyCollection<EntityKey> selUnits = _selection.SelectedUnits;
                if (selUnits == null || selUnits.Count == 0) return false;
                List<long> requestIds = new List<long>();
                for (int i = 0; i < selUnits.Count; i++)
                {
                    EntityKey key = selUnits[i];
                    if (!_cachedEntities.TryGetValue(key, out ViewEntityDto entity) || entity == null) continue;
                    if (entity.Owner != localPlayer) continue;
                    // A unit with no definition, or a definition without an Ability, is still
                    // included if SupplyConfig counts it as a truck.
                    if (!UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition def) || def?.Ability == null)
                    {
                        if (!SupplyConfig.IsTruck(entity.DefinitionId)) continue;
                    }
                    requestIds.Add(key.Id);
                }
                if (requestIds.Count == 0) return false;
                _request(CommandKind.UnitsAbility, CommandPayload.UnitsAbility(requestIds.ToArray(), null));
                return true;
            }
            catch (Exception exception)
            {
                LogExceptionOnce(exception);
                return false;
            }
        }

        /// <summary>
        /// Sends one Unload command per own selected transport, truck or decoy. Own garrisoned
        /// units are instead gathered into a single Ungarrison command. The method returns true if
        /// any command was sent.
        /// </summary>
        public bool RequestUnload()
        {
            if (_disposed || !_visible || _request == null || _view == null || _selection == null) return false;
            try
            {
                if (_hostView == null || !_hostView.TryGetLocalOwner(out long localPlayer)) return false;
                ViewProjection proj = _view();
                if (proj?.Entities == null) return false;
                IndexProjection(proj);
                ReadOnlyCollection<EntityKey> selUnits = _selection.SelectedUnits;
                if (selUnits == null || selUnits.Count == 0) return false;
                bool issued = false;
                List<long> garrisonedIds = null;
                for (int i = 0; i < selUnits.Count; i++)
                {
                    EntityKey key = selUnits[i];
                    if (!_cachedEntities.TryGetValue(key, out ViewEntityDto entity) || entity == null) continue;
                    if (entity.Owner != localPlayer) continue;
                    // Garrisoned units go only to the Ungarrison list and are never unloaded
                    // individually, even if they are also transports.
                    if (entity.IsGarrisoned)
                    {
                        garrisonedIds ??= new List<long>();
                        // Only the first 30 garrisoned units are kept. With 45 garrisoned units
                        // selected, one Ungarrison carries 30 ids and the other 15 are dropped.
                        if (garrisonedIds.Count < 30) garrisonedIds.Add(key.Id);
                        continue;
                    }
                    // A unit passes if its definition marks it as a transport; otherwise only
                    // trucks and decoys get an Unload.
                    if (!UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition def) || def == null || def.IsTransport != true)
                    {
                        if (!SupplyConfig.IsTruck(entity.DefinitionId) && !SupplyConfig.IsDecoy(entity.DefinitionId)) continue;
                    }
                    _request(CommandKind.Unload, CommandPayload.Entity(key));
                    issued = true;
                }
                if (garrisonedIds != null)
                {
                    _request(CommandKind.Ungarrison, CommandPayload.Units(garrisonedIds.ToArray()));
                    issued = true;
                }
                return issued;
            }
            catch (Exception exception)
            {
                LogExceptionOnce(exception);
                return false;
            }
        }

        /// <summary>
        /// Does not re-read the projection. It relies on the own-unit list from the last content
        /// refresh, which can be up to 0.25 s old, and succeeds only when that list holds exactly
        /// one unit.
        /// </summary>
        public bool RequestFpsPossession()
        {
            if (_disposed || !_visible)
            {
                return false;
            }

            if (_visibleOwnUnitKeys.Count == 1)
            {
                OnRequestPossession?.Invoke(_visibleOwnUnitKeys[0]);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends DeployMcv for own selected MCVs if there are any; otherwise it sends Reclaim for
        /// own selected engineers. The two lists are never combined into one command.
        /// </summary>
        public bool RequestTacticalAbility()
        {
            if (_disposed || !_visible || _request == null || _view == null || _selection == null) return false;
            try
            {
                if (_hostView == null || !_hostView.TryGetLocalOwner(out long localPlayer)) return false;
                ViewProjection proj = _view();
                if (proj?.Entities == null) return false;
                IndexProjection(proj);
                ReadOnlyCollection<EntityKey> selUnits = _selection.SelectedUnits;
                if (selUnits == null || selUnits.Count == 0) return false;
                List<long> mcvIds = new List<long>();
                List<long> engineerIds = new List<long>();
                // The cap of 30 covers both lists together. With 20 MCVs and 20 engineers in that
                // order, scanning stops after the 10th engineer, yet only the 20 MCV ids are sent.
                for (int i = 0; i < selUnits.Count && mcvIds.Count + engineerIds.Count < 30; i++)
                {
                    if (!_cachedEntities.TryGetValue(selUnits[i], out ViewEntityDto entity) || entity == null) continue;
                    if (entity.Owner != localPlayer) continue;
                    if (entity.DefinitionId == "MCV") mcvIds.Add(selUnits[i].Id);
                    else if (entity.DefinitionId == "Engineer") engineerIds.Add(selUnits[i].Id);
                }
                if (mcvIds.Count > 0)
                {
                    _request(CommandKind.UnitsAbility, CommandPayload.UnitsAbility(mcvIds.ToArray(), "DeployMcv"));
                    return true;
                }
                if (engineerIds.Count > 0)
                {
                    _request(CommandKind.UnitsAbility, CommandPayload.UnitsAbility(engineerIds.ToArray(), "Reclaim"));
                    return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                LogExceptionOnce(exception);
                return false;
            }
        }

        /// <summary>
        /// Sends a single LoadDecoy ability for up to 30 own selected trucks. Other units in the
        /// selection are ignored.
        /// </summary>
        public bool RequestLoadDecoy()
        {
            if (_disposed || !_visible || _request == null || _view == null || _selection == null) return false;
            try
            {
                if (_hostView == null || !_hostView.TryGetLocalOwner(out long localPlayer)) return false;
                ViewProjection proj = _view();
                if (proj?.Entities == null) return false;
                IndexProjection(proj);
                ReadOnlyCollection<EntityKey> selUnits = _selection.SelectedUnits;
                if (selUnits == null || selUnits.Count == 0) return false;
                List<long> ids = new List<long>();
                for (int i = 0; i < selUnits.Count && ids.Count < 30; i++)
                {
                    if (!_cachedEntities.TryGetValue(selUnits[i], out ViewEntityDto entity) || entity == null) continue;
                    if (entity.Owner != localPlayer || !SupplyConfig.IsTruck(entity.DefinitionId)) continue;
                    ids.Add(selUnits[i].Id);
                }
                if (ids.Count == 0) return false;
                _request(CommandKind.UnitsAbility, CommandPayload.UnitsAbility(ids.ToArray(), "LoadDecoy"));
                return true;
            }
            catch (Exception exception)
            {
                LogExceptionOnce(exception);
                return false;
            }
        }

        public bool RequestStop()
        {
            return RequestUnitCommandSimple(CommandKind.Stop);
        }

        public bool RequestScatter()
        {
            return RequestUnitCommandSimple(CommandKind.Scatter);
        }

        /// <summary>
        /// Same filtering as Stop and Scatter, through CollectUnitIdsForRequest, but the payload
        /// also carries the chosen stance.
        /// </summary>
        public bool RequestStance(UnitStance stance)
        {
            if (_disposed || !_visible || _request == null || _view == null || _selection == null) return false;
            try
            {
                long[] ids = CollectUnitIdsForRequest();
                if (ids.Length == 0) return false;
                _request(CommandKind.SetStance, CommandPayload.UnitsStance(ids, stance));
                return true;
            }
            catch (Exception exception)
            {
                LogExceptionOnce(exception);
                return false;
            }
        }

        /// <summary>
        /// Shared body for commands whose payload is just the unit ids. The guard makes sure
        /// _selection is non-null before CollectUnitIdsForRequest reads it.
        /// </summary>
        private bool RequestUnitCommandSimple(CommandKind kind)
        {
            if (_disposed || !_visible || _request == null || _view == null || _selection == null) return false;
            try
            {
                long[] ids = CollectUnitIdsForRequest();
                if (ids.Length == 0) return false;
                _request(kind, CommandPayload.Units(ids));
                return true;
            }
            catch (Exception exception)
            {
                LogExceptionOnce(exception);
                return false;
            }
        }

        /// <summary>
        /// Returns the ids of selected units found in the projection, with no count cap. The owner
        /// filter applies only when the host view reports a local owner; if it cannot, every found
        /// unit is included.
        /// </summary>
        private long[] CollectUnitIdsForRequest()
        {
            ViewProjection proj = _view != null ? _view() : null;
            if (proj?.Entities == null) return Array.Empty<long>();

            IndexProjection(proj);
            ReadOnlyCollection<EntityKey> selUnits = _selection.SelectedUnits;
            if (selUnits == null || selUnits.Count == 0) return Array.Empty<long>();

            long localOwner = 0;
            bool hasOwner = _hostView != null && _hostView.TryGetLocalOwner(out localOwner);

            List<long> validIds = new List<long>();
            for (int i = 0; i < selUnits.Count; i++)
            {
                EntityKey key = selUnits[i];
                if (!_cachedEntities.TryGetValue(key, out ViewEntityDto entity) || entity == null) continue;
                if (hasOwner && entity.Owner != localOwner) continue;
                validIds.Add(key.Id);
            }
            return validIds.ToArray();
        }

        /// <summary>
        /// Hierarchy and screen checks run every frame so the layout follows resizes at once. Only
        /// content recompute is throttled.
        /// </summary>
        public void Refresh()
        {
            if (_disposed) return;
            EnsureHierarchy();
            UpdateScaleAndSafeArea();

            // Example: after a recompute at t = 10.0 the next happens at 10.25 or later. Frames in
            // between return here unless the locale has changed or a setter reset the timer to 0.
            if (Time.unscaledTime < _nextUpdateTime && LocaleAdapter.CurrentLocale == _lastLocale) return;
            _nextUpdateTime = Time.unscaledTime + 0.25f;
            _lastLocale = LocaleAdapter.CurrentLocale;

            RecomputePanelContent();
        }

        /// <summary>
        /// Does not check _disposed. It empties the text and entity caches and resets the ability
        /// mode to None, so the next render writes the info text and rebuilds the ability button
        /// from scratch.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            _cachedText = string.Empty;
            _isPanelShown = false;
            _cachedAbilityMode = AbilityButtonMode.None;
            if (_panelRoot != null)
            {
                _panelRoot.gameObject.SetActive(false);
            }
            _cachedEntities.Clear();
            _nextUpdateTime = 0f;
        }

        /// <summary>
        /// Clearing the delegates and host view drops references to the game state. After this,
        /// Refresh returns before EnsureHierarchy, so the nulled _panelRoot never triggers a
        /// rebuild.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Disabling the behaviour stops Unity from calling Update from now on.
            enabled = false;

            _view = null;
            _selection = null;
            _request = null;
            _hostView = null;

            if (_panelRoot != null)
            {
                UnityEngine.Object.Destroy(_panelRoot.gameObject);
                _panelRoot = null;
            }
            if (_safeAreaRect != null)
            {
                UnityEngine.Object.Destroy(_safeAreaRect.gameObject);
                _safeAreaRect = null;
            }
        }

        /// <summary>
        /// Runs only while _panelRoot is null. It builds SafeArea, then SelectionPanelRoot, then
        /// the info text and five buttons. Every button except close starts inactive until the
        /// first layout pass decides what to show.
        /// </summary>
        private void EnsureHierarchy()
        {
            if (_panelRoot != null) return;

            // The returned bool becomes _ownsCanvas; the canvas reference is filled in through the
            // out parameter.
            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);
            if (_ownsCanvas && _canvas != null)
            {
                _canvas.sortingOrder = 10;
            }

            // Every other element is a child of this rect. Its size is what UpdatePanelGeometry
            // lays the panel out inside.
            GameObject safeGo = new GameObject("SafeArea", typeof(RectTransform));
            safeGo.transform.SetParent(transform, false);
            _safeAreaRect = safeGo.GetComponent<RectTransform>();
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);

            GameObject panelGo = new GameObject("SelectionPanelRoot", typeof(RectTransform), typeof(Image), typeof(Outline));
            panelGo.transform.SetParent(_safeAreaRect, false);
            _panelRoot = panelGo.GetComponent<RectTransform>();
            _panelBg = panelGo.GetComponent<Image>();
            _panelBg.color = new Color(0.0784f, 0.0863f, 0.0706f, 0.92f);
            _panelBg.raycastTarget = true;
            Outline panelOutline = panelGo.GetComponent<Outline>();
            panelOutline.effectColor = new Color(0.2745f, 0.2902f, 0.2275f, 1f);
            panelOutline.effectDistance = new Vector2(1f, -1f);

            // Fills the panel; its offsets are set later by the button layout to keep clear of the
            // buttons. Best fit shrinks the text from 12 down to 8 before the bottom gets cut off.
            GameObject infoGo = new GameObject("InfoText", typeof(RectTransform), typeof(Text));
            infoGo.transform.SetParent(_panelRoot, false);
            _infoTextRect = infoGo.GetComponent<RectTransform>();
            _infoTextRect.anchorMin = Vector2.zero;
            _infoTextRect.anchorMax = Vector2.one;
            _infoText = infoGo.GetComponent<Text>();
            _infoText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _infoText.verticalOverflow = VerticalWrapMode.Truncate;
            _infoText.resizeTextForBestFit = true;
            _infoText.resizeTextMinSize = 8;
            _infoText.resizeTextMaxSize = 12;
            _infoText.raycastTarget = false;
            _infoText.color = new Color(0.8824f, 0.9020f, 0.9216f, 1f);
            _infoText.alignment = TextAnchor.UpperLeft;
            _infoText.fontSize = 12;

            // A single button that serves both normal unit abilities and truck support mode. Its
            // listener always calls RequestAbility, whichever mode it is drawn in.
            GameObject abilityGo = new GameObject(
                "AbilityButton",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline));
            abilityGo.transform.SetParent(_panelRoot, false);
            _abilityButtonRect = abilityGo.GetComponent<RectTransform>();
            _abilityButtonBg = abilityGo.GetComponent<Image>();
            _abilityButtonBg.raycastTarget = true;
            _abilityButton = abilityGo.GetComponent<Button>();
            _abilityButtonOutline = abilityGo.GetComponent<Outline>();
            _abilityButtonOutline.effectDistance = new Vector2(1f, -1f);
            _abilityButton.onClick.AddListener(() => { RequestAbility(); });

            GameObject abilityTextGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            abilityTextGo.transform.SetParent(_abilityButtonRect, false);
            RectTransform abilityTextRect = abilityTextGo.GetComponent<RectTransform>();
            abilityTextRect.anchorMin = Vector2.zero;
            abilityTextRect.anchorMax = Vector2.one;
            abilityTextRect.offsetMin = Vector2.zero;
            abilityTextRect.offsetMax = Vector2.zero;
            _abilityButtonText = abilityTextGo.GetComponent<Text>();
            _abilityButtonText.alignment = TextAnchor.MiddleCenter;
            _abilityButtonText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _abilityButtonText.verticalOverflow = VerticalWrapMode.Truncate;
            _abilityButtonText.resizeTextForBestFit = false;
            _abilityButtonText.raycastTarget = false;
            _abilityButtonText.fontSize = 11;

            _abilityButtonRect.gameObject.SetActive(false);

            // Starts showing the down-arrow glyph at size 24. The layout pass switches it to the
            // supply label or icon when trucks or decoys are selected.
            GameObject unloadGo = new GameObject(
                "UnloadButton",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline));
            unloadGo.transform.SetParent(_panelRoot, false);
            _unloadButtonRect = unloadGo.GetComponent<RectTransform>();
            _unloadButtonBg = unloadGo.GetComponent<Image>();
            _unloadButtonBg.raycastTarget = true;
            _unloadButtonBg.color = new Color(0.1490f, 0.1725f, 0.1333f, 1f);
            _unloadButton = unloadGo.GetComponent<Button>();
            Outline unloadOutline = unloadGo.GetComponent<Outline>();
            unloadOutline.effectColor = new Color(0.2745f, 0.2902f, 0.2275f, 1f);
            unloadOutline.effectDistance = new Vector2(1f, -1f);
            _unloadButton.onClick.AddListener(() => { RequestUnload(); });

            GameObject unloadTextGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            unloadTextGo.transform.SetParent(_unloadButtonRect, false);
            RectTransform unloadTextRect = unloadTextGo.GetComponent<RectTransform>();
            unloadTextRect.anchorMin = Vector2.zero;
            unloadTextRect.anchorMax = Vector2.one;
            unloadTextRect.offsetMin = Vector2.zero;
            unloadTextRect.offsetMax = Vector2.zero;
            _unloadButtonText = unloadTextGo.GetComponent<Text>();
            _unloadButtonText.alignment = TextAnchor.MiddleCenter;
            _unloadButtonText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _unloadButtonText.verticalOverflow = VerticalWrapMode.Truncate;
            _unloadButtonText.resizeTextForBestFit = false;
            _unloadButtonText.raycastTarget = false;
            _unloadButtonText.fontSize = 24;
            _unloadButtonText.color = new Color(0.8824f, 0.9020f, 0.9216f, 1f);
            _unloadButtonText.text = "↓";

            _unloadButtonRect.gameObject.SetActive(false);

            GameObject decoyGo = new GameObject(
                "DecoyButton",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline));
            decoyGo.transform.SetParent(_panelRoot, false);
            _decoyButtonRect = decoyGo.GetComponent<RectTransform>();
            _decoyButtonBg = decoyGo.GetComponent<Image>();
            _decoyButtonBg.raycastTarget = true;
            _decoyButtonBg.color = new Color(0.1176f, 0.2039f, 0.2745f, 1f);
            _decoyButton = decoyGo.GetComponent<Button>();
            Outline decoyOutline = decoyGo.GetComponent<Outline>();
            decoyOutline.effectColor = new Color(0.3529f, 0.6667f, 0.8627f, 1f);
            decoyOutline.effectDistance = new Vector2(1f, -1f);
            // One button with two roles, chosen by _tacticalAbility as set by the last units
            // render: MCV or engineer action, or loading a decoy onto trucks.
            _decoyButton.onClick.AddListener(() =>
            {
                if (_tacticalAbility != null) RequestTacticalAbility();
                else RequestLoadDecoy();
            });

            GameObject decoyTextGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            decoyTextGo.transform.SetParent(_decoyButtonRect, false);
            RectTransform decoyTextRect = decoyTextGo.GetComponent<RectTransform>();
            decoyTextRect.anchorMin = Vector2.zero;
            decoyTextRect.anchorMax = Vector2.one;
            decoyTextRect.offsetMin = Vector2.zero;
            decoyTextRect.offsetMax = Vector2.zero;
            _decoyButtonText = decoyTextGo.GetComponent<Text>();
            _decoyButtonText.alignment = TextAnchor.MiddleCenter;
            _decoyButtonText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _decoyButtonText.verticalOverflow = VerticalWrapMode.Truncate;
            _decoyButtonText.raycastTarget = false;
            _decoyButtonText.fontSize = 11;
            _decoyButtonText.color = new Color(0.8824f, 0.9412f, 1f, 1f);
            _decoyButtonRect.gameObject.SetActive(false);

            // Sends possession only through OnRequestPossession. The layout shows this button only
            // when exactly one own, non-garrisoned unit is selected.
            GameObject fpsGo = new GameObject(
                "FpsButton",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline));
            fpsGo.transform.SetParent(_panelRoot, false);
            _fpsButtonRect = fpsGo.GetComponent<RectTransform>();
            _fpsButtonBg = fpsGo.GetComponent<Image>();
            _fpsButtonBg.raycastTarget = true;
            _fpsButtonBg.color = new Color(0.0980f, 0.1961f, 0.2549f, 1f);
            _fpsButton = fpsGo.GetComponent<Button>();
            _fpsButtonOutline = fpsGo.GetComponent<Outline>();
            _fpsButtonOutline.effectColor = new Color(0.2353f, 0.5882f, 0.7059f, 1f);
            _fpsButtonOutline.effectDistance = new Vector2(1f, -1f);
            _fpsButton.onClick.AddListener(() => { RequestFpsPossession(); });

            GameObject fpsTextGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            fpsTextGo.transform.SetParent(_fpsButtonRect, false);
            RectTransform fpsTextRect = fpsTextGo.GetComponent<RectTransform>();
            fpsTextRect.anchorMin = Vector2.zero;
            fpsTextRect.anchorMax = Vector2.one;
            fpsTextRect.offsetMin = Vector2.zero;
            fpsTextRect.offsetMax = Vector2.zero;
            _fpsButtonText = fpsTextGo.GetComponent<Text>();
            _fpsButtonText.alignment = TextAnchor.MiddleCenter;
            _fpsButtonText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _fpsButtonText.verticalOverflow = VerticalWrapMode.Truncate;
            _fpsButtonText.raycastTarget = false;
            _fpsButtonText.fontSize = 11;
            _fpsButtonText.color = new Color(0.8627f, 0.9412f, 1f, 1f);

            _fpsButtonRect.gameObject.SetActive(false);

            // The close button is fixed in the top-right corner at 44x44, 4 units in from the
            // edges. The layout keeps 52 units free for it on the right.
            GameObject closeGo = new GameObject(
                "CloseButton",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline));
            closeGo.transform.SetParent(_panelRoot, false);
            _closeButtonRect = closeGo.GetComponent<RectTransform>();
            _closeButtonRect.anchorMin = _closeButtonRect.anchorMax = Vector2.one;
            _closeButtonRect.pivot = Vector2.one;
            _closeButtonRect.sizeDelta = new Vector2(44f, 44f);
            _closeButtonRect.anchoredPosition = new Vector2(-4f, -4f);
            Image closeImg = closeGo.GetComponent<Image>();
            closeImg.color = new Color(0.1882f, 0.1176f, 0.1020f, 1f);
            closeImg.raycastTarget = true;
            Outline closeOutline = closeGo.GetComponent<Outline>();
            closeOutline.effectColor = new Color(0.4314f, 0.3137f, 0.2275f, 1f);
            closeOutline.effectDistance = new Vector2(1f, -1f);
            _closeButton = closeGo.GetComponent<Button>();
            _closeButton.onClick.AddListener(() => { RequestDeselect(); });
            HudGlyphs.Cross(_closeButtonRect, 18f, 3f, new Color(1f, 0.78f, 0.30f, 1f));

            // The panel starts hidden; the first render decides whether it appears.
            ApplyFonts();
            UpdatePanelGeometry();
            _panelRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clears both unit and building selection. It returns whether anything was selected,
        /// checked before Clear runs, and hides the panel at once instead of waiting for the next
        /// refresh.
        /// </summary>
        public bool RequestDeselect()
        {
            if (_disposed || _selection == null) return false;
            bool changed = _selection.SelectedUnits.Count > 0 || _selection.SelectedBuilding.HasValue;
            _selection.Clear();
            _cachedText = string.Empty;
            SetPanelActive(false);
            _nextUpdateTime = 0f;
            return changed;
        }

        /// <summary>
        /// The label font applies to every button text and the body font to the info text. A null
        /// font falls back to the built-in LegacyRuntime.ttf.
        /// </summary>
        private void ApplyFonts()
        {
            Font builtInFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font finalLabelFont = _labelFont != null ? _labelFont : builtInFont;
            Font finalBodyFont = _bodyFont != null ? _bodyFont : builtInFont;
            if (_infoText != null) _infoText.font = finalBodyFont;
            if (_abilityButtonText != null) _abilityButtonText.font = finalLabelFont;
            if (_unloadButtonText != null) _unloadButtonText.font = finalLabelFont;
            if (_decoyButtonText != null) _decoyButtonText.font = finalLabelFont;
            if (_fpsButtonText != null) _fpsButtonText.font = finalLabelFont;
        }

        /// <summary>
        /// Example: rotating a device changes Screen.width and Screen.height. On the next frame the
        /// canvas is rescaled, the safe area reapplied and the panel relaid out once, and later
        /// frames skip until something changes again.
        /// </summary>
        private void UpdateScaleAndSafeArea()
        {
            if (_canvas == null) return;
            Rect safe = Screen.safeArea;
            Vector2 size = new Vector2(Screen.width, Screen.height);
            float scale = _canvas.scaleFactor;

            if (safe != _lastScreenSafeArea || size != _lastScreenSize || !Mathf.Approximately(scale, _lastScaleFactor))
            {
                _lastScreenSafeArea = safe;
                _lastScreenSize = size;
                _lastScaleFactor = scale;
                HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);
                if (_safeAreaRect != null) HudSidebarLayout.ApplySafeArea(_safeAreaRect);
                UpdatePanelGeometry();
            }
        }

        /// <summary>
        /// Copies anchors, pivot, size and position from HudResponsiveLayout for the current
        /// safe-area size and bottom reservations.
        /// </summary>
        private void UpdatePanelGeometry()
        {
            if (_panelRoot == null || _safeAreaRect == null) return;
            float availableW = _safeAreaRect.rect.width;
            float availableH = _safeAreaRect.rect.height;
            // A safe area with zero or negative size would give the geometry calculation nothing
            // usable, so the previous geometry is kept.
            if (availableW <= 0f || availableH <= 0f) return;

            var geom = HudResponsiveLayout.CalculateSelectionGeometry(availableW, availableH, _reservedLeft, _reservedRight);
            _isElevated = geom.IsElevated;
            _panelRoot.anchorMin = geom.AnchorMin;
            _panelRoot.anchorMax = geom.AnchorMax;
            _panelRoot.pivot = geom.Pivot;
            _panelRoot.sizeDelta = geom.SizeDelta;
            _panelRoot.anchoredPosition = geom.AnchoredPosition;
        }
        /// <summary>
        /// Same geometry copy as UpdatePanelGeometry, but the host passes the safe-area size
        /// directly. The positive-size check and the safe-area rect are not consulted here.
        /// </summary>
        public void ApplyGeometry(float safeWidth, float safeHeight)
        {
            if (_panelRoot == null) return;
            var geom = HudResponsiveLayout.CalculateSelectionGeometry(safeWidth, safeHeight, _reservedLeft, _reservedRight);
            _isElevated = geom.IsElevated;
            _panelRoot.anchorMin = geom.AnchorMin;
            _panelRoot.anchorMax = geom.AnchorMax;
            _panelRoot.pivot = geom.Pivot;
            _panelRoot.sizeDelta = geom.SizeDelta;
            _panelRoot.anchoredPosition = geom.AnchoredPosition;
        }

        /// <summary>
        /// Always clears first, so no entity from an older projection survives. Null entries are
        /// skipped, and a key that appears twice keeps its last entry.
        /// </summary>
        private void IndexProjection(ViewProjection proj)
        {
            _cachedEntities.Clear();
            if (proj?.Entities == null) return;
            ReadOnlyCollection<ViewEntityDto> entities = proj.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ViewEntityDto e = entities[i];
                if (e == null) continue;
                _cachedEntities[e.Key] = e;
            }
        }

        /// <summary>
        /// Picks one of three outcomes: hide, render the selected units, or render the selected
        /// building. Units win when both exist.
        /// </summary>
        private void RecomputePanelContent()
        {
            _visibleOwnUnitKeys.Clear();
            // Hidden when the panel is not visible, when touch layout and build mode are both on,
            // or before Bind has supplied a view and selection.
            if (!_visible || (_touch && _buildModeActive) || _view == null || _selection == null)
            {
                SetPanelActive(false);
                return;
            }

            ViewProjection proj = null;
            // A throwing projection delegate is treated like a missing projection: logged once per
            // type, then the panel hides below.
            try
            {
                proj = _view();
            }
            catch (Exception exception)
            {
                LogExceptionOnce(exception);
            }

            if (proj?.Entities == null)
            {
                SetPanelActive(false);
                return;
            }

            IndexProjection(proj);

            long localOwner = 0;
            bool hasOwner = false;
            // If the owner lookup throws or there is no host view, hasOwner stays false. Renders
            // then show unit stats but treat nothing as the player's own.
            try
            {
                hasOwner = _hostView != null && _hostView.TryGetLocalOwner(out localOwner);
            }
            catch (Exception exception)
            {
                LogExceptionOnce(exception);
            }

            ReadOnlyCollection<EntityKey> selUnits = _selection.SelectedUnits;
            EntityKey? selBuilding = _selection.SelectedBuilding;

            if (selUnits != null && selUnits.Count > 0)
            {
                RenderUnitsSelection(proj, selUnits, localOwner, hasOwner);
                return;
            }

            if (selBuilding.HasValue)
            {
                RenderBuildingSelection(selBuilding.Value, localOwner, hasOwner);
                return;
            }

            SetPanelActive(false);
        }

        /// <summary>
        /// First pass: count selected units by type and gather per-own-unit flags for trucks,
        /// decoys, MCVs, engineers, transports and ability timers. Then build the info text, choose
        /// the tactical button's role and pass everything to the button layout.
        /// </summary>
        private void RenderUnitsSelection(ViewProjection proj, ReadOnlyCollection<EntityKey> selUnits, long localOwner, bool hasOwner)
        {
            _visibleOwnUnitKeys.Clear();
            _allVisibleSelectedUnitIds.Clear();
            _orderedUnitTypes.Clear();
            _unitTypeCounts.Clear();

            bool showLoadTransport = false;
            bool anyGarrisoned = false;
            ViewSupplyTruckDto supplyTruck = null;
            int ownTruckCount = 0;
            bool anyOwnDecoy = false;
            int ownMcvCount = 0;
            int ownEngineerCount = 0;
            int armedReclaimCount = 0;
            bool anyAbilityUnit = false;
            UnitAbilityKind firstAbilityKind = default;
            bool anyActive = false;
            bool anyReady = false;
            double minCooldown = double.MaxValue;
            double maxRemaining = 0.0;
            double serverNow = proj.ServerTime;
            UiLocale curLoc = LocaleAdapter.CurrentLocale;

            int veteranCount = 0;
            ViewEntityDto firstEntity = null;

            for (int i = 0; i < selUnits.Count; i++)
            {
                EntityKey key = selUnits[i];
                // Selected units missing from the projection are left out of every count.
                if (!_cachedEntities.TryGetValue(key, out ViewEntityDto entity) || entity == null) continue;
                if (firstEntity == null) firstEntity = entity;
                if (entity.Rank > 0) veteranCount++;

                _allVisibleSelectedUnitIds.Add(key.Id);

                // A null definition id is counted under the empty string, so it still gets its own
                // type line.
                string defId = entity.DefinitionId ?? string.Empty;
                if (!_unitTypeCounts.TryGetValue(defId, out int count))
                {
                    _unitTypeCounts[defId] = 1;
                    _orderedUnitTypes.Add(defId);
                }
                else
                {
                    _unitTypeCounts[defId] = count + 1;
                }

                // Everything below feeds the buttons, so only the local player's units affect
                // them. Other players' units count only toward "Selected" and the type lines.
                if (hasOwner && entity.Owner == localOwner)
                {
                    _visibleOwnUnitKeys.Add(key);

                    if (entity.IsGarrisoned)
                    {
                        anyGarrisoned = true;
                    }

                    if (SupplyConfig.IsDecoy(defId)) anyOwnDecoy = true;
                    if (defId == "MCV") ownMcvCount++;
                    else if (defId == "Engineer")
                    {
                        ownEngineerCount++;
                        // Linear search of the armed list for each own engineer, stopping at the
                        // first match, so an engineer counts once even if listed twice.
                        if (proj.OwnReclaimArmed != null)
                        {
                            foreach (EntityKey armedEngineer in proj.OwnReclaimArmed)
                            {
                                if (armedEngineer.Equals(key))
                                {
                                    armedReclaimCount++;
                                    break;
                                }
                            }
                        }
                    }
                    if (SupplyConfig.IsTruck(defId))
                    {
                        ownTruckCount++;
                        // Only the first own truck that has a matching own supply snapshot is kept
                        // for the supply line. Later trucks only add to ownTruckCount.
                        if (supplyTruck == null && proj.SupplyTrucks != null)
                        {
                            foreach (ViewSupplyTruckDto candidate in proj.SupplyTrucks)
                            {
                                if (candidate == null || !candidate.IsOwn) continue;
                                if (candidate.Truck.Equals(key))
                                {
                                    supplyTruck = candidate;
                                    break;
                                }
                            }
                        }
                    }
                    if (UnitDefinitions.TryGet(defId, out UnitDefinition def) && def != null)
                    {
                        if (def.IsTransport == true)
                        {
                            showLoadTransport = true;
                        }

                        // firstAbilityKind is overwritten for each own ability unit, so it ends
                        // with the kind of the last such unit in selection order.
                        if (def.Ability != null)
                        {
                            anyAbilityUnit = true;
                            firstAbilityKind = def.Ability.Name;
                            UnitAbilitySnapshot state = null;
                            bool hasAbility = false;
                            try
                            {
                                hasAbility = _hostView != null && _hostView.TryGetUnitAbility(key, out state);
                            }
                            catch (Exception exception)
                            {
                                LogExceptionOnce(exception);
                            }

                            // Each unit falls into one bucket. It is active if ActiveUntil is
                            // finite and later than server time, which raises maxRemaining.
                            // Otherwise it is cooling down if ReadyAt is still ahead, which lowers
                            // minCooldown. Otherwise it is ready.
                            if (hasAbility && state != null)
                            {
                                if (double.IsFinite(state.ActiveUntil) && state.ActiveUntil > serverNow)
                                {
                                    anyActive = true;
                                    double rem = state.ActiveUntil - serverNow;
                                    if (rem > maxRemaining)
                                    {
                                        maxRemaining = rem;
                                    }
                                }
                                else if (double.IsFinite(state.ReadyAt) && state.ReadyAt > serverNow)
                                {
                                    double rem = state.ReadyAt - serverNow;
                                    if (rem < minCooldown)
                                    {
                                        minCooldown = rem;
                                    }
                                }
                                else
                                {
                                    anyReady = true;
                                }
                            }
                            else
                            {
                                // A unit with an ability but no snapshot, or whose lookup threw,
                                // counts as ready.
                                anyReady = true;
                            }
                        }
                    }
                }
            }

            if (_allVisibleSelectedUnitIds.Count == 0)
            {
                SetPanelActive(false);
                return;
            }

            _sb.Clear();

            string selectedStr = curLoc == UiLocale.Ro ? "Selectate: " : "Selected: ";
            _sb.Append(selectedStr).Append(_allVisibleSelectedUnitIds.Count);

            // The veteran count appears only for multi-unit selections; a single veteran instead
            // gets stars on its type line.
            if (veteranCount > 0 && _allVisibleSelectedUnitIds.Count > 1)
            {
                string vets = curLoc == UiLocale.Ro ? $" ({veteranCount} veterani)" : $" ({veteranCount} veterans)";
                _sb.Append(vets);
            }

            // lineCount starts at 1 for the header and stops the loop below 4, so at most three
            // type lines are shown. With five types, only the first three seen are listed.
            int lineCount = 1;
            string dmgLbl = "dmg";
            string rngLbl = curLoc == UiLocale.Ro ? "raza" : "rng";
            string spdLbl = curLoc == UiLocale.Ro ? "vit" : "spd";

            UnitDefinition unitDef = null;
            for (int t = 0; t < _orderedUnitTypes.Count && lineCount < 4; t++)
            {
                string defId = _orderedUnitTypes[t];
                int cnt = _unitTypeCounts[defId];
                _sb.Append('\n');
                lineCount++;

                // The faction of the first found entity is used for every type line, including
                // types that belong to other selected units.
                Faction faction = FactionView.Of(firstEntity);
                if (FactionCatalog.TryUnit(faction, defId, out unitDef) && unitDef != null)
                {
                    string name = FactionCatalog.DisplayName(faction, defId, curLoc == UiLocale.Ro);
                    // Stars and boosted damage are shown only when exactly one unit is selected
                    // and that unit has a rank.
                    if (_allVisibleSelectedUnitIds.Count == 1 && firstEntity != null && firstEntity.Rank > 0)
                    {
                        string stars = firstEntity.Rank >= 2 ? " ★★" : " ★";
                        // Damage grows 25% per rank. With base damage 40, rank 1 gives round(40 ×
                        // 1.25) = 50 and rank 2 gives round(40 × 1.5) = 60.
                        int boostedDmg = (int)Math.Round(unitDef.Damage * (1.0 + 0.25 * firstEntity.Rank));
                        string dmgStr = firstEntity.Rank >= 2 ? " (+50%)" : " (+25%)";
                        _sb.Append(cnt).Append("× ").Append(name).Append(stars).Append("   ")
                            .Append(dmgLbl).Append(' ').Append(boostedDmg).Append(dmgStr).Append(" · ")
                            .Append(rngLbl).Append(' ').Append((int)unitDef.Range).Append(" · ")
                            .Append(spdLbl).Append(' ').Append((int)unitDef.Speed);
                    }
                    else
                    {
                        _sb.Append(cnt).Append("× ").Append(name).Append("   ")
                            .Append(dmgLbl).Append(' ').Append((int)unitDef.Damage).Append(" · ")
                            .Append(rngLbl).Append(' ').Append((int)unitDef.Range).Append(" · ")
                            .Append(spdLbl).Append(' ').Append((int)unitDef.Speed);
                    }
                }
                else
                {
                    // When the faction catalogue has no unit for this id, only the count and raw
                    // id are shown.
                    _sb.Append(cnt).Append("× ").Append(defId);
                }
            }

            // Shown only for a single own unit. Since that selection uses two lines so far, the
            // lineCount check always lets the passenger line through.
            if (_allVisibleSelectedUnitIds.Count == 1 && _visibleOwnUnitKeys.Count == 1 && lineCount < 4)
            {
                EntityKey foundKey = _visibleOwnUnitKeys[0];
                if (_cachedEntities.TryGetValue(foundKey, out ViewEntityDto foundEntity) && foundEntity != null)
                {
                    if (UnitDefinitions.TryGet(foundEntity.DefinitionId, out UnitDefinition foundDef) && foundDef != null && foundDef.IsTransport == true)
                    {
                        TransportSnapshot tSnap = null;
                        bool hasTransport = false;
                        try
                        {
                            hasTransport = _hostView != null && _hostView.TryGetTransport(foundKey, out tSnap);
                        }
                        catch (Exception exception)
                        {
                            LogExceptionOnce(exception);
                        }
                        int current = (hasTransport && tSnap?.Passengers != null) ? tSnap.Passengers.Count : 0;
                        // Uses the live transport snapshot when available; otherwise shows 0
                        // passengers against the definition's capacity, or 0 if none is set.
                        int maxCap = (hasTransport && tSnap != null) ? tSnap.Capacity : (foundDef.Capacity ?? 0);
                        _sb.Append('\n').Append(LocaleBindings.Format("passengers", curLoc, current, maxCap));
                    }
                }
            }

            // The tactical button carries the supply role when trucks are selected, and falls back
            // to MCV deploy or engineer reclaim only when no own truck is selected.
            string tacticalLabel = null;
            bool tacticalEligible = false;
            string tacticalIcon = null;
            bool ro = curLoc == UiLocale.Ro;
            if (supplyTruck != null)
            {
                string state;
                switch (supplyTruck.State)
                {
                    case SupplyDeployState.Deployed:
                        state = ro ? "sprijin activ" : "support on";
                        tacticalLabel = ro ? "SPRIJIN\nACTIV" : "SUPPORT\nON";
                        break;
                    case SupplyDeployState.Deploying:
                        state = ro ? "se instalează…" : "setting up…";
                        tacticalLabel = ro ? "SPRIJIN…" : "SUPPORT…";
                        break;
                    case SupplyDeployState.Packing:
                        state = ro ? "se strânge…" : "packing up…";
                        tacticalLabel = ro ? "STRÂNGE…" : "PACKING…";
                        break;
                    default:
                        state = ro ? "mobil" : "mobile";
                        tacticalLabel = ro ? "SPRIJIN" : "SUPPORT";
                        break;
                }

                _supplyDeployed = supplyTruck.State == SupplyDeployState.Deployed;
                // PoolFraction is shown as a whole percentage: 0.456 becomes 46%.
                int pct = (int)Math.Round(supplyTruck.PoolFraction * 100.0);
                _sb.Append('\n')
                    .Append(ro ? "Provizii " : "Supply ").Append(pct).Append("% · ")
                    .Append(ro ? "Momeli " : "Decoys ").Append(supplyTruck.Cargo).Append('/').Append(supplyTruck.CargoSlots)
                    .Append(" · ").Append(state);
                // Shows the seconds left on the decoy charge rounded up: 2.3 s left shows "+1 3s".
                // Charges already finished are not shown.
                if (supplyTruck.ChargeEndsAt.HasValue && supplyTruck.ChargeEndsAt.Value > serverNow)
                {
                    _sb.Append(" · +1 ").Append((int)Math.Ceiling(supplyTruck.ChargeEndsAt.Value - serverNow)).Append('s');
                }
                tacticalEligible = true;
                // A charge in progress counts as a slot taken. With 1 decoy on board, 2 slots and
                // a charge running, 1 + 1 >= 2 gives the full label; otherwise the label ends with
                // the price 75.
                tacticalIcon = supplyTruck.Cargo + (supplyTruck.ChargeEndsAt.HasValue ? 1 : 0) >= supplyTruck.CargoSlots
                    ? (ro ? "PLIN" : "FULL")
                    : (ro ? "+MOMEALĂ\n$" : "+DECOY\n$") + 75;
            }
            else if (ownTruckCount > 0)
            {
                // An own truck is selected but no own supply snapshot matched it, so default
                // support labels are used and it is treated as not deployed.
                tacticalLabel = ro ? "SPRIJIN" : "SUPPORT";
                _supplyDeployed = false;
                tacticalEligible = true;
                tacticalIcon = (ro ? "+MOMEALĂ\n$" : "+DECOY\n$") + 75;
            }
            // Reset on every render so an earlier MCV or engineer selection cannot leave the decoy
            // button pointing at the wrong action.
            _tacticalAbility = null;
            _tacticalArmed = false;
            if (!tacticalEligible && ownMcvCount > 0)
            {
                // MCVs only take the button when no truck made it eligible, matching the MCV-first
                // order of RequestTacticalAbility.
                _tacticalAbility = "DeployMcv";
                tacticalEligible = true;
                tacticalIcon = ro ? "INSTALEAZĂ\nBAZA" : "DEPLOY\nBASE";
                if (_allVisibleSelectedUnitIds.Count == 1)
                {
                    _sb.Append('\n').Append(ro
                        ? "[MCV] oprește-l pe teren liber și instalează un Șantier"
                        : "[MCV] stop on clear ground and deploy a Construction Yard");
                }
            }
            else if (!tacticalEligible && ownEngineerCount > 0)
            {
                _tacticalAbility = "Reclaim";
                // Armed only when all own selected engineers are armed: 2 of 3 armed leaves it
                // off, while 0 of 0 cannot happen here because ownEngineerCount > 0.
                _tacticalArmed = armedReclaimCount > 0 && armedReclaimCount == ownEngineerCount;
                tacticalEligible = true;
                tacticalIcon = _tacticalArmed
                    ? (ro ? "RECUPERARE\nACTIVĂ" : "RECLAIM\nON")
                    : (ro ? "RECUPERARE" : "RECLAIM");
                if (_tacticalArmed)
                {
                    _sb.Append('\n').Append(ro
                        ? "Recuperare: du inginerul lângă o epavă (5 s, 25% din cost)"
                        : "Reclaim: move next to a wreck (5 s, 25% of cost)");
                }
            }
            // Green while reclaim is armed; otherwise the decoy button's default blue, also used
            // for the supply and MCV roles.
            if (_decoyButtonBg != null)
            {
                _decoyButtonBg.color = _tacticalArmed
                    ? new Color(0.1176f, 0.3137f, 0.1569f, 1f)
                    : new Color(0.1176f, 0.2039f, 0.2745f, 1f);
            }
            if (anyOwnDecoy && _allVisibleSelectedUnitIds.Count == 1)
            {
                _sb.Append('\n').Append(ro
                    ? "[MOMEALĂ] inamicul vede un tanc greu · V lângă camion = împachetează"
                    : "[DECOY] enemies see a Heavy Tank · V near a truck = pack up");
            }
            // Assigning the info text only when it differs avoids rewriting the Text every 0.25 s
            // while nothing changes.
            string text = _sb.ToString();
            if (_cachedText != text)
            {
                _cachedText = text;
                _infoText.text = text;
            }

            // Trucks or decoys turn the unload button into the supply toolbar on every layout.
            // Transports and garrisons show the plain unload arrow only on touch layout.
            bool hasSupplyToolbar = ownTruckCount > 0 || anyOwnDecoy;
            bool fpsVisibility = _visibleOwnUnitKeys.Count == 1 && !anyGarrisoned;
            bool unloadButtonVisibility = ((showLoadTransport || anyGarrisoned) && _touch) || hasSupplyToolbar;
            // Trucks take priority: any own truck labels the button as deploy; decoys alone label
            // it as pack.
            string supplyUnloadLabel = !hasSupplyToolbar
                ? null
                : ownTruckCount > 0
                    ? (ro ? "PLASEAZĂ" : "DEPLOY")
                    : (ro ? "STRÂNGE" : "PACK");

            _supplyUnloadLabel = supplyUnloadLabel;
            // The ability button shows for own ability units or own trucks. When both are
            // selected, the normal ability mode wins because the truck label is cleared.
            bool abilityVisibility = anyAbilityUnit || ownTruckCount > 0;
            if (anyAbilityUnit)
            {
                tacticalLabel = null;
            }

            UpdateButtonsAndLayoutWithSupply(abilityVisibility, unloadButtonVisibility, firstAbilityKind, anyActive, anyReady, maxRemaining, minCooldown, curLoc, tacticalLabel, tacticalEligible, tacticalIcon, fpsVisibility);
            SetPanelActive(true);
        }

        /// <summary>
        /// Shows neutral income buildings to everyone and the player's own buildings in detail;
        /// buildings of other players hide the panel. No action button is shown for buildings.
        /// </summary>
        private void RenderBuildingSelection(EntityKey key, long localOwner, bool hasOwner)
        {
            if (!_cachedEntities.TryGetValue(key, out ViewEntityDto entity) || entity == null)
            {
                SetPanelActive(false);
                return;
            }

            // The lookup result is ignored and def may stay null. Each branch below checks def
            // before reading its stats.
            FactionCatalog.TryBuilding(FactionView.Of(entity), entity.DefinitionId, out BuildingDefinition def);
            UiLocale curLoc = LocaleAdapter.CurrentLocale;

            _sb.Clear();
            // The neutral branch needs owner 0 and a definition with NeutralIncome; otherwise
            // owner 0 falls through to the ownership checks.
            if (entity.Owner == 0 && def != null && def.NeutralIncome.HasValue)
            {
                // Current HP is the health fraction times definition HP, rounded down: 0.5 × 1200
                // gives "600 / 1200".
                int currentHp = (int)Math.Floor(entity.HealthFraction * def.Hp);
                int maxHp = (int)Math.Floor(def.Hp);
                _sb.Append(LocaleBindings.Format("derrickNeutral", curLoc, def.DisplayName ?? entity.DefinitionId, (int)def.NeutralIncome.Value, currentHp, maxHp));
            }
            else if (hasOwner && entity.Owner == localOwner)
            {
                if (def != null)
                {
                    int currentHp = (int)Math.Floor(entity.HealthFraction * def.Hp);
                    int maxHp = (int)Math.Floor(def.Hp);
                    int hpPct = (int)Math.Floor(entity.HealthFraction * 100);
                    int prod = (int)def.EnergyProduction;
                    int cons = (int)def.EnergyConsumption;
                    string powerStr = curLoc == UiLocale.Ro ? "Energie" : "Power";
                    _sb.Append(FactionCatalog.DisplayName(FactionView.Of(entity), entity.DefinitionId, curLoc == UiLocale.Ro))
                       .Append('\n')
                       .Append("HP: ").Append(currentHp).Append(" / ").Append(maxHp).Append("  (").Append(hpPct).Append("%)")
                       .Append("   ")
                       .Append(powerStr).Append(": ").Append(prod).Append('/').Append(cons);
                    if (def.NeutralIncome.HasValue)
                    {
                        _sb.Append('\n').Append(LocaleBindings.Format("incomeLine", curLoc, (int)def.NeutralIncome.Value));
                    }
                }
                else
                {
                    _sb.Append(entity.DefinitionId);
                }
            }
            else
            {
                // Neither neutral income nor own building, so nothing is shown.
                SetPanelActive(false);
                return;
            }

            string text = _sb.ToString();
            if (_cachedText != text)
            {
                _cachedText = text;
                _infoText.text = text;
            }

            // All flags false: every button except close is hidden and the ability cache is reset
            // to None.
            UpdateButtonsAndLayout(false, false, default, false, false, 0.0, 0.0, curLoc);
            SetPanelActive(true);
        }

        /// <summary>
        /// Layout entry for callers with no supply, decoy or FPS buttons; it forwards nulls and
        /// false for those.
        /// </summary>
        private void UpdateButtonsAndLayout(
            bool showAbility,
            bool showUnload,
            UnitAbilityKind kind,
            bool anyActive,
            bool anyReady,
            double activeRemaining,
            double minCd,
            UiLocale curLoc)
        {
            UpdateButtonsAndLayoutWithSupply(showAbility, showUnload, kind, anyActive, anyReady, activeRemaining, minCd, curLoc, null, false, null);
        }

        /// <summary>
        /// Lays out a right-to-left toolbar beside the close button. On wide panels, from right to
        /// left: unload, decoy, ability, FPS, centred vertically. On panels narrower than 240 they
        /// sit in a bottom row, and the info text bottom offset grows to 56 to make room.
        /// </summary>
        private void UpdateButtonsAndLayoutWithSupply(
            bool showAbility,
            bool showUnload,
            UnitAbilityKind kind,
            bool anyActive,
            bool anyReady,
            double activeRemaining,
            double minCd,
            UiLocale curLoc,
            string truckLabel,
            bool showDecoy,
            string decoyLabel,
            bool showFps = false)
        {
            float w = _panelRoot.rect.width;
            bool narrow = w < 240f;
            float closeWidth = 52f;
            float supplyButtonWidth = SupplyButtonWidth;

            bool supplyUnload = showUnload && _supplyUnloadLabel != null;
            // Each toolbar slot is its button width plus a 6-unit gap; a hidden button takes 0.
            // The supply unload button is 62 wide, the plain arrow 44.
            float unloadWidth = supplyUnload ? SupplyButtonWidth : 44f;
            float unloadToolbarWidth = showUnload ? unloadWidth + 6f : 0f;
            float decoyButtonWidth = showDecoy ? supplyButtonWidth + 6f : 0f;
            bool compactFps = _touch;
            float fpsWidth = compactFps ? 44f : 56f;
            float fpsToolbarWidth = showFps ? fpsWidth + 6f : 0f;
            float supportToolbarWidth = unloadToolbarWidth + decoyButtonWidth + fpsToolbarWidth;
            bool truckAbility = truckLabel != null && showAbility;
            // Truck mode uses the fixed 62 width. A wide panel of 400 with no other buttons clamps
            // 400 - 8 - 64 - 52 - 6 = 270 down to 102. A narrow panel of 200 gives min(102,
            // max(44, 184)) = 102.
            float abilityWidth = showAbility
                ? (truckAbility ? SupplyButtonWidth : narrow ? Mathf.Min(102f, Mathf.Max(44f, w - 16f - unloadToolbarWidth - decoyButtonWidth - fpsToolbarWidth)) : Mathf.Clamp(w - 8f - 64f - closeWidth - supportToolbarWidth - 6f, 44f, 102f))
                : 0f;
            // Total width kept clear of text on the right: close area, support toolbar, and the
            // ability slot with its gap, plus 4 more when no ability or unload button is shown.
            float rightInset = closeWidth + supportToolbarWidth + (showAbility ? abilityWidth + 6f : 0f) + (showAbility || showUnload ? 0f : 4f);

            // On narrow panels the text spans to the close button and moves up above the bottom
            // button row. On wide panels it stops at rightInset.
            _infoTextRect.offsetMin = new Vector2(8f, narrow && (showAbility || showUnload) ? 56f : 6f);
            _infoTextRect.offsetMax = new Vector2(narrow ? -(closeWidth + 4f) : -rightInset, -6f);

            if (_closeButtonRect != null) _closeButtonRect.gameObject.SetActive(true);

            if (showUnload)
            {
                _unloadButtonRect.gameObject.SetActive(true);
                // Narrow panels anchor to the bottom-right corner 8 units in; wide panels anchor
                // to the right middle, just left of the close area.
                _unloadButtonRect.anchorMin = _unloadButtonRect.anchorMax = new Vector2(1f, narrow ? 0f : 0.5f);
                _unloadButtonRect.pivot = new Vector2(1f, narrow ? 0f : 0.5f);
                _unloadButtonRect.sizeDelta = new Vector2(unloadWidth, 44f);
                _unloadButtonRect.anchoredPosition = new Vector2(narrow ? -8f : -closeWidth, narrow ? 8f : 0f);
                // On touch the supply variant is an icon only; otherwise it shows the deploy or
                // pack label with the [V] key hint.
                if (supplyUnload)
                {
                    if (_touch)
                    {
                        SetButtonContent(_unloadButtonRect, _unloadButtonText, "decoydrop", null, 24);
                    }
                    else
                    {
                        SetButtonContent(_unloadButtonRect, _unloadButtonText, null, _supplyUnloadLabel + "\n[V]", 11);
                    }
                }
                else
                {
                    SetButtonContent(_unloadButtonRect, _unloadButtonText, null, "↓", 24);
                }
            }
            else if(_unloadButtonRect != null)
            {
                _unloadButtonRect.gameObject.SetActive(false);
            }

            if (showDecoy && _decoyButtonRect != null)
            {
                _decoyButtonRect.gameObject.SetActive(true);
                _decoyButtonRect.anchorMin = _decoyButtonRect.anchorMax = new Vector2(1f, narrow ? 0f : 0.5f);
                _decoyButtonRect.pivot = new Vector2(1f, narrow ? 0f : 0.5f);
                _decoyButtonRect.sizeDelta = new Vector2(supplyButtonWidth, 44f);
                // Narrow: left of unload and ability in the bottom row. Wide: right after the
                // unload slot, so it sits between unload and ability.
                _decoyButtonRect.anchoredPosition = narrow
                    ? new Vector2(-8f - unloadToolbarWidth - (showAbility ? abilityWidth + 6f : 0f), 8f)
                    : new Vector2(-(closeWidth + unloadToolbarWidth), 0f);
                string decoyText = decoyLabel ?? string.Empty;
                // Labels with a '$' are the buy-decoy labels. On touch these become the decoyadd
                // icon with "$75" at size 10; other labels stay as text.
                bool iconDecoy = decoyText.IndexOf('$') < 0;
                if (_touch)
                {
                    SetButtonContent(_decoyButtonRect, _decoyButtonText, iconDecoy ? null : "decoyadd",
                        iconDecoy ? decoyText : "$" + 75, iconDecoy ? 11 : 10);
                }
                else
                {
                    SetButtonContent(_decoyButtonRect, _decoyButtonText, null, decoyText, 11);
                }
            }
            else if (_decoyButtonRect != null)
            {
                _decoyButtonRect.gameObject.SetActive(false);
            }

            // Butonul unificat de abilitate / pachet
            if (showAbility && truckLabel != null)
            {
                // Narrow: just left of the unload slot. Wide: left of the unload and decoy slots.
                _abilityButtonRect.gameObject.SetActive(true);
                _abilityButtonRect.anchorMin = _abilityButtonRect.anchorMax = new Vector2(1f, narrow ? 0f : 0.5f);
                _abilityButtonRect.pivot = new Vector2(1f, narrow ? 0f : 0.5f);
                _abilityButtonRect.sizeDelta = new Vector2(abilityWidth, 44f);
                _abilityButtonRect.anchoredPosition = narrow
                    ? new Vector2(-8f - unloadToolbarWidth, 8f)
                    : new Vector2(-(closeWidth + unloadToolbarWidth + decoyButtonWidth), 0f);

                // The signature covers touch layout, label text and deployed state. Rebuilding
                // runs only when it changes or when the button last showed a normal ability mode.
                string supportSignature = (_touch ? "icon:" : truckLabel + "\n[R]") + (_supplyDeployed ? "+on" : string.Empty);
                if (_cachedTruckLabel != supportSignature || _cachedAbilityMode != AbilityButtonMode.None)
                {
                    _cachedTruckLabel = supportSignature;
                    // Setting the mode to None means a later switch back to a normal ability sees
                    // a changed mode and redraws fully.
                    _cachedAbilityMode = AbilityButtonMode.None;
                    _abilityButton.interactable = true;
                    _abilityButton.transition = Selectable.Transition.ColorTint;
                    if (_touch)
                    {
                        SetButtonContent(_abilityButtonRect, _abilityButtonText, "support", null, 11);
                    }
                    else
                    {
                        SetButtonContent(_abilityButtonRect, _abilityButtonText, null, truckLabel + "\n[R]", 11);
                    }
                    _abilityButtonBg.color = _supplyDeployed ? new Color(0.1176f, 0.3137f, 0.1569f, 1f) : new Color(0.3725f, 0.2745f, 0.0863f, 1f);
                    _abilityButtonOutline.effectColor = _supplyDeployed ? new Color(0.3137f, 0.7843f, 0.3922f, 1f) : new Color(0.9019f, 0.6667f, 0.1961f, 1f);
                    _abilityButtonText.color = new Color(1f, 0.9725f, 0.8824f, 1f);
                }
            }
            else
            {
                // Leaving truck mode: calling with a null icon hides the support icon and
                // re-centres the label, keeping the current text until the mode block below
                // replaces it.
                if (_cachedTruckLabel != null)
                {
                    SetButtonContent(_abilityButtonRect, _abilityButtonText, null, _abilityButtonText.text, 11);
                }
                _cachedTruckLabel = null;

                if (showAbility)
                {
                    _abilityButtonRect.gameObject.SetActive(true);
                    _abilityButtonRect.anchorMin = _abilityButtonRect.anchorMax = new Vector2(1f, narrow ? 0f : 0.5f);
                    _abilityButtonRect.pivot = new Vector2(1f, narrow ? 0f : 0.5f);
                    float hBtn = _touch ? 44f : 42f;
                    _abilityButtonRect.sizeDelta = new Vector2(abilityWidth, hBtn);
                    // On narrow panels -58 is the 8-unit inset plus the 44-wide unload arrow and
                    // its 6-unit gap.
                    _abilityButtonRect.anchoredPosition = narrow
                        ? new Vector2(showUnload ? -58f : -8f, 8f)
                        : new Vector2(-(closeWidth + unloadToolbarWidth + decoyButtonWidth), 0f);

                    // Active wins over everything. Otherwise any ready unit, or no cooldown found
                    // at all (minCd still MaxValue), shows Ready. Only when every ability unit is
                    // cooling down does the button show the shortest cooldown.
                    AbilityButtonMode targetMode;
                    int secondsVal = 0;
                    if (anyActive)
                    {
                        targetMode = AbilityButtonMode.Active;
                        // Seconds round up with a floor of 1: 0.2 s remaining shows 1, and 3.01
                        // shows 4.
                        secondsVal = Mathf.Max(1, (int)Math.Ceiling(activeRemaining));
                    }
                    else if (anyReady || minCd >= double.MaxValue)
                    {
                        targetMode = AbilityButtonMode.Ready;
                    }
                    else
                    {
                        targetMode = AbilityButtonMode.Cooldown;
                        secondsVal = Mathf.Max(1, (int)Math.Ceiling(minCd));
                    }

                    // Because secondsVal is in the key, the text is rebuilt about once per second
                    // as countdowns tick, not on every refresh.
                    if (_cachedAbilityMode != targetMode || _cachedAbilityKind != kind || _cachedAbilitySeconds != secondsVal || _cachedAbilityTouch != _touch || _cachedAbilityLocale != curLoc)
                    {
                        _cachedAbilityMode = targetMode;
                        _cachedAbilityKind = kind;
                        _cachedAbilitySeconds = secondsVal;
                        _cachedAbilityTouch = _touch;
                        _cachedAbilityLocale = curLoc;
                        _abilityButton.interactable = true;
                        bool isTurbo = kind == UnitAbilityKind.Turbo;
                        // Touch layouts have no keyboard, so the [R] key hint is added only to
                        // desktop labels.
                        string idleHint = _touch ? string.Empty : "\n[R]";

                        if (targetMode == AbilityButtonMode.Active)
                        {
                            _abilityButton.transition = Selectable.Transition.None;
                            _abilityButtonText.text = LocaleBindings.Format("abilityActive", curLoc, secondsVal) + idleHint;
                            _abilityButtonBg.color = new Color(0.4314f, 0.3333f, 0.0980f, 1f);
                            _abilityButtonOutline.effectColor = new Color(0.9412f, 0.7451f, 0.1961f, 1f);
                            _abilityButtonText.color = new Color(1f, 1f, 0.8627f, 1f);
                        }
                        else if (targetMode == AbilityButtonMode.Ready)
                        {
                            _abilityButton.transition = Selectable.Transition.ColorTint;
                            string label = isTurbo ? LocaleBindings.Text("turboBtn", curLoc) : LocaleBindings.Text("sprintBtn", curLoc);
                            _abilityButtonText.text = label + idleHint;
                            if (isTurbo)
                            {
                                _abilityButtonBg.color = new Color(0.3333f, 0.2157f, 0.0980f, 1f);
                                _abilityButtonOutline.effectColor = new Color(0.7059f, 0.4314f, 0.1569f, 1f);
                                _abilityButtonText.color = new Color(1f, 0.9608f, 0.9216f, 1f);
                            }
                            else
                            {
                                _abilityButtonBg.color = new Color(0.1373f, 0.2941f, 0.1765f, 1f);
                                _abilityButtonOutline.effectColor = new Color(0.2353f, 0.5882f, 0.3137f, 1f);
                                _abilityButtonText.color = new Color(0.9412f, 1f, 0.9412f, 1f);
                            }
                        }
                        else
                        {
                            _abilityButton.transition = Selectable.Transition.None;
                            _abilityButtonText.text = LocaleBindings.Format("abilityCooldown", curLoc, secondsVal) + idleHint;
                            _abilityButtonBg.color = new Color(0.098f, 0.098f, 0.1176f, 1f);
                            _abilityButtonOutline.effectColor = new Color(0.2353f, 0.2353f, 0.2745f, 1f);
                            _abilityButtonText.color = new Color(0.627f, 0.627f, 0.6667f, 1f);
                        }
                    }
                }
                else if (_abilityButtonRect != null)
                {
                    // Resetting to None makes the next time the button appears rebuild its content
                    // regardless of the earlier cache.
                    _abilityButtonRect.gameObject.SetActive(false);
                    _cachedAbilityMode = AbilityButtonMode.None;
                }
            }

            if (showFps && _fpsButtonRect != null)
            {
                _fpsButtonRect.gameObject.SetActive(true);
                _fpsButtonRect.anchorMin = _fpsButtonRect.anchorMax = new Vector2(1f, narrow ? 0f : 0.5f);
                _fpsButtonRect.pivot = new Vector2(1f, narrow ? 0f : 0.5f);
                _fpsButtonRect.sizeDelta = new Vector2(fpsWidth, 44f);
                // The FPS button is the leftmost slot: its offset adds the unload, decoy and
                // ability slots that are shown.
                float narrowPosX = -8f - unloadToolbarWidth - (showDecoy ? supplyButtonWidth + 6f : 0f) - (showAbility ? abilityWidth + 6f : 0f);
                float desktopPosX = -(closeWidth + unloadToolbarWidth + (showDecoy ? supplyButtonWidth + 6f : 0f) + (showAbility ? abilityWidth + 6f : 0f));
                _fpsButtonRect.anchoredPosition = narrow ? new Vector2(narrowPosX, 8f) : new Vector2(desktopPosX, 0f);

                string txt = _touch ? "FPS" : "FPS\n[I]";
                SetButtonContent(_fpsButtonRect, _fpsButtonText, null, txt, 11);
            }
            else if (_fpsButtonRect != null)
            {
                _fpsButtonRect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Sets a button's optional icon, its text and font size, assigning only values that
        /// changed. Text-only buttons centre their label. Icon buttons put a 22-unit icon at the
        /// top with the text at the bottom, or a centred 28-unit icon when there is no text.
        /// </summary>
        private void SetButtonContent(RectTransform button, Text label, string icon, string text, int fontSize)
        {
            if (button == null || label == null) return;

            // The icon is looked up by the button's RectTransform; it is null until the first call
            // with an icon.
            _buttonIcons.TryGetValue(button, out Image iconImg);

            if (icon == null)
            {
                if (iconImg != null && iconImg.gameObject.activeSelf)
                {
                    iconImg.gameObject.SetActive(false);
                }
                label.alignment = TextAnchor.MiddleCenter;
            }
            else
            {
                // Created once per button under the button's transform and kept in _buttonIcons;
                // later calls reuse it.
                if (iconImg == null)
                {
                    GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                    iconGo.transform.SetParent(button, false);
                    iconImg = iconGo.GetComponent<Image>();
                    iconImg.raycastTarget = false;
                    iconImg.preserveAspect = true;
                    iconImg.color = new Color(1f, 0.95f, 0.85f, 1f);
                    _buttonIcons[button] = iconImg;
                }

                Sprite iconSprite = HudIconSprites.Get(icon);
                if (iconImg.sprite != iconSprite)
                {
                    iconImg.sprite = iconSprite;
                }

                RectTransform rtIcon = iconImg.rectTransform;
                bool hasText = !string.IsNullOrEmpty(text);
                // With text the icon hangs from the top centre 4 units down; without text it is
                // centred in the button.
                rtIcon.anchorMin = rtIcon.anchorMax = new Vector2(0.5f, hasText ? 1f : 0.5f);
                rtIcon.pivot = new Vector2(0.5f, hasText ? 1f : 0.5f);
                rtIcon.sizeDelta = hasText ? new Vector2(22f, 22f) : new Vector2(28f, 28f);
                rtIcon.anchoredPosition = hasText ? new Vector2(0f, -4f) : Vector2.zero;

                if (!iconImg.gameObject.activeSelf)
                {
                    iconImg.gameObject.SetActive(true);
                }

                label.alignment = TextAnchor.LowerCenter;
            }

            // A null text becomes the empty string, so icon-only buttons clear any older label.
            string desiredStr = text ?? string.Empty;
            if (label.text != desiredStr)
            {
                label.text = desiredStr;
            }

            if (label.fontSize != fontSize)
            {
                label.fontSize = fontSize;
            }

            // Wrapping is applied every call, so a button set up with overflow, such as the unload
            // arrow, wraps once it has been through here.
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        /// <summary>
        /// Records the decision even when the root does not exist, and toggles the GameObject only
        /// when its state differs.
        /// </summary>
        private void SetPanelActive(bool active)
        {
            _isPanelShown = active;
            if (_panelRoot != null && _panelRoot.gameObject.activeSelf != active)
            {
                _panelRoot.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Logs only the first exception of each type. A repeating failure every refresh does not
        /// flood the log, though later ones of that type stay silent.
        /// </summary>
        private void LogExceptionOnce(Exception ex)
        {
            if (ex != null && _loggedExceptions.Add(ex.GetType()))
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// State of the ability button in normal mode; None means no normal-mode content is cached,
        /// after truck mode, hiding or a reset.
        /// </summary>
        private enum AbilityButtonMode
        {
            None = 0,
            Ready = 1,
            Active = 2,
            Cooldown = 3
        }
    }
}
