/*
 * Draws the drag-selection rectangle reported by the bound DesktopActions in two ways: as a canvas
 * Image with an Outline, repositioned in LateUpdate, and as immediate-mode GUI textures in OnGUI.
 * Both paths read DragBoxState and draw nothing when the instance is unbound, the drag is
 * inactive, or the rectangle is under one pixel in both width and height. The UI object is built
 * in Awake, or on the first active drag if it is missing. The canvas scale factor converts screen
 * pixels to canvas units in LateUpdate and back in CurrentScreenRect.
 */
namespace CrystalCommand.UI
{
    using CrystalCommand.Input;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Highlights the active drag-box rectangle, both as a screen-space UI
    /// element and through Unity <see cref="OnGUI"/>. Samples
    /// <see cref="DragBoxState"/> inside <see cref="LateUpdate"/> and toggles
    /// the visual.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SelectionBoxRenderer : MonoBehaviour
    {
        /// <summary>
        /// Set in the inspector or through Bind; while it is null or unbound, OnGUI draws nothing
        /// and LateUpdate hides the box.
        /// </summary>
        [SerializeField] private DesktopActions desktopActions;

        private static readonly Color BoxFillColor = new Color(0.3137255f, 0.78431374f, 1f, 0.25f);
        private static readonly Color BoxBorderColor = new Color(0.47058824f, 0.8627451f, 1f, 1f);
        private Canvas _canvas;
        private bool _ownsCanvas;
        private GameObject _boxObj;
        private RectTransform _boxRect;
        private Image _boxImage;
        private Outline _boxOutline;
        /// <summary>
        /// Static, so every instance shares one texture, created on first use by WhiteTexture.
        /// </summary>
        private static Texture2D _whiteTexture;

        public bool IsVisible => _boxObj != null && _boxObj.activeSelf;

        public Rect CurrentScreenRect
        {
            get
            {
                if (_boxRect == null)
                {
                    return Rect.zero;
                }

                // Multiplies by the same factor LateUpdate divides by, giving screen pixels again:
                // with scale 2, anchoredPosition (50,30) and sizeDelta (100,40) become
                // Rect(100,60,200,80).
                float scale = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
                return new Rect(_boxRect.anchoredPosition * scale, _boxRect.sizeDelta * scale);
            }
        }

        public void Bind(DesktopActions desktop)
        {
            desktopActions = desktop;
        }

        private void Awake()
        {
            EnsureHierarchy();
        }

        private void OnDestroy()
        {
            if (_boxObj != null)
            {
                HudCanvasUtil.DestroyOwned(_boxObj);
                _boxObj = null;
            }
        }

        private void EnsureHierarchy()
        {
            if (_boxObj != null)
            {
                return;
            }

            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);
            // The sorting order is changed only when EnsureCanvas reports ownership, so a canvas
            // found elsewhere keeps its own order.
            if (_ownsCanvas && _canvas != null)
            {
                _canvas.sortingOrder = 25;
            }

            _boxObj = new GameObject("DragBox",
                typeof(RectTransform),
                typeof(Image),
                typeof(Outline));
            _boxObj.transform.SetParent(transform, false);
            _boxRect = _boxObj.GetComponent<RectTransform>();
            // Zero anchors and pivot make anchoredPosition the box's lower-left corner, measured
            // from the parent's lower-left, matching a bottom-origin screen rectangle.
            _boxRect.anchorMin = Vector2.zero;
            _boxRect.anchorMax = Vector2.zero;
            _boxRect.pivot = Vector2.zero;

            _boxImage = _boxObj.GetComponent<Image>();
            _boxImage.color = BoxFillColor;
            // Keeps the overlay from intercepting pointer raycasts meant for UI beneath it.
            _boxImage.raycastTarget = false;

            _boxOutline = _boxObj.GetComponent<Outline>();
            _boxOutline.effectColor = BoxBorderColor;
            _boxOutline.effectDistance = new Vector2(2f, -2f);

            // Hidden until LateUpdate sees an active drag.
            _boxObj.SetActive(false);
        }

        private static Texture2D WhiteTexture
        {
            get
            {
                if (_whiteTexture == null)
                {
                    // A 1x1 white pixel stretched by GUI.DrawTexture and tinted through GUI.color.
                    _whiteTexture = new Texture2D(1, 1);
                    _whiteTexture.SetPixel(0, 0, Color.white);
                    _whiteTexture.Apply();
                }

                return _whiteTexture;
            }
        }

        private void OnGUI()
        {
            if (desktopActions == null || !desktopActions.IsBound)
            {
                return;
            }

            DragBoxState dragBox = desktopActions.DragBox;
            if (!dragBox.IsActive)
            {
                return;
            }

            Rect screenRect = dragBox.ScreenRect;
            // Both dimensions must be under one pixel to skip, so a 0-by-50 drag still draws its
            // borders.
            if (screenRect.width < 1f && screenRect.height < 1f)
            {
                return;
            }

            float guiX = screenRect.xMin;
            // GUI coordinates grow downward, so the top edge is flipped: with Screen.height 1080
            // and yMax 300, guiY is 780.
            float guiY = Screen.height - screenRect.yMax;
            float guiWidth = screenRect.width;
            float guiHeight = screenRect.height;
            Rect guiRect = new Rect(guiX, guiY, guiWidth, guiHeight);

            // The previous tint is restored afterwards so later GUI drawing in the frame is not
            // coloured by the box.
            Color previousColor = GUI.color;
            GUI.color = BoxFillColor;
            GUI.DrawTexture(guiRect, WhiteTexture);
            GUI.color = BoxBorderColor;
            // Top, bottom, left and right strips, each 2 pixels thick and drawn inside guiRect.
            GUI.DrawTexture(new Rect(guiRect.x, guiRect.y, guiRect.width, 2f), WhiteTexture);
            GUI.DrawTexture(new Rect(guiRect.x, guiRect.y + guiRect.height - 2f, guiRect.width, 2f), WhiteTexture);
            GUI.DrawTexture(new Rect(guiRect.x, guiRect.y, 2f, guiRect.height), WhiteTexture);
            GUI.DrawTexture(new Rect(guiRect.x + guiRect.width - 2f, guiRect.y, 2f, guiRect.height), WhiteTexture);
            GUI.color = previousColor;
        }

        private void LateUpdate()
        {
            if (desktopActions == null || !desktopActions.IsBound)
            {
                if (_boxObj != null && _boxObj.activeSelf)
                {
                    _boxObj.SetActive(false);
                }

                return;
            }

            DragBoxState dragBox = desktopActions.DragBox;
            if (!dragBox.IsActive)
            {
                if (_boxObj != null && _boxObj.activeSelf)
                {
                    _boxObj.SetActive(false);
                }

                return;
            }

            // Rebuilds the box if it is missing; EnsureHierarchy returns at once when the box
            // exists.
            EnsureHierarchy();
            if (_boxObj == null || _boxRect == null)
            {
                return;
            }

            Rect rect = dragBox.ScreenRect;
            if (rect.width < 1f && rect.height < 1f)
            {
                if (_boxObj.activeSelf)
                {
                    _boxObj.SetActive(false);
                }

                return;
            }

            // Divides screen pixels by the scale factor: at scale 2, a screen x of 200 becomes
            // anchored x 100.
            float scale = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            _boxRect.anchoredPosition = new Vector2(rect.xMin / scale, rect.yMin / scale);
            _boxRect.sizeDelta = new Vector2(rect.width / scale, rect.height / scale);

            if (!_boxObj.activeSelf)
            {
                _boxObj.SetActive(true);
            }
        }
    }
}
