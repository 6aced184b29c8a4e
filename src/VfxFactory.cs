/*
 * Spawns one-shot and attached visual effects through a static API that game code calls with
 * positions, colors and style strings. One-shot effects go through the shared runtime from
 * VfxRuntime.Get(). Each such method returns silently when that is null; otherwise it spawns
 * animated quads through the Ground and Flash helpers, emits particles into the runtime's systems,
 * adds flash lights or registers timed jobs. Attached effects instead build child GameObjects with
 * their own quads, particle systems, trails and lights under a given transform. Every material
 * comes from four lazily built base materials, cloned per texture through the Textured cache, with
 * textures taken from Library when it has them and generated otherwise.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MMO
{
    // Builds runtime VFX for melee, hits, casting, areas, pickups, auras and level-ups.
    public static class VfxFactory
    {
        /// <summary>
        /// Shader property IDs are resolved once so that Textured, Quad and
        /// ConfigureParticleMaterial can set the base color and base map without a string lookup on
        /// each call.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");

        // Packaged VFX materials and textures.
        // If the library or one of its entries is missing, a procedural fallback is used.
        public static VfxLibrary Library;

        // Cache of textured material clones per (base material, texture).
        private static readonly System.Collections.Generic.Dictionary<(Material, Texture), Material> texturedCache
            = new System.Collections.Generic.Dictionary<(Material, Texture), Material>();

        /// <summary>
        /// These four slots are filled on first read by the matching property below. Once set,
        /// later changes to Library do not replace them. Unity's null check also treats a destroyed
        /// material as null, so a destroyed one is rebuilt on the next read.
        /// </summary>
        private static Material additiveMat;
        private static Material alphaMat;
        private static Material smokeMat;
        private static Material trailMat;

        /// <summary>
        /// Returns the library's additive material when there is one, otherwise a generated
        /// additive particle material with the soft circle texture. Every Add(...) material is a
        /// per-texture clone of this one, made through Textured.
        /// </summary>
        public static Material Additive
        {
            get
            {
                if (additiveMat == null)
                    additiveMat = Library != null && Library.additive != null
                        ? Library.additive : MakeParticleMaterial(true, SoftCircle, "Vfx_Additive_Runtime");
                return additiveMat;
            }
        }

        /// <summary>
        /// Same pattern as Additive for the alpha-blended base that every Blend(...) material is
        /// cloned from.
        /// </summary>
        public static Material Alpha
        {
            get
            {
                if (alphaMat == null)
                    alphaMat = Library != null && Library.alphaBlend != null
                        ? Library.alphaBlend : MakeParticleMaterial(false, SoftCircle, "Vfx_Alpha_Runtime");
                return alphaMat;
            }
        }

        /// <summary>
        /// The generated smoke fallback is built with additive set to false, so it alpha-blends,
        /// and it uses the Smoke texture rather than the soft circle.
        /// </summary>
        public static Material SmokeMat
        {
            get
            {
                if (smokeMat == null)
                    smokeMat = Library != null && Library.additiveSmoke != null
                        ? Library.additiveSmoke : MakeParticleMaterial(false, Smoke, "Vfx_Smoke_Runtime");
                return smokeMat;
            }
        }

        /// <summary>
        /// The generated trail fallback is additive and takes its texture from K("trace_06",
        /// SoftCircle). A library entry with that name is therefore used even when the library has
        /// no trail material. WeaponTrail assigns this material to every trail it builds.
        /// </summary>
        public static Material TrailMat
        {
            get
            {
                if (trailMat == null)
                    trailMat = Library != null && Library.trail != null
                        ? Library.trail : MakeParticleMaterial(true, K("trace_06", SoftCircle), "Vfx_Trail_Runtime");
                return trailMat;
            }
        }

        // Library textures with procedural fallbacks
        public static Texture2D SoftCircle => Library != null && Library.softCircle != null
            ? Library.softCircle : ProceduralTextures.SoftCircle(128, 1.8f);
        /// <summary>
        /// Each texture property checks Library again on every read, so assigning Library later
        /// changes what later reads return. Materials that were already built keep the texture they
        /// were given.
        /// </summary>
        public static Texture2D RingTex => Library != null && Library.ring != null
            ? Library.ring : ProceduralTextures.Ring(128, 0.7f, 0.95f, 0.06f);
        public static Texture2D SlashTex => Library != null && Library.slash != null
            ? Library.slash : ProceduralTextures.Crescent(128);
        public static Texture2D SparkTex => Library != null && Library.spark != null
            ? Library.spark : ProceduralTextures.Spark(64, 16);
        public static Texture2D BeamTex => Library != null && Library.beam != null
            ? Library.beam : ProceduralTextures.Beam(16, 128);
        public static Texture2D Smoke => Library != null && Library.smoke != null
            ? Library.smoke : ProceduralTextures.Smoke(128);
        /// <summary>
        /// WhiteTex always comes from ProceduralTextures and never consults Library.
        /// </summary>
        public static Texture2D WhiteTex => ProceduralTextures.White();

        /// <summary>Library texture by name, or the fallback when it is missing.</summary>
        public static Texture2D K(string name, Texture2D fallback)
        {
            // The fallback is returned both when no library is assigned and when Get finds nothing
            // under the name. For example, K("star_09", SoftCircle) with no library returns the
            // soft circle.
            Texture2D t = Library != null ? Library.Get(name) : null;
            return t != null ? t : fallback;
        }

        // Transparent particle setup: _Blend 0 = alpha, 2 = additive.
        public static void ConfigureParticleMaterial(Material m, bool additive)
        {
            // Switches a URP particle or unlit material to transparent by hand. Surface 1 is
            // transparent, the SrcAlpha/One factors give additive blending and
            // SrcAlpha/OneMinusSrcAlpha give normal alpha blending, Cull 0 draws quads from both
            // sides, and ZWrite 0 stops overlapping effects from hiding each other. The keywords
            // and the transparent render queue are set together with the floats, because the
            // floats alone do not change the shader variant or the draw order.
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", additive ? 2f : 0f);
            m.SetFloat("_ColorMode", 0f);
            m.SetFloat("_Cull", 0f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_AlphaClip", 0f);
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
            m.SetFloat("_DstBlendAlpha", additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_SoftParticlesEnabled", 0f);
            m.SetOverrideTag("RenderType", "Transparent");
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.DisableKeyword("_ALPHAMODULATE_ON");
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = (int)RenderQueue.Transparent;
            // A white base color means only the texture and the per-particle or property-block
            // color decide the tint.
            m.SetColor(BaseColorId, Color.white);
        }

        /// <summary>
        /// Tries the URP particle unlit shader first and falls back to the plain URP unlit shader
        /// when that lookup returns null. Every call creates a new material; the getters above call
        /// it only when their slot is empty.
        /// </summary>
        public static Material MakeParticleMaterial(bool additive, Texture tex, string name)
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (sh == null) sh = Shader.Find("Universal Render Pipeline/Unlit");
            var m = new Material(sh) { name = name };
            ConfigureParticleMaterial(m, additive);
            if (tex != null) m.SetTexture(BaseMapId, tex);
            return m;
        }

        /// <summary>Returns a cached clone of baseMat (same blend mode) using the given texture.</summary>
        public static Material Textured(Material baseMat, Texture tex)
        {
            // Returns a material that differs from baseMat only in its base map, so many textures
            // can share one blend setup. A null base gives null, and a base that already uses tex
            // is returned as is, without a clone. Otherwise the (material, texture) pair is looked
            // up, and a cached clone counts only while it has not been destroyed. If none is
            // found, a new clone is made, marked DontSave so it is never written into a scene or
            // asset, and stored under the pair.
            if (baseMat == null) return null;
            if (baseMat.GetTexture(BaseMapId) == tex) return baseMat;
            var key = (baseMat, tex);
            if (texturedCache.TryGetValue(key, out Material cached) && cached != null)
                return cached;
            var m = new Material(baseMat);
            m.SetTexture(BaseMapId, tex);
            m.hideFlags = HideFlags.DontSave;
            texturedCache[key] = m;
            return m;
        }

        // Additive / alpha-blended material for a named library texture.

        private static Material Add(string kenney, Texture2D fallback) => Textured(Additive, K(kenney, fallback));
        /// <summary>
        /// Add and Blend resolve a library texture by name (the kenney parameter), falling back
        /// when it is missing, and return the matching additive or alpha clone. For example,
        /// Add("circle_02", RingTex) gives the additive material with circle_02 or with the
        /// generated ring.
        /// </summary>
        private static Material Blend(string kenney, Texture2D fallback) => Textured(Alpha, K(kenney, fallback));

        /// <summary>
        /// Spawns a quad lying flat and facing up, because the 90-degree pitch turns it onto the
        /// ground. It is lifted 0.07 above pos so it sits just over a floor at that height. A
        /// negative yaw picks a random heading on each call, while 0 or any positive yaw is used
        /// exactly. The scale animates uniformly from fromSize to toSize over dur.
        /// </summary>
        private static VfxRuntime.FxQuad Ground(VfxRuntime rt, Material mat, Vector3 pos,
                                                float fromSize, float toSize, Color c, float dur, float yaw = -1f)
        {
            Quaternion r = Quaternion.Euler(90f, yaw < 0f ? Random.Range(0f, 360f) : yaw, 0f);
            return rt.Spawn(mat, pos + Vector3.up * 0.07f, r,
                Vector3.one * fromSize, Vector3.one * toSize, c, dur);
        }

        /// <summary>
        /// Marks the quad as billboard and rolls it from a random start angle through spin degrees
        /// over its life. For example, spin 40 with a start angle of 100 rolls it from 100 to 140.
        /// </summary>
        private static VfxRuntime.FxQuad Flash(VfxRuntime rt, Material mat, Vector3 pos,
                                               float fromSize, float toSize, Color c, float dur, float spin = 0f)
        {
            var q = rt.Spawn(mat, pos, Quaternion.identity, Vector3.one * fromSize, Vector3.one * toSize, c, dur);
            q.billboard = true;
            float baseAngle = Random.Range(0f, 360f);
            q.spinFrom = baseAngle;
            q.spinTo = baseAngle + spin;
            return q;
        }

        /// <summary>
        /// Emits count sparks from one point into the runtime's Sparks system. The vertical part of
        /// each direction is folded upward: y becomes |y|·0.8 + upBias. With upBias 0.3 this puts y
        /// between 0.3 and 1.1, so no spark starts moving downward. Speed is random in [speedMin,
        /// speedMax], size is 0.7–1.4 times size, and life is 0.16–0.34 s.
        /// </summary>
        private static void SparkBurst(VfxRuntime rt, Vector3 pos, Color color, int count,
                                       float speedMin, float speedMax, float size = 0.1f, float upBias = 0.3f)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                dir.y = Mathf.Abs(dir.y) * 0.8f + upBias;
                rt.Emit(rt.Sparks, pos, dir.normalized * Random.Range(speedMin, speedMax),
                    size * Random.Range(0.7f, 1.4f), Random.Range(0.16f, 0.34f), color);
            }
        }

        /// <summary>
        /// Emits count particles in a horizontal ring. Particle i gets the angle (i +
        /// jitter)/count·2π with a jitter below 0.6 of a slot, so headings stay evenly spread and
        /// in order; for count 4, i = 1 and jitter 0.3 the angle is 1.3/4·2π ≈ 2.04 rad. Each
        /// particle starts 0.3 out from pos along its heading. Its direction is not normalized, so
        /// up = 0.9 makes it about 1.35 times faster than up = 0. A count of 0 emits nothing.
        /// </summary>
        private static void RingBurst(VfxRuntime rt, ParticleSystem ps, Vector3 pos, Color color,
                                      int count, float speed, float size, float life, float up = 0.2f)
        {
            for (int i = 0; i < count; i++)
            {
                float a = (i + Random.value * 0.6f) / count * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(a), up, Mathf.Sin(a));
                rt.Emit(ps, pos + new Vector3(dir.x, 0f, dir.z) * 0.3f, dir * speed * Random.Range(0.8f, 1.2f),
                    size * Random.Range(0.7f, 1.3f), life * Random.Range(0.8f, 1.2f), color, Random.Range(0f, 360f));
            }
        }

        // ---- Melee slash ----
        public static void Slash(Vector3 pos, Vector3 forward, Color color, float range)
        {
            // A plain slash is the first combo step, the front arc.
            CrescentSlash(pos, forward, color, range, 0);
        }

        /// <summary>
        /// Curved slash. comboIndex: 0 = front arc, 1 = rising arc,
        /// 2+ = low heavy arc with a shockwave.
        /// </summary>
        public static void CrescentSlash(Vector3 pos, Vector3 forward, Color color, float range, int comboIndex = 0)
        {
            // forward is flattened onto the ground plane, and world forward is used when it is
            // zero or nearly vertical. comboIndex 0 or below maps to style 0, 1 maps to style 1,
            // and anything from 2 up maps to the heavy style 2, so comboIndex 5 still gives the
            // heavy low arc. The arc is centered 0.9 behind pos along forward.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            forward.Normalize();
            int style = comboIndex <= 0 ? 0 : (comboIndex == 1 ? 1 : 2);
            bool heavy = comboIndex >= 2;
            SwingArc(pos - forward * 0.9f, forward, color, range, style, heavy);
        }

        // Parameterized arc: style 0..5 (front/rising/low/wide/thrust/twirl); heavy is larger with more sparks and a shockwave.
        public static void SwingArc(Vector3 center, Vector3 forward, Color color, float range,
                                    int style, bool heavy)
        {
            // Every one-shot method in this class opens this way: when Get returns null, nothing
            // is spawned and the call quietly does nothing.
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // SwingArc is public and may be called directly, so it flattens forward itself. side
            // is the horizontal right vector, perpendicular to forward.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            forward.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, forward);

            Color white = Color.Lerp(color, Color.white, 0.35f);
            white.a = 1f;
            // The arc's size follows range but never drops below 2.2. Range 0.8 gives 1.8, which
            // is raised to 2.2; range 1.5 gives 3.375, and heavy multiplies that by 1.12 to about
            // 3.78.
            float size = Mathf.Max(2.2f, range * 2.25f) * (heavy ? 1.12f : 1f);

            // Thrust (4) and twirl (5) return early. Styles 0–3 continue to the tilted arc below,
            // and any other value takes the default tilt there.
            if (style == 4)
            {
                // Thrust: stretched streak plus forward sparks
                var rotT = Quaternion.LookRotation(Vector3.up, forward);
                // LookRotation(up, forward) lays the streak flat, facing up, with its local Y
                // along forward. The Y scale, which grows from 0.5·range to 1.25·range, therefore
                // stretches it along the thrust, and it is centered 0.55·range ahead. Sparks start
                // between 0.4 and 1 range ahead and fly forward at 6–11 with a small random
                // wobble.
                rt.Spawn(Add("trace_06", SparkTex), center + forward * range * 0.55f, rotT,
                    new Vector3(0.5f, range * 0.5f, 1f), new Vector3(0.9f, range * 1.25f, 1f),
                    white, 0.16f).fadeIn = 0.02f;
                for (int i = 0; i < 8; i++)
                    rt.Emit(rt.Sparks, center + forward * (range * Random.Range(0.4f, 1f)),
                        forward * Random.Range(6f, 11f) + Random.insideUnitSphere, 0.08f, 0.2f, white);
                return;
            }

            if (style == 5)
            {
                // Twirl: two spinning arcs facing opposite sides
                for (int k = 0; k < 2; k++)
                {
                    // k = 0 faces right and k = 1 faces left. baseRot is set to that facing before
                    // the roll values are given, and both arcs roll from 0 to −200 degrees over
                    // 0.28 s, easing with mode 1.
                    Vector3 d = k == 0 ? side : -side;
                    Quaternion r = Quaternion.LookRotation(Vector3.up, d);
                    var q = rt.Spawn(Add("twirl_03", SlashTex), center, r,
                        Vector3.one * size * 0.9f, Vector3.one * size * 1.05f, white, 0.28f);
                    q.baseRot = r;
                    q.spinFrom = 0f;
                    q.spinTo = -200f;
                    q.fadeIn = 0.03f;
                    q.ease = 1;
                }
                return;
            }

            float tilt; bool sweepDown; string fx; float spin; int nSparks;
            switch (style)
            {
                // tilt rolls the arc around forward: 24 for the front arc, −28 for the rising arc,
                // 6 (almost flat) for the low arc and 78 (almost upright) for style 3. sweepDown
                // flips the quad's facing, fx names the library texture, and spin is the total
                // roll over the quad's life.
                case 1:  tilt = -28f; sweepDown = true;  fx = "twirl_01"; spin = 70f; break;
                case 2:  tilt =   6f; sweepDown = false; fx = "twirl_02"; spin = 95f; break;
                case 3:  tilt =  78f; sweepDown = false; fx = "twirl_01"; spin = 80f; break;
                default: tilt =  24f; sweepDown = false; fx = "twirl_01"; spin = 70f; break;
            }

            // Orientation: tilt the arc around forward; sweepDown flips it.
            Quaternion tiltRot = Quaternion.AngleAxis(tilt, forward);
            // normal is world up rolled by tilt and faces out of the arc's plane; upAxis is side
            // rolled the same way. The quad looks along normal with upAxis as its up. sweepDown
            // negates both, which turns the quad over so the same texture sweeps the opposite way.
            Vector3 normal = tiltRot * Vector3.up;
            Vector3 upAxis = tiltRot * side;
            Quaternion r2 = sweepDown
                ? Quaternion.LookRotation(-normal, -upAxis)
                : Quaternion.LookRotation(normal, upAxis);

            // Two stacked quads are spawned. The outer one uses the lightened color, scales from
            // 0.86 to 1.06 of size and rolls from +0.5·spin to −0.5·spin. The inner one is white
            // at 0.85 alpha, scales from 0.8 to 0.98, lives 70% as long and rolls only to
            // −0.35·spin. With spin 70 the outer quad rolls from 35 to −35 degrees.
            float life = heavy ? 0.26f : 0.2f;
            var q1 = rt.Spawn(Add(fx, SlashTex), center, r2,
                Vector3.one * size * 0.86f, Vector3.one * size * 1.06f, white, life);
            q1.baseRot = r2;
            q1.spinFrom = spin * 0.5f;
            q1.spinTo = -spin * 0.5f;
            q1.fadeIn = 0.025f;

            var q2 = rt.Spawn(Add(fx, SlashTex), center, r2,
                Vector3.one * size * 0.8f, Vector3.one * size * 0.98f,
                new Color(1f, 1f, 1f, 0.85f), life * 0.7f);
            q2.baseRot = r2;
            q2.spinFrom = spin * 0.5f;
            q2.spinTo = -spin * 0.35f;
            q2.fadeIn = 0.02f;

            // A heavy swing gets 12 sparks instead of 6. Each spark's direction is forward turned
            // toward ±upAxis by up to 0.6 rad (about 34°), and it starts on the arc at 0.85·range
            // from center. edge is the arc's tangent (normal × dir, with its sign matched to
            // sweepDown), and the velocity mixes 5 along the tangent with 2.5 outward, scaled by
            // 0.7–1.3.
            nSparks = heavy ? 12 : 6;
            for (int i = 0; i < nSparks; i++)
            {
                float offs = Random.Range(-0.6f, 0.6f);
                Vector3 dir = (forward * Mathf.Cos(offs) + upAxis * Mathf.Sin(offs) * (sweepDown ? 1f : -1f)).normalized;
                Vector3 edge = Vector3.Cross(normal, dir) * (sweepDown ? 1f : -1f);
                rt.Emit(rt.Sparks,
                    center + dir * (range * 0.85f),
                    (edge * 5f + dir * 2.5f) * Random.Range(0.7f, 1.3f),
                    0.07f, Random.Range(0.14f, 0.26f), white);
            }

            // A heavy swing adds a small shockwave one unit below center and 0.55·range ahead,
            // with radius 1.1·range. For range 2 that is radius 2.2, placed 1.1 ahead.
            if (heavy)
            {
                Shockwave(center - Vector3.up * 1f + forward * range * 0.55f, color, range * 1.1f, false);
            }
        }

        // ---- Ground shockwave: expanding ring + dust + optional scorch mark ----
        public static void Shockwave(Vector3 pos, Color color, float radius, bool big)
        {
            // A bright ring grows from 0.3·radius to 2.2·radius under a dust disc that grows from
            // 0.6·radius to 2.6·radius, both at random yaw. big makes them last longer (0.45 s and
            // 0.9 s instead of 0.32 s and 0.6 s), doubles the debris (14 instead of 7), adds smoke
            // (10 instead of 6) and leaves a dark scorch decal.
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            Ground(rt, Add("circle_03", RingTex), pos, radius * 0.3f, radius * 2.2f,
                Color.Lerp(color, Color.white, 0.3f), big ? 0.45f : 0.32f, -1f).fromAlpha = 0.9f;
            Ground(rt, Blend("smoke_10", Smoke), pos, radius * 0.6f, radius * 2.6f,
                new Color(0.55f, 0.5f, 0.45f, 0.55f), big ? 0.9f : 0.6f, -1f).fromAlpha = 0.8f;

            // The scorch keeps alpha 1 at both ends and relies on fadeOut 0.8 to fade, so over its
            // 2.2 s it outlasts the ring and dust. Its size barely changes, from 1.4·radius to
            // 1.6·radius.
            if (big)
            {
                var scorch = Ground(rt, Blend("scorch_01", SoftCircle), pos, radius * 1.4f, radius * 1.6f,
                    new Color(0.08f, 0.06f, 0.05f, 0.75f), 2.2f, -1f);
                scorch.fromAlpha = 1f;
                scorch.toAlpha = 1f;
                scorch.fadeOut = 0.8f;
            }

            // Debris flies out at 1.6·radius with a strong upward part (up 0.9). Smoke spreads
            // more slowly, at 0.9·radius, almost flat (up 0.1) and with a large size of 1.4. Both
            // start 0.2 above the ground.
            RingBurst(rt, rt.Debris, pos + Vector3.up * 0.2f, new Color(0.45f, 0.38f, 0.3f, 1f),
                big ? 14 : 7, radius * 1.6f, 0.35f, 0.7f, 0.9f);
            RingBurst(rt, rt.SmokeFx, pos + Vector3.up * 0.2f, new Color(0.6f, 0.55f, 0.5f, 0.4f),
                big ? 10 : 6, radius * 0.9f, 1.4f, 0.8f, 0.1f);
        }

        // ---- Hit spark: flash + sparks; crits add a star flash ----
        public static void HitSpark(Vector3 pos, Color color, bool crit = false)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The flash color is moved 55% toward white and its alpha forced to 1, so a
            // translucent input color still gives an opaque flash.
            Color white = Color.Lerp(color, Color.white, 0.55f);
            white.a = 1f;
            // A crit grows the flash to 2.1 instead of 1.25 and holds it 0.15 s instead of 0.1 s.
            // It then adds a gold star flash with ease 2, four star particles and more, faster
            // sparks: 14 up to speed 9, against 8 up to 6.5.
            Flash(rt, Add("star_09", SoftCircle), pos, 0.4f, crit ? 2.1f : 1.25f, white, crit ? 0.15f : 0.1f, 40f);
            if (crit)
            {
                Flash(rt, Add("star_06", SparkTex), pos, 0.9f, 2.8f,
                    new Color(1f, 0.85f, 0.35f, 1f), 0.2f, 60f).ease = 2;
                for (int i = 0; i < 4; i++)
                    rt.Emit(rt.Stars, pos, Random.insideUnitSphere * 2.5f + Vector3.up * 1.5f, 0.35f, 0.4f,
                        new Color(1f, 0.9f, 0.4f), Random.Range(0f, 360f));
            }
            SparkBurst(rt, pos, white, crit ? 14 : 8, 3f, crit ? 9f : 6.5f, 0.1f, 0.3f);
        }

        // ---- Heavy impact: flash + sparks + smoke ----
        public static void HeavyImpact(Vector3 pos, Color color)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The impact's size does not depend on the caller: a flash growing to 2.6, fourteen
            // fast sparks, and three slow smoke puffs jittered within 0.3 of pos.
            Color white = Color.Lerp(color, Color.white, 0.5f);
            white.a = 1f;
            Flash(rt, Add("star_08", SoftCircle), pos, 0.8f, 2.6f, white, 0.14f, 30f);
            SparkBurst(rt, pos, white, 14, 4f, 10f, 0.12f, 0.3f);
            for (int i = 0; i < 3; i++)
                rt.Emit(rt.SmokeFx, pos + Random.insideUnitSphere * 0.3f,
                    Random.insideUnitSphere * 0.8f, 0.9f, 0.5f,
                    new Color(0.6f, 0.55f, 0.5f, 0.35f), Random.Range(0f, 360f));
        }

        // ---- Nova by cast style ----
        public static void Nova(Vector3 pos, Color color, float radius, string style = "nova")
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The caller's alpha is dropped. Every style shares the same two ground layers and a
            // flash light of intensity 5 reaching 2.2·radius; the style only picks the extra
            // layer.
            Color c = color; c.a = 1f;
            Ground(rt, Add("circle_02", RingTex), pos, radius * 0.3f, radius * 2.15f, c, 0.4f, -1f);
            Ground(rt, Add("circle_05", SoftCircle), pos, radius * 0.5f, radius * 2f,
                new Color(c.r, c.g, c.b, 0.55f), 0.32f, -1f);
            rt.FlashLight(pos, c, 5f, radius * 2.2f, 0.35f);

            // Styles are matched as exact, case-sensitive strings. Any other value, null included,
            // takes the default glow burst.
            switch (style)
            {
                // Frost adds 26 fast, nearly flat sparks at 3·radius, a pale mist ring and a
                // spark-textured ground layer.
                case "frost":
                    RingBurst(rt, rt.Sparks, pos + Vector3.up * 0.4f, Color.Lerp(c, Color.white, 0.5f), 26, radius * 3f, 0.12f, 0.35f, 0.25f);
                    RingBurst(rt, rt.SmokeFx, pos + Vector3.up * 0.3f, new Color(0.85f, 0.95f, 1f, 0.45f), 12, radius * 1.3f, 1.4f, 0.8f, 0.05f);
                    Ground(rt, Add("magic_03", SparkTex), pos, radius * 0.8f, radius * 1.6f,
                        new Color(0.7f, 0.9f, 1f, 0.8f), 0.5f, -1f);
                    break;
                // Fire adds a ring of fire particles and a darker, slower smoke ring.
                case "fire":
                    RingBurst(rt, rt.Fire, pos + Vector3.up * 0.3f, new Color(1f, 0.6f, 0.25f, 0.9f), 18, radius * 2f, 1f, 0.45f, 0.4f);
                    RingBurst(rt, rt.SmokeFx, pos + Vector3.up * 0.3f, new Color(0.2f, 0.15f, 0.12f, 0.5f), 8, radius * 0.8f, 1.6f, 1f, 0.3f);
                    break;
                case "arcane":
                    // Here t is the spawned quad's transform, so baseRot keeps the random yaw that
                    // Ground gave it, and the rune ring then rolls 90 degrees over 0.6 s.
                    var runes = Ground(rt, Add("magic_01", RingTex), pos, radius * 1.2f, radius * 1.9f, c, 0.6f, -1f);
                    runes.baseRot = runes.t.rotation; runes.spinFrom = 0f; runes.spinTo = 90f;
                    RingBurst(rt, rt.Glow, pos + Vector3.up * 0.3f, c, 22, radius * 2.2f, 0.3f, 0.5f, 0.5f);
                    break;
                // Poison tints its smoke toward green by scaling the channels (0.6, 0.9, 0.4) and
                // adds a slow glow ring.
                case "poison":
                    RingBurst(rt, rt.SmokeFx, pos + Vector3.up * 0.3f,
                        new Color(c.r * 0.6f, c.g * 0.9f, c.b * 0.4f, 0.55f), 12, radius * 1.2f, 1.6f, 0.9f, 0.1f);
                    RingBurst(rt, rt.Glow, pos + Vector3.up * 0.3f, c, 14, radius * 1.6f, 0.2f, 0.6f, 0.6f);
                    break;
                // Slam hands off to the big Shockwave at 60% of the radius, which brings its own
                // scorch mark. For example, radius 5 gives a shockwave of radius 3.
                case "slam":
                    Shockwave(pos, c, radius * 0.6f, true);
                    break;
                // The default adds a glow ring plus ten glow particles that rise from within half
                // the radius.
                default:
                    RingBurst(rt, rt.Glow, pos + Vector3.up * 0.3f, c, 22, radius * 2.4f, 0.35f, 0.45f, 0.3f);
                    for (int i = 0; i < 10; i++)
                        rt.Emit(rt.Glow, pos + Random.insideUnitSphere * radius * 0.5f,
                            Vector3.up * Random.Range(1f, 3f), 0.3f, 0.8f, c);
                    break;
            }
        }

        public static void Explosion(Vector3 pos, Color color, float radius, string style)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The alpha is forced to 1, and the radius is clamped to at least 0.5, so a zero or
            // negative radius still gives a visible blast. The arrow style ignores radius
            // entirely, and frost uses it only for its flash.
            Color c = color; c.a = 1f;
            Color white = Color.Lerp(c, Color.white, 0.5f);
            radius = Mathf.Max(0.5f, radius);

            switch (style)
            {
                // Fire and meteor share the largest variant: two flashes, a ground ring, a dark
                // scorch that rises to alpha 1 and fades over fadeOut 1, fire and smoke particles,
                // sparks, and a light of intensity 7 reaching 3·radius.
                case "fire":
                case "meteor":
                    Flash(rt, Add("fire_01", SoftCircle), pos, radius * 0.6f, radius * 2.4f, white, 0.3f, 50f);
                    Flash(rt, Add("star_09", SoftCircle), pos, radius * 0.5f, radius * 2f, new Color(1f, 0.9f, 0.6f, 1f), 0.12f, 0f);
                    Ground(rt, Add("circle_03", RingTex), pos, radius * 0.4f, radius * 2.4f, c, 0.35f, -1f);
                    var scorch = Ground(rt, Blend("scorch_01", SoftCircle), pos, radius * 1.3f, radius * 1.5f,
                        new Color(0.06f, 0.04f, 0.03f, 0.7f), 2.5f, -1f);
                    scorch.toAlpha = 1f;
                    scorch.fadeOut = 1f;
                    // Fire and smoke sizes are multiplied by max(1, radius·0.5) and max(1,
                    // radius·0.4), so small blasts keep the base size while large ones grow.
                    // Radius 4 gives fire of 1.2–2.4 and smoke of 1.92–3.2.
                    for (int i = 0; i < 16; i++)
                        rt.Emit(rt.Fire, pos + Random.insideUnitSphere * radius * 0.4f,
                            Random.onUnitSphere * (radius * 2.2f) + Vector3.up * 1.5f, Random.Range(0.6f, 1.2f) * Mathf.Max(1f, radius * 0.5f),
                            Random.Range(0.35f, 0.6f), new Color(1f, 0.55f, 0.2f, 1f), Random.Range(0f, 360f));
                    for (int i = 0; i < 8; i++)
                        rt.Emit(rt.SmokeFx, pos + Random.insideUnitSphere * radius * 0.4f,
                            Random.onUnitSphere * 1.2f + Vector3.up * 1.2f, Random.Range(1.2f, 2f) * Mathf.Max(1f, radius * 0.4f),
                            Random.Range(0.9f, 1.4f), new Color(0.16f, 0.13f, 0.11f, 0.6f), Random.Range(0f, 360f));
                    SparkBurst(rt, pos, new Color(1f, 0.75f, 0.4f), 12, 4f, 9f, 0.1f, 0.3f);
                    rt.FlashLight(pos, c, 7f, radius * 3f, 0.4f);
                    break;
                // Frost is a flash, sixteen pale sparks ringed out at a fixed speed of 6, and four
                // mist puffs.
                case "frost":
                    Flash(rt, Add("star_08", SoftCircle), pos, radius * 0.5f, radius * 2f, white, 0.16f, 40f);
                    RingBurst(rt, rt.Sparks, pos, Color.Lerp(c, Color.white, 0.6f), 16, 6f, 0.1f, 0.3f, 0.6f);
                    for (int i = 0; i < 4; i++)
                        rt.Emit(rt.SmokeFx, pos, Random.insideUnitSphere * 0.8f, 1f, 0.6f,
                            new Color(0.85f, 0.95f, 1f, 0.4f), Random.Range(0f, 360f));
                    break;
                // Arcane is a rolling flash plus ten glow particles flung in all directions at
                // 2–4.5.
                case "arcane":
                    Flash(rt, Add("magic_05", SoftCircle), pos, radius * 0.4f, radius * 1.8f, white, 0.16f, 90f);
                    for (int i = 0; i < 10; i++)
                        rt.Emit(rt.Glow, pos, Random.onUnitSphere * Random.Range(2f, 4.5f), 0.25f, 0.35f, c);
                    break;
                // Arrow is a small fixed flash, five sparks and one smoke puff, whatever the
                // radius.
                case "arrow":
                    Flash(rt, Add("star_08", SoftCircle), pos, 0.3f, 1.1f, white, 0.08f, 0f);
                    SparkBurst(rt, pos, white, 5, 2f, 5f, 0.07f, 0.3f);
                    rt.Emit(rt.SmokeFx, pos, Vector3.up * 0.3f, 0.5f, 0.35f,
                        new Color(0.6f, 0.55f, 0.5f, 0.3f), Random.Range(0f, 360f));
                    break;
                // Poison is a green-tinted flash and six rising, tinted smoke puffs.
                case "poison":
                    Flash(rt, Add("circle_05", SoftCircle), pos, radius * 0.4f, radius * 1.6f,
                        new Color(c.r, c.g, c.b, 0.8f), 0.2f, 0f);
                    for (int i = 0; i < 6; i++)
                        rt.Emit(rt.SmokeFx, pos + Random.insideUnitSphere * 0.4f,
                            Random.insideUnitSphere * 0.8f + Vector3.up * 0.4f, 1.2f, 0.9f,
                            new Color(c.r * 0.6f, c.g * 0.9f, c.b * 0.4f, 0.55f), Random.Range(0f, 360f));
                    break;
                // Any other style gets a flash, a ground ring, fourteen glow particles flung at
                // 2.5·radius, and a light.
                default:
                    Flash(rt, Add("star_09", SoftCircle), pos, radius * 0.5f, radius * 2.2f, white, 0.2f, 40f);
                    Ground(rt, Add("circle_02", RingTex), pos, radius * 0.4f, radius * 2.3f, c, 0.35f, -1f);
                    for (int i = 0; i < 14; i++)
                        rt.Emit(rt.Glow, pos, Random.onUnitSphere * radius * 2.5f, 0.4f, 0.45f, c);
                    rt.FlashLight(pos, c, 5f, radius * 2.5f, 0.3f);
                    break;
            }
        }

        // ---- Meteor ----

        /// <summary>
        /// Meteor: a comet flying down from the sky to the target, plus a ground telegraph
        /// for the fall duration. No explosion is spawned here.
        /// </summary>
        public static void MeteorFall(Vector3 target, Color color, float duration)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The duration is clamped to at least 0.2 s, so even a zero-length fall shows the
            // comet briefly.
            duration = Mathf.Max(0.2f, duration);

            // Comet streak from the sky to the target.
            Vector3 from = target + new Vector3(-5f, 16f, -3f);
            // The comet starts 16 units above the target, offset by −5 in X and −3 in Z, and ends
            // 0.4 above it. Over the whole duration it shrinks from 2.4 to 1.8 and rolls a full
            // turn.
            Vector3 to = target + Vector3.up * 0.4f;
            var comet = Flash(rt, Add("muzzle_02", SoftCircle), from, 2.4f, 1.8f,
                new Color(1f, 0.6f, 0.25f, 1f), duration, 360f);
            comet.moving = true;
            comet.moveFrom = from;
            comet.moveTo = to;
            // moveExp 2 and trail 1 are passed on to the runtime's motion settings, and fromAlpha
            // and toAlpha are both 1. The telegraph that follows always uses radius 3, whatever
            // the later blast size; the caller spawns the explosion itself when the fall ends.
            comet.moveExp = 2f;
            comet.trail = 1;
            comet.fromAlpha = 1f;
            comet.toAlpha = 1f;

            // Ground telegraph.
            Telegraph(target, color, 3f, duration);
        }

        // ---- Arrow rain: falling arrows job + ground disc ----
        public static void ArrowRain(Vector3 target, float radius, Color color, float duration)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // Registers a timed ArrowRain job covering 90% of the radius, with 38 in the same rate
            // slot AreaLoop fills. It then shows a disc of fixed size (2·radius at both ends) and
            // yaw 0 for the same duration, with toAlpha 1, fadeIn 0.15 and fadeOut 0.3.
            rt.AddJob(VfxRuntime.JobKind.ArrowRain, target, radius * 0.9f,
                      color, duration, 38f, null);
            var disc = Ground(rt, Add("circle_02", RingTex), target, radius * 2f, radius * 2f,
                              new Color(color.r, color.g, color.b, 0.7f), duration, 0f);
            disc.toAlpha = 1f;
            disc.fadeIn = 0.15f;
            disc.fadeOut = 0.3f;
        }

        // ---- Area loops: burning ground / blizzard / poison cloud / arcane field ----
        public static void AreaLoop(Vector3 pos, float radius, Color color, float duration, string style)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The style picks the job kind, the base rate per second and the floor texture name.
            // "fire" and "burn" both give burning ground, and any unrecognized style becomes an
            // arcane field.
            VfxRuntime.JobKind kind;
            float perSec;
            string atlasKey;
            switch (style)
            {
                case "blizzard": kind = VfxRuntime.JobKind.Blizzard; perSec = 45f; atlasKey = "circle_05"; break;
                case "poisoncloud": kind = VfxRuntime.JobKind.PoisonCloud; perSec = 12f; atlasKey = "circle_05"; break;
                case "fire":
                case "burn": kind = VfxRuntime.JobKind.BurningGround; perSec = 18f; atlasKey = "scorch_01"; break;
                default: kind = VfxRuntime.JobKind.ArcaneField; perSec = 14f; atlasKey = "circle_05"; break;
            }
            // The rate is scaled by radius/4, clamped to 0.6–1.6. A radius-8 blizzard runs at
            // 45·1.6 = 72, a radius-1 blizzard at 45·0.6 = 27, and radius 4 keeps the base rate.
            // The job covers 0.9·radius.
            rt.AddJob(kind, pos, radius * 0.9f, color, duration,
                      perSec * Mathf.Clamp(radius / 4f, 0.6f, 1.6f), null);

            // The outer disc keeps its size and yaw 0 for the whole duration, fading in over 0.2
            // and out over 0.5.
            var disc = Ground(rt, Add("circle_02", RingTex), pos, radius * 2f, radius * 2f,
                              new Color(color.r, color.g, color.b, 0.75f), duration, 0f);
            disc.toAlpha = 1f; disc.fadeIn = 0.2f; disc.fadeOut = 0.5f;
            // Only burning ground uses an alpha-blended dark floor, because additive blending can
            // only brighten. The other kinds use an additive floor in their color at alpha 0.3.
            // The floor's yaw is random, while the outer disc's is fixed.
            var floor = Ground(rt, kind == VfxRuntime.JobKind.BurningGround ? Blend(atlasKey, SoftCircle) : Add(atlasKey, SoftCircle),
                               pos, radius * 2.1f, radius * 2.2f,
                               kind == VfxRuntime.JobKind.BurningGround
                                   ? new Color(0.1f, 0.05f, 0.03f, 0.6f)
                                   : new Color(color.r, color.g, color.b, 0.3f), duration, -1f);
            floor.toAlpha = 1f; floor.fadeIn = 0.2f; floor.fadeOut = 0.6f;
            // The light lasts at most 1.2 s even for a long-lived area, so it marks only the
            // moment the area appears.
            rt.FlashLight(pos, color, 2f, radius * 2f, Mathf.Min(1.2f, duration));
        }

        // ---- Ground ring during a cast ----
        public static void GroundRing(Vector3 pos, Color color, float radius, float duration)
        {
            // GroundRing forwards to Telegraph with the same arguments.
            Telegraph(pos, color, radius, duration);
        }

        /// <summary>
        /// Ground telegraph for the cast duration: a fixed outer ring
        /// and an inner soft disc that grows until the cast ends.
        /// </summary>
        public static void Telegraph(Vector3 pos, Color color, float radius, float duration)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The duration is clamped to at least 0.1 s.
            duration = Mathf.Max(0.1f, duration);

            // Outer ring
            var ring = Ground(rt, Add("circle_02", RingTex), pos, radius * 2.05f, radius * 2.05f,
                              new Color(color.r, color.g, color.b, 0.9f), duration, 0f);
            // The outer ring keeps a constant size of 2.05·radius and a fixed yaw, rising to alpha
            // 1 after a 0.08 fade-in, so it marks the area for the whole cast.
            ring.toAlpha = 1f;
            ring.fadeIn = 0.08f;

            // Inner disc that grows over the cast
            var inner = Ground(rt, Add("circle_05", SoftCircle), pos, radius * 0.2f, radius * 2.3f,
                               new Color(color.r, color.g, color.b, 0.4f), duration, 0f);
            // The inner disc grows from 0.2·radius to 2.3·radius over the whole cast, ending a
            // little beyond the ring, with ease 1 shaping the growth. For radius 3 the disc goes
            // from 0.6 to 6.9 across, against a ring of 6.15.
            inner.toAlpha = 1f;
            inner.ease = 1;
        }

        /// <summary>
        /// Builds a standalone additive quad of uniform size through Quad. Nothing here parents it
        /// or destroys it, so the returned object belongs to the caller.
        /// </summary>
        public static GameObject StageQuad(string name, Vector3 pos, Quaternion rot,
                                           Texture tex, Color color, float size)
        {
            return Quad(name, pos, rot, Additive, tex, color, Vector3.one * size);
        }

        // ---- Chain bolt between two points ----
        public static void ChainBolt(Vector3 from, Vector3 to, Color color)
        {
            // Bolts shorter than 0.05 are skipped, which also keeps the division by len below away
            // from zero.
            var rt = VfxRuntime.Get();
            if (rt == null) return;
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 0.05f) return;

            // Turn the bolt around its direction to face the camera.
            Camera cam = Camera.main;
            // To face the flat bolt toward the viewer, the reversed camera forward is projected
            // onto the plane perpendicular to the bolt; with no main camera the view is taken as
            // straight down. When the camera looks along the bolt the projection vanishes and
            // world up is used instead.
            Vector3 look = cam != null ? cam.transform.forward : Vector3.down;
            Vector3 dir = d / len;
            Vector3 facing = Vector3.ProjectOnPlane(-look, dir);
            if (facing.sqrMagnitude < 0.001f) facing = Vector3.up;
            facing.Normalize();
            // ortho completes a frame with facing and dir, and LookRotation(facing, ortho) leaves
            // the quad's X axis along the bolt. That is why the bolt length goes into the X scale
            // below.
            Vector3 ortho = Vector3.Cross(facing, dir);
            Quaternion rot = Quaternion.LookRotation(facing, ortho);

            Color bright = Color.Lerp(color, Color.white, 0.4f);
            bright.a = 1f;

            // Two layers span the full length at the midpoint. The bright one thins from 1.1 to
            // 0.7 over 0.22 s. The white one is flipped 180 degrees about its X axis and thins
            // from 0.7 to 0.5 over 0.14 s. A flash and six sparks mark the target end.
            rt.Spawn(Add("spark_07", SparkTex), (from + to) * 0.5f, rot,
                new Vector3(len, 1.1f, 1f), new Vector3(len, 0.7f, 1f), bright, 0.22f).fadeIn = 0.01f;
            rt.Spawn(Add("spark_07", SparkTex), (from + to) * 0.5f, rot * Quaternion.Euler(180f, 0f, 0f),
                new Vector3(len, 0.7f, 1f), new Vector3(len, 0.5f, 1f),
                new Color(1f, 1f, 1f, 0.8f), 0.14f).fadeIn = 0.01f;

            Flash(rt, Add("star_08", SoftCircle), to, 0.6f, 1.8f, bright, 0.14f, 45f);
            SparkBurst(rt, to, bright, 6, 2f, 6f, 0.08f, 0.3f);
        }

        // ---- Thrown disc flying from the thrower to the target ----
        public static void ThrownDisc(Vector3 from, Vector3 to, Color color, float duration)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            Color bright = Color.Lerp(color, Color.white, 0.4f);
            bright.a = 1f;
            // The disc keeps a constant size of 0.9 and rolls 900 degrees, two and a half turns,
            // over the flight. The duration is clamped to at least 0.05 s.
            var q = Flash(rt, Add("magic_03", SoftCircle), from, 0.9f, 0.9f, bright, Mathf.Max(0.05f, duration), 900f);
            q.moving = true;
            q.moveFrom = from;
            q.moveTo = to;
            // moveExp 1 here, against 2 for the meteor, and trail 2 are passed to the runtime's
            // motion settings. fromAlpha and toAlpha of 1 and ease 1 complete the setup.
            q.moveExp = 1f;
            q.trail = 2;
            q.fromAlpha = 1f;
            q.toAlpha = 1f;
            q.ease = 1;
        }

        // ---- Blink: departure and arrival ----
        public static void BlinkDeparture(Vector3 pos)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The two colors are fixed, so blink effects ignore any caller color.
            Color purple = new Color(0.75f, 0.45f, 1f);
            Color teal = new Color(0.35f, 0.85f, 1f);

            // A purple rune ring grows from 1.4 to 3.4 and rolls 120 degrees from its random yaw.
            var nest = Ground(rt, Add("magic_02", RingTex), pos, 1.4f, 3.4f, purple, 0.5f, -1f);
            nest.baseRot = nest.t.rotation; nest.spinFrom = 0f; nest.spinTo = 120f;
            // Multiplying a Color by 0.8 scales all four channels, so this teal disc also drops to
            // alpha 0.8.
            Ground(rt, Add("circle_05", SoftCircle), pos, 0.4f, 2.4f, teal * 0.8f, 0.3f, -1f);
            Flash(rt, Add("magic_05", SoftCircle), pos + Vector3.up * 1f, 0.8f, 2.6f, purple, 0.2f, 90f);
            // Twenty glow particles start spread over 0.2–1.8 units of height and drift upward and
            // outward.
            for (int i = 0; i < 20; i++)
                rt.Emit(rt.Glow, pos + Vector3.up * Random.Range(0.2f, 1.8f) + Random.insideUnitSphere * 0.3f,
                    Random.insideUnitSphere * 2f + Vector3.up * 2f, 0.2f, 0.45f, purple);
            rt.FlashLight(pos, purple, 5f, 6f, 0.3f);
        }

        /// <summary>
        /// Arrival has no rune ring and no light: an expanding teal ring, a teal flash one unit up,
        /// and eighteen purple glow particles bursting outward from there.
        /// </summary>
        public static void BlinkArrival(Vector3 pos)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            Color purple = new Color(0.75f, 0.45f, 1f);
            Color teal = new Color(0.4f, 0.9f, 1f);
            Ground(rt, Add("circle_02", RingTex), pos, 0.3f, 3.4f, teal, 0.35f, -1f);
            Flash(rt, Add("star_09", SoftCircle), pos + Vector3.up * 1f, 0.6f, 2.2f, teal, 0.16f, 60f);
            for (int i = 0; i < 18; i++)
                rt.Emit(rt.Glow, pos + Vector3.up * 1f, Random.onUnitSphere * Random.Range(2f, 4f), 0.18f, 0.4f, purple);
        }

        // ---- Damage-over-time puffs ----
        public static void DotPuff(Vector3 pos, DotType type)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;
            // Only Burn, Poison and Bleed produce anything; any other DotType value emits nothing.
            // Each call emits three or four particles.
            switch (type)
            {
                // Burn sends three rising fire particles with a slight random roll of ±20 degrees.
                case DotType.Burn:
                    for (int i = 0; i < 3; i++)
                        rt.Emit(rt.Fire, pos + Random.insideUnitSphere * 0.35f,
                            Vector3.up * Random.Range(1f, 2f), Random.Range(0.35f, 0.6f), 0.4f,
                            new Color(1f, 0.55f, 0.2f, 0.9f), Random.Range(-20f, 20f));
                    break;
                // Poison sends three green glow motes and one slow green smoke puff.
                case DotType.Poison:
                    for (int i = 0; i < 3; i++)
                        rt.Emit(rt.Glow, pos + Random.insideUnitSphere * 0.4f,
                            Vector3.up * Random.Range(0.6f, 1.2f), 0.2f, 0.6f, new Color(0.45f, 1f, 0.35f));
                    rt.Emit(rt.SmokeFx, pos, Vector3.up * 0.3f, 0.8f, 0.7f,
                            new Color(0.3f, 0.6f, 0.2f, 0.4f), Random.Range(0f, 360f));
                    break;
                // Bleed uses dark red sparks that scatter in all directions instead of rising.
                case DotType.Bleed:
                    for (int i = 0; i < 3; i++)
                        rt.Emit(rt.Sparks, pos + Random.insideUnitSphere * 0.3f,
                            Random.insideUnitSphere * 1.5f, 0.07f, 0.35f,
                            new Color(0.75f, 0.05f, 0.05f));
                    break;
            }
        }

        /// <summary>Dust puff, e.g. at the start or end of a dash.</summary>
        public static void DustPuff(Vector3 pos, Vector3 dir, int count = 6)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;
            // A count of 0 or less emits nothing. Each puff starts just above the ground and moves
            // against dir at 1.2 times its length, plus random spread and a slight lift. dir is
            // not normalized, so its length scales the backward push.
            for (int i = 0; i < count; i++)
            {
                rt.Emit(rt.SmokeFx, pos + Vector3.up * 0.15f + Random.insideUnitSphere * 0.25f,
                    -dir * 1.2f + Random.insideUnitSphere * 0.7f + Vector3.up * 0.4f,
                    Random.Range(0.6f, 1.1f), Random.Range(0.4f, 0.7f),
                    new Color(0.6f, 0.55f, 0.5f, 0.45f), Random.Range(0f, 360f));
            }
        }

        /// <summary>Stun: three spinning stars around the head.</summary>
        public static void StunStars(Vector3 headPos, float duration)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;
            // The three stars are spaced 120 degrees apart on a circle of radius 0.35 around
            // headPos. Each rolls 180 degrees over the duration, which is clamped to 0.4–2 s,
            // keeps toAlpha 1 and fades over fadeOut 0.2.
            for (int i = 0; i < 3; i++)
            {
                Quaternion yaw = Quaternion.Euler(0f, i * 120f, 0f);
                Vector3 offset = yaw * Vector3.forward * 0.35f;
                var q = Flash(rt, Add("star_06", SparkTex), headPos + offset, 0.35f, 0.3f,
                    new Color(1f, 0.9f, 0.4f, 1f), Mathf.Clamp(duration, 0.4f, 2f), 180f);
                q.toAlpha = 1f;
                q.fadeOut = 0.2f;
            }
        }

        public static void CastCircle(Vector3 pos, Color color, float size = 2.2f)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The rune disc grows from 0.7·size to size and rolls 60 degrees from its random yaw
            // over 0.45 s, with a 0.06 fade-in. The default size is 2.2.
            var disc = Ground(rt, Add("magic_01", RingTex), pos, size * 0.7f, size,
                              new Color(color.r, color.g, color.b, 0.9f), 0.45f, -1f);
            disc.baseRot = disc.t.rotation;
            disc.spinFrom = 0f; disc.spinTo = 60f;
            disc.fadeIn = 0.06f;
        }

        // ---- Muzzle flash ----
        public static void MuzzleFlash(Vector3 pos, Vector3 dir, Color color)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // A quick 0.09 s flash and four glow particles pushed along dir at three times its
            // length plus random spread; dir is used without normalizing.
            Color white = Color.Lerp(color, Color.white, 0.4f);
            white.a = 1f;
            Flash(rt, Add("star_08", SoftCircle), pos, 0.3f, 1f, white, 0.09f, 30f);
            for (int i = 0; i < 4; i++)
                rt.Emit(rt.Glow, pos, (dir * 3f + Random.insideUnitSphere) * Random.Range(0.6f, 1.2f), 0.14f, 0.2f, white);
        }

        // ---- Heal burst ----
        public static void HealBurst(Vector3 pos, Color color)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;

            // The caller's color, alpha included, is used as given for the ring, the glow and a
            // whitened star color. Unlike the hit effects, nothing here forces the alpha to 1.
            Ground(rt, Add("circle_02", RingTex), pos, 0.6f, 2.8f, color, 0.4f, -1f);
            for (int i = 0; i < 16; i++)
                rt.Emit(rt.Glow, pos + Random.insideUnitSphere * 0.6f + Vector3.up * 0.3f,
                    Vector3.up * Random.Range(1.5f, 3f), 0.22f, 0.8f, color);
            for (int i = 0; i < 3; i++)
                rt.Emit(rt.Stars, pos + Vector3.up * Random.Range(0.8f, 1.8f) + Random.insideUnitSphere * 0.4f,
                    Vector3.up * 0.8f, 0.3f, 0.6f, Color.Lerp(color, Color.white, 0.5f), Random.Range(0f, 90f));
        }

        // ---- Particle system helpers ----

        private static ParticleSystem NewSystem(string name, Vector3 pos, Material mat,
                                                float life, bool loop = false)
        {
            // Creates a standalone GameObject holding a particle system that is configured but not
            // running. A newly added ParticleSystem plays on awake by default, so it is stopped
            // and cleared at once and playOnAwake is turned off. Callers finish the setup and call
            // Play themselves.
            var go = new GameObject(name);
            go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sortingFudge = 0f;

            var m = ps.main;
            m.playOnAwake = false;
            m.loop = loop;
            // Looping systems get a 1 s cycle, and one-shots run for their life, at least 0.1 s.
            // World simulation space leaves emitted particles where they were born when the object
            // moves; callers that want particles to follow switch to Local.
            m.duration = loop ? 1f : Mathf.Max(0.1f, life);
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // Each system holds at most 300 live particles.
            m.maxParticles = 300;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;

            // Only non-looping systems get an AutoDestroy, with its life set 2.5 s past their own.
            // Looping ones live as long as whatever they are parented to.
            if (!loop) go.AddComponent<AutoDestroy>().life = life + 2.5f;
            return ps;
        }

        /// <summary>
        /// The color runs linearly from a to b. Alpha starts at 1, moves to midAlpha at 40% of the
        /// particle's life and reaches 0 at its end, so every particle fades out completely.
        /// </summary>
        private static void ColorFade(ParticleSystem ps, Color a, Color b, float midAlpha = 0.9f)
        {
            var co = ps.colorOverLifetime;
            co.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(midAlpha, 0.4f), new GradientAlphaKey(0f, 1f) });
            co.color = grad;
        }

        /// <summary>
        /// Multiplies each particle's start size by a straight line from from to to over its life:
        /// (1, 0) shrinks it to nothing, and (0.7, 1) makes it swell slightly.
        /// </summary>
        private static void SizeCurve(ParticleSystem ps, float from, float to)
        {
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, from, 1f, to));
        }

        /// <summary>
        /// radiusThickness 1 makes particles spawn throughout the sphere's volume, not only on its
        /// surface.
        /// </summary>
        private static void Sphere(ParticleSystem ps, float radius)
        {
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;
            sh.radiusThickness = 1f;
        }

        /// <summary>
        /// A cone shape emits along the system's local Z within angle degrees, from a disc of the
        /// given radius, so callers aim it by rotating the transform.
        /// </summary>
        private static void Cone(ParticleSystem ps, float angle, float radius)
        {
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = angle;
            sh.radius = radius;
        }

        // ---- Attached quads (projectile body, loot beam, etc.) ----

        private static GameObject Quad(string name, Vector3 pos, Quaternion rot, Material mat,
                                       Texture tex, Color color, Vector3 scale)
        {
            // The quad is placed at the given world position and rotation and left unparented;
            // callers reparent it afterward.
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = scale;
            // Every quad uses the runtime's shared quad mesh.
            go.AddComponent<MeshFilter>().sharedMesh = VfxRuntime.QuadMesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Shared textured material; the color goes through a property block instead of a material clone.
            mr.sharedMaterial = Textured(mat, tex);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The tint goes through a MaterialPropertyBlock, so every quad with the same base
            // material and texture keeps sharing the one clone from Textured.
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor(BaseColorId, color);
            mr.SetPropertyBlock(mpb);
            return go;
        }

        // ---- Projectile body: core + glow quads + trail particles ----
        public static void ProjectileBody(Transform t, Color color, string style)
        {
            // Bright core quad (facing screen)
            var core = Quad("Core", t.position, Quaternion.identity, Additive,
                            K(style == "fire" ? "muzzle_02" : "star_09", SoftCircle),
                            Color.Lerp(color, Color.white, 0.5f), Vector3.one * 0.7f);
            // SetParent with worldPositionStays true keeps the core where it was created and makes
            // it move with the projectile from then on. Each call to ProjectileBody adds a new set
            // of children.
            core.transform.SetParent(t, true);
            core.AddComponent<Billboard>();

            // Outer glow
            var glow = Quad("Glow", t.position, Quaternion.identity, Additive, K("circle_05", SoftCircle),
                            color * 0.8f, Vector3.one * 1.4f);
            // The outer glow is twice the core's size, at 80% of the color, and like the core it
            // gets a Billboard.
            glow.transform.SetParent(t, true);
            glow.AddComponent<Billboard>();

            // Trail particles emitted by distance
            var ps = NewSystem("Trail", t.position, Textured(Additive, SoftCircle), 1f, loop: true);
            // The trail system loops and is parented, so it lasts as long as the projectile
            // object.
            ps.transform.SetParent(t, true);
            var m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            m.startColor = color;
            // Fire trails get a negative gravity of −0.3, so their particles rise; other trails
            // sink slightly with 0.2.
            m.gravityModifier = style == "fire" ? -0.3f : 0.2f;
            var em = ps.emission;
            em.enabled = true;
            // Emission is by distance only: 8 particles per unit traveled and none while the
            // projectile stands still. Because the system simulates in world space, emitted
            // particles stay behind as the trail.
            em.rateOverTime = 0f;
            em.rateOverDistance = 8f;
            Sphere(ps, 0.15f);
            // Each particle fades from the color moved 30% toward white to half the color and
            // shrinks to nothing.
            ColorFade(ps, Color.Lerp(color, Color.white, 0.3f), color * 0.5f, 0.9f);
            SizeCurve(ps, 1f, 0f);
            // Play comes last, after every module is set.
            ps.Play();
        }

        // ---- Loot beam: spinning light beams + ground ring + rising sparkles ----
        public static void LootBeam(Transform parent, Color color, float intensity)
        {
            // The beam alpha is 0.9·intensity. From intensity 1.5 the taller layout is used:
            // height 5.8 instead of 2.6, an inner counter-rotating pair, a larger ground ring, and
            // denser, longer-lived sparkles.
            var c = color; c.a = 0.9f * intensity;

            // Crossed beams
            var spin = new GameObject("Spin");
            // The Spin child is parented without changing its local pose and turns 40 degrees per
            // second around Y through Rotator; the beams placed under it turn with it.
            spin.transform.SetParent(parent, false);
            spin.AddComponent<Rotator>().degreesPerSecond = new Vector3(0f, 40f, 0f);
            float h = intensity >= 1.5f ? 5.8f : 2.6f;
            // The width grows linearly with intensity: 0.75 at intensity 1 and 1.025 at 1.5.
            float w = 0.55f * intensity + 0.2f;
            for (int i = 0; i < 2; i++)
            {
                // Each beam is created in world space and then reparented with worldPositionStays
                // false. The local position (half the height up) and the local yaw assigned
                // afterward are what count, and the two beams sit 90 degrees apart in a cross.
                var b = Quad("Beam" + i, parent.position + Vector3.up * (h * 0.5f),
                             Quaternion.Euler(0f, i * 90f, 0f), Additive, BeamTex, c,
                             new Vector3(w, h, 1f));
                b.transform.SetParent(spin.transform, false);
                b.transform.localPosition = Vector3.up * (h * 0.5f);
                b.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
            }

            if (intensity >= 1.5f)
            {
                // The inner pair turns the other way at 65 degrees per second. It sits 45 degrees
                // off the outer cross, is 0.45 times as wide and 15% taller, and uses the color
                // moved 65% toward white.
                var spin2 = new GameObject("InnerSpin");
                spin2.transform.SetParent(parent, false);
                spin2.AddComponent<Rotator>().degreesPerSecond = new Vector3(0f, -65f, 0f);
                for (int i = 0; i < 2; i++)
                {
                    var core = Quad("CoreBeam" + i, parent.position + Vector3.up * (h * 0.55f),
                                Quaternion.Euler(0f, i * 90f + 45f, 0f), Additive, BeamTex,
                                Color.Lerp(color, Color.white, 0.65f), new Vector3(w * 0.45f, h * 1.15f, 1f));
                    core.transform.SetParent(spin2.transform, false);
                    core.transform.localPosition = Vector3.up * (h * 0.55f);
                    core.transform.localRotation = Quaternion.Euler(0f, i * 90f + 45f, 0f);
                }
            }

            // Ground ring
            var ring = Quad("Ring", parent.position + Vector3.up * 0.05f, Quaternion.Euler(90f, 0f, 0f),
                            Additive, K("circle_02", RingTex), c * 0.8f,
                            Vector3.one * (intensity >= 1.5f ? 2f : 1.2f));
            // The ring keeps its flat world rotation while its local position is reset to 0.05
            // above the parent.
            ring.transform.SetParent(parent, true);
            ring.transform.localPosition = Vector3.up * 0.05f;

            // Rising sparkles
            if (intensity > 0.6f)
            {
                // Sparkles appear only above intensity 0.6. After parenting, the system's world
                // rotation is set to face up, so the 12-degree cone emits upward whatever the
                // parent's tilt was at creation.
                var sp = NewSystem("Sparkle", parent.position, Textured(Additive, SoftCircle), 1f, loop: true);
                sp.transform.SetParent(parent, true);
                sp.transform.localPosition = Vector3.zero;
                var m = sp.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, intensity >= 1.5f ? 2.2f : 1.4f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, intensity >= 1.5f ? 1.8f : 1f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.06f, intensity >= 1.5f ? 0.24f : 0.16f);
                m.startColor = color;
                var em = sp.emission;
                em.enabled = true;
                // 22 sparkles per second in the tall layout, otherwise 9.
                em.rateOverTime = intensity >= 1.5f ? 22f : 9f;
                Cone(sp, 12f, 0.35f);
                sp.transform.rotation = Quaternion.LookRotation(Vector3.up);
                ColorFade(sp, Color.white, color, 0.9f);
                SizeCurve(sp, 1f, 0f);
                sp.Play();
            }
        }

        // ---- Weapon trail at the blade tip (starts with emitting off) ----
        public static TrailRenderer WeaponTrail(Transform parent, Vector3 localTip, Color color)
        {
            // The trail object sits at localTip in the parent's local space, so it follows the
            // weapon.
            var go = new GameObject("WeaponTrail");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localTip;
            var tr = go.AddComponent<TrailRenderer>();
            // A trail of 0.16 s with a new point every 0.03 units, camera-facing, with its texture
            // stretched once along its length.
            tr.time = 0.16f;
            tr.minVertexDistance = 0.03f;
            // Wide at the head, tapering to the end
            tr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.42f), new Keyframe(0.5f, 0.22f), new Keyframe(1f, 0.02f));
            // The width curve tapers from 0.42 at the head through 0.22 at the middle to 0.02 at
            // the tail, with a multiplier of 1.
            tr.widthMultiplier = 1f;
            tr.numCornerVertices = 1;
            tr.numCapVertices = 1;
            tr.alignment = LineAlignment.View;
            tr.textureMode = LineTextureMode.Stretch;
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.receiveShadows = false;
            // Every weapon trail shares TrailMat; each trail's tint comes from its own gradient,
            // not from the material.
            tr.sharedMaterial = TrailMat;
            // The color runs from 60% toward white at the head to the plain color. Alpha goes from
            // 0.95 to 0.45 at the middle and 0 at the tail.
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.Lerp(color, Color.white, 0.6f), 0f),
                    new GradientColorKey(color, 0.5f),
                    new GradientColorKey(color, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0.45f, 0.5f),
                    new GradientAlphaKey(0f, 1f),
                });
            tr.colorGradient = grad;
            // The trail starts with emitting off and is cleared, so nothing is drawn until the
            // caller sets emitting to true. Points gathered while the object was being placed are
            // discarded.
            tr.emitting = false;
            tr.Clear();
            return tr;
        }

        // ---- Staff orb: pulsing core + sparkles, point light from tier 3 ----
        public static GameObject StaffOrb(Transform parent, Vector3 localPos, Color color, int tier)
        {
            // The root is parented with worldPositionStays false, so localPos is read in the
            // staff's space.
            var root = new GameObject("StaffOrb");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPos;

            // The core size grows with tier, clamped to 1–8: tier 3 gives 0.28 and tier 10 reaches
            // the cap of 0.38. The sparkle rate and the light below use tier unclamped, so tier 10
            // gives 26 sparkles per second.
            float baseSize = 0.22f + 0.02f * Mathf.Clamp(tier, 1, 8);

            // Core
            var core = NewSystem("Core", root.transform.position, Textured(Additive, K("star_05", SoftCircle)), 1f, loop: true);
            core.transform.SetParent(root.transform, false);
            core.transform.localPosition = Vector3.zero;
            var m1 = core.main;
            // The core simulates in Local space, replacing NewSystem's World setting, so its
            // particles move with the staff. It emits six motionless particles per second at the
            // center, with the shape module off. Each swells from 0.7 to 1 times its start size
            // and shifts from the whitened color to the plain one.
            m1.simulationSpace = ParticleSystemSimulationSpace.Local;
            m1.startLifetime = 0.6f;
            m1.startSpeed = 0f;
            m1.startSize = new ParticleSystem.MinMaxCurve(baseSize * 0.8f, baseSize * 1.15f);
            m1.startColor = new Color(color.r, color.g, color.b, 0.85f);
            var e1 = core.emission;
            e1.enabled = true;
            e1.rateOverTime = 6f;
            var s1 = core.shape;
            s1.enabled = false;
            ColorFade(core, Color.Lerp(color, Color.white, 0.5f), color, 1f);
            SizeCurve(core, 0.7f, 1f);
            core.Play();

            // Small sparkles
            var sparkle = NewSystem("Sparkle", root.transform.position, Textured(Additive, SoftCircle), 1f, loop: true);
            sparkle.transform.SetParent(root.transform, false);
            sparkle.transform.localPosition = Vector3.zero;
            var m2 = sparkle.main;
            m2.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            m2.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
            m2.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.05f);
            m2.startColor = color;
            var e2 = sparkle.emission;
            e2.enabled = true;
            // The sparkles keep NewSystem's World space, so they drift off and are left behind as
            // the staff moves. They spawn within a sphere of 0.6·baseSize at 6 + 2·tier per
            // second, 12 at tier 3.
            e2.rateOverTime = 6f + 2f * tier;
            var s2 = sparkle.shape;
            s2.enabled = true;
            s2.shapeType = ParticleSystemShapeType.Sphere;
            s2.radius = baseSize * 0.6f;
            ColorFade(sparkle, Color.white, color, 0.9f);
            SizeCurve(sparkle, 1f, 0f);
            sparkle.Play();

            // Tier 3+: point light
            if (tier >= 3)
            {
                // From tier 3 up, a point light without shadows is added, with intensity 0.8 +
                // 0.12·tier and range 2.2 + 0.15·tier. Tier 3 gives 1.16 and 2.65, tier 5 gives
                // 1.4 and 2.95.
                var lightGo = new GameObject("Glow");
                lightGo.transform.SetParent(root.transform, false);
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = color;
                light.intensity = 0.8f + 0.12f * tier;
                light.range = 2.2f + 0.15f * tier;
                light.shadows = LightShadows.None;
            }
            return root;
        }

        // ---- Weapon aura by tier: sparkles along the blade; tier 4+ adds energy sparks and a point light ----
        public static GameObject WeaponAura(Transform parent, Color color, int tier)
        {
            // The root sits at the parent's origin, and every particle system under it switches to
            // Local space so its particles stay on the weapon.
            var root = new GameObject("WeaponAura");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Vector3.zero;

            // Sparkles along the blade, more with higher tier
            var sparkle = NewSystem("Sparkle", parent.position, Textured(Additive, SoftCircle), 1f, loop: true);
            sparkle.transform.SetParent(root.transform, false);
            sparkle.transform.localPosition = Vector3.zero;
            var m = sparkle.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.12f, 0.45f);
            // The maximum sparkle size is 0.06 + 0.025·tier and the rate is 6 + 6·tier. Tier 1
            // gives 0.085 and 12 per second, tier 4 gives 0.16 and 30 per second; tier is not
            // clamped.
            m.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.06f + 0.025f * tier);
            m.startColor = color;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            var em = sparkle.emission;
            em.enabled = true;
            em.rateOverTime = 6f + 6f * tier;
            var sh = sparkle.shape;
            sh.enabled = true;
            // A box of 0.14 × 1 × 0.14 shifted 0.5 up local Y spans Y 0 to 1. The parent's local
            // axes and scale decide where that lands on the weapon.
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(0.14f, 1f, 0.14f);
            sh.position = new Vector3(0f, 0.5f, 0f);
            ColorFade(sparkle, Color.white, color, 0.9f);
            SizeCurve(sparkle, 1f, 0f);
            sparkle.Play();

            // Energy sparks
            if (tier >= 4)
            {
                // From tier 4, energy sparks with the spark texture are added: 10 per second, or
                // 18 from tier 5. They use a slightly larger box reaching Y 1.1 and shrink from
                // 1.2 times their start size.
                var energy = NewSystem("EnergySparks", parent.position, Textured(Additive, SparkTex), 1f, loop: true);
                energy.transform.SetParent(root.transform, false);
                energy.transform.localPosition = Vector3.zero;
                var e = energy.main;
                e.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.75f);
                e.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
                e.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
                e.startColor = Color.Lerp(color, Color.white, 0.5f);
                e.simulationSpace = ParticleSystemSimulationSpace.Local;
                var em2 = energy.emission;
                em2.enabled = true;
                em2.rateOverTime = tier >= 5 ? 18f : 10f;
                var sh2 = energy.shape;
                sh2.enabled = true;
                sh2.shapeType = ParticleSystemShapeType.Box;
                sh2.scale = new Vector3(0.16f, 1.1f, 0.16f);
                sh2.position = new Vector3(0f, 0.55f, 0f);
                ColorFade(energy, Color.white, color, 0.9f);
                SizeCurve(energy, 1.2f, 0f);
                energy.Play();
            }

            // Point light, brighter at tier 5
            if (tier >= 4)
            {
                // The light sits at 0.55 up, the middle of the spark box. It has intensity 2.2 and
                // range 2.6 at tier 4, and 3 and 3.4 from tier 5.
                var lightGo = new GameObject("Glow");
                lightGo.transform.SetParent(root.transform, false);
                lightGo.transform.localPosition = new Vector3(0f, 0.55f, 0f);
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = color;
                light.intensity = tier >= 5 ? 3f : 2.2f;
                light.range = tier >= 5 ? 3.4f : 2.6f;
                light.shadows = LightShadows.None;
            }
            return root;
        }

        // ---- Level-up: golden rings + light pillars + rising glow + stars ----
        public static void LevelUp(Transform t)
        {
            // A null t also returns. t is read only for its position at this moment, and every
            // piece below is spawned at that fixed point.
            var rt = VfxRuntime.Get();
            if (rt == null || t == null) return;
            Color gold = new Color(1f, 0.85f, 0.35f);
            Vector3 center = t.position;

            // Ground rings + light
            Ground(rt, Add("circle_03", RingTex), center, 0.5f, 6f, gold, 0.7f, -1f);
            // A gold ring grows to 6 over 0.7 s and a rune ring grows from 2 to 4.5 over 1 s,
            // together with a 1 s light of intensity 6 and range 8.
            Ground(rt, Add("magic_01", RingTex), center, 2f, 4.5f, gold, 1f, -1f).fadeIn = 0.1f;
            rt.FlashLight(center, gold, 6f, 8f, 1f);

            // Two crossed light pillars
            for (int i = 0; i < 2; i++)
            {
                // Two pillars stand crossed at 45 and 135 degrees, centered 2.2 up. Over 1.2 s
                // they narrow from 1.6 to 0.5 wide while growing from 4.5 to 6.5 tall. Forty
                // rising glow particles and six stars follow.
                rt.Spawn(Textured(Additive, BeamTex), center + Vector3.up * 2.2f,
                         Quaternion.Euler(0f, i * 90f + 45f, 0f),
                         new Vector3(1.6f, 4.5f, 1f), new Vector3(0.5f, 6.5f, 1f),
                         gold, 1.2f).fadeIn = 0.1f;
            }

            // Rising glow
            for (int i = 0; i < 40; i++)
                rt.Emit(rt.Glow, center + Random.insideUnitSphere * 0.8f,
                    Vector3.up * Random.Range(2f, 5f) + Random.insideUnitSphere,
                    Random.Range(0.12f, 0.3f), Random.Range(0.8f, 1.5f), gold);

            // Stars
            for (int i = 0; i < 6; i++)
                rt.Emit(rt.Stars, center + Vector3.up * Random.Range(0.5f, 2.5f),
                    Random.insideUnitSphere * 1.5f, 0.35f, 0.9f, Color.Lerp(gold, Color.white, 0.4f),
                    Random.Range(0f, 90f));
        }

        // ---- Dash trail ----
        public static void DashTrail(Transform t, Color color, float duration)
        {
            var rt = VfxRuntime.Get();
            if (rt == null || t == null) return;
            // Registers a DashTrail job at the current position with radius 0.3 and rate value 60.
            // It passes t as the job's transform, where the area jobs pass null.
            rt.AddJob(VfxRuntime.JobKind.DashTrail, t.position, 0.3f, color, duration, 60f, t);
        }

        // ---- Item pickup: rising glow ----
        public static void Pickup(Vector3 pos, Color color)
        {
            var rt = VfxRuntime.Get();
            if (rt == null) return;
            // Fourteen small glow particles start within 0.2 of pos and rise at 1.5–3.5 with some
            // sideways scatter.
            for (int i = 0; i < 14; i++)
                rt.Emit(rt.Glow, pos + Random.insideUnitSphere * 0.2f,
                    Vector3.up * Random.Range(1.5f, 3.5f) + Random.insideUnitSphere * 0.8f,
                    Random.Range(0.08f, 0.25f), Random.Range(0.3f, 0.6f), color);
        }

        // ---- Torch flame: fire + embers + optional flickering light ----
        // scale sizes the flame and the light; withLight = false skips the light.
        public static GameObject TorchFlame(Transform parent, Vector3 localPos, float scale,
                                            bool withLight = true)
        {
            // The root is parented without changing its local pose and placed at localPos in the
            // parent's space.
            var root = new GameObject("Flame");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPos;

            // Fire
            var fire = NewSystem("Fire", root.transform.position, Textured(Additive, SoftCircle), 1f, loop: true);
            fire.transform.SetParent(root.transform, false);
            fire.transform.localPosition = Vector3.zero;
            // Turning −90 degrees about X points the cone's local Z straight up, so both fire and
            // embers emit upward.
            fire.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var m = fire.main;
            // scale drives the flame linearly. At scale 1 lifetime is 0.6–0.9 s and size 0.25–0.5;
            // at scale 2 lifetime is 1–1.6 s and size 0.5–1.
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f * scale + 0.2f, 0.7f * scale + 0.2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.25f * scale, 0.5f * scale);
            m.startColor = new Color(1f, 0.75f, 0.3f);
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = fire.emission;
            em.enabled = true;
            // 26 particles per second from a 12-degree cone whose base radius is 0.09·scale.
            em.rateOverTime = 26f;
            Cone(fire, 12f, 0.09f * scale);
            // Alpha starts at 0 and peaks at 15% of the particle's life, so particles fade in at
            // the base. It drops to 0.7 by 60% and ends at 0, while the color runs from pale
            // yellow through orange to deep red.
            var co = fire.colorOverLifetime;
            co.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.95f, 0.6f), 0f),
                    new GradientColorKey(new Color(1f, 0.55f, 0.15f), 0.45f),
                    new GradientColorKey(new Color(0.8f, 0.15f, 0.05f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f),
                });
            co.color = grad;
            // Particles shrink to 15% of their start size.
            SizeCurve(fire, 1f, 0.15f);
            // An extra world-space upward velocity of 0.8–1.6 is added to the start speed, so the
            // flame keeps rising even when the parent is tilted. X and Z are left at 0.
            var vel = fire.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            fire.Play();

            // Embers
            var embers = NewSystem("Embers", root.transform.position, Textured(Additive, SoftCircle), 1f, loop: true);
            // The embers are sparse (5 per second), longer-lived (0.8–1.6 s), come from a wider
            // 25-degree cone and ignore scale. Noise with strength 0.6 and frequency 0.6 makes
            // them wander.
            embers.transform.SetParent(root.transform, false);
            embers.transform.localPosition = Vector3.zero;
            embers.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var m2 = embers.main;
            m2.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            m2.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            m2.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            m2.startColor = new Color(1f, 0.6f, 0.2f);
            var em2 = embers.emission;
            em2.enabled = true;
            em2.rateOverTime = 5f;
            Cone(embers, 25f, 0.1f);
            ColorFade(embers, new Color(1f, 0.8f, 0.4f), new Color(1f, 0.3f, 0.05f), 0.9f);
            var noise = embers.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.6f);
            noise.frequency = 0.6f;
            embers.Play();

            // Warm flickering light
            if (withLight)
            {
                // The light is placed 0.3 above the flame and uses a RuntimeLight with intensity
                // 6·scale, range 9·scale and flicker 0.5·scale. It is skipped entirely when
                // withLight is false.
                var lightGo = new GameObject("TorchLight");
                lightGo.transform.SetParent(root.transform, false);
                lightGo.transform.localPosition = Vector3.up * 0.3f;
                var rl = lightGo.AddComponent<RuntimeLight>();
                rl.color = new Color(1f, 0.62f, 0.3f);
                rl.intensity = 6f * scale;
                rl.range = 9f * scale;
                rl.flicker = 0.5f * scale;
            }
            return root;
        }

        // ---- Afterimage ghost of the source ----
        public static void GhostAfterimage(Transform source, Color tint, float duration = 0.32f)
        {
            var rt = VfxRuntime.Get();
            if (rt == null || source == null) return;
            // A null source returns before anything is spawned; tint and duration are passed to
            // SpawnGhost unchanged.
            rt.SpawnGhost(source, tint, duration);
        }
    }
}
