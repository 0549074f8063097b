using System;
using UnityEngine;

namespace CrystalCommand.Presentation
{
    /// <summary>Colours a map is drawn with.</summary>
    public sealed class MapViewStyle
    {
        public Color GroundColor { get; set; }
        public Color WaterColor { get; set; }
        public Color BridgeColor { get; set; }
        public Color ApronColor { get; set; }
        public Color RockColor { get; set; }
        public Color ResourceColor { get; set; }
    }

    /// <summary>Map colours of each biome.</summary>
    public static class BiomeView
    {
        /// <summary>The style of a biome ("temperate", "desert", "arctic"); null for an unknown biome.</summary>
        public static MapViewStyle CreateStyle(string biome)
        {
            // Null is treated as an empty string and falls through to the default. Matching
            // ignores case, so "Desert" also works.
            switch ((biome ?? string.Empty).ToLowerInvariant())
            {
                case "temperate":
                    return Style(new Color(0.22f, 0.38f, 0.2f, 1f), new Color(0.14f, 0.3f, 0.52f, 1f));
                case "desert":
                    return Style(new Color(0.62f, 0.53f, 0.34f, 1f), new Color(0.2f, 0.42f, 0.55f, 1f));
                case "arctic":
                    return Style(new Color(0.8f, 0.84f, 0.88f, 1f), new Color(0.25f, 0.4f, 0.6f, 1f));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only ground and water differ by biome; the other four colours are the same in every
        /// style. Each call returns a new instance.
        /// </summary>
        private static MapViewStyle Style(Color ground, Color water) => new MapViewStyle
        {
            GroundColor = ground,
            WaterColor = water,
            BridgeColor = new Color(0.4f, 0.35f, 0.25f, 1f),
            ApronColor = new Color(0.3f, 0.3f, 0.3f, 1f),
            RockColor = new Color(0.35f, 0.35f, 0.35f, 1f),
            ResourceColor = new Color(0.2f, 0.8f, 0.4f, 1f),
        };
    }

    /// <summary>The fog of war of one viewer as a texture over the map: clear where the team sees, dark elsewhere.</summary>
    public sealed class FogView
    {
        /// <summary>
        /// Alpha 200 of 255 leaves hidden cells partly see-through. Seen cells are fully
        /// transparent.
        /// </summary>
        private static readonly Color32 Hidden = new Color32(0, 0, 0, 200);
        private static readonly Color32 Seen = new Color32(0, 0, 0, 0);

        public bool HasFog { get; private set; }
        public Texture2D FogTexture { get; private set; }
        /// <summary>Stamp of the projection the texture was painted for.</summary>
        public long AppliedStamp { get; private set; }
        public int AppliedViewerTeam { get; private set; }

        /// <summary>Paints the visibility grid (row-major, true = seen) for one projection stamp and team.</summary>
        public void Apply(int width, int height, bool[] visible, long stamp, int viewerTeam)
        {
            // Entries beyond width * height are ignored.
            if (width <= 0 || height <= 0 || visible == null || visible.Length < width * height)
                throw new ArgumentException("visibility grid does not match its size");
            // A texture is only recreated when the size changes. The old texture is destroyed
            // first because Unity objects are not released by garbage collection.
            if (FogTexture == null || FogTexture.width != width || FogTexture.height != height)
            {
                if (FogTexture != null) UnityEngine.Object.Destroy(FogTexture);
                FogTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                FogTexture.filterMode = FilterMode.Bilinear;
                FogTexture.wrapMode = TextureWrapMode.Clamp;
            }
            var pixels = new Color32[width * height];
            // Index i is y * width + x. SetPixels32 fills rows from the bottom, so grid row 0
            // becomes the bottom row of the texture.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = visible[i] ? Seen : Hidden;
            FogTexture.SetPixels32(pixels);
            FogTexture.Apply(false);
            // These values are set only after the upload, so they always describe the last
            // completed paint.
            HasFog = true;
            AppliedStamp = stamp;
            AppliedViewerTeam = viewerTeam;
        }
    }
}
