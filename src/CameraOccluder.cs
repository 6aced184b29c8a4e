/*
 * Fades tall scenery that sits between this object and the player, and tests only the candidates
 * near the sight line each frame. Start waits two frames, then collects enabled mesh renderers
 * whose object or near ancestor has a listed name prefix and whose bounds are at least 2.2 units
 * tall. Each one is filed in every 12-unit XZ grid cell its bounds cover. LateUpdate scans the
 * cells under the segment to a point above the player, marks the hit entries as blocking and eases
 * each active entry's alpha through Apply. Restore runs once an entry is fully visible again, and
 * on disable or destroy.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MMO
{
    /// <summary>
    /// Kamera ile oyuncu arasına giren ağaç, duvar, kaya gibi yükseklik
    /// taşıyan objeleri yarı saydamlaştırır.
    ///
    /// Maliyeti düşük: aday liste Start’ta bir kez toplanır ve ızgaraya
    /// dağıtılır; her frame yalnızca kamera–oyuncu hattının geçtiği hücrelerde
    /// bounds/ışın testi yapılır. Saydamlık OccluderFade malzemesinin
    /// BaseColor.a kanalından, renderer başına MaterialPropertyBlock ile verilir.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class CameraOccluder : MonoBehaviour
    {
        /// <summary>
        /// Grid cell size in world units, used by both Start and LateUpdate so their keys agree.
        /// Example: bounds from x = -3 to 13 map to columns floor(-0.25) = -1 through floor(1.08) =
        /// 1.
        /// </summary>
        private const float Cell = 12f;
        private const float FadedAlpha = 0.28f;      // örterken hedeflenen görünürlük
        /// <summary>
        /// Alpha change per second, so going from 1 to 0.28 covers 0.72 and takes about 0.144 s.
        /// </summary>
        private const float FadeSpeed = 5f;          // saydamlık yumuşaklığı
        /// <summary>
        /// Ordinal name prefixes that IsOccluder checks against an object and its ancestors; an
        /// object matching none is never faded.
        /// </summary>
        private static readonly string[] Prefixes =
        {
            "Occl_", "House", "SM_Gen_Env_Tree", "SM_Env_Tree", "SM_Gen_Env_Cliff",
            "SM_Gen_Env_Dirt_Cliff", "SM_Gen_Env_Bush_Large", "CommonTree",
            "Pine_", "DeadTree", "TwistedTree", "BirchTree", "Willow", "Rock_Medium",
            "SM_Env_Wall", "SM_Env_Pillar", "SM_Env_Door", "SM_Env_Entrance", "SM_Env_Statue",
            "SM_Env_Wood_Supports", "SM_Env_Bone_Ribs", "SM_Env_Bone_Rigcage", "SM_Env_Bone_Skull",
            "SM_Prop_Goblin_Tent", "SM_Prop_Goblin_Tower", "SM_Env_Cave",
            "Arch_", "Statue_", "Column_", "Support_", "Window_Bars_Double", "Window_Open_Double",
            "SM_Env_Obelisk", "SM_Env_Mushroom_Giant", "SM_Env_Gem_Spike", "SM_Env_Rock_Spike",
            "SM_Env_RockPile_Pillar", "SM_Env_Rune_Pillar", "SM_Prop_Log_Spike_Large",
            "SM_Env_Stalagmite", "SM_Gen_Env_Rock_0", "Camp_"
        };
        /// <summary>
        /// Shared by all instances; when it is null, Apply hides the blocking renderer instead of
        /// fading it.
        /// </summary>
        private static Material template;
        private static bool templateChecked;

        /// <summary>
        /// Per-renderer state, shared by every grid cell its bounds touch and by the active list.
        /// </summary>
        private sealed class Entry
        {
            public Renderer r;
            /// <summary>
            /// World bounds captured once in Start and used by every ray test, so a renderer that
            /// moves afterwards is still tested where it stood then.
            /// </summary>
            public Bounds b;
            public Material[] original;            // özgün malzemeler (geri alma)
            public Material[] faded;               // saydam kopyalar
            public Color[] colors;                 // malzeme başına özgün BaseColor
            /// <summary>
            /// Current visibility, eased between FadedAlpha and 1.
            /// </summary>
            public float alpha = 1f;
            /// <summary>
            /// Whether the sight line hit this entry on its latest test.
            /// </summary>
            public bool block;
            /// <summary>
            /// Frame number of the latest test; it stops an entry filed in several cells from being
            /// tested twice, and it tells LateUpdate which active entries lay outside the scanned
            /// cells.
            /// </summary>
            public int stamp;
            /// <summary>
            /// True while the faded copies are installed as sharedMaterials.
            /// </summary>
            public bool swapped;
            /// <summary>
            /// Original shadow mode, used by the fallback in Apply and put back by Restore.
            /// </summary>
            public ShadowCastingMode shadow;
        }

        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Maps a Key cell to every entry whose XZ footprint overlaps that cell.
        /// </summary>
        private readonly Dictionary<long, List<Entry>> grid = new Dictionary<long, List<Entry>>();
        /// <summary>
        /// Entries that are fading out, faded or fading back; only these get Apply each frame.
        /// </summary>
        private readonly List<Entry> active = new List<Entry>();
        private MaterialPropertyBlock mpb;
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// One faded copy per source material, reused by every renderer and instance that uses that
        /// material.
        /// </summary>
        private static readonly Dictionary<Material, Material> fadeCache = new Dictionary<Material, Material>();
        private int frame;
        private bool ready;

        private IEnumerator Start()
        {
            yield return null; // sahnedeki objelerin oturması için iki frame
            yield return null;

            // Materyal şablonu: Resources/Env/OccluderFade. Yoksa saydamlık yerine
            // örten obje gizlenir (yalnız gölge bırakılır).
            if (!templateChecked)
            {
                // The static flag means Resources.Load runs once even when it returns null, so
                // later instances do not search again.
                templateChecked = true;
                template = Resources.Load<Material>("Env/OccluderFade");
            }
            mpb = new MaterialPropertyBlock();
            // Only MeshRenderers that exist and are enabled at this point are registered;
            // renderers that appear later are never considered.
            foreach (var r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled) continue;
                if (!IsOccluder(r.transform)) continue;
                var b = r.bounds;
                // Alçak objeler görüşü kapatmaz
                if (b.size.y < 2.2f) continue;
                var e = new Entry { r = r, b = b, shadow = r.shadowCastingMode };
                entries.Add(e);
                // An entry goes into every cell from floor(min / Cell) to floor(max / Cell) on
                // both axes, so any scanned cell that overlaps its footprint finds it.
                int x0 = Mathf.FloorToInt(b.min.x / Cell), x1 = Mathf.FloorToInt(b.max.x / Cell);
                int z0 = Mathf.FloorToInt(b.min.z / Cell), z1 = Mathf.FloorToInt(b.max.z / Cell);
                for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long k = Key(x, z);
                    if (!grid.TryGetValue(k, out var list)) grid[k] = list = new List<Entry>();
                    list.Add(e);
                }
            }
            ready = true;
        }

        /// <summary>
        /// Puts x in the high 32 bits and z's raw bits in the low 32, so each (x, z) pair gets a
        /// distinct key; for example, Key(1, -1) is 0x1_FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        /// <summary>Obje ya da en fazla altı üst ebeveyni bilinen bir önekle mi başlıyor?</summary>
        private static bool IsOccluder(Transform t)
        {
            // Checks the object itself and at most five ancestors, six transforms in all, and
            // stops early at the root.
            for (int depth = 0; t != null && depth < 6; t = t.parent, depth++)
            {
                string n = t.name;
                for (int i = 0; i < Prefixes.Length; i++)
                    if (n.StartsWith(Prefixes[i], System.StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private void LateUpdate()
        {
            if (!ready) return;
            var player = PlayerController.Instance;
            // The frame counter advances even without a player, so every active entry then fails
            // the stamp check below and fades back.
            frame++;
            if (player != null)
            {
                var p0 = transform.position;
                var target = player.transform.position + Vector3.up * 1.1f;
                var dir = target - p0;
                float dist = dir.magnitude;
                // Skips the test when the two points nearly coincide, because dir / dist would
                // then divide by almost zero.
                if (dist > 0.01f)
                {
                    var ray = new Ray(p0, dir / dist);
                    // The scanned area is the XZ box around both endpoints, padded by 2 units and
                    // turned into a range of cells.
                    float minX = Mathf.Min(p0.x, target.x) - 2f, maxX = Mathf.Max(p0.x, target.x) + 2f;
                    float minZ = Mathf.Min(p0.z, target.z) - 2f, maxZ = Mathf.Max(p0.z, target.z) + 2f;
                    int cx0 = Mathf.FloorToInt(minX / Cell), cx1 = Mathf.FloorToInt(maxX / Cell);
                    int cz0 = Mathf.FloorToInt(minZ / Cell), cz1 = Mathf.FloorToInt(maxZ / Cell);
                    for (int cx = cx0; cx <= cx1; cx++)
                    for (int cz = cz0; cz <= cz1; cz++)
                    {
                        if (!grid.TryGetValue(Key(cx, cz), out var list)) continue;
                        for (int i = 0; i < list.Count; i++)
                        {
                            var e = list[i];
                            if (e.stamp == frame || e.r == null) continue; // aday tekrarı
                            e.stamp = frame;
                            var b = e.b;
                            // Expand adds 1.2 to the size, which is 0.6 per side, so near misses
                            // still fade.
                            b.Expand(1.2f);
                            // A hit that starts within 0.6 units of the target, such as something
                            // right at the player, does not count as blocking.
                            bool blocked = b.IntersectRay(ray, out float hitT) && hitT < dist - 0.6f;
                            if (blocked && !e.block)
                            {
                                e.block = true;
                                // Contains stops an entry that blocks again while it is still
                                // fading back from being added twice.
                                if (!active.Contains(e)) active.Add(e);
                            }
                            else if (!blocked && e.block)
                            {
                                e.block = false;
                            }
                        }
                    }
                }
            }

            // Walks the list backwards so that RemoveAt does not skip the following entry.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var e = active[i];
                if (e.r == null) { active.RemoveAt(i); continue; }
                // An active entry that was not stamped this frame lay outside every scanned cell,
                // so it is treated as clear.
                if (e.stamp != frame) e.block = false; // bu frame hatta değil
                float goal = e.block ? FadedAlpha : 1f;
                e.alpha = Mathf.MoveTowards(e.alpha, goal, FadeSpeed * Time.deltaTime);
                Apply(e);
                // Once the entry is clear and back at full alpha, Restore returns its materials
                // and render flags and the entry leaves the list.
                if (!e.block && e.alpha >= 0.999f)
                {
                    Restore(e);
                    active.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Fades through per-material property blocks once faded copies are installed, and tries
        /// Swap on first use. Without the copies, a shadow-casting renderer switches to ShadowsOnly
        /// while blocked and a non-casting one is turned off, so visibility jumps instead of
        /// easing.
        /// </summary>
        private void Apply(Entry e)
        {
            if (!e.swapped && !Swap(e))
            {
                if (e.shadow != ShadowCastingMode.Off)
                    e.r.shadowCastingMode = e.block ? ShadowCastingMode.ShadowsOnly : e.shadow;
                else
                    e.r.forceRenderingOff = e.block;
                return;
            }
            for (int i = 0; i < e.faded.Length; i++)
            {
                var c = e.colors[i];
                c.a = e.alpha;
                // Clear is needed because the one block is reused for every material slot and
                // every renderer.
                mpb.Clear();
                mpb.SetColor(BaseColor, c);
                // Setting the block per slot keeps each slot's own base colour and changes only
                // its alpha.
                e.r.SetPropertyBlock(mpb, i);
            }
        }

        /// <summary>
        /// Builds the faded copies and records each source's _BaseColor, or white if it has none,
        /// so Apply keeps the tint. It returns false without changing the renderer when the
        /// template or any source material is missing.
        /// </summary>
        private bool Swap(Entry e)
        {
            if (template == null) return false;
            e.original = e.r.sharedMaterials;
            e.faded = new Material[e.original.Length];
            e.colors = new Color[e.original.Length];
            for (int i = 0; i < e.original.Length; i++)
            {
                var src = e.original[i];
                e.faded[i] = FadeOf(src);
                e.colors[i] = src != null && src.HasProperty(BaseColor) ? src.GetColor(BaseColor) : Color.white;
                if (e.faded[i] == null) return false;
            }
            e.r.sharedMaterials = e.faded;
            e.swapped = true;
            return true;
        }

        private void Restore(Entry e)
        {
            if (e.swapped)
            {
                // Genel ve malzeme başı blokları sıfırla, özgün malzemeleri geri koy.
                e.r.SetPropertyBlock(null);
                // Per-slot blocks are cleared as well as the whole-renderer block, because Apply
                // sets them slot by slot.
                for (int i = 0; i < e.faded.Length; i++) e.r.SetPropertyBlock(null, i);
                e.r.sharedMaterials = e.original;
                e.swapped = false;
                return;
            }
            // Fallback path: puts back the original shadow mode and turns rendering on again.
            e.r.shadowCastingMode = e.shadow;
            e.r.forceRenderingOff = false;
        }

        /// <summary>
        /// Copies the template and carries over the source's main texture, looking in _Albedo_Map,
        /// then _BaseMap, then _MainTex. Tiling and offset are copied only from _BaseMap.
        /// </summary>
        private static Material FadeOf(Material src)
        {
            if (src == null || template == null) return null;
            // The cached != null test catches a cached copy that Unity has destroyed, and rebuilds
            // it.
            if (fadeCache.TryGetValue(src, out var cached) && cached != null) return cached;
            var m = new Material(template)
            {
                name = src.name + " (fade)"
            };
            Texture tex = null;
            if (src.HasProperty("_Albedo_Map")) tex = src.GetTexture("_Albedo_Map");
            if (tex == null && src.HasProperty("_BaseMap")) tex = src.GetTexture("_BaseMap");
            if (tex == null && src.HasProperty("_MainTex")) tex = src.GetTexture("_MainTex");
            m.SetTexture("_BaseMap", tex);
            if (src.HasProperty("_BaseMap"))
            {
                m.SetTextureScale("_BaseMap", src.GetTextureScale("_BaseMap"));
                m.SetTextureOffset("_BaseMap", src.GetTextureOffset("_BaseMap"));
            }
            fadeCache[src] = m;
            return m;
        }

        private void OnDisable()
        {
            // Returns the original materials and render flags to every renderer that is still
            // active, so nothing stays faded while the component is off.
            foreach (var e in active) { if (e.r != null) Restore(e); e.block = false; e.alpha = 1f; }
            active.Clear();
        }

        private void OnDestroy()
        {
            foreach (var e in active) if (e.r != null) Restore(e);
            active.Clear();
        }
    }
}
