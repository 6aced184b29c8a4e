/*
 * Nameplates for enemies. Plates over the enemies near the player come from a pool under the world
 * canvas and are placed each frame through the HUD's projection; an enemy the player hit keeps its
 * plate for a while at any distance. An engaged boss, or else the current target, gets the large
 * plate at the top centre of the safe area. Every plate shows the name in the enemy's colour, the
 * health bar with its numbers, the poise strip, the cast bar with its label and the elite affixes.
 * World plates are pushed clear of the avoid rect; the top plate fades under a banner.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    /// <summary>Nameplates over enemies near the player, and the boss or target plate at the top.</summary>
    public class HudNameplates
    {
        const int MaxPlates = 10;
        const float NearRange = 16f;
        const float BossRange = 45f;
        /// <summary>A hit enemy's plate stays this long even out of range.</summary>
        const float HitHold = 8f;
        const float TopY = 14f;
        readonly RectTransform worldRoot;
        readonly WorldToCanvasFn project;
        readonly List<Plate> active = new List<Plate>(MaxPlates);
        readonly Stack<Plate> pool = new Stack<Plate>();
        readonly Plate top;
        readonly CanvasGroup topGroup;
        readonly Image[] marks = new Image[3];
        static readonly Vector3[] corners = new Vector3[4];
        bool hasAvoid, hasBanner;
        Rect avoid, banner;

        public HudNameplates(HUD hud, RectTransform worldRoot, RectTransform hudSafe, WorldToCanvasFn project)
        {
            this.worldRoot = worldRoot;
            this.project = project;
            top = Make(hudSafe, true);
            top.rt.name = "BossPlate";
            UIFactory.Place(top.rt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -TopY), top.rt.sizeDelta);
            topGroup = top.rt.gameObject.AddComponent<CanvasGroup>();
            topGroup.blocksRaycasts = false;
            // Phase thresholds are ticks across the top plate's health bar.
            for (int i = 0; i < marks.Length; i++)
            {
                marks[i] = UIFactory.Image(top.bar.transform, "Mark" + i, null, new Color(1f, 0.9f, 0.6f, 0.9f));
                marks[i].gameObject.SetActive(false);
            }
            top.rt.gameObject.SetActive(false);
        }

        /// <summary>Distance from the safe-area top to the bottom of the top-centre plate; 0 with none.</summary>
        public float TopCentreBottom => top.enemy != null ? TopY + top.rt.sizeDelta.y : 0f;

        public void Clear()
        {
            for (int i = active.Count - 1; i >= 0; i--) Release(i);
            Bind(top, null);
        }

        /// <summary>Rect in world-canvas space that world plates keep clear of; null = none.</summary>
        public void SetAvoid(Rect? rect) { hasAvoid = rect.HasValue; if (hasAvoid) avoid = rect.Value; }

        /// <summary>The banner in screen pixels; the top plate fades while it overlaps.</summary>
        public void SetBannerScreenRect(Rect? rect) { hasBanner = rect.HasValue; if (hasBanner) banner = rect.Value; }

        /// <summary>The player hit this enemy: its plate shows for a while wherever it is.</summary>
        public void NotePlayerHit(EnemyController enemy)
        {
            if (enemy == null || enemy.IsDead) return;
            var p = Find(enemy);
            if (p == null)
            {
                if (active.Count >= MaxPlates) Release(0);
                p = Acquire(enemy);
            }
            p.hitAt = Time.time;
        }

        public void Update(float dt, PlayerController player)
        {
            if (player == null || player.IsDead) { Clear(); return; }
            Vector3 pp = player.transform.position;
            var all = EnemyController.All;

            // The top plate: the nearest engaged boss, else the live target.
            EnemyController boss = null;
            float bestBoss = BossRange * BossRange;
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                if (e == null || !e.IsBoss || e.IsDead || !e.Engaged) continue;
                float d = (e.transform.position - pp).sqrMagnitude;
                if (d < bestBoss) { bestBoss = d; boss = e; }
            }
            var want = boss != null ? boss : Targeting.HasLiveTarget ? Targeting.Current : null;
            if (top.enemy != want) Bind(top, want);
            if (want != null)
            {
                Fill(top);
                float a = 1f;
                if (hasBanner)
                {
                    top.rt.GetWorldCorners(corners);
                    if (banner.xMin < corners[2].x && banner.xMax > corners[0].x && banner.yMin < corners[2].y && banner.yMax > corners[0].y) a = 0.25f;
                }
                topGroup.alpha = Mathf.MoveTowards(topGroup.alpha, a, dt * 4f);
            }

            // World plates: drop the dead, the far and the one shown on top as boss, then add new near ones.
            float near2 = NearRange * NearRange;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var e = active[i].enemy;
                if (e == null || e.IsDead || !e.gameObject.activeInHierarchy || e == boss
                    || ((e.transform.position - pp).sqrMagnitude > near2 && Time.time - active[i].hitAt > HitHold))
                    Release(i);
            }
            for (int i = 0; i < all.Count && active.Count < MaxPlates; i++)
            {
                var e = all[i];
                if (e == null || e.IsDead || e == boss || !e.gameObject.activeInHierarchy) continue;
                if ((e.transform.position - pp).sqrMagnitude <= near2 && Find(e) == null) Acquire(e);
            }

            for (int i = 0; i < active.Count; i++)
            {
                var p = active[i];
                bool on = project(worldRoot, p.enemy.HeadPosition + Vector3.up * 0.35f, out var pos);
                if (p.rt.gameObject.activeSelf != on) p.rt.gameObject.SetActive(on);
                if (!on) continue;
                // Inside the avoid rect the plate moves past its nearer edge, as combat numbers do.
                float h = p.rt.sizeDelta.y, w = p.rt.sizeDelta.x * 0.5f, wantY = 0f;
                if (hasAvoid && pos.x + w > avoid.xMin && pos.x - w < avoid.xMax && pos.y + h > avoid.yMin && pos.y < avoid.yMax)
                    wantY = pos.y + h * 0.5f > (avoid.yMin + avoid.yMax) * 0.5f ? avoid.yMax + 4f - pos.y : avoid.yMin - h - 4f - pos.y;
                p.avoidY = Mathf.MoveTowards(p.avoidY, wantY, dt * 1400f);
                p.rt.anchoredPosition = new Vector2(pos.x, pos.y + p.avoidY);
                Fill(p);
            }
        }

        Plate Find(EnemyController e)
        {
            for (int i = 0; i < active.Count; i++) if (active[i].enemy == e) return active[i];
            return null;
        }

        Plate Acquire(EnemyController e)
        {
            var p = pool.Count > 0 ? pool.Pop() : Make(worldRoot, false);
            p.avoidY = 0f; p.hitAt = -99f;
            Bind(p, e);
            active.Add(p);
            return p;
        }

        void Release(int i)
        {
            var p = active[i];
            active.RemoveAt(i);
            Bind(p, null);
            pool.Push(p);
        }

        /// <summary>Points a plate at an enemy (null hides it) and writes what stays fixed.</summary>
        void Bind(Plate p, EnemyController e)
        {
            p.enemy = e;
            p.rt.gameObject.SetActive(e != null);
            p.hp = p.max = -1; p.affixes = p.castLabel = null;
            if (e == null) return;
            p.name.text = UIText.Sanitize(e.DisplayName);
            p.name.color = e.NameColor;
            p.barColor = e.EliteBarColor;
            if (p != top) return;
            topGroup.alpha = 1f;
            var m = e.PhaseMarks;
            float bw = p.bar.rectTransform.sizeDelta.x;
            for (int i = 0; i < marks.Length; i++)
            {
                bool on = i < m.Length;
                marks[i].gameObject.SetActive(on);
                if (on) UIFactory.Place(marks[i].rectTransform, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(bw * m[i], 0f), new Vector2(2f, p.bar.rectTransform.sizeDelta.y - 4f));
            }
        }

        /// <summary>Health, poise, cast and affixes; texts are rewritten only when they change.</summary>
        void Fill(Plate p)
        {
            var e = p.enemy;
            var h = e.Health;
            p.fill.fillAmount = e.HealthFraction;
            var c = e.IsInvulnerable ? new Color(0.6f, 0.6f, 0.66f) : p.barColor;
            if (p.fill.color != c) p.fill.color = c;
            int cur = h != null ? Mathf.CeilToInt(h.Current) : 0, max = h != null ? Mathf.CeilToInt(h.Max) : 0;
            if (cur != p.hp || max != p.max) { p.hp = cur; p.max = max; p.hpText.text = cur + "/" + max; }

            float poise = e.PoiseFraction;
            bool poiseOn = (poise > 0f && poise < 0.995f) || e.IsStaggered;
            if (p.poiseBg.gameObject.activeSelf != poiseOn) p.poiseBg.gameObject.SetActive(poiseOn);
            if (poiseOn) p.poise.fillAmount = poise;

            float cast = e.CastProgress;
            bool castOn = cast >= 0f;
            if (p.castBg.gameObject.activeSelf != castOn) p.castBg.gameObject.SetActive(castOn);
            if (castOn)
            {
                p.cast.fillAmount = cast;
                if (!ReferenceEquals(p.castLabel, e.CastLabel)) { p.castLabel = e.CastLabel; p.castText.text = UIText.Sanitize(p.castLabel); }
            }

            var aff = e.AffixNames;
            if (!ReferenceEquals(p.affixes, aff))
            {
                p.affixes = aff;
                p.affixText.text = string.IsNullOrEmpty(aff) ? "" : UIText.Sanitize(aff);
            }
        }

        /// <summary>One plate; big is the top-centre one. Parts stack down from the top edge.</summary>
        Plate Make(RectTransform parent, bool big)
        {
            var p = new Plate();
            float w = big ? 520f : 150f, nameH = big ? 32f : 24f, barH = big ? 22f : 16f;
            p.rt = UIFactory.Rect(parent, "Nameplate");
            UIFactory.Place(p.rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(w + 120f, big ? 104f : 84f));
            float y = 0f;
            p.name = Line(p.rt, "Name", y, w + 120f, nameH, big ? 26f : 18f, Color.white, big);
            y -= nameH + 2f;
            p.bar = UIFactory.Bar(p.rt, "Health", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(w, barH), Color.red, out p.fill);
            p.hpText = UIFactory.Text(p.bar.transform, "Hp", "", big ? 16f : 12f, Color.white, TextAlignmentOptions.Center, false, outline: true, bold: true);
            UIFactory.Stretch(p.hpText.rectTransform);
            y -= barH + 2f;
            p.poiseBg = UIFactory.Bar(p.rt, "Poise", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(w, big ? 10f : 8f), UITheme.GoldBright, out p.poise);
            y -= (big ? 10f : 8f) + 2f;
            p.castBg = UIFactory.Bar(p.rt, "Cast", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(w * 0.75f, big ? 18f : 14f), new Color(1f, 0.6f, 0.2f), out p.cast);
            p.castText = UIFactory.Text(p.castBg.transform, "CastLabel", "", big ? 14f : 11f, Color.white, TextAlignmentOptions.Center, false, outline: true);
            UIFactory.Stretch(p.castText.rectTransform);
            y -= (big ? 18f : 14f) + 2f;
            p.affixText = Line(p.rt, "Affixes", y, w + 120f, big ? 18f : 14f, big ? 15f : 12f, UITheme.GoldBright, false);
            return p;
        }

        static TextMeshProUGUI Line(RectTransform parent, string name, float y, float w, float h, float size, Color c, bool title)
        {
            var t = UIFactory.SingleLine(UIFactory.Text(parent, name, "", size, c, TextAlignmentOptions.Center, title, outline: true, bold: !title));
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(w, h));
            return t;
        }

        /// <summary>Pooled plate and the values it last wrote.</summary>
        class Plate
        {
            public RectTransform rt;
            public TextMeshProUGUI name, hpText, castText, affixText;
            public Image bar, fill, poiseBg, poise, castBg, cast;
            public EnemyController enemy;
            public Color barColor;
            public float hitAt, avoidY;
            public int hp, max;
            public string castLabel, affixes;
        }
    }
}
