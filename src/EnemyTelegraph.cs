/*
 * Draws enemy attack warnings as two ground-hugging meshes per telegraph: a static area outline
 * and a fill that grows from the origin over the wind-up. At release it flashes the area for a
 * fifth of a second, then returns the object to a shared pool. A static spawner takes an instance
 * from the pool, sets the shape fields and then calls Begin, which builds a grid of rings by
 * columns, drapes it over EnemyGround heights and uploads both meshes. Update drives the fade-in,
 * the fill growth, the following circle, the moving wave band and the flash, and Release ends
 * every path. The InCone and InLane point tests are separate from the meshes and apply a small
 * slack, so a point on the drawn edge still counts as a hit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>Attack telegraphs: floor decals with pooled meshes, fills that match the attack range, and a bright flash when they release.</summary>
    public class EnemyTelegraph : MonoBehaviour
    {
        /// <summary>
        /// Wave is an area-only band that moves outward; every other shape also draws a growing
        /// fill.
        /// </summary>
        public enum Shape { Circle, Cone, Lane, Donut, Wave }
        public static readonly Color Danger  = new Color(1.00f, 0.22f, 0.10f, 1f);
        public static readonly Color Heavy   = new Color(1.00f, 0.08f, 0.05f, 1f);
        public static readonly Color Control = new Color(0.30f, 0.85f, 1.00f, 1f);
        public static readonly Color Poison  = new Color(0.45f, 1.00f, 0.30f, 1f);
        public static readonly Color Fire    = new Color(1.00f, 0.50f, 0.10f, 1f);
        public static readonly Color Shadow  = new Color(0.65f, 0.30f, 1.00f, 1f);
        /// <summary>
        /// Released instances wait here, up to 24 of them, and Get pops from it before it builds
        /// anything new.
        /// </summary>
        private static readonly Stack<EnemyTelegraph> pool = new Stack<EnemyTelegraph>();
        /// <summary>
        /// Holds every telegraph that is currently shown, so CancelAll can release them.
        /// </summary>
        private static readonly List<EnemyTelegraph> live = new List<EnemyTelegraph>();
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Sizes the vertex arrays: 41 is the widest grid (Wave asks for 40 columns, plus 1) and 9
        /// is RadialRows.Length, giving 369 vertices at most.
        /// </summary>
        private const int MaxCols = 41;
        private const int MaxRows = 9;

        private readonly Vector3[] areaV = new Vector3[MaxCols * MaxRows];
        private readonly Vector3[] fillV = new Vector3[MaxCols * MaxRows];
        private readonly Color[] areaC = new Color[MaxCols * MaxRows];
        private readonly Color[] fillC = new Color[MaxCols * MaxRows];
        private readonly float[] heights = new float[MaxCols * MaxRows];
        private readonly float[] cols = new float[MaxCols];
        /// <summary>
        /// Both meshes share this one index list, because they use the same grid topology.
        /// </summary>
        private readonly List<int> tris = new List<int>(MaxCols * MaxRows * 6);
        private MeshFilter areaMf, fillMf;
        private MeshRenderer areaMr, fillMr;
        private Mesh areaMesh, fillMesh;
        private MaterialPropertyBlock mpb;
        // Shared rings (fractions of the range); outer rings are more opaque.
        private static readonly float[] RadialRows = { 0f, 0.18f, 0.36f, 0.54f, 0.72f, 0.88f, 0.95f, 0.985f, 1f };
        /// <summary>
        /// The alpha for each ring, indexed like RadialRows; the two outer rings at 0.95 draw the
        /// bright rim.
        /// </summary>
        private static readonly float[] AreaAlpha  = { 0.10f, 0.11f, 0.12f, 0.14f, 0.17f, 0.22f, 0.30f, 0.95f, 0.95f };
        private static readonly float[] FillAlpha  = { 0.16f, 0.18f, 0.20f, 0.22f, 0.26f, 0.32f, 0.45f, 0.75f, 0.75f };

        private Shape shape;
        private Vector3 origin;
        private Quaternion yaw;
        /// <summary>
        /// Only the fields for the current shape are meaningful: radius/halfAngle for Cone,
        /// length/width for Lane, inner/radius for Donut, and waveFrom/waveTo/band for Wave.
        /// </summary>
        private float radius, halfAngle, length, width, inner, waveFrom, waveTo, band;
        private float startTime, duration, flashUntil;
        private int nCols, nRows;
        private Color color;
        private Transform follow;
        private bool running, flashing;

        public bool Running { get { return running; } }
        public Vector3 Origin { get { return origin; } }
        /// <summary>
        /// Begin never sets duration below 0.05, so the division is safe while running; a telegraph
        /// that was never begun reads as complete.
        /// </summary>
        public float Progress { get { return duration > 0f ? Mathf.Clamp01((Time.time - startTime) / duration) : 1f; } }
        /// <summary>
        /// The radius at the centre of the wave band, which Local reads on every re-sample.
        /// </summary>
        public float WaveRadius { get { return Mathf.Lerp(waveFrom, waveTo, Progress); } }

        // ---------- spawning ----------
        public static EnemyTelegraph Circle(Vector3 center, float radius, float duration, Color color, Transform follow = null)
        {
            // Get returns null outside play mode, so every caller has to handle a null telegraph.
            EnemyTelegraph t = Get("WarnRing"); if (t == null) return null;
            t.shape = Shape.Circle; t.radius = Mathf.Max(0.3f, radius); t.follow = follow;
            // The shape fields have to be set before Begin, because Begin reads them through Local
            // and Extent to build the grid.
            t.Begin(center, Vector3.forward, duration, color, 32);
            return t;
        }
        public static EnemyTelegraph Cone(Vector3 origin, Vector3 forward, float radius, float halfAngleDeg, float duration, Color color)
        {
            EnemyTelegraph t = Get("WarnCone"); if (t == null) return null;
            t.shape = Shape.Cone; t.radius = Mathf.Max(0.3f, radius); t.halfAngle = Mathf.Clamp(halfAngleDeg, 5f, 179f) * Mathf.Deg2Rad;
            t.follow = null;
            // Asks for about one wedge column per 3.5° of total arc. For example, 45° gives
            // ceil(45/7)=7, so 14 columns; the result is clamped to the range 6 to 36.
            int wedge = Mathf.Clamp(Mathf.CeilToInt(halfAngleDeg / 7f) * 2, 6, 36);
            t.Begin(origin, forward, duration, color, wedge);
            return t;
        }
        public static EnemyTelegraph Lane(Vector3 start, Vector3 forward, float length, float width, float duration, Color color)
        {
            EnemyTelegraph t = Get("WarnLane"); if (t == null) return null;
            t.shape = Shape.Lane; t.length = Mathf.Max(0.5f, length); t.width = Mathf.Max(0.3f, width); t.follow = null;
            t.Begin(start, forward, duration, color, 7);
            return t;
        }
        public static EnemyTelegraph Donut(Vector3 center, float inner, float outer, float duration, Color color)
        {
            EnemyTelegraph t = Get("WarnRing"); if (t == null) return null;
            // Outer is kept at least 0.3 beyond inner, so the ring never collapses.
            t.shape = Shape.Donut; t.inner = Mathf.Max(0f, inner); t.radius = Mathf.Max(t.inner + 0.3f, outer); t.follow = null;
            t.Begin(center, Vector3.forward, duration, color, 36);
            return t;
        }
        /// <summary>An expanding wave — the band travels from <paramref name="fromRadius"/> to <paramref name="toRadius"/> over the duration.</summary>
        public static EnemyTelegraph Wave(Vector3 center, float fromRadius, float toRadius, float bandWidth, float duration, Color color)
        {
            EnemyTelegraph t = Get("WarnRing"); if (t == null) return null;
            // The from and to radii are not clamped here; Local clamps each ring radius to at
            // least 0.
            t.shape = Shape.Wave; t.waveFrom = fromRadius; t.waveTo = toRadius; t.band = Mathf.Max(0.3f, bandWidth); t.follow = null;
            t.Begin(center, Vector3.forward, duration, color, 40);
            return t;
        }

        public void Cancel()
        {
            if (!running) return;
            Release();
        }

        public static void CancelAll()
        {
            // The loop walks backwards because Release removes the entry from live during the
            // iteration.
            for (int i = live.Count - 1; i >= 0; i--) if (live[i] != null) live[i].Release();
        }

        // ---------- point tests so the shape never lies ----------
        public static bool InCone(Vector3 origin, Vector3 forward, float radius, float halfAngleDeg, Vector3 p, float slack = 0.3f)
        {
            // The test works on the ground plane only. Vector3.Angle normalises internally, so
            // forward does not need unit length.
            forward.y = 0f;
            float d = EnemyGround.Flat(origin, p);
            if (d > radius + slack) return false;
            // Points very near the origin always hit, which avoids an unstable angle when the
            // distance is close to zero.
            if (d < 0.6f) return true;
            Vector3 to = p - origin; to.y = 0f;
            // Widens the angle by the arc that the slack covers at this distance. For example, d=5
            // and slack=0.3 add atan2(0.3,5)≈3.4°, so a 30° half-angle accepts up to about 33.4°.
            return Vector3.Angle(forward, to) <= halfAngleDeg + Mathf.Rad2Deg * Mathf.Atan2(slack, Mathf.Max(0.5f, d));
        }

        public static bool InLane(Vector3 start, Vector3 forward, float length, float width, Vector3 p, float slack = 0.3f)
        {
            forward.y = 0f; forward.Normalize();
            Vector3 d = p - start; d.y = 0f;
            float along = Vector3.Dot(d, forward);
            if (along < -slack || along > length + slack) return false;
            // Projects onto the horizontal perpendicular (z, 0, -x) of forward to get the sideways
            // offset. For example, width 2 with slack 0.3 accepts |offset| ≤ 1.3.
            return Mathf.Abs(Vector3.Dot(d, new Vector3(forward.z, 0f, -forward.x))) <= width * 0.5f + slack;
        }

        // ---------- internals ----------
        private static EnemyTelegraph Get(string name)
        {
            if (!Application.isPlaying) return null;
            EnemyTelegraph t = null;
            while (pool.Count > 0 && t == null) t = pool.Pop();
            if (t == null)
            {
                GameObject go = new GameObject(name);
                t = go.AddComponent<EnemyTelegraph>();
                // Only new objects are built; pooled ones keep their meshes and renderers.
                t.Build();
            }
            // The name is reset because a pooled object may have been made for a different shape.
            t.gameObject.name = name;
            t.gameObject.SetActive(true);
            live.Add(t);
            return t;
        }

        private void Build()
        {
            mpb = new MaterialPropertyBlock();
            areaMesh = new Mesh { name = "TelegraphArea" }; areaMesh.MarkDynamic();
            fillMesh = new Mesh { name = "TelegraphFill" }; fillMesh.MarkDynamic();
            GameObject a = new GameObject("Area"); a.transform.SetParent(transform, false);
            areaMf = a.AddComponent<MeshFilter>(); areaMf.sharedMesh = areaMesh;
            areaMr = a.AddComponent<MeshRenderer>();
            GameObject f = new GameObject("Fill"); f.transform.SetParent(transform, false);
            fillMf = f.AddComponent<MeshFilter>(); fillMf.sharedMesh = fillMesh;
            fillMr = f.AddComponent<MeshRenderer>();
            // Both renderers share the telegraph material. Per-renderer tint goes through the
            // property block, so the shared material is never changed.
            MeshRenderer[] rs = { areaMr, fillMr };
            foreach (var r in rs)
            {
                r.sharedMaterial = EnemyFx.TelegraphMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
            // The fill sorts after the area, so it draws on top.
            areaMr.sortingOrder = 10; fillMr.sortingOrder = 11;
        }

        private void Begin(Vector3 at, Vector3 forward, float dur, Color c, int columns)
        {
            forward.y = 0f;
            // A zero or vertical forward falls back to world forward, so LookRotation always gets
            // a valid direction.
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            origin = at;
            origin.y = EnemyGround.HeightAt(at.x, at.z, at.y);
            yaw = Quaternion.LookRotation(forward.normalized, Vector3.up);
            duration = Mathf.Max(0.05f, dur);
            startTime = Time.time;
            color = c; running = true; flashing = false;
            if (duration >= 0.4f) EnemyDirector.Sound("telegraph", origin, 0.55f, 0.25f);
            // World rotation stays identity, because the facing is baked into the vertices through
            // yaw.
            transform.position = origin; transform.rotation = Quaternion.identity;

            // Columns: lane is straight, cone uses exact edges, otherwise an even ring.
            if (shape == Shape.Lane)
            {
                nCols = 7;
                // The lane has fixed columns, with thin strips at 0.035 and 0.965 that the
                // edge-alpha rule below turns into solid side borders.
                cols[0] = 0f; cols[1] = 0.035f; cols[2] = 0.30f; cols[3] = 0.5f; cols[4] = 0.70f; cols[5] = 0.965f; cols[6] = 1f;
            }
            else if (shape == Shape.Cone)
            {
                // Cone columns are: the edge, a thin border at 0.015, wedge-1 evenly spaced
                // interior columns from 0.03 to 0.97, a border at 0.985, and the far edge. For
                // example, 14 gives 17 columns in total.
                int wedge = Mathf.Clamp(columns, 4, MaxCols - 4);
                nCols = wedge + 3;
                cols[0] = 0f; cols[1] = 0.015f;
                for (int i = 0; i <= wedge - 2; i++) cols[2 + i] = Mathf.Lerp(0.03f, 0.97f, i / (float)(wedge - 2));
                cols[nCols - 2] = 0.985f; cols[nCols - 1] = 1f;
                nCols = wedge + 3;
            }
            else
            {
                // Circle, Donut and Wave use even columns around a full turn. For example, 32
                // becomes 33 columns, and the last one repeats angle 0 so that the ring closes.
                nCols = Mathf.Clamp(columns + 1, 8, MaxCols);
                for (int i = 0; i < nCols; i++) cols[i] = i / (float)(nCols - 1);
            }
            nRows = RadialRows.Length;
            // Heights are sampled before the vertices are placed, because each area vertex takes
            // heights[i] for the same grid index.
            SampleHeights();

            for (int r = 0; r < nRows; r++) for (int k = 0; k < nCols; k++)
            {
                // The grid is row-major: row r is a ring at RadialRows[r] and column k is a
                // position across the shape.
                int i = r * nCols + k;
                areaV[i] = Local(cols[k], RadialRows[r], 1f, heights[i]);
                float aa = AreaAlpha[r];
                if (shape == Shape.Cone || shape == Shape.Lane)
                { if (k == 0 || k == nCols - 1) aa = Mathf.Max(aa, 0.9f); }
                if (shape == Shape.Donut && r == 0) aa = 0.8f;
                // A wave draws strong inner and outer edges with a translucent band between them.
                if (shape == Shape.Wave) aa = r == 0 || r == nRows - 1 ? 0.9f : 0.35f;
                areaC[i] = new Color(c.r, c.g, c.b, aa * c.a);
                // The fill colour is a brightened copy of the area colour, capped at 1. For
                // example, Danger becomes (1, 0.292, 0.16).
                fillC[i] = new Color(Mathf.Min(1f, c.r * 1.1f + 0.1f), Mathf.Min(1f, c.g * 1.1f + 0.05f), Mathf.Min(1f, c.b * 1.1f + 0.05f), FillAlpha[r] * c.a);
            }
            tris.Clear();
            for (int r = 0; r < nRows - 1; r++) for (int k = 0; k < nCols - 1; k++)
            {
                int i = r * nCols + k, j = i + 1, a = i + nCols, b = a + 1;
                // Two triangles per grid cell, between ring r and ring r+1.
                tris.Add(i); tris.Add(a); tris.Add(j); tris.Add(j); tris.Add(a); tris.Add(b);
            }
            int count = nRows * nCols;
            ApplyMesh(areaMesh, areaV, areaC, count);
            fillMr.enabled = shape != Shape.Wave;
            // The initial fill is built at fraction 0, so it starts collapsed at the origin, or at
            // the inner edge for a donut.
            if (fillMr.enabled) { UpdateFill(0f); ApplyMesh(fillMesh, fillV, fillC, count); }
            // Both meshes start invisible; Update fades them in over the first 0.08 s.
            SetAlpha(areaMr, 0f); SetAlpha(fillMr, 0f);
        }

        private void ApplyMesh(Mesh m, Vector3[] v, Color[] c, int count)
        {
            m.Clear();
            m.SetVertices(v, 0, count);
            m.SetColors(c, 0, count);
            m.SetTriangles(tris, 0, false);
            float ext = Extent() + 1f;
            // The bounds are set by hand, centred on the local origin with a 1-unit margin and 8
            // units of height. For example, a circle of radius 5 gets 12×8×12, which keeps culling
            // correct while vertices move.
            m.bounds = new Bounds(Vector3.zero, new Vector3(ext * 2f, 8f, ext * 2f));
        }

        private float Extent()
        {
            switch (shape)
            {
                case Shape.Lane: return length + width;
                // A wave's bounds cover its final radius plus the band, so they do not need to
                // change as it grows.
                case Shape.Wave: return waveTo + band;
                default: return radius;
            }
        }

        /// <summary>Local position on the ground plane for a grid point at the given fill fraction.</summary>
        private Vector3 Local(float u, float v, float f, float h)
        {
            Vector3 p;
            switch (shape)
            {
                case Shape.Cone:
                    // u sweeps from -halfAngle to +halfAngle, and v*f scales the distance from the
                    // apex.
                    float a = (u * 2f - 1f) * halfAngle, d = v * radius * f;
                    p = new Vector3(Mathf.Sin(a) * d, 0f, Mathf.Cos(a) * d);
                    break;
                case Shape.Lane:
                    p = new Vector3((u - 0.5f) * width, 0f, v * length * f);
                    break;
                case Shape.Donut:
                {
                    // The fill grows outward from the inner edge: at f=0 every row sits at inner,
                    // and at f=1 the rows span inner to radius.
                    float ang = u * Mathf.PI * 2f, rad = Mathf.Lerp(inner, Mathf.Lerp(inner, radius, f), v);
                    p = new Vector3(Mathf.Sin(ang) * rad, 0f, Mathf.Cos(ang) * rad);
                    break;
                }
                case Shape.Wave:
                {
                    // Ignores f. Rows span the band from WaveRadius - band/2 to WaveRadius +
                    // band/2, clamped at the centre.
                    float ang = u * Mathf.PI * 2f, center = WaveRadius, rad = Mathf.Max(0f, center - band * 0.5f + v * band);
                    p = new Vector3(Mathf.Sin(ang) * rad, 0f, Mathf.Cos(ang) * rad);
                    break;
                }
                default:
                {
                    float ang = u * Mathf.PI * 2f, rad = v * radius * f;
                    p = new Vector3(Mathf.Sin(ang) * rad, 0f, Mathf.Cos(ang) * rad);
                    break;
                }
            }
            // yaw turns the shape to face its forward direction, and h then replaces the height.
            p = yaw * p;
            p.y = h;
            return p;
        }

        private void SampleHeights()
        {
            for (int r = 0; r < nRows; r++)
                for (int k = 0; k < nCols; k++)
                {
                    int i = r * nCols + k;
                    Vector3 l = Local(cols[k], RadialRows[r], 1f, 0f);
                    float x = origin.x + l.x, z = origin.z + l.z;
                    // Stores the ground height relative to the origin, lifted by 0.08 so the decal
                    // sits above the terrain, and uses the origin height as the query's fallback
                    // reference.
                    heights[i] = EnemyGround.HeightAt(x, z, origin.y) - origin.y + 0.08f;
                }
        }

        /// <summary>
        /// Finds the ring segment that contains v along column k and interpolates its sampled
        /// heights. For example, v=0.45 lies between 0.36 and 0.54, so t=0.5. The result is lifted
        /// 0.01 more so the fill sits above the area.
        /// </summary>
        private float HeightAtFill(int k, float v)
        {
            // Interpolate along the column using the fixed ring heights.
            for (int r = 0; r < nRows - 1; r++)
            {
                float a = RadialRows[r], b = RadialRows[r + 1];
                if (v <= b)
                {
                    float t = b > a ? (v - a) / (b - a) : 0f;
                    return Mathf.Lerp(heights[r * nCols + k], heights[(r + 1) * nCols + k], t) + 0.01f;
                }
            }
            return heights[(nRows - 1) * nCols + k] + 0.01f;
        }

        private void UpdateFill(float f)
        {
            for (int r = 0; r < nRows; r++)
                for (int k = 0; k < nCols; k++)
                {
                    int i = r * nCols + k;
                    float v = RadialRows[r];
                    float g = shape == Shape.Donut ? v * f : v * f;
                    // Each fill vertex takes its height from the column at fraction v*f of the
                    // full range, reusing the area's samples instead of querying the ground again.
                    fillV[i] = Local(cols[k], v, f, HeightAtFill(k, g));
                }
        }

        private void SetAlpha(MeshRenderer r, float a)
        {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            mpb.Clear();
            // Only the alpha really matters: _BaseColor stays white, so the vertex colours show
            // through.
            mpb.SetColor(BaseColorId, new Color(1f, 1f, 1f, a));
            r.SetPropertyBlock(mpb);
        }

        private void SetFlash(MeshRenderer r, float k)
        {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            mpb.Clear();
            // At k=1 the tint is (2.5, 2.5, 2.5, 1), which brightens the area past its vertex
            // colours. Both brightness and alpha fall to zero as k falls.
            mpb.SetColor(BaseColorId, new Color(1f + k * 1.5f, 1f + k * 1.5f, 1f + k * 1.5f, k));
            r.SetPropertyBlock(mpb);
        }

        // ---------- lifetime ----------
        private void Update()
        {
            if (!running) return;
            float now = Time.time;
            if (flashing)
            {
                // life runs from 1 down to 0 over the 0.20 s flash window.
                float life = Mathf.Clamp01((flashUntil - now) / 0.20f);
                SetFlash(areaMr, life);
                if (now >= flashUntil) Release();
                return;
            }
            if (follow != null && shape == Shape.Circle)
            {
                Vector3 p = follow.position;
                // Rebuilds only when the followed target has moved more than 0.05 units, since
                // 0.0025 is that distance squared.
                if (EnemyGround.FlatSqr(p, origin) > 0.0025f)
                {
                    origin = new Vector3(p.x, EnemyGround.HeightAt(p.x, p.z, p.y), p.z);
                    transform.position = origin;
                    SampleHeights();
                    for (int r = 0; r < nRows; r++) for (int k = 0; k < nCols; k++)
                    {
                        int i = r * nCols + k;
                        areaV[i] = Local(cols[k], RadialRows[r], 1f, heights[i]);
                    }
                    areaMesh.SetVertices(areaV, 0, nRows * nCols);
                }
            }
            float t = Progress;
            float fillIn = Mathf.Clamp01((now - startTime) / 0.08f);
            SetAlpha(areaMr, fillIn);
            if (shape == Shape.Wave)
            {
                // The band moves outward, so the ground under it is sampled again each frame.
                SampleHeights();
                for (int r = 0; r < nRows; r++) for (int k = 0; k < nCols; k++)
                {
                    int i = r * nCols + k;
                    areaV[i] = Local(cols[k], RadialRows[r], 1f, heights[i]);
                }
                areaMesh.SetVertices(areaV, 0, nRows * nCols);
            }
            else
            {
                SetAlpha(fillMr, fillIn);
                // The fill fraction never drops below 0.02, so the fill always has some visible
                // size.
                UpdateFill(Mathf.Max(0.02f, t));
                fillMesh.SetVertices(fillV, 0, nRows * nCols);
            }
            if (t >= 1f)
            {
                // Once the wind-up is complete, the telegraph switches to the flash phase: the
                // fill is hidden, and the area is fully bright until flashUntil.
                flashing = true;
                flashUntil = now + 0.20f;
                fillMr.enabled = false;
                SetFlash(areaMr, 1f);
            }
        }

        private void Release()
        {
            running = false; flashing = false; follow = null;
            // The object leaves live before it is deactivated, so CancelAll never sees it again.
            live.Remove(this);
            if (this == null) return;
            gameObject.SetActive(false);
            // At most 24 instances are kept for reuse; any beyond that are destroyed.
            if (pool.Count < 24) pool.Push(this); else Destroy(gameObject);
        }

        private void OnDestroy()
        {
            live.Remove(this);
            // Meshes created in code are not freed along with the GameObject, so they are
            // destroyed here.
            if (areaMesh != null) Destroy(areaMesh);
            if (fillMesh != null) Destroy(fillMesh);
        }
    }
}
