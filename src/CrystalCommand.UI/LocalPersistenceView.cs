/*
 * Draws a small status pill in the top-left of the safe area showing the local save state, polled
 * every frame from a bound status getter. Awake builds the canvas, the safe-area container, the
 * pill and its text through EnsureHierarchy, and Update calls Refresh. Refresh re-applies the safe
 * area when the screen, safe area or scale changes, reads the status, and picks a localized main
 * line and color. It appends LocalPersistenceAdapter.Message as a second line and resizes the pill
 * through UpdateLayoutGeometry when the line count, touch mode or width change. It writes text and
 * color only when they differ from the cached values. After Dispose every public method returns at
 * once.
 */
using System;
using System.Collections.Generic;
using CrystalCommand.Platform;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    public sealed class LocalPersistenceView : MonoBehaviour
    {
        /// <summary>
        /// Exception types already logged from the status getter, so a getter that throws every
        /// frame logs each type only once.
        /// </summary>
        private readonly HashSet<Type> _loggedExceptionTypes = new HashSet<Type>();
        private Func<LocalStoreStatus> _statusGetter;
        private Canvas _canvas;
        private bool _ownsCanvas;
        private GameObject _safeAreaGo;
        private RectTransform _safeAreaRt;
        private GameObject _pillRoot;
        private RectTransform _pillRt;
        private Text _text;
        private Font _labelFont;
        private Font _bodyFont;
        private bool _visible = true;
        private bool _touchLayout;
        private bool _disposed;

        /// <summary>
        /// Values from the last render and layout pass; Refresh compares against them so the Text
        /// and RectTransform are only written when something changed.
        /// </summary>
        private string _lastRenderedText;
        private Rect _lastSafeArea;
        private Vector2 _lastScreenSize;
        private float _lastScaleFactor = -1f;
        private bool _lastTouchLayout;
        /// <summary>
        /// Starts at -1 so SetTouchLayout falls back to one line if no layout has run yet.
        /// </summary>
        private int _lastLineCount = -1;
        private float _lastSafeWidth = -1f;
        private Color _cachedTextColor;
        private bool _hasCachedTextColor;

        private static readonly Color ColorBg = new Color(20f / 255f, 22f / 255f, 18f / 255f, 0.88f);
        private static readonly Color ColorOutline = new Color(70f / 255f, 74f / 255f, 58f / 255f, 0.8f);
        private static readonly Color ColorSaved = new Color(110f / 255f, 190f / 255f, 110f / 255f, 1f);
        private static readonly Color ColorAmber = new Color(1f, 205f / 255f, 85f / 255f, 1f);
        private static readonly Color ColorError = new Color(230f / 255f, 80f / 255f, 80f / 255f, 1f);
        private static readonly Color ColorOffline = new Color(160f / 255f, 160f / 255f, 170f / 255f, 1f);

        private void Awake()
        {
            EnsureHierarchy();
        }

        /// <summary>
        /// Polling every frame is what picks up status changes, since nothing pushes them to the
        /// view.
        /// </summary>
        private void Update()
        {
            Refresh();
        }

        private void OnDestroy()
        {
            Dispose();
        }

        /// <summary>
        /// Replaces the status source and renders it at once; a null getter leaves the status null,
        /// which Refresh shows as Loading.
        /// </summary>
        public void Bind(Func<LocalStoreStatus> status)
        {
            if (_disposed) return;
            _statusGetter = status;
            Refresh();
        }

        /// <summary>
        /// Clearing the text and color caches forces the next Refresh to rewrite both, even when
        /// the status string is unchanged.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            if (_disposed) return;
            _lastRenderedText = null;
            _hasCachedTextColor = false;
            Refresh();
        }

        public void SetVisible(bool visible)
        {
            if (_disposed) return;
            // The flag is kept even when the pill doesn't exist yet, so EnsureHierarchy applies it
            // when the pill is built.
            _visible = visible;
            if (_pillRoot != null)
            {
                _pillRoot.SetActive(_visible);
            }
        }

        public void SetFonts(Font label, Font body)
        {
            if (_disposed) return;
            _labelFont = label;
            _bodyFont = body;
            ApplyFonts();
        }

        public void SetTouchLayout(bool touch)
        {
            if (_disposed) return;
            _touchLayout = touch;
            // Re-runs geometry right away with the last known line count, or one if none yet,
            // instead of waiting for Refresh; UpdateLayoutGeometry also records the new touch flag
            // so Refresh won't redo it.
            int lineCount = _lastLineCount > 0 ? _lastLineCount : 1;
            Rect safe = HudSidebarLayout.SafeAreaInCanvasUnits(_canvas);
            UpdateLayoutGeometry(lineCount, safe.width);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Marked disposed first so every public method, EnsureHierarchy and Refresh stop;
            // disabling the component also stops Update.
            _disposed = true;
            enabled = false;
            _statusGetter = null;
            if (_safeAreaGo != null)
            {
                // Destroying the safe-area object also removes the pill and text parented under
                // it, so all their references are cleared together.
                UnityEngine.Object.Destroy(_safeAreaGo);
                _safeAreaGo = null;
                _safeAreaRt = null;
                _pillRoot = null;
                _pillRt = null;
                _text = null;
            }
        }

        public void Refresh()
        {
            if (_disposed) return;

            // Rebuilds the hierarchy if it is missing; with Unity's overloaded null check, a
            // safe-area object destroyed elsewhere also counts as missing.
            EnsureHierarchy();
            HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);

            // Detect safe-area / screen-size / scale-factor changes.
            Rect sa = Screen.safeArea;
            Vector2 sc = new Vector2(Screen.width, Screen.height);
            float sf = _canvas != null ? _canvas.scaleFactor : 1f;
            // A change in the safe-area rectangle, pixel size or canvas scale re-applies the safe
            // area and also forces the layout pass below through saChanged.
            bool saChanged = sa != _lastSafeArea || sc != _lastScreenSize || !Mathf.Approximately(sf, _lastScaleFactor);
            if (saChanged)
            {
                _lastSafeArea = sa;
                _lastScreenSize = sc;
                _lastScaleFactor = sf;
                if (_safeAreaRt != null) HudSidebarLayout.ApplySafeArea(_safeAreaRt);
            }

            LocalStoreStatus status = null;
            try
            {
                if (_statusGetter != null) status = _statusGetter();
            }
            catch (Exception ex)
            {
                // HashSet.Add returns false for a type already seen, so repeats are silent.
                if (_loggedExceptionTypes.Add(ex.GetType()))
                {
                    Debug.LogException(ex);
                }
                // A throwing getter is shown as Error with the read-failed reason, so the pill
                // reads as a local save error with the could-not-read message instead of breaking
                // the frame.
                status = new LocalStoreStatus(LocalStoreState.Error, LocalStoreSource.Memory,
                    "read-failed", -1, -1, false, 0);
            }

            UiLocale loc = LocaleAdapter.CurrentLocale;
            // No status yet, from an unbound getter or a getter returning null, displays as
            // Loading.
            LocalStoreState state = status != null ? status.State : LocalStoreState.Loading;

            string mainLine;
            Color mainColor;

            // Only the Ro locale gets Romanian here; states outside the listed ones are drawn the
            // same as Error.
            switch (state)
            {
                case LocalStoreState.Loading:
                    mainLine = loc == UiLocale.Ro ? "Se încarcă salvarea locală…" : "Loading local save…";
                    mainColor = ColorAmber;
                    break;
                case LocalStoreState.Pending:
                    mainLine = loc == UiLocale.Ro ? "Se salvează…" : "Saving…";
                    mainColor = ColorAmber;
                    break;
                case LocalStoreState.Saved:
                    mainLine = loc == UiLocale.Ro ? "Salvat pe acest dispozitiv" : "Saved on this device";
                    mainColor = ColorSaved;
                    break;
                case LocalStoreState.Incompatible:
                    mainLine = loc == UiLocale.Ro ? "Salvare incompatibilă" : "Save not compatible";
                    mainColor = ColorError;
                    break;
                case LocalStoreState.Offline:
                    mainLine = loc == UiLocale.Ro ? "Offline — nesalvat" : "Offline — not saved";
                    mainColor = ColorOffline;
                    break;
                case LocalStoreState.Error:
                default:
                    mainLine = loc == UiLocale.Ro ? "Eroare la salvarea locală" : "Local save error";
                    mainColor = ColorError;
                    break;
            }

            string reasonText = LocalPersistenceAdapter.Message(status, loc);
            // Example: Saved with reason recovered-previous-good in English gives "Saved on this
            // device" and "Recovered from backup save" on two lines.
            string displayText = string.IsNullOrEmpty(reasonText) ? mainLine : mainLine + "\n" + reasonText;

            // Include reasonText in the line count so the pill resizes when a reason
            // appears or disappears.
            int lineCount = string.IsNullOrEmpty(reasonText) ? 1 : 2;

            Rect safe = HudSidebarLayout.SafeAreaInCanvasUnits(_canvas);
            float safeWidth = safe.width;
            // Geometry is recomputed when the safe area changed, the reason line appeared or
            // vanished, the touch mode flipped, or the safe width in canvas units moved.
            bool layoutChanged = saChanged || lineCount != _lastLineCount
                                 || _touchLayout != _lastTouchLayout
                                 || !Mathf.Approximately(safeWidth, _lastSafeWidth);
            if (layoutChanged)
            {
                UpdateLayoutGeometry(lineCount, safeWidth);
            }

            if (_text != null)
            {
                // Skips the assignment when the string is unchanged; ResetMatchLifecycle clears
                // the cache to force it.
                if (_lastRenderedText != displayText)
                {
                    _text.text = displayText;
                    _lastRenderedText = displayText;
                }
                // The flag covers the first render, when the cached color holds no real value yet.
                if (!_hasCachedTextColor || _cachedTextColor != mainColor)
                {
                    _text.color = mainColor;
                    _cachedTextColor = mainColor;
                    _hasCachedTextColor = true;
                }
            }
        }

        private void EnsureHierarchy()
        {
            // Builds only once per hierarchy: a live safe-area object or a disposed view returns
            // at once.
            if (_safeAreaGo != null || _disposed) return;

            // EnsureCanvas reports whether this view created the canvas; only an owned canvas gets
            // its sorting order set here, and the same flag goes to UpdateScale on each Refresh.
            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);
            if (_ownsCanvas && _canvas != null) _canvas.sortingOrder = 45;

            _safeAreaGo = new GameObject("LocalPersistenceSafeArea", typeof(RectTransform));
            _safeAreaGo.transform.SetParent(transform, false);
            _safeAreaRt = _safeAreaGo.GetComponent<RectTransform>();
            HudSidebarLayout.ApplySafeArea(_safeAreaRt);
            // Recording the current screen values here keeps the first Refresh from re-applying
            // the safe area needlessly.
            _lastSafeArea = Screen.safeArea;
            _lastScreenSize = new Vector2(Screen.width, Screen.height);
            _lastScaleFactor = _canvas != null ? _canvas.scaleFactor : 1f;

            _pillRoot = new GameObject("PersistencePill", typeof(RectTransform), typeof(Image), typeof(Outline));
            _pillRoot.transform.SetParent(_safeAreaRt, false);
            _pillRt = _pillRoot.GetComponent<RectTransform>();
            // Anchors and pivot at the top-left make the pill hang 8 units right of and 8 below
            // the safe-area corner, growing right and downward when resized.
            _pillRt.anchorMin = new Vector2(0f, 1f);
            _pillRt.anchorMax = new Vector2(0f, 1f);
            _pillRt.pivot = new Vector2(0f, 1f);
            _pillRt.anchoredPosition = new Vector2(8f, -8f);

            Image bg = _pillRoot.GetComponent<Image>();
            bg.color = ColorBg;
            bg.raycastTarget = false;

            Outline outline = _pillRoot.GetComponent<Outline>();
            outline.effectColor = ColorOutline;
            outline.effectDistance = new Vector2(1f, -1f);

            GameObject textGo = new GameObject("PillText", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(_pillRoot.transform, false);
            RectTransform textRt = textGo.GetComponent<RectTransform>();
            // Stretched to fill the pill with 8-unit side and 2-unit vertical padding, so the text
            // width follows the pill width.
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(8f, 2f);
            textRt.offsetMax = new Vector2(-8f, -2f);

            _text = textGo.GetComponent<Text>();
            _text.alignment = TextAnchor.MiddleLeft;
            _text.raycastTarget = false;
            // Long lines wrap inside the pill, and anything beyond its height is cut off instead
            // of overflowing.
            _text.horizontalOverflow = HorizontalWrapMode.Wrap;
            _text.verticalOverflow = VerticalWrapMode.Truncate;

            ApplyFonts();
            Rect safe = HudSidebarLayout.SafeAreaInCanvasUnits(_canvas);
            // Starts at one line; Refresh grows it when a reason line appears.
            UpdateLayoutGeometry(1, safe.width);

            if (_pillRoot != null)
            {
                _pillRoot.SetActive(_visible);
            }
        }

        private void UpdateLayoutGeometry(int lineCount, float safeWidth)
        {
            // Recorded before the null check, so later comparisons treat this geometry as applied
            // even when the pill is missing.
            _lastLineCount = lineCount;
            _lastTouchLayout = _touchLayout;
            _lastSafeWidth = safeWidth;

            if (_pillRt == null || _text == null) return;

            // Width is capped at 320 and otherwise is the safe width less 16 units; for example, a
            // safe width of 300 gives 284 and one of 500 gives 320.
            float pillWidth = Mathf.Min(320f, safeWidth - 16f);
            float pillHeight;
            // Heights are 28 for one line (44 in touch layout) and 46 for two lines (60 in touch
            // layout); the font size is 12, or 14 in touch layout.
            if (lineCount <= 1)
            {
                pillHeight = _touchLayout ? 44f : 28f;
            }
            else
            {
                pillHeight = _touchLayout ? 60f : 46f;
            }

            _pillRt.sizeDelta = new Vector2(pillWidth, pillHeight);
            _text.fontSize = _touchLayout ? 14 : 12;
        }

        private void ApplyFonts()
        {
            if (_text == null) return;
            // Prefers the label font, then the body font, then Unity's built-in legacy runtime
            // font; if all are null the Text keeps its current font.
            Font f = _labelFont ?? _bodyFont ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (f != null) _text.font = f;
        }
    }
}
