/*
 * Lazily builds one 64×64 vignette texture and sprite, caches it in a static field, and assigns it
 * to UI Images so it stretches over each image's rect. AlphaAt maps a normalised distance from the
 * centre to an opacity, and GetSprite samples it once per pixel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Builds the soft dark vignette behind the title/menu content.
    /// </summary>
    public static class MenuScrim
    {
        public const float CentreAlpha = 0.42f;
        public const float EdgeAlpha = 0.72f;

        private const int Size = 64;
        private static Sprite sprite;

        public static void Apply(Image image)
        {
            if (image == null) return;
            image.sprite = GetSprite();
            image.type = Image.Type.Simple;
            // Stretching the square texture instead of preserving its aspect lets it cover a rect
            // of any shape.
            image.preserveAspect = false;
            image.color = Color.white;
            image.raycastTarget = true;
        }

        public static float AlphaAt(float distance01)
        {
            // Distances up to 0.2 stay at CentreAlpha, then opacity eases toward EdgeAlpha; for
            // 0.6, InverseLerp gives 0.5, SmoothStep keeps 0.5, and the result is 0.57.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 1f, Mathf.Clamp01(distance01)));
            return Mathf.Lerp(CentreAlpha, EdgeAlpha, t);
        }

        private static Sprite GetSprite()
        {
            if (sprite != null) return sprite;

            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "MenuScrimVignette",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
            };
            var pixels = new Color32[Size * Size];
            float centre = (Size - 1) * 0.5f;
            // This is the corner distance, so corners map to 1; with Size 64, centre is 31.5 and
            // this is about 44.55.
            float maxDistance = Mathf.Sqrt(2f) * centre;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float dx = x - centre, dy = y - centre;
                    float alpha = AlphaAt(Mathf.Sqrt(dx * dx + dy * dy) / maxDistance);
                    pixels[y * Size + x] = new Color32(4, 7, 6, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU-side pixel copy, so the texture can't be
            // read back afterwards.
            texture.Apply(false, true);

            sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = "MenuScrimVignette";
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }
    }
}
