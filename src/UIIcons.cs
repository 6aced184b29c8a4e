/*
 * Maps skill, class, stat, buff and world-object inputs to icon keys, and turns each key into a
 * greyscale sprite drawn from a per-pixel mask function. The mappers only choose a key and pass it
 * to Get. Get looks the key up in a shared static cache; on a miss it asks Shape for a closure
 * that returns coverage for a point in a 0..1 square. That closure is sampled twice per pixel,
 * once for the fill and once at an offset for the drop shadow, and the result is cached under its
 * key. The distance and coverage helpers in the middle combine by taking maxima for unions and by
 * multiplying by one minus a mask for cut-outs.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace MMO
{
    /// <summary>
    /// Prosedürel vektörel ikon kütüphanesi.
    ///
    /// Her ikon 0..1 boyutsuz uzayda tanımlanan bir maske fonksiyonudur. Dolgu dikey bir gradyanla
    /// çizilir (üst kısımda değerler 1'in biraz üstüne çıkar) ve ikonun altına yumuşak bir gölge düşer.
    /// Üretilen sprite'lar anahtara göre önbelleğe alınır (HudW = menü/çubuk çizgi kalınlığı sabiti).
    /// </summary>
    public static class UIIcons
    {
        /// <summary>
        /// Edge length in pixels of every generated texture; at the 100 pixels per unit passed to
        /// Sprite.Create, a sprite spans 1.92 units. Changing it changes the pixel width of every
        /// soft edge, because AA and all stroke widths are in 0..1 units: AA is 192/120, about 1.6
        /// pixels, here.
        /// </summary>
        private const int Size = 192;
        /// <summary>
        /// Fill and Stroke ramp from full to zero coverage over 2 * AA, about 3.2 pixels at Size
        /// 192, so every edge has the same softness whatever its shape.
        /// </summary>
        private const float AA = 1f / 120f;   // kenar yumuşatma
        /// <summary>
        /// Handed to Stroke as a half-width, so a HUD line is about 2 * 0.034 = 0.068 of the icon
        /// wide, roughly 13 pixels at Size 192; hud_map's fold lines use 0.0238, which is 0.7 of
        /// this.
        /// </summary>
        private const float HudW = 0.034f;    // menü/çubuk çizgi kalınlığı (daha ince)

        // ---------- sınıf & yetenek eşleme ----------
        public static Sprite ForClassBasicAttack(string classId)
        {
            // A null id becomes an empty string so the switch never throws, and lowering makes the
            // match case-insensitive; anything other than the two named classes, null included,
            // falls to the sword icon.
            switch ((classId ?? "").ToLowerInvariant())
            {
                case "mage": return Get("magic");
                case "ranger": return Get("bow");
                // Sword is also what ForSkill returns for a null skill and what ForStat returns
                // for the damage stats, so all of these callers share one cached sprite.
                default: return Get("sword");
            }
        }

        /// <summary>
        /// Picks an icon key for a skill in three tiers: an exact id table, then keyword searches
        /// over id and display name, then the skill's kind and element. The first tier that answers
        /// wins, and a null skill gets the sword icon.
        /// </summary>
        public static Sprite ForSkill(SkillDefinition s)
        {
            if (s == null) return Get("sword");
            // Both texts are lowered once here; the exact switch and the keyword helper below
            // compare against these lowered copies, so ids that differ from the table only by case
            // still match.
            string id = (s.id ?? "").ToLowerInvariant();
            string name = (s.displayName ?? "").ToLowerInvariant();
            // Local helper closing over id and name; it is true when any given word is a substring
            // of either text, so a word does not have to stand alone to match.
            bool Has(params string[] words)
            {
                foreach (string w in words)
                {
                    if (id.Contains(w) || name.Contains(w)) return true;
                }
                return false;
            }

            // Exact ids come first so they override the keyword rules below. Several ids share a
            // key, for example fireball and flame_wave both yield flame, and since Get caches by
            // key they receive the same sprite object.
            switch (id)
            {
                case "basic_attack": return Get("slash");
                case "whirlwind": return Get("whirlwind");
                case "ground_slam": return Get("slam");
                case "charge": return Get("charge");
                case "war_cry": return Get("warcry");
                case "arcane_bolt": return Get("star");
                case "fireball": return Get("flame");
                case "frost_nova": return Get("snowflake");
                case "lightning": return Get("bolt");
                case "arcane_orb": return Get("orb");
                case "arrow_shot": return Get("arrow");
                case "multishot": return Get("multishot");
                case "poison_arrow": return Get("poison");
                case "explosive_arrow": return Get("blastarrow");
                case "arrow_rain": return Get("arrowrain");
                case "shield_bash": return Get("shieldthrow");
                case "shield_slam": return Get("shield");
                case "shield_wall": return Get("shieldwall");
                case "cleave": return Get("crossed");
                case "spear_thrust": return Get("spear");
                case "spear_sweep": return Get("whirlwind");
                case "flame_wave": return Get("flame");
                case "meteor": return Get("meteor");
                case "ice_lance": return Get("lance");
                case "blizzard": return Get("snowflake");
                case "arcane_shield": return Get("shieldwall");
                case "aimed_shot": return Get("crosshair");
                case "toxic_cloud": return Get("cloud");
                case "serpent_volley": return Get("multishot");
                case "shadow_step": return Get("blink");
                case "evasion": return Get("chevrons");
                case "evade": return Get("runner");
            }

            // IsEvade is checked before any keyword, so an evade skill gets the runner icon
            // whatever its name contains.
            if (s.IsEvade) return Get("runner");
            // Keyword rules are tried in this order and the first hit returns. For example an id
            // fire_rain, absent from the table, contains rain and returns arrowrain before the
            // fire rule is reached. Because matching is by substring, short words in these lists
            // can also match inside longer words of an id or name.
            if (Has("multi", "çoklu")) return Get("multishot");
            if (Has("rain", "yağmur")) return Get("arrowrain");
            if (Has("poison", "zehir")) return Get("poison");
            if (Has("roll", "yuvarlan")) return Get("runner");
            if (Has("whirl", "kasırga", "fırtına", "dönüş")) return Get("whirlwind");
            if (Has("slam", "darbe", "yer")) return Get("slam");
            if (Has("cry", "nara", "haykır")) return Get("warcry");
            if (Has("charge", "hücum", "atıl")) return Get("charge");
            if (Has("fire", "ateş", "alev")) return Get("flame");
            if (Has("frost", "buz", "ice", "nova")) return Get("snowflake");
            if (Has("light", "yıldırım", "şimşek")) return Get("bolt");
            if (Has("blink", "ışın", "sıçra")) return Get("blink");
            if (Has("arrow", "ok", "shoot", "bow")) return Get("arrow");

            // Reached only when no id or keyword matched. The kind chooses a shape and, for some
            // kinds, the element refines it: an ice Projectile gives snowflake, while a Projectile
            // whose element is not fire, ice or lightning gives arrow. Kinds not listed get slash.
            switch (s.kind)
            {
                case SkillKind.Projectile:
                    return Get(s.element == Element.Fire ? "flame"
                        : s.element == Element.Ice ? "snowflake"
                        : s.element == Element.Lightning ? "bolt" : "arrow");
                case SkillKind.AreaSelf:
                    return Get(s.element == Element.Ice ? "snowflake" : "whirlwind");
                case SkillKind.AreaTarget:
                    return Get(s.element == Element.Lightning ? "bolt" : "slam");
                case SkillKind.Dash:
                    return Get("charge");
                case SkillKind.Buff:
                    return Get("warcry");
                default:
                    return Get("slash");
            }
        }

        /// <summary>
        /// Grouped cases share one icon, so all four damage-related stats draw the same sword
        /// sprite; SpellPower and any stat not listed fall back to star.
        /// </summary>
        public static Sprite ForStat(StatType t)
        {
            switch (t)
            {
                case StatType.Strength:
                case StatType.MinDamage:
                case StatType.MaxDamage:
                case StatType.DamagePercent: return Get("sword");
                case StatType.CritChance: return Get("crosshair");
                case StatType.CritDamage: return Get("burst");
                case StatType.Vitality:
                case StatType.MaxHealth: return Get("heart");
                case StatType.HealthRegen: return Get("heartplus");
                case StatType.Armor: return Get("shield");
                case StatType.Dexterity:
                case StatType.MoveSpeed: return Get("chevrons");
                case StatType.AttackSpeed: return Get("crossed");
                case StatType.LifeOnHit: return Get("drop");
                case StatType.Intelligence:
                case StatType.MaxMana: return Get("crystal");
                case StatType.ManaRegen: return Get("crystalspark");
                case StatType.SpellPower: return Get("star");
                default: return Get("star");
            }
        }

        /// <summary>
        /// Joins id and display name with a space, lowers the result, then tests keyword groups in
        /// a fixed order where the first hit wins. C# string concatenation treats null as empty, so
        /// either argument may be null. Order matters: a buff called fire_shield contains shield,
        /// which is tested before fire, so it gets the shield icon. With nothing matching it
        /// returns star.
        /// </summary>
        public static Sprite ForBuff(string id, string displayName)
        {
            string k = (id + " " + displayName).ToLowerInvariant();
            bool Has(params string[] words)
            {
                // Each test is one substring search on the joined text, so a word found in either
                // the id or the display name counts.
                foreach (string w in words) if (k.Contains(w)) return true;
                return false;
            }
            if (Has("frenzy", "hız", "haste", "speed", "çılgın")) return Get("chevrons");
            if (Has("protect", "armor", "zırh", "shield", "kalkan", "koruma", "war_cry", "kükreme")) return Get("shield");
            if (Has("wisdom", "bilgelik", "xp", "tecrübe")) return Get("star");
            if (Has("arcane", "arkan")) return Get("crystal");
            if (Has("resto", "regen", "heal", "yenile", "nefes", "can")) return Get("heartplus");
            if (Has("fire", "burn", "ateş", "yanma", "alev")) return Get("flame");
            if (Has("poison", "zehir", "toxic")) return Get("poison");
            if (Has("frost", "freeze", "slow", "buz", "don", "yavaş", "web", "ağ")) return Get("snowflake");
            if (Has("stun", "sersem")) return Get("burst");
            if (Has("shock", "lightning", "şimşek", "yıldırım", "elektrik")) return Get("bolt");
            if (Has("crit", "kritik")) return Get("crosshair");
            if (Has("damage", "hasar", "güç", "power", "rage", "öfke")) return Get("crossed");
            if (Has("mana")) return Get("crystal");
            return Get("star");
        }

        /// <summary>
        /// NPC interactables are handled first and always get talk, so NpcServices.IconKey is
        /// consulted only for other objects. A non-null key from it overrides the type checks
        /// below, and an object matching none of them also gets talk.
        /// </summary>
        public static Sprite ForInteract(IInteractable it)
        {
            if (it is NpcInteractable) return Get("talk");
            string key = NpcServices.IconKey(it);
            // The key is passed straight to Get; a key that Shape does not list draws the default
            // disc rather than failing.
            if (key != null) return Get(key);
            if (it is ZonePortal) return Get("portal");
            if (it is WorldChest) return Get("chest");
            if (it is WorldShrine) return Get("star");
            if (it is LootDrop) return Get("bag");
            return Get("talk");
        }

        // ---------- cache + render ----------
        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Returns the sprite for an icon key, building it on first use. The cache is keyed by icon
        /// key, not by skill or stat, so every caller asking for the same key shares one sprite.
        /// The key must not be null, since Dictionary lookups reject a null key.
        /// </summary>
        public static Sprite Get(string key)
        {
            Sprite s;
            // A cached entry is reused only while it still compares non-null; Unity's equality
            // reports a destroyed sprite as null, so a destroyed entry is rebuilt here and then
            // overwritten in the cache.
            if (cache.TryGetValue(key, out s) && s != null) return s;
            // Unknown keys are not an error: Shape's default branch returns a plain disc, and that
            // disc is cached under the unknown key like any other.
            Func<Vector2, float> shape = Shape(key);
            // ProceduralTextures.Make receives a texture name, the Size by Size dimensions and a
            // per-pixel callback; the callback's u and v are used directly as the point in the
            // 0..1 space the shapes are written for.
            var tex = ProceduralTextures.Make("icon_" + key, Size, Size, (u, v) =>
            {
                Vector2 uv = new Vector2(u, v);
                // Shapes can return values above 1, for example where summed diamonds overlap in
                // magic, so the mask is clamped to 0..1 before it is used as alpha.
                float d = Mathf.Clamp01(shape(uv));          // 0..1 maske
                // The shadow samples the same shape at the point offset by (-0.024, +0.024), which
                // draws a copy of the icon displaced by +0.024 in u and -0.024 in v, about 4.6
                // pixels each way at Size 192, weakened to 70 percent.
                float sh = Mathf.Clamp01(shape(uv + new Vector2(-0.024f, 0.024f))) * 0.7f; // gölge
                // The 0.001 threshold decides which branch a pixel takes; mask values at or below
                // it count as outside the icon and get only shadow.
                if (d > 0.001f)
                {
                    // Dolgu: dikey gradyan (üst kısım 1'in biraz üstünde).
                    float g = Mathf.Lerp(0.88f, 1.18f, v);
                    // Colour is the same grey in all three channels, rising from 0.88 at v = 0 to
                    // 1.18 at v = 1, about 1.03 at v = 0.5. Alpha is the mask, but never below a
                    // tenth of the shadow, which is at most 0.07. Inner detail in the shapes is
                    // made by multiplying the mask down, so it shows as lower alpha, not as a
                    // different colour.
                    return new Color(g, g, g, Mathf.Max(d, sh * 0.1f));
                }
                // Dış gölge: ikonun sağ-altına düşer.
                return new Color(0f, 0f, 0f, sh * 0.85f);
            }, true);
            // The sprite covers the whole texture with a centred pivot at 100 pixels per unit;
            // FullRect makes the mesh a plain quad, so the transparent margin around the icon is
            // kept.
            s = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            s.name = "icon_" + key;
            // DontSave keeps the sprite made at runtime out of saved scenes and assets; the cache
            // holds the only reference this class keeps.
            s.hideFlags = HideFlags.DontSave;
            // Assigning by index replaces a destroyed entry found above rather than adding a
            // second one under the same key.
            cache[key] = s;
            return s;
        }

        // ---------- egri çizgi CSG yardımcıları ----------
        private static readonly Vector2 C = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Cubic smoothstep: t maps x linearly so that a gives 0 and b gives 1, is clamped, then
        /// eased as 3t^2 - 2t^3. For a = -AA, b = AA and x = 0, t is 0.5 and the result is 0.5.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Coverage of a filled shape from its signed distance, which is negative inside: 1 at sd
        /// &lt;= -AA, 0 at sd &gt;= AA, and 0.5 exactly on the boundary.
        /// </summary>
        private static float Fill(float sd) => 1f - Smooth(-AA, AA, sd);
        /// <summary>
        /// Coverage of a line from the unsigned distance d to its centre curve; w is the
        /// half-width, so a stroke of w = 0.03 is full out to 0.03 - AA on each side and fades to
        /// zero at 0.03 + AA.
        /// </summary>
        private static float Stroke(float d, float w) => 1f - Smooth(w - AA, w + AA, d);

        /// <summary>
        /// Union of coverages over any number of layers. It starts from 0, so negative arguments
        /// count as 0 and an empty call returns 0; values above 1 pass through uncapped and are
        /// clamped only in Get.
        /// </summary>
        private static float Max(params float[] a)
        {
            float m = 0f;
            foreach (float v in a) m = Mathf.Max(m, v);
            return m;
        }

        /// <summary>
        /// Rotates p counter-clockwise by deg degrees about around, or about the icon centre C when
        /// none is given. Shapes rotate the sample point, not the geometry, so passing -deg turns
        /// the drawn shape by +deg.
        /// </summary>
        private static Vector2 Rot(Vector2 p, float deg, Vector2? around = null)
        {
            Vector2 o = around.HasValue ? around.Value : C;
            float r = deg * Mathf.Deg2Rad;
            float cs = Mathf.Cos(r), sn = Mathf.Sin(r);
            Vector2 d = p - o;
            return new Vector2(d.x * cs - d.y * sn, d.x * sn + d.y * cs) + o;
        }

        /// <summary>
        /// Distance from p to segment ab: t is p's projection onto the segment as a fraction,
        /// clamped to 0..1 so points beyond an end measure to that end. The 1e-5 floor keeps a
        /// zero-length segment from dividing by zero; with a equal to b, t becomes 0 and the result
        /// is the distance to a.
        /// </summary>
        private static float SegD(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ba = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ba) / Mathf.Max(1e-5f, Vector2.Dot(ba, ba)));
            return Vector2.Distance(p, a + ba * t);
        }

        /// <summary>
        /// Seg strokes a segment and Disc fills inside radius r; both turn a distance into coverage
        /// through Stroke or Fill.
        /// </summary>
        private static float Seg(Vector2 p, Vector2 a, Vector2 b, float w) => Stroke(SegD(p, a, b), w);
        private static float Disc(Vector2 p, Vector2 c, float r) => Fill(Vector2.Distance(p, c) - r);
        /// <summary>
        /// Ring strokes the absolute distance from the circle, so the line straddles radius r:
        /// Ring(p, C, 0.32, 0.03) covers radii from about 0.29 to 0.35.
        /// </summary>
        private static float Ring(Vector2 p, Vector2 c, float r, float w) => Stroke(Mathf.Abs(Vector2.Distance(p, c) - r), w);

        /// <summary>
        /// Filled axis-aligned rectangle centred on c with half-extents half. q is how far p lies
        /// beyond each half-extent; outside is the distance to the box when p is outside, inside is
        /// the negative depth when p is inside. At p = c with half (0.1, 0.2), q = (-0.1, -0.2),
        /// outside is 0, inside is -0.1, and Fill gives 1.
        /// </summary>
        private static float Box(Vector2 p, Vector2 c, Vector2 half)
        {
            Vector2 q = new Vector2(Mathf.Abs(p.x - c.x), Mathf.Abs(p.y - c.y)) - half;
            float outside = new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude;
            float inside = Mathf.Min(Mathf.Max(q.x, q.y), 0f);
            return Fill(outside + inside);
        }

        /// <summary>
        /// Signed distance to triangle p0 p1 p2, negative inside. Each pq is the vector from p to
        /// the closest point on one edge, and d keeps the smallest squared length. s is the
        /// triangle's winding; it makes the side tests in c agree for either vertex order, and c
        /// turns negative when p is outside any edge, which flips the sign of the result.
        /// </summary>
        private static float TriSd(Vector2 p, Vector2 p0, Vector2 p1, Vector2 p2)
        {
            Vector2 e0 = p1 - p0, e1 = p2 - p1, e2 = p0 - p2;
            Vector2 v0 = p - p0, v1 = p - p1, v2 = p - p2;
            Vector2 pq0 = v0 - e0 * Mathf.Clamp01(Vector2.Dot(v0, e0) / Vector2.Dot(e0, e0));
            Vector2 pq1 = v1 - e1 * Mathf.Clamp01(Vector2.Dot(v1, e1) / Vector2.Dot(e1, e1));
            Vector2 pq2 = v2 - e2 * Mathf.Clamp01(Vector2.Dot(v2, e2) / Vector2.Dot(e2, e2));
            float s = Mathf.Sign(e0.x * e2.y - e0.y * e2.x);
            float d = Mathf.Min(Mathf.Min(Vector2.Dot(pq0, pq0), Vector2.Dot(pq1, pq1)), Vector2.Dot(pq2, pq2));
            float c = Mathf.Min(Mathf.Min(s * (v0.x * e0.y - v0.y * e0.x), s * (v1.x * e1.y - v1.y * e1.x)), s * (v2.x * e2.y - v2.y * e2.x));
            return -Mathf.Sqrt(d) * Mathf.Sign(c);
        }

        /// <summary>
        /// Filled triangle; corner order does not matter because TriSd corrects for winding.
        /// </summary>
        private static float Tri(Vector2 p, Vector2 a, Vector2 b, Vector2 c) => Fill(TriSd(p, a, b, c));

        /// <summary>
        /// Stroked circular arc between two angles. The angle of p around c is measured
        /// counter-clockwise from +x and mapped to 0..360, so fromDeg must not exceed toDeg; an arc
        /// crossing 0 is written as two calls, such as 300..360 plus 0..30 in slash. The angle test
        /// is a hard cut, so the arc ends stop sharply along the end angles without the AA ramp.
        /// </summary>
        private static float Arc(Vector2 p, Vector2 c, float r, float w, float fromDeg, float toDeg)
        {
            float ang = Mathf.Atan2(p.y - c.y, p.x - c.x) * Mathf.Rad2Deg;
            if (ang < 0f) ang += 360f;
            float inAng = (ang >= fromDeg && ang <= toDeg) ? 1f : 0f;
            return Ring(p, c, r, w) * inAng;
        }

        /// <summary>
        /// Filled rhombus with half-widths rx and ry: d is the L1 distance scaled so the rim is at
        /// 1. The soft band runs from 0.95 to 1.05 of the size rather than using AA, so a large
        /// diamond gets a wider blur than a small one. Two thin diamonds crossed at right angles
        /// make the four-point sparkles used in several icons.
        /// </summary>
        private static float Diamond(Vector2 p, Vector2 c, float rx, float ry)
        {
            float d = Mathf.Abs(p.x - c.x) / rx + Mathf.Abs(p.y - c.y) / ry;
            return 1f - Smooth(0.95f, 1.05f, d);
        }

        // Yönlü kılıç: ucu +Y yönünde, deg kadar döndürülür.
        private static float Sword(Vector2 p, float deg)
        {
            // Rotating the point by -deg tilts the whole sword by +deg about the icon centre, so
            // Sword(p, 35) and Sword(p, -35) lean in opposite directions in crossed.
            p = Rot(p, -deg);
            // The blade spans y 0.36 to 0.84 and the tip triangle's base sits on y 0.84, so the
            // two join without a gap; guard, hilt and pommel continue down to about y 0.075.
            float blade = Box(p, new Vector2(0.5f, 0.6f), new Vector2(0.045f, 0.24f));
            float tip = Tri(p, new Vector2(0.455f, 0.84f), new Vector2(0.545f, 0.84f), new Vector2(0.5f, 0.95f));
            float guard = Box(p, new Vector2(0.5f, 0.35f), new Vector2(0.17f, 0.028f));
            float hilt = Box(p, new Vector2(0.5f, 0.24f), new Vector2(0.03f, 0.09f));
            float pommel = Disc(p, new Vector2(0.5f, 0.12f), 0.045f);
            // Bıçak orta sırtı
            float ridge = Box(p, new Vector2(0.5f, 0.6f), new Vector2(0.012f, 0.2f));
            // The ridge box lies inside the blade, and multiplying by 1 - ridge * 0.35 lowers the
            // blade to 0.65 coverage along its centre; tip, guard, hilt and pommel are unioned
            // afterwards, so they are not dimmed.
            return Max(blade * (1f - ridge * 0.35f), tip, guard, hilt, pommel);
        }

        // Ok: gövde + uç + tüyler.
        private static float Arrow(Vector2 p, Vector2 a, Vector2 b, float w)
        {
            // d is the unit direction from tail a to point b and n its left normal; every part is
            // laid out in this frame, so the arrow works at any angle. a and b must differ, since
            // normalizing a zero vector gives no direction.
            Vector2 d = (b - a).normalized;
            Vector2 n = new Vector2(-d.y, d.x);
            // The shaft stops 0.1 short of b, inside the head, which is 0.16 long and 0.15 wide.
            // The four fletching strokes start at or 0.06 ahead of a, angle out by 0.06 to each
            // side, and use 80 percent of the shaft width.
            float shaft = Seg(p, a, b - d * 0.1f, w);
            float head = Tri(p, b, b - d * 0.16f + n * 0.075f, b - d * 0.16f - n * 0.075f);
            float tailF = Seg(p, a, a - d * 0.07f + n * 0.06f, w * 0.8f);
            float tailB = Seg(p, a, a - d * 0.07f - n * 0.06f, w * 0.8f);
            float fx = Seg(p, a + d * 0.06f, a - d * 0.01f + n * 0.06f, w * 0.8f);
            float fx2 = Seg(p, a + d * 0.06f, a - d * 0.01f - n * 0.06f, w * 0.8f);
            return Max(shaft, head, tailF, tailB, fx, fx2);
        }

        /// <summary>
        /// Heart around c scaled by s: two discs of radius 0.52s sit 0.5s either side of c and
        /// 0.35s above it, and a triangle reaches down to c - s. With c = (0.5, 0.5) and s = 0.4
        /// the lobes are at (0.3, 0.64) and (0.7, 0.64) with radius 0.208, and the point is at y
        /// 0.1.
        /// </summary>
        private static float Heart(Vector2 p, Vector2 c, float s)
        {
            // İki daire + alt üçgen (dolgu)
            float a = Disc(p, c + new Vector2(-0.5f * s, 0.35f * s), 0.52f * s);
            float b = Disc(p, c + new Vector2(0.5f * s, 0.35f * s), 0.52f * s);
            float t = Tri(p, c + new Vector2(-0.98f, 0.12f) * s, c + new Vector2(0.98f, 0.12f) * s, c + new Vector2(0f, -1f) * s);
            return Max(a, b, t);
        }

        /// <summary>
        /// Drop scaled by s: a round bulb 0.25s below c and a triangle whose apex is s above c. The
        /// spec disc, offset left and down, lowers coverage by 45 percent to read as a highlight.
        /// </summary>
        private static float Drop(Vector2 p, Vector2 c, float s)
        {
            float bulb = Disc(p, c + new Vector2(0f, -0.25f * s), 0.55f * s);
            float tip = Tri(p, c + new Vector2(-0.52f, -0.08f) * s, c + new Vector2(0.52f, -0.08f) * s, c + new Vector2(0f, 1f) * s);
            float spec = Disc(p, c + new Vector2(-0.2f * s, -0.3f * s), 0.12f * s); // parlak nokta
            return Max(bulb, tip) * (1f - spec * 0.45f);
        }

        // İleri bakan V (ucu +X yönünde).
        private static float Chevron(Vector2 p, Vector2 tip, float len, float w)
        {
            // Both arms start at tip and run back len along -x and len up or down, so each arm is
            // at 45 degrees and the chevron is len wide and 2 * len tall.
            return Max(
                Seg(p, tip, tip + new Vector2(-len, len), w),
                Seg(p, tip, tip + new Vector2(-len, -len), w));
        }

        // Yuvarlak köşeli kutu mesafesi.
        private static float RoundBoxD(Vector2 p, Vector2 c, Vector2 half, float r)
        {
            // Signed distance to a box with corners rounded by r: the box is shrunk by r, measured
            // like Box, and r is subtracted, so half still gives the outer extent. Negative
            // inside.
            Vector2 q = new Vector2(Mathf.Abs(p.x - c.x), Mathf.Abs(p.y - c.y)) - half + new Vector2(r, r);
            return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - r;
        }

        // HUD çerçeve primitifi.
        private static float RoundBoxLine(Vector2 p, Vector2 c, Vector2 half, float r, float w) =>
            Stroke(Mathf.Abs(RoundBoxD(p, c, half, r)), w);

        // ---------- ikon şekilleri (SDF) ----------
        private static Func<Vector2, float> Shape(string key)
        {
            // Returns a closure that gives coverage for a point in the 0..1 square; nothing is
            // computed until Get samples it, once per pixel for the fill and once for the shadow.
            // Shapes are built as unions through Max and cut-outs through multiplying by 1 minus a
            // mask.
            switch (key)
            {
                case "hud_menu": // 8 diş + çember + göbek (gear sade)
                    return p =>
                    {
                        float teeth = 0f;
                        // Eight teeth, each a rounded box centred 0.30 above C and rotated in 45
                        // degree steps. A tooth spans 0.22 to 0.38 from the centre, so its inner
                        // end is buried in the rim disc of radius 0.27 and only the outer part
                        // shows.
                        for (int i = 0; i < 8; i++)
                            teeth = Mathf.Max(teeth, Fill(RoundBoxD(Rot(p, i * 45f), new Vector2(0.5f, 0.80f), new Vector2(0.065f, 0.08f), 0.025f)));
                        float rim = Disc(p, C, 0.27f);
                        float hub = Disc(p, C, 0.115f);
                        // Multiplying by 1 - hub punches a hole of radius 0.115 through rim and
                        // teeth alike.
                        return Mathf.Max(rim, teeth) * (1f - hub);
                    };
                case "hud_skills": // altıgen çerçeve + ortada dikey çizgi + içinde iki çift bar + üstte elmas
                    return p =>
                    {
                        // Outlines use the shared HudW half-width so the HUD icons keep one line
                        // weight.
                        var W = HudW;
                        Vector2 top = new Vector2(0.5f, 0.24f), bot = new Vector2(0.5f, 0.68f);
                        Vector2 tl = new Vector2(0.14f, 0.30f), bl = new Vector2(0.14f, 0.74f);
                        Vector2 tr = new Vector2(0.86f, 0.30f), br = new Vector2(0.86f, 0.74f);
                        // Six segments join top, the left corners, bot and the right corners into
                        // a closed outline, and the seventh runs from top to bot through the
                        // middle.
                        float h = Max(
                            Seg(p, top, tl, W), Seg(p, tl, bl, W), Seg(p, bl, bot, W),
                            Seg(p, top, tr, W), Seg(p, tr, br, W), Seg(p, br, bot, W),
                            Seg(p, top, bot, W));
                        // İçeride sol ve sağda ikişer bar.
                        var F = W * 0.6f;
                        // Bars use 0.6 of the line half-width and are dimmed to 0.85 in the final
                        // Max.
                        float bars =
                            Max(Seg(p, new Vector2(0.23f, 0.52f), new Vector2(0.41f, 0.49f), F),
                                Seg(p, new Vector2(0.23f, 0.42f), new Vector2(0.41f, 0.39f), F),
                                Seg(p, new Vector2(0.59f, 0.49f), new Vector2(0.77f, 0.52f), F),
                                Seg(p, new Vector2(0.59f, 0.39f), new Vector2(0.77f, 0.42f), F));
                        // Üstte elmas ışıltı.
                        Vector2 e = new Vector2(0.5f, 0.86f);
                        // Two crossed thin diamonds form a four-point sparkle at y 0.86.
                        float diaV = Max(Diamond(p, e, 0.10f, 0.030f), Diamond(p, e, 0.030f, 0.10f));
                        return Max(h, bars * 0.85f, diaV);
                    };
                case "hud_bag": // çanta çerçevesi + sap + dolu kare + alt plaka + üst halka
                    return p =>
                    {
                        var W = HudW;
                        // Çanta gövdesi komşularıyla aynı çerçeve kalınlıkta.
                        float body = RoundBoxLine(p, new Vector2(0.5f, 0.42f), new Vector2(0.25f, 0.29f), 0.09f, W);
                        // The arc from 200 to 340 degrees is the lower part of a circle of radius
                        // 0.25 around (0.5, 0.71), reaching down to about y 0.46.
                        float cap = Arc(p, new Vector2(0.5f, 0.71f), 0.25f, W, 200f, 340f);
                        float flap = Fill(RoundBoxD(p, new Vector2(0.5f, 0.5f), new Vector2(0.05f, 0.05f), 0.015f)); // dolu kare
                        float plate = RoundBoxLine(p, new Vector2(0.5f, 0.27f), new Vector2(0.15f, 0.08f), 0.04f, W * 0.8f);
                        // Angles 0 to 180 give the upper half circle above the bag.
                        float shackle = Arc(p, new Vector2(0.5f, 0.74f), 0.10f, W, 0f, 180f);
                        return Max(body, cap, flap, plate, shackle);
                    };
                case "hud_map": // katlanmış harita çerçevesi + konum işareti
                    return p =>
                    {
                        var W = HudW;
                        // o1..o4 and b1..b4 are the two zigzag edges; the segments join them,
                        // close the left and right sides, and draw two fold lines at 0.0238, which
                        // is 0.7 of HudW.
                        Vector2 o1 = new Vector2(0.12f, 0.24f), o2 = new Vector2(0.38f, 0.18f), o3 = new Vector2(0.62f, 0.26f), o4 = new Vector2(0.88f, 0.20f);
                        Vector2 b1 = new Vector2(0.12f, 0.74f), b2 = new Vector2(0.38f, 0.68f), b3 = new Vector2(0.62f, 0.76f), b4 = new Vector2(0.88f, 0.70f);
                        float frame = Max(
                            Seg(p, o1, o2, W), Seg(p, o2, o3, W), Seg(p, o3, o4, W),
                            Seg(p, b1, b2, W), Seg(p, b2, b3, W), Seg(p, b3, b4, W),
                            Seg(p, o1, b1, W), Seg(p, o4, b4, W),
                            Seg(p, o2, b2, 0.0238f), Seg(p, o3, b3, 0.0238f));
                        // Merkez: delikli daire + aşağı bakan uç
                        Vector2 C = new Vector2(0.5f, 0.56f);
                        // This local C replaces the class centre inside this lambda only, placing
                        // the marker at (0.5, 0.56). Its head is a disc of radius 0.10 with a hole
                        // of 0.04.
                        float center = Disc(p, C, 0.10f) * (1f - Disc(p, C, 0.04f));
                        // The triangle pointing down to y 0.36 is cut by the same hole, so the
                        // hole stays clear where it overlaps the head.
                        float inverted = Tri(p, new Vector2(0.415f, 0.52f),
                                                  new Vector2(0.585f, 0.52f),
                                                  new Vector2(0.5f, 0.36f)) * (1f - Disc(p, C, 0.04f));
                        // ring is a larger disc of radius 0.135; the frame is multiplied by 1 -
                        // ring, clearing a gap around the marker before the marker is unioned on
                        // top.
                        float ring = Disc(p, C, 0.135f);
                        // Çerçeve işaretin etrafında boşaltılır.
                        return Mathf.Max(frame * (1f - ring),
                                         Mathf.Max(center, inverted));
                    };
                case "book": // açık kitap (sayfalar + sırt) + ışıltı
                    return p =>
                    {
                        // Page block, spine, the two bands on the spine and a right edge at 0.7
                        // are plain boxes; the corner triangles and the sparkle are unioned over
                        // them.
                        float left = Box(p, new Vector2(0.52f, 0.5f), new Vector2(0.28f, 0.36f));
                        float spine = Box(p, new Vector2(0.22f, 0.5f), new Vector2(0.06f, 0.36f));
                        float sub1 = Box(p, new Vector2(0.22f, 0.72f), new Vector2(0.08f, 0.028f));
                        float sub2 = Box(p, new Vector2(0.22f, 0.28f), new Vector2(0.08f, 0.028f));
                        float right = Box(p, new Vector2(0.79f, 0.5f), new Vector2(0.035f, 0.33f));
                        float gH = Diamond(p, new Vector2(0.52f, 0.5f), 0.16f, 0.045f);
                        float gV = Diamond(p, new Vector2(0.52f, 0.5f), 0.045f, 0.16f);
                        // The third diamond is rotated 45 degrees about the sparkle centre, not
                        // about C, so it stays centred on the same point.
                        float gR = Diamond(Rot(p, 45f, new Vector2(0.52f, 0.5f)), new Vector2(0.52f, 0.5f), 0.11f, 0.035f);
                        float glow = Max(gH, gV, gR);
                        float fore1 = Tri(p, new Vector2(0.26f, 0.85f), new Vector2(0.4f, 0.85f), new Vector2(0.26f, 0.71f));
                        float fore2 = Tri(p, new Vector2(0.77f, 0.85f), new Vector2(0.63f, 0.85f), new Vector2(0.77f, 0.71f));
                        float aft1 = Tri(p, new Vector2(0.26f, 0.15f), new Vector2(0.4f, 0.15f), new Vector2(0.26f, 0.29f));
                        float aft2 = Tri(p, new Vector2(0.77f, 0.15f), new Vector2(0.63f, 0.15f), new Vector2(0.77f, 0.29f));
                        return Max(left, spine, sub1, sub2, right * 0.7f, glow, fore1, fore2, aft1, aft2);
                    };
                case "bow": // yay (uçlar daralır + tel gerilimi + ok ucu)
                    return p =>
                    {
                        Vector2 cu = new Vector2(0.36f, 0.5f);
                        // Upper and lower limbs are arcs of radius 0.30 whose centres sit 0.16
                        // above and below (0.32, 0.5); the angle ranges 290..360 and 0..70 keep
                        // only their outer sides, and tipU and tipL curl the ends back.
                        float up = Arc(p, cu + new Vector2(-0.04f, 0.16f), 0.30f, 0.044f, 290f, 360f);
                        float lo = Arc(p, cu + new Vector2(-0.04f, -0.16f), 0.30f, 0.044f, 0f, 70f);
                        float tipU = Arc(p, new Vector2(0.40f, 0.78f), 0.13f, 0.044f, 30f, 160f);
                        float tipL = Arc(p, new Vector2(0.40f, 0.22f), 0.13f, 0.044f, 200f, 330f);
                        float handle = Box(p, new Vector2(0.28f, 0.50f), new Vector2(0.048f, 0.13f));
                        float grip = Box(p, new Vector2(0.28f, 0.50f), new Vector2(0.058f, 0.055f));
                        float uTip = Disc(p, new Vector2(0.49f, 0.88f), 0.038f);
                        float lTip = Disc(p, new Vector2(0.49f, 0.12f), 0.038f);
                        // The string runs from the limb ends at (0.49, 0.88) and (0.49, 0.12) to
                        // (0.24, 0.5), close to the arrow's tail at x 0.20.
                        float gU = Seg(p, new Vector2(0.49f, 0.88f), new Vector2(0.24f, 0.50f), 0.022f); // tel
                        float gL = Seg(p, new Vector2(0.49f, 0.12f), new Vector2(0.24f, 0.50f), 0.022f);
                        float arrow = Arrow(p, new Vector2(0.20f, 0.50f), new Vector2(0.88f, 0.50f), 0.038f);
                        return Max(up, lo, tipU, tipL, handle, grip, uTip, lTip, gU, gL, arrow);
                    };
                case "magic": // çift sekizgen yıldız + çember + küçük göbek
                    return p =>
                    {
                        float hub = Disc(p, C, 0.14f);
                        // The four diamonds are added, not unioned, so where they overlap at the
                        // centre the value exceeds 1 until Get clamps it; the rotated pair turns
                        // about C to make eight points.
                        float star = Diamond(p, C, 0.40f, 0.10f) + Diamond(p, C, 0.10f, 0.40f)
                                   + Diamond(Rot(p, 45), C, 0.28f, 0.07f) + Diamond(Rot(p, 45), C, 0.07f, 0.28f);
                        float ring = Ring(p, C, 0.33f, 0.028f);
                        // Two partial arcs, 30..210 at radius 0.22 and 180..340 at radius 0.40,
                        // sit inside and outside the full ring.
                        float arc1 = Arc(p, C, 0.22f, 0.038f, 30, 210);
                        float arc2 = Arc(p, C, 0.40f, HudW, 180, 340);
                        return Max(hub, star, ring, arc1, arc2);
                    };
                case "runner": // yuvarlanan savaşçı
                    return p =>
                    {
                        // The figure is built from boxes and triangles at fixed positions, with a
                        // sword segment and a HudW-wide horizontal streak added by Max.
                        float head = Box(p, new Vector2(0.52f, 0.28f), new Vector2(0.24f, 0.055f));
                        float visorTip = Tri(p, new Vector2(0.76f, 0.22f), new Vector2(0.76f, 0.34f), new Vector2(0.88f, 0.24f));
                        float helmet = Box(p, new Vector2(0.32f, 0.24f), new Vector2(0.06f, 0.07f));
                        float body = Box(p, new Vector2(0.38f, 0.44f), new Vector2(0.08f, 0.16f));
                        float armDeep = Box(p, new Vector2(0.38f, 0.58f), new Vector2(0.12f, 0.045f));
                        // Ön ve arka bacak.
                        float legFront = Tri(p, new Vector2(0.40f, 0.46f), new Vector2(0.32f, 0.62f), new Vector2(0.08f, 0.78f));
                        float legBack = Tri(p, new Vector2(0.42f, 0.40f), new Vector2(0.34f, 0.54f), new Vector2(0.14f, 0.64f));
                        float swordArm = Tri(p, new Vector2(0.44f, 0.35f), new Vector2(0.36f, 0.46f), new Vector2(0.20f, 0.50f));
                        float blade = Seg(p, new Vector2(0.55f, 0.72f), new Vector2(0.86f, 0.72f), 0.038f);
                        float motion = Seg(p, new Vector2(0.65f, 0.58f), new Vector2(0.92f, 0.58f), HudW);
                        return Max(head, visorTip, helmet, body, armDeep, legFront, legBack, swordArm, blade, motion);
                    };
                case "sword": // çapraz basit kılıç
                    // The sword upright; slash tilts it by 38 degrees and adds an arc split at 0
                    // degrees into 300..360 and 0..30, a 90 degree sweep at 80 percent coverage.
                    return p => Sword(p, 0f);
                case "slash": // kılıç + dönüş yayları
                    return p => Max(Sword(p, 38f), Arc(p, C, 0.42f, 0.020f, 300, 360) * 0.8f, Arc(p, C, 0.42f, 0.020f, 0, 30) * 0.8f);
                case "crossed": // iki kılıç (güç)
                    // Two swords tilted 35 degrees each way, crossing near the centre.
                    return p => Max(Sword(p, 35f), Sword(p, -35f));
                case "whirlwind": // iç içe üç yay + nokta
                    // Three arcs at radii 0.16, 0.28 and 0.40; the outer one wraps through 0
                    // degrees and so is two calls, 220..360 plus 0..90.
                    return p => Max(
                        Arc(p, C, 0.16f, 0.035f, 20, 250),
                        Arc(p, C, 0.28f, 0.035f, 120, 350),
                        Arc(p, C, 0.40f, 0.035f, 220, 360),
                        Arc(p, C, 0.40f, 0.035f, 0, 90),
                        Disc(p, C, 0.05f));
                case "slam": // dairesel göbek etrafında üçgen sivri dişler
                    return p => {
                        float body = Disc(p, C, 0.13f);
                        // Eight spikes come from rotating the point in 45 degree steps and testing
                        // one upward triangle each time; even steps reach y 0.93 and odd steps
                        // 0.80, giving alternating long and short spikes around the disc.
                        for (int i = 0; i < 8; i++)
                        {
                            Vector2 q = Rot(p, i * 45f);
                            body = Mathf.Max(body, Tri(q, new Vector2(0.44f, 0.55f), new Vector2(0.56f, 0.55f), new Vector2(0.5f, i % 2 == 0 ? 0.93f : 0.80f)));
                        }
                        return body;
                    };
                case "burst": // küçük çok-dişli patlama (dolgu)
                    return p => {
                        float core = Disc(p, C, 0.10f);
                        // Same method with twelve spikes at 30 degree steps, tips alternating
                        // between 0.94 and 0.78.
                        for (int i = 0; i < 12; i++)
                        {
                            Vector2 q = Rot(p, i * 30f);
                            core = Mathf.Max(core, Tri(q, new Vector2(0.46f, 0.58f), new Vector2(0.54f, 0.58f), new Vector2(0.5f, i % 2 == 0 ? 0.94f : 0.78f)));
                        }
                        return core;
                    };
                case "warcry": // nokta + 3 kavisli dalga
                    // Each wave is a pair of arcs either side of 0 degrees around the dot at
                    // (0.28, 0.5), spanning 90 degrees for the inner two and 80 for the outer one,
                    // so the waves open toward +x.
                    return p => Max(
                        Disc(p, new Vector2(0.28f, 0.50f), 0.09f),
                        Arc(p, new Vector2(0.28f, 0.50f), 0.22f, 0.032f, 315, 360), Arc(p, new Vector2(0.28f, 0.50f), 0.22f, 0.032f, 0, 45),
                        Arc(p, new Vector2(0.28f, 0.50f), 0.36f, 0.032f, 315, 360), Arc(p, new Vector2(0.28f, 0.50f), 0.36f, 0.032f, 0, 45),
                        Arc(p, new Vector2(0.28f, 0.50f), 0.50f, 0.032f, 320, 360), Arc(p, new Vector2(0.28f, 0.50f), 0.50f, 0.032f, 0, 40));
                case "charge": // oklu hız
                    // Arrowhead triangle and box body point to +x; the outer speed lines are
                    // dimmed to 0.75.
                    return p => Max(
                        Tri(p, new Vector2(0.94f, 0.50f), new Vector2(0.60f, 0.8f), new Vector2(0.60f, 0.2f)),
                        Box(p, new Vector2(0.46f, 0.50f), new Vector2(0.16f, 0.10f)),
                        Seg(p, new Vector2(0.06f, 0.70f), new Vector2(0.28f, 0.70f), 0.032f) * 0.75f,
                        Seg(p, new Vector2(0.10f, 0.50f), new Vector2(0.26f, 0.50f), 0.032f),
                        Seg(p, new Vector2(0.06f, 0.30f), new Vector2(0.28f, 0.30f), 0.032f) * 0.75f);
                case "chevrons": // 3 ileri chevron (hız)
                    // Chevrons at x 0.45, 0.66 and 0.87 with coverage 0.55, 0.80 and 1, so they
                    // strengthen toward the front.
                    return p => Max(
                        Chevron(p, new Vector2(0.45f, 0.5f), 0.20f, 0.045f) * 0.55f,
                        Chevron(p, new Vector2(0.66f, 0.5f), 0.20f, 0.045f) * 0.80f,
                        Chevron(p, new Vector2(0.87f, 0.5f), 0.20f, 0.045f));
                case "flame": // alev damlası + iç damla
                    return p =>
                    {
                        // The outer flame is a disc under a tall triangle plus a side tail; the
                        // inner flame halves coverage where it overlaps.
                        float outer = Max(Disc(p, new Vector2(0.5f, 0.36f), 0.27f),
                                          Tri(p, new Vector2(0.24f, 0.4f), new Vector2(0.76f, 0.4f), new Vector2(0.5f, 0.95f)));
                        float tail = Tri(p, new Vector2(0.5f, 0.55f), new Vector2(0.7f, 0.55f), new Vector2(0.72f, 0.90f));
                        float inner = Max(Disc(p, new Vector2(0.5f, 0.3f), 0.13f),
                                          Tri(p, new Vector2(0.38f, 0.32f), new Vector2(0.62f, 0.32f), new Vector2(0.5f, 0.64f)));
                        return Mathf.Max(Mathf.Max(outer, tail) * (1f - inner * 0.5f), 0f);
                    };
                case "snowflake": // 3 eksen + kollar
                    return p =>
                    {
                        float f = 0f;
                        // Three axes through the centre at 0, 60 and 120 degrees give six arms. On
                        // each axis short branches leave from y 0.22 and 0.78, and dir makes both
                        // pairs slant toward the centre: their ends land at 0.33 and 0.67.
                        for (int i = 0; i < 3; i++)
                        {
                            Vector2 q = Rot(p, i * 60f);
                            f = Mathf.Max(f, Seg(q, new Vector2(0.5f, 0.10f), new Vector2(0.5f, 0.9f), 0.03f));
                            float[] ys = { 0.22f, 0.78f };
                            foreach (float yb in ys)
                            {
                                float dir = yb < 0.5f ? -1f : 1f;
                                f = Mathf.Max(f, Seg(q, new Vector2(0.5f, yb), new Vector2(0.61f, yb - dir * 0.11f), 0.025f));
                                f = Mathf.Max(f, Seg(q, new Vector2(0.5f, yb), new Vector2(0.39f, yb - dir * 0.11f), 0.025f));
                            }
                        }
                        return Mathf.Max(f, Disc(p, C, 0.06f));
                    };
                case "bolt": // şimşek
                    // Five triangles sharing corners tile the zigzag; (0.50, 0.48) and (0.70,
                    // 0.52) are the joints where the bolt bends.
                    return p => Max(
                        Tri(p, new Vector2(0.62f, 0.92f), new Vector2(0.30f, 0.48f), new Vector2(0.50f, 0.48f)),
                        Tri(p, new Vector2(0.62f, 0.92f), new Vector2(0.50f, 0.48f), new Vector2(0.58f, 0.62f)),
                        Tri(p, new Vector2(0.58f, 0.62f), new Vector2(0.50f, 0.48f), new Vector2(0.70f, 0.52f)),
                        Tri(p, new Vector2(0.70f, 0.52f), new Vector2(0.50f, 0.48f), new Vector2(0.38f, 0.08f)),
                        Tri(p, new Vector2(0.70f, 0.52f), new Vector2(0.38f, 0.08f), new Vector2(0.56f, 0.44f)));
                case "blink": // varış ışıltısı + çıkış halkası + aradaki parçacıklar
                    return p =>
                    {
                        // head is the sparkle, tail a ring at 0.7 coverage, and the three dots
                        // between grow in radius and coverage from tail to head.
                        Vector2 head = new Vector2(0.67f, 0.66f), tail = new Vector2(0.24f, 0.24f);
                        float diam = Max(Diamond(p, head, 0.26f, 0.07f), Diamond(p, head, 0.07f, 0.26f), Disc(p, head, 0.07f));
                        float circle = Ring(p, tail, 0.13f, 0.026f) * 0.7f;
                        // parçacık dizisi: varışa doğru büyüyen noktalar
                        float drops = Max(
                            Disc(p, new Vector2(0.30f, 0.435f), 0.026f) * 0.55f,
                            Disc(p, new Vector2(0.37f, 0.535f), 0.032f) * 0.75f,
                            Disc(p, new Vector2(0.47f, 0.60f), 0.038f) * 0.9f);
                        return Mathf.Max(diam, Mathf.Max(circle, drops));
                    };
                case "orb": // büyülü küre + halka
                    // The orb is 0.6 coverage except where an offset inner disc raises it to 1,
                    // giving a highlight; the ring at 0.85 and three small discs are unioned
                    // around it.
                    return p => Max(
                        Disc(p, C, 0.2f) * (0.6f + 0.4f * Disc(p, new Vector2(0.465f, 0.535f), 0.165f)),
                        Ring(p, C, 0.31f, 0.028f) * 0.85f,
                        Disc(p, new Vector2(0.83f, 0.68f), 0.055f),
                        Disc(p, new Vector2(0.17f, 0.33f), 0.045f),
                        Disc(p, new Vector2(0.68f, 0.13f), 0.035f));
                case "blastarrow": // ok + patlayıcı çok yıldız
                    return p =>
                    {
                        // t is the blast centre just past the arrow's point at (0.57, 0.57); the
                        // rotated diamonds turn about t, not C.
                        Vector2 t = new Vector2(0.7f, 0.7f);
                        float a = Arrow(p, new Vector2(0.15f, 0.15f), new Vector2(0.57f, 0.57f), 0.036f);
                        float b = Max(
                            Diamond(p, t, 0.24f, 0.055f), Diamond(p, t, 0.055f, 0.24f),
                            Diamond(Rot(p, 45, t), t, 0.17f, 0.045f), Diamond(Rot(p, 45, t), t, 0.045f, 0.17f), Disc(p, t, 0.08f));
                        return Mathf.Max(a, b);
                    };
                case "star": // tek kat çizgi yıldız
                    // The same eight-point layout as magic, but unioned rather than summed, with a
                    // centre disc.
                    return p => Max(
                        Diamond(p, C, 0.44f, 0.12f), Diamond(p, C, 0.12f, 0.44f),
                        Diamond(Rot(p, 45), C, 0.3f, 0.08f), Diamond(Rot(p, 45), C, 0.08f, 0.3f),
                        Disc(p, C, 0.08f));
                case "arrow": // tek ok
                    // Diagonal arrow from lower left to upper right of the 0..1 space.
                    return p => Arrow(p, new Vector2(0.16f, 0.16f), new Vector2(0.86f, 0.86f), 0.035f);
                case "multishot": // aynı noktadan üç yöne ok
                    // Three arrows from nearly the same tail, one straight to +x and two
                    // diagonals; the diagonal ones are slightly thinner.
                    return p => Max(
                        Arrow(p, new Vector2(0.12f, 0.5f), new Vector2(0.90f, 0.50f), 0.030f),
                        Arrow(p, new Vector2(0.14f, 0.5f), new Vector2(0.82f, 0.82f), 0.028f),
                        Arrow(p, new Vector2(0.14f, 0.5f), new Vector2(0.82f, 0.18f), 0.028f));
                case "arrowrain": // 3 ok aşağı (yağmur)
                    // Each tail is above its point, so all three heads face -y; the middle arrow
                    // is longer and thicker.
                    return p => Max(
                        Arrow(p, new Vector2(0.24f, 0.92f), new Vector2(0.24f, 0.28f), 0.028f),
                        Arrow(p, new Vector2(0.50f, 0.98f), new Vector2(0.50f, 0.1f), 0.032f),
                        Arrow(p, new Vector2(0.76f, 0.90f), new Vector2(0.76f, 0.26f), 0.028f));
                case "poison": // zehir damlası + küçük satellitler
                    // Drop of scale 0.36 plus three small discs of different sizes.
                    return p => Max(
                        Drop(p, new Vector2(0.50f, 0.52f), 0.36f),
                        Disc(p, new Vector2(0.22f, 0.30f), 0.06f),
                        Disc(p, new Vector2(0.80f, 0.24f), 0.045f),
                        Disc(p, new Vector2(0.76f, 0.70f), 0.05f));
                case "roll": // dönüş yayı + ok ucu + alt hız çizgileri
                    return p =>
                    {
                        float cx = 0.5f, cy = 0.54f;
                        // Arc of radius 0.28 from 0 to 215 degrees around (0.5, 0.54). The head
                        // sits at the 0 degree end, x = 0.5 + 0.28. The core disc sits near the
                        // 215 degree end: 0.28 * cos 215 is about -0.2294 and 0.28 * sin 215 about
                        // -0.1606, close to the offsets used.
                        float arc = Arc(p, new Vector2(cx, cy), 0.28f, 0.05f, 0f, 215f);
                        // Yayın ucunda üçgen ok başı
                        float head = Tri(p, new Vector2(cx + 0.28f, cy - 0.17f), new Vector2(cx + 0.28f - 0.12f, cy), new Vector2(cx + 0.28f + 0.12f, cy));
                        // Yayın diğer ucunda dolu daire
                        float core = Disc(p, new Vector2(cx - 0.22932f, cy - 0.16072f), 0.075f);
                        // Altta giderek sönen hız çizgileri
                        float ctr = Max(
                            Seg(p, new Vector2(0.08f, 0.12f), new Vector2(0.42f, 0.12f), 0.030f),
                            Seg(p, new Vector2(0.52f, 0.12f), new Vector2(0.66f, 0.12f), 0.030f) * 0.7f,
                            Seg(p, new Vector2(0.74f, 0.12f), new Vector2(0.80f, 0.12f), 0.030f) * 0.45f);
                        return Max(arc, head, core, ctr);
                    };
                case "crosshair": // hedef
                    // Ring of radius 0.32, a centre dot, and four ticks reaching 0.22 to 0.44 from
                    // C on each side, so each tick crosses the ring.
                    return p => Max(
                        Ring(p, C, 0.32f, 0.030f), Disc(p, C, 0.07f),
                        Seg(p, new Vector2(0.5f, 0.06f), new Vector2(0.5f, 0.28f), 0.030f),
                        Seg(p, new Vector2(0.5f, 0.72f), new Vector2(0.5f, 0.94f), 0.030f),
                        Seg(p, new Vector2(0.06f, 0.5f), new Vector2(0.28f, 0.5f), 0.030f),
                        Seg(p, new Vector2(0.72f, 0.5f), new Vector2(0.94f, 0.5f), 0.030f));
                case "heart": // can
                    return p => Heart(p, new Vector2(0.5f, 0.5f), 0.40f);
                case "heartplus": // can+
                    // The plus is cut, not drawn: multiplying by 1 - 0.7 * cross leaves the heart
                    // at 0.3 coverage inside the plus arms, each 0.28 long and 0.07 thick.
                    return p => Heart(p, new Vector2(0.5f, 0.5f), 0.40f) * (1f - Max(Box(p, new Vector2(0.5f, 0.52f), new Vector2(0.14f, 0.035f)),
                                                                       Box(p, new Vector2(0.5f, 0.52f), new Vector2(0.035f, 0.14f))) * 0.7f);
                case "shield": // kalkan
                    return p =>
                    {
                        // A box over a downward triangle; the triangle's top edge at y 0.46 lies
                        // above the box's lower edge at 0.44, so they overlap without a seam.
                        float body = Box(p, new Vector2(0.5f, 0.66f), new Vector2(0.30f, 0.22f));
                        float tip = Tri(p, new Vector2(0.2f, 0.46f), new Vector2(0.8f, 0.46f), new Vector2(0.5f, 0.08f));
                        float line = Max(Box(p, new Vector2(0.5f, 0.5f), new Vector2(0.03f, 0.36f)),
                                         Box(p, new Vector2(0.5f, 0.6f), new Vector2(0.22f, 0.03f)));
                        // The thin cross lowers coverage to 0.45 along the lines.
                        return Mathf.Max(Max(body, tip) * (1f - line * 0.55f), 0f);
                    };
                case "shieldthrow": // sağa atılan kalkan + hız çizgileri
                    return p => {
                        // u maps the point into a smaller copy of the shield: the shape's centre
                        // (0.5, 0.5) lands at (0.64, 0.58) and its size is 0.64 of the original; p
                        // = (0.64, 0.58) gives u = (0.5, 0.5). Because distances are measured in
                        // u, the soft edge is 0.64 times as wide as elsewhere.
                        Vector2 u = new Vector2((p.x - 0.64f) / 0.64f + 0.5f, (p.y - 0.58f) / 0.64f + 0.5f);
                        float body = Box(u, new Vector2(0.5f, 0.66f), new Vector2(0.30f, 0.22f));
                        float tip = Tri(u, new Vector2(0.2f, 0.46f), new Vector2(0.8f, 0.46f), new Vector2(0.5f, 0.08f));
                        float eyePx = Disc(u, new Vector2(0.5f, 0.56f), 0.1f);
                        // Speed lines are drawn in unscaled p, left of the shield, fading to 0.8
                        // and 0.6.
                        float motion = Max(Seg(p, new Vector2(0.06f, 0.66f), new Vector2(0.30f, 0.66f), 0.028f),
                                           Seg(p, new Vector2(0.12f, 0.52f), new Vector2(0.34f, 0.52f), 0.028f) * 0.8f,
                                           Seg(p, new Vector2(0.18f, 0.38f), new Vector2(0.38f, 0.38f), 0.028f) * 0.6f);
                        return Mathf.Max(Max(body, tip) * (1f - eyePx * 0.5f), motion);
                    };
                case "drop": // kan damlası
                    return p => Drop(p, new Vector2(0.5f, 0.5f), 0.4f);
                case "spear": // eğik mızrak
                    return p =>
                    {
                        // Rotating the point by -40 tilts the spear 40 degrees counter-clockwise
                        // about C; shaft, head and collar are laid out upright in that rotated
                        // space.
                        Vector2 q = Rot(p, -40f);
                        float shaft = Box(q, new Vector2(0.5f, 0.46f), new Vector2(0.025f, 0.36f));
                        float spear = Tri(q, new Vector2(0.44f, 0.80f), new Vector2(0.56f, 0.80f), new Vector2(0.5f, 0.97f));
                        float collar = Box(q, new Vector2(0.5f, 0.79f), new Vector2(0.05f, 0.02f));
                        return Max(shaft, spear, collar);
                    };
                case "lance": // çift uçlu mızrak (uçlar simetrik)
                    return p =>
                    {
                        // Two triangles share a base on y 0.50 and point to 0.97 and 0.06, so the
                        // lance is nearly symmetric about the middle; the thin centre line halves
                        // coverage along its length.
                        Vector2 q = Rot(p, -40f);
                        float body = Max(
                            Tri(q, new Vector2(0.42f, 0.50f), new Vector2(0.58f, 0.50f), new Vector2(0.50f, 0.97f)),
                            Tri(q, new Vector2(0.42f, 0.50f), new Vector2(0.58f, 0.50f), new Vector2(0.50f, 0.06f)));
                        float center = Seg(q, new Vector2(0.50f, 0.06f), new Vector2(0.50f, 0.97f), 0.012f);
                        return body * (1f - center * 0.5f);
                    };
                case "meteor": // ateş topu + kuyruk
                    // The fireball disc at (0.36, 0.34) has a half-strength hollow; two triangles
                    // trail from it toward the upper right, the second at 0.7.
                    return p => Max(
                        Disc(p, new Vector2(0.36f, 0.34f), 0.20f) * (1f - Disc(p, new Vector2(0.31f, 0.38f), 0.06f) * 0.5f),
                        Max(Tri(p, new Vector2(0.30f, 0.50f), new Vector2(0.50f, 0.28f), new Vector2(0.95f, 0.95f)),
                            Tri(p, new Vector2(0.44f, 0.50f), new Vector2(0.50f, 0.38f), new Vector2(0.82f, 0.98f)) * 0.7f));
                case "cloud": // bulut (3 daire + düz taban) + damlacıklar
                    return p =>
                    {
                        // Three discs over a flat box make the cloud, whose lowest edge is the
                        // box's at y 0.33; the three dots lie below it.
                        float body = Max(Disc(p, new Vector2(0.34f, 0.5f), 0.17f), Disc(p, new Vector2(0.52f, 0.6f), 0.21f),
                                         Disc(p, new Vector2(0.7f, 0.5f), 0.16f), Box(p, new Vector2(0.52f, 0.42f), new Vector2(0.34f, 0.09f)));
                        float dots = Max(Disc(p, new Vector2(0.3f, 0.2f), 0.045f), Disc(p, new Vector2(0.55f, 0.16f), 0.035f),
                                         Disc(p, new Vector2(0.74f, 0.24f), 0.040f));
                        return Mathf.Max(body, dots);
                    };
                case "shieldwall": // kalkan + çevre halkası
                    return p =>
                    {
                        // The shield outline of shield, with an inner shield shape lowering
                        // coverage to 0.45 so only a border stays solid, plus a thin ring at
                        // radius 0.46.
                        float body = Box(p, new Vector2(0.5f, 0.66f), new Vector2(0.30f, 0.22f));
                        float tip = Tri(p, new Vector2(0.2f, 0.46f), new Vector2(0.8f, 0.46f), new Vector2(0.5f, 0.08f));
                        float shine = Max(Box(p, new Vector2(0.5f, 0.64f), new Vector2(0.2f, 0.14f)),
                                          Tri(p, new Vector2(0.3f, 0.5f), new Vector2(0.7f, 0.5f), new Vector2(0.5f, 0.22f)));
                        float ray = Ring(p, C, 0.46f, 0.020f); // ince dış halka
                        return Mathf.Max(Max(body, tip) * (1f - shine * 0.55f), ray);
                    };
                case "crystal": // elmas kristal (mana)
                    // Two triangles sharing the line y 0.55 make the crystal; the three facet
                    // lines are cut to 0.4 coverage.
                    return p => Mathf.Max(
                        Max(Tri(p, new Vector2(0.24f, 0.55f), new Vector2(0.76f, 0.55f), new Vector2(0.5f, 0.08f)),
                            Tri(p, new Vector2(0.24f, 0.55f), new Vector2(0.76f, 0.55f), new Vector2(0.5f, 0.92f))) * (1f - Max(
                            Seg(p, new Vector2(0.24f, 0.55f), new Vector2(0.76f, 0.55f), 0.012f),
                            Seg(p, new Vector2(0.5f, 0.92f), new Vector2(0.4f, 0.55f), 0.012f),
                            Seg(p, new Vector2(0.5f, 0.92f), new Vector2(0.6f, 0.55f), 0.012f)) * 0.6f), 0f);
                case "crystalspark": // kristal + ışıltı
                    // A smaller, left-shifted crystal with only its middle facet line, and a
                    // four-point sparkle at (0.78, 0.76).
                    return p => Mathf.Max(
                        Max(Tri(p, new Vector2(0.20f, 0.50f), new Vector2(0.64f, 0.50f), new Vector2(0.42f, 0.10f)),
                            Tri(p, new Vector2(0.20f, 0.50f), new Vector2(0.64f, 0.50f), new Vector2(0.42f, 0.88f))) * (1f - Seg(p, new Vector2(0.2f, 0.5f), new Vector2(0.64f, 0.5f), 0.012f) * 0.6f),
                        Max(Diamond(p, new Vector2(0.78f, 0.76f), 0.16f, 0.05f),
                            Diamond(p, new Vector2(0.78f, 0.76f), 0.05f, 0.16f)));
                case "bag": // kese + boyun bağı (envanter)
                    return p =>
                    {
                        // The sack is the union of a box and two corner discs, drawn at 0.9; band,
                        // ribbons, straps and buckle frame are unioned at full strength over it.
                        float sack = Box(p, new Vector2(0.5f, 0.42f), new Vector2(0.32f, 0.24f));
                        float neck = Disc(p, new Vector2(0.22f, 0.22f), 0.07f);
                        float rim = Disc(p, new Vector2(0.78f, 0.22f), 0.07f);
                        float ballA = Max(sack, neck, rim);
                        float band = Box(p, new Vector2(0.5f, 0.58f), new Vector2(0.34f, 0.11f));
                        float ribbonL = Tri(p, new Vector2(0.16f, 0.69f), new Vector2(0.25f, 0.47f), new Vector2(0.16f, 0.47f));
                        float ribbonR = Tri(p, new Vector2(0.84f, 0.69f), new Vector2(0.75f, 0.47f), new Vector2(0.84f, 0.47f));
                        float rib = Max(band, ribbonL, ribbonR);
                        float strapL = Box(p, new Vector2(0.34f, 0.44f), new Vector2(0.038f, 0.26f));
                        float strapR = Box(p, new Vector2(0.66f, 0.44f), new Vector2(0.038f, 0.26f));
                        float buckle = Box(p, new Vector2(0.5f, 0.48f), new Vector2(0.09f, 0.07f));
                        float buckleIn = Box(p, new Vector2(0.5f, 0.48f), new Vector2(0.045f, 0.035f));
                        float sh = Arc(p, new Vector2(0.5f, 0.73f), 0.12f, 0.036f, 0, 180);
                        float mini = Box(p, new Vector2(0.5f, 0.28f), new Vector2(0.22f, 0.08f));
                        // buckle * (1 - buckleIn) hollows the buckle into a frame; the lower box
                        // is drawn at 0.65.
                        return Max(ballA * 0.9f, rib, strapL, strapR, buckle * (1f - buckleIn), sh, mini * 0.65f);
                    };
                case "tree": // yetenek ağacı
                    return p =>
                    {
                        // Four node points joined by five lines, including the direct link from r
                        // at the top to t at the bottom.
                        Vector2 r = new Vector2(0.5f, 0.80f), l = new Vector2(0.24f, 0.46f), rr = new Vector2(0.76f, 0.46f), t = new Vector2(0.5f, 0.16f);
                        float lines = Max(Seg(p, r, l, 0.030f), Seg(p, r, rr, 0.030f), Seg(p, l, t, 0.030f), Seg(p, rr, t, 0.030f), Seg(p, r, t, 0.030f));
                        float nodes = Max(Disc(p, r, 0.11f), Disc(p, l, 0.10f), Disc(p, rr, 0.10f), Disc(p, t, 0.10f));
                        float cores = Max(Disc(p, r, 0.045f), Disc(p, l, 0.04f), Disc(p, rr, 0.04f), Disc(p, t, 0.04f));
                        // Each node disc is darkened at its core by 1 - 0.75 * core; lines are
                        // unioned afterwards, so they show through the cores.
                        return Mathf.Max(lines, nodes * (1f - cores * 0.75f));
                    };
                case "scroll": // gorev dergisi
                    return p =>
                    {
                        // Paper with three text lines cut to 0.2 coverage, and two rollers at y
                        // 0.80 and 0.20 that reach past the paper's sides.
                        float paper = Box(p, new Vector2(0.5f, 0.5f), new Vector2(0.25f, 0.28f));
                        float roll = Max(Box(p, new Vector2(0.5f, 0.80f), new Vector2(0.33f, 0.065f)), Box(p, new Vector2(0.5f, 0.2f), new Vector2(0.33f, 0.065f)));
                        float lines = Max(Box(p, new Vector2(0.5f, 0.6f), new Vector2(0.15f, 0.02f)), Box(p, new Vector2(0.47f, 0.5f), new Vector2(0.12f, 0.02f)), Box(p, new Vector2(0.5f, 0.4f), new Vector2(0.15f, 0.02f)));
                        return Mathf.Max(paper * (1f - lines * 0.8f), roll);
                    };
                case "map": // dunya haritasi
                    return p =>
                    {
                        // Two sheets and a spine form the sheet; the two vertical cuts lower it to
                        // 0.3, and the sparkle, partial arc, cross and three dots are unioned on
                        // top.
                        float sheetL = Box(p, new Vector2(0.32f, 0.5f), new Vector2(0.15f, 0.28f));
                        float sheetR = Box(p, new Vector2(0.68f, 0.5f), new Vector2(0.15f, 0.28f));
                        float spine = Box(p, new Vector2(0.5f, 0.5f), new Vector2(0.08f, 0.26f));
                        float paper = Max(sheetL, sheetR, spine);
                        float cutL = Seg(p, new Vector2(0.39f, 0.24f), new Vector2(0.39f, 0.76f), 0.020f);
                        float cutR = Seg(p, new Vector2(0.61f, 0.24f), new Vector2(0.61f, 0.76f), 0.020f);
                        Vector2 tg = new Vector2(0.68f, 0.62f);
                        float wh = Diamond(p, tg, 0.16f, 0.045f);
                        float wv = Diamond(p, tg, 0.045f, 0.16f);
                        float wr = Diamond(Rot(p, 45, tg), tg, 0.11f, 0.035f);
                        float wand = Max(wh, wv, wr);
                        float q = Arc(p, new Vector2(0.28f, 0.42f), 0.11f, 0.022f, 30f, 240f);
                        float qt = Max(Seg(p, new Vector2(0.24f, 0.32f), new Vector2(0.34f, 0.42f), 0.028f), Seg(p, new Vector2(0.24f, 0.42f), new Vector2(0.34f, 0.32f), 0.028f));
                        float k = Disc(p, new Vector2(0.38f, 0.38f), 0.025f);
                        float k2 = Disc(p, new Vector2(0.44f, 0.42f), 0.025f);
                        float k3 = Disc(p, new Vector2(0.50f, 0.46f), 0.025f);
                        return Max(paper * (1f - Max(cutL, cutR) * 0.7f), wand, q, qt, k, k2, k3);
                    };
                case "menu": // dişli tekerlek
                    return p =>
                    {
                        // hub is a filled disc here, not a hole as in hud_menu and gear; eight
                        // teeth at 45 degree steps and four diamond caps at 90 degree steps
                        // surround the ring.
                        float ring = Ring(p, C, 0.26f, 0.045f), hub = Disc(p, C, 0.11f);
                        float teeth = 0f;
                        for (int i = 0; i < 8; i++) teeth = Mathf.Max(teeth, Box(Rot(p, i * 45f), new Vector2(0.5f, 0.81f), new Vector2(0.065f, 0.09f)));
                        float caps = 0f;
                        for (int i = 0; i < 4; i++) caps = Mathf.Max(caps, Diamond(Rot(p, i * 90f), new Vector2(0.5f, 0.86f), 0.14f, 0.06f));
                        float fletch = Diamond(p, C, 0.10f, 0.10f);
                        return Max(ring, hub, teeth, caps, fletch);
                    };
                case "gear":
                    return p => {
                        // Solid disc of radius 0.3 plus eight teeth, then a hole of radius 0.12
                        // through the middle.
                        float body = Disc(p, C, 0.3f);
                        for (int i=0;i<8;i++) body = Mathf.Max(body, Box(Rot(p,i*45), new Vector2(0.5f,0.82f), new Vector2(0.07f,0.1f)));
                        return body * (1f - Disc(p, C, 0.12f));
                    };
                case "potion": // iksir sisesi + deger cizgisi + tipla
                    return p => {
                        // Body and neck drop to 0.45 where the bubble or level line falls; the cap
                        // is unioned afterwards and is not affected.
                        float body = Disc(p, new Vector2(0.5f, 0.36f), 0.27f);
                        float neck = Box(p, new Vector2(0.5f, 0.68f), new Vector2(0.08f, 0.1f));
                        float cap = Box(p, new Vector2(0.5f, 0.84f), new Vector2(0.11f, 0.055f));
                        float fill = Disc(p, new Vector2(0.4f, 0.44f), 0.06f);
                        float level = Box(p, new Vector2(0.5f, 0.44f), new Vector2(0.24f, 0.018f));
                        return Mathf.Max(Max(body, neck) * (1f - Mathf.Max(fill, level) * 0.55f), cap);
                    };
                case "skull": // kurukafa + oyuk gozler + dis
                    return p => {
                        // Cranium disc plus jaw box; eyes, nose and teeth are cut fully out, since
                        // the factor is 1 minus their union.
                        float skull = Max(Disc(p, new Vector2(0.5f, 0.56f), 0.30f), Box(p, new Vector2(0.5f, 0.30f), new Vector2(0.17f, 0.12f)));
                        float eyes = Max(Disc(p, new Vector2(0.38f, 0.54f), 0.085f), Disc(p, new Vector2(0.62f, 0.54f), 0.085f));
                        float nose = Tri(p, new Vector2(0.46f, 0.38f), new Vector2(0.54f, 0.38f), new Vector2(0.5f, 0.46f));
                        float teeth = Max(Box(p, new Vector2(0.44f, 0.24f), new Vector2(0.012f, 0.06f)), Box(p, new Vector2(0.5f, 0.24f), new Vector2(0.012f, 0.06f)), Box(p, new Vector2(0.56f, 0.24f), new Vector2(0.012f, 0.06f)));
                        return skull * (1f - Max(eyes, nose, teeth));
                    };
                // Two strokes meeting at (0.42, 0.27); the 0.075 half-width makes a bold mark.
                case "check": return p => Max(Seg(p, new Vector2(0.2f, 0.5f), new Vector2(0.42f, 0.27f), 0.075f), Seg(p, new Vector2(0.42f, 0.27f), new Vector2(0.82f, 0.76f), 0.075f));
                case "close": return p => Max(Seg(p, new Vector2(0.24f, 0.24f), new Vector2(0.76f, 0.76f), 0.070f), Seg(p, new Vector2(0.24f, 0.76f), new Vector2(0.76f, 0.24f), 0.070f));
                // arrowup and arrowdown mirror each other in y: triangle tip at 0.92 or 0.08 with
                // the stem box on the other side.
                case "arrowup": return p => Max(Tri(p, new Vector2(0.5f, 0.92f), new Vector2(0.14f, 0.5f), new Vector2(0.86f, 0.5f)), Box(p, new Vector2(0.5f, 0.30f), new Vector2(0.14f, 0.22f)));
                case "arrowdown": return p => Max(Tri(p, new Vector2(0.5f, 0.08f), new Vector2(0.14f, 0.5f), new Vector2(0.86f, 0.5f)), Box(p, new Vector2(0.5f, 0.7f), new Vector2(0.14f, 0.22f)));
                // A V pointing to -y with its point at (0.5, 0.3).
                case "chevdown": return p => Max(Seg(p, new Vector2(0.16f, 0.66f), new Vector2(0.5f, 0.3f), 0.080f), Seg(p, new Vector2(0.5f, 0.3f), new Vector2(0.84f, 0.66f), 0.080f));
                // Two triangles share the tip at (0.5, 0.96) and the notch at (0.5, 0.34).
                case "pointer": return p => Max(Tri(p, new Vector2(0.5f, 0.96f), new Vector2(0.14f, 0.12f), new Vector2(0.5f, 0.34f)), Tri(p, new Vector2(0.5f, 0.96f), new Vector2(0.86f, 0.12f), new Vector2(0.5f, 0.34f)));
                case "lock": // kilit
                    return p => {
                        // The shackle is the upper half of a ring whose legs bridge down into the
                        // body; the keyhole is cut fully out of the body only.
                        float shackle = Arc(p, new Vector2(0.5f, 0.56f), 0.17f, 0.055f, 0f, 180f);
                        float legs = Max(Box(p, new Vector2(0.33f, 0.52f), new Vector2(0.055f, 0.06f)), Box(p, new Vector2(0.67f, 0.52f), new Vector2(0.055f, 0.06f)));
                        float body = Box(p, new Vector2(0.5f, 0.32f), new Vector2(0.27f, 0.20f));
                        float keyhole = Max(Disc(p, new Vector2(0.5f, 0.36f), 0.055f), Box(p, new Vector2(0.5f, 0.27f), new Vector2(0.025f, 0.07f)));
                        return Mathf.Max(Max(shackle, legs), body * (1f - keyhole));
                    };
                case "exclaim": return p => Max(Box(p, new Vector2(0.5f, 0.60f), new Vector2(0.075f, 0.26f)), Disc(p, new Vector2(0.5f, 0.18f), 0.085f));
                case "question":
                    // The hook is the ring around (0.5, 0.66) without its 200..300 degree part; a
                    // diagonal and a short box lead down to the dot.
                    return p => Max(
                        Arc(p, new Vector2(0.5f, 0.66f), 0.18f, 0.06f, 0f, 200f),
                        Arc(p, new Vector2(0.5f, 0.66f), 0.18f, 0.06f, 300f, 360f),
                        Seg(p, new Vector2(0.62f, 0.54f), new Vector2(0.50f, 0.42f), 0.06f),
                        Box(p, new Vector2(0.5f, 0.37f), new Vector2(0.06f, 0.06f)),
                        Disc(p, new Vector2(0.5f, 0.16f), 0.075f));
                // A bubble from a box and two end discs with a tail triangle; three dots are cut
                // fully out of it.
                case "talk": return p => Max(Box(p, new Vector2(0.5f, 0.58f), new Vector2(0.3f, 0.18f)), Disc(p, new Vector2(0.22f, 0.58f), 0.18f), Disc(p, new Vector2(0.78f, 0.58f), 0.18f), Tri(p, new Vector2(0.30f, 0.44f), new Vector2(0.48f, 0.44f), new Vector2(0.24f, 0.14f))) * (1f - Max(Disc(p, new Vector2(0.34f, 0.58f), 0.055f), Disc(p, new Vector2(0.50f, 0.58f), 0.055f), Disc(p, new Vector2(0.66f, 0.58f), 0.055f)));
                // Body and lid boxes; the seam is cut fully and the lock plate to 0.25 coverage,
                // because the lock term is scaled by 0.75 inside Mathf.Max.
                case "chest": return p => Max(Box(p, new Vector2(0.5f, 0.36f), new Vector2(0.34f, 0.18f)), Box(p, new Vector2(0.5f, 0.64f), new Vector2(0.34f, 0.09f))) * (1f - Mathf.Max(Box(p, new Vector2(0.5f, 0.535f), new Vector2(0.34f, 0.018f)), Box(p, new Vector2(0.5f, 0.47f), new Vector2(0.055f, 0.075f)) * 0.75f));
                // A full outer ring and two inner arcs with openings on different sides, plus a
                // centre dot.
                case "portal": return p => Max(Ring(p, C, 0.38f, 0.04f), Arc(p, C, 0.26f, 0.035f, 20, 290), Arc(p, C, 0.14f, 0.035f, 150, 360), Disc(p, C, 0.05f));
                // Handle and head are laid out upright, then tilted by rotating the point by -35.
                case "hammer": return p => { Vector2 q = Rot(p, -35f); return Max(Box(q, new Vector2(0.5f, 0.38f), new Vector2(0.04f, 0.30f)), Box(q, new Vector2(0.5f, 0.72f), new Vector2(0.24f, 0.10f))); };
                // Speaker body and cone, then two waves each split across 0 degrees, as 300..360
                // plus 0..60 and 305..360 plus 0..55.
                case "sound": return p => Max(Box(p, new Vector2(0.28f, 0.5f), new Vector2(0.08f, 0.12f)), Tri(p, new Vector2(0.28f, 0.5f), new Vector2(0.52f, 0.82f), new Vector2(0.52f, 0.18f)), Arc(p, new Vector2(0.52f, 0.5f), 0.14f, 0.030f, 300, 360), Arc(p, new Vector2(0.52f, 0.5f), 0.14f, 0.030f, 0, 60), Arc(p, new Vector2(0.52f, 0.5f), 0.27f, 0.030f, 305, 360), Arc(p, new Vector2(0.52f, 0.5f), 0.27f, 0.030f, 0, 55));
                case "anvil": return p =>
                {
                    // Top, horn, waist, foot and base form the silhouette; the small square hole
                    // is cut to 0.2 coverage, and the three sparkles are unioned afterwards.
                    float top = Box(p, new Vector2(0.54f, 0.58f), new Vector2(0.3f, 0.075f));
                    float horn = Tri(p, new Vector2(0.25f, 0.655f), new Vector2(0.25f, 0.53f), new Vector2(0.05f, 0.64f));
                    float waist = Box(p, new Vector2(0.54f, 0.42f), new Vector2(0.11f, 0.09f));
                    float foot = Tri(p, new Vector2(0.34f, 0.28f), new Vector2(0.74f, 0.28f), new Vector2(0.54f, 0.4f));
                    float @base = Box(p, new Vector2(0.54f, 0.22f), new Vector2(0.26f, 0.055f));
                    float hole = Box(p, new Vector2(0.74f, 0.6f), new Vector2(0.028f, 0.028f));
                    float sparklel = Max(Diamond(p, new Vector2(0.46f, 0.8f), 0.05f, 0.05f), Diamond(p, new Vector2(0.6f, 0.88f), 0.04f, 0.04f), Diamond(p, new Vector2(0.7f, 0.78f), 0.035f, 0.035f));
                    return Mathf.Max(Max(top, horn, waist, foot, @base) * (1f - hole * 0.8f), sparklel);
                };
                case "gem": return p =>
                {
                    // Crown from two triangles and a pavilion down to (0.5, 0.12); facet lines
                    // drop coverage to 0.45 before the sparkle is unioned.
                    float top = Max(Tri(p, new Vector2(0.2f, 0.6f), new Vector2(0.8f, 0.6f), new Vector2(0.66f, 0.78f)), Tri(p, new Vector2(0.2f, 0.6f), new Vector2(0.66f, 0.78f), new Vector2(0.34f, 0.78f)));
                    float bottom = Tri(p, new Vector2(0.2f, 0.6f), new Vector2(0.8f, 0.6f), new Vector2(0.5f, 0.12f));
                    float facets = Max(Seg(p, new Vector2(0.2f, 0.6f), new Vector2(0.8f, 0.6f), 0.014f), Seg(p, new Vector2(0.34f, 0.78f), new Vector2(0.42f, 0.6f), 0.012f), Seg(p, new Vector2(0.66f, 0.78f), new Vector2(0.58f, 0.6f), 0.012f), Seg(p, new Vector2(0.42f, 0.6f), new Vector2(0.5f, 0.12f), 0.012f), Seg(p, new Vector2(0.58f, 0.6f), new Vector2(0.5f, 0.12f), 0.012f));
                    float spark = Max(Diamond(p, new Vector2(0.83f, 0.86f), 0.1f, 0.030f), Diamond(p, new Vector2(0.83f, 0.86f), 0.030f, 0.1f));
                    return Mathf.Max(Mathf.Max(top, bottom) * (1f - facets * 0.55f), spark);
                };
                // Three offset coin boxes stacked from y 0.25 to 0.59 with a disc above them.
                case "coinstack": return p => Max(Box(p, new Vector2(0.5f, 0.25f), new Vector2(0.3f, 0.07f)), Box(p, new Vector2(0.46f, 0.42f), new Vector2(0.3f, 0.07f)), Box(p, new Vector2(0.54f, 0.59f), new Vector2(0.3f, 0.07f)), Disc(p, new Vector2(0.5f, 0.8f), 0.12f));
                // Fallback for any key not listed, including misspelled ones: a disc of radius
                // 0.3, which Get caches under that key like any other.
                default: return p => Disc(p, C, 0.30f);
            }
        }
    }
}
