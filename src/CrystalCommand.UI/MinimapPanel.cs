/*
 * Builds and runs a minimap panel that creates its own UI hierarchy the first time it is used. The
 * hierarchy holds a safe area, a square root with terrain, entity and fog layers, camera outline
 * lines, a ping marker, storm static and an offline banner. Callers supply data sources and
 * callbacks through Bind and the Set methods, and most of these force the next Refresh to redraw
 * at once. Update calls Refresh every frame. Refresh runs cheap animations, then at most four
 * times a second polls the projection, chooses map, offline or hidden, and repaints entity pixels
 * only when the projection instance changes. Pointer events relayed from the root become world
 * positions for camera moves and orders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CrystalCommand.Core;
using CrystalCommand.Platform;
using CrystalCommand.Input;
using CrystalCommand.Networking;
using CrystalCommand.Presentation;
using CrystalCommand.Definitions;

namespace CrystalCommand.UI
{
    /// <summary>
    /// RTS minimap panel. Manually constructed, no prefab.
    /// Owns its textures and uses point filtering.
    /// </summary>
    public sealed class MinimapPanel : MonoBehaviour
    {
        /// <summary>
        /// Polled by Refresh once per throttled tick. If it throws, the exception is logged once
        /// and that tick treats the projection as null, which hides the map.
        /// </summary>
        private Func<ViewProjection> _viewProvider;
        private Action<WorldPosition> _moveCamera;
        private Func<WorldPosition, bool> _orderAt;
        private FogView _fogView;
        private MapBlueprint _blueprint;
        /// <summary>
        /// Road polylines in world X/Z, stored in Vector2 x/y. They are rasterised into the terrain
        /// texture only while a blueprint is bound.
        /// </summary>
        private IReadOnlyList<Vector2[]> _roads;
        /// <summary>
        /// Hash of the blueprint the roads were recorded against. SetBlueprint drops the roads when
        /// a different hash arrives.
        /// </summary>
        private string _roadsBlueprintHash;
        private IHudSelectionHostView _hostView;
        private IHudEconomyView _economyView;
        private IRtsCamera _cameraView;

        private Canvas _canvas;
        private RectTransform _safeAreaRect;
        private RectTransform _minimapRoot;
        private RectTransform _offlineRoot;
        private RectTransform _pingRect;

        private RawImage _terrainImage;
        private RawImage _entitiesImage;
        private RawImage _fogImage;
        private Image _pingImage;
        private Text _offlineText;
        /// <summary>
        /// Four line segments in the order bottom, right, top, left, matching the corner pairs
        /// passed to LayoutLine.
        /// </summary>
        private Image[] _camLines = new Image[4];
        private RectTransform[] _camLineRects = new RectTransform[4];
        /// <summary>
        /// Keyed by exception type, so each type reaches the log only once for the life of the
        /// panel. Later exceptions of the same type are swallowed silently.
        /// </summary>
        private HashSet<Type> _loggedExceptions = new HashSet<Type>();

        private Texture2D _terrainTexture;
        private Texture2D _entityTexture;
        /// <summary>
        /// CPU-side buffer of _entityTexSize squared texels. It is reused on every draw and
        /// uploaded in one SetPixels32 call.
        /// </summary>
        private Color32[] _entityPixels;       
        /// <summary>
        /// Projection from the last throttled tick. _lastDrawnProjection below is compared by
        /// reference to skip repainting an unchanged instance.
        /// </summary>
        private ViewProjection _lastProjection;
        private ViewProjection _lastDrawnProjection;
        
        /// <summary>
        /// Local minimap corners from the last line layout, in the order BL, BR, TR, TL. They are
        /// compared against new corners to skip relayout.
        /// </summary>
        private Vector2[] _cachedCorners = new Vector2[4];
        private Rect _lastSafeArea;
        private Vector2 _lastScreenSize;
        /// <summary>
        /// Starts at -1 so the first UpdateCanvasScaling call sees a change and applies scale and
        /// safe area.
        /// </summary>
        private float _lastScaleFactor = -1f;

        /// <summary>
        /// Fallback map and grid dimensions. Awake and SetBlueprint overwrite them. Every
        /// world-to-texel and world-to-local conversion divides by these values.
        /// </summary>
        private double _mapWidth = 768.0;
        private double _mapHeight = 768.0;
        private int _gridWidth = 96;
        private int _gridHeight = 96;
        /// <summary>
        /// Side of the square entity texture. EnsureEntityTexture recomputes it from the grid width
        /// and rebuilds the texture when it differs.
        /// </summary>
        private int _entityTexSize = 128;
        /// <summary>
        /// Refresh skips its heavy work until Time.unscaledTime reaches this value. Setting it to 0
        /// makes the next Refresh do the work.
        /// </summary>
        private float _nextRefreshTime;
        private float _pressTime;
        private Vector2 _pressPos;
        private float _pingStartTime;
        private bool _pingActive;
        private bool _dragMoved;
        private bool _isMapShown;
        private bool _ownsCanvas;
        private bool _touch;
        private bool _disposed;
        /// <summary>
        /// One-shot flag that bypasses the 0.25 s throttle on the next Refresh. Refresh clears it
        /// as soon as it runs the heavy path.
        /// </summary>
        private bool _forceRedraw;
        private bool _camLinesShown;
        /// <summary>
        /// Cell indices computed as row times _gridWidth plus column. IsBlueResource tests resource
        /// positions against this set.
        /// </summary>
        private HashSet<int> _blueCells = new HashSet<int>();
        private bool _visible = true;
        /// <summary>
        /// Set by EvaluateRadarState from the last projection's storm flag. UpdateStormStatic reads
        /// it every frame.
        /// </summary>
        private bool _stormJammed;
        private RectTransform _stormStaticRoot;
        private RawImage _stormStatic;
        private Texture2D _staticTexture;
        private Color32[] _staticPixels;
        private float _nextStaticTime;
        /// <summary>
        /// A fixed seed makes the sequence of noise frames the same on every run.
        /// </summary>
        private System.Random _staticRandom = new System.Random(5744412);
        private const int StaticSize = 48;

        public const int MaxAlertMarkers = 3;
        public const float AlertMarkerSeconds = 4.0f;
        /// <summary>
        /// Ring of up to three alert markers. Each slot has a rect, a start time and a local
        /// position, and _nextAlert picks the slot to overwrite next.
        /// </summary>
        private RectTransform[] _alertRects = new RectTransform[MaxAlertMarkers];
        /// <summary>
        /// A start of -100 puts the age far above AlertMarkerSeconds, so every slot begins
        /// inactive.
        /// </summary>
        private float[] _alertStart = new float[] { -100f, -100f, -100f };
        private Vector2[] _alertLocal = new Vector2[MaxAlertMarkers];
        private int _nextAlert;
        public bool IsMapShown => _isMapShown;

        /// <summary>
        /// Map size plus an 8 px margin on each side. This gives 216 on desktop and 148 on touch.
        /// </summary>
        public float ReservedWidth => 8f + (_touch ? 132f : 200f) + 8f;
        /// <summary>
        /// Bottom margin plus map size, so 208 on desktop and 140 on touch. This is the top of the
        /// minimap above the safe-area bottom.
        /// </summary>
        public float TopEdge => 8f + (_touch ? 132f : 200f);

        public void Bind(Func<ViewProjection> view)
        {
            if (_disposed) return;
            // The projection is not fetched here. The next Refresh calls the new provider.
            _viewProvider = view;
            // Clearing the last drawn projection makes the next tick repaint entities even if the
            // new provider returns the same instance.
            _lastDrawnProjection = null;
            _forceRedraw = true;
            _nextRefreshTime = 0f; // Bind resets timer to force immediate refresh
        }

        public void SetCameraAction(Action<WorldPosition> moveCamera)
        {
            if (_disposed) return;
            _moveCamera = moveCamera;
        }

        public void SetOrderAction(Func<WorldPosition, bool> orderAt)
        {
            if (_disposed) return;
            _orderAt = orderAt;
        }

        public void SetFogView(FogView fog) 
        { 
            if (_disposed) return;
            // The fog image is only enabled when this view's applied stamp and viewer team match
            // the projection, so a new fog view must be checked on the next tick.
            _fogView = fog; 
            _lastDrawnProjection = null; 
            _forceRedraw = true; 
            _nextRefreshTime = 0f; // SetFogView resets timer to force immediate refresh
        }

        public void SetBlueprint(MapBlueprint blueprint)
        {
            if (_disposed) return;
            _blueprint = blueprint;
            // The blue resource set is rebuilt from scratch. If BlueTiberium.Select throws
            // partway, the cells added before the throw stay and the exception is logged once.
            _blueCells.Clear();
            if (blueprint != null)
            {
                try
                {
                    foreach (int cell in BlueTiberium.Select(blueprint))
                    {
                        _blueCells.Add(cell);
                    }
                }
                catch (Exception ex) { LogExceptionOnce(ex); }
            }
            // Roads survive only when they were recorded against the same blueprint hash.
            // Otherwise they are discarded so the terrain does not show another map's roads.
            if (blueprint == null || blueprint.BlueprintHash != _roadsBlueprintHash)
            {
                _roads = null;
                _roadsBlueprintHash = null;
            }
            // A blueprint with positive dimensions supplies map and grid size, and grid values are
            // forced to at least 1. Otherwise the game defaults apply, the same as in Awake.
            if (_blueprint != null && _blueprint.MapWidth > 0 && _blueprint.MapHeight > 0)
            {
                _mapWidth = _blueprint.MapWidth;
                _mapHeight = _blueprint.MapHeight;
                _gridWidth = Mathf.Max(1, _blueprint.GridWidth);
                _gridHeight = Mathf.Max(1, _blueprint.GridHeight);
            }
            else
            {
                GameDefinition d = GameDefinition.Default;
                _mapWidth = d != null ? d.MapWidth : 768.0;
                _mapHeight = d != null ? d.MapHeight : 768.0;
                // Grid cells per side come from integer division of map size by cell size. For
                // example, a map width of 768 with a grid size of 8 gives 96. A grid size of 0 is
                // treated as 1.
                _gridWidth = d != null ? d.MapWidth / Mathf.Max(1, d.GridSize) : 96;
                _gridHeight = d != null ? d.MapHeight / Mathf.Max(1, d.GridSize) : 96;
            }
            
            // Runs after the dimensions are updated, so the terrain texture is resized to the new
            // grid and painted in the new coordinate scale.
            BuildTerrainTexture();
            _lastDrawnProjection = null;
            _forceRedraw = true;
            _nextRefreshTime = 0f; // SetBlueprint resets timer to force immediate refresh
        }

        public void SetRoads(IReadOnlyList<Vector2[]> roads)
        {
            if (_disposed) return;
            // An empty or null list means no roads. Otherwise the list is copied so later changes
            // to the caller's list are not seen, but the point arrays inside are shared.
            _roads = roads != null && roads.Count > 0 ? new List<Vector2[]>(roads) : null;
            // Tags the roads with the hash of the blueprint bound right now. Roads set while no
            // blueprint is bound get a null tag.
            _roadsBlueprintHash = _roads != null ? _blueprint?.BlueprintHash : null;
            // Repaints terrain at once, because roads are baked into the terrain texture rather
            // than drawn each frame.
            BuildTerrainTexture();
            _forceRedraw = true;
            _nextRefreshTime = 0f;
        }

        public void SetHostView(IHudSelectionHostView host)
        {
            if (_disposed) return;
            _hostView = host;
            // The local owner from the host view decides own or enemy colours and radar
            // availability, so entities are repainted.
            _lastDrawnProjection = null;
            _forceRedraw = true;
            _nextRefreshTime = 0f; // SetHostView resets timer to force immediate refresh
        }

        public void SetEconomyView(IHudEconomyView economy)
        {
            if (_disposed) return;
            // Economy only affects the low-power check in EvaluateRadarState, so the entity pixels
            // are left as drawn.
            _economyView = economy;
            _nextRefreshTime = 0f; // SetEconomyView resets timer to force immediate refresh
        }

        public void SetCameraView(IRtsCamera camera)
        {
            if (_disposed) return;
            // Camera lines are recomputed every frame in UpdateCameraLines, so no refresh reset is
            // needed here.
            _cameraView = camera;
        }

        public void SetFonts(Font labelFont, Font bodyFont)
        {
            if (_disposed) return;
            // Only the offline label uses a font, and a null label font keeps the built-in one set
            // in EnsureHierarchy.
            if (_offlineText != null && labelFont != null)
                _offlineText.font = labelFont;
        }

        public void SetTouchLayout(bool touch)
        {
            if (_disposed) return;
            // Before the hierarchy exists, only this flag changes, and EnsureHierarchy later
            // builds at the matching size.
            _touch = touch;
            // Forces UpdateCameraLines to lay out the lines again at the new map size on its next
            // call.
            _camLinesShown = false; // Invalidate cache on layout change
            UpdateLayoutSize();
            _nextRefreshTime = 0f; // SetTouchLayout resets timer to force immediate refresh
        }

        public void SetVisible(bool visible)
        {
            if (_disposed) return;
            // When false, EvaluateRadarState returns neither map nor offline, and
            // UpdateStormStatic hides the static.
            _visible = visible;
            _nextRefreshTime = 0f; // SetVisible resets timer to force immediate refresh
        }

        public void Refresh()
        {
            // A disposed panel does nothing. Update also stops once Dispose sets enabled to false.
            if (_disposed) return;

            // Builds the hierarchy lazily, so Refresh works even if it is called before Awake.
            EnsureHierarchy();
            UpdateCanvasScaling();

            // These three run every frame before the throttle, which keeps the ping, alert pulses,
            // camera outline and static animated smoothly.
            UpdatePing();
            UpdateCameraLines();
            UpdateStormStatic();

            float now = Time.unscaledTime;
            // Heavy work runs at most every 0.25 s unless a setter or reset has requested a forced
            // redraw.
            if (now < _nextRefreshTime && !_forceRedraw)
            {
                return;
            }
            _nextRefreshTime = now + 0.25f;
            _forceRedraw = false;

            ViewProjection proj = null;
            if (_viewProvider != null)
            {
                try
                {
                    proj = _viewProvider();
                }
                catch (Exception ex) { LogExceptionOnce(ex); }
            }
            // Kept even when null. The heavy path always reflects the latest provider result.
            _lastProjection = proj;

            bool showMap, showOffline;
            EvaluateRadarState(proj, out showMap, out showOffline);
            // Pointer handlers and camera lines read this flag, so input and the outline only work
            // while the map is shown.
            _isMapShown = showMap;

            if (_minimapRoot != null) _minimapRoot.gameObject.SetActive(showMap);
            if (_offlineRoot != null) _offlineRoot.gameObject.SetActive(showOffline);

            if (showMap)
            {
                UpdateFogOverlay(proj);
                // Reference comparison: a provider that returns the same instance skips the entity
                // repaint, while fog is still checked every tick.
                if (proj != _lastDrawnProjection)
                {
                    DrawEntities(proj);
                    _lastDrawnProjection = proj;
                }
            }
        }

        public void ResetMatchLifecycle()
        {
            // Returns the panel to a blank state without destroying any objects. Awake uses it
            // after building the textures.
            _lastProjection = null;
            _lastDrawnProjection = null;
            _isMapShown = false;
            _pingActive = false;
            _dragMoved = false;
            _camLinesShown = false; // Invalidate cache on reset
            _forceRedraw = true;
            // Together with _forceRedraw, this makes the next Refresh poll and repaint at once.
            _nextRefreshTime = 0f;

            if (_minimapRoot != null) _minimapRoot.gameObject.SetActive(false);
            if (_offlineRoot != null) _offlineRoot.gameObject.SetActive(false);
            if (_pingRect != null) _pingRect.gameObject.SetActive(false);
            // Rewinding every alert start to -100 makes ActiveAlertMarkers report zero.
            for (int i = 0; i < MaxAlertMarkers; i++)
            {
                _alertStart[i] = -100f;
                if (_alertRects[i] != null) _alertRects[i].gameObject.SetActive(false);
            }
            if (_fogImage != null) _fogImage.gameObject.SetActive(false);
            HideCameraLines();
            // Clears the entity layer to transparent, so no dots from the previous match show
            // before the first repaint.
            ClearEntityTexture();
        }

        public void Dispose()
        {
            // Idempotent: OnDestroy calls Dispose, so an explicit earlier call leaves the second
            // call as a no-op.
            if (_disposed) return;
            _disposed = true;

            // Drops every callback and view so no outside object is invoked or kept alive after
            // disposal.
            _viewProvider = null;
            _moveCamera = null;
            _orderAt = null;
            _fogView = null;
            _blueprint = null;
            _hostView = null;
            _economyView = null;
            _cameraView = null;
            _lastProjection = null;
            _lastDrawnProjection = null;

            // The textures are created with HideAndDontSave, so they are destroyed explicitly
            // here.
            DestroyResource(ref _terrainTexture);
            DestroyResource(ref _entityTexture);
            DestroyResource(ref _staticTexture);

            if (_safeAreaRect != null)
            {
                // Destroying the safe-area object also removes every child built under it: layers,
                // lines, ping, alerts, static and offline panel.
                GameObject root = _safeAreaRect.gameObject;
                DestroyResource(ref root);
                _safeAreaRect = null;
            }
            // Stops Update, and with it the per-frame Refresh calls.
            enabled = false;
        }

        /// <summary>
        /// The hierarchy is built first so BuildTerrainTexture can attach its texture to the
        /// terrain image. ResetMatchLifecycle then hides everything until the first Refresh decides
        /// what to show.
        /// </summary>
        private void Awake()
        {
            // Dynamically manage our own Canvas hierarchy on Awake
            EnsureHierarchy();

            // Same default dimensions as the no-blueprint branch of SetBlueprint.
            GameDefinition d = GameDefinition.Default;
            _mapWidth = d != null ? d.MapWidth : 768.0;
            _mapHeight = d != null ? d.MapHeight : 768.0;
            _gridWidth = d != null ? d.MapWidth / Mathf.Max(1, d.GridSize) : 96;
            _gridHeight = d != null ? d.MapHeight / Mathf.Max(1, d.GridSize) : 96;

            BuildTerrainTexture();
            ClearEntityTexture();
            ResetMatchLifecycle();
        }

        private void Update()
        {
            Refresh();
        }

        private void OnDestroy()
        {
            Dispose();
        }

        private void EnsureHierarchy()
        {
            // The safe-area rect acts as the built marker. Dispose nulls it, but Refresh and the
            // pointer handlers return early once disposed.
            if (_safeAreaRect != null) return;

            // The returned flag is stored in _ownsCanvas and later passed to
            // HudCanvasUtil.UpdateScale.
            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);
            if (_ownsCanvas && _canvas != null)
            {
                _canvas.sortingOrder = 10; // Render minimap above the main HUD canvas if standalone
            }

            GameObject safeGo = new GameObject("SafeArea", typeof(RectTransform));
            safeGo.transform.SetParent(transform, false);
            _safeAreaRect = safeGo.GetComponent<RectTransform>();
            // Fits the safe-area rect to the screen's safe area. UpdateCanvasScaling applies it
            // again when the screen changes.
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);

            // Touch layouts use a 132 px square and desktop a 200 px square. The same choice is
            // repeated wherever local coordinates are computed.
            float mapSize = _touch ? 132f : 200f;
            
            GameObject rootGo = new GameObject("MinimapRoot", 
                typeof(RectTransform), typeof(Image), typeof(Outline), typeof(RectMask2D), typeof(MinimapPointerRelay));
            rootGo.transform.SetParent(_safeAreaRect, false);
            _minimapRoot = rootGo.GetComponent<RectTransform>();
            // Anchor and pivot at the bottom-left make local coordinates run from 0 to the map
            // size. TryGetWorldPoint and WorldToLocalMinimap rely on this.
            _minimapRoot.anchorMin = Vector2.zero;
            _minimapRoot.anchorMax = Vector2.zero;
            _minimapRoot.pivot = Vector2.zero;
            _minimapRoot.anchoredPosition = new Vector2(8f, 8f);
            _minimapRoot.sizeDelta = new Vector2(mapSize, mapSize);

            Image bg = rootGo.GetComponent<Image>();
            bg.color = new Color(30f / 255f, 45f / 255f, 30f / 255f, 1f); // #1e2d1e
            // The background is the only raycast target in the square, so it receives the pointer
            // events the relay forwards.
            bg.raycastTarget = true;

            Outline outline = rootGo.GetComponent<Outline>();
            outline.effectColor = new Color(90f / 255f, 110f / 255f, 90f / 255f, 1f); // #5a6e5a
            outline.effectDistance = new Vector2(1, -1);

            MinimapPointerRelay relay = rootGo.GetComponent<MinimapPointerRelay>();
            relay.Init(OnPointerDown, OnPointerDrag, OnPointerUp);

            // Image layers
            _terrainImage = CreateLayerImage("Terrain", _minimapRoot);
            // Sibling order sets draw order: terrain, then entities, then fog on top.
            _entitiesImage = CreateLayerImage("Entities", _minimapRoot);
            _fogImage = CreateLayerImage("Fog", _minimapRoot);
            _fogImage.color = new Color(1f, 1f, 1f, 0.9f);
            // Stays hidden until UpdateFogOverlay finds fog that matches the current projection.
            _fogImage.gameObject.SetActive(false);

            // Camera outline lines (4 UI Images)
            for (int i = 0; i < 4; i++)
            {
                GameObject lineGo = new GameObject("CamLine" + i, typeof(RectTransform), typeof(Image));
                lineGo.transform.SetParent(_minimapRoot, false);
                _camLineRects[i] = lineGo.GetComponent<RectTransform>();
                _camLineRects[i].anchorMin = Vector2.zero;
                _camLineRects[i].anchorMax = Vector2.zero;
                // With the pivot at the left middle, a line starts at its first corner and rotates
                // around it in LayoutLine.
                _camLineRects[i].pivot = new Vector2(0.0f, 0.5f); // left-middle pivot

                _camLines[i] = lineGo.GetComponent<Image>();
                _camLines[i].color = Color.white;
                _camLines[i].raycastTarget = false;
                
                // The lines start hidden. UpdateCameraLines turns them on only while the map is
                // shown and all four corners project.
                lineGo.SetActive(false);
            }

            // Ping indicator
            GameObject pingGo = new GameObject("Ping", typeof(RectTransform), typeof(Image), typeof(Outline));
            pingGo.transform.SetParent(_minimapRoot, false);
            _pingRect = pingGo.GetComponent<RectTransform>();
            _pingRect.anchorMin = Vector2.zero;
            _pingRect.anchorMax = Vector2.zero;
            // A centred pivot places the ping's middle on the clicked local point.
            _pingRect.pivot = new Vector2(0.5f, 0.5f);
            _pingRect.sizeDelta = new Vector2(14f, 14f);
            _pingImage = pingGo.GetComponent<Image>();
            _pingImage.color = new Color(0, 0, 0, 0);
            _pingImage.raycastTarget = false;

            Outline pingOutline = pingGo.GetComponent<Outline>();
            pingOutline.effectColor = new Color(1f, 240f / 255f, 120f / 255f, 1f);
            pingOutline.effectDistance = new Vector2(1.5f, -1.5f);
            // ShowPing activates the ping and UpdatePing hides it again after 0.5 s.
            pingGo.SetActive(false);

            // Animált radarzaj, ha Ión-vihar Rádiózavart okoz.
            GameObject stormGo = new GameObject("RadarStatic", typeof(RectTransform), typeof(RawImage));
            // The static is a sibling of the minimap root at the same position and size, so it
            // stays visible while the root is hidden during a storm.
            stormGo.transform.SetParent(_safeAreaRect, false);
            _stormStaticRoot = stormGo.GetComponent<RectTransform>();
            _stormStaticRoot.anchorMin = Vector2.zero;
            _stormStaticRoot.anchorMax = Vector2.zero;
            _stormStaticRoot.pivot = Vector2.zero;
            _stormStaticRoot.anchoredPosition = new Vector2(8f, 8f);
            _stormStaticRoot.sizeDelta = new Vector2(mapSize, mapSize);
            _stormStatic = stormGo.GetComponent<RawImage>();
            _stormStatic.raycastTarget = false;
            stormGo.SetActive(false);

            // Offline state panel
            GameObject offlineGo = new GameObject("RadarOffline", typeof(RectTransform), typeof(Image));
            offlineGo.transform.SetParent(_safeAreaRect, false);
            _offlineRoot = offlineGo.GetComponent<RectTransform>();
            _offlineRoot.anchorMin = Vector2.zero;
            _offlineRoot.anchorMax = Vector2.zero;
            _offlineRoot.pivot = Vector2.zero;
            _offlineRoot.anchoredPosition = new Vector2(8f, 8f);
            _offlineRoot.sizeDelta = new Vector2(mapSize, 30f);

            Image offlineBg = offlineGo.GetComponent<Image>();
            offlineBg.color = new Color(120f / 255f, 30f / 255f, 30f / 255f, 0.8f);
            offlineBg.raycastTarget = false;

            GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(_offlineRoot, false);
            RectTransform textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(6f, 6f);
            textRt.offsetMax = new Vector2(-6f, -6f);

            _offlineText = textGo.GetComponent<Text>();
            // Built-in fallback font. SetFonts can replace it with the label font.
            _offlineText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _offlineText.fontSize = 12;
            _offlineText.alignment = TextAnchor.MiddleCenter;
            _offlineText.color = new Color(1f, 220f / 255f, 220f / 255f, 1f); // #ffdcdc
            _offlineText.raycastTarget = false;
            // The default text. EvaluateRadarState swaps in the storm text and back when the storm
            // state flips.
            _offlineText.text = LocaleAdapter.Get("radarOffline");

            offlineGo.SetActive(false);
        }

        private RawImage CreateLayerImage(string name, Transform parent)
        {
            // Creates a full-stretch layer under the given parent.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            RawImage img = go.GetComponent<RawImage>();
            // The layer ignores raycasts, so clicks fall through to the root background and reach
            // the relay.
            img.raycastTarget = false;
            return img;
        }

        private void UpdateLayoutSize()
        {
            // Only sizes change, because positions are fixed at the 8 px margin. Camera lines and
            // alerts pick up the new size the next time they are computed.
            float mapSize = _touch ? 132f : 200f;
            if (_minimapRoot != null)
            {
                _minimapRoot.sizeDelta = new Vector2(mapSize, mapSize);
            }
            if (_offlineRoot != null)
            {
                _offlineRoot.sizeDelta = new Vector2(mapSize, 30f);
            }
            if (_stormStaticRoot != null)
            {
                _stormStaticRoot.sizeDelta = new Vector2(mapSize, mapSize);
            }
        }

        private void UpdateCanvasScaling()
        {
            // Scale and safe area are reapplied only when the safe area, the screen size or the
            // canvas scale factor differs from the last applied values.
            Rect safeArea = Screen.safeArea;
            Vector2 sz = new Vector2(Screen.width, Screen.height);
            float currentScale = _canvas != null ? _canvas.scaleFactor : 1f;

            // Mathf.Approximately keeps float noise in the scale factor from triggering a reapply
            // every frame.
            if (safeArea != _lastSafeArea || sz != _lastScreenSize || !Mathf.Approximately(currentScale, _lastScaleFactor))
            {
                _lastSafeArea = safeArea;
                _lastScreenSize = sz;
                _lastScaleFactor = currentScale;

                HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);
                HudSidebarLayout.ApplySafeArea(_safeAreaRect);
            }
        }

        private bool TryLocalOwner(out long owner)
        {
            // Owner 0 counts as no local owner. Callers get either a nonzero owner with true, or 0
            // with false.
            owner = 0L;
            if (_hostView == null) return false;
            try
            {
                if (_hostView.TryGetLocalOwner(out owner) && owner != 0L)
                {
                    return true;
                }
            }
            catch (Exception ex) { LogExceptionOnce(ex); }
            // Resets the owner when the host reports false, reports 0, or throws.
            owner = 0L;
            return false;
        }

        private void UpdateStormStatic()
        {
            // Shown only while the last projection reported an active storm, the panel is visible
            // and the static image exists.
            bool shown = _stormJammed && _visible && _stormStatic != null;
            if (_stormStaticRoot != null && _stormStaticRoot.gameObject.activeSelf != shown)
            {
                _stormStaticRoot.gameObject.SetActive(shown);
            }
            if (!shown)
            {
                return;
            }

            float now = Time.unscaledTime;
            // A new noise frame is generated about every 0.08 s. A missing texture bypasses the
            // wait so the first frame is created at once.
            if (now < _nextStaticTime && _staticTexture != null)
            {
                return;
            }
            _nextStaticTime = now + 0.08f;

            if (_staticTexture == null)
            {
                // Allocated on first use, with its pixel buffer, and reused for every later frame.
                _staticTexture = new Texture2D(StaticSize, StaticSize, TextureFormat.RGBA32, false);
                _staticTexture.name = "MinimapStormStatic (owned)";
                _staticTexture.hideFlags = HideFlags.HideAndDontSave;
                _staticTexture.filterMode = FilterMode.Point;
                _staticTexture.wrapMode = TextureWrapMode.Clamp;
                _staticPixels = new Color32[StaticSize * StaticSize];
                _stormStatic.texture = _staticTexture;
            }

            // Rows within 2 of a random band row are bright. For a band of 10, rows 8 to 12 use
            // 120 plus half a random byte, giving 120 to 247. Other rows use a third, giving 0 to
            // 85.
            int band = _staticRandom.Next(StaticSize);
            for (int y = 0; y < StaticSize; y++)
            {
                bool inBand = Math.Abs(y - band) < 3;
                for (int x = 0; x < StaticSize; x++)
                {
                    int n = _staticRandom.Next(256);
                    byte v = (byte)(inBand ? 120 + n / 2 : n / 3);
                    // Channels are v/3, v and 3v/4 with alpha 235. For example, v = 200 gives (66,
                    // 200, 150).
                    _staticPixels[y * StaticSize + x] = new Color32((byte)(v / 3), v, (byte)(v * 3 / 4), 235);
                }
            }
            _staticTexture.SetPixels32(_staticPixels);
            // Uploads without mipmaps, so the next noise frame can overwrite the same buffer.
            _staticTexture.Apply(false);
        }

        private bool IsBlueResource(ViewEntityDto dto)
        {
            // Without blue cells or valid dimensions, every resource counts as green.
            if (_blueCells.Count == 0 || _mapWidth <= 0d || _gridWidth <= 0) return false;
            // Cell size is map width over grid width. With 768 and 96 it is 8, so a resource at X
            // 100, Z 50 falls in column 12, row 6, index 6 × 96 + 12 = 588.
            double cs = _mapWidth / _gridWidth;
            int cx = (int)Math.Floor(dto.Position.X / cs);
            int cz = (int)Math.Floor(dto.Position.Z / cs);
            return _blueCells.Contains(cz * _gridWidth + cx);
        }

        private void EvaluateRadarState(ViewProjection proj, out bool showMap, out bool showOffline)
        {
            // Priority order: hidden, then storm (offline), then no projection or owner (nothing
            // shown), then no radar building (nothing shown), then power deficit (offline), then
            // map.
            showMap = false;
            showOffline = false;
            if (!_visible) return;
            bool stormActive = proj != null && proj.Storm != null && proj.Storm.Active;
            // The label is rewritten only when the storm state flips, not on every tick.
            if (stormActive != _stormJammed && _offlineText != null)
            {
                _offlineText.text = stormActive
                    ? (LocaleAdapter.CurrentLocale == UiLocale.Ro
                        ? "RADAR BRUIAT — FURTUNĂ IONICĂ"
                        : "RADAR JAMMED — ION STORM")
                    : LocaleAdapter.Get("radarOffline");
            }
            _stormJammed = stormActive;
            if (stormActive)
            {
                // A storm shows the offline panel whoever owns the radar, and UpdateStormStatic
                // draws noise over the area.
                showOffline = true;
                return;
            }
            // With no projection or no local owner, both flags stay false, so neither map nor
            // banner appears.
            if (proj == null || !TryLocalOwner(out long localOwner)) return;

            bool hasOperational = false;
            if (proj.Entities != null)
            {
                for (int i = 0; i < proj.Entities.Count; i++)
                {
                    ViewEntityDto dto = proj.Entities[i];
                    // Radar needs a building of the local owner whose definition id matches
                    // exactly and which is both built and alive. The first match is enough.
                    if (dto != null && dto.Kind == EntityKind.Building && dto.Owner == localOwner && string.Equals(dto.DefinitionId, "CommunicationsCenter", StringComparison.Ordinal) && dto.IsBuilt && dto.IsAlive)
                    {
                        hasOperational = true;
                        break;
                    }
                }
            }

            if (!hasOperational) return; // Locked normally when requirement missing

            bool lowPower = false;
            if (_economyView != null)
            {
                try
                {
                    // A deficit counts only while the economy reports itself available. Producing
                    // exactly as much as is consumed still shows the map.
                    if (_economyView.IsAvailable && _economyView.EnergyProduced < _economyView.EnergyConsumed)
                    {
                        lowPower = true;
                    }
                }
                catch (Exception ex) { LogExceptionOnce(ex); return; }
            }

            if (lowPower)
            {
                showOffline = true;
                return;
            }

            showMap = true;
        }

        private void BuildTerrainTexture()
        {
            // The terrain texture is one texel per grid cell, limited to 1 to 512 per side.
            int tw = Mathf.Clamp(_gridWidth, 1, 512);
            int th = Mathf.Clamp(_gridHeight, 1, 512);
            // The texture is recreated only when its size changes. Otherwise the same texture is
            // repainted in place.
            if (_terrainTexture == null || _terrainTexture.width != tw || _terrainTexture.height != th)
            {
                DestroyResource(ref _terrainTexture);
                _terrainTexture = new Texture2D(tw, th, TextureFormat.RGBA32, false);
                _terrainTexture.name = "MinimapTerrain (owned)";
                _terrainTexture.hideFlags = HideFlags.HideAndDontSave;
                _terrainTexture.filterMode = FilterMode.Point;
                _terrainTexture.wrapMode = TextureWrapMode.Clamp;
                if (_terrainImage != null)
                    _terrainImage.texture = _terrainTexture;
            }

            MapViewStyle style = null;
            // A biome name gives a style from BiomeView. A missing biome, a null result or a
            // thrown exception falls back to the fixed colours below.
            if (_blueprint != null && !string.IsNullOrEmpty(_blueprint.Biome))
            {
                try
                {
                    style = BiomeView.CreateStyle(_blueprint.Biome);
                }
                catch (Exception ex) { LogExceptionOnce(ex); }
            }
            if (style == null)
            {
                style = new MapViewStyle
                {
                    GroundColor = new Color(0.2f, 0.35f, 0.2f, 1f),
                    WaterColor = new Color(0.15f, 0.3f, 0.5f, 1f),
                    BridgeColor = new Color(0.4f, 0.35f, 0.25f, 1f),
                    ApronColor = new Color(0.3f, 0.3f, 0.3f, 1f),
                    RockColor = new Color(0.35f, 0.35f, 0.35f, 1f),
                    ResourceColor = new Color(0.2f, 0.8f, 0.4f, 1f)
                };
            }

            // Every texel starts as ground, and the features below overwrite it in a fixed order.
            Color32[] pixels = new Color32[tw * th];
            Color32 groundCol = style.GroundColor;
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = groundCol;
            }

            // A shared cap of 16 million texel writes across all passes. Once it is spent, the
            // remaining features are skipped and the partial image is uploaded.
            long rasterBudget = 16_000_000L;
            if (_blueprint != null)
            {
                // Base aprons are painted first as squares of ApronSize centred on each site.
                // Sites with no apron are skipped.
                if (_blueprint.BaseSites != null)
                {
                    Color32 apronCol = style.ApronColor;
                    for (int bi = 0; bi < _blueprint.BaseSites.Count && rasterBudget > 0; bi++)
                    {
                        BaseSite bs = _blueprint.BaseSites[bi];
                        if (bs.ApronSize <= 0) continue;
                        RasterRect(pixels, tw, th,
                            bs.Position.X - bs.ApronSize * 0.5,
                            bs.Position.Z - bs.ApronSize * 0.5,
                            bs.ApronSize, bs.ApronSize, apronCol, ref rasterBudget);
                    }
                }
                if (_roads != null)
                {
                    Color32 baseCol = style.GroundColor;
                    // Roads are 55% ground colour plus a fixed warm offset, capped at 255. Ground
                    // (51, 89, 51) gives (95, 106, 71).
                    Color32 roadCol = new Color32(
                        (byte)Mathf.Min(255, baseCol.r * 0.55f + 67.5f),
                        (byte)Mathf.Min(255, baseCol.g * 0.55f + 57.6f),
                        (byte)Mathf.Min(255, baseCol.b * 0.55f + 43.2f),
                        255);
                    for (int pl = 0; pl < _roads.Count && rasterBudget > 0; pl++)
                    {
                        RasterPolyline(pixels, tw, th, _roads[pl], roadCol, ref rasterBudget);
                    }
                }
                if (_blueprint.Obstacles != null)
                {
                    // Only blocking water that also blocks navigation is painted as water.
                    for (int oi = 0; oi < _blueprint.Obstacles.Count && rasterBudget > 0; oi++)
                    {
                        ObstacleGeometry obs = _blueprint.Obstacles[oi];
                        if (obs.Kind != ObstacleKind.BlockingWater || !obs.BlocksNavigation) continue;
                        RasterRect(pixels, tw, th,
                            obs.CenterX - obs.SizeX * 0.5, obs.CenterZ - obs.SizeZ * 0.5,
                            obs.SizeX, obs.SizeZ, style.WaterColor, ref rasterBudget);
                    }
                    // Bridges come after water so they cross it.
                    for (int oi = 0; oi < _blueprint.Obstacles.Count && rasterBudget > 0; oi++)
                    {
                        ObstacleGeometry obs = _blueprint.Obstacles[oi];
                        if (obs.Kind != ObstacleKind.Bridge) continue;
                        RasterRect(pixels, tw, th,
                            obs.CenterX - obs.SizeX * 0.5, obs.CenterZ - obs.SizeZ * 0.5,
                            obs.SizeX, obs.SizeZ, style.BridgeColor, ref rasterBudget);
                    }
                    // Rock and navigation-blocking cover are painted last, over everything else.
                    for (int oi = 0; oi < _blueprint.Obstacles.Count && rasterBudget > 0; oi++)
                    {
                        ObstacleGeometry obs = _blueprint.Obstacles[oi];
                        if (obs.Kind != ObstacleKind.BlockingRock &&
                            !(obs.Kind == ObstacleKind.Cover && obs.BlocksNavigation)) continue;
                        RasterRect(pixels, tw, th,
                            obs.CenterX - obs.SizeX * 0.5, obs.CenterZ - obs.SizeZ * 0.5,
                            obs.SizeX, obs.SizeZ, style.RockColor, ref rasterBudget);
                    }
                }
            }

            _terrainTexture.SetPixels32(pixels);
            // Uploads without mipmaps and leaves the texture readable for the next repaint.
            _terrainTexture.Apply(false, false);
        }

        private void RasterPolyline(Color32[] pixels, int tw, int th, Vector2[] pts, Color32 col, ref long budget)
        {
            if (pts == null || pts.Length < 2) return;
            // Non-positive or NaN map sizes fail this test, so nothing is drawn.
            if (!(_mapWidth > 0.0) || !(_mapHeight > 0.0)) return;
            float scaleX = (float)(tw / _mapWidth);
            float scaleY = (float)(th / _mapHeight);
            // Each segment is sampled along its length, and every sample writes one texel.
            for (int si = 0; si + 1 < pts.Length; si++)
            {
                Vector2 p0 = new Vector2(pts[si].x * scaleX, pts[si].y * scaleY);
                Vector2 p1 = new Vector2(pts[si + 1].x * scaleX, pts[si + 1].y * scaleY);
                // Segments with any NaN or infinite scaled coordinate are skipped. A single bad
                // value poisons the sum, so one check covers all four.
                if (float.IsNaN(p0.x + p0.y + p1.x + p1.y) || float.IsInfinity(p0.x + p0.y + p1.x + p1.y)) continue;
                // Two samples per texel of length, clamped to 1 to 4096. A 10-texel segment takes
                // 20 steps, giving 21 samples including both ends.
                int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(p0, p1) * 2f), 1, 4096);
                for (int k = 0; k <= steps; k++)
                {
                    // Every sample spends budget, even off-texture ones. Running out ends this
                    // polyline, and the caller's loop stops on the spent budget.
                    if (--budget < 0) return;
                    Vector2 q = Vector2.Lerp(p0, p1, k / (float)steps);
                    int px = (int)q.x, py = (int)q.y;
                    if (px < 0 || py < 0 || px >= tw || py >= th) continue;
                    pixels[py * tw + px] = col;
                }
            }
        }

        private void RasterRect(Color32[] pixels, int tw, int th,
            double minX, double minZ, double sizeX, double sizeZ, Color32 col, ref long budget)
        {
            // World extents are converted to inclusive texel ranges clamped to the texture. On a
            // 768 map with 96 texels, X 100 to 140 covers columns 12 to 17.
            int pxMin = Mathf.Clamp((int)(minX / _mapWidth * tw), 0, tw - 1);
            int pxMax = Mathf.Clamp((int)((minX + sizeX) / _mapWidth * tw), 0, tw - 1);
            int pyMin = Mathf.Clamp((int)(minZ / _mapHeight * th), 0, th - 1);
            int pyMax = Mathf.Clamp((int)((minZ + sizeZ) / _mapHeight * th), 0, th - 1);
            for (int py = pyMin; py <= pyMax; py++)
            {
                int rowOffset = py * tw;
                for (int px = pxMin; px <= pxMax; px++)
                {
                    // Each texel write spends one unit of the shared budget, and painting stops
                    // mid-rect when it runs out.
                    if (--budget < 0) return;
                    pixels[rowOffset + px] = col;
                }
            }
        }

        private void EnsureEntityTexture()
        {
            // Twice the grid width, clamped to 64 to 256. A grid of 96 gives 192, a grid of 20
            // gives 64 and a grid of 200 gives 256.
            int ts = Mathf.Clamp(2 * _gridWidth, 64, 256);
            if (_entityTexture == null || _entityTexSize != ts)
            {
                _entityTexSize = ts;
                // The pixel buffer is reallocated with the texture so the two always have the same
                // size.
                DestroyResource(ref _entityTexture);
                _entityTexture = new Texture2D(ts, ts, TextureFormat.RGBA32, false);
                _entityTexture.name = "MinimapEntities (owned)";
                _entityTexture.hideFlags = HideFlags.HideAndDontSave;
                _entityTexture.filterMode = FilterMode.Point;
                _entityTexture.wrapMode = TextureWrapMode.Clamp;
                _entityPixels = new Color32[ts * ts];
                if (_entitiesImage != null)
                    _entitiesImage.texture = _entityTexture;
            }
        }

        private void ClearEntityTexture()
        {
            EnsureEntityTexture();
            // Zeroed Color32 values are fully transparent, so the terrain shows through.
            Array.Clear(_entityPixels, 0, _entityPixels.Length);
            _entityTexture.SetPixels32(_entityPixels);
            _entityTexture.Apply(false, false);
        }

        private void DrawEntities(ViewProjection proj)
        {
            EnsureEntityTexture();
            // Starts from transparent each time. Nothing from the previous projection remains.
            Array.Clear(_entityPixels, 0, _entityPixels.Length);

            if (proj == null || proj.Entities == null)
            {
                // A missing projection or entity list still uploads the cleared buffer, which
                // empties the layer.
                _entityTexture.SetPixels32(_entityPixels);
                _entityTexture.Apply(false, false);
                return;
            }

            bool hasOwner = TryLocalOwner(out long localOwner);
            // At most 16384 entities are read per draw. Any beyond that are not drawn.
            int count = Mathf.Min(proj.Entities.Count, 16384);

            // Pass 1: Resources (underneath)
            for (int i = 0; i < count; i++)
            {
                ViewEntityDto dto = proj.Entities[i];
                if (dto == null || !dto.IsAlive) continue;
                if (!dto.Position.IsFinite) continue;
                if (dto.Kind != EntityKind.Resource) continue;
                DrawEntityDot(dto, localOwner, hasOwner, proj.ViewerTeam);
            }

            // Pass 2: Buildings (middle layer)
            for (int i = 0; i < count; i++)
            {
                ViewEntityDto dto = proj.Entities[i];
                if (dto == null || !dto.IsAlive) continue;
                if (!dto.Position.IsFinite) continue;
                if (dto.Kind != EntityKind.Building) continue;
                DrawEntityDot(dto, localOwner, hasOwner, proj.ViewerTeam);
            }

            // Pass 3: Units (top)
            for (int i = 0; i < count; i++)
            {
                ViewEntityDto dto = proj.Entities[i];
                if (dto == null || !dto.IsAlive) continue;
                if (!dto.Position.IsFinite) continue;
                if (dto.Kind != EntityKind.Unit) continue;
                DrawEntityDot(dto, localOwner, hasOwner, proj.ViewerTeam);
            }

            // Destroyed bridges and control points are drawn last, over every entity dot.
            DrawMapControl(proj);

            _entityTexture.SetPixels32(_entityPixels);
            // A single upload per draw, after all passes have written the buffer.
            _entityTexture.Apply(false, false);
        }

        private void DrawEntityDot(ViewEntityDto dto, long localOwner, bool hasOwner, int viewerTeam)
        {
            // Own needs a known local owner. Neutral is owner 0 or team 0 or below. Friendly is
            // another owner on the viewer's team.
            bool isOwn = hasOwner && dto.Owner == localOwner;
            bool isNeutral = dto.Owner == 0 || dto.Team <= 0;
            bool isFriendly = !isOwn && !isNeutral && dto.Team == viewerTeam;

            Color32 color;
            if (dto.Kind == EntityKind.Resource)
            {
                color = IsBlueResource(dto)
                    ? new Color32(0x50, 0xAA, 0xFF, 255)   // azure (kék Tiberium)
                    : new Color32(0x3C, 0xE6, 0x5A, 255); // green
            }
            else if (dto.Kind == EntityKind.Building)
            {
                // Neutral is checked first, so a neutral entity with the local owner still gets
                // the neutral colour.
                if (isNeutral) color = new Color32(0xFF, 0xCD, 0x50, 255); // gold
                else if (isOwn) color = new Color32(0x78, 0xDC, 0xFF, 255); // azure
                else if (isFriendly) color = new Color32(0x6E, 0xEB, 0xA0, 255); // mint (allied)
                else color = new Color32(0xE6, 0x3C, 0x37, 255); // red (enemy)
                
                if (!dto.IsBuilt)
                {
                    // Unfinished buildings are blended 35% toward white so they read lighter than
                    // finished ones.
                    color = Color32.Lerp(color, new Color32(0xFF, 0xFF, 0xFF, 255), 0.35f);
                }
            }
            else
            {
                // Units
                if (isNeutral) color = new Color32(0xC8, 0xC8, 0xC8, 255);
                else if (isOwn) color = new Color32(0x5A, 0xC8, 0xFF, 255); // azure blue
                else if (isFriendly) color = new Color32(0x46, 0xD7, 0x82, 255); // mint (allied)
                else color = new Color32(0xFF, 0x46, 0x3C, 255); // bright red (enemy)
            }

            // Truncating world-to-texel conversion. On a 768 map with a 192-texel texture, X 384
            // lands on column 96.
            int px = (int)(dto.Position.X / _mapWidth * _entityTexSize);
            int pz = (int)(dto.Position.Z / _mapHeight * _entityTexSize);

            // Map footprint visualization
            int dotW = 2;
            int dotH = 2;
            if (dto.Kind == EntityKind.Building)
            {
                int fpX = 1;
                int fpZ = 1;
                // An unknown definition falls back to a one-cell footprint.
                if (BuildingDefinitions.TryGet(dto.DefinitionId, out BuildingDefinition def) && def != null)
                {
                    fpX = def.FootprintX;
                    fpZ = def.FootprintZ;
                }
                // A footprint of 3 cells on a 192-texel texture over 96 cells gives 6 texels.
                dotW = Mathf.Max(3, Mathf.RoundToInt(fpX * _entityTexSize / (float)Mathf.Max(1, _gridWidth)));
                dotH = Mathf.Max(3, Mathf.RoundToInt(fpZ * _entityTexSize / (float)Mathf.Max(1, _gridHeight)));
            }

            // The dot is centred on the position. The minimum is clamped first and the maximum
            // follows from it, so dots near an edge are cut short rather than moved.
            int minX = Mathf.Clamp(px - dotW / 2, 0, _entityTexSize - 1);
            int maxX = Mathf.Clamp(minX + dotW - 1, 0, _entityTexSize - 1);
            int minY = Mathf.Clamp(pz - dotH / 2, 0, _entityTexSize - 1);
            int maxY = Mathf.Clamp(minY + dotH - 1, 0, _entityTexSize - 1);

            for (int y = minY; y <= maxY; y++)
            {
                int rowOffset = y * _entityTexSize;
                for (int x = minX; x <= maxX; x++)
                {
                    _entityPixels[rowOffset + x] = color;
                }
            }
        }

        private void UpdateFogOverlay(ViewProjection proj)
        {
            if (_fogImage == null) return;

            // Fog appears only when it exists and was applied for this projection's stamp and
            // viewer team. Otherwise it is hidden so mismatched fog never covers the map.
            if (_fogView == null || !_fogView.HasFog || _fogView.FogTexture == null || proj == null
                || !_fogView.AppliedStamp.Equals(proj.Stamp) || _fogView.AppliedViewerTeam != proj.ViewerTeam)
            {
                _fogImage.gameObject.SetActive(false);
                return;
            }

            _fogImage.texture = _fogView.FogTexture;
            // Guardrail: Always use a full standard 0..1 mapping rect for current MapBlueprint
            _fogImage.uvRect = new Rect(0f, 0f, 1.0f, 1.0f);
            _fogImage.gameObject.SetActive(true);
        }

        // ---- Camera Footprint lines (CP / Minimap camera viewport lines) ----

        private void UpdateCameraLines()
        {
            // Runs every frame. Lines show only while the map is shown and a camera view is set.
            if (!_isMapShown || _cameraView == null)
            {
                HideCameraLines();
                return;
            }

            float screenW = Screen.width;
            float screenH = Screen.height;

            WorldPosition cBL, cBR, cTR, cTL;
            // Projects the four screen corners onto the ground. If any corner misses, as when the
            // view looks above the horizon, the whole outline is hidden.
            if (!_cameraView.TryScreenToGround(new Vector2(0, 0), out cBL) ||
                !_cameraView.TryScreenToGround(new Vector2(screenW, 0), out cBR) ||
                !_cameraView.TryScreenToGround(new Vector2(screenW, screenH), out cTR) ||
                !_cameraView.TryScreenToGround(new Vector2(0, screenH), out cTL))
            {
                HideCameraLines();
                return;
            }

            // The local square size must match the root's current size, or the outline would be
            // offset.
            float size = _touch ? 132f : 200f;

            // Map to local coordinates: WorldPosition.X -> X, WorldPosition.Z -> Y
            Vector2 lBL = WorldToLocalMinimap(cBL, size);
            Vector2 lBR = WorldToLocalMinimap(cBR, size);
            Vector2 lTR = WorldToLocalMinimap(cTR, size);
            Vector2 lTL = WorldToLocalMinimap(cTL, size);

            // Guardrail: Throttle UI updates - if all 4 corners are identical to last frame, skip layout setup
            if (_camLinesShown &&
                Vector2.Distance(lBL, _cachedCorners[0]) < 0.5f &&
                Vector2.Distance(lBR, _cachedCorners[1]) < 0.5f &&
                Vector2.Distance(lTR, _cachedCorners[2]) < 0.5f &&
                Vector2.Distance(lTL, _cachedCorners[3]) < 0.5f)
            {
                return; // Stable camera - no GameObject activations, op=0 alloc
            }

            _cachedCorners[0] = lBL;
            _cachedCorners[1] = lBR;
            _cachedCorners[2] = lTR;
            _cachedCorners[3] = lTL;

            // Line 0: BL -> BR (Bottom)
            LayoutLine(0, lBL, lBR);
            // Line 1: BR -> TR (Right)
            LayoutLine(1, lBR, lTR);
            // Line 2: TR -> TL (Top)
            LayoutLine(2, lTR, lTL);
            // Line 3: TL -> BL (Left)
            LayoutLine(3, lTL, lBL);

            // Marks the cached corners as matching what is on screen.
            _camLinesShown = true;
        }

        private Vector2 WorldToLocalMinimap(WorldPosition wp, float size)
        {
            // Points off the map are clamped to its edge, so the outline never leaves the square.
            // On a 768 map at size 200, X 384 gives 100.
            float lx = Mathf.Clamp01((float)(wp.X / _mapWidth));
            float lz = Mathf.Clamp01((float)(wp.Z / _mapHeight));
            return new Vector2(lx * size, lz * size);
        }

        private void LayoutLine(int idx, Vector2 a, Vector2 b)
        {
            RectTransform rt = _camLineRects[idx];
            // With the left-middle pivot, the line starts at a, is as long as a to b and is 1.5 px
            // thick.
            rt.anchoredPosition = a;

            float distance = Vector2.Distance(a, b);
            rt.sizeDelta = new Vector2(distance, 1.5f);

            // Angle from a to b in degrees. A segment from (0, 0) to (0, 50) rotates 90°.
            float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            rt.localRotation = Quaternion.Euler(0, 0, angle);

            _camLines[idx].gameObject.SetActive(true);
        }

        private void HideCameraLines()
        {
            _camLinesShown = false; // Reset cache on hide
            for (int i = 0; i < 4; i++)
            {
                // Only active lines are deactivated, so repeated hides each frame cost little.
                if (_camLines[i] != null && _camLines[i].gameObject.activeSelf)
                {
                    _camLines[i].gameObject.SetActive(false);
                }
            }
        }

        // ---- Damage/Raid Alert Markers ----

        public int ActiveAlertMarkers
        {
            get
            {
                // A slot counts while its age is below 4 s. Never-used slots sit at -100 and never
                // count.
                int count = 0;
                for (int i = 0; i < MaxAlertMarkers; i++)
                    if (Time.unscaledTime - _alertStart[i] < AlertMarkerSeconds) count++;
                return count;
            }
        }

        public void ShowAlert(WorldPosition world)
        {
            // Non-finite positions and invalid map sizes are ignored.
            if (_disposed || !world.IsFinite || _mapWidth <= 0.0 || _mapHeight <= 0.0) return;
            // Alerts can arrive before the first Refresh, so the hierarchy is ensured here.
            EnsureHierarchy();
            if (_minimapRoot == null) return;

            float size = _touch ? 132f : 200f;
            Vector2 local = new Vector2(
                (float)(world.X / _mapWidth) * size,
                (float)(world.Z / _mapHeight) * size);

            // Alerts within 30 world units of a live marker reuse it. On a 768 map at size 200
            // that is about 7.8 local px.
            float samePointDistance = (float)(30.0 / _mapWidth) * size;
            int slot = -1;
            for (int i = 0; i < MaxAlertMarkers; i++)
            {
                if (Time.unscaledTime - _alertStart[i] < AlertMarkerSeconds
                    && Vector2.Distance(_alertLocal[i], local) <= samePointDistance)
                {
                    slot = i;
                    break;
                }
            }

            // With no nearby live marker, slots are taken round-robin, so a fourth distant alert
            // overwrites whichever slot is next in turn.
            if (slot < 0)
            {
                slot = _nextAlert;
                _nextAlert = (_nextAlert + 1) % MaxAlertMarkers;
            }
            // Markers are created lazily, once per slot, and are destroyed with the safe area in
            // Dispose.
            if (_alertRects[slot] == null)
            {
                GameObject markerGo = new GameObject("AlertMarker" + slot,
                    typeof(RectTransform), typeof(Image), typeof(Outline));
                markerGo.transform.SetParent(_minimapRoot, false);
                RectTransform markerRt = markerGo.GetComponent<RectTransform>();
                markerRt.anchorMin = Vector2.zero;
                markerRt.anchorMax = Vector2.zero;
                markerRt.pivot = new Vector2(0.5f, 0.5f); // Center pivot for pulse scaling
                Image markerImg = markerGo.GetComponent<Image>();
                markerImg.color = new Color(1f, 0.15f, 0.1f, 0.18f);
                markerImg.raycastTarget = false;
                Outline markerOutline = markerGo.GetComponent<Outline>();
                markerOutline.effectColor = new Color(1f, 0.2f, 0.15f, 1f);
                markerOutline.effectDistance = new Vector2(2f, -2f);
                _alertRects[slot] = markerRt;
            }

            _alertLocal[slot] = local;
            // Restarting the timer on a reused slot extends that marker's lifetime.
            _alertStart[slot] = Time.unscaledTime;
            _alertRects[slot].anchoredPosition = local;
            // Moved to the end of the sibling list so the marker draws above the layers, the lines
            // and the ping.
            _alertRects[slot].SetAsLastSibling();
            _alertRects[slot].gameObject.SetActive(true);
        }

        private void UpdateAlerts()
        {
            // Markers past 4 s, or with a start in the future, are hidden. Live ones pulse.
            for (int i = 0; i < MaxAlertMarkers; i++)
            {
                RectTransform rt = _alertRects[i];
                if (rt == null) continue;
                float age = Time.unscaledTime - _alertStart[i];
                if (age >= AlertMarkerSeconds || age < 0f)
                {
                    if (rt.gameObject.activeSelf) rt.gameObject.SetActive(false);
                    continue;
                }
                // Red outline pulse (10 -> 26 px over 1.0s cycles).
                float cycle = 1.0f;
                float t = Mathf.Repeat(age, cycle);
                // The size grows from 10 to 26 px each second and then snaps back. An age of 1.5 s
                // gives 18 px.
                float s = Mathf.Lerp(10f, 26f, t);
                rt.sizeDelta = new Vector2(s, s);
            }
        }

        private void DrawMapControl(ViewProjection proj)
        {
            // Writes into the entity buffer only. DrawEntities uploads the result afterwards.
            if (proj == null || _entityTexSize <= 0) return;

            if (proj.Bridges != null)
            {
                foreach (BridgeSnapshot bridge in proj.Bridges)
                {
                    if (bridge != null && bridge.Destroyed)
                    {
                        // A destroyed bridge is drawn as a blue band over the middle 60% of its Z
                        // extent. A bridge 20 deep gets a 12-unit band centred on it.
                        FillWorldRect(bridge.Center.X - bridge.SizeX * 0.5, bridge.Center.Z - bridge.SizeZ * 0.5 + bridge.SizeZ * 0.2, bridge.SizeX, bridge.SizeZ * 0.6, new Color32(40, 95, 170, 255));
                    }
                }
            }

            if (proj.ControlPoints != null)
            {
                foreach (ControlPointSnapshot cp in proj.ControlPoints)
                {
                    if (cp == null) continue;

                    // Unowned points are off-white, the viewer's team light blue and others red.
                    // Contested overrides all three with yellow.
                    Color32 color = cp.OwnerTeam <= 0
                        ? new Color32(235, 235, 225, 255)
                        : (cp.OwnerTeam == proj.ViewerTeam ? new Color32(120, 220, 255, 255) : new Color32(230, 60, 55, 255));

                    if (cp.Contested)
                    {
                        color = new Color32(255, 215, 80, 255);
                    }

                    int px = (int)(cp.Center.X / _mapWidth * _entityTexSize);
                    int pz = (int)(cp.Center.Z / _mapHeight * _entityTexSize);

                    // Draws a diamond of Manhattan radius 3, 25 texels, with a dark centre texel.
                    // Texels off the texture are skipped.
                    for (int dy = -3; dy <= 3; dy++)
                    {
                        for (int dx = -3; dx <= 3; dx++)
                        {
                            int dist = Mathf.Abs(dx) + Mathf.Abs(dy);
                            if (dist <= 3)
                            {
                                int x = px + dx;
                                int y = pz + dy;
                                if (x >= 0 && y >= 0 && x < _entityTexSize && y < _entityTexSize)
                                {
                                    _entityPixels[y * _entityTexSize + x] = dist == 0 ? new Color32(20, 20, 20, 255) : color;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void FillWorldRect(double x, double z, double w, double h, Color32 col)
        {
            // Same clamped inclusive mapping as RasterRect, but onto the entity texture and with
            // no budget.
            int pxMin = Mathf.Clamp((int)(x / _mapWidth * _entityTexSize), 0, _entityTexSize - 1);
            int pxMax = Mathf.Clamp((int)((x + w) / _mapWidth * _entityTexSize), 0, _entityTexSize - 1);
            int pyMin = Mathf.Clamp((int)(z / _mapHeight * _entityTexSize), 0, _entityTexSize - 1);
            int pyMax = Mathf.Clamp((int)((z + h) / _mapHeight * _entityTexSize), 0, _entityTexSize - 1);

            for (int py = pyMin; py <= pyMax; py++)
            {
                int offset = py * _entityTexSize;
                for (int px = pxMin; px <= pxMax; px++)
                {
                    _entityPixels[offset + px] = col;
                }
            }
        }

        // ---- Ping visualization ----

        private void UpdatePing()
        {
            // Alerts are animated here, so they update every frame with the ping.
            UpdateAlerts();
            if (!_pingActive) return;
            float age = Time.unscaledTime - _pingStartTime;
            // The ping lasts 0.5 s from its last ShowPing.
            if (age >= 0.5f)
            {
                _pingActive = false;
                if (_pingRect != null) _pingRect.gameObject.SetActive(false);
            }
        }

        private void ShowPing(Vector2 localPos)
        {
            if (_pingRect == null) return;
            // The point is local to the minimap, from TryGetWorldPoint.
            _pingRect.anchoredPosition = localPos;
            _pingStartTime = Time.unscaledTime;
            _pingActive = true;
            _pingRect.gameObject.SetActive(true);
        }

        // ---- Interactions ----

        private void OnPointerDown(PointerEventData eventData)
        {
            // Input is ignored while disposed or while the map is not shown, including during a
            // storm or a power deficit.
            if (_disposed || !_isMapShown || _minimapRoot == null) return;
            if (!TryGetWorldPoint(eventData, out WorldPosition world, out Vector2 local)) return;

            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // The press time and position are recorded for the drag threshold and the touch
                // long-tap in OnPointerUp.
                _pressTime = Time.unscaledTime;
                _pressPos = eventData.position;
                _dragMoved = false;

                // Immediate jump on left-down
                try
                {
                    // A left press moves the camera at once, before any drag.
                    _moveCamera?.Invoke(world);
                }
                catch (Exception ex) { LogExceptionOnce(ex); }
            }
            else if (eventData.button == PointerEventData.InputButton.Right)
            {
                // Right-down ping
                try
                {
                    // The ping appears only when the order callback reports success.
                    if (_orderAt != null && _orderAt.Invoke(world))
                    {
                        ShowPing(local);
                    }
                }
                catch (Exception ex) { LogExceptionOnce(ex); }
            }
        }

        private void OnPointerDrag(PointerEventData eventData)
        {
            if (_disposed || !_isMapShown || _minimapRoot == null) return;
            // Only left drags move the camera.
            if (eventData.button != PointerEventData.InputButton.Left) return;

            // REGRESSION-GUARD: Check drag distance (> 10px)
            if (!TryGetWorldPoint(eventData, out WorldPosition world, out _)) return;
            // More than 10 screen px from the press marks the gesture as a drag, which cancels the
            // touch long-tap.
            if (Vector2.Distance(eventData.position, _pressPos) > 10f)
            {
                _dragMoved = true;
            }

            try
            {
                // The camera follows every drag event inside the square, even before the 10 px
                // threshold.
                _moveCamera?.Invoke(world);
            }
            catch (Exception ex) { LogExceptionOnce(ex); }
        }

        private void OnPointerUp(PointerEventData eventData)
        {
            if (_disposed || !_isMapShown || _minimapRoot == null) return;
            if (eventData.button != PointerEventData.InputButton.Left) return;

            // Touch long-tap ping (0.45s hold, no drag > 10px)
            if (_touch && !_dragMoved && Time.unscaledTime - _pressTime >= 0.45f)
            {
                if (TryGetWorldPoint(eventData, out WorldPosition world, out Vector2 local))
                {
                    try
                    {
                        if (_orderAt != null && _orderAt.Invoke(world))
                        {
                            ShowPing(local);
                        }
                    }
                    catch (Exception ex) { LogExceptionOnce(ex); }
                }
            }
        }

        private bool TryGetWorldPoint(PointerEventData eventData, out WorldPosition world, out Vector2 local)
        {
            world = new WorldPosition();
            local = Vector2.zero;

            if (_minimapRoot == null) return false;

            // Prefers the camera from the press and falls back to the enter camera for the
            // screen-to-local conversion.
            Camera cam = eventData.pressEventCamera != null ? eventData.pressEventCamera : eventData.enterEventCamera;
            bool hitInside = RectTransformUtility.ScreenPointToLocalPointInRectangle(_minimapRoot, eventData.position, cam, out local);
            if (!hitInside)
            {
                return false;
            }

            float size = _touch ? 132f : 200f;
            // The pivot is at the bottom-left, so valid local points run from 0 to the map size on
            // both axes.
            if (local.x < 0f || local.x > size || local.y < 0f || local.y > size)
            {
                return false;
            }

            // Local Y maps to world Z, with ground height 0. At size 200 on a 768 map, local (50,
            // 150) becomes world (192, 0, 576).
            double wx = Mathf.Clamp01(local.x / size) * _mapWidth;
            double wz = Mathf.Clamp01(local.y / size) * _mapHeight;
            world = new WorldPosition(wx, 0, wz);
            return true;
        }

        private void LogExceptionOnce(Exception ex)
        {
            if (ex == null) return;
            // HashSet.Add returns false for a type already seen, so only the first exception of
            // each type is logged.
            if (_loggedExceptions.Add(ex.GetType()))
            {
                Debug.LogException(ex);
            }
        }

        private static void DestroyResource<T>(ref T res) where T : UnityEngine.Object
        {
            if (res == null) return;
            // Destroy defers removal to the end of the frame in play mode, while edit mode needs
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(res);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(res);
            }
            // Nulls the caller's field through ref, so later null checks see the resource as gone
            // and rebuild it if needed.
            res = null;
        }
    }
}
