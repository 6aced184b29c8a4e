/*
 * Runs pooled ranged shots from launch to recycle. Spawn takes an instance from the stack for the
 * skill's visual key, or builds one, and Setup resets all per-flight state. Update then turns
 * toward a homing target, holds hover height, sweeps for targets and walls, and emits particles
 * each frame. A shot ends through Impact, EndPierce or Finish; Finish hides the body and Release
 * runs once the trail has faded. Static cast buffers, pools and the live list are shared by every
 * shot.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// A simple ranged projectile: moves along a straight line (optionally homing toward a locked target),
    /// damages the first hittable thing it intersects, then either pierces or explodes.
    /// Piercing shots hit up to maxTargets and burst or fizzle at the end of their run; other shots
    /// impact on the first target or wall and splash when they have an explosion radius.
    /// Visuals are procedural (layered billboard glow quads) with shared materials tinted per renderer; finished shots
    /// recycle through a pool so sustained fire doesn't churn Instantiate/Destroy.
    /// </summary>
    public class Projectile : MonoBehaviour
    {
        /// <summary>
        /// Receives every damage event through OnProjectileHit; when null the shot still flies,
        /// collides and plays effects but deals no damage.
        /// </summary>
        private SkillExecutor owner;
        private SkillDefinition skill;
        /// <summary>
        /// Unit flight direction; homing rotates it each frame, and it becomes the fallback push
        /// direction for splash hits.
        /// </summary>
        private Vector3 dir;
        private LayerMask mask;
        /// <summary>
        /// Absolute Time.time at which the flight ends, at least 0.1 s after launch.
        /// </summary>
        private float dieAt;
        private float speed;
        /// <summary>
        /// Damage multiplier handed unchanged to every OnProjectileHit call.
        /// </summary>
        private float mult;
        /// <summary>
        /// Set by Finish or Release; while true, Update only waits for fadeUntil and then releases
        /// the shot.
        /// </summary>
        private bool done;
        private float fadeUntil;
        private EnemyController homing;
        /// <summary>
        /// Set passed in by the caller and possibly shared with other shots; a Health already in it
        /// is skipped, so each target is hit once across everything sharing the set. Null disables
        /// the check.
        /// </summary>
        private HashSet<Health> volley;
        /// <summary>
        /// Targets this shot has already damaged during the current flight; cleared in Setup and
        /// also excluded from the final splash.
        /// </summary>
        private readonly HashSet<Health> pierced = new HashSet<Health>();
        /// <summary>
        /// Visual key of this instance; when null or empty, Release destroys the object
        /// instead.
        /// </summary>
        private string poolKey;
        // Pool stack this instance returns to: the visual key plus the colour it was built with.
        private string poolSlot;
        private Transform body;
        private TrailRenderer trail;
        private Renderer[] bodyRenderers;
        private int emitKind;            // 1 fire sparks, 2 glow sparks, 3 fire-arrow embers, 4 orb wisps
        private float hitRadius;
        /// <summary>
        /// Splash radius after the caster bonus; only values above 0.6 make Impact damage an area.
        /// </summary>
        private float burstRadius;
        private float spawnTime;
        private bool hover;

        private const float HoverHeight = 1.1f;

        public SkillDefinition Skill => skill;

        // ------------------------------------------------------------ spawning / pooling

        static readonly RaycastHit[] castHits = new RaycastHit[16];
        static readonly Collider[] overlap = new Collider[32];
        static readonly HashSet<Health> splashSeen = new HashSet<Health>();
        /// <summary>
        /// Keyed by visual key and colour, so a reused instance already carries the matching body,
        /// trail, tint and emitKind.
        /// </summary>
        static readonly Dictionary<string, Stack<Projectile>> pools = new Dictionary<string, Stack<Projectile>>();
        /// <summary>
        /// Shots launched and not yet released; ReleaseAll walks it on scene load.
        /// </summary>
        static readonly List<Projectile> live = new List<Projectile>();
        static bool hooked;
        /// <summary>
        /// -1 marks "not resolved yet"; the layer lookups run on first use and are cached.
        /// </summary>
        static int solidMask = -1;
        static int groundMask = -1;
        static Transform poolRoot;
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Ground and obstacle layers, used by the wall raycast that stops every shot.
        /// </summary>
        static int SolidMask => solidMask == -1 ? (solidMask = LayerMask.GetMask("Ground", "Obstacle")) : solidMask;

        static int GroundOnlyMask => groundMask == -1 ? (groundMask = LayerMask.GetMask("Ground")) : groundMask;

        /// <summary>Takes a pooled shot for the skill's visual key (or builds one) and launches it.</summary>
        public static Projectile Spawn(SkillExecutor owner, SkillDefinition skill, Vector3 pos, Vector3 dir,
            LayerMask mask, EnemyController homingTarget = null, float damageMult = 1f, HashSet<Health> volley = null)
        {
            // Callers get null for a null skill and must handle it.
            if (skill == null) return null;
            if (!hooked)
            {
                hooked = true;
                // The pool root survives scene loads, so every shot still in flight is returned to
                // its pool when a new scene loads.
                SceneManager.sceneLoaded += (s, m) => ReleaseAll();
            }
            if (poolRoot == null)
            {
                var go = new GameObject("ProjectilePool");
                Object.DontDestroyOnLoad(go);
                poolRoot = go.transform;
            }
            var key = KeyFor(skill);
            var slot = SlotFor(key, skill.vfxColor);
            if (!pools.TryGetValue(slot, out var stack)) pools[slot] = stack = new Stack<Projectile>();
            Projectile p = null;
            while (stack.Count > 0 && p == null) p = stack.Pop();
            if (p == null) p = Create(key, skill);
            if (p.transform.parent != poolRoot) p.transform.SetParent(poolRoot, false);
            p.transform.position = pos;
            // Activated before Setup so the trail can be cleared and re-enabled on a live object.
            p.gameObject.SetActive(true);
            p.Setup(owner, skill, dir, mask, homingTarget, damageMult, volley);
            live.Add(p);
            return p;
        }

        /// <summary>Returns every live shot to its pool at a scene change.</summary>
        static void ReleaseAll()
        {
            // Walks backwards because Release removes the shot from live.
            for (int i = live.Count - 1; i >= 0; i--)
                if (live[i] != null) live[i].Release();
            live.Clear();
        }

        // ------------------------------------------------------------ visuals

        static Projectile Create(string key, SkillDefinition skill)
        {
            var go = new GameObject($"Projectile_{key}");
            if (poolRoot != null) go.transform.SetParent(poolRoot, false);
            var p = go.AddComponent<Projectile>();
            p.poolKey = key;
            p.poolSlot = SlotFor(key, skill.vfxColor);
            p.BuildVisual(key, skill.vfxColor);
            return p;
        }

        /// <summary>
        /// Runs once per instance; the renderers, trail settings and emitKind it sets stay with the
        /// object through every reuse from its pool.
        /// </summary>
        void BuildVisual(string key, Color color)
        {
            var b = new GameObject("Body");
            b.transform.SetParent(transform, false);
            body = b.transform;
            var rends = new List<Renderer>();

            var isArrow = key.StartsWith("arrow");
            if (isArrow)
            {
                var db = GameDatabase.Instance;
                if (db != null && db.arrowPrefab != null)
                {
                    var o = Object.Instantiate(db.arrowPrefab, body);
                    // Colliders on the arrow model are removed so the visual adds nothing that
                    // physics queries could meet.
                    foreach (var c in o.GetComponentsInChildren<Collider>()) Object.Destroy(c);
                    o.transform.localRotation = Quaternion.FromToRotation(Vector3.down, Vector3.forward); // flight axis -> +Z
                    o.transform.localPosition = Vector3.back * 0.3f;
                    o.transform.localScale = Vector3.one * (key == "arrow_big" ? 1.8f : 1.15f);
                    foreach (var r in o.GetComponentsInChildren<Renderer>())
                    {
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        rends.Add(r);
                    }
                }
                // Glint size per key: 1.1 for arrow_big, 0.7 for arrow_fire, 0.45 for the other
                // arrows; plain, poison and big arrows leave emitKind at 0 and emit no particles.
                rends.Add(MakeQuad(body, "Glint", VfxFactory.K("star_05", VfxFactory.SoftCircle),
                    Color.Lerp(color, Color.white, 0.5f), key == "arrow_big" ? 1.1f : key == "arrow_fire" ? 0.7f : 0.45f, true));
                if (key == "arrow_fire")
                {
                    var c = MakeQuad(body, "Charge", VfxFactory.K("muzzle_02", VfxFactory.SoftCircle), new Color(1f, 0.55f, 0.2f, 1f), 0.55f, true);
                    c.transform.localPosition = Vector3.forward * 0.35f;
                    rends.Add(c);
                    emitKind = 3;
                }
            }
            else if (key == "orb")
            {
                rends.Add(MakeQuad(body, "Halo", VfxFactory.K("circle_05", VfxFactory.SoftCircle), color * 0.8f, 2.8f, true));
                rends.Add(MakeQuad(body, "Swirl", VfxFactory.K("twirl_02", VfxFactory.SoftCircle), Color.Lerp(color, Color.white, 0.25f), 1.9f, true));
                rends.Add(MakeQuad(body, "Core", VfxFactory.K("star_09", VfxFactory.SoftCircle), Color.Lerp(color, Color.white, 0.6f), 1.2f, true));
                emitKind = 4;
            }
            else if (key == "frost")
            {
                var lance = MakeQuad(body, "Lance", VfxFactory.K("trace_06", VfxFactory.SparkTex), Color.Lerp(color, Color.white, 0.4f), 1f, false);
                // The lance is not billboarded; it is turned to lie along the flight axis and
                // stretched 1.9 times along its length. Frost also leaves emitKind at 0.
                lance.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
                lance.transform.localScale = new Vector3(0.6f, 1.9f, 1f);
                rends.Add(lance);
                rends.Add(MakeQuad(body, "Glow", VfxFactory.K("circle_05", VfxFactory.SoftCircle), color * 0.9f, 1.2f, true));
            }
            else // fire / arcane
            {
                var coreTex = key == "fire" ? "muzzle_02" : "star_09";
                rends.Add(MakeQuad(body, "Core", VfxFactory.K(coreTex, VfxFactory.SoftCircle), Color.Lerp(color, Color.white, 0.45f), key == "fire" ? 1.3f : 0.9f, true));
                rends.Add(MakeQuad(body, "Glow", VfxFactory.K("circle_05", VfxFactory.SoftCircle), color * 0.85f, key == "fire" ? 1.9f : 1.5f, true));
                emitKind = key == "fire" ? 1 : 2;
            }
            // Setup enables these renderers and Finish disables them.
            bodyRenderers = rends.ToArray();

            trail = gameObject.AddComponent<TrailRenderer>();
            // Trail time also sets how long a finished shot lingers before Release, through
            // fadeUntil in Finish.
            trail.time = isArrow ? (key == "arrow_fire" ? 0.2f : 0.12f) : (key == "orb" ? 0.4f : 0.22f);
            trail.minVertexDistance = 0.1f;
            // Width starts at the key's value and tapers to zero at the trail's tail.
            trail.widthCurve = new AnimationCurve(
                new Keyframe(0f, isArrow ? (key == "arrow_fire" ? 0.2f : 0.12f) : (key == "fire" ? 0.55f : key == "orb" ? 0.9f : 0.4f)),
                new Keyframe(1f, 0f));
            trail.alignment = LineAlignment.View;
            trail.textureMode = LineTextureMode.Stretch;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.sharedMaterial = VfxFactory.TrailMat;
            trail.numCapVertices = 1;
            SetTrailColor(color);
        }

        /// <summary>
        /// Head colour is halfway to white and the tail is the skill colour; alpha fades from 0.85
        /// to 0, so the trail ends invisibly.
        /// </summary>
        void SetTrailColor(Color color)
        {
            if (trail == null) return;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.Lerp(color, Color.white, 0.5f), 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = g;
        }

        /// <summary>
        /// Uses the shared additive material and sets the tint through a MaterialPropertyBlock on
        /// the renderer, so many differently tinted quads can share one material.
        /// </summary>
        static Renderer MakeQuad(Transform parent, string name, Texture tex, Color color, float size, bool billboard)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = VfxRuntime.QuadMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = VfxFactory.Textured(VfxFactory.Additive, tex);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor(BaseColorId, color);
            r.SetPropertyBlock(mpb);
            if (billboard) go.AddComponent<Billboard>();
            return r;
        }

        // ------------------------------------------------------------ launch / recycle

        void Setup(SkillExecutor owner, SkillDefinition skill, Vector3 dir, LayerMask mask, EnemyController homingTarget,
            float damageMult, HashSet<Health> volley)
        {
            this.owner = owner;
            this.skill = skill;
            this.mask = mask;
            mult = damageMult;
            this.volley = volley;
            // A near-zero direction falls back to world forward, so LookRotation and the casts
            // always get a unit vector.
            this.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            // A target passed in is ignored unless the skill is marked homing.
            homing = skill.homing ? homingTarget : null;
            // Speed is at least 4 units per second.
            speed = Mathf.Max(4f, skill.projectileSpeed);
            dieAt = Time.time + Mathf.Max(0.1f, skill.projectileLifetime);
            spawnTime = Time.time;
            done = false;
            fadeUntil = 0f;
            pierced.Clear();
            // The caster's radius bonus widens shots with an authored hit radius (> 0.05) and blasts (> 0.6);
            // thin shots use a fixed 0.4 hit radius.
            float reach = owner != null ? owner.SkillRadiusBonus(skill) : 0f;
            bool hasBlast = skill.projectileRadius > 0.05f;
            // Example: projectileRadius 0.5 with a caster bonus of 0.3 gives hitRadius 0.8;
            // projectileRadius 0.04 gives 0.4 whatever the bonus.
            hitRadius = hasBlast ? skill.projectileRadius + reach : 0.4f;
            // Example: explosionRadius 3 with bonus 0.3 gives 3.3; explosionRadius 0.5 stays 0.5,
            // which is too small to splash.
            burstRadius = skill.explosionRadius > 0.6f ? skill.explosionRadius + reach : skill.explosionRadius;
            // Hovering follows the visual key, so only orb-styled shots track the ground.
            hover = poolKey == "orb";
            // Resets the hover pulse scale left over from a previous flight.
            if (body != null) body.localScale = Vector3.one;
            transform.rotation = Quaternion.LookRotation(this.dir);
            if (bodyRenderers != null) foreach (var r in bodyRenderers) if (r != null) r.enabled = true;
            // Clearing the trail keeps a reused shot from drawing a streak from its old position
            // to the new spawn point.
            if (trail != null) { trail.Clear(); trail.emitting = true; }
        }

        /// <summary>Direct launch for a shot that already exists; builds its visuals on first use.</summary>
        public void Launch(SkillExecutor owner, SkillDefinition skill, Vector3 dir, LayerMask mask)
        {
            // A shot without a body gets its visuals and pool key here, so Release will later pool
            // it rather than destroy it.
            if (body == null) { poolKey = KeyFor(skill); poolSlot = SlotFor(poolKey, skill.vfxColor); BuildVisual(poolKey, skill.vfxColor); }
            Setup(owner, skill, dir, mask, null, 1f, null);
            // Contains guards against a second entry when Launch is called on a shot that is
            // already live.
            if (!live.Contains(this)) live.Add(this);
        }

        /// <summary>
        /// Poison is checked before fire, and heavy only matters for arrows of other elements;
        /// unknown styles fall back to the arcane look.
        /// </summary>
        static string KeyFor(SkillDefinition s)
        {
            switch (s.vfxStyle)
            {
                case "arrow":
                    if (s.element == Element.Poison) return "arrow_poison";
                    if (s.element == Element.Fire) return "arrow_fire";
                    return s.heavy ? "arrow_big" : "arrow";
                case "orb": return "orb";
                case "fire": return "fire";
                case "frost": return "frost";
                default: return "arcane";
            }
        }

        static string SlotFor(string key, Color c)
        {
            return key + "#" + ColorUtility.ToHtmlStringRGBA(c);
        }

        // ------------------------------------------------------------ flight / impact

        void Update()
        {
            if (done)
            {
                if (Time.time >= fadeUntil) Release();
                return;
            }
            float dt = Time.deltaTime;
            if (homing != null)
            {
                // Once the target dies, the shot keeps its current direction and flies straight.
                if (homing.IsDead) homing = null;
                else
                {
                    // Aims one unit above the target's origin and turns at most 400°/s; at 60 fps
                    // that is about 6.7° per frame.
                    Vector3 to = (homing.transform.position + Vector3.up * 1.0f) - transform.position;
                    if (to.sqrMagnitude > 0.01f) dir = Vector3.RotateTowards(dir, to.normalized, 400f * Mathf.Deg2Rad * dt, 0f);
                    transform.rotation = Quaternion.LookRotation(dir);
                }
            }
            float step = speed * dt;
            Vector3 cur = transform.position;
            // Hovering shots keep a fixed height above the ground below and just ahead of them.
            if (hover)
            {
                // Probes from 2 units above down 6 units, finding ground up to 4 below; a second
                // probe just past this frame's step takes the higher ground, so the shot climbs a
                // slope before reaching it.
                if (Physics.Raycast(cur + Vector3.up * 2f, Vector3.down, out var gh, 6f, GroundOnlyMask, QueryTriggerInteraction.Ignore))
                {
                    float want = gh.point.y;
                    if (Physics.Raycast(cur + dir * (step + 0.2f) + Vector3.up * 2f, Vector3.down, out var gh2, 6f, GroundOnlyMask, QueryTriggerInteraction.Ignore))
                        want = Mathf.Max(want, gh2.point.y);
                    want += HoverHeight;
                    // Rises at max(6, 1.2 × speed) but sinks at only 6 units/s; at speed 20 it
                    // climbs at 24 and descends at 6.
                    cur.y = Mathf.MoveTowards(cur.y, want, (want > cur.y ? Mathf.Max(6f, speed * 1.2f) : 6f) * dt);
                    // Ends the flight if the shot is still below the ground under it after this
                    // frame's height correction.
                    if (cur.y < gh.point.y)
                    {
                        EndPierce(gh.point, true);  // sank below the ground: the shot hits it
                        return;
                    }
                }
                // Pulses the body by ±12% around its base size.
                if (body != null) body.localScale = Vector3.one * (1f + 0.12f * Mathf.Sin((Time.time - spawnTime) * 13f));
            }
            // The capsule path is only for wide piercing shots; it covers this frame's step plus
            // 0.2 ahead.
            if (hitRadius > 0.6f && skill.pierce)
            {
                // Wide piercing bolt: sweep a capsule segment so we don't tunnel between frames.
                int n = Physics.OverlapCapsuleNonAlloc(cur, cur + dir * (step + 0.2f), hitRadius, overlap, mask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < n; i++)
                {
                    var h = overlap[i] != null ? overlap[i].GetComponentInParent<Health>() : null;
                    if (h == null || h.IsDead || pierced.Contains(h)) continue;
                    // A false result from Add means another shot sharing the set has already hit
                    // this target, so it is skipped.
                    if (volley != null && !volley.Add(h)) continue;
                    pierced.Add(h);
                    // The last argument is true only for the first target this shot damages.
                    if (owner != null) owner.OnProjectileHit(this, h, h.transform.position + Vector3.up, dir, mult, pierced.Count == 1);
                    VfxFactory.HitSpark(h.transform.position + Vector3.up, skill.vfxColor);
                    // A maxTargets of zero or less is treated as 1.
                    if (pierced.Count >= Mathf.Max(1, skill.maxTargets)) { EndPierce(cur, false); return; }
                }
            }
            else
            {
                // Thin bolt: one sphere cast, allocation-free (reused buffer).
                int n = Physics.SphereCastNonAlloc(cur, hitRadius, dir, castHits, step + 0.2f, mask, QueryTriggerInteraction.Collide);
                if (n > 0)
                {
                    // Sorting first means a non-piercing shot strikes the nearest valid target.
                    SortByDistance(n);
                    for (int i = 0; i < n; i++)
                    {
                        var h = castHits[i].collider != null ? castHits[i].collider.GetComponentInParent<Health>() : null;
                        if (h == null || h.IsDead || pierced.Contains(h)) continue;
                        if (volley != null && volley.Contains(h)) continue;
                        // A zero distance means the collider already overlapped at the cast's
                        // start, where the reported point is not usable, so the current position
                        // is used instead.
                        var at = castHits[i].distance > 0f ? castHits[i].point : cur;
                        if (skill.pierce)
                        {
                            pierced.Add(h);
                            volley?.Add(h);
                            if (owner != null) owner.OnProjectileHit(this, h, h.transform.position + Vector3.up, dir, mult, pierced.Count == 1);
                            VfxFactory.HitSpark(h.transform.position + Vector3.up, skill.vfxColor);
                            if (pierced.Count >= Mathf.Max(1, skill.maxTargets)) { EndPierce(cur, false); return; }
                        }
                        else
                        {
                            volley?.Add(h);
                            // A non-piercing shot impacts on the first valid target, splashing if
                            // it has a burst radius.
                            Impact(at, h);
                            return;
                        }
                    }
                }
            }
            // The wall check runs only when no target ended the shot this frame.
            if (Physics.Raycast(cur, dir, out var rh, step + 0.2f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                // Piercing shots end their run here; with a blast radius EndPierce still explodes
                // at the wall point.
                if (skill.pierce) { EndPierce(rh.point, true); return; } // piercing shots fizzle at walls
                Impact(rh.point, null);
                return;
            }
            // The shot moves only after neither targets nor walls stopped it this frame.
            transform.position = cur + dir * step;

            // Element burn: drifting sparks/wisps behind the shot (global pooled VFX only, never per-projectile GO).
            if (emitKind != 0)
            {
                // Particles go through the shared VfxRuntime; when it is absent nothing is
                // emitted.
                var R = VfxRuntime.Instance;
                if (R != null)
                {
                    if (emitKind == 1) R.Emit(R.Fire, transform.position, -dir * 1.5f + Random.insideUnitSphere * 0.5f, Random.Range(0.5f, 0.8f), 0.25f, new Color(1f, 0.6f, 0.25f, 0.9f), Random.Range(0f, 360f));
                    else if (emitKind == 3)
                    {
                        if (Random.value < 0.7f) R.Emit(R.Fire, transform.position, -dir * 1.2f + Random.insideUnitSphere * 0.3f, Random.Range(0.22f, 0.38f), 0.18f, new Color(1f, 0.6f, 0.25f, 0.9f), Random.Range(0f, 360f));
                    }
                    else if (emitKind == 4)
                    {
                        R.Emit(R.Glow, transform.position + Random.onUnitSphere * 0.5f, Random.onUnitSphere * 1.6f - dir * 1.5f, Random.Range(0.18f, 0.3f), 0.35f, skill.vfxColor, 0f);
                        if (Random.value < 0.25f) R.Emit(R.Sparks, transform.position, Random.onUnitSphere * 3f, 0.1f, 0.2f, Color.Lerp(skill.vfxColor, Color.white, 0.5f), 0f);
                    }
                    else if (Random.value < 0.6f) R.Emit(R.Glow, transform.position, Random.insideUnitSphere * 0.5f, 0.22f, 0.25f, skill.vfxColor, 0f);
                }
            }

            // At lifetime end, piercing shots end their run, shots with no real blast fizzle in
            // place, and shots with a blast explode where they are.
            if (Time.time >= dieAt)
            {
                if (skill.pierce) EndPierce(transform.position, false);
                else if (burstRadius <= 0.6f) Finish(transform.position, false);
                else Impact(transform.position, null);
            }
        }

        /// <summary>Insertion sort over the reused castHits buffer: the non-allocating cast
        /// doesn't return its hits in distance order.</summary>
        static void SortByDistance(int n)
        {
            // Sorts in place by distance; n is at most the 16 entries of castHits.
            for (int i = 1; i < n; i++)
            {
                var v = castHits[i];
                int j = i - 1;
                while (j >= 0 && castHits[j].distance > v.distance) { castHits[j + 1] = castHits[j]; j--; }
                castHits[j + 1] = v;
            }
        }

        // End of a pierce run: shots with a blast burst at the last spot; the others just fizzle.
        void EndPierce(Vector3 at, bool atPoint)
        {
            // atPoint matters only for fizzles; Impact always snaps the shot to the given spot.
            if (burstRadius > 0.6f) Impact(at, null);
            else Finish(at, atPoint);
        }

        /// <summary>
        /// Plays the blast effect and sound, damages the direct target, then splashes up to
        /// maxTargets including the direct hit: with maxTargets 3 and a direct hit, at most two
        /// more targets take splash.
        /// </summary>
        void Impact(Vector3 at, Health direct)
        {
            bool isArrow = skill.vfxStyle == "arrow";
            bool isOrb = skill.vfxStyle == "orb";
            float radius = burstRadius;
            bool fireArrow = isArrow && skill.element == Element.Fire && radius > 0.6f;
            // Poison arrows and fire arrows with a real blast get their own blast effect names,
            // other arrows use the arrow one, orbs use arcane, and other styles pass their own
            // style name.
            string boom = isArrow ? (skill.element == Element.Poison ? "poison" : fireArrow ? "fire" : "arrow") : (isOrb ? "arcane" : skill.vfxStyle);
            VfxFactory.Explosion(at, skill.vfxColor, Mathf.Max(0.6f, radius), boom);
            // Orbs with a blast over 1.5 add a nova at 80% of the radius.
            if (isOrb && radius > 1.5f) VfxFactory.Nova(at, skill.vfxColor, radius * 0.8f, "arcane");
            // Basic attacks play their hit sound at 0.55 volume, others at 0.85.
            SoundManager.PlayAt(isArrow ? (fireArrow ? "explosion" : "arrow_hit") : (skill.vfxStyle == "fire" && radius > 1.5f ? "explosion" : SoundManager.SkillSound(skill)), at, skill.isBasicAttack ? 0.55f : 0.85f);
            if (owner != null)
            {
                bool first = false;
                if (direct != null && !direct.IsDead)
                {
                    owner.OnProjectileHit(this, direct, direct.transform.position + Vector3.up, dir, mult, true);
                    first = true;
                }
                if (radius > 0.6f)
                {
                    int n = Physics.OverlapSphereNonAlloc(at, radius, overlap, mask, QueryTriggerInteraction.Collide);
                    // The direct hit already counts as one dealt target.
                    int dealt = first ? 1 : 0;
                    splashSeen.Clear();
                    // The overlap buffer holds 32 colliders, which caps the candidates considered.
                    for (int i = 0; i < n && dealt < skill.maxTargets; i++)
                    {
                        var h = overlap[i] != null ? overlap[i].GetComponentInParent<Health>() : null;
                        // Targets this shot pierced earlier are excluded, so a piercing shot's
                        // final burst does not hit them a second time.
                        if (h == null || h.IsDead || h == direct || pierced.Contains(h)) continue;
                        if (!splashSeen.Add(h)) continue; // child colliders resolve to one health
                        if (volley != null && !volley.Add(h)) continue;
                        // The push direction is flattened to horizontal and falls back to the
                        // flight direction for a target standing at the blast centre.
                        var away = h.transform.position - at; away.y = 0f;
                        // The last argument is true only when no direct hit was dealt and this is
                        // the first splash target.
                        owner.OnProjectileHit(this, h, h.transform.position + Vector3.up, away.sqrMagnitude > 0.01f ? away.normalized : dir, mult, !first);
                        first = true;
                        dealt++;
                    }
                }
            }
            Finish(at, true);
        }

        /// <summary>
        /// Hides the body but keeps the object active until fadeUntil, so the trail already drawn
        /// can fade out.
        /// </summary>
        void Finish(Vector3 at, bool atPoint)
        {
            done = true;
            if (atPoint) transform.position = at;
            if (bodyRenderers != null) foreach (var r in bodyRenderers) if (r != null) r.enabled = false;
            if (trail != null) trail.emitting = false;
            // Trail time sets the delay; with no trail the shot is released on the next frame.
            fadeUntil = Time.time + (trail != null ? trail.time : 0f); // linger until the trail has faded
        }

        /// <summary>Returns a finished shot to its pool (or destroys it, for shots built outside the factory).</summary>
        void Release()
        {
            // Clears the references to the caster, target and shared set so a pooled shot holds
            // none of them.
            done = true;
            live.Remove(this);
            if (trail != null) { trail.emitting = false; trail.Clear(); }
            homing = null;
            owner = null;
            volley = null;
            gameObject.SetActive(false);
            // Reparents the shot under the pool root in case something moved it while it was live.
            if (poolRoot != null && transform.parent != poolRoot) transform.SetParent(poolRoot, false);
            if (!string.IsNullOrEmpty(poolKey))
            {
                if (!pools.TryGetValue(poolSlot, out var stack)) pools[poolSlot] = stack = new Stack<Projectile>();
                stack.Push(this);
            }
            else Destroy(gameObject);
        }
    }
}
