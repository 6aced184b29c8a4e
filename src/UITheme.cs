/*
 * Paints every themed interface sprite pixel by pixel, hands it out through a shared cache, and
 * holds a fixed colour palette. Each public builder passes ProceduralTextures.Make a name, a size,
 * a tileable flag and a lambda that returns a colour for a (u, v) position, with u running left to
 * right and v bottom to top. The lambda stacks layers with Blend, uses Smooth for the soft edges
 * of bands and discs, and uses Hash for grain. The finished texture goes to Sliced or Simple,
 * which wrap it in a Sprite stored in the static sprites dictionary under a fixed key. Repeated
 * calls therefore return the same Sprite object until it is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.IO;

namespace MMO
{
    /// <summary>
    /// Themed UI building blocks: procedurally drawn frames, fills, buttons,
    /// rings and badges, plus the shared colour palette.
    /// </summary>
    public static class UITheme
    {
        /// <summary>
        /// Hermite smoothstep: x below a gives 0, x above b gives 1, with an S-curve between; e.g.
        /// Smooth(0, 3, 1.5) gives t = 0.5 and 0.25 × (3 − 1) = 0.5. The builders pair Smooth(a, b,
        /// d) with 1 − Smooth(c, e, d) to get a band that is solid between b and c and fades out
        /// over a..b and c..e. The ranges must keep a below b, since a equal to b divides by zero.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Returns the fractional part of a scaled sine of x and y. The result lies in [0, 1) and
        /// jumps sharply between neighbouring inputs, which is why NoiseTile samples it once per
        /// texel as grain.
        /// </summary>
        static float Hash(float x, float y)
        {
            float h = Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.5453f;
            return h - Mathf.Floor(h);
        }

        /// <summary>
        /// Shared palette read by the game's screens. The first three are translucent backgrounds
        /// at 0.97 or 0.9 alpha; the three-argument colours take Unity's default alpha of 1.
        /// </summary>
        public static readonly Color Bg = new Color(0.075f, 0.060f, 0.085f, 0.97f);
        public static readonly Color BgLight = new Color(0.13f, 0.105f, 0.14f, 0.97f);
        public static readonly Color Inset = new Color(0.035f, 0.030f, 0.045f, 0.9f);
        public static readonly Color Gold = new Color(0.9f, 0.74f, 0.4f);
        public static readonly Color GoldBright = new Color(1f, 0.9f, 0.6f);
        public static readonly Color GoldDim = new Color(0.55f, 0.42f, 0.2f);
        public static readonly Color Bronze = new Color(0.36f, 0.26f, 0.13f);
        public static readonly Color Ink = new Color(0.93f, 0.89f, 0.8f);
        public static readonly Color InkDim = new Color(0.66f, 0.6f, 0.52f);
        public static readonly Color Positive = new Color(0.55f, 0.95f, 0.55f);
        public static readonly Color Negative = new Color(1f, 0.5f, 0.45f);
        public static readonly Color Info = new Color(0.62f, 0.82f, 1f);

        /// <summary>
        /// Sprites built so far, keyed by their sp_ui_ name. Being static, one Sprite per key is
        /// shared by every caller for as long as the field lives.
        /// </summary>
        static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// Nine-slice variant with the same pixel border on all four sides, so when drawn sliced,
        /// the corners up to that depth keep their size while the middle stretches.
        /// </summary>
        static Sprite Sliced(string key, Texture2D tex, float border)
            => SpriteCache(key, tex, new Vector4(border, border, border, border));
        /// <summary>
        /// Plain variant with a zero border, for sprites drawn whole or stretched uniformly.
        /// </summary>
        static Sprite Simple(string key, Texture2D tex) => SpriteCache(key, tex, Vector4.zero);

        /// <summary>
        /// On a hit, the tex argument is ignored, so a texture from a later call is never wrapped.
        /// Every public builder calls ProceduralTextures.Make before reaching here, so the key only
        /// decides whether a new Sprite is created.
        /// </summary>
        static Sprite SpriteCache(string key, Texture2D tex, Vector4 border)
        {
            // A destroyed Unity object compares equal to null, so a cached Sprite that was
            // destroyed falls through and is rebuilt rather than returned.
            if (sprites.TryGetValue(key, out Sprite s) && s != null) return s;
            // The Sprite covers the whole texture, has its pivot at the centre, uses 100 pixels
            // per unit, no extrusion and a full quad mesh; border is left, bottom, right, top in
            // texture pixels.
            var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                100, 0, SpriteMeshType.FullRect, border);
            // DontSave keeps the sprite out of saved scenes and stops Resources.UnloadUnusedAssets
            // from releasing it, so the cache entry stays usable across scene loads.
            sp.name = key; sp.hideFlags = HideFlags.DontSave;
            // Assigning through the indexer also replaces a stale entry whose Sprite was
            // destroyed.
            sprites[key] = sp;
            return sp;
        }

        /// <summary>
        /// Builds a 128×128 texture that is white everywhere with only alpha varying, so whatever
        /// tint it is drawn with sets its colour.
        /// </summary>
        public static Sprite NoiseTile()
        {
            var t = ProceduralTextures.Make("ui_noise", 128, 128, (u, v) =>
            {
                // Four octaves with frequency 4, 8, 16, 32 and amplitude 0.5, 0.275, about 0.151
                // and 0.083, each adding finer and fainter detail. Subtracting 0.5 centres each
                // sample on zero, so the sum stays within roughly ±0.5; the constant offsets only
                // shift where the noise is sampled.
                float n = 0f, amp = 0.5f, freq = 4f;
                for (int i = 0; i < 4; i++)
                {
                    n += (Mathf.PerlinNoise(u * freq + 17.3f, v * freq + 9.1f) - 0.5f) * amp;
                    freq *= 2f; amp *= 0.55f;
                }
                // u × 128 steps once per pixel, so the grain changes every texel; it is scaled to
                // ±0.125.
                float grain = (Hash(u * 128f, v * 128f) - 0.5f) * 0.25f;
                // Noise is stretched by 1.6 around half alpha and clamped; e.g. n = 0.1 and grain
                // = 0.05 give 0.5 + 0.16 + 0.05 = 0.71.
                float a = Mathf.Clamp01(0.5f + n * 1.6f + grain);
                return new Color(1f, 1f, 1f, a);
            }, tileable: false);
            return Simple("sp_ui_noise", t);
        }

        public static Sprite GradientFill()
        {
            // Only v changes the value, so an 8 px width is enough. The grey runs from 0.72 at the
            // bottom to 1.25 at the top and is neutral, so the tint supplies the hue.
            var t = ProceduralTextures.Make("ui_grad", 8, 128, (u, v) =>
            {
                float w = Mathf.Lerp(0.72f, 1.25f, v);
                return new Color(w, w, w, 1f);
            }, tileable: true);
            return Simple("sp_ui_grad", t);
        }

        /// <summary>Ornate dark-bronze frame: dark outer border, gold line,
        /// bronze inner line, corner studs (sliced UI sprite).</summary>
        public static Sprite OrnateFrame()
        {
            // Sz is the texture side in pixels and Bd the nine-slice border. Bd = 44 exceeds every
            // decoration: the farthest is a corner jewel at 34 px with a 3 px soft radius, ending
            // at 37 px, and the inner shade ends at 30 px. So none of them stretch.
            const int Sz = 176; const float Bd = 44f;
            var t = ProceduralTextures.Make("ui_frame", Sz, Sz, (u, v) =>
            {
                float x = u * Sz, y = v * Sz;
                // x and y are pixel coordinates, and edge is the distance to the nearest side, so
                // every band keyed on edge runs around all four sides at once; e.g. pixel (5, 100)
                // has edge 5.
                float edge = Mathf.Min(Mathf.Min(x, Sz - x), Mathf.Min(y, Sz - y));
                var col = new Color(0f, 0f, 0f, 0f);
                // dark outer frame
                float m0 = 1f - Smooth(0f, 3f, edge);
                col = Blend(col, new Color(0f, 0f, 0f, 0.55f), m0);
                // gold outer line
                float m1 = Smooth(2.4f, 3.2f, edge) * (1f - Smooth(6f, 6.8f, edge));
                // The gold line is solid from 3.2 to 6 px in, and its start at 2.4 px overlaps the
                // dark frame's fade ending at 3 px, so no transparent gap opens between them.
                col = Blend(col, new Color(1f, 0.86f, 0.55f, 1f), m1);
                // dark band
                float m2 = Smooth(6.8f, 7.4f, edge) * (1f - Smooth(8.2f, 8.8f, edge));
                // A dark band solid 7.4 to 8.2 px and a bronze line solid 9.4 to 10.6 px follow;
                // each starts where the previous one fades, so the layers meet edge to edge.
                col = Blend(col, new Color(0.12f, 0.08f, 0.05f, 1f), m2);
                // inner bronze line
                float m3 = Smooth(8.8f, 9.4f, edge) * (1f - Smooth(10.6f, 11.4f, edge));
                col = Blend(col, new Color(0.62f, 0.46f, 0.22f, 1f), m3);
                // inner soft shade inside the frame
                float m4 = Smooth(11.4f, 12f, edge) * (1f - Smooth(12f, 30f, edge));
                // The shade starts as the bronze line ends at 11.4 px and fades over 12 to 30 px,
                // darkening the panel interior near the frame.
                col = Blend(col, new Color(0f, 0f, 0f, 0.45f), m4);
                // corner studs
                var p = new Vector2(Mathf.Min(x, Sz - x), Mathf.Min(y, Sz - y));
                // p folds every pixel into the nearest corner's coordinates, so one formula draws
                // all four studs. rad is the Manhattan distance to (16, 16), giving diamond
                // shapes: gold out to 7.5–9 px, with a dark centre within 3–4.2 px blended after
                // it so it sits on top.
                float rad = Mathf.Abs(p.x - 16f) + Mathf.Abs(p.y - 16f);
                float pix = 1f - Smooth(7.5f, 9f, rad);
                float gem = 1f - Smooth(3f, 4.2f, rad);
                col = Blend(col, new Color(1f, 0.88f, 0.6f, 1f), pix);
                col = Blend(col, new Color(0.35f, 0.22f, 0.08f, 1f), gem);
                // small gold jewels along the corner diagonals
                foreach (var mid in new Vector2[] { new Vector2(27f, 27f), new Vector2(34f, 34f) })
                {
                    // Two round jewels at 27 and 34 px along each corner's diagonal, solid within
                    // 2 px and gone at 3 px, blended after the bands so they sit over them.
                    float d = Vector2.Distance(p, mid);
                    float jw = 1f - Smooth(2f, 3f, d);
                    col = Blend(col, new Color(0.95f, 0.8f, 0.5f, 1f), jw);
                }
                return col;
            }, tileable: true);
            return Sliced("sp_ui_frame", t, Bd);
        }

        public static Sprite ThinFrame()
        {
            // Bd = 12 covers the gold line, which ends by 2.9 px, and the shade, which fades out
            // by 11 px, so only the plain centre stretches.
            const int Sz = 48; const float Bd = 12f;
            var t = ProceduralTextures.Make("ui_thinframe", Sz, Sz, (u, v) =>
            {
                float x = u * Sz, y = v * Sz;
                float edge = Mathf.Min(Mathf.Min(x, Sz - x), Mathf.Min(y, Sz - y));
                var col = new Color(0f, 0f, 0f, 0f);
                // The line is solid from 1.2 to 2.2 px in, with a transparent margin outside it.
                // The shade then darkens from 3.3 px inward at 0.4 alpha and fades out by 11 px.
                float line = Smooth(0.6f, 1.2f, edge) * (1f - Smooth(2.2f, 2.9f, edge));
                col = Blend(col, new Color(0.7f, 0.55f, 0.3f, 1f), line);
                float shade = Smooth(2.9f, 3.3f, edge) * (1f - Smooth(3.3f, 11f, edge));
                col = Blend(col, new Color(0f, 0f, 0f, 0.4f), shade);
                return col;
            }, tileable: true);
            return Sliced("sp_ui_thinframe", t, Bd);
        }

        /// <summary>Inset slot: dark recessed fill, bronze rim, vignette.</summary>
        public static Sprite SlotInset()
        {
            const int Sz = 64; const float Bd = 14f;
            var t = ProceduralTextures.Make("ui_slot", Sz, Sz, (u, v) =>
            {
                float x = u * Sz, y = v * Sz;
                float edge = Mathf.Min(Mathf.Min(x, Sz - x), Mathf.Min(y, Sz - y));
                // The base fill brightens slightly from bottom to top at 0.96 alpha; the blue
                // channel is raised and the green lowered slightly.
                float g = Mathf.Lerp(0.16f, 0.22f, v);
                var col = new Color(g, g * 0.95f, g * 1.05f, 0.96f);
                // vignette
                float vg = 1f - Smooth(1.6f, 2.4f, edge);
                // vg is non-zero only within 2.4 px of a side, the same strip this test checks.
                // The right and bottom edges get the lighter rim and the top and left the
                // near-black one. The exclusions make the top-right and bottom-left corner pixels
                // dark.
                var rim = (Sz - x < 2.4f || y < 2.4f) && !(Sz - y < 2.4f) && !(x < 2.4f)
                    ? new Color(0.5f, 0.42f, 0.3f, 1f)
                    : new Color(0.02f, 0.015f, 0.02f, 1f);
                col = Blend(col, rim, vg);
                // inner shadow along the top and left edges
                float gloss = (1f - Smooth(2.4f, 9f, Sz - y)) * 0.6f + (1f - Smooth(2.4f, 9f, x)) * 0.45f;
                // Sz − y is the distance from the top and x from the left. Strength is 0.6 at the
                // top and 0.45 at the left, each fading out by 9 px, then summed, clamped and
                // scaled by 0.55. In the top-left corner, 0.6 + 0.45 = 1.05 clamps to 1, giving
                // 0.55 black.
                col = Blend(col, new Color(0f, 0f, 0f, 1f), Mathf.Clamp01(gloss) * 0.55f);
                return col;
            }, tileable: true);
            return Sliced("sp_ui_slot", t, Bd);
        }

        /// <summary>Selection border drawn around a selected slot.</summary>
        public static Sprite SlotFrame()
        {
            const int Sz = 48; const float Bd = 12f;
            var t = ProceduralTextures.Make("ui_slotframe", Sz, Sz, (u, v) =>
            {
                float x = u * Sz, y = v * Sz;
                // The output is white with only alpha varying, so the tint sets the selection
                // colour. Bd = 12 covers the line, the 7.5 px corner squares and the glow, which
                // ends by 9 px.
                float edge = Mathf.Min(Mathf.Min(x, Sz - x), Mathf.Min(y, Sz - y));
                float line = Smooth(0.4f, 1.1f, edge) * (1f - Smooth(3f, 3.8f, edge));
                // corner is non-zero only where both the horizontal and the vertical distance to a
                // side are under 7.5 px, which is a small square in each corner.
                float corner = 1f - Smooth(6.5f, 7.5f, Mathf.Max(Mathf.Min(x, Sz - x), Mathf.Min(y, Sz - y)));
                // Inside a corner square, band is at least 0.9, so the corners fill solid. E.g. at
                // pixel (5, 5), edge is 5, line = 1 × (1 − 1) = 0, corner = 1, and band = 0 + 0.9
                // = 0.9.
                float band = Mathf.Max(line, corner * (1f - Smooth(0.4f, 1f, edge)) + corner * 0.9f);
                // The glow is at most 0.35 and fades from 4.2 to 9 px; at (5, 5) it is about 0.32,
                // so Max keeps the corner's 0.9.
                float glow = Smooth(3.8f, 4.2f, edge) * (1f - Smooth(4.2f, 9f, edge)) * 0.35f;
                return new Color(1f, 1f, 1f, Mathf.Max(band, glow));
            }, tileable: true);
            return Sliced("sp_ui_slotframe", t, Bd);
        }

        /// <summary>Pill button: bevel, inner glow line, dark rim.</summary>
        public static Sprite ButtonSprite()
        {
            const int Sz = 64; const float Bd = 14f;
            var t = ProceduralTextures.Make("ui_button", Sz, Sz, (u, v) =>
            {
                float x = u * Sz, y = v * Sz;
                float edge = Mathf.Min(Mathf.Min(x, Sz - x), Mathf.Min(y, Sz - y));
                // The base grey runs from 0.75 at the bottom to 1.3 at the top, a vertical bevel
                // that the tint colour multiplies.
                float g = Mathf.Lerp(0.75f, 1.3f, v);
                var col = new Color(g, g, g, 1f);
                // top gloss
                float gloss = (1f - Smooth(2.5f, 4.5f, Sz - y)) * Smooth(2.4f, 3f, edge);
                // The gloss covers the top 2.5–4.5 px and is masked to begin 2.4–3 px in from
                // every side, so it stays inside the rim; it is blended at half strength.
                col = Blend(col, new Color(1.7f, 1.6f, 1.4f, 1f), gloss * 0.5f);
                // dark outer rim
                float rim = 1f - Smooth(0f, 1.5f, edge);
                // The rim is strongest on the outermost pixel and gone 1.5 px in.
                col = Blend(col, new Color(0f, 0f, 0f, 0.6f), rim);
                // bright inner glow line
                float inner = Smooth(1.2f, 1.8f, edge) * (1f - Smooth(3.2f, 3.8f, edge));
                // The glow line is solid from 1.8 to 3.2 px. It is drawn after the rim, so it
                // covers the rim's fading part between 1.2 and 1.5 px.
                col = Blend(col, new Color(1.5f, 1.2f, 0.7f, 1f), inner);
                return col;
            }, tileable: true);
            return Sliced("sp_ui_button", t, Bd);
        }

        /// <summary>Horizontal header band: fades at both ends.</summary>
        public static Sprite HeaderBand()
        {
            const int W = 256, H = 32;
            var t = ProceduralTextures.Make("ui_band", W, H, (u, v) =>
            {
                // a is 0 at the centre column and 1 at both ends. Alpha stays full out to 0.35, is
                // gone at the ends, and is scaled from 0.5 on the top and bottom rows to 1 on the
                // middle row; e.g. u = 0.5, v = 0 gives 1 × 0.5 = 0.5.
                float a = Mathf.Abs(u - 0.5f) * 2f;
                float fade = 1f - Smooth(0.35f, 1f, a);
                float vert = 1f - Mathf.Abs(v - 0.5f) * 2f;
                fade *= Mathf.Lerp(0.5f, 1f, vert);
                return new Color(1f, 1f, 1f, fade);
            }, tileable: true);
            return Simple("sp_ui_band", t);
        }

        /// <summary>Thin gold divider line that fades at both ends.</summary>
        public static Sprite Divider()
        {
            const int W = 256, H = 16;
            var t = ProceduralTextures.Make("ui_divider", W, H, (u, v) =>
            {
                float a = Mathf.Abs(u - 0.5f) * 2f;
                // The line fades over the outer 30% of each half horizontally. Vertically, |v −
                // 0.5| × H is the pixel distance from the centre row, solid within 0.6 px and gone
                // by 1.3 px, so the line is only a couple of pixels thick.
                float fade = (1f - Smooth(0.7f, 1f, a)) * (1f - Smooth(0.6f, 1.3f, Mathf.Abs(v - 0.5f) * H));
                return new Color(1f, 1f, 1f, Mathf.Max(fade * 0.9f, (1f - Smooth(4.5f, 6f, Mathf.Abs(u - 0.5f) * W + Mathf.Abs(v - 0.5f) * H))));
            }, tileable: true);
            return Simple("sp_ui_divider", t);
        }

        /// <summary>Round node ring: dark rim, bright band, shaded band and four pins.</summary>
        public static Sprite NodeRing()
        {
            const int S = 160;
            var t = ProceduralTextures.Make("ui_nodering", S, S, (u, v) =>
            {
                var c = new Vector2(u, v);
                // d is scaled so that 1 reaches the midpoint of each side; the texture corners lie
                // beyond 1, where no band reaches, so they stay transparent.
                float d = Vector2.Distance(c, new Vector2(0.5f, 0.5f)) * 2f;
                var col = new Color(0f, 0f, 0f, 0f);
                float dark = Smooth(0.86f, 0.9f, d) * (1f - Smooth(0.96f, 1f, d));
                col = Blend(col, new Color(0f, 0f, 0f, 0.6f), dark);
                float gold = Smooth(0.9f, 0.915f, d) * (1f - Smooth(0.95f, 0.965f, d));
                col = Blend(col, new Color(1f, 1f, 1f, 1f), gold);
                float jade = Smooth(0.78f, 0.795f, d) * (1f - Smooth(0.87f, 0.885f, d));
                float js = Mathf.Lerp(0.6f, 1.25f, Smooth(0.78f, 0.885f, d));
                col = Blend(col, new Color(js, js, js, 1f), jade);
                float dark2 = Smooth(0.73f, 0.745f, d) * (1f - Smooth(0.775f, 0.79f, d));
                col = Blend(col, new Color(0.05f, 0.030f, 0.02f, 1f), dark2);

                // Four pins at 0°, 90°, 180° and 270° (right, top, left, bottom), 0.415 from the
                // centre in uv, which is d = 0.83 inside the shaded ring. Max keeps the strongest
                // pin at each pixel, and they are blended last so they sit on top.
                float pin = 0f;
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI * 0.5f;
                    var p = new Vector2(0.5f, 0.5f) + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.415f;
                    pin = Mathf.Max(pin, 1f - Smooth(0.028f, 0.040f, Vector2.Distance(new Vector2(u, v), p)));
                }
                col = Blend(col, new Color(1.35f, 1.30f, 1.10f, 1f), pin);
                return col;
            }, tileable: true);
            return Simple("sp_ui_nodering", t);
        }

        /// <summary>
        /// The combat screen's main panel ring: dark rim, four gold spikes at
        /// the cardinal points, four gemstone pins on the diagonals, a gold
        /// bezel, a shaded face band and a gold inner trim.
        /// </summary>
        public static Sprite CombatMainRing()
        {
            const int S = 256;
            var t = ProceduralTextures.Make("ui_combat_main_ring", S, S, (u, v) =>
            {
                var c = new Vector2(u, v);
                var ctr = new Vector2(0.5f, 0.5f);
                // The same d as in NodeRing: 1 at the midpoint of each side. The dark rim is solid
                // 0.78–0.92.
                float d = Vector2.Distance(c, ctr) * 2f;
                var col = new Color(0f, 0f, 0f, 0f);

                // Dark outer rim
                float rim = Smooth(0.70f, 0.78f, d) * (1f - Smooth(0.92f, 1f, d));
                col = Blend(col, new Color(0f, 0f, 0f, 0.72f), rim);

                // Four triangular spikes at the cardinal points
                float bar = 0f;
                float glow = 0f;
                for (int i = 0; i < 4; i++)
                {
                    float ang = i * Mathf.PI * 0.5f;
                    // Each spike is a triangle with its tip 0.495 out (d = 0.99) and its base
                    // corners 0.13 rad either side of the axis at 0.38 (d = 0.76).
                    var tip = ctr + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.495f;
                    var br = ctr + new Vector2(Mathf.Cos(ang - 0.13f), Mathf.Sin(ang - 0.13f)) * 0.38f;
                    var bl = ctr + new Vector2(Mathf.Cos(ang + 0.13f), Mathf.Sin(ang + 0.13f)) * 0.38f;
                    // Triangle containment test
                    float d1 = (tip.x - br.x) * (c.y - br.y) - (tip.y - br.y) * (c.x - br.x);
                    float d2 = (bl.x - tip.x) * (c.y - tip.y) - (bl.y - tip.y) * (c.x - tip.x);
                    float d3 = (br.x - bl.x) * (c.y - bl.y) - (br.y - bl.y) * (c.x - bl.x);
                    bool inside = d1 >= 0 && d2 >= 0 && d3 >= 0;
                    if (inside)
                    {
                        bar = 1f;
                        // Lighten along bar midline
                        var n = (tip - ctr).normalized;
                        // along is the pixel's offset perpendicular to the spike axis, because
                        // (−n.y, n.x) is n turned 90°. Glow falls linearly from 1 on the axis to 0
                        // at 0.015 uv either side.
                        float along = Vector2.Dot(c - ctr, new Vector2(-n.y, n.x));
                        if (Mathf.Abs(along) < 0.015f) glow = 1f - Mathf.Abs(along) / 0.015f;
                    }
                }
                // The spike colour goes down first, and the midline glow is blended at 0.8
                // strength on top of it.
                col = Blend(col, new Color(1.25f, 1.05f, 0.65f, 1f), bar);
                col = Blend(col, new Color(1.5f, 1.4f, 1.0f, 1f), glow * 0.8f);

                // Four gemstone pins on the diagonals
                float gem = 0f;
                for (int i = 0; i < 4; i++)
                {
                    // The angles π/4, 3π/4, 5π/4 and 7π/4 are the diagonals. dd is Manhattan
                    // distance, so each gem is a diamond fading linearly to 0 at 0.035 uv.
                    float ang = (i * 0.5f + 0.25f) * Mathf.PI;
                    var gp = ctr + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.400f;
                    float dd = Mathf.Abs(c.x - gp.x) + Mathf.Abs(c.y - gp.y);
                    if (dd < 0.035f) gem = Mathf.Max(gem, 1f - dd / 0.035f);
                }
                col = Blend(col, new Color(1.4f, 1.25f, 0.75f, 1f), gem);

                // Gold bezel band
                float gold = Smooth(0.760f, 0.775f, d) * (1f - Smooth(0.835f, 0.850f, d));
                // gSt runs from 0 at the bottom-right corner (u = 1, v = 0) to 1 at the top-left,
                // lighting the bezel from 0.9 to 1.35 toward the top-left. The bezel and the bands
                // after it are blended over the spikes and gems, so they replace those shapes
                // wherever the bands are opaque.
                float gSt = Mathf.Lerp(0.9f, 1.35f, (v - u + 1f) * 0.5f);
                col = Blend(col, new Color(1.20f * gSt, 1.00f * gSt, 0.6f * gSt, 1f), gold);

                // Shaded face band
                float fa = Smooth(0.665f, 0.68f, d) * (1f - Smooth(0.765f, 0.78f, d));
                // The face band is solid from 0.68 to 0.765, and shade lightens it outward from
                // 0.65 to 1.35. jt rises with height, e.g. v = 0.3 gives Lerp(0.85, 1.25, 0.5) =
                // 1.05. Mathf.Lerp clamps, so jt stays 1.25 for v ≥ 0.8.
                float shade = Mathf.Lerp(0.65f, 1.35f, Smooth(0.670f, 0.770f, d));
                float jt = Mathf.Lerp(0.85f, 1.25f, (c.y + 0.2f));
                col = Blend(col, new Color(1.05f * shade * jt, 0.88f * shade * jt, 0.5f * shade * jt, 1f), fa);

                // Dark band inside the face
                float da = Smooth(0.635f, 0.645f, d) * (1f - Smooth(0.670f, 0.680f, d));
                // A dark line solid 0.645–0.67, then a gold trim solid 0.615–0.635. Nothing paints
                // inside d ≈ 0.605, so the centre stays transparent.
                col = Blend(col, new Color(0.06f, 0.040f, 0.030f, 1f), da);

                // Gold inner trim
                float ga = Smooth(0.605f, 0.615f, d) * (1f - Smooth(0.635f, 0.645f, d));
                col = Blend(col, new Color(1.3f, 1.15f, 0.75f, 1f), ga);
                return col;
            }, tileable: true);
            return Simple("sp_ui_combat_main_ring", t);
        }

        /// <summary>
        /// Skill button ring: dark rim, round pins at the cardinal points,
        /// gold band, shaded face band, dark band and gold inner trim.
        /// </summary>
        public static Sprite CombatSkillRing()
        {
            const int S = 200;
            var t = ProceduralTextures.Make("ui_combat_skill_ring", S, S, (u, v) =>
            {
                var c = new Vector2(u, v);
                var ctr = new Vector2(0.5f, 0.5f);
                float d = Vector2.Distance(c, ctr) * 2f;
                var col = new Color(0f, 0f, 0f, 0f);

                // The same band recipe as CombatMainRing without spikes or gems. The shadow rim is
                // solid 0.86–0.96.
                float rim = Smooth(0.82f, 0.86f, d) * (1f - Smooth(0.96f, 1f, d));
                col = Blend(col, new Color(0f, 0f, 0f, 0.65f), rim);

                // Pins on cardinal sides
                float pin = 0f;
                // Round pins at the cardinal points, 0.44 uv out (d = 0.88), solid within 0.02 and
                // gone at 0.042. The bands blended after them cover whatever part of the pins
                // falls inside their radii.
                for (int i = 0; i < 4; i++)
                {
                    float ang = i * Mathf.PI * 0.5f;
                    var gp = ctr + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.44f;
                    float dd = Vector2.Distance(c, gp);
                    if (dd < 0.042f) pin = Mathf.Max(pin, 1f - Smooth(0.020f, 0.042f, dd));
                }
                col = Blend(col, new Color(1.35f, 1.20f, 0.8f, 1f), pin);

                float gold = Smooth(0.87f, 0.885f, d) * (1f - Smooth(0.94f, 0.955f, d));
                // gSt reaches its 1.3 cap from v = 0.7 up because Mathf.Lerp clamps; e.g. v = 0.2
                // gives t = 0.5 and 1.075.
                float gSt = Mathf.Lerp(0.85f, 1.3f, v + 0.3f);
                col = Blend(col, new Color(1.25f * gSt, 1.05f * gSt, 0.65f * gSt, 1f), gold);

                float bg = Smooth(0.77f, 0.785f, d) * (1f - Smooth(0.875f, 0.89f, d));
                float bgS = Mathf.Lerp(0.65f, 1.3f, Smooth(0.77f, 0.88f, d));
                col = Blend(col, new Color(1.05f * bgS, 0.86f * bgS, 0.48f * bgS, 1f), bg);

                float da = Smooth(0.73f, 0.745f, d) * (1f - Smooth(0.775f, 0.79f, d));
                col = Blend(col, new Color(0.05f, 0.035f, 0.020f, 1f), da);

                float ga = Smooth(0.695f, 0.710f, d) * (1f - Smooth(0.735f, 0.750f, d));
                col = Blend(col, new Color(1.3f, 1.15f, 0.75f, 1f), ga);
                return col;
            }, tileable: true);
            return Simple("sp_ui_combat_skill_ring", t);
        }

        /// <summary>Evade button ring: blue pins on the diagonals, gold band, shaded face and blue inner band.</summary>
        public static Sprite CombatEvadeRing()
        {
            const int S = 200;
            var t = ProceduralTextures.Make("ui_combat_evade_ring", S, S, (u, v) =>
            {
                var c = new Vector2(u, v);
                var ctr = new Vector2(0.5f, 0.5f);
                float d = Vector2.Distance(c, ctr) * 2f;
                var col = new Color(0f, 0f, 0f, 0f);

                float rim = Smooth(0.82f, 0.86f, d) * (1f - Smooth(0.96f, 1f, d));
                col = Blend(col, new Color(0f, 0f, 0f, 0.65f), rim);

                float pin = 0f;
                for (int i = 0; i < 4; i++)
                {
                    // The angles are the diagonals, so these pins sit between the cardinal points,
                    // where the skill ring puts its pins on them. They are solid within 0.015 and
                    // gone at 0.045.
                    float ang = (i * 0.5f + 0.25f) * Mathf.PI;
                    var gp = ctr + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.44f;
                    float dd = Vector2.Distance(c, gp);
                    if (dd < 0.045f) pin = Mathf.Max(pin, 1f - Smooth(0.015f, 0.045f, dd));
                }
                col = Blend(col, new Color(0.2f, 0.85f, 1.4f, 1f), pin);

                float gold = Smooth(0.87f, 0.885f, d) * (1f - Smooth(0.94f, 0.955f, d));
                col = Blend(col, new Color(1.15f, 1.0f, 0.7f, 1f), gold);

                float bg = Smooth(0.76f, 0.775f, d) * (1f - Smooth(0.875f, 0.89f, d));
                float bgS = Mathf.Lerp(0.7f, 1.35f, Smooth(0.76f, 0.88f, d));
                col = Blend(col, new Color(0.9f * bgS, 0.82f * bgS, 0.55f * bgS, 1f), bg);

                float da = Smooth(0.71f, 0.725f, d) * (1f - Smooth(0.765f, 0.78f, d));
                // The inner band is solid blue from 0.725 to 0.765, with a pale gold trim
                // 0.69–0.715 inside it, and the centre stays transparent.
                col = Blend(col, new Color(0.1f, 0.45f, 0.85f, 1f), da);

                float ga = Smooth(0.675f, 0.690f, d) * (1f - Smooth(0.715f, 0.730f, d));
                col = Blend(col, new Color(1.25f, 1.15f, 0.85f, 1f), ga);
                return col;
            }, tileable: true);
            return Simple("sp_ui_combat_evade_ring", t);
        }

        /// <summary>The compass: an outer bezel with tick marks at the cardinal points.</summary>
        public static Sprite CompassBezel()
        {
            const int S = 320;
            var t = ProceduralTextures.Make("ui_compass_bezel", S, S, (u, v) =>
            {
                var c = new Vector2(u, v);
                var ctr = new Vector2(0.5f, 0.5f);
                float d = Vector2.Distance(c, ctr) * 2f;
                var col = new Color(0f, 0f, 0f, 0f);

                float rim = Smooth(0.82f, 0.86f, d) * (1f - Smooth(0.94f, 1f, d));
                col = Blend(col, new Color(0f, 0f, 0f, 0.72f), rim);

                float gold = Smooth(0.852f, 0.862f, d) * (1f - Smooth(0.875f, 0.885f, d));
                // gSt here and jd below both grow with v, so the gold ring and the dark band are
                // lighter toward the top.
                float gSt = Mathf.Lerp(0.9f, 1.35f, v);
                col = Blend(col, new Color(1.2f * gSt, 1.05f * gSt, 0.65f * gSt, 1f), gold);

                // The dark band fills 0.745–0.852 between the outer gold ring (0.862–0.875) and a
                // thin gold line at 0.736–0.744.
                float jade = Smooth(0.735f, 0.745f, d) * (1f - Smooth(0.852f, 0.862f, d));
                float jd = Mathf.Lerp(0.06f, 0.14f, v);
                col = Blend(col, new Color(jd, jd * 0.95f, jd * 1.1f, 1f), jade);

                float da = Smooth(0.728f, 0.736f, d) * (1f - Smooth(0.744f, 0.752f, d));
                col = Blend(col, new Color(1.1f, 0.95f, 0.6f, 1f), da);

                // Cardinal tick marks
                float ang = Mathf.Atan2(c.y - 0.5f, c.x - 0.5f) * Mathf.Rad2Deg;
                // ang becomes the pixel's angle in degrees in 0–360. ang % 90 is the offset past
                // the last cardinal direction, folded to the distance from the nearest one (0–45).
                // Ticks span 2° either side between d 0.76 and 0.84, so being angular they widen
                // outward. E.g. ang = 89 gives at = 1 and weight 0.5 × 0.85 = 0.425.
                if (ang < 0) ang += 360f;
                float at = Mathf.Abs(ang % 90f);
                if (at > 45f) at = 90f - at;
                if (at < 2f && d >= 0.76f && d <= 0.84f)
                {
                    float w = 1f - Smooth(0f, 2f, at);
                    col = Blend(col, new Color(1.3f, 1.1f, 0.7f, 1f), w * 0.85f);
                }
                return col;
            }, tileable: true);
            return Simple("sp_ui_compass_bezel", t);
        }

        /// <summary>Frame of the small top-right buttons: chamfered corners, gold band, corner pins.</summary>
        public static Sprite TopRightButtonFrame()
        {
            const int Sz = 96;
            var t = ProceduralTextures.Make("ui_topright_btn", Sz, Sz, (u, v) =>
            {
                float x = u * Sz, y = v * Sz;
                float r = 16f;
                float d2 = Mathf.Min(x, Sz - x);
                float d3 = Mathf.Min(y, Sz - y);
                // d2 and d3 are the horizontal and vertical distances to the nearest side, and qd,
                // their minimum, is the distance every band is measured on.
                float qd = Mathf.Min(d2, d3);
                // chamfer the corners
                qd = Mathf.Min(qd, (d2 + d3 - r) * 0.7071f);
                // Near each corner, qd is the distance to a 45° line cutting the corner where
                // d2 + d3 = 16, so the bands turn diagonally there; e.g. pixel (8, 12) has
                // plain distance 8 but chamfered distance 4 × 0.7071 ≈ 2.83.
                var col = new Color(0f, 0f, 0f, 0f);
                float rim = 1f - Smooth(0f, 3.5f, qd);
                col = Blend(col, new Color(0f, 0f, 0f, 0.75f), rim);
                float jadeBand = Smooth(2.4f, 3.2f, qd);
                // The fill starts 3.2 px in and covers the interior. jS is brightest at the
                // centre, where t = 1 gives 0.09, and darkest at the corners, where a distance of
                // 0.707 gives t ≈ 0.15 and about 0.048.
                float jS = Mathf.Lerp(0.04f, 0.09f, 1f - Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f * 0.6f);
                col = Blend(col, new Color(jS * 0.9f, jS * 0.85f, jS * 1.15f, 0.98f), jadeBand);
                // The gold band, solid 3.0–5.8 px, is drawn over the fill's outer edge. gS
                // lightens it toward the top and slightly toward the right.
                float gold = Smooth(2.2f, 3.0f, qd) * (1f - Smooth(5.8f, 6.6f, qd));
                float gS = Mathf.Lerp(0.85f, 1.4f, v + (u - 0.5f) * 0.3f);
                col = Blend(col, new Color(1.25f * gS, 1.05f * gS, 0.55f * gS, 1f), gold);
                float dark = Smooth(6.6f, 7.2f, qd) * (1f - Smooth(8.6f, 9.2f, qd));
                col = Blend(col, new Color(0.02f, 0.015f, 0.03f, 1f), dark);
                // After a dark line at 7.2–8.6 px, a pale gold line is solid 9.8–11.2 px; the
                // interior inside it keeps the fill.
                float inner = Smooth(9.2f, 9.8f, qd) * (1f - Smooth(11.2f, 11.8f, qd));
                col = Blend(col, new Color(0.95f, 0.8f, 0.45f, 0.95f), inner);
                // gemstone pins at the four corners
                for (int i = 0; i < 4; i++)
                {
                    // i % 2 chooses the left or right x and i / 2 the bottom or top y, so the four
                    // passes cover every corner; 82 is 96 − 14.
                    float corner = i % 2 == 0 ? 14f : 82f, cy2 = i / 2 == 0 ? 14f : 82f;
                    float dd = Vector2.Distance(new Vector2(x, y), new Vector2(corner, cy2));
                    float pin = 1f - Smooth(2.5f, 4.0f, dd);
                    if (pin > 0f)
                    {
                        // The pin colour runs from dark bronze at its rim to a bright highlight
                        // centred 0.8 px up and to the left of the pin centre.
                        var pc = Color.Lerp(new Color(0.6f, 0.45f, 0.2f), new Color(1.3f, 1.15f, 0.7f),
                            1f - Smooth(0.5f, 2f, Vector2.Distance(new Vector2(x, y), new Vector2(corner - 0.8f, cy2 + 0.8f))));
                        col = Blend(col, pc, pin * 0.95f);
                    }
                }
                return col;
            }, tileable: true);
            // The 24 px border exceeds the deepest band (11.8 px) and the pins, whose centres are
            // 14 px in with a 4 px radius, so only the plain fill stretches.
            return Sliced("sp_ui_topright_btn", t, 24f);
        }

        /// <summary>Round gold-rimmed HUD button.</summary>
        public static Sprite HudRoundButton()
        {
            const int Sz = 128;
            var t = ProceduralTextures.Make("ui_hud_round_btn", Sz, Sz, (u, v) =>
            {
                var c = new Vector2(u, v);
                // d is in pixels; the 128 px texture reaches 64 px at the midpoint of each side.
                float d = Vector2.Distance(c, new Vector2(0.5f, 0.5f)) * Sz;
                // A soft shadow disc, solid to 54 px and gone at 63 px, is painted first so the
                // face and ring sit on it.
                var col = Blend(new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 0.6f), 1f - Smooth(54f, 63f, d));
                float band = 1f - Smooth(51.5f, 52.5f, d);
                // The face fills inside 52 px, and jDark lightens it toward a point high in the
                // upper half (v = 0.78), falling off over 81.2 px.
                float jDark = 1f - Smooth(0f, 81.2f, Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.78f)) * Sz);
                col = Blend(col, new Color(0.045f + 0.09f * jDark, 0.035f + 0.07f * jDark, 0.06f + 0.06f * jDark, 0.97f), band);
                // The gold ring is solid 52.5–56.5 px and lighter toward the top; a faint
                // 0.35-alpha line at 48.6–49.4 px runs just inside it.
                float gold = Smooth(51.5f, 52.5f, d) * (1f - Smooth(56.5f, 57.5f, d));
                float gS = Mathf.Lerp(0.72f, 1.25f, v);
                col = Blend(col, new Color(0.98f * gS, 0.80f * gS, 0.45f * gS, 1f), gold);
                float innerGlow = Smooth(48f, 48.6f, d) * (1f - Smooth(49.4f, 50f, d));
                col = Blend(col, new Color(0.9f, 0.72f, 0.4f, 0.35f), innerGlow);
                return col;
            }, tileable: true);
            return Simple("sp_ui_hud_round_btn", t);
        }

        /// <summary>Dark round node face with a soft highlight.</summary>
        public static Sprite NodeFace()
        {
            const int S = 128;
            var t = ProceduralTextures.Make("ui_nodeface", S, S, (u, v) =>
            {
                // Alpha is 1 inside d = 0.96 and 0 past 1, so the whole disc is the face.
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
                float shade = 1f - Smooth(0.96f, 1f, d);
                // swirl raises the grey from 0.06 to 0.2 toward the off-centre point (0.42, 0.62),
                // up and to the left.
                float swirl = 1f - Smooth(0f, 0.8f, Vector2.Distance(new Vector2(u, v), new Vector2(0.42f, 0.62f)) * 2f);
                float g = Mathf.Lerp(0.060f, 0.20f, swirl);
                return new Color(g, g * 0.9f, g * 1.1f, shade);
            }, tileable: true);
            return Simple("sp_ui_nodeface", t);
        }

        /// <summary>Small diamond pip for value/quality indicators.</summary>
        public static Sprite Diamond()
        {
            const int S = 32;
            var t = ProceduralTextures.Make("ui_diamond", S, S, (u, v) =>
            {
                // dd is Manhattan distance, so alpha forms a diamond solid to 0.42 and gone at
                // 0.5, where it touches the midpoint of each side. The core within 0.2 is 1.5
                // bright, falling to 1 by 0.3.
                float dd = Mathf.Abs(u - 0.5f) + Mathf.Abs(v - 0.5f);
                float a = 1f - Smooth(0.42f, 0.5f, dd);
                float ins = 1f - Smooth(0.2f, 0.3f, dd);
                float g = Mathf.Lerp(1f, 1.5f, ins);
                return new Color(g, g, g, a);
            }, tileable: true);
            return Simple("sp_ui_diamond", t);
        }

        /// <summary>Small coin pip for shop/currency rows.</summary>
        public static Sprite Coin()
        {
            const int S = 64;
            var t = ProceduralTextures.Make("ui_coin", S, S, (u, v) =>
            {
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
                float a = 1f - Smooth(0.94f, 1f, d);
                float rim = Smooth(0.72f, 0.78f, d) * (1f - Smooth(0.90f, 0.94f, d));
                // The disc alpha fades between d 0.94 and 1, and the face is shaded brighter
                // toward (0.38, 0.64), up and to the left.
                float shade = Mathf.Lerp(0.75f, 1.15f, 1f - Smooth(0f, 1f, Vector2.Distance(new Vector2(u, v), new Vector2(0.38f, 0.64f)) * 2f));
                // The rim band (0.72–0.94) lies where the disc is already opaque. At the
                // transparent corners, both alphas and weights are zero, so Blend takes its
                // zero-alpha branch and returns transparent black.
                var col = Blend(new Color(0.95f * shade, 0.75f * shade, 0.3f * shade, a), new Color(0.5f, 0.35f, 0.1f, 1f), rim);
                // The emboss is a Manhattan diamond at the centre, solid to 0.16 and gone at 0.24,
                // blended at 0.9 strength.
                float emboss = 1f - Smooth(0.16f, 0.24f, Mathf.Abs(u - 0.5f) + Mathf.Abs(v - 0.5f));
                return Blend(col, new Color(1f, 0.92f, 0.6f, 1f), emboss * 0.9f);
            }, tileable: true);
            return Simple("sp_ui_coin", t);
        }

        /// <summary>Soft radial dark vignette for screen edges / panel corners.</summary>
        public static Sprite Vignette()
        {
            const int S = 128;
            var t = ProceduralTextures.Make("ui_vignette", S, S, (u, v) =>
            {
                // The centre is raised to v = 0.55, so the bottom edge (d = 1.1) darkens more than
                // the top (d = 0.9). Alpha is 0 within 0.45 and full at 1.25; a side midpoint at d
                // = 1 gets about 0.77, and the corners are fully dark.
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.55f)) * 2f;
                float a = Smooth(0.45f, 1.25f, d);
                return new Color(0f, 0f, 0f, a);
            }, tileable: true);
            return Simple("sp_ui_vignette", t);
        }

        /// <summary>Pill tag (soft rounded rect) for small badges.</summary>
        public static Sprite Pill()
        {
            const int S = 48;
            var t = ProceduralTextures.Make("ui_pill", S, S, (u, v) =>
            {
                float px = u * S, py = v * S;
                // Clamping the pixel into the square 18–30 and measuring the distance to that
                // clamped point gives a rounded square. Its flat sides sit 1.5 px in from the
                // texture edge and its corners have about a 17 px radius.
                float cx = Mathf.Clamp(px, 18f, 30f), cy = Mathf.Clamp(py, 18f, 30f);
                float dd = Vector2.Distance(new Vector2(px, py), new Vector2(cx, cy));
                float a = 1f - Smooth(16.5f, 18.3f, dd);
                return new Color(1f, 1f, 1f, a);
            }, tileable: true);
            // The 20 px border holds each whole corner curve, so only the 8 px middle stretches.
            return Sliced("sp_ui_pill", t, 20f);
        }

        /// <summary>Edge glow: transparent center, opaque toward the edges.</summary>
        public static Sprite EdgeGlow()
        {
            const int S = 128;
            var t = ProceduralTextures.Make("ui_edgeglow", S, S, (u, v) =>
            {
                float dx = Mathf.Abs(u - 0.5f) * 2f, dy = Mathf.Abs(v - 0.5f) * 2f;
                // The elliptical distance weights y (0.9) above x (0.6), so the glow is stronger
                // at the top and bottom than at the sides: the right midpoint (d ≈ 0.77) gets
                // about 0.24 alpha, and the top midpoint (d ≈ 0.95) about 0.60.
                float d = Mathf.Sqrt(dx * dx * 0.6f + dy * dy * 0.9f);
                float a = Smooth(0.55f, 1.25f, d);
                return new Color(1f, 1f, 1f, a);
            }, tileable: true);
            return Simple("sp_ui_edgeglow", t);
        }

        /// <summary>Link/connector for node graph: thin glowing line that tapers.</summary>
        public static Sprite Connector()
        {
            const int S = 64;
            var t = ProceduralTextures.Make("ui_connector", S, 12, (u, v) =>
            {
                float cy = Mathf.Abs(v - 0.5f) * 2f; // 0 in middle, 1 near edges
                // The core is solid within a quarter of the half-height and gone by 0.6; a
                // 0.35-alpha halo reaches out to the edges, and Max keeps the stronger of the two.
                float a = 1f - Smooth(0.25f, 0.6f, cy);
                float soft = (1f - Smooth(0.3f, 1f, cy)) * 0.35f;
                float edge = Mathf.Abs(u - 0.5f) * 2f;
                // Both ends fade over the outer 15% of each half, so alpha there falls to 0 at the
                // texture's left and right edges.
                float fade = 1f - Smooth(0.85f, 1f, edge);
                return new Color(1f, 1f, 1f, Mathf.Max(a, soft) * fade);
            }, tileable: true);
            return Simple("sp_ui_connector", t);
        }

        /// <summary>Vertical column-fill for the level tower: bright at top, dim at bottom.</summary>
        public static Sprite ColumnFill()
        {
            const int S = 64;
            var t = ProceduralTextures.Make("ui_column", S, S, (u, v) =>
            {
                // u is horizontal (left->right), v vertical (bottom->top)
                float px = u * S, py = v * S;
                // The same rounded-rect method as Pill: alpha is solid to 11 px from the inner
                // square 12..52 and gone at 12.2, capped at 0.9, while brightness rises from 0.85
                // at the bottom to 1.2 at the top.
                float cx = Mathf.Clamp(px, 12f, S - 12f), cy = Mathf.Clamp(py, 12f, S - 12f);
                float dd = Vector2.Distance(new Vector2(px, py), new Vector2(cx, cy));
                float a = 1f - Smooth(11f, 12.2f, dd);
                float brightness = Mathf.Lerp(0.85f, 1.2f, v);
                return new Color(brightness, brightness, brightness, a * 0.9f);
            }, tileable: true);
            // The 16 px border holds the 12 px corner curves, so stretching keeps them round.
            return Sliced("sp_ui_column", t, 16f);
        }

        /// <summary>Bottom-up fade band: bright at bottom fading to transparent at top.</summary>
        public static Sprite FadeBottom()
        {
            // Only v matters, so a 4 px width is enough; the smoothstep gives half alpha at
            // mid-height.
            const int W = 4, H = 64;
            var t = ProceduralTextures.Make("ui_fadebottom", W, H, (u, v) =>
            {
                float a = 1f - Smooth(0f, 1f, v); // 1 at bottom (v=0), 0 at top (v=1)
                return new Color(1f, 1f, 1f, a);
            }, tileable: true);
            return Simple("sp_ui_fadebottom", t);
        }

        /// <summary>Horizontal soft gradient sweep used for the toast band glow.</summary>
        public static Sprite Sweep()
        {
            const int W = 128, H = 16;
            var t = ProceduralTextures.Make("ui_sweep", W, H, (u, v) =>
            {
                float dx = Mathf.Abs(u - 0.5f) * 2f;
                float dy = Mathf.Abs(v - 0.5f) * 2f;
                // The product of two fades is solid only near the centre: horizontal from 0.2 to 1
                // of each half, vertical from 0.3 to 1. E.g. u = 0.5, v = 0.75 gives dy = 0.5 and
                // about 0.80 alpha.
                float a = (1f - Smooth(0.2f, 1f, dx)) * (1f - Smooth(0.3f, 1f, dy));
                return new Color(1f, 1f, 1f, a);
            }, tileable: true);
            return Simple("sp_ui_sweep", t);
        }

        public static Sprite OrbBezel()
        {
            const int S = 256;
            var t = ProceduralTextures.Make("ui_orb_bezel", S, S, (u, v) =>
            {
                var c = new Vector2(u, v);
                var ctr = new Vector2(0.5f, 0.5f);
                float d = Vector2.Distance(c, ctr) * 2f;
                var col = new Color(0f, 0f, 0f, 0f);

                // The same construction as CombatMainRing at 256 px. The shadow rim is solid
                // 0.86–0.96.
                float rim = Smooth(0.80f, 0.86f, d) * (1f - Smooth(0.96f, 1f, d));
                col = Blend(col, new Color(0f, 0f, 0f, 0.75f), rim);

                float pin = 0f;
                float glow = 0f;
                for (int i = 0; i < 4; i++)
                {
                    float ang = i * Mathf.PI * 0.5f;
                    // The spikes are wider and shorter than the combat ring's: tip 0.49 out, base
                    // corners 0.16 rad either side at 0.35, and a midline glow 0.02 uv wide.
                    var tip = ctr + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.49f;
                    var br = ctr + new Vector2(Mathf.Cos(ang - 0.16f), Mathf.Sin(ang - 0.16f)) * 0.35f;
                    var bl = ctr + new Vector2(Mathf.Cos(ang + 0.16f), Mathf.Sin(ang + 0.16f)) * 0.35f;
                    float d1 = (tip.x - br.x) * (c.y - br.y) - (tip.y - br.y) * (c.x - br.x);
                    float d2 = (bl.x - tip.x) * (c.y - tip.y) - (bl.y - tip.y) * (c.x - tip.x);
                    float d3 = (br.x - bl.x) * (c.y - bl.y) - (br.y - bl.y) * (c.x - bl.x);
                    bool inside = d1 >= 0 && d2 >= 0 && d3 >= 0;
                    if (inside)
                    {
                        pin = 1f;
                        var n = (tip - ctr).normalized;
                        float along = Vector2.Dot(c - ctr, new Vector2(-n.y, n.x));
                        if (Mathf.Abs(along) < 0.02f) glow = 1f - Mathf.Abs(along) / 0.02f;
                    }
                }

                col = Blend(col, new Color(1.25f, 1.05f, 0.65f, 1f), pin);
                col = Blend(col, new Color(1.55f, 1.45f, 1.05f, 1f), glow * 0.85f);

                // gems
                float gem = 0f;
                for (int i = 0; i < 4; i++)
                {
                    float ang = (i * 0.5f + 0.25f) * Mathf.PI;
                    var gp = ctr + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.42f;
                    float dd = Vector2.Distance(c, gp);
                    // The gems are round here, 0.42 out on the diagonals, solid within 0.012 and
                    // gone at 0.038; the if skips pixels they cannot reach.
                    if (dd < 0.038f) gem = Mathf.Max(gem, 1f - Smooth(0.012f, 0.038f, dd));
                }
                col = Blend(col, new Color(1.4f, 1.25f, 0.75f, 1f), gem);

                // gold outer bezel
                float gold = Smooth(0.810f, 0.825f, d) * (1f - Smooth(0.875f, 0.890f, d));
                // gSt, lighter toward the top-left, is also used by the face band, so both gold
                // bands share the same lighting direction.
                float gSt = Mathf.Lerp(0.85f, 1.35f, (c.y - c.x + 1f) * 0.5f);
                col = Blend(col, new Color(1.25f * gSt, 1.05f * gSt, 0.65f * gSt, 1f), gold);

                // face band
                float fa = Smooth(0.720f, 0.735f, d) * (1f - Smooth(0.815f, 0.830f, d));
                // The face band is solid 0.735–0.815 and brightens outward from 0.65 to 1.3.
                float sh = Mathf.Lerp(0.65f, 1.3f, Smooth(0.720f, 0.820f, d));
                col = Blend(col, new Color(0.95f * sh * gSt, 0.78f * sh * gSt, 0.45f * sh * gSt, 1f), fa);

                // dark mid band
                float da = Smooth(0.680f, 0.690f, d) * (1f - Smooth(0.725f, 0.735f, d));
                // The dark band (0.69–0.725) and the gold lip (0.665–0.685) close the inner edge;
                // nothing paints below d ≈ 0.655, so the centre stays transparent.
                col = Blend(col, new Color(0.04f, 0.030f, 0.020f, 1f), da);

                // gold inner lip
                float ga = Smooth(0.655f, 0.665f, d) * (1f - Smooth(0.685f, 0.695f, d));
                col = Blend(col, new Color(1.35f, 1.20f, 0.8f, 1f), ga);

                return col;
            }, tileable: true);
            return Simple("sp_ui_orb_bezel", t);
        }

        public static Sprite OrbGlassOverlay()
        {
            const int S = 256;
            var t = ProceduralTextures.Make("ui_orb_glass", S, S, (u, v) =>
            {
                var c = new Vector2(u, v);
                var ctr = new Vector2(0.5f, 0.5f);
                float d = Vector2.Distance(c, ctr) * 2f;
                // Pixels outside the circle return transparent immediately.
                if (d > 1f) return new Color(0f, 0f, 0f, 0f);

                float rim = Smooth(0.55f, 0.98f, d);
                // The rim shadow grows from 0 at d 0.55 to 0.55 alpha at the edge, leaving the
                // middle clear for what lies beneath.
                var col = new Color(0f, 0f, 0f, rim * 0.55f);

                // white crescent top-left
                float crescent = Vector2.Distance(c, new Vector2(0.44f, 0.64f)) * 2f;
                // A soft spot around (0.44, 0.64), full within 0.12 and gone by 0.48 in the
                // doubled distance.
                float cp = 1f - Smooth(0.12f, 0.48f, crescent);
                // upper rim gloss
                float rp = Smooth(0.62f, 0.88f, d) * Smooth(0.52f, 0.85f, v);
                // rp lights the upper outer ring. The stronger of the spot (× 0.45) and the ring
                // (× 0.55) sets the gloss, so where they overlap they do not add.
                float gloss = Mathf.Max(cp * 0.45f, rp * 0.55f);
                col = Blend(col, new Color(1f, 1f, 1f, 0.75f), gloss);

                // hot dot
                var dot = new Vector2(0.38f, 0.70f);
                // dotD is in plain uv, not doubled: full within 0.01, gone at 0.06, and brighter
                // than white.
                float dotD = Vector2.Distance(c, dot);
                float dp = 1f - Smooth(0.010f, 0.06f, dotD);
                col = Blend(col, new Color(1.4f, 1.4f, 1.4f, 1f), dp * 0.65f);

                // bottom reflection streak
                float lower = Smooth(0.65f, 0.92f, d) * (1f - Smooth(0.15f, 0.48f, v));
                // A faint blue-white streak on the outer ring below v ≈ 0.48.
                col = Blend(col, new Color(0.85f, 0.95f, 1f, 1f), lower * 0.28f);
                // This last multiply fades alpha over the final 3% of the radius, giving the disc
                // a soft edge.
                col.a *= 1f - Smooth(0.97f, 1f, d);
                return col;
            }, tileable: true);
            return Simple("sp_ui_orb_glass", t);
        }

        public static Sprite OrbLiquidCore()
        {
            const int S = 256;
            var t = ProceduralTextures.Make("ui_orb_liquid", S, S, (u, v) =>
            {
                var c = new Vector2(u, v);
                var ctr = new Vector2(0.5f, 0.5f);
                float d = Vector2.Distance(c, ctr) * 2f;
                if (d > 1f) return new Color(0f, 0f, 0f, 0f);
                // The grey runs from 1.3 at the centre to 0.6 at d 0.92, while alpha fades only at
                // the very edge; being neutral grey, the tint supplies the liquid's colour.
                float fade = 1f - Smooth(0f, 0.92f, d);
                float a = 1f - Smooth(0.97f, 1f, d);
                float gray = Mathf.Lerp(0.6f, 1.3f, fade);
                return new Color(gray, gray, gray, a);
            }, tileable: true);
            return Simple("sp_ui_orb_liquid", t);
        }

        public static Sprite LevelBadgeCrest()
        {
            const int S = 200;
            var t = ProceduralTextures.Make("ui_level_crest", S, S, (u, v) =>
            {
                var c = new Vector2(u, v);
                var ctr = new Vector2(0.5f, 0.5f);
                float dx = Mathf.Abs(c.x - 0.5f) * 2f;
                float dy = Mathf.Abs(c.y - 0.5f) * 2f;
                float diamond = dx + dy;
                float square = Mathf.Max(dx, dy);
                // shape mixes a scaled Manhattan distance (a diamond) with the Chebyshev distance
                // (a square): 0.468 × (dx + dy) + 0.35 × max(dx, dy). On an axis, dx = 1 gives
                // 0.818; on a diagonal, dx = dy = a gives 1.286a. So the outline is a diamond with
                // blunted tips, and every band is measured on shape.
                float shape = Mathf.Lerp(diamond * 0.72f, square, 0.35f);
                var col = new Color(0f, 0f, 0f, 0f);

                float rim = Smooth(0.85f, 0.92f, shape) * (1f - Smooth(0.98f, 1.05f, shape));
                col = Blend(col, new Color(0f, 0f, 0f, 0.75f), rim);

                // cardinal pins
                float pin = 0f;
                // The pins sit 0.48 out on the axes, where shape ≈ 0.785. The gold and dark bands
                // blended after them cover the parts that fall inside their ranges.
                for (int i = 0; i < 4; i++)
                {
                    float ang = i * Mathf.PI * 0.5f;
                    var gp = ctr + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.48f;
                    float dd = Vector2.Distance(c, gp);
                    if (dd < 0.05f) pin = Mathf.Max(pin, 1f - Smooth(0.015f, 0.05f, dd));
                }
                col = Blend(col, new Color(1.35f, 1.15f, 0.75f, 1f), pin);

                float gold = Smooth(0.820f, 0.840f, shape) * (1f - Smooth(0.910f, 0.930f, shape));
                float gSt = Mathf.Lerp(0.85f, 1.35f, (c.y - c.x + 1f) * 0.5f);
                col = Blend(col, new Color(1.25f * gSt, 1.05f * gSt, 0.65f * gSt, 1f), gold);

                float ga = Smooth(0.770f, 0.785f, shape) * (1f - Smooth(0.825f, 0.840f, shape));
                col = Blend(col, new Color(0.05f, 0.035f, 0.020f, 1f), ga);

                float ga2 = Smooth(0.710f, 0.725f, shape) * (1f - Smooth(0.775f, 0.790f, shape));
                col = Blend(col, new Color(1.3f, 1.12f, 0.70f, 1f), ga2);

                // Inside shape 0.71, a hard-edged fill is blended at full weight with alpha 0.98,
                // lighter toward the top. It meets the gold band ga2, which fades in from 0.71.
                if (shape <= 0.71f)
                {
                    float jDark = Mathf.Lerp(0.06f, 0.15f, v);
                    col = Blend(col, new Color(jDark, jDark * 0.92f, jDark * 1.1f, 0.98f), 1f);
                }
                return col;
            }, tileable: true);
            return Simple("sp_ui_level_crest", t);
        }

        public static Sprite HudPedestal()
        {
            const int S = 128;
            var t = ProceduralTextures.Make("ui_hud_pedestal", S, S, (u, v) =>
            {
                float x = u * S, y = v * S;
                // edge is the pixel distance to the nearest side. The 24 px border exceeds the
                // deepest band (8.6 px), so only the plain fill stretches.
                float edge = Mathf.Min(Mathf.Min(x, S - x), Mathf.Min(y, S - y));
                var col = new Color(0f, 0f, 0f, 0f);

                float dark = 1f - Smooth(0f, 3.5f, edge);
                col = Blend(col, new Color(0f, 0f, 0f, 0.70f), dark);

                // The fill begins 3–4 px in and covers the whole interior, lighter toward the top.
                // The gold band (3.2–5.2 px) is drawn over its outer edge, followed by a dark line
                // at 6.6–8.0 px.
                float jade = Smooth(3.0f, 4.0f, edge);
                float jStr = Mathf.Lerp(0.05f, 0.13f, v);
                var jadeCol = new Color(jStr, jStr * 0.92f, jStr * 1.12f, 0.96f);
                col = Blend(col, jadeCol, jade);

                float gold = Smooth(2.4f, 3.2f, edge) * (1f - Smooth(5.2f, 6.0f, edge));
                float gS = Mathf.Lerp(0.85f, 1.35f, v);
                col = Blend(col, new Color(1.15f * gS, 0.98f * gS, 0.62f * gS, 1f), gold);

                float inner = Smooth(6.0f, 6.6f, edge) * (1f - Smooth(8.0f, 8.6f, edge));
                col = Blend(col, new Color(0.02f, 0.015f, 0.025f, 1f), inner);

                float area = 1f - Smooth(2.5f, 4.5f, S - y);
                // area is the top 2.5–4.5 px. Masking it by the horizontal distance 4–6 px keeps
                // the highlight off the side corners, at 0.55 strength.
                col = Blend(col, new Color(1.3f, 1.1f, 0.7f, 1f), area * Smooth(4f, 6f, Mathf.Min(x, S - x)) * 0.55f);
                return col;
            }, tileable: true);
            return Sliced("sp_ui_hud_pedestal", t, 24f);
        }

        public static Sprite XpBarChannel()
        {
            const int S = 64;
            var t = ProceduralTextures.Make("ui_xp_channel", S, S, (u, v) =>
            {
                float x = u * S, y = v * S;
                float edge = Mathf.Min(Mathf.Min(x, S - x), Mathf.Min(y, S - y));
                var col = new Color(0f, 0f, 0f, 0f);

                float dark = 1f - Smooth(0f, 2f, edge);
                col = Blend(col, new Color(0f, 0f, 0f, 0.65f), dark);

                // The dark outer 2 px are covered from 2.6 px inward by a fill that lightens
                // toward the top, and the gold line solid 1.8–2.8 px is drawn over the join; the
                // 12 px border keeps all of it unstretched.
                float jade = Smooth(1.8f, 2.6f, edge);
                float jStr = Mathf.Lerp(0.02f, 0.06f, v);
                var jadeCol = new Color(jStr, jStr * 0.95f, jStr * 1.10f, 0.98f);
                col = Blend(col, jadeCol, jade);

                float gold = Smooth(1.2f, 1.8f, edge) * (1f - Smooth(2.8f, 3.4f, edge));
                col = Blend(col, new Color(1.15f, 0.95f, 0.55f, 1f), gold);
                return col;
            }, tileable: true);
            return Sliced("sp_ui_xp_channel", t, 12f);
        }

        /// <summary>
        /// Composites over onto under with w as coverage. The effective weight is w × over.a, and
        /// the resulting alpha is that weight plus under's alpha times what remains. The colour is
        /// the alpha-weighted mix divided by that alpha. E.g. transparent under, opaque over, w =
        /// 0.5 gives alpha 0.5 and exactly over's colour; opaque black under white at w = 0.25
        /// gives alpha 1 and 0.25 grey.
        /// </summary>
        static Color Blend(Color under, Color over, float w)
        {
            w = Mathf.Clamp01(w) * over.a;
            float a = w + under.a * (1 - w);
            // When both inputs contribute no alpha, a is 0; returning transparent black here
            // avoids dividing by zero.
            if (a <= 0f) return new Color(0, 0, 0, 0);
            // Multiplying whole Colors also scales their alpha, but c.a is then overwritten with
            // a.
            var c = (over * w + under * under.a * (1 - w)) / a;
            c.a = a;
            return c;
        }
    }
}
