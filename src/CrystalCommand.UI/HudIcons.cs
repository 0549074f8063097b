using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Procedural icon sprites for the bottom tablet. A glyph is a small set of
    /// shapes in a 0..1 space whose signed distance fields are combined by min;
    /// the sprite keeps a hard one-texel edge so it reads as a crisp vector mark at
    /// 40-44 px instead of smearing through filtering.
    /// </summary>
    public static class HudIconSprites
    {
        /// <summary>Rasterised size of every glyph, comfortably above the 40 px UI rendering.</summary>
        public const int Size = 64;

        /// <summary>Canonical stroke half-width in glyph space.</summary>
        const float W = 0.075f;

        /// <summary>Declaration order of the listed glyphs.</summary>
        public static readonly string[] Names = new[]
        {
            "stop", "attackmove", "reverse", "scatter", "stance", "pan", "box", "rotl", "rotr", "home",
            "alert", "cancel", "leave", "ability", "clock", "bolt", "prev", "next", "play",
        };

        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>Returns the procedural sprite for a glyph name, rasterising on first use.</summary>
        public static Sprite Get(string name)
        {
            // Null and empty names return null without touching the cache.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            Sprite cached;
            // The extra null check catches a cached sprite that Unity has since destroyed, because
            // destroyed objects compare equal to null. In that case the glyph is rasterised again
            // and the entry is replaced.
            if (Cache.TryGetValue(name, out cached) && cached != null)
            {
                return cached;
            }

            Color32[] pixels = Rasterize(name);
            // An unknown name returns null here and is never cached, so every call with it runs
            // Build again.
            if (pixels == null)
            {
                return null;
            }

            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "HudIcon_" + name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            texture.SetPixels32(pixels);
            // No mipmaps are built, and the CPU copy is released, so the texture's pixels cannot
            // be read back after this call.
            texture.Apply(false, true);

            // Setting pixels-per-unit to Size makes the sprite exactly one world unit across, with
            // the pivot at its centre.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), Size);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.DontSave;
            // This overwrites a stale entry that was left behind by a destroyed sprite.
            Cache[name] = sprite;
            return sprite;
        }

        /// <summary>
        /// Rasterises one glyph to a 64x64 white-alpha array (y-up, row 0 at the
        /// bottom, exactly like a texture). A one-texel ramp straddles each
        /// zero crossing of the distance field.
        /// </summary>
        public static Color32[] Rasterize(string name)
        {
            // Each call builds fresh shapes and a fresh pixel array. Only Get caches anything.
            Shape[] shapes = Build(name);
            if (shapes == null)
            {
                return null;
            }

            var pixels = new Color32[Size * Size];
            float inv = 1f / Size;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Sampling at texel centres makes the pattern symmetric. At Size 64, the first
                    // sample sits at 0.5/64 ≈ 0.0078.
                    var p = new Vector2((x + 0.5f) * inv, (y + 0.5f) * inv);
                    // Starting at MaxValue means the first shape's distance always wins the first
                    // min. Taking the min over all shapes is their union.
                    float d = float.MaxValue;
                    for (int s = 0; s < shapes.Length; s++)
                    {
                        d = Mathf.Min(d, shapes[s](p));
                    }

                    // d is in glyph units, so dividing by the texel size gives the distance in
                    // texels. Alpha is 1 at half a texel inside the edge and 0 at half a texel
                    // outside, which is the one-texel ramp. For example, d = 0 gives 0.5 (alpha
                    // 128), and d = +1/128 gives 0.
                    float alpha = Mathf.Clamp01(0.5f - (d / inv));
                    // Rows are stored from the bottom up, matching the layout SetPixels32 expects.
                    pixels[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            return pixels;
        }

        // ------------------------------------------------------------------
        // Glyph programs. Each glyph is a few shapes, all in 0..1 space
        // (x right / y up).
        // ------------------------------------------------------------------
        delegate float Shape(Vector2 p);

        /// <summary>
        /// An unknown name falls through the switch to null. Callers treat null as "no glyph".
        /// </summary>
        static Shape[] Build(string name)
        {
            switch (name)
            {
                // stop — crystal square.
                case "stop":
                    return new[] { Poly(V(0.24f, 0.24f), V(0.76f, 0.24f), V(0.76f, 0.76f), V(0.24f, 0.76f)) };

                // attackmove — ring with cardinal gun ticks + muzzle dot.
                case "attackmove":
                    return new[]
                    {
                        Ring(V(0.5f, 0.5f), 0.27f, W),
                        Seg(V(0.5f, 0.04f), V(0.5f, 0.30f), W),
                        Seg(V(0.5f, 0.70f), V(0.5f, 0.96f), W),
                        Seg(V(0.04f, 0.5f), V(0.30f, 0.5f), W),
                        Seg(V(0.70f, 0.5f), V(0.96f, 0.5f), W),
                        Disk(V(0.5f, 0.5f), 0.07f),
                    };

                // reverse — arrowhead reversing out of contact.
                case "reverse":
                    return new[] { Seg(V(0.4f, 0.5f), V(0.86f, 0.5f), W), Poly(V(0.10f, 0.5f), V(0.44f, 0.78f), V(0.44f, 0.22f)) };

                // scatter — core dot with outward spokes and arrowheads.
                case "scatter":
                    return new[]
                    {
                        Disk(V(0.5f, 0.5f), 0.09f),
                        Seg(V(0.36f, 0.36f), V(0.16f, 0.16f), W), Poly(V(0.06f, 0.06f), V(0.30f, 0.10f), V(0.10f, 0.30f)),
                        Seg(V(0.64f, 0.36f), V(0.84f, 0.16f), W), Poly(V(0.94f, 0.06f), V(0.90f, 0.30f), V(0.70f, 0.10f)),
                        Seg(V(0.36f, 0.64f), V(0.16f, 0.84f), W), Poly(V(0.06f, 0.94f), V(0.10f, 0.70f), V(0.30f, 0.90f)),
                        Seg(V(0.64f, 0.64f), V(0.84f, 0.84f), W), Poly(V(0.94f, 0.94f), V(0.70f, 0.90f), V(0.90f, 0.70f)),
                    };

                // stance — stance hexagon ring.
                case "stance":
                    return new[]
                    {
                        Outline(W, V(0.50f, 0.94f), V(0.86f, 0.80f), V(0.80f, 0.40f), V(0.50f, 0.08f), V(0.20f, 0.40f), V(0.14f, 0.80f)),
                    };

                // pan — four-way move cross.
                case "pan":
                    return new[]
                    {
                        Seg(V(0.50f, 0.18f), V(0.50f, 0.82f), W),
                        Seg(V(0.18f, 0.50f), V(0.82f, 0.50f), W),
                        Poly(V(0.50f, 0.98f), V(0.34f, 0.76f), V(0.66f, 0.76f)),
                        Poly(V(0.50f, 0.02f), V(0.66f, 0.24f), V(0.34f, 0.24f)),
                        Poly(V(0.02f, 0.50f), V(0.24f, 0.34f), V(0.24f, 0.66f)),
                        Poly(V(0.98f, 0.50f), V(0.76f, 0.66f), V(0.76f, 0.34f)),
                    };

                // box — selection-box corner brackets.
                case "box":
                    return new[]
                    {
                        Seg(V(0.12f, 0.12f), V(0.34f, 0.12f), W), Seg(V(0.66f, 0.12f), V(0.88f, 0.12f), W),
                        Seg(V(0.12f, 0.88f), V(0.34f, 0.88f), W), Seg(V(0.66f, 0.88f), V(0.88f, 0.88f), W),
                        Seg(V(0.12f, 0.12f), V(0.12f, 0.34f), W), Seg(V(0.12f, 0.66f), V(0.12f, 0.88f), W),
                        Seg(V(0.88f, 0.12f), V(0.88f, 0.34f), W), Seg(V(0.88f, 0.66f), V(0.88f, 0.88f), W),
                    };

                // rotl — CCW rotation: arc with an up-left arrowhead.
                case "rotl":
                    return new[]
                    {
                        Arc(V(0.50f, 0.46f), 0.30f, W, -60f, 200f),
                        Poly(V(0.06f, 0.62f), V(0.34f, 0.62f), V(0.20f, 0.86f)),
                    };

                // rotr — CW rotation: arc with an up-right arrowhead.
                case "rotr":
                    return new[]
                    {
                        Arc(V(0.50f, 0.46f), 0.30f, W, -20f, 240f),
                        Poly(V(0.94f, 0.62f), V(0.80f, 0.86f), V(0.66f, 0.62f)),
                    };

                // home — crystalline house.
                case "home":
                    // Shapes can only be unioned by min, never subtracted, so the door gap is
                    // traced into the body polygon's outline instead of being cut out.
                    return new[]
                    {
                        Poly(V(0.50f, 0.92f), V(0.06f, 0.50f), V(0.94f, 0.50f)),
                        Poly(V(0.20f, 0.52f), V(0.80f, 0.52f), V(0.80f, 0.10f), V(0.58f, 0.10f), V(0.58f, 0.34f), V(0.42f, 0.34f), V(0.42f, 0.10f), V(0.20f, 0.10f)),
                    };

                // alert — alert triangle with exclamation.
                case "alert":
                    return new[]
                    {
                        Outline(W, V(0.50f, 0.92f), V(0.94f, 0.12f), V(0.06f, 0.12f)),
                        Seg(V(0.50f, 0.40f), V(0.50f, 0.64f), W * 0.9f),
                        Disk(V(0.50f, 0.26f), 0.065f),
                    };

                // cancel — diagonal cross for the selection-gate close affordance.
                case "cancel":
                    // A half-width of 0.09 makes these strokes heavier than the W used elsewhere.
                    return new[] { Seg(V(0.20f, 0.20f), V(0.80f, 0.80f), 0.09f), Seg(V(0.20f, 0.80f), V(0.80f, 0.20f), 0.09f) };

                // leave — door frame with an exit arrow.
                case "leave":
                    return new[]
                    {
                        Seg(V(0.14f, 0.12f), V(0.14f, 0.88f), W), Seg(V(0.14f, 0.88f), V(0.52f, 0.88f), W),
                        Seg(V(0.14f, 0.12f), V(0.52f, 0.12f), W),
                        Seg(V(0.36f, 0.50f), V(0.72f, 0.50f), W), Poly(V(0.96f, 0.50f), V(0.68f, 0.72f), V(0.68f, 0.28f)),
                    };

                // ability — five-point star.
                case "ability":
                    return new[] { Star(V(0.50f, 0.52f), 0.46f, 0.20f) };

                // clock — countdown ring with hands.
                case "clock":
                    return new[]
                    {
                        Ring(V(0.5f, 0.5f), 0.38f, 0.0825f),
                        Seg(V(0.5f, 0.5f), V(0.5f, 0.78f), W),
                        Seg(V(0.5f, 0.5f), V(0.70f, 0.44f), W),
                    };

                // support — ring around a core dot with short cardinal ticks.
                case "support":
                    return new[]
                    {
                        Ring(V(0.5f, 0.5f), 0.30f, W * 0.9f),
                        Disk(V(0.5f, 0.5f), 0.11f),
                        Seg(V(0.5f, 0.86f), V(0.5f, 0.97f), W),
                        Seg(V(0.5f, 0.03f), V(0.5f, 0.14f), W),
                        Seg(V(0.03f, 0.5f), V(0.14f, 0.5f), W),
                        Seg(V(0.86f, 0.5f), V(0.97f, 0.5f), W),
                    };

                // decoydrop — downward arrow onto a ground line.
                case "decoydrop":
                    return new[]
                    {
                        Seg(V(0.50f, 0.94f), V(0.50f, 0.46f), W),
                        Poly(V(0.50f, 0.24f), V(0.28f, 0.50f), V(0.72f, 0.50f)),
                        Seg(V(0.12f, 0.10f), V(0.88f, 0.10f), W),
                    };

                // decoyadd — diamond outline with a plus.
                case "decoyadd":
                    return new[]
                    {
                        Outline(W * 0.85f, V(0.50f, 0.94f), V(0.94f, 0.50f), V(0.50f, 0.06f), V(0.06f, 0.50f)),
                        Seg(V(0.50f, 0.32f), V(0.50f, 0.68f), W),
                        Seg(V(0.32f, 0.50f), V(0.68f, 0.50f), W),
                    };

                // bolt — lightning bolt.
                case "bolt":
                    return new[]
                    {
                        Poly(V(0.62f, 0.98f), V(0.18f, 0.44f), V(0.46f, 0.44f), V(0.36f, 0.02f), V(0.82f, 0.58f), V(0.54f, 0.58f)),
                    };

                // pager / transport arrows.
                case "prev":
                    return new[] { Poly(V(0.20f, 0.22f), V(0.32f, 0.22f), V(0.32f, 0.78f), V(0.20f, 0.78f)), Poly(V(0.34f, 0.5f), V(0.80f, 0.80f), V(0.80f, 0.20f)) };
                case "next":
                    return new[] { Poly(V(0.66f, 0.50f), V(0.20f, 0.20f), V(0.20f, 0.80f)), Poly(V(0.68f, 0.22f), V(0.80f, 0.22f), V(0.80f, 0.78f), V(0.68f, 0.78f)) };
                case "play":
                    return new[] { Poly(V(0.30f, 0.18f), V(0.30f, 0.82f), V(0.82f, 0.50f)) };
            }

            return null;
        }

        static Vector2 V(float x, float y)
        {
            return new Vector2(x, y);
        }

        // exact distance from p to segment ab (capsule SDF after subtracting the width)
        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // The floor keeps a zero-length segment from dividing by zero. In that case t becomes
            // 0 and the result is the distance to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        static Shape Seg(Vector2 a, Vector2 b, float halfWidth)
        {
            return p => SegDist(p, a, b) - halfWidth;
        }

        static Shape Disk(Vector2 c, float r)
        {
            return p => (p - c).magnitude - r;
        }

        static Shape Ring(Vector2 c, float r, float halfWidth)
        {
            // The band is 2 × halfWidth wide and centred on radius r. For example, the attackmove
            // ring with r = 0.27 and halfWidth = W covers radii 0.195 to 0.345.
            return p => Mathf.Abs((p - c).magnitude - r) - halfWidth;
        }

        // annulus sector centred on c, angles in degrees measured CCW from +x axis;
        // caps are round.
        static Shape Arc(Vector2 c, float r, float halfWidth, float a0, float a1)
        {
            float r0 = a0 * Mathf.Deg2Rad;
            float r1 = a1 * Mathf.Deg2Rad;
            var end0 = c + new Vector2(Mathf.Cos(r0), Mathf.Sin(r0)) * r;
            var end1 = c + new Vector2(Mathf.Cos(r1), Mathf.Sin(r1)) * r;
            return p =>
            {
                Vector2 d = p - c;
                // Mathf.Repeat folds the angle, measured from the start angle, into [0, 2π), so
                // the sweep test still works across the atan2 jump at ±180°. This needs a1 > a0
                // and a sweep under 360°. Both rotation glyphs sweep 260°.
                float angle = Mathf.Repeat(Mathf.Atan2(d.y, d.x) - r0, Mathf.PI * 2f);
                // Inside the sweep the distance is to the ring band. Outside it, the distance is
                // to the nearer end point, which gives the round caps.
                return angle <= (r1 - r0)
                    ? Mathf.Abs(d.magnitude - r) - halfWidth
                    : Mathf.Min((p - end0).magnitude, (p - end1).magnitude) - halfWidth;
            };
        }

        // filled polygon (either winding, even-odd inside test), distance from the edges
        static Shape Poly(params Vector2[] v)
        {
            return p =>
            {
                float d = float.MaxValue;
                bool inside = false;
                // j starts at the last vertex, so the edge from the last vertex back to the first
                // closes the polygon.
                for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
                {
                    d = Mathf.Min(d, SegDist(p, v[j], v[i]));
                    // This is an even-odd crossing test. The unequal-sides check skips horizontal
                    // edges, so the division below never divides by zero. Vertex winding does not
                    // matter.
                    if ((v[i].y > p.y) != (v[j].y > p.y) &&
                        p.x < (v[j].x - v[i].x) * (p.y - v[i].y) / (v[j].y - v[i].y) + v[i].x)
                    {
                        inside = !inside;
                    }
                }

                // The distance is negated inside the polygon, so the same edge distance becomes a
                // signed field.
                return inside ? -d : d;
            };
        }

        static Shape Star(Vector2 c, float outer, float inner)
        {
            var points = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                // Starting at π/2 puts the first outer point straight up. Each step is 36°,
                // alternating between the outer and inner radius, which makes five points.
                float angle = Mathf.PI / 2f + i * Mathf.PI / 5f;
                points[i] = c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (i % 2 == 0 ? outer : inner);
            }

            return Poly(points);
        }

        // stroked closed polyline through the given points
        static Shape Outline(float halfWidth, params Vector2[] v)
        {
            return p =>
            {
                float d = float.MaxValue;
                // As in Poly, starting j at the last index closes the loop. No inside test is
                // made, so the result is a stroke, not a fill.
                for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
                {
                    d = Mathf.Min(d, SegDist(p, v[j], v[i]));
                }

                return d - halfWidth;
            };
        }
    }
}
