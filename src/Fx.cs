/*
 * Small per-object effect behaviours, plus a generator of soft white alpha textures and sprites.
 * Each behaviour acts alone on its own object every frame, using Time.deltaTime timers to destroy
 * the object, stop a particle system, or fade or flicker a Light on the same object.
 * ProceduralTextures builds every texture through Make, which samples a colour function at pixel
 * centres and stores the result under a string key in a static cache. The sprite helpers wrap
 * those textures through MakeSprite, which keeps its own key cache, so repeated calls with the
 * same key return the same instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    public class AutoDestroy : MonoBehaviour
    {
        public float life = 1f;
        void Update()
        {
            // A life of zero or less destroys the object on its first Update.
            life -= Time.deltaTime;
            if (life <= 0) Destroy(gameObject);
        }
    }

    public class Billboard : MonoBehaviour
    {
        void LateUpdate()
        {
            var cam = Camera.main;
            // Runs in LateUpdate so it copies the camera's final rotation for the frame; with no
            // main camera the rotation is left as it was.
            if (cam != null) transform.rotation = cam.transform.rotation;
        }
    }

    public class FollowTransform : MonoBehaviour
    {
        public Transform target;
        public Vector3 offset;
        /// <summary>
        /// Any value of zero or less means follow forever; a positive value is seconds until the
        /// effect winds down.
        /// </summary>
        public float stopAfter = -1f;
        float t;
        void LateUpdate()
        {
            if (target != null) transform.position = target.position + offset;
            if (stopAfter > 0)
            {
                t += Time.deltaTime;
                if (t > stopAfter)
                {
                    // Emission stops but live particles remain. Disabling the component means
                    // Destroy is scheduled only once, and the 2-second delay lets those particles
                    // finish.
                    var ps = GetComponent<ParticleSystem>();
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    enabled = false;
                    Destroy(gameObject, 2f);
                }
            }
        }
    }

    public class LerpMover : MonoBehaviour
    {
        public Vector3 from, to;
        public float duration = 0.5f;
        public bool destroyAtEnd = true;
        float t;
        void Update()
        {
            t += Time.deltaTime;
            // Max keeps a zero duration from dividing by zero. Squaring k means that halfway
            // through the time the object has covered a quarter of the distance, and the clamp
            // holds it at to if it is not destroyed.
            float k = Mathf.Clamp01(t / Mathf.Max(0.01f, duration));
            k = k * k; // ease-in (accelerate)
            transform.position = Vector3.LerpUnclamped(from, to, k);
            if (t >= duration && destroyAtEnd) Destroy(gameObject);
        }
    }

    public class LightFade : MonoBehaviour
    {
        public float duration = 0.4f;
        Light l;
        float start;
        float t;
        void Awake()
        {
            l = GetComponent<Light>();
            // The starting intensity is captured once; Update lerps from it to 0 over duration and
            // then holds at 0 without removing the component.
            if (l != null) start = l.intensity;
        }
        void Update()
        {
            t += Time.deltaTime;
            if (l != null) l.intensity = Mathf.Lerp(start, 0f, Mathf.Clamp01(t / duration));
        }
    }

    public class LightFlicker : MonoBehaviour
    {
        public float baseIntensity = 2f;
        public float amplitude = 0.5f;
        public float speed = 7f;
        Light l;
        float seed;
        void Awake()
        {
            // A random Perlin row per instance, so several flickering lights do not pulse in step.
            l = GetComponent<Light>(); seed = Random.value * 100f;
            // The Light's own intensity replaces the field value whenever a Light is present.
            if (l != null) baseIntensity = l.intensity;
        }
        void Update()
        {
            if (l == null) return;
            // PerlinNoise is roughly 0 to 1, so n is about ±0.5 and the swing is about ±amplitude.
            // With a base of 2 and an amplitude of 0.5, intensity wanders between about 1.5 and
            // 2.5.
            float n = Mathf.PerlinNoise(seed, Time.time * speed) - 0.5f;
            l.intensity = baseIntensity + n * 2f * amplitude;
        }
    }

    /// <summary>Soft procedural textures & sprites for polished FX (no external assets).</summary>
    public static class ProceduralTextures
    {
        static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// The key alone decides reuse: a later call with the same key returns the first texture
        /// whatever w, h, f or clamp are passed. The ex != null test uses Unity's null check, so a
        /// destroyed texture is rebuilt.
        /// </summary>
        public static Texture2D Make(string key, int w, int h, System.Func<float, float, Color> f,
            bool clamp = true, bool tileable = false)
        {
            if (texCache.TryGetValue(key, out var ex) && ex != null) return ex;
            // RGBA32 with mipmaps and sRGB sampling; Apply(true, false) builds the mip chain and
            // keeps the pixels readable.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
            t.name = key;
            t.wrapMode = clamp && !tileable ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // Samples at pixel centres, so for w = 4 the u values are 0.125, 0.375, 0.625 and
                // 0.875, never exactly 0 or 1.
                float v = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    px[y * w + x] = f(u, v);
                }
            }
            t.SetPixels(px);
            t.Apply(true, false);
            // Cached for the whole session in a STATIC dictionary that outlives scene loads,
            // so the texture is marked as not belonging to any scene and is never unloaded.
            t.hideFlags = HideFlags.DontSave;
            texCache[key] = t;
            return t;
        }

        /// <summary>
        /// Hermite smoothstep: 0 at or below edge0, 1 at or above edge1, with an S-curve in
        /// between.
        /// </summary>
        static float Smooth(float edge0, float edge1, float x)
        {
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3 - 2 * t);
        }
        /// <summary>
        /// Distance from the centre scaled so the edge midpoints are 1 and the corners about 1.41.
        /// </summary>
        static float Radial(float u, float v) =>
            Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;

        /// <summary>Soft glow circle.</summary>
        public static Texture2D SoftCircle(int size = 128, float power = 1.8f)
        {
            return Make("softcircle" + size + "_" + power, size, size, (u, v) =>
            {
                float d = Radial(u, v);
                float a = Mathf.Clamp01(1f - d);
                // The power sharpens the falloff: at d = 0.5 with power 1.8, alpha is 0.5^1.8 ≈
                // 0.29.
                a = Mathf.Pow(a, power);
                return new Color(1, 1, 1, a);
            });
        }

        /// <summary>Solid disc with soft edge.</summary>
        public static Texture2D HardCircle(int size = 128, float soft = 0.03f)
        {
            return Make("hardcircle" + size + "_" + soft, size, size, (u, v) =>
            {
                float d = Radial(u, v);
                // Fully opaque out to d = 1 - soft and transparent from d = 1, giving a band 0.03
                // wide by default.
                float a = 1f - Smooth(1f - soft, 1f, d);
                return new Color(1, 1, 1, a);
            });
        }

        /// <summary>Soft ring (donut) — for targeting rings, ground rings.</summary>
        public static Texture2D Ring(int size = 128, float inner = 0.7f, float outer = 0.95f,
            float soft = 0.06f)
        {
            return Make("ring" + size + "_" + inner + "_" + outer + "_" + soft, size, size, (u, v) =>
            {
                float d = Radial(u, v);
                // Rises across inner ± soft and falls across outer ± soft. With the defaults 0.7,
                // 0.95 and 0.06, alpha is full from 0.76 to 0.89.
                float a = Smooth(inner - soft, inner + soft, d)
                        * (1f - Smooth(outer - soft, outer + soft, d));
                return new Color(1, 1, 1, a);
            });
        }

        /// <summary>Crescent moon (two overlapping circles).</summary>
        public static Texture2D Crescent(int size = 128)
        {
            return Make("crescent" + size, size, size, (u, v) =>
            {
                var p = new Vector2(u, v);
                float big = Vector2.Distance(p, new Vector2(0.5f, 0.5f)) * 2f;
                float sm = Vector2.Distance(p, new Vector2(0.72f, 0.5f)) * 2f;
                // The disc that is kept minus a disc centred at u = 0.72; alpha climbs from 0 to 1
                // as sm goes from 0.72 to 0.86, cutting the bite.
                float outer = 1f - Smooth(0.9f, 1f, big);
                float inner = Smooth(0.72f, 0.86f, sm);
                float c = outer * inner;
                // Tapers the horns toward the top and bottom, reaching zero where |v - 0.5|
                // exceeds about 0.45.
                float mask = Mathf.Clamp01(1f - Mathf.Abs(v - 0.5f) * 2.2f);
                return new Color(1, 1, 1, c * mask);
            });
        }

        /// <summary>Spark / flare streak.</summary>
        public static Texture2D Spark(int w = 64, int h = 16)
        {
            return Make("spark", w, h, (u, v) =>
            {
                float ax = Mathf.Abs(u - 0.5f) * 2f;
                float by = Mathf.Abs(v - 0.5f) * 2f;
                // Linear falloff along u, and a steeper one across v, so the streak vanishes at by
                // ≈ 0.83 before the top and bottom edges.
                float line = Mathf.Clamp01(1f - ax) * Mathf.Clamp01(1f - by * 1.2f);
                float core = Mathf.Pow(line, 1.5f);
                return new Color(1, 1, 1, core);
            });
        }

        /// <summary>Vertical beam column (for level-up / loot beams).</summary>
        public static Texture2D Beam(int w = 16, int h = 128)
        {
            return Make("beam", w, h, (u, v) =>
            {
                float ax = Mathf.Abs(u - 0.5f) * 2f;
                float central = Mathf.Clamp01(1f - ax);
                // A squared horizontal falloff, fading upward as (1 - v)^1.4, with a ramp over the
                // bottom eighth (v < 0.125) so the base is not a hard edge.
                float fade = Mathf.Pow(central, 2f) * Mathf.Pow(1f - v, 1.4f) * Mathf.Clamp01(v * 8f);
                return new Color(1, 1, 1, fade);
            });
        }

        /// <summary>Soft cloud puff sprite.</summary>
        public static Texture2D Smoke(int size = 128)
        {
            return Make("smoke" + size, size, size, (u, v) =>
            {
                float d = Radial(u, v);
                float soft = 1f - Mathf.Clamp01(d);
                // cheap noise blobs
                float n = Mathf.PerlinNoise(u * 6f + 3.1f, v * 6f + 7.7f) * 0.6f
                        + Mathf.PerlinNoise(u * 13f, v * 13f) * 0.4f;
                float a = Mathf.Clamp01(soft) * n;
                // The final alpha never exceeds 0.9.
                return new Color(1, 1, 1, Mathf.Pow(a, 1.2f) * 0.9f);
            });
        }

        public static Texture2D White() => Make("white", 4, 4, (u, v) => Color.white);

        /// <summary>Build a sprite from a texture (cached).</summary>
        static Sprite MakeSprite(string key, Texture2D tex, Vector4 border, float ppu = 100f)
        {
            // Sprites use a separate key space from textures. The pivot is centred, and FullRect
            // mesh type is what lets the border act as 9-slice.
            if (spriteCache.TryGetValue(key, out var ex) && ex != null) return ex;
            var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect, border);
            s.name = key;
            s.hideFlags = HideFlags.DontSave;
            spriteCache[key] = s;
            return s;
        }

        /// <summary>Crisp solid circle sprite (skill icons etc.).</summary>
        public static Sprite CircleSprite(int size = 128) =>
            MakeSprite("sp_circle" + size, HardCircle(size, 0.03f), Vector4.zero);

        /// <summary>Soft glowing circle sprite.</summary>
        public static Sprite SoftCircleSprite(int size = 128) =>
            MakeSprite("sp_soft" + size, SoftCircle(size, 1.4f), Vector4.zero);

        /// <summary>Soft ring sprite (cast ring etc.).</summary>
        public static Sprite RingSprite(float inner = 0.86f, float outer = 0.98f) =>
            MakeSprite("sp_ring" + inner + "_" + outer, Ring(128, inner, outer, 0.02f), Vector4.zero);

        public static Sprite WhiteSprite() => MakeSprite("sp_white", White(), Vector4.zero);

        /// <summary>
        /// Rounded-rectangle panel sprite — the core UI element. Radius in pixels of the
        /// full texture; border = 9-slice border so it scales cleanly.
        /// </summary>
        public static Sprite RoundedRectSprite(int radius = 16, float borderWidth = 0f)
        {
            // Radius 16 gives a 48 px texture with a 16 px straight run between the corners.
            int size = radius * 2 + 16;
            string key = "sp_rr" + radius + "_" + borderWidth;
            var tex = Make(key, size, size, (u, v) =>
            {
                float px = u * size, py = v * size;
                // distance to rounded-rect border
                float cx = Mathf.Clamp(px, radius, size - radius);
                float cy = Mathf.Clamp(py, radius, size - radius);
                float d = Vector2.Distance(new Vector2(px, py), new Vector2(cx, cy));
                float alpha = 1f - Smooth(radius - 1.2f, radius + 0.2f, d);
                // optional inner border ring for panels
                float inner = borderWidth > 0
                    ? Smooth(radius - borderWidth - 1f, radius - borderWidth + 0.5f, d) : 0f;
                // With a border, the body is grey 0.85 and brightens to 1 within borderWidth of
                // the edge; with none, the sprite is pure white.
                float c = borderWidth > 0 ? Mathf.Lerp(0.85f, 1f, inner) : 1f;
                return new Color(c, c, c, alpha);
            });
            // A 9-slice border of radius + 2 on every side keeps the whole curve out of the
            // stretched middle.
            return MakeSprite(key, tex,
                new Vector4(radius + 2, radius + 2, radius + 2, radius + 2), 100f);
        }

        /// <summary>Tight soft glow sprite for buff icon backgrounds.</summary>
        public static Sprite GlowSprite() => MakeSprite("sp_glow", SoftCircle(128, 2.6f), Vector4.zero);
    }
}
