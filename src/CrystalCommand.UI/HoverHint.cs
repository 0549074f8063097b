/*
 * Shows a small text card beside the mouse pointer that names what applies to whatever is under
 * it: move, attack, capture or load, or the hovered entity's definition id when nothing is
 * selected. Bind supplies the input, entity, camera and UI-capture sources, and LateUpdate keeps
 * the card hidden until the required ones are present. Every 0.05 s of unscaled time, LateUpdate
 * picks the nearest visible entity within its pick radius. It classifies that entity against the
 * local owner, team and selection, then writes the label, color and position into the card that
 * EnsureHierarchy builds once.
 */
using System.Collections.ObjectModel;
using CrystalCommand.Core;
using CrystalCommand.Input;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>PC 호버 힌트.</summary>
    [DisallowMultipleComponent]
    public sealed class HoverHint : MonoBehaviour
    {
        /// <summary>
        /// Text colors for each hint kind; the card background below is black at 65% opacity.
        /// </summary>
        private static readonly Color ColorMove = new Color(0.7058824f, 1f, 0.7058824f, 1f);
        private static readonly Color ColorAttack = new Color(1f, 0.47058824f, 0.47058824f, 1f);
        private static readonly Color ColorCapture = new Color(1f, 0.8039216f, 0.3137255f, 1f);
        private static readonly Color ColorTransport = new Color(0.39215687f, 0.8627451f, 1f, 1f);
        private static readonly Color CardBgColor = new Color(0f, 0f, 0f, 0.65f);

        /// <summary>
        /// Serialized so it can be set in the inspector, but Bind overwrites it.
        /// </summary>
        [SerializeField] private DesktopActions desktopActions;

        private Canvas _canvas;
        /// <summary>
        /// True only when EnsureCanvas reports it supplied the canvas; only then is the sorting
        /// order forced to 8.
        /// </summary>
        private bool _ownsCanvas;
        private GameObject _hintObj;
        private RectTransform _hintRect;
        private Text _hintText;
        private ContentSizeFitter _fitter;
        private HorizontalLayoutGroup _layout;
        private IVisibleEntityProvider _entityProvider;
        private IRtsCamera _rtsCamera;
        private IUiCapture _uiCapture;
        private Font _font;
        /// <summary>
        /// Unscaled seconds since the last sample, so picking runs at most about 20 times a second
        /// and keeps running when Time.timeScale is 0.
        /// </summary>
        private float _sampleAccumulator;
        private const float SampleInterval = 0.05f;

        public bool IsVisible { get { return _hintObj != null && _hintObj.activeSelf; } }
        /// <summary>
        /// Null when nothing pickable is under the pointer or the pointer is over UI; left as it
        /// was when LateUpdate hides the card for missing bindings.
        /// </summary>
        public EntityKey? HoveredKey { get; private set; }
        public string CurrentText { get { return _hintText != null ? _hintText.text : string.Empty; } }

        public void Bind(DesktopActions desktop, IVisibleEntityProvider provider, IRtsCamera camera,
                         IUiCapture uiCapture)
        {
            desktopActions = desktop;
            _entityProvider = provider;
            _rtsCamera = camera;
            _uiCapture = uiCapture;
        }

        public void SetFonts(Font labelFont, Font bodyFont)
        {
            // The label font wins and the body font is the fallback; it is applied now if the text
            // exists, otherwise EnsureHierarchy uses it when building.
            _font = labelFont ?? bodyFont;
            if (_hintText != null && _font != null) _hintText.font = _font;
        }

        private void Awake() { EnsureHierarchy(); }

        private void OnDestroy()
        {
            if (_hintObj != null) { HudCanvasUtil.DestroyOwned(_hintObj); _hintObj = null; }
        }

        private void EnsureHierarchy()
        {
            // Idempotent, so LateUpdate can call it again before writing to the card.
            if (_hintObj != null) return;
            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);
            if (_ownsCanvas && _canvas != null) _canvas.sortingOrder = 8;

            _hintObj = new GameObject("HoverHintCard", typeof(RectTransform), typeof(Image),
                                      typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            _hintObj.transform.SetParent(transform, false);
            _hintRect = _hintObj.GetComponent<RectTransform>();
            // A bottom-left anchor with a top-left pivot means anchoredPosition counts from the
            // lower-left corner in canvas units, and the card hangs down and to the right of that
            // point.
            _hintRect.anchorMin = Vector2.zero;
            _hintRect.anchorMax = Vector2.zero;
            _hintRect.pivot = new Vector2(0f, 1f);
            Image bg = _hintObj.GetComponent<Image>();
            bg.color = CardBgColor;
            // No raycast target, so the card itself never takes pointer hits.
            bg.raycastTarget = false;
            _layout = _hintObj.GetComponent<HorizontalLayoutGroup>();
            _layout.padding = new RectOffset(8, 8, 4, 4);
            _layout.childAlignment = TextAnchor.MiddleCenter;
            _layout.childControlWidth = true;
            _layout.childControlHeight = true;
            _fitter = _hintObj.GetComponent<ContentSizeFitter>();
            // The layout group and preferred-size fitter make the card grow to the text plus 8 px
            // horizontal and 4 px vertical padding.
            _fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            _fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject txtObj = new GameObject("HintText", typeof(RectTransform), typeof(Text));
            txtObj.transform.SetParent(_hintObj.transform, false);
            _hintText = txtObj.GetComponent<Text>();
            // Uses the built-in font when SetFonts has not supplied one.
            _hintText.font = _font ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _hintText.fontSize = 13;
            _hintText.fontStyle = FontStyle.Bold;
            _hintText.alignment = TextAnchor.MiddleCenter;
            _hintText.raycastTarget = false;
            _hintObj.SetActive(false);
        }

        private void LateUpdate()
        {
            _sampleAccumulator += Time.unscaledDeltaTime;
            // Until 0.05 s has built up, the card keeps its last label and position.
            if (_sampleAccumulator < SampleInterval) return;
            _sampleAccumulator = 0f;
            // Any missing dependency hides the card instead of throwing.
            if (desktopActions == null || !desktopActions.IsBound || _entityProvider == null || _rtsCamera == null)
            {
                Hide(); return;
            }
            Vector2 sp = desktopActions.MousePosition;
            // Over UI, the card is hidden and the hovered key is cleared so callers do not act on
            // an entity behind a panel.
            if (_uiCapture != null && _uiCapture.IsPointerOverUi(sp))
            {
                HoveredKey = null; Hide(); return;
            }
            IVisibleEntityView target = PickEntityUnderPointer(sp);
            HoveredKey = target != null ? target.Key : (EntityKey?)null;
            int sel = desktopActions.Selection.SelectedUnits.Count;
            long owner = desktopActions.Identity.Owner;
            int team = desktopActions.Identity.Team;
            string label = null; UnityEngine.Color color = ColorMove;
            if (target != null)
            {
                // The target counts as hostile when it has another owner and either the local team
                // is 0 or the teams differ; for example, local team 2 and a target of team 2 with
                // another owner is treated as friendly.
                if (target.Owner != owner && (team == 0 || target.Team != team))
                {
                    // Capture needs both a building target and an Engineer in the selection; a
                    // hostile building without one falls through to attack.
                    bool hasEngi = HasSelectedEngineer();
                    if (target.Kind == EntityKind.Building && hasEngi)
                    {
                        label = LocaleAdapter.Get("captureHint", null);
                        // If the lookup returns empty or echoes the key back, the built-in label
                        // is used.
                        if (string.IsNullOrEmpty(label) || label == "captureHint") label = "🔧 CAPTURE";
                        color = ColorCapture;
                    }
                    else
                    {
                        label = LocaleAdapter.Get("attackHint", null);
                        if (string.IsNullOrEmpty(label) || label == "attackHint") label = "⚔ ATTACK";
                        color = ColorAttack;
                    }
                }
                else if (target.Kind == EntityKind.Unit && IsTransport(target.DefinitionId))
                {
                    // Reached only for own or friendly targets; an APC shows the load hint even
                    // with an empty selection.
                    label = LocaleAdapter.Get("loadHint", null);
                    if (string.IsNullOrEmpty(label) || label == "loadHint") label = "▲ LOAD";
                    color = ColorTransport;
                }
                else if (sel > 0)
                {
                    label = LocaleAdapter.Get("moveHint", null);
                    if (string.IsNullOrEmpty(label) || label == "moveHint") label = "➤ MOVE";
                    color = ColorMove;
                }
                else
                {
                    // With nothing selected and nothing to act on, the hint just shows the raw
                    // definition id in white.
                    label = target.DefinitionId; color = UnityEngine.Color.white;
                }
            }
            else if (sel > 0)
            {
                // An empty spot with units selected gets the move hint.
                label = LocaleAdapter.Get("moveHint", null);
                if (string.IsNullOrEmpty(label) || label == "moveHint") label = "➤ MOVE";
                color = ColorMove;
            }
            // With no target and no selection the label stays null and the card hides.
            if (!string.IsNullOrEmpty(label))
            {
                EnsureHierarchy();
                _hintText.text = label;
                _hintText.color = color;
                // Screen pixels are divided by the canvas scale; with the mouse at (800, 600) and
                // a scale of 2, the card goes to (408, 294).
                float scale = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
                // The card sits 16 px right of and 12 px below the pointer, before scaling.
                _hintRect.anchoredPosition = new Vector2((sp.x + 16f) / scale, (sp.y - 12f) / scale);
                if (!_hintObj.activeSelf) _hintObj.SetActive(true);
            }
            else
            {
                Hide();
            }
        }

        private void Hide()
        {
            if (_hintObj != null && _hintObj.activeSelf) _hintObj.SetActive(false);
        }

        private IVisibleEntityView PickEntityUnderPointer(Vector2 screenPos)
        {
            IVisibleEntityView best = null;
            float bestSq = float.MaxValue;
            float dpi = Screen.dpi;
            foreach (IVisibleEntityView v in _entityProvider.GetVisibleEntities())
            {
                if (v == null || !v.IsAlive) continue;
                if (!v.Key.IsValid) continue;
                // Skips entities whose key belongs to a match other than the one the input is
                // bound to.
                if (v.Key.MatchUid != desktopActions.BoundMatchUid) continue;
                Vector2 px;
                // Entities the camera cannot project to the screen are skipped.
                if (!_rtsCamera.TryWorldToScreen(v.Position, out px)) continue;
                float dx = px.x - screenPos.x, dy = px.y - screenPos.y;
                float d = dx * dx + dy * dy;
                float radius = PickRadius.For(v, _rtsCamera, px, dpi);
                // An entity is kept only inside its own pick radius and only if it is closer than
                // the best so far; squared distances avoid a square root.
                if (d <= radius * radius && d < bestSq) { bestSq = d; best = v; }
            }
            return best;
        }

        private bool HasSelectedEngineer()
        {
            // Each selected key rescans every visible entity, so the cost is the selection size
            // times the number of visible entities.
            ReadOnlyCollection<EntityKey> selected = desktopActions.Selection.SelectedUnits;
            for (int i = 0; i < selected.Count; i++)
            {
                EntityKey k = selected[i];
                foreach (IVisibleEntityView v in _entityProvider.GetVisibleEntities())
                {
                    if (v == null) continue;
                    // The definition id must match exactly, including case.
                    if (v.Key.Equals(k) && string.Equals(v.DefinitionId, "Engineer", System.StringComparison.Ordinal))
                        return true;
                }
            }
            return false;
        }

        private static bool IsTransport(string definitionId)
        {
            return string.Equals(definitionId, "APC", System.StringComparison.Ordinal);
        }
    }
}
