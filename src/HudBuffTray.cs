/*
 * Mirrors the first eight entries of BuffTracker.Active into a row of round slots, laid out left
 * to right from the tray's top-left corner. Slots are built lazily the first time they are needed
 * and are then kept. Surplus slots are hidden rather than destroyed, so Update must run every
 * frame to keep icons, sweeps and countdowns in step with the tracker.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    // Aktif buff/debuff'lar (BuffTracker): ikon + yeşil/kırmızı halka + kalan süre süpürmesi; son 5sn nabız gibi atar.
    public class HudBuffTray
    {
        const int Max = 8;
        const float Size = 54f;
        const float Gap = 8f;
        readonly RectTransform root;
        public int Count { get; private set; }
        class Slot
        {
            public RectTransform rt;
            public Image ring, icon, sweep;
            public TextMeshProUGUI secs;
            public string id;
            public bool debuff;
            public bool shown;
            public string name;
            public int lastSecs = -1;
        }
        readonly System.Collections.Generic.List<Slot> slots = new System.Collections.Generic.List<Slot>();
        readonly System.Collections.Generic.Dictionary<string, Sprite> iconCache = new System.Collections.Generic.Dictionary<string, Sprite>();

        public HudBuffTray(RectTransform parent, Vector2 pos)
        {
            root = UIFactory.Rect(parent, "BuffTray");
            // Width fits all eight slots: 8 × (54 + 8) = 496. Height is the slot size plus 26.
            UIFactory.Place(root, Vector2.up, Vector2.up, pos, new Vector2(Max * (Size + Gap), Size + 26f));
            UIFactory.NestedCanvas(root.gameObject, false);
        }

        Slot Make(int i)
        {
            var s = new Slot();
            var ring = UIFactory.Image(root, "Buff" + i, ProceduralTextures.CircleSprite(128), new Color(0.05f, 0.04f, 0.06f, 0.90f));
            s.rt = ring.rectTransform;
            // Slot i sits at x = i × 62, so slot 3 starts at 186.
            UIFactory.Place(s.rt, Vector2.up, Vector2.up, new Vector2(i * (Size + Gap), 0f), new Vector2(Size, Size));
            s.icon = UIFactory.Image(s.rt, "Icon", null, Color.white);
            s.icon.preserveAspect = true;
            UIFactory.Stretch(s.icon.rectTransform, 10f, 10f, 10f, 10f);
            s.sweep = UIFactory.Image(s.rt, "Sweep", ProceduralTextures.CircleSprite(128), new Color(0f, 0f, 0f, 0.55f));
            UIFactory.Stretch(s.sweep.rectTransform, 3f, 3f, 3f, 3f);
            // Radial fill that starts at the top and runs clockwise. Its fillAmount grows as the
            // buff runs down, darkening more of the icon.
            s.sweep.type = Image.Type.Filled; s.sweep.fillMethod = Image.FillMethod.Radial360; s.sweep.fillOrigin = 2; s.sweep.fillClockwise = true;
            s.ring = UIFactory.Image(s.rt, "Ring", ProceduralTextures.RingSprite(0.84f, 0.99f), Color.white);
            UIFactory.Stretch(s.ring.rectTransform, 0f, 0f, 0f, 0f);
            s.secs = UIFactory.Text(s.rt, "Secs", "", 18, Color.white, TextAlignmentOptions.Center, false, outline: true);
            s.secs.fontStyle = FontStyles.Bold;
            UIFactory.Place(s.secs.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, 2f), new Vector2(64f, 22f));
            return s;
        }

        /// <summary>
        /// Null ids are never cached, so such buffs get a freshly built sprite each time their slot
        /// refreshes.
        /// </summary>
        Sprite IconFor(BuffTracker.Buff b)
        {
            // Her buff için aynı prosedürel aracı tekrar üretmek yerine önbelleğe al; oluştur.
            if (b.id != null && iconCache.TryGetValue(b.id, out var hit)) return hit;
            var sp = UIIcons.ForBuff(b.id, b.displayName);
            if (b.id != null) iconCache[b.id] = sp;
            return sp;
        }

        public void Update()
        {
            var list = BuffTracker.Active;
            int n = Mathf.Min(Max, list.Count);
            Count = n;
            for (int i = 0; i < n; i++)
            {
                var b = list[i];
                if (i >= slots.Count) slots.Add(Make(i));
                var s = slots[i];
                if (!s.rt.gameObject.activeSelf) s.rt.gameObject.SetActive(true);
                // Sprite and colours are rebuilt only when the slot now shows a different buff or
                // its debuff flag flipped. Resetting lastSecs forces the label to redraw for the
                // new buff.
                if (!s.shown || s.id != b.id || s.debuff != b.debuff || (b.id == null && s.name != b.displayName))
                {
                    s.id = b.id; s.debuff = b.debuff; s.lastSecs = -1;
                    s.shown = true; s.name = b.displayName;
                    s.icon.sprite = IconFor(b);
                    s.icon.color = Color.Lerp(b.color, Color.white, 0.25f);
                    s.ring.color = b.debuff ? new Color(1f, 0.35f, 0.30f) : new Color(0.55f, 0.95f, 0.50f);
                }
                float rem = b.Remaining;
                // Elapsed share of the duration: a 10 s buff with 4 s left gives 0.6. Buffs
                // without a positive duration show no sweep.
                s.sweep.fillAmount = b.duration > 0f ? (1f - Mathf.Clamp01(rem / b.duration)) : 0f;
                int secs = Mathf.CeilToInt(rem);
                // The label is rebuilt only when the rounded-up second changes, so 4.2 s shows 5.
                if (secs != s.lastSecs)
                {
                    s.lastSecs = secs;
                    // From 60 s on, the label shows whole minutes rounded up with the dk suffix,
                    // so 61 s shows 2.
                    if (secs >= 60) s.secs.SetText("{0}dk", Mathf.Ceil(secs / 60f)); else s.secs.SetText("{0}", (float)secs);
                }
                // Under 5 s left, icon alpha swings between 0.55 and 1 about twice a second. It
                // runs on unscaled time, so it keeps going when the time scale changes.
                float pulse = rem < 5f ? (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 6f))) : 1f;
                s.icon.canvasRenderer.SetAlpha(pulse);
            }
            // Clearing the shown flag makes a reused slot refresh its sprite and colours when it is
            // shown again.
            for (int i = n; i < slots.Count; i++)
                if (slots[i].rt.gameObject.activeSelf) { slots[i].rt.gameObject.SetActive(false); slots[i].id = null; slots[i].shown = false; }
        }
    }
}
