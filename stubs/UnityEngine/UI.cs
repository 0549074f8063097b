// Stand-in for the Unity engine (UnityEngine.UI: graphics, selectables, layout components, CanvasScaler).
// Plain components holding the values the code sets; nothing is drawn. Button clicks, slider values and input field text
// raise their events as in Unity; CanvasScaler sets its canvas's scale factor when enabled and every frame; layout groups
// and fitters only hold their settings (rects come from anchors and offsets, see RectTransform).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Filled }
        public enum FillMethod { Horizontal, Radial360 }
        public enum OriginHorizontal { Left }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fillAmountValue; set => fillAmountValue = Mathf.Clamp01(value); }
        private float fillAmountValue = 1f;
        public int fillOrigin { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public class Text : Graphic
    {
        private string textValue = "";

        public virtual string text { get => textValue; set => textValue = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;

        /// <summary>No glyphs here: each character advances half the font size (bold a little more).</summary>
        public float preferredWidth
        {
            get
            {
                float widest = 0f;
                foreach (string line in textValue.Split('\n')) widest = Math.Max(widest, LineWidth(line));
                return widest;
            }
        }

        private float LineWidth(string line)
        {
            float advance = fontSize * (fontStyle == FontStyle.Bold ? 0.55f : 0.5f);
            return StripTags(line).Length * advance;
        }

        private string StripTags(string s)
        {
            if (!supportRichText || s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder();
            bool inTag = false;
            foreach (char c in s)
            {
                if (c == '<') inTag = true;
                else if (c == '>' && inTag) inTag = false;
                else if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
        };
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode { Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        /// <summary>Interactable, and no parent CanvasGroup blocks interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // Every enabled CanvasGroup up to the root counts here, unlike Unity, which stops
            // climbing at a group with ignoreParentGroups set.
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private float valueField;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value { get => valueField; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>
        /// The value is only stored; fillRect and handleRect are never moved here, unlike Unity,
        /// which repositions them on every value change.
        /// </summary>
        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue));
            if (wholeNumbers) v = Mathf.Round(v);
            if (valueField == v) return;
            valueField = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Password }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string textValue = "";
        private bool isFocused;

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; } = Color.white;
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public bool readOnly { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public string text
        {
            get => textValue;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == textValue) return;
                textValue = v;
                UpdateLabel();
                onValueChanged.Invoke(v);
            }
        }

        /// <summary>The shown text: masked for passwords; the placeholder shows while empty.</summary>
        private void UpdateLabel()
        {
            if (textComponent != null)
                textComponent.text = contentType == ContentType.Password ? new string('*', textValue.Length) : textValue;
            if (placeholder != null) placeholder.enabled = textValue.Length == 0;
        }

        protected void Start() => UpdateLabel();

        /// <summary>
        /// Focus is set at once in this stub, where Unity only activates the field on its next
        /// update.
        /// </summary>
        public void ActivateInputField() => isFocused = true;

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(textValue);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Only stored as given; Unity derives it from the content and viewport bounds and moves
        /// the content when it is set.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour { }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    public class GraphicRaycaster : UIBehaviour { }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutUtility
    {
        /// <summary>A LayoutElement's preferred width, a text's width, or a horizontal group's children plus padding and spacing.</summary>
        public static float GetPreferredWidth(RectTransform rect)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return 0f;
            LayoutElement element = rect.GetComponent<LayoutElement>();
            if (element != null && element.enabled)
            {
                if (element.ignoreLayout) return 0f;
                if (element.preferredWidth >= 0f) return element.preferredWidth;
            }
            float best = 0f;
            Text text = rect.GetComponent<Text>();
            if (text != null && text.enabled) best = text.preferredWidth;
            HorizontalOrVerticalLayoutGroup group = rect.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.enabled)
            {
                bool along = group is HorizontalLayoutGroup;
                float sum = 0f;
                int count = 0;
                foreach (Transform child in rect)
                {
                    if (!(child is RectTransform c) || !c.gameObject.activeSelf) continue;
                    LayoutElement ce = c.GetComponent<LayoutElement>();
                    if (ce != null && ce.ignoreLayout) continue;
                    // Child preferred widths are used whatever childControlWidth says, unlike
                    // Unity, which takes the child's sizeDelta width when the group does not
                    // control child width.
                    float cp = GetPreferredWidth(c);
                    sum = along ? sum + cp : Math.Max(sum, cp);
                    count++;
                }
                if (along && count > 1) sum += group.spacing * (count - 1);
                sum += group.padding.horizontal;
                best = Math.Max(best, sum);
            }
            // A rect with neither a Text nor a layout group gives its sizeDelta width here, unlike
            // Unity, where a rect with no layout elements has a preferred width of 0.
            if (text == null && group == null) best = rect.sizeDelta.x;
            return best;
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        private float scaleFactorValue = 1f;

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get => scaleFactorValue; set => scaleFactorValue = Mathf.Max(0.01f, value); }

        protected void OnEnable() => Handle();
        protected void Update() => Handle();

        /// <summary>Sets the canvas scale factor: the constant one, or the screen against Unity's default reference
        /// resolution (800 x 600, matching width).</summary>
        private void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            // The reference resolution and width/height match are fixed here and cannot be set;
            // Unity reads referenceResolution, screenMatchMode and matchWidthOrHeight from the
            // scaler.
            canvas.scaleFactor = uiScaleMode == ScaleMode.ScaleWithScreenSize ? Screen.width / 800f : scaleFactorValue;
        }
    }
}
