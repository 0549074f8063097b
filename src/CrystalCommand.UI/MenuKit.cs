/*
 * Builds the uGUI pieces of the menus from code: labels, glass panels, tinted sliced buttons and
 * styled input fields, all sharing one palette. Every sprite is painted at runtime by Make into a
 * 16-pixel texture with a 5-pixel slice border, so one small image stretches to any rectangle.
 * Each sprite is made on its first read and cached in a static field. SetChoice and
 * SetPrimaryEnabled restyle buttons made by MakeButton by swapping the sprite and colours of the
 * button's target Image.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// The menu toolkit the account and party dialogs build with: one palette, the menu fonts per role, and
    /// generated sprites (sliced fills, outline, pill, corner brackets) so no art asset is needed.
    /// </summary>
    public static class MenuKit
    {
        public enum FontRole { Title, Label, Body }

        /// <summary>
        /// Channels are given as byte values over 255; Amber, for example, is 255, 205, 85.
        /// </summary>
        public static readonly Color Amber = new Color(1f, 205f / 255f, 85f / 255f, 1f);
        public static readonly Color AmberLight = new Color(1f, 226f / 255f, 150f / 255f, 1f);
        public static readonly Color Body = new Color(0.882353f, 0.901961f, 0.921569f, 1f);
        public static readonly Color Crystal = new Color(110f / 255f, 220f / 255f, 190f / 255f, 1f);
        public static readonly Color Cyan = new Color(90f / 255f, 200f / 255f, 235f / 255f, 1f);
        public static readonly Color DarkText = new Color(20f / 255f, 22f / 255f, 18f / 255f, 1f);
        public static readonly Color Muted = new Color(160f / 255f, 160f / 255f, 170f / 255f, 1f);
        public static readonly Color Red = new Color(230f / 255f, 80f / 255f, 80f / 255f, 1f);
        public static readonly Color TextColor = new Color(0.88f, 0.92f, 0.82f, 1f);

        /// <summary>
        /// The sprites are 16 pixels square with a 5-pixel slice border on each side, leaving a
        /// 6-pixel center that stretches; the border must stay under half the size.
        /// </summary>
        private const int SpriteSize = 16;
        private const int SpriteBorder = 5;

        /// <summary>
        /// Cached sprites, each built by the property of the same name.
        /// </summary>
        private static Sprite outline, cyan, disabled, glass, pill, primary, brackets;

        /// <summary>Raised when the menu fonts change; open dialogs re-resolve their labels.</summary>
        public static event Action FontsChanged;

        /// <summary>White outline, tinted by the image colour.</summary>
        public static Sprite OutlineSprite { get { return outline ?? (outline = Make("MenuOutline", (x, y, edge) => edge <= 1 ? Color.white : Color.clear)); } }
        /// <summary>
        /// A solid fill with a 1-pixel rim darkened to 80 percent.
        /// </summary>
        public static Sprite CyanSprite { get { return cyan ?? (cyan = Filled("MenuCyan", Cyan)); } }
        public static Sprite DisabledSprite { get { return disabled ?? (disabled = Filled("MenuDisabled", new Color(0.2f, 0.23f, 0.25f, 1f))); } }
        /// <summary>Dark translucent card fill with a faint rim.</summary>
        public static Sprite GlassSprite
        {
            // Pixels on the edge get a lighter, more opaque rim (alpha 0.9); inner pixels get a
            // dark fill at alpha 0.82.
            get { return glass ?? (glass = Make("MenuGlass", (x, y, edge) => edge == 0 ? new Color(0.27f, 0.29f, 0.23f, 0.9f) : new Color(0.06f, 0.07f, 0.06f, 0.82f))); }
        }
        /// <summary>Rounded white fill, tinted by the image colour.</summary>
        public static Sprite PillSprite
        {
            get
            {
                if (pill != null) return pill;
                // The radius is half the sprite, 8 pixels.
                float r = SpriteSize * 0.5f;
                return pill = Make("MenuPill", (x, y, edge) =>
                {
                    // Distance from the pixel center to an inner square that reaches 3 pixels from
                    // the middle; for pixel (2,2), |2.5 - 8| - 3 gives 2.5 on each axis.
                    float dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - r) - (r - SpriteBorder)), dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - r) - (r - SpriteBorder));
                    // Inside a circle of radius 5 the pixel is white: (2,2) gives 12.5, which is
                    // at most 25, and is kept, while (0,0) gives 40.5 and is clear, which rounds
                    // the corners.
                    return dx * dx + dy * dy <= SpriteBorder * SpriteBorder ? Color.white : Color.clear;
                });
            }
        }
        private static Sprite PrimarySprite { get { return primary ?? (primary = Filled("MenuPrimary", Amber)); } }
        private static Sprite BracketSprite
        {
            // A 2-pixel-thick L shape, 5 pixels long, in each corner; Corner keeps these marks
            // inside the slice border, so they keep their size when stretched.
            get { return brackets ?? (brackets = Make("MenuBrackets", (x, y, edge) => edge <= 1 && Corner(x) && Corner(y) ? Amber : Color.clear)); }
        }

        /// <summary>The font of a role: the built-in font for every role.</summary>
        public static Font Resolve(FontRole role)
        {
            // Every role resolves to the same font loaded from Unity's built-in resources.
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        public static Text Label(Transform parent, string name, FontRole role, int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Text text = go.AddComponent<Text>();
            text.font = Resolve(role);
            text.fontSize = size;
            text.color = color;
            text.alignment = anchor;
            // Labels don't take raycasts, so clicks pass through to the button or panel under
            // them.
            text.raycastTarget = false;
            // Rich text is off, so user names and messages show their tags literally.
            text.supportRichText = false;
            return text;
        }

        /// <summary>Small upper-case amber heading.</summary>
        public static Text Caption(Transform parent, string name, int size)
        {
            Text text = Label(parent, name, FontRole.Label, size, Amber, TextAnchor.MiddleLeft);
            text.fontStyle = FontStyle.Bold;
            return text;
        }

        /// <summary>A glass card; with <paramref name="bracketed"/> a child "Brackets" draws amber corner marks over it.</summary>
        public static Image Panel(Transform parent, string name, bool bracketed, bool blocksRaycasts)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.sprite = GlassSprite;
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            image.raycastTarget = blocksRaycasts;
            if (bracketed)
            {
                GameObject marks = new GameObject("Brackets", typeof(RectTransform));
                marks.transform.SetParent(go.transform, false);
                Image markImage = marks.AddComponent<Image>();
                markImage.sprite = BracketSprite;
                markImage.type = Image.Type.Sliced;
                markImage.raycastTarget = false;
                // A negative inset makes the marks reach 2 units past each edge of the panel.
                Stretch((RectTransform)marks.transform, -2f);
            }
            return image;
        }

        public static Button Primary(Transform parent, string name, string text, int size, out Text label)
        {
            return MakeButton(parent, name, text, size, PrimarySprite, Color.white, DarkText, out label);
        }

        public static Button Secondary(Transform parent, string name, string text, int size, out Text label)
        {
            // The outline is tinted amber at 55 percent alpha.
            return MakeButton(parent, name, text, size, OutlineSprite, new Color(Amber.r, Amber.g, Amber.b, 0.55f), TextColor, out label);
        }

        /// <summary>One option of a row of choices (tabs); <see cref="SetChoice"/> marks the chosen one.</summary>
        public static Button Choice(Transform parent, string text, int size, out Text label)
        {
            // The option's text is also used as its object name.
            return MakeButton(parent, text, text, size, OutlineSprite, Muted, Muted, out label);
        }

        public static void SetChoice(Button button, Text label, bool chosen)
        {
            Image image = button != null ? button.targetGraphic as Image : null;
            if (image != null)
            {
                // The chosen option takes the amber fill and dark text; the others return to the
                // muted outline.
                image.sprite = chosen ? PrimarySprite : OutlineSprite;
                image.color = chosen ? Color.white : Muted;
            }
            if (label != null) label.color = chosen ? DarkText : Muted;
        }

        /// <summary>Amber when it can commit, dusty grey when it can't.</summary>
        public static void SetPrimaryEnabled(Button button, Text label, bool enabled)
        {
            Image image = button != null ? button.targetGraphic as Image : null;
            // Only the look changes; the button's interactable flag is left as it is.
            if (image != null) image.sprite = enabled ? PrimarySprite : DisabledSprite;
            if (label != null) label.color = enabled ? DarkText : Muted;
        }

        /// <summary>Fills the parent, kept <paramref name="inset"/> units in from each edge.</summary>
        public static void Stretch(RectTransform rect, float inset)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Positive min and negative max offsets move both edges inward; for example, an inset
            // of 4 in a 200-wide parent leaves 192.
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>Menu look of an input: body font at the given size, amber caret, muted italic placeholder.</summary>
        public static void StyleInput(InputField field, int size)
        {
            if (field == null) return;
            field.customCaretColor = true;
            field.caretColor = Amber;
            // The selection is amber at 35 percent alpha, so selected text stays readable.
            field.selectionColor = new Color(Amber.r, Amber.g, Amber.b, 0.35f);
            if (field.textComponent != null)
            {
                field.textComponent.font = Resolve(FontRole.Body);
                field.textComponent.fontSize = size;
                field.textComponent.supportRichText = false;
            }
            // The placeholder is styled only if it is a Text component; other graphics are left
            // alone.
            Text placeholder = field.placeholder as Text;
            if (placeholder != null)
            {
                placeholder.font = Resolve(FontRole.Body);
                placeholder.fontSize = size;
                placeholder.fontStyle = FontStyle.Italic;
            }
        }

        private static Button MakeButton(Transform parent, string name, string text, int size, Sprite sprite, Color tint, Color textColor, out Text label)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.color = tint;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            // The label is a child that fills the button, kept 4 units in from each edge, so its
            // text stays centered.
            label = Label(go.transform, "Text", FontRole.Label, size, textColor, TextAnchor.MiddleCenter);
            label.text = text;
            Stretch(label.rectTransform, 4f);
            return button;
        }

        private static bool Corner(int i)
        {
            // True for the first and last 5 pixels of a row or column, the part that slicing keeps
            // at a fixed size.
            return i < SpriteBorder || i >= SpriteSize - SpriteBorder;
        }

        private static Sprite Filled(string name, Color fill)
        {
            // Only edge pixels are darkened, to 80 percent, giving a 1-pixel rim.
            return Make(name, (x, y, edge) => edge == 0 ? new Color(fill.r * 0.8f, fill.g * 0.8f, fill.b * 0.8f, 1f) : fill);
        }

        // A small sliced sprite; the painter gets each pixel and its distance to the nearest edge.
        private static Sprite Make(string name, Func<int, int, int, Color> paint)
        {
            Texture2D texture = new Texture2D(SpriteSize, SpriteSize, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
            };
            Color32[] pixels = new Color32[SpriteSize * SpriteSize];
            for (int y = 0; y < SpriteSize; y++)
                for (int x = 0; x < SpriteSize; x++)
                {
                    // Distance to the nearest side: for pixel (3,10) it is min(3, 10, 12, 5),
                    // which is 3.
                    int edge = Math.Min(Math.Min(x, y), Math.Min(SpriteSize - 1 - x, SpriteSize - 1 - y));
                    pixels[y * SpriteSize + x] = paint(x, y, edge);
                }
            texture.SetPixels32(pixels);
            // No mipmaps are built, and the CPU copy is released, so the pixels cannot be read
            // back.
            texture.Apply(false, true);
            // The sprite uses 100 pixels per unit, a pivot at its center, and a 5-pixel border on
            // each side, which Image.Type.Sliced uses to keep the corners fixed.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, SpriteSize, SpriteSize), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(SpriteBorder, SpriteBorder, SpriteBorder, SpriteBorder));
            sprite.name = name;
            // DontSave keeps the sprite out of saved scenes and away from unused-asset unloading,
            // so the cached static reference stays usable.
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }
    }
}
