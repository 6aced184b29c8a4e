/*
 * Builds and replays the runtime visuals for enemies, resolving each material lazily from the
 * library asset and falling back to a material made in play mode. Short effects go through Puff,
 * Chunks and Decal, which rent a particle system from a per-kind stack, reconfigure it for this
 * call, play it, and hand it back through Return. Rent fixes everything that never changes per
 * kind, so the play methods only need to overwrite per-call values; every value a play method
 * touches must be set on every call, because a rented system keeps whatever the last call left.
 * Auras and projectile bodies are built fresh under a caller-owned parent and are not pooled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>Enemy effect runtime. Materials come from the Resources/Enemies/EnemyFxLibrary
    /// asset when present; every getter falls back to a material built at runtime.</summary>
    public static class EnemyFx
    {
        /// <summary>
        /// Cached shader property ID, shared by Tint and ConfigureOpaqueParticle so the string is
        /// hashed only once.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        // ---------------- library + materials ----------------

        static EnemyFxLibrary lib;
        static bool libLoaded;

        /// <summary>
        /// Loaded lazily. Because the check also tests lib == null, a missing asset is looked up
        /// again through Resources on every access rather than only once.
        /// </summary>
        public static EnemyFxLibrary Lib
        {
            get
            {
                if (!libLoaded || lib == null)
                {
                    libLoaded = true;
                    lib = Resources.Load<EnemyFxLibrary>("Enemies/EnemyFxLibrary");
                }
                return lib;
            }
            // Assigning null clears the loaded flag, so the next get goes back to Resources.
            // Materials already cached by Pick keep their value after Lib is replaced.
            set { lib = value; libLoaded = value != null; }
        }

        /// <summary>
        /// Per-material caches filled on first access by Pick or ChunkMat; once set, they win over
        /// whatever the library holds later.
        /// </summary>
        static Material telegraphMat, telegraphAddMat, glowMat, smokeMat, scorchMat, runeMat,
                        sparkMat, flameMat, ringMat, chunkMat, dirtMat;
        static MaterialPropertyBlock mpb;

        /// <summary>
        /// Resolution order is cache, then the library slot, then a new material, so a library
        /// material is reused as is and only gaps in the library cost a runtime material. Outside
        /// play mode with no cache and no library entry the result is null, and callers hand that
        /// null straight to renderers.
        /// </summary>
        static Material Pick(ref Material cache, Material fromLib, bool additive, Texture tex, string name)
        {
            if (cache != null) return cache;
            if (fromLib != null) { cache = fromLib; return cache; }
            // Never mint materials outside play mode.
            if (!Application.isPlaying) return null;
            cache = VfxFactory.MakeParticleMaterial(additive, tex, name);
            // DontSave keeps the runtime material out of saved scenes and assets.
            cache.hideFlags = HideFlags.DontSave;
            return cache;
        }

        /// <summary>
        /// Each getter passes its own cache field, its library slot, whether to blend additively,
        /// its texture and a name; only the first call per material reaches VfxFactory.
        /// </summary>
        public static Material TelegraphMat => Pick(ref telegraphMat, Lib != null ? Lib.telegraph : null, false, null, "EnemyTelegraph_Runtime");
        public static Material TelegraphAddMat => Pick(ref telegraphAddMat, Lib != null ? Lib.telegraphAdd : null, true, null, "EnemyTelegraphAdd_Runtime");
        public static Material GlowMat => Pick(ref glowMat, Lib != null ? Lib.glow : null, true, VfxFactory.SoftCircle, "EnemyGlow_Runtime");
        public static Material SmokeMat => Pick(ref smokeMat, Lib != null ? Lib.smoke : null, false, VfxFactory.Smoke, "EnemySmoke_Runtime");
        public static Material ScorchMat => Pick(ref scorchMat, Lib != null ? Lib.scorch : null, false, VfxFactory.SoftCircle, "EnemyScorch_Runtime");
        public static Material RuneMat => Pick(ref runeMat, Lib != null ? Lib.rune : null, true, VfxFactory.RingTex, "EnemyRune_Runtime");
        public static Material SparkMat => Pick(ref sparkMat, Lib != null ? Lib.spark : null, true, VfxFactory.SparkTex, "EnemySpark_Runtime");
        public static Material FlameMat => Pick(ref flameMat, Lib != null ? Lib.flame : null, true, VfxFactory.SoftCircle, "EnemyFlame_Runtime");
        public static Material RingMat => Pick(ref ringMat, Lib != null ? Lib.ring : null, true, VfxFactory.RingTex, "EnemyRing_Runtime"); // additive

        public static Material DirtMat => Pick(ref dirtMat, Lib != null ? Lib.dirt : null, false, VfxFactory.Smoke, "EnemyDirt_Runtime"); // earth-scatter puffs

        /// <summary>Opaque lit material for the debris shards. Library asset when baked, else
        /// URP Particles/Simple Lit switched to opaque, else a plain particle material.</summary>
        public static Material ChunkMat
        {
            get
            {
                // ChunkMat repeats Pick's order by hand because its fallback needs a specific
                // shader rather than the generic particle material.
                if (chunkMat != null) return chunkMat;

                if (Lib != null && Lib.chunk != null)
                {
                    chunkMat = Lib.chunk;
                    return chunkMat;
                }

                // Edit mode with no library chunk returns null without caching, so a later
                // play-mode call still builds one.
                if (!Application.isPlaying) return null;

                Shader s = Shader.Find("Universal Render Pipeline/Particles/Simple Lit");
                // When the URP Simple Lit particle shader is not found, a plain particle material
                // on a white texture stands in, and it is not switched to opaque.
                if (s != null) { chunkMat = new Material(s) { name = "EnemyChunk_Runtime" }; ConfigureOpaqueParticle(chunkMat); }
                else chunkMat = VfxFactory.MakeParticleMaterial(false, VfxFactory.WhiteTex, "EnemyChunk_Runtime");
                chunkMat.hideFlags = HideFlags.DontSave;
                return chunkMat;
            }
        }

        /// <summary>Switch a URP particle material to opaque: ZWrite on, One/Zero blending,
        /// no alpha keywords, render queue 2000, base color white.</summary>
        public static void ConfigureOpaqueParticle(Material m)
        {
            if (m == null) return;
            // Surface 0 and Blend 0 select the opaque alpha mode in URP's particle shaders, and
            // the matching blend factors below must agree with them, or the material renders as
            // blended despite the tag.
            m.SetFloat("_Surface", 0f);
            m.SetFloat("_Blend", 0f);
            m.SetFloat("_ColorMode", 0f);
            // Cull 0 is CullMode.Off, so both sides of each shard face draw.
            m.SetFloat("_Cull", 0f);
            m.SetFloat("_ZWrite", 1f);
            m.SetFloat("_AlphaClip", 0f);
            m.SetFloat("_SrcBlend", 1f);            // One
            m.SetFloat("_DstBlend", 0f);            // Zero
            m.SetFloat("_SrcBlendAlpha", 1f);
            m.SetFloat("_DstBlendAlpha", 0f);
            m.SetFloat("_SoftParticlesEnabled", 0f);
            m.SetOverrideTag("RenderType", "Opaque");
            m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.DisableKeyword("_ALPHAMODULATE_ON");
            // Queue 2000 is Unity's Geometry queue, so shards sort with opaque scene objects
            // instead of transparents.
            m.renderQueue = 2000;
            if (m.HasProperty(BaseColorId)) m.SetColor(BaseColorId, Color.white);
        }

        /// <summary>
        /// Colors one renderer without touching its shared material, so many quads can share a
        /// single material with different tints. The renderer's whole property block is replaced,
        /// so only _BaseColor ends up overridden.
        /// </summary>
        public static void Tint(Renderer r, Color c)
        {
            if (r == null) return;
            // The single static block is reused for every call; Clear drops the previous
            // renderer's values before this one's color goes in.
            if (mpb == null) mpb = new MaterialPropertyBlock();
            mpb.Clear();
            mpb.SetColor(BaseColorId, c);
            r.SetPropertyBlock(mpb);
        }

        // ---------------- primitive quad ----------------

        static Mesh quad;
        public static Mesh QuadMesh
        {
            get
            {
                // Built once and shared by every quad renderer; the mesh is never edited after
                // this.
                if (quad != null) return quad;
                quad = new Mesh { name = "EnemyFxQuad" };
                quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
                quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                // Both triangles wind so their normal comes out as -Z, which makes the visible
                // side the one seen when looking along the quad's +Z axis.
                quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                quad.RecalculateNormals(); quad.RecalculateBounds();
                quad.hideFlags = HideFlags.DontSave;
                return quad;
            }
        }

        /// <summary>Unit quad (1x1) facing +Z. Billboarded quads face the camera; flat
        /// quads are laid on the ground (rotated 90 about X). Scale via localScale.</summary>
        public static MeshRenderer MakeQuad(string name, Transform parent, Material mat, Color color,
                                            float size, bool billboard, bool flat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * size;
            // Rotating 90 degrees about X turns the -Z normal into +Y, so a flat quad lies on the
            // ground and is seen from above.
            if (flat) go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Tint runs before Billboard is added, so the color is in place from the first frame.
            Tint(r, color);
            if (billboard) go.AddComponent<Billboard>();
            return r;
        }

        /// <summary>
        /// Ground-mark alpha: invisible at birth, fully opaque by 4% of the lifetime, 0.85 at 70%,
        /// gone at the end. A 10 s decal reaches full strength after 0.4 s.
        /// </summary>
        static Gradient decalGradient;
        static Gradient DecalFade
        {
            get
            {
                if (decalGradient == null)
                {
                    decalGradient = new Gradient();
                    decalGradient.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0), new GradientAlphaKey(1f, 0.04f), new GradientAlphaKey(0.85f, 0.7f), new GradientAlphaKey(0f, 1) });
                }
                return decalGradient;
            }
        }

        static Mesh chunkMesh;
        /// <summary>Asymmetric debris shard: an irregular double pyramid with no radial
        /// symmetry, so each particle reads as a rock chip at whatever orientation it spins
        /// to. Cached; marked DontSave like the quad.</summary>
        public static Mesh ChunkMesh
        {
            get
            {
                if (chunkMesh != null) return chunkMesh;
                // Apex and bottom are pushed slightly off the vertical axis and the four ring
                // points sit at different radii and heights, which is what breaks the symmetry.
                Vector3 apex = new Vector3(0.04f, 0.32f, -0.03f);
                Vector3 bot = new Vector3(-0.03f, -0.3f, 0.02f);
                Vector3[] ring = {
                    new Vector3(0.50f, 0.02f, 0.05f), new Vector3(0.02f, -0.04f, 0.42f),
                    new Vector3(-0.46f, 0.05f, -0.02f), new Vector3(0.03f, 0f, -0.5f)
                };
                // 4 ring edges times 2 triangles times 3 vertices gives 24. Every triangle gets
                // its own three vertices, so each face keeps one flat normal and the shard reads
                // as faceted; a longer ring would overrun these arrays.
                var v = new Vector3[24]; var n = new Vector3[24]; var t = new int[24]; int k = 0;
                for (int i = 0; i < 4; i++)
                {
                    // Ring points run +X, +Z, -X, -Z, and the modulo closes the ring back to the
                    // first point.
                    Vector3 a = ring[i], b = ring[(i + 1) % 4];
                    // The upper face passes (apex, b, a) and the lower one (bot, a, b); the
                    // swapped order keeps both halves' normals pointing outward. For the first
                    // upper face the cross product is about (0.13, 0.21, 0.16), outward and
                    // upward.
                    AddTri(v, n, t, ref k, apex, b, a);
                    AddTri(v, n, t, ref k, bot, a, b);
                }
                chunkMesh = new Mesh { name = "EnemyChunk" };
                chunkMesh.vertices = v; chunkMesh.normals = n; chunkMesh.triangles = t;
                chunkMesh.RecalculateBounds();
                chunkMesh.hideFlags = HideFlags.DontSave;
                return chunkMesh;
            }
        }
        /// <summary>
        /// Appends one triangle at slot k: three vertices, one normal from the cross product of its
        /// edges, and indices equal to the slots, so the index list is simply 0..23 in order. It
        /// advances k by 3.
        /// </summary>
        static void AddTri(Vector3[] v, Vector3[] n, int[] t, ref int k, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 nrm = Vector3.Cross(b - a, c - a).normalized;
            v[k] = a; v[k + 1] = b; v[k + 2] = c;
            n[k] = n[k + 1] = n[k + 2] = nrm;
            t[k] = k; t[k + 1] = k + 1; t[k + 2] = k + 2; k += 3;
        }

        // ---------------- pooled one-shot puffs ----------------

        public enum PuffKind { Smoke, Glow, Spark, Chunk, Decal, Dirt }
        /// <summary>
        /// One stack per PuffKind, indexed by the enum's integer value, so the array length and
        /// order must match the enum.
        /// </summary>
        static readonly Stack<ParticleSystem>[] pools = { new Stack<ParticleSystem>(), new Stack<ParticleSystem>(), new Stack<ParticleSystem>(), new Stack<ParticleSystem>(), new Stack<ParticleSystem>(), new Stack<ParticleSystem>() };
        static Transform poolRoot;

        static Gradient fadeGradient;
        static Gradient Fade
        {
            get
            {
                if (fadeGradient == null)
                {
                    fadeGradient = new Gradient();
                    // Puff alpha: fades in by 12% of lifetime, eases to 0.7 at the midpoint and
                    // out to zero at the end.
                    fadeGradient.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1) });
                }
                return fadeGradient;
            }
        }

        /// <summary>
        /// Returns a ready, active system of the requested kind: a pooled one when available,
        /// otherwise a new one fully configured for that kind.
        /// </summary>
        static ParticleSystem Rent(PuffKind kind)
        {
            var stack = pools[(int)kind];
            // Entries destroyed while idle (for example with their root) compare equal to null
            // through Unity's overloaded check and are skipped.
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                if (p != null) { p.gameObject.SetActive(true); return p; }
            }
            // The root is made on first need, or made again if it was destroyed. DontDestroyOnLoad
            // keeps pooled systems alive across scene loads.
            if (poolRoot == null)
            {
                var root = new GameObject("EnemyFxPool");
                Object.DontDestroyOnLoad(root);
                poolRoot = root.transform;
            }
            var go = new GameObject("EnemyPuff_" + kind);
            go.transform.SetParent(poolRoot, false);

            var ps = go.AddComponent<ParticleSystem>();
            // A newly added system would otherwise start playing under its default settings;
            // stopping and clearing first leaves it idle until a play method configures it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = false; main.duration = 1f;
            // World simulation leaves emitted particles where they were born, so moving the system
            // for its next use does not drag live particles along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The Callback stop action makes Unity send OnParticleSystemStopped to components on
            // this object once the burst ends and all particles have died.
            main.stopAction = ParticleSystemStopAction.Callback;
            // Caps sit above the largest burst each entry point allows: 4 for decals, 40 for
            // chunks and 60 for other puffs.
            main.maxParticles = (kind == PuffKind.Decal) ? 8 : 64;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var em = ps.emission; em.enabled = true; em.rateOverTime = 0f;
            // Placeholder burst. The play methods overwrite burst index 0 with SetBurst, which
            // needs an existing burst at that index.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 10) });
            var shape = ps.shape; shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.3f;
            // Opaque shards get no alpha fade; they vanish by shrinking instead, through their
            // size curve.
            var col = ps.colorOverLifetime; col.enabled = (kind != PuffKind.Chunk);
            col.color = new ParticleSystem.MinMaxGradient((kind == PuffKind.Decal) ? DecalFade : Fade);
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            AnimationCurve curve;
            switch (kind)
            {
                // Grows over life: a puff with start size 1 goes from 0.6 to 1.4.
                case PuffKind.Smoke:  curve = AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f); break;
                case PuffKind.Dirt:   curve = AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f); break;   // earth scatter swells too
                // Stays full size until 72% of lifetime, then shrinks to nothing, so shards leave
                // without needing transparency.
                case PuffKind.Chunk:  curve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.72f, 1f), new Keyframe(1f, 0f)); break; // chunks HOLD then shrink
                case PuffKind.Decal:  curve = new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.08f, 1f), new Keyframe(1f, 1.05f)); break; // mark pops open big and STAYS
                // Glow and Spark shrink from full size to 10% over their life.
                default:              curve = AnimationCurve.Linear(0f, 1f, 1f, 0.1f); break;
            }
            sol.size = new ParticleSystem.MinMaxCurve(1f, curve);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            switch (kind)
            {
                case PuffKind.Smoke:  pr.sharedMaterial = SmokeMat; break;
                case PuffKind.Dirt:   pr.sharedMaterial = DirtMat; break;
                case PuffKind.Glow:   pr.sharedMaterial = GlowMat; break;
                case PuffKind.Decal:  pr.sharedMaterial = ScorchMat; break;
                case PuffKind.Chunk:  pr.sharedMaterial = ChunkMat; break;
                default:              pr.sharedMaterial = SparkMat; break;
            }
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Render modes per kind: stretched velocity-lines for sparks, flat ground
            // billboards for decals, tumbling meshes for chunks.
            if (kind == PuffKind.Spark) { pr.renderMode = ParticleSystemRenderMode.Stretch; pr.lengthScale = 2.2f; pr.velocityScale = 0.03f; }
            else if (kind == PuffKind.Decal) { pr.renderMode = ParticleSystemRenderMode.HorizontalBillboard; pr.sortingFudge = 10f; }
            else if (kind == PuffKind.Chunk)
            {
                // Real 3D rock shards that tumble in flight and skitter on a ground plane.
                pr.renderMode = ParticleSystemRenderMode.Mesh; pr.mesh = ChunkMesh;
                pr.alignment = ParticleSystemRenderSpace.World;
                // Each axis starts at a random angle between 0 and 6.28, one full turn in radians,
                // so shards in the same burst never share an orientation.
                main.startRotation3D = true;
                main.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                main.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                // Separate spin of up to 9 radians per second either way on each axis gives the
                // tumble.
                var rot = ps.rotationOverLifetime; rot.enabled = true; rot.separateAxes = true;
                rot.x = new ParticleSystem.MinMaxCurve(-9f, 9f);
                rot.y = new ParticleSystem.MinMaxCurve(-9f, 9f);
                rot.z = new ParticleSystem.MinMaxCurve(-9f, 9f);
                // The floor is the system's only child, and Chunks finds it again with
                // GetChild(0); any child added before it would break that lookup.
                var floor = new GameObject("Floor").transform; floor.SetParent(go.transform, false);
                var coll = ps.collision; coll.enabled = true;
                coll.type = ParticleSystemCollisionType.Planes;
                // Collision planes use the transform's up axis as the plane normal, so this floor
                // is a horizontal plane wherever it is placed.
                coll.SetPlane(0, floor);
                coll.dampen = 0.45f; coll.bounce = 0.28f; coll.lifetimeLoss = 0f; // bouncy rock skittering, not a weak thud
                coll.radiusScale = 0.6f; coll.enableDynamicColliders = false;
            }

            // poolId records the stack this system belongs to and is what Return reads.
            go.AddComponent<EnemyFxPooled>().poolId = (int)kind;
            return ps;
        }

        /// <summary>
        /// Deactivates the finished system and pushes it back onto its kind's stack; anything
        /// without a particle system, with an invalid id, or arriving when the stack already holds
        /// 24 idle entries is destroyed instead.
        /// </summary>
        public static void Return(EnemyFxPooled p)
        {
            if (p == null) return;
            p.gameObject.SetActive(false);
            var ps = p.GetComponent<ParticleSystem>();
            if (ps != null && p.poolId >= 0 && p.poolId < pools.Length && pools[p.poolId].Count < 24) pools[p.poolId].Push(ps);
            else Object.Destroy(p.gameObject);
        }

        /// <summary>Play a one-shot burst at world pos.</summary>
        public static void Puff(Vector3 pos, Color color, PuffKind kind, int count,
                                float speedMin, float speedMax, float sizeMin, float sizeMax,
                                float life, float radius = 0.3f, float gravity = 0f,
                                bool upward = false, float spreadDeg = 35f)
        {
            // Nothing is rented outside play mode, so no pool objects or runtime materials are
            // made in the editor.
            if (!Application.isPlaying) return; // never mint runtime objects at edit time
            var ps = Rent(kind);
            if (ps == null) return;
            ps.transform.position = pos;
            // Facing the system's Z axis up points the cone below straight up; the sphere used
            // otherwise ignores rotation.
            ps.transform.rotation = upward ? Quaternion.LookRotation(Vector3.up) : Quaternion.identity;

            var main = ps.main;
            main.duration = Mathf.Max(0.1f, life);
            // Each particle lives between 60% and 100% of life, so a 1.1 s smoke puff lasts 0.66
            // to 1.1 s per particle.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = color;
            main.gravityModifier = gravity;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var shape = ps.shape;
            shape.shapeType = upward ? ParticleSystemShapeType.Cone : ParticleSystemShapeType.Sphere;
            // Cone angle is clamped to 1..89 degrees. Shape type, angle and radius are set on
            // every call because the rented system keeps whatever the last call left.
            shape.angle = Mathf.Clamp(spreadDeg, 1f, 89f);
            shape.radius = radius;
            var em = ps.emission;
            // Count is clamped to 1..60, so a count of 0 or less still emits one particle, and the
            // clamp keeps the short cast in range.
            em.SetBurst(0, new ParticleSystem.Burst(0f, (short)Mathf.Clamp(count, 1, 60)));
            ps.Play(true);
        }

        /// <summary>Burst of rock shards sprayed along `dir` in a cone of half-angle
        /// `spread` degrees, colored between `a` and `b`. The pooled floor plane sits at
        /// `groundY`; shards bounce and skitter on it, or soak in on first contact when
        /// `liquid` is set.</summary>
        public static void Chunks(Vector3 pos, Vector3 dir, float spread,
                                  Color a, Color b, int count,
                                  float speedMin, float speedMax, float sizeMin, float sizeMax,
                                  float life, float gravity, float groundY, bool liquid = false)
        {
            // Unlike Puff, a count of zero or less emits nothing.
            if (!Application.isPlaying || count <= 0) return; // edit-time safety
            var ps = Rent(PuffKind.Chunk);
            if (ps == null) return;
            ps.transform.position = pos;
            // A zero direction would give no usable look rotation, so straight up is used instead.
            // The floor child is placed after this move because it is parented; set earlier, it
            // would be carried along with the system. Its identity rotation keeps the plane level
            // whatever the spray direction, and the 0.02 lift keeps it just above groundY.
            ps.transform.rotation = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir) : Quaternion.LookRotation(Vector3.up);
            // Move the floor plane to ground level under the impact.
            if (ps.transform.childCount > 0)
                ps.transform.GetChild(0).SetPositionAndRotation(new Vector3(pos.x, groundY + 0.02f, pos.z), Quaternion.identity);

            var main = ps.main;
            main.duration = Mathf.Max(0.1f, life);
            // Lifetimes span 75% to 100% of life, a tighter range than Puff uses.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.75f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            // Each shard gets a random color between a and b.
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.gravityModifier = gravity;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = Mathf.Clamp(spread, 1f, 89f);
            // The emitter radius follows the shard size with a floor of 0.02; sizeMax 0.1 gives a
            // radius of 0.15.
            shape.radius = Mathf.Max(0.02f, sizeMax * 1.5f);
            var coll = ps.collision;
            // Both branches set all three collision values because the pooled system keeps the
            // last call's settings. A lifetime loss of 1 ends a liquid particle on its first
            // contact.
            if (liquid) { coll.bounce = 0f; coll.dampen = 1f; coll.lifetimeLoss = 1f; } // soak on contact
            else { coll.bounce = 0.28f; coll.dampen = 0.45f; coll.lifetimeLoss = 0f; }  // ground skitter: shards roll and settle
            var em = ps.emission;
            em.SetBurst(0, new ParticleSystem.Burst(0f, (short)Mathf.Clamp(count, 1, 40)));
            ps.Play(true);
        }

        /// <summary>Flat ground mark: up to four scorch particles laid on the ground at
        /// `groundPos`, holding for `life` and fading with the decal gradient.</summary>
        public static void Decal(Vector3 groundPos, Color color, float size, float life, int count = 1)
        {
            // Marks of size 0.01 or less are skipped.
            if (!Application.isPlaying || size <= 0.01f) return;
            var ps = Rent(PuffKind.Decal);
            if (ps == null) return;
            // Raised 0.05 above the ground point so the mark sits over the surface.
            ps.transform.position = groundPos + Vector3.up * 0.05f;
            ps.transform.rotation = Quaternion.identity;
            var main = ps.main;
            main.duration = Mathf.Max(0.1f, life);
            main.startLifetime = life;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.85f, size * 1.1f);
            main.startColor = color;
            main.gravityModifier = 0f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Several marks spread over a quarter of the size (size 2 gives radius 0.5); a single
            // mark sits almost exactly at the point.
            shape.radius = count > 1 ? size * 0.25f : 0.01f;
            // Turns the circle shape flat onto the ground plane. Start speed is zero, so particles
            // stay where they are born.
            shape.rotation = new Vector3(90f, 0f, 0f);
            var em = ps.emission;
            // At most four marks, within this kind's cap of 8.
            em.SetBurst(0, new ParticleSystem.Burst(0f, (short)Mathf.Clamp(count, 1, 4)));
            ps.Play(true);
        }

        // ---------------- per-enemy FX archetypes ----------------

        public static Color FamilyColor(EnemyFamily f)
        {
            // Unlisted families fall through to the default color.
            switch (f)
            {
                case EnemyFamily.Skeleton: return new Color(0.75f, 0.6f, 1f);
                case EnemyFamily.Ghost: return new Color(0.45f, 0.95f, 1f);
                case EnemyFamily.Golem: return new Color(0.55f, 0.5f, 0.45f);
                case EnemyFamily.Slime: return new Color(0.45f, 1f, 0.45f);
                case EnemyFamily.Dragon: return new Color(1f, 0.5f, 0.2f);
                case EnemyFamily.Insect: return new Color(0.7f, 0.75f, 0.4f);
                default: return new Color(0.55f, 0.47f, 0.38f);
            }
        }

        /// <summary>Per-archetype spawn rise: ground dust for every kind, plus rune glow
        /// for spectral/undead or a spark scatter for the rest.</summary>
        public static void SpawnBurst(Vector3 pos, EnemyFamily fam, float scale)
        {
            var fc = FamilyColor(fam);
            bool spectral = fam == EnemyFamily.Skeleton || fam == EnemyFamily.Ghost;
            // Dust darkened from the family color, with alpha 0.75. Arguments after the color and
            // kind are count 10, speed 0.6..1.8, size and radius scaled by scale, life 1.1 s, and
            // a slight negative gravity so the dust drifts up.
            Puff(pos + Vector3.up * 0.2f, new Color(fc.r * 0.7f, fc.g * 0.65f, fc.b * 0.6f, 0.75f), PuffKind.Smoke, 10, 0.6f, 1.8f, 0.9f * scale, 1.8f * scale, 1.1f, 0.6f * scale, -0.05f, true);
            // Spectral families get glow motes with gravity -0.3, so they float upward; the rest
            // get brown sparks with gravity 1.2, which arc back down. Only the emitter radius
            // follows scale here.
            if (spectral) Puff(pos + Vector3.up * 0.3f, fc, PuffKind.Glow, 16, 1.2f, 3.2f, 0.12f, 0.32f, 0.9f, 0.5f * scale, -0.3f, true);
            else Puff(pos + Vector3.up * 0.1f, new Color(0.45f, 0.38f, 0.3f, 0.9f), PuffKind.Spark, 10, 2f, 4f, 0.05f, 0.12f, 0.5f, 0.4f * scale, 1.2f, true);
        }

        public static void DeathBurst(Vector3 pos, EnemyFamily fam, float scale)
        {
            var fc = FamilyColor(fam);
            // Every family without its own case, including Dragon and Insect, gets only the
            // default dust puff.
            switch (fam)
            {
                case EnemyFamily.Ghost:
                    // The ghost's emitter height scales with its size: 1.0 above the position
                    // times scale.
                    Puff(pos + Vector3.up * 1.0f * scale, fc, PuffKind.Glow, 24, 0.8f, 2.6f, 0.15f, 0.45f, 1.3f, 0.6f * scale, -0.4f, true);
                    break;
                case EnemyFamily.Slime:
                    Puff(pos + Vector3.up * 0.3f, fc, PuffKind.Spark, 18, 2f, 5f, 0.1f, 0.25f, 0.6f, 0.3f * scale, 1.5f, true);
                    break;
                case EnemyFamily.Golem:
                    Puff(pos + Vector3.up * 0.6f * scale, new Color(0.35f, 0.32f, 0.3f, 0.8f), PuffKind.Smoke, 14, 0.8f, 2.2f, 1.2f * scale, 2.4f * scale, 1.4f, 0.8f * scale, -0.05f, true);
                    Puff(pos + Vector3.up * 0.8f * scale, new Color(0.5f, 0.45f, 0.4f), PuffKind.Spark, 16, 3f, 6f, 0.1f, 0.3f, 0.7f, 0.6f * scale, 2f, true);
                    break;
                case EnemyFamily.Skeleton:
                    Puff(pos + Vector3.up * 0.5f, new Color(0.85f, 0.82f, 0.75f), PuffKind.Spark, 14, 2f, 4.5f, 0.06f, 0.16f, 0.6f, 0.4f * scale, 1.6f, true);
                    Puff(pos + Vector3.up * 0.3f, new Color(0.5f, 0.42f, 0.6f, 0.6f), PuffKind.Smoke, 6, 0.4f, 1.2f, 0.8f, 1.4f, 1.0f, 0.4f, -0.05f, true);
                    break;
                default:
                    Puff(pos + Vector3.up * 0.25f, new Color(0.45f, 0.4f, 0.34f, 0.65f), PuffKind.Smoke, 8, 0.5f, 1.4f, 0.8f * scale, 1.5f * scale, 1.0f, 0.5f * scale, -0.05f, true);
                    break;
            }
        }

        /// <summary>Aggro glint: a small glow bloom plus a white spark flick.</summary>
        public static void Glint(Vector3 pos, Color color)
        {
            // Not upward, so both bursts use a tiny sphere of radius 0.05 and expand evenly in all
            // directions; both last 0.25 s.
            Puff(pos, color, PuffKind.Glow, 3, 0f, 0.2f, 0.7f, 1.1f, 0.25f, 0.05f);
            Puff(pos, Color.white, PuffKind.Spark, 6, 1.5f, 3.0f, 0.04f, 0.08f, 0.25f, 0.05f);
        }

        /// <summary>Quiet glint: one soft glow bloom, no spark flick.</summary>
        public static void GlintSmall(Vector3 pos, Color color)
        {
            // Two glow particles at most 0.15 speed, so the bloom barely moves from the point.
            Puff(pos, color, PuffKind.Glow, 2, 0f, 0.15f, 0.45f, 0.7f, 0.2f, 0.04f);
        }

        /// <summary>Continuous aura ring around an elite (disc + rising motes), created as a
        /// child of `parent`.</summary>
        public static GameObject Aura(Transform parent, Color color, float radius, float rate = 10f)
        {
            // Returns null outside play mode. The returned root is not pooled; it lives and dies
            // with parent unless the caller destroys it.
            if (!Application.isPlaying) return null;
            var root = new GameObject("EliteAura");
            root.transform.SetParent(parent, false);
            // The whole aura is lifted 0.06 above the parent's origin.
            root.transform.localPosition = Vector3.up * 0.06f;
            // The disc's diameter is 2.6 times the radius, so it reaches past the ring of motes,
            // drawn at alpha 0.55 in the aura color.
            var disc = MakeQuad("AuraDisc", root.transform, GlowMat,
                                new Color(color.r, color.g, color.b, 0.55f), radius * 2.6f, false, true);
            disc.transform.localPosition = Vector3.zero;

            var go = new GameObject("AuraMotes");
            go.transform.SetParent(root.transform, false);
            // Turning -90 degrees about X maps the emitter's XY plane onto the horizontal, so the
            // circle shape lies flat around the elite and the local Z axis points up.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = true; main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.24f);
            main.startColor = color;
            // World simulation leaves motes behind as the elite moves, giving a trail rather than
            // a ring glued to the body.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var em = ps.emission; em.enabled = true; em.rateOverTime = rate;
            var shape = ps.shape; shape.enabled = true;
            // Motes emit from a band covering the outer 30% of the circle's radius rather than the
            // whole disc.
            shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = radius;
            shape.radiusThickness = 0.3f;
            var col = ps.colorOverLifetime; col.enabled = true; col.color = new ParticleSystem.MinMaxGradient(Fade);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = GlowMat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ps.Play();
            return root;
        }

        /// <summary>Projectile layers: billboarded core and glow quads plus a
        /// distance-emitted trail.</summary>
        public struct ProjectileBody { public MeshRenderer core, glow; public ParticleSystem trail; }

        /// <summary>Builds the projectile layers under `parent`.</summary>
        public static ProjectileBody MakeProjectileBody(Transform parent)
        {
            // The 1.3 and 0.6 quad sizes match the multipliers TintProjectile applies, so both
            // places must change together.
            var body = new ProjectileBody();
            body.glow = MakeQuad("Glow", parent, GlowMat, Color.white, 1.3f, true, false);
            body.core = MakeQuad("Core", parent, GlowMat, Color.white, 0.6f, true, false);

            var go = new GameObject("Trail");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = false; main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            // Emission is by distance only, 9 particles per unit travelled, so a still projectile
            // leaves no trail.
            var em = ps.emission; em.enabled = true; em.rateOverTime = 0f;
            // playOnAwake is off, so the trail stays idle until TintProjectile calls Play.
            em.rateOverDistance = 9f;
            var shape = ps.shape; shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.1f;
            var col = ps.colorOverLifetime; col.enabled = true; col.color = new ParticleSystem.MinMaxGradient(Fade);
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            // Trail particles shrink linearly from full size to zero.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = GlowMat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            body.trail = ps;
            return body;
        }

        /// <summary>Apply move color/size to the three projectile layers.</summary>
        public static void TintProjectile(ProjectileBody b, Color color, float size)
        {
            // ProjectileBody is a struct passed by value, but its fields are references, so these
            // changes reach the real renderers and trail. Null layers are skipped.
            if (b.core != null)
            {
                // The core is pushed 55% of the way toward white: pure red (1, 0, 0) becomes (1,
                // 0.55, 0.55), with alpha going from 1 to 1.
                Tint(b.core, Color.Lerp(color, Color.white, 0.55f));
                b.core.transform.localScale = Vector3.one * 0.6f * size;
            }
            if (b.glow != null)
            {
                Tint(b.glow, new Color(color.r, color.g, color.b, 0.8f));
                b.glow.transform.localScale = Vector3.one * 1.3f * size;
            }
            if (b.trail != null)
            {
                var main = b.trail.main;
                main.startColor = new ParticleSystem.MinMaxGradient(color);
                main.startSize = new ParticleSystem.MinMaxCurve(0.2f * size, 0.45f * size);
                // Clearing first removes particles in the previous color before the trail restarts
                // with the new settings.
                b.trail.Clear(true); b.trail.Play(true);
            }
        }
    }
}
