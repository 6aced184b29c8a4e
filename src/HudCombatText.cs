/*
 * Spawns floating damage numbers and short texts at world positions, projects them to canvas space
 * each frame, and animates drift, scale punch and fade before returning them to a pool. Damage
 * hits on the same target and style within a short window fold into one number, and font size is
 * chosen against a running average hit. Each frame, numbers are pushed out of an avoid rectangle
 * and left of a cluster rectangle that the caller sets. The same Update also drives a full-screen
 * red edge glow from hurt flashes and a low-health pulse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    // Uçan hasar sayıları ve metinler; havuzlanmış, kısa pencerede aynı hedefe gelen vuruşlar birleşir.
    // Hasar alınca / düşük canda ekran kenarı kırmızı parlar.
    public class HudCombatText
    {
        /// <summary>
        /// Hard cap on live entries; once it is reached, Get recycles the oldest one.
        /// </summary>
        const int MaxNums = 30;
        const float MergeWindow = 0.16f;
        public enum NumStyle { Normal, Crit, Finisher, CritFinisher, Dot, Player }
        const float DotMergeWindow = 0.30f;
        readonly List<Num> active = new List<Num>(MaxNums);
        readonly Stack<Num> pool = new Stack<Num>();
        readonly RectTransform root;
        readonly Image hurt;
        readonly WorldToCanvasFn project;
        /// <summary>
        /// Starts at -1, meaning no sample yet; the first non-dot hit seeds it directly.
        /// </summary>
        float avgHit = -1f;          // Numara ölçeği için "normal" hit baseline (crit=~1.8x baz)
        float hurtAlpha;
        float lowHpPulse;

        public HudCombatText(RectTransform worldRoot, RectTransform hudFullRoot, WorldToCanvasFn projector)
        {
            root = worldRoot;
            project = projector;
            // Created with zero alpha. Update raises the colour alpha to 0.85 the first time the
            // glow is shown.
            hurt = UIFactory.Image(hudFullRoot, "HurtFlash", UITheme.EdgeGlow(), new Color(0.85f, 0.05f, 0.03f, 0f));
            // Negative insets push the glow 40 units past every side of the full HUD rect.
            UIFactory.Stretch(hurt.rectTransform, -40f, -40f, -40f, -40f);
            hurt.raycastTarget = false;
            // First sibling, so it renders behind the rest of the HUD.
            hurt.transform.SetAsFirstSibling();
            UIFactory.NestedCanvas(hurt.gameObject, false);
            hurt.gameObject.SetActive(false);
        }

        /// <summary>
        /// Player wins over crit: a crit on the player still uses the Player style.
        /// </summary>
        public void Damage(Health target, Vector3 world, float amount, bool crit, Color color, bool onPlayer)
            => Damage(target, world, amount, onPlayer ? NumStyle.Player : (crit ? NumStyle.Crit : NumStyle.Normal), color);

        public void Damage(Health target, Vector3 world, float amount, NumStyle style, Color color)
        {
            if (amount <= 0f) return;
            bool onPlayer = style == NumStyle.Player;
            bool crit = style == NumStyle.Crit || style == NumStyle.CritFinisher;
            bool dot = style == NumStyle.Dot;
            if (!onPlayer)
            {
                // Crits are divided by 1.8 before blending so they don't inflate the baseline.
                // With avgHit 100, a 270 crit blends toward 150 and gives 106. Dot ticks never
                // move it.
                if (!dot) avgHit = avgHit < 0f ? amount : Mathf.Lerp(avgHit, crit ? amount / 1.8f : amount, 0.12f);
                float window = dot ? DotMergeWindow : MergeWindow;
                // Searches newest first. Only a number on the same target with the same style,
                // still younger than the window, absorbs the hit. Player hits always spawn a new
                // number.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    var n = active[i];
                    if (n.target == target && n.isValue && n.t < window && n.style == style)
                    {
                        // Clamping the age to 0.05 keeps the merged number on screen for nearly
                        // its full duration, and the pop restarts except for dots.
                        n.amount += amount; n.t = Mathf.Min(n.t, 0.05f);
                        if (!dot) n.punch = crit ? 1.45f : 1.20f;
                        SetNumber(n);
                        return;
                    }
                }
            }
            var nm = Get();
            nm.target = target; nm.isValue = true; nm.amount = amount; nm.crit = crit; nm.style = style;
            nm.avoidY = 0f; nm.avoidX = 0f; nm.avoidSide = 0;
            // Without a baseline every hit counts as average. A plain hit above 1.8× the average,
            // such as 200 against 100, gets the larger size of 38.
            float rel = avgHit > 0f ? amount / avgHit : 1f;
            float size = style == NumStyle.Dot ? 22f : style == NumStyle.Finisher ? 38f : style == NumStyle.Crit ? 50f
                : style == NumStyle.CritFinisher ? 54f : onPlayer ? 26f : rel > 1.8f ? 38f : 31f;
            nm.text.fontSize = size;
            nm.text.fontStyle = FontStyles.Bold;
            nm.text.color = color;
            SetNumber(nm);
            float jx = dot ? 0.5f : 0.35f;
            // Random horizontal scatter around the hit point. Dots scatter wider and start 0.3
            // lower.
            nm.world = world + new Vector3(Random.Range(-jx, jx), dot ? -0.3f : 0f, Random.Range(-jx, jx));
            nm.drift = onPlayer ? new Vector2(-70f, 60f) : dot ? new Vector2(Random.Range(-20f, 20f), 46f)
                : new Vector2(Random.Range(-34f, 34f), crit ? 110f : style == NumStyle.Finisher ? 100f : 88f);
            nm.dur = dot ? 0.70f : crit ? 1.05f : style == NumStyle.Finisher ? 0.95f : 0.85f;
            nm.punch = dot ? 1.0f : crit ? (style == NumStyle.CritFinisher ? 1.7f : 1.6f) : style == NumStyle.Finisher ? 1.4f : 1.25f;
            nm.baseScale = 1f; nm.rising = true;
        }

        void SetNumber(Num n)
        {
            switch (n.style)
            {
                case NumStyle.Crit: n.text.SetText("{0}!", Mathf.Round(n.amount)); break;
                case NumStyle.CritFinisher:
                case NumStyle.Finisher: n.text.SetText("{0}!!", Mathf.Round(n.amount)); break;
                default: n.text.SetText("{0}", Mathf.Round(n.amount)); break;
            }
        }

        /// <summary>
        /// At most four plain texts live at once; a fifth recycles the oldest text before spawning.
        /// </summary>
        public void Text(Vector3 world, string text, Color color, float size)
        {
            if (string.IsNullOrEmpty(text)) return;
            int texts = 0;
            for (int i = 0; i < active.Count; i++) if (!active[i].isValue) texts++;
            if (texts >= 4)
                for (int i = 0; i < active.Count; i++) if (!active[i].isValue) { Recycle(i); break; }
            var n = Get();
            n.target = null; n.isValue = false; n.amount = 0f; n.crit = false; n.style = NumStyle.Normal; n.avoidY = 0f; n.avoidX = 0f; n.avoidSide = 0;
            n.text.fontSize = Mathf.Clamp(size, 22f, 46f);
            n.text.fontStyle = FontStyles.Bold;
            n.text.color = color;
            n.text.text = UIText.Sanitize(text);
            n.world = world;
            n.drift = new Vector2(0f, 70f);
            n.dur = 1.25f; n.punch = 1.3f; n.baseScale = 1f; n.rising = true;
        }

        Num Get()
        {
            // Entries are appended, so index 0 is always the oldest.
            if (active.Count >= MaxNums) Recycle(0);
            Num n = pool.Count > 0 ? pool.Pop() : Make();
            n.t = 0f;
            n.rt.gameObject.SetActive(true);
            n.text.canvasRenderer.SetAlpha(1f);
            active.Add(n);
            return n;
        }

        Num Make()
        {
            var n = new Num();
            n.text = UIFactory.Text(root, "Num", "", 30, Color.white, TextAlignmentOptions.Center, false, outline: true);
            n.text.textWrappingMode = TextWrappingModes.NoWrap;
            n.rt = n.text.rectTransform;
            UIFactory.Place(n.rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(320f, 64f));
            return n;
        }

        void Recycle(int i)
        {
            var n = active[i];
            active.RemoveAt(i);
            n.target = null;
            n.rt.gameObject.SetActive(false);
            pool.Push(n);
        }

        bool hasAvoid;
        Rect avoid;
        /// <summary>
        /// Null turns avoidance off; the stored rect is kept but ignored.
        /// </summary>
        public void SetAvoid(Rect? r) { hasAvoid = r.HasValue; if (hasAvoid) avoid = r.Value; }
        bool hasCluster;
        Rect cluster;
        public void SetClusterAvoid(Rect? r) { hasCluster = r.HasValue; if (hasCluster) cluster = r.Value; }

        public void Hurt(float intensity)
        {
            // Keeps the stronger of the current and the new flash. Intensity 0.2 gives 0.57, and
            // anything from 0.375 up caps at 0.85.
            hurtAlpha = Mathf.Max(hurtAlpha, Mathf.Clamp(0.25f + intensity * 1.6f, 0.25f, 0.85f));
        }

        public void Clear()
        {
            // Walks backwards so removals don't shift indices still to be visited.
            for (int i = active.Count - 1; i >= 0; i--) Recycle(i);
            hurtAlpha = 0f;
        }

        public void Update(float dt, float hpFraction, bool alive)
        {
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var n = active[i];
                n.t += dt;
                float p = n.t / n.dur;
                // A number is pooled at once if its time is up or its world point fails to
                // project.
                if (p >= 1f || !project(root, n.world, out var p0)) { Recycle(i); continue; }
                // Quadratic ease-out: halfway through its life, a number has covered 75% of its
                // drift.
                float ease = 1f - (1f - p) * (1f - p);
                Vector2 pos = p0 + n.drift * ease;
                float wantY = 0f;
                // A number inside the avoid rect horizontally, and within 20 units of it
                // vertically, is pushed 22 units past the nearer edge. The side is chosen once and
                // kept while the number overlaps, so it doesn't flip.
                if (hasAvoid && pos.x > avoid.xMin && pos.x < avoid.xMax && pos.y > avoid.yMin - 20f && pos.y < avoid.yMax + 20f)
                {
                    if (n.avoidSide == 0) n.avoidSide = avoid.yMax - pos.y < pos.y - avoid.yMin ? 1 : -1;
                    wantY = n.avoidSide > 0 ? (avoid.yMax + 22f - pos.y) : (avoid.yMin - 22f - pos.y);
                }
                else n.avoidSide = 0;
                n.avoidY = Mathf.MoveTowards(n.avoidY, wantY, dt * 1400f);
                float wantX = (hasCluster && pos.x > cluster.xMin - 40f && pos.y < cluster.yMax) ? (cluster.xMin - 40f - pos.x) : 0f;
                n.avoidX = Mathf.MoveTowards(n.avoidX, wantX, dt * 1800f);
                n.rt.anchoredPosition = new Vector2(pos.x + n.avoidX, pos.y + n.avoidY);
                // Punch shrinks back to baseScale, faster for crits. A merge that sets it higher
                // restarts this.
                if (n.punch > n.baseScale) n.punch = Mathf.MoveTowards(n.punch, n.baseScale, dt * (n.crit ? 3.2f : 2.6f));
                // Over the last quarter of its life, scale eases down to 85% of punch.
                float s = n.punch * (p > 0.75f ? Mathf.Lerp(1f, 0.85f, (p - 0.75f) / 0.25f) : 1f);
                n.rt.localScale = new Vector3(s, s, 1f);
                // Fully opaque until 62% of its life, then fades linearly to zero at the end.
                n.text.canvasRenderer.SetAlpha(p < 0.62f ? 1f : 1f - (p - 0.62f) / 0.38f);
            }

            // Fades at 1.6 per second, so a full 0.85 flash is gone in about half a second.
            hurtAlpha = Mathf.MoveTowards(hurtAlpha, 0f, dt * 1.6f);
            float lowHp = 0f;
            // Below 30% health the glow pulses, faster under 15%. Amplitude grows as health drops:
            // just under 0.30 only the 0.08 floor shows, and at 0.05 or below the glow swings
            // between 0.12 and 0.40.
            if (alive && hpFraction < DotMergeWindow)
            {
                lowHpPulse += dt * (hpFraction < 0.15f ? 5.5f : 3.5f);
                lowHp = (0.18f + 0.14f * Mathf.Sin(lowHpPulse)) * Mathf.InverseLerp(DotMergeWindow, 0.05f, hpFraction) + 0.08f;
            }
            float want = Mathf.Max(hurtAlpha, lowHp);
            bool vis = want > 0.005f;
            if (hurt.gameObject.activeSelf != vis) hurt.gameObject.SetActive(vis);
            if (vis)
            {
                // Colour alpha is 0.85, so dividing by it makes the visible alpha equal want.
                hurt.canvasRenderer.SetAlpha(want / 0.85f);
                if (hurt.color.a < 0.5f) hurt.color = new Color(0.85f, 0.05f, 0.03f, 0.85f);
            }
        }

        /// <summary>
        /// Pooled display entry. isValue marks damage numbers, which can merge, as distinct from
        /// plain texts.
        /// </summary>
        class Num
        {
            public RectTransform rt;
            public TextMeshProUGUI text;
            public Vector3 world;
            public Vector2 drift;
            public float t, dur, punch, baseScale;
            public Health target;
            public float amount;
            public bool crit, isValue, rising;
            public NumStyle style;
            public float avoidY, avoidX; public int avoidSide;   // 0=henüz seçilmedi, 1=üstü, -1=altı
        }
    }
}
