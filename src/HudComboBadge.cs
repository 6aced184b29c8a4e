/*
 * The hit counter and the callout rail above the skill cluster. The counter mirrors the player's
 * ComboSystem from the second hit on, with a strip that drains over the combo window, and pops
 * each time Punch is called. Callouts from ComboSystem and KillStreakSystem stack on a pooled rail
 * above it, newest at the bottom; each rises a little and fades out. Layout keeps the column above
 * the cluster without running off a short screen.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    /// <summary>Combo hit counter and the callout rail.</summary>
    public class HudComboBadge
    {
        const int MaxCallouts = 3;
        const float CalloutLife = 2.4f;
        const float RowH = 34f;
        readonly RectTransform root, badge;
        readonly TextMeshProUGUI count;
        readonly Image timer;
        readonly Row[] rows = new Row[MaxCallouts];
        int shown = -1;
        float punch = 1f;

        class Row
        {
            public TextMeshProUGUI text;
            public float age = CalloutLife;
            public bool Live => age < CalloutLife;
        }

        public HudComboBadge(RectTransform hudSafe)
        {
            // Column centred over the main attack button (HUD MainPos x = -235), bottom set by Layout.
            root = UIFactory.Rect(hudSafe, "ComboBadge");
            UIFactory.Place(root, new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(-235f, 300f), new Vector2(460f, 84f + MaxCallouts * RowH));
            UIFactory.NestedCanvas(root.gameObject, false);
            badge = UIFactory.Rect(root, "Counter");
            UIFactory.Place(badge, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(180f, 80f));
            count = UIFactory.Text(badge, "Count", "", 44, UITheme.GoldBright, TextAlignmentOptions.Center, true, outline: true);
            UIFactory.Place(count.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(180f, 50f));
            var lbl = UIFactory.Text(badge, "Label", "VURUŞ", 18, UITheme.Gold, TextAlignmentOptions.Center, true, outline: true);
            UIFactory.Place(lbl.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(180f, 22f));
            UIFactory.Bar(badge, "Window", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(110f, 9f), UITheme.Gold, out timer);
            badge.gameObject.SetActive(false);
            for (int i = 0; i < MaxCallouts; i++)
            {
                var t = UIFactory.Text(root, "Callout" + i, "", 26, Color.white, TextAlignmentOptions.Center, false, outline: true, bold: true);
                UIFactory.SingleLine(t, false);
                UIFactory.Place(t.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(460f, RowH));
                t.gameObject.SetActive(false);
                rows[i] = new Row { text = t };
            }
        }

        /// <summary>A counted hit: the counter pops.</summary>
        public void Punch() => punch = 1.35f;

        /// <summary>Adds a line to the rail; the same text again within half a second only refreshes it.</summary>
        public void Callout(string text, Color color)
        {
            Row slot = null;
            foreach (var r in rows)
            {
                if (r.Live && r.age < 0.5f && r.text.text == text) { r.age = 0f; return; }
                if (slot == null || r.age > slot.age) slot = r;   // a free row, else the oldest
            }
            slot.age = 0f;
            slot.text.text = text;
            slot.text.color = color;
            slot.text.gameObject.SetActive(true);
        }

        public void ClearCallouts()
        {
            foreach (var r in rows) { r.age = CalloutLife; r.text.gameObject.SetActive(false); }
        }

        /// <summary>Bottom of the column at minBottomY, kept low enough for its rail to fit.</summary>
        public void Layout(float safeHeight, float minBottomY)
        {
            float y = Mathf.Clamp(minBottomY, 0f, Mathf.Max(0f, safeHeight - root.sizeDelta.y - 110f));
            if (Mathf.Abs(root.anchoredPosition.y - y) > 0.5f) root.anchoredPosition = new Vector2(-235f, y);
        }

        public void Update(float dt, PlayerController p)
        {
            var combo = p != null && !p.IsDead ? ComboSystem.Instance : null;
            int n = combo != null ? combo.CurrentCombo : 0;
            bool on = n >= 2;
            if (badge.gameObject.activeSelf != on) badge.gameObject.SetActive(on);
            if (on)
            {
                if (n != shown) { shown = n; count.SetText("{0}", n); }
                timer.fillAmount = combo.NormalizedTime;
                punch = Mathf.MoveTowards(punch, 1f, dt * 2.5f);
                badge.localScale = new Vector3(punch, punch, 1f);
            }
            else punch = 1f;

            // Rows stack by age: the newest sits on the counter, older ones above it.
            for (int i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                if (!r.Live) continue;
                r.age += dt;
                if (!r.Live) { r.text.gameObject.SetActive(false); continue; }
                int rank = 0;
                foreach (var o in rows) if (o != r && o.Live && o.age < r.age) rank++;
                float rise = Mathf.Min(r.age * 40f, 8f);
                r.text.rectTransform.anchoredPosition = new Vector2(0f, 84f + rank * RowH + rise);
                r.text.canvasRenderer.SetAlpha(r.age < CalloutLife - 0.6f ? 1f : (CalloutLife - r.age) / 0.6f);
            }
        }
    }
}
