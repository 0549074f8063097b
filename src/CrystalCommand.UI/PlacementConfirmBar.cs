/*
 * Builds and drives a bottom-centred row with a cancel button and a place button for placement
 * previews. Awake, and every public entry point, calls EnsureHierarchy, which creates the canvas,
 * the safe-area container and the buttons exactly once. Present is meant to be called repeatedly.
 * It toggles visibility, re-runs layout only when the reserved side widths, screen size, safe area
 * or canvas scale change, and restyles only when the locale or the placeable state changes. Clicks
 * invoke the callbacks stored by Bind.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// 放置預覽的確立／取消底板。兩個按鈕各為一個 Unity Button，
    /// onClick 呼叫 <see cref="Bind"/> 綁入的回呼。
    /// </summary>
    public sealed class PlacementConfirmBar : MonoBehaviour
    {
        private static readonly Color PlaceOk = new Color(0.18039216f, 0.4392157f, 0.22745098f, 0.97f);    // 可確立（暗綠）
        private static readonly Color PlaceBlocked = new Color(0.47058824f, 0.15686275f, 0.15686275f, 0.85f); // 不可確立（暗紅沉色）
        private static readonly Color CancelBg = new Color(0.2509804f, 0.11764706f, 0.10980392f, 0.97f);
        private static readonly Color Ink = new Color(0.9490196f, 0.92941177f, 0.8509804f, 1f);
        private static readonly Color InkBlocked = new Color(1f, 0.72f, 0.68f, 0.8f);

        /// <summary>
        /// Starts true to match the PlaceOk colour and Ink text that CreateButton gives the place
        /// button, so the styling in Present agrees with the initial visuals.
        /// </summary>
        private bool _canPlace = true;
        // 左右側欄保留寬度；確立／取消由中心左右對稱展開。
        private float _left = 148f;
        private float _right = 168f;
        /// <summary>
        /// Starts as -1 cast to UiLocale so that it differs from any real current locale. The first
        /// visible Present call therefore restyles and relabels even when canPlace equals the
        /// default true.
        /// </summary>
        private UiLocale _lastLocale = (UiLocale)(-1);

        private Canvas _canvas;
        private bool _ownsCanvas;
        private RectTransform _safeAreaRect;
        private RectTransform _row;
        private Button _place;
        private Button _cancel;
        private Image _placeBg;
        private Text _placeText;
        private Text _cancelText;
        private RectTransform _placeGlyph;
        private Font _font;
        private Action _onPlace;
        private Action _onCancel;
        private bool _shown;
        private Rect _lastSafe;
        private Vector2 _lastScreen;
        private float _lastScale;

        /// <summary>
        /// Requires both the requested flag and the row object actually being active.
        /// </summary>
        public bool IsShown => _shown && _row != null && _row.gameObject.activeSelf;

        public Button PlaceButton => _place;
        public Button CancelButton => _cancel;

        private void Awake()
        {
            EnsureHierarchy();
        }

        /// <summary>
        /// 綁定確立與取消的回呼。
        /// </summary>
        public void Bind(Action place, Action cancel)
        {
            _onPlace = place;
            _onCancel = cancel;
        }

        public void SetFont(Font font)
        {
            _font = font;
            // Uses the Font property, so passing null reapplies the built-in fallback font instead
            // of clearing the labels.
            if (_placeText != null) _placeText.font = Font;
            if (_cancelText != null) _cancelText.font = Font;
        }

        private Font Font => _font != null ? _font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        /// <summary>
        /// 顯示或隱藏底板。可確立時確立鈕為綠色並可點；不可確立時為沉色且不可點。
        /// 可見時依語系或可確立狀態變化刷新文案與配色。
        /// </summary>
        public void Present(bool visible, bool canPlace, float reservedLeft, float reservedRight)
        {
            EnsureHierarchy();
            // Compared before the fields are overwritten below, so a change in reserved width
            // forces a relayout even when the screen and scale are unchanged.
            bool geometryChanged = !Mathf.Approximately(reservedLeft, _left) || !Mathf.Approximately(reservedRight, _right);
            _left = reservedLeft;
            _right = reservedRight;
            if (_shown != visible)
            {
                _shown = visible;
                // Toggled only on change, so repeated calls with the same visibility leave the
                // row's active state alone.
                _row.gameObject.SetActive(visible);
            }
            // While hidden, the new reserved widths are still stored, so the next visible call
            // lays out with them.
            if (!visible) return;
            UpdateScaleAndSafeArea(geometryChanged);
            // Nothing to restyle unless the placeable state or the locale has changed since the
            // last visible call.
            if (_canPlace == canPlace && _lastLocale == LocaleAdapter.CurrentLocale) return;
            _canPlace = canPlace;
            _lastLocale = LocaleAdapter.CurrentLocale;
            _place.interactable = canPlace;
            _placeBg.color = canPlace ? PlaceOk : PlaceBlocked;
            _placeText.color = canPlace ? Ink : InkBlocked;
            HudGlyphs.SetColor(_placeGlyph, canPlace ? Ink : InkBlocked);
            _placeText.text = LocaleAdapter.Get("placeConfirm");
            _cancelText.text = LocaleAdapter.Get("placeCancel");
        }

        public void Hide()
        {
            // Passes the current state and widths, so only visibility changes: geometryChanged is
            // false and no restyle happens.
            Present(false, _canPlace, _left, _right);
        }

        private void EnsureHierarchy()
        {
            // Guard that makes this safe to call from Awake, Present and ApplyGeometry in any
            // order.
            if (_row != null) return;
            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);
            // The sorting order is set only on a canvas this component created, not on one it
            // found.
            if (_ownsCanvas && _canvas != null) _canvas.sortingOrder = 40;

            var safeAreaObject = new GameObject("SafeArea", typeof(RectTransform));
            safeAreaObject.transform.SetParent(transform, false);
            _safeAreaRect = (RectTransform)safeAreaObject.transform;
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);

            var rowObject = new GameObject("PlacementConfirmRow", typeof(RectTransform));
            rowObject.transform.SetParent(_safeAreaRect, false);
            _row = (RectTransform)rowObject.transform;
            // 底板錨定於安全區底部中央。
            _row.anchorMin = new Vector2(0.5f, 0f);
            _row.anchorMax = new Vector2(0.5f, 0f);
            _row.pivot = new Vector2(0.5f, 0f);

            _place = CreateButton("PlaceButton", PlaceOk, out _placeBg, out _placeText, out _placeGlyph, true);
            // The callback is null-conditional, so a click before Bind does nothing. An exception
            // from the callback is logged here instead of leaving the click handler.
            _place.onClick.AddListener(() => { try { _onPlace?.Invoke(); } catch (Exception exception) { Debug.LogException(exception); } });

            // The cancel button's background and cross glyph are never restyled, so their outputs
            // are discarded.
            _cancel = CreateButton("CancelButton", CancelBg, out _, out _cancelText, out _, false);
            _cancel.onClick.AddListener(() => { try { _onCancel?.Invoke(); } catch (Exception exception) { Debug.LogException(exception); } });
            _placeText.text = LocaleAdapter.Get("placeConfirm");
            _cancelText.text = LocaleAdapter.Get("placeCancel");
            ApplyLayout();
            // Starts inactive while _shown is false, so the first Present(true, ...) sees a change
            // and activates the row.
            _row.gameObject.SetActive(false);
        }

        private Button CreateButton(string name, Color bg, out Image image, out Text text, out RectTransform glyph, bool check)
        {
            var buttonObj = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
            buttonObj.transform.SetParent(_row, false);
            var rect = (RectTransform)buttonObj.transform;
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            image = buttonObj.GetComponent<Image>();
            image.color = bg; image.raycastTarget = true;
            var outline = buttonObj.GetComponent<Outline>();
            outline.effectColor = new Color(0.8352941f, 0.6627451f, 0.26666668f, 0.9f); outline.effectDistance = new Vector2(1.5f, -1.5f);

            // 圖示固定於按鈕左緣。
            var glyphObj = new GameObject("Glyph", typeof(RectTransform));
            glyphObj.transform.SetParent(rect, false);
            var glyphRect = (RectTransform)glyphObj.transform;
            glyphRect.anchorMin = new Vector2(0f, 0.5f);
            glyphRect.anchorMax = new Vector2(0f, 0.5f);
            glyphRect.pivot = new Vector2(0f, 0.5f);
            glyphRect.sizeDelta = new Vector2(28f, 28f);
            // The 28-unit glyph starts 10 units in from the left edge and ends at 38, which is why
            // the label below starts at 40.
            glyphRect.anchoredPosition = new Vector2(10f, 0f);
            glyph = check
                ? HudGlyphs.Check(glyphRect, 24f, 4f, Ink)
                : HudGlyphs.Cross(glyphRect, 20f, 4f, Ink);

            // 文字填滿按鈕，左側讓出圖示寬度。
            var labelObj = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelObj.transform.SetParent(rect, false);
            var labelRect = (RectTransform)labelObj.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(40f, 0f);
            labelRect.offsetMax = new Vector2(-6f, 0f);
            text = labelObj.GetComponent<Text>();
            text.font = Font;
            text.fontSize = 18;
            // Best fit shrinks long localised labels from 18 down to 10 instead of letting them
            // overflow the button.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 10;
            text.resizeTextMaxSize = 18;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Ink;
            // The label does not catch raycasts, so clicks on the text reach the button's Image.
            text.raycastTarget = false;

            return buttonObj.GetComponent<Button>();
        }

        private void UpdateScaleAndSafeArea(bool force)
        {
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            Vector2 screenSize = new Vector2(Screen.width, Screen.height);
            // The cached values start at their defaults, so on a non-zero screen the first call
            // always lays out.
            if (!force && Screen.safeArea == _lastSafe && screenSize == _lastScreen && Mathf.Approximately(scale, _lastScale)) return;
            _lastSafe = Screen.safeArea;
            _lastScreen = screenSize;
            _lastScale = scale;
            HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);
            ApplyLayout();
        }

        private void ApplyLayout()
        {
            if (_row == null || _safeAreaRect == null) return;
            Rect safe = HudSidebarLayout.SafeAreaInCanvasUnits(_canvas);
            // Falls back to the safe area computed from the canvas when the container has no size
            // yet, for example before Unity's first layout pass.
            float safeWidth = _safeAreaRect.rect.width > 0f ? _safeAreaRect.rect.width : safe.width;
            float safeHeight = _safeAreaRect.rect.height > 0f ? _safeAreaRect.rect.height : safe.height;
            ApplyGeometry(safeWidth, safeHeight);
        }

        /// <summary>
        /// 依安全區寬高套用幾何：兩鈕等寬，取消在左、確立在右，以間距對稱置中。
        /// </summary>
        public void ApplyGeometry(float safeWidth, float safeHeight)
        {
            EnsureHierarchy();
            PlacementConfirmGeometry geometry = HudResponsiveLayout.CalculatePlacementConfirmGeometry(safeWidth, safeHeight, _left, _right);
            // The row spans both buttons plus one gap. For example, ButtonSize.x 160 and Spacing
            // 12 give a row 332 wide.
            _row.sizeDelta = new Vector2(geometry.ButtonSize.x * 2f + geometry.Spacing, geometry.ButtonSize.y);
            _row.anchoredPosition = geometry.AnchoredPosition;
            var placeRect = (RectTransform)_place.transform;
            var cancelRect = (RectTransform)_cancel.transform;
            placeRect.sizeDelta = cancelRect.sizeDelta = geometry.ButtonSize;
            // Each button is centred by its pivot, so offsetting by half of (width + spacing)
            // leaves exactly one spacing between them. With 160 and 12, pitch is 86: cancel spans
            // -166..-6 and place spans 6..166.
            float pitch = (geometry.ButtonSize.x + geometry.Spacing) * 0.5f;
            cancelRect.anchoredPosition = new Vector2(-pitch, 0f);
            placeRect.anchoredPosition = new Vector2(pitch, 0f);
        }

        private void OnDestroy()
        {
            // Drops the callbacks so that no reference to the bound actions is kept after
            // destruction.
            _onPlace = _onCancel = null;
        }
    }
}
