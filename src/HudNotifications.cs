/*
 * Shows three kinds of player notices, each with its own list, pool and timing: one-line toasts
 * stacked in a top-centre lane, a gold-and-item feed on the left, and a single centre banner fed
 * from a priority queue. The owner builds it once, reports hold, narrow-screen and death state
 * through SetContext, and calls Update every frame; Update steps toasts, then loot, then the
 * banner, and does nothing while the dead flag is set. The three kinds share state: a current
 * banner or narrow mode cuts the toast lane to one row. Holding fades the banner out and may put a
 * silent copy back in the queue. Death clears everything at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MMO
{
    /// <summary>
    /// Oyuncunun "oyun bana bir şey anlattı" dediği her şey yalnızca bu sınıftan geçer.
    /// Banner ve loot akışı kendi iç içe Canvas'larında yaşar; böylece savaş metni, şerit ve
    /// buton yazısı gibi amaçları olan etiketlerin yerini işgal etmez.
    ///
    /// Üç ayrı işlem hattı vardır, kasıtlıdır ve birbirine karıştırılmayacak kadar farklı
    /// yaşarlar:
    ///
    ///   Toast   Bir satır, üst ortada belirip kayar, ~3.2 sn. Engellenmez. En fazla
    ///           MaxToasts tane gösterilir; ölüm ekranındayken kuyruklanmaz (siliriz).
    ///
    ///   Banner  Ortada iri bir başlık — seviye atlama, bölüm değişimi. Bunlar nadir ve
    ///           değeri yüksektir, FIFO diye birlikte sırasız gözükmesine izin verilemez.
    ///           Yüksek öncelikli banner düşük öncelikliyi keser; bloklananı savurmaz,
    ///           tekrar kuyruğa sokar — hiçbir değerli bildirim niyetsiz düşürülmez.
    ///
    ///   Loot    Solda toplanmış para/eşya akışı. Toast'tan ayrı çünkü oyuncu "ne
    ///           kazandım" sorusunu ayrı bir gözle, sohbet günlüğünü okumadan cevaplar.
    ///           +50 Altın / +50 Altın / +50 Altın tek satıra birleşir.
    /// </summary>
    public class HudNotifications
    {
        // ---------------------------------------------------------------- toast

        private const int MaxToasts = 3;
        /// <summary>
        /// When the waiting list is full, Toast removes the oldest entry (index 0) before
        /// appending. UpdateToasts also only puts a pulled-back toast here while the list is below
        /// this cap.
        /// </summary>
        private const int MaxPending = 5;
        /// <summary>
        /// A normal toast stays at full alpha until its age reaches this value, then fades over
        /// ToastFade, so it is removed at 3.2 + 0.35 = 3.55 s.
        /// </summary>
        private const float ToastLife = 3.2f;
        private const float ToastFade = 0.35f;
        /// <summary>
        /// Added after each toast's height, both when placing a new toast under the stack and when
        /// UpdateToasts computes each row's target y.
        /// </summary>
        private const float ToastGap = 6f;
        /// <summary>
        /// Upper bound for a toast plate's width in SetToastText, the width of the lane rect, and
        /// the cap on measured banner title width in ApplyVisual.
        /// </summary>
        private const float ToastMaxWidth = 860f;
        // Bekletilebilir çıktı bu süreyi geçince sessizce iptal — bayat duyuru gösterilmemeli.
        private const float PendingMaxWait = 8f;

        // Toast şeridinin üst kenara uzaklığı.
        private const float ToastLaneY = -214f;
        // Dar ekrandayken şerit buraya kayar.
        private const float ToastCompactY = -12f;
        // Alan toast'u (yakınlık) ömrü: kitapta kalmamalı, geçince düşer.
        private const float AreaToastLife = 2.4f;

        /// <summary>
        /// Parent of every toast plate. Its anchoredPosition is the lane position, moved by
        /// SetContext when narrow mode changes and by SetLaneTop.
        /// </summary>
        private readonly RectTransform toastRoot;
        /// <summary>
        /// Written only by SetContext. While true, Capacity returns 1, area toasts are refused or
        /// dropped, and a full lane evicts old rows instead of queueing the new message.
        /// </summary>
        private bool compact;

        // ---------------------------------------------------------------- loot

        private const int MaxLoot = 5;
        /// <summary>
        /// UpdateLoot returns a row to the pool once its age reaches this value. The last 0.5 s,
        /// from age 3.1, is the fade-out.
        /// </summary>
        private const float LootLife = 3.6f;
        /// <summary>
        /// Row pitch. Row i slides to y = -i * 42, so the newest row sits lowest, and at most
        /// MaxLoot rows span 5 * 42 = 210 px, the height of the feed rect.
        /// </summary>
        private const float LootRowH = 42f;
        // Art arda altın alınca her tike yeni satır değil, aynı satır yükselsin.
        private const float GoldMergeWindow = 2.2f;

        /// <summary>
        /// Parent of all loot rows. It has its own nested canvas, so rows draw independently of
        /// sibling order under hudParent.
        /// </summary>
        private readonly RectTransform lootRoot;
        /// <summary>
        /// Visible rows, oldest first. Index 0 is the first evicted by NewLootRow, and the index
        /// also decides each row's vertical slot.
        /// </summary>
        private readonly List<LootRow> loot = new List<LootRow>();
        /// <summary>
        /// Hidden rows ready for reuse. NewLootRow pops from here before building a new row, and
        /// expiry, eviction and ClearTransient push rows back.
        /// </summary>
        private readonly Stack<LootRow> lootPool = new Stack<LootRow>();
        /// <summary>
        /// Starts 10 s in the past, so the first Gold call after start-up can never fall inside the
        /// 2.2 s merge window.
        /// </summary>
        private float lastGoldTime = -10f;

        // ---------------------------------------------------------------- banner

        private const float MinShow = 1.2f;
        /// <summary>
        /// Banner fade-in length. The In phase turns alpha from 0 to 1 over this time and then
        /// enters Show.
        /// </summary>
        private const float FadeIn = 0.3f;
        /// <summary>
        /// Normal fade-out used when a banner reaches its duration. Cut-offs use FadeOutFast
        /// instead.
        /// </summary>
        private const float FadeOut = 0.45f;
        // Daha önemli bildirim gelince çabuk çekil, yeni bilgiyi bekletme.
        private const float FadeOutFast = 0.2f;
        // Bekleme bitince kuyruktaki banner'a hemen dönme — kısa nefes.
        private const float ResumeDelay = 0.35f;
        // Gösterilmeden bu kadar bayatlayan zone banner'ı atılır.
        private const float StaleZoneAge = 12f;
        // Kuyruk taşarsa en düşük öncelikli düşürülür ki yüksek öncelikli bildirimler silinmesin.
        private const int MaxQueue = 6;

        /// <summary>
        /// One banner hierarchy is reused for every request. It is active only from StartBanner
        /// until HideBannerNow.
        /// </summary>
        private readonly RectTransform bannerRoot;
        /// <summary>
        /// Its alpha drives every banner fade, and BannerVisible reads it to decide whether the
        /// banner counts as on screen.
        /// </summary>
        private readonly CanvasGroup bannerCg;
        private readonly TMPro.TextMeshProUGUI bannerTitle;
        private readonly TMPro.TextMeshProUGUI bannerSub;
        private readonly TMPro.TextMeshProUGUI bannerSmall;
        /// <summary>
        /// These images are recoloured or toggled per request by ApplyVisual. bannerBand also gives
        /// the rectangle reported by BannerWorldCorners.
        /// </summary>
        private readonly Image bannerGlow;
        private readonly Image bannerBand;
        private readonly Image bannerDivL;
        private readonly Image bannerIcon;
        private readonly Image bannerIconBg;

        /// <summary>
        /// The kind chooses the default priority, duration and sound clip, the title and subtitle
        /// colours, the font size cap and the scale animation. It also decides whether the banner
        /// may go back to the queue after being cut off.
        /// </summary>
        public enum BannerKind { Zone, LevelUp, Victory, Alert, Event, Boss, Skill, Streak }

        /// <summary>
        /// Preset öncelik bantları — çağıran "78" diye uydurmasın. Bantlar arası bilerek
        /// geniş tutuldu.
        /// </summary>
        public static class Prio
        {
            /// <summary>
            /// A higher number wins. SortQueue puts larger values first, and a queued head with a
            /// larger value cuts a Show-phase banner after MinShow. Any head at 80 or more ends a
            /// Zone or Streak banner at once, even during its fade-in.
            /// </summary>
            public const int Streak = 10;
            public const int Zone = 30;
            public const int Skill = 50;
            public const int LevelUp = 60;
            public const int Victory = 65;
            public const int Event = 70;
            public const int Alert = 80;
            public const int Boss = 90;
        }

        /// <summary>
        /// None means no current banner. In raises alpha over FadeIn, Show holds full alpha, and
        /// Out lowers it over outDur before HideBannerNow clears current.
        /// </summary>
        private enum Phase { None, In, Show, Out }

        /// <summary>
        /// One banner request. The same object is edited in place by Merge while it is queued or on
        /// screen, so later requests can change its text, colour and priority.
        /// </summary>
        private class BannerReq
        {
            public BannerKind kind;
            public string title, sub, small, group;
            public Color color;
            public Sprite icon;
            public bool silent;
            public int prio;
            public float dur;
            /// <summary>
            /// Starts at 1, and Merge adds one for each request folded into this one.
            /// </summary>
            public int count = 1;
            /// <summary>
            /// Skill names collected for a merged skill banner. A request fills it only when it is
            /// a Skill and has a non-empty sub.
            /// </summary>
            public readonly List<string> names = new List<string>();
            /// <summary>
            /// Unscaled time the request was made. UpdateBanner drops queued Zone banners once this
            /// is more than StaleZoneAge old.
            /// </summary>
            public float at;
            /// <summary>
            /// Taken from an ever-increasing counter and used as the tie-breaker in SortQueue, so
            /// requests of equal priority keep arrival order.
            /// </summary>
            public long seq;

            /// <summary>
            /// MemberwiseClone is a shallow copy, so the clone shares the names list with the
            /// original while all value fields are independent.
            /// </summary>
            public BannerReq Clone() { return (BannerReq)MemberwiseClone(); }
        }
        /// <summary>
        /// Kept sorted by SortQueue after every insert. Index 0 is the next banner to show, and the
        /// last entry is the first dropped on overflow.
        /// </summary>
        private readonly List<BannerReq> bannerQueue = new List<BannerReq>();
        /// <summary>
        /// The banner on screen in any phase. While it is non-null, Capacity limits the toast lane
        /// to one row.
        /// </summary>
        private BannerReq current;
        private Phase phase = Phase.None;
        /// <summary>
        /// Time spent in the In or Out phase. StartOut presets it so an interrupted fade-in
        /// continues from its current alpha instead of jumping.
        /// </summary>
        private float phaseT;
        /// <summary>
        /// Time since StartBanner, counted during In and Show. It is compared with dur and MinShow
        /// and drives the scale animation, and merges rewind it.
        /// </summary>
        private float shown;
        /// <summary>
        /// Countdown after a hold ends. No queued banner starts while it is positive.
        /// </summary>
        private float resumeT;
        private long seqCounter;
        /// <summary>
        /// True while the game reports a hold and also while dead. It stops new banners, pulls back
        /// a shown one, and refuses area toasts.
        /// </summary>
        private bool held;
        private bool dead;
        private bool heldByGame;
        /// <summary>
        /// Optional callback polled by IsDead, so the dead flag can clear itself when the death
        /// screen closes.
        /// </summary>
        private readonly System.Func<bool> deathScreenOpen;
        /// <summary>
        /// Length of the current Out fade, set by StartOut to FadeOut or FadeOutFast.
        /// </summary>
        private float outDur = 0.45f;
        /// <summary>
        /// Extra scale factor set to 1.12 when a request merges into the current banner. It decays
        /// at 0.8 per second, for example 1.12 back to 1 in 0.15 s.
        /// </summary>
        private float punch = 1f;

        /// <summary>
        /// Builds every UI object once: the toast lane under toastParent, and the loot feed and
        /// banner under hudParent. It hides the banner and pre-builds four toasts and five loot
        /// rows, so later calls only toggle and restyle pooled objects.
        /// </summary>
        public HudNotifications(RectTransform toastParent, RectTransform hudParent, System.Func<bool> deathScreenOpen = null)
        {
            this.deathScreenOpen = deathScreenOpen;
            // ---- toasts -------------------------------------------------
            // Üst ortaya, kendi sabit çapasıyla. Üst sol (savaş metni) ve üst sağ (menüler)
            // ile çakışmaz.
            toastRoot = UIFactory.Rect(toastParent, "Toasts");
            // Anchored and pivoted at the top centre, 214 px down, with a box 860 px wide that
            // matches the widest toast.
            UIFactory.Place(toastRoot,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, ToastLaneY),
                new Vector2(ToastMaxWidth, 300f));

            // Loot akışı banner ve toast katmanlarından bağımsız kendi kanvasında oturur.
            lootRoot = UIFactory.Rect(hudParent, "LootFeed");
            // Anchored to the left edge at half height with a top pivot, offset 20 px right and 70
            // px up, sized 520 x 210 for five rows of 42 px.
            UIFactory.Place(lootRoot,
                new Vector2(0f, 0.5f), new Vector2(0f, 1f),
                new Vector2(20f, 70f),
                new Vector2(520f, 210f));
            UIFactory.NestedCanvas(lootRoot.gameObject, false); // sibling sırasından bağımsız kendi render canvas

            // ---- banner -------------------------------------------------
            // Banner ekran ortasının biraz üstünde, tıklamaları engellemeyen pasif bir şerittir.
            bannerRoot = UIFactory.Rect(hudParent, "Banner");
            // Anchored at 66.5 % of the parent height, above the screen centre, and pivoted at its
            // own centre, so the scale animation grows it evenly from the middle.
            UIFactory.Place(bannerRoot,
                new Vector2(0.5f, 0.665f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(1100f, 210f));
            UIFactory.NestedCanvas(bannerRoot.gameObject, false);
            // The CanvasGroup fades the whole banner with one alpha. It neither blocks raycasts
            // nor is interactable, so clicks pass through to the game.
            bannerCg = bannerRoot.gameObject.AddComponent<CanvasGroup>();
            bannerCg.blocksRaycasts = false;
            bannerCg.interactable = false;

            // This gold tint only lasts until the first ApplyVisual, which replaces the glow
            // colour with each request's colour.
            var glow = UIFactory.Image(bannerRoot, "Glow", ProceduralTextures.GlowSprite(),
                new Color(1f, 0.8f, 0.3f, 0.35f));
            UIFactory.Place(glow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 10f), new Vector2(900f, 240f));
            bannerGlow = glow;

            // Koyu bant başlığı arkaplandan ayırır.
            bannerBand = UIFactory.Image(bannerRoot, "Band", UITheme.HeaderBand(), new Color(0f, 0f, 0f, 0.9f));
            UIFactory.Place(bannerBand.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -6f), new Vector2(1180f, 206f));
            var bandCore = UIFactory.Image(bannerRoot, "Core", UITheme.HeaderBand(), new Color(0f, 0f, 0f, 0.55f));
            UIFactory.Place(bandCore.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -6f), new Vector2(820f, 180f));

            // Title text does not wrap and auto-sizes between 30 and 58. ApplyVisual later changes
            // the upper bound per kind, between 50 and 66.
            bannerTitle = UIFactory.Text(bannerRoot, "Title", "", 58, UITheme.Gold,
                TMPro.TextAlignmentOptions.Center, true, true);
            bannerTitle.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            bannerTitle.enableAutoSizing = true;
            bannerTitle.fontSizeMin = 30f;
            bannerTitle.fontSizeMax = 58f;
            UIFactory.Place(bannerTitle.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 30f), new Vector2(1000f, 76f));

            // Divider under the title. ApplyVisual tints it toward the request colour and hides it
            // when the subtitle is empty.
            bannerDivL = UIFactory.Image(bannerRoot, "DivL", UITheme.Divider(), UITheme.Gold);
            UIFactory.Place(bannerDivL.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -12f), new Vector2(520f, 14f));

            bannerSub = UIFactory.Text(bannerRoot, "Sub", "", 27, UITheme.Ink,
                TMPro.TextAlignmentOptions.Center, false, true);
            bannerSub.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            bannerSub.enableAutoSizing = true;
            bannerSub.fontSizeMin = 18f;
            bannerSub.fontSizeMax = 27f;
            UIFactory.Place(bannerSub.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -40f), new Vector2(1000f, 40f));

            bannerSmall = UIFactory.Text(bannerRoot, "Small", "", 24, new Color(0.93f, 0.88f, 0.76f),
                TMPro.TextAlignmentOptions.Center, false, true);
            bannerSmall.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            bannerSmall.enableAutoSizing = true;
            bannerSmall.fontSizeMin = 20f;
            bannerSmall.fontSizeMax = 24f;
            UIFactory.Place(bannerSmall.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -78f), new Vector2(1000f, 32f));

            // İkon rozeti yalnızca görsel varken gösterilir; yoksa başlık bandın ortasında tam durur.
            bannerIconBg = UIFactory.Image(bannerRoot, "IconBg", UITheme.NodeFace(), Color.white);
            // Default badge position. ApplyVisual moves it each time so it sits just left of the
            // measured title.
            UIFactory.Place(bannerIconBg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-470f, 26f), new Vector2(76f, 76f));
            UIFactory.Stretch(UIFactory.Image(bannerIconBg.transform, "Ring", UITheme.NodeRing(), UITheme.Gold).rectTransform,
                -4f, -4f, -4f, -4f);
            // The sprite is inset 12 px inside the badge, while the Ring above extends 4 px
            // outside it.
            bannerIcon = UIFactory.Image(bannerIconBg.transform, "Icon", null, Color.white);
            bannerIcon.preserveAspect = true;
            UIFactory.Stretch(bannerIcon.rectTransform, 12f, 12f, 12f, 12f);
            // The badge and the whole banner start hidden. StartBanner activates the root, and
            // ApplyVisual shows the badge only for requests with an icon.
            bannerIconBg.gameObject.SetActive(false);
            bannerRoot.gameObject.SetActive(false);

            // Havuzlar önceden doldurulur; yoğun anda satır kurmak gerekmesin.
            for (int i = 0; i < 4; i++)
            {
                // Pre-built items start inactive in their pools. ShowToast and NewLootRow switch
                // them on when they are used.
                var toast = MakeToast();
                toast.rt.gameObject.SetActive(false);
                toastPool.Add(toast);
            }
            for (int i = 0; i < 5; i++)
            {
                var row = MakeLootRow();
                row.rt.gameObject.SetActive(false);
                lootPool.Push(row);
            }
        }

        /// <summary>
        /// Bekleme / ölüm ekranı / dar ekran durumunu bildirir. Ölüm anında her şey temizlenir;
        /// bekleme başlayınca gösterilen banner çekilir ve alan toast'ları düşer.
        /// </summary>
        public void SetContext(bool heldNow, bool compactToasts, bool isDead)
        {
            // Acts only on the change into death, so repeated calls while dead do not clear again.
            // ClearAll empties both lists and the queue and hides the banner without a fade.
            if (isDead && !dead)
            {
                ClearAll();
            }
            dead = isDead;

            // Hold handling also runs only on the change into holding: the shown banner fades fast
            // and may be requeued, and area toasts are dropped.
            if (heldNow && !held)
            {
                OnHoldStart();
                DropAreaToasts();
            }
            // Death also counts as holding, so UpdateBanner keeps resumeT full and starts nothing
            // while dead.
            heldByGame = heldNow;
            held = heldNow || isDead;

            if (compactToasts != compact)
            {
                compact = compactToasts;
                // Leaving narrow mode returns the lane to laneY, the last value stored by
                // SetLaneTop, not to the constant.
                toastRoot.anchoredPosition = new Vector2(0f, compact ? ToastCompactY : laneY);
                if (compact)
                {
                    DropAreaToasts();
                    // Entering narrow mode removes shown toasts older than 0.6 s and pending ones
                    // that have waited longer than 0.6 s, leaving only fresh messages for the
                    // single slot.
                    DropStaleToasts(0.6f);
                }
            }
        }

        // ------------------------------------------------------- toast impl

        private class ToastItem
        {
            /// <summary>
            /// key holds the last message text for duplicate matching, t is the age in seconds,
            /// height is set by SetToastText, and active is false while the item sits in the pool.
            /// </summary>
            public RectTransform rt;
            public CanvasGroup cg;
            public Image plate;
            public Image icon;
            public TMPro.TextMeshProUGUI text;
            public string key;
            public string group;
            public bool area;
            public Sprite iconSprite;
            public int count;
            public float t;
            public float height;
            public Color color;
            public bool active;
        }

        /// <summary>
        /// t is the age that UpdateLoot compares with LootLife. Gold rows keep their running total
        /// in goldAmount, and punch is the decaying scale used after a merge.
        /// </summary>
        private class LootRow
        {
            public RectTransform rt;
            public CanvasGroup cg;
            public Image plate;
            public Image icon;
            public TMPro.TextMeshProUGUI text;
            public float t;
            public bool gold;
            public int goldAmount;
            public float punch;
        }

        /// <summary>
        /// Visible toasts, oldest first. Index 0 sits at the top of the lane and is the first
        /// removed when capacity shrinks or the narrow lane needs room.
        /// </summary>
        private readonly List<ToastItem> toasts = new List<ToastItem>();
        private readonly List<ToastItem> toastPool = new List<ToastItem>();

        // Gösterim için sıraya alınmış (henüz ekrana gelmemiş) toast'lar.
        private struct PendingToast
        {
            /// <summary>
            /// One message waiting for a lane slot. at is the time it was queued, and after
            /// PendingMaxWait it is discarded unseen.
            /// </summary>
            public string msg;
            public string group;
            public Color color;
            public Sprite icon;
            public bool area;
            public float at;
        }
        /// <summary>
        /// Waiting toasts, front first. UpdateToasts shows entries from index 0 as slots free up.
        /// </summary>
        private readonly List<PendingToast> pending = new List<PendingToast>();

        /// <summary>Tek satırlık kısa bildirim gösterir.</summary>
        public void Toast(string msg, Color color, Sprite icon = null)
        {
            // Plain toast with no group and no area flag, so it merges only with an identical
            // message.
            Toast(msg, color, icon, null, false);
        }

        /// <summary>group: aynı gruptaki mesajlar tek satırda birleşir, kuyruğu kalabalıklaştırmaz.
        /// area: yakınlık toast'ı — bekleme sırasında veya dar ekranda gösterilmez.</summary>
        public void Toast(string msg, Color color, Sprite icon, string group, bool area)
        {
            // Guards run in order: empty text, then death, then an area toast while holding or in
            // narrow mode. Each returns without queueing anything.
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            if (IsDead())
            {
                return;
            }

            if (area && (held || compact))
            {
                return;
            }

            // Text is cleaned before any comparison, so duplicate and pending checks compare
            // cleaned strings.
            msg = UIText.Sanitize(msg);

            // Aynı mesaj zaten akıyorsa kuyruk büyümesin.
            for (int i = 0; i < toasts.Count; i++)
            {
                var t = toasts[i];
                // Only a row younger than 3 s counts as the same message. Its age is pulled back
                // to at most 0.3 s, which restarts its life at full alpha. For example, a third
                // identical message changes the row to read msg followed by a gold ×3.
                if (t.active && t.key == msg && t.t < 3f)
                {
                    t.count++;
                    t.t = Mathf.Min(t.t, FadeIn);
                    SetToastText(t, msg + "  <color=#FFD27A>×" + t.count + "</color>");
                    return;
                }
            }

            if (!string.IsNullOrEmpty(group))
            {
                // Aynı gruptan bir satır zaten görünüyorsa onu yenile.
                for (int i = 0; i < toasts.Count; i++)
                {
                    var t = toasts[i];
                    if (t.active && t.group == group)
                    {
                        // A visible row of the same group is rewritten in place: new text, colour
                        // and icon, count reset to 1, and age pulled back to at most 0.3 s. The
                        // icon is set before the text because SetToastText reads the icon's active
                        // state for padding.
                        t.key = msg;
                        t.count = 1;
                        t.t = Mathf.Min(t.t, FadeIn);
                        t.color = color;
                        t.text.color = Color.Lerp(color, Color.white, 0.15f);
                        SetToastIcon(t, icon, color);
                        SetToastText(t, msg);
                        return;
                    }
                }
                // Henüz sırada bekliyorsa aynı satırdan ikinci kez biriktirme — güncelle.
                for (int i = 0; i < pending.Count; i++)
                {
                    if (pending[i].group == group)
                    {
                        // The waiting entry is overwritten but keeps its original time, so the 8 s
                        // limit still counts from when the group first queued.
                        pending[i] = new PendingToast { msg = msg, color = color, icon = icon, group = group, area = area, at = pending[i].at };
                        return;
                    }
                }
            }

            // Aynı mesaj zaten sırada bekliyorsa tekrar ekleme.
            for (int i = 0; i < pending.Count; i++)
            {
                // An identical message already waiting is dropped silently, not counted.
                if (pending[i].msg == msg)
                {
                    return;
                }
            }

            // Room in the lane means the toast shows now and never enters the pending list.
            if (toasts.Count < Capacity())
            {
                ShowToast(msg, color, icon, group, area);
                return;
            }

            if (compact)
            {
                // Yarı ekranda iki satır yan yana sığmaz — bayat olanı düşür, yeniyi göster.
                while (toasts.Count >= Capacity() && toasts.Count > 0)
                {
                    // In narrow mode the oldest rows are removed until there is room, so the
                    // newest message always replaces the old one instead of waiting.
                    RemoveToast(0);
                }

                ShowToast(msg, color, icon, group, area);
                return;
            }

            if (pending.Count >= MaxPending)
            {
                // With the pending list full, the entry that has waited longest is discarded to
                // make room.
                pending.RemoveAt(0);
            }
            // The wait is measured in unscaled time, so it still runs out while the game's
            // timeScale is zero.
            pending.Add(new PendingToast { msg = msg, color = color, icon = icon, group = group, area = area, at = Time.unscaledTime });
        }

        /// <summary>Yakınlık (alan) toast'ı: bekleme sırasında veya dar ekranda düşürülür.</summary>
        public void AreaToast(string msg, Color color, Sprite icon)
        {
            // All area toasts share the fixed group "area", so each new one replaces the previous
            // area row or pending entry instead of stacking.
            Toast(msg, color, icon, "area", true);
        }

        /// <summary>
        /// Three rows normally, and one when in narrow mode or while any banner is current.
        /// UpdateToasts applies a drop in this number on the next frame.
        /// </summary>
        private int Capacity()
        {
            // Dar ekranda ya da banner görünürken tek satır.
            if (compact) return 1;
            return current == null ? MaxToasts : 1;
        }

        private void ShowToast(string msg, Color color, Sprite icon, string group, bool area)
        {
            // Takes the last pooled item if there is one, otherwise builds a new one, so the pool
            // can grow past its four pre-built toasts.
            ToastItem t = toastPool.Count > 0 ? toastPool[toastPool.Count - 1] : null;
            if (t != null) toastPool.RemoveAt(toastPool.Count - 1);
            else t = MakeToast();
            t.key = msg;
            t.group = group;
            t.area = area;
            t.count = 1;
            t.t = 0f;
            t.color = color;
            t.active = true;
            t.text.color = Color.Lerp(color, Color.white, 0.15f);
            // Plate colour and text colour are reset on every show, because a pooled item may
            // still carry another message's styling.
            t.plate.color = new Color(0.02f, 0.015f, 0.03f, 0.78f);
            SetToastIcon(t, icon, color);
            SetToastText(t, msg);
            t.rt.gameObject.SetActive(true);
            // The toast starts 24 px above the slot below the current stack and at alpha 0.
            // UpdateToasts then slides it down into place and fades it in.
            t.rt.anchoredPosition = new Vector2(0f, 24f - StackHeight());
            t.cg.alpha = 0f;
            toasts.Add(t);
        }

        /// <summary>
        /// Hides the icon object when the sprite is null. SetToastText reads that active state to
        /// choose the left padding, so this must run before the text is set.
        /// </summary>
        private static void SetToastIcon(ToastItem t, Sprite icon, Color color)
        {
            t.iconSprite = icon;
            t.icon.gameObject.SetActive(icon != null);
            if (icon != null)
            {
                t.icon.sprite = icon;
                t.icon.color = color;
            }
        }

        /// <summary>
        /// Sum of each visible toast's height plus the gap. For example, two 46 px rows give 2 *
        /// (46 + 6) = 104, the y offset of the next slot.
        /// </summary>
        private float StackHeight()
        {
            float h = 0f;
            for (int i = 0; i < toasts.Count; i++)
            {
                h += toasts[i].height + ToastGap;
            }
            return h;
        }

        /// <summary>
        /// Anchor and pivot are both at the top centre, so a plate grows downward from its y and
        /// stays centred whatever width SetToastText gives it.
        /// </summary>
        private ToastItem MakeToast()
        {
            var t = new ToastItem();
            t.plate = UIFactory.Plate(toastRoot, "Toast", new Color(0f, 0f, 0f, 0.7f));
            t.rt = t.plate.rectTransform;
            t.rt.anchorMin = t.rt.anchorMax = new Vector2(0.5f, 1f);
            t.rt.pivot = new Vector2(0.5f, 1f);
            t.cg = t.rt.gameObject.AddComponent<CanvasGroup>();
            t.cg.blocksRaycasts = false;
            t.cg.interactable = false;
            var edge = UIFactory.Image(t.rt, "Edge", UITheme.ThinFrame(), new Color(1f, 0.85f, 0.5f, 0.45f));
            edge.type = Image.Type.Sliced;
            edge.fillCenter = false;
            UIFactory.Stretch(edge.rectTransform, 0f, 0f, 0f, 0f);

            t.icon = UIFactory.Image(t.rt, "Icon", null, Color.white);
            UIFactory.Place(t.icon.rectTransform,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(16f, 0f), new Vector2(30f, 30f));

            t.text = UIFactory.Text(t.rt, "Text", "", 25, Color.white,
                TMPro.TextAlignmentOptions.Center, false, true);
            // Toast text may wrap. SetToastText measures the wrapped height so a long message gets
            // a taller plate.
            t.text.textWrappingMode = TMPro.TextWrappingModes.Normal;
            UIFactory.Stretch(t.text.rectTransform, 24f, 7f, 24f, 7f);
            return t;
        }

        private const float ToastPadSide = 24f;
        private const float ToastPadIcon = 52f;
        private const float ToastPadV = 7f;

        /// <summary>Genişlik metnin gerçek satır uzunluğu kadar.</summary>
        private void SetToastText(ToastItem t, string s)
        {
            // Width comes from the text's unwrapped length, and height from wrapping at that
            // width.
            t.text.text = s;
            float pad = t.icon.gameObject.activeSelf ? ToastPadIcon : ToastPadSide;
            float extra = pad + ToastPadSide;
            // With an icon, extra = 52 + 24 = 76. A text measuring 300 px gives w = 300 + 2 + 76 =
            // 378. Short texts are widened to 220, and long ones stop at 860 and wrap.
            float w = Mathf.Clamp(
                Mathf.Ceil(t.text.GetPreferredValues(s, ToastMaxWidth - extra, 0f).x) + 2f + extra,
                220f, ToastMaxWidth);
            // Height is re-measured at the final width minus padding, and the plate is at least 46
            // px tall. For example, a 30 px line gives max(46, 30 + 14 + 2) = 46.
            float h = t.text.GetPreferredValues(s, w - extra, 0f).y;
            t.height = Mathf.Max(46f, Mathf.Ceil(h) + ToastPadV * 2f + 2f);
            t.rt.sizeDelta = new Vector2(w, t.height);
            // The left inset is 52 px when an icon is present, so the text clears the 30 px icon
            // placed 16 px from the edge.
            UIFactory.Stretch(t.text.rectTransform, pad, ToastPadV, ToastPadSide, ToastPadV);
        }

        /// <summary>
        /// Deactivates the item and moves it from the visible list to the pool. Callers loop
        /// backward or step their index back because the list shrinks.
        /// </summary>
        private void RemoveToast(int i)
        {
            var t = toasts[i];
            t.active = false;
            t.rt.gameObject.SetActive(false);
            toasts.RemoveAt(i);
            toastPool.Add(t);
        }

        /// <summary>Görünen ve bekleyen alan toast'larını düşürür.</summary>
        private void DropAreaToasts()
        {
            // Both loops run backward so removing an entry does not skip the next one.
            for (int i = toasts.Count - 1; i >= 0; i--)
            {
                if (toasts[i].area)
                {
                    RemoveToast(i);
                }
            }
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (pending[i].area)
                {
                    pending.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Each frame runs in a fixed order: trim to capacity, discard expired pending entries,
        /// fill free slots from pending, then age, fade, expire and slide the visible rows.
        /// </summary>
        private void UpdateToasts(float dt)
        {
            int cap = Capacity();
            // Kapasite düştüyse fazlalık satırlar çekilir; ömrü yeterince kalan sıraya geri döner.
            while (toasts.Count > cap)
            {
                var t = toasts[0];
                // A removed row goes back to the front of the waiting list only when not in narrow
                // mode, not an area toast, with more than 1.5 s of life left, and with room in the
                // list. It restarts from age 0 when shown again. For example, when a banner
                // starts, two of three rows must go, and one aged 1.0 s still has 2.2 s left, so
                // it waits.
                if (!compact && !t.area && ToastLife - t.t > 1.5f && pending.Count < MaxPending)
                {
                    pending.Insert(0, new PendingToast { msg = t.key, color = t.color, icon = t.iconSprite, group = t.group, area = t.area, at = Time.unscaledTime });
                }
                RemoveToast(0);
            }

            for (int i = pending.Count - 1; i >= 0; i--)
            {
                // Entries that waited more than 8 s are discarded, and area entries are discarded
                // while holding or in narrow mode.
                if (Time.unscaledTime - pending[i].at > PendingMaxWait || (pending[i].area && (held || compact)))
                {
                    pending.RemoveAt(i);
                }
            }

            // Free slots are filled from the front of the waiting list, but nothing is shown while
            // the dead flag is set.
            while (pending.Count > 0 && toasts.Count < cap && !dead)
            {
                var p = pending[0];
                pending.RemoveAt(0);
                ShowToast(p.msg, p.color, p.icon, p.group, p.area);
            }

            // y accumulates the heights and gaps of the rows above, so row i's target is the
            // negative sum of everything before it.
            float y = 0f;
            for (int i = 0; i < toasts.Count; i++)
            {
                var t = toasts[i];
                t.t += dt;
                float life = t.area ? AreaToastLife : ToastLife;
                if (t.t >= life + ToastFade)
                {
                    RemoveToast(i);
                    i--;
                    continue;
                }

                // Alpha rises over 0.15 s, holds at 1 until the row's life, then falls linearly
                // over 0.35 s. For example, a normal toast aged 3.4 s has alpha 1 - 0.2 / 0.35 ≈
                // 0.43.
                t.cg.alpha = t.t < 0.15f ? t.t / 0.15f : t.t > life ? 1f - (t.t - life) / ToastFade : 1f;
                var pos = t.rt.anchoredPosition;
                float target = -y;
                if (Mathf.Abs(pos.y - target) > 0.5f)
                {
                    // Moves a fraction dt * 14 of the remaining distance each frame, about 23 % at
                    // 60 fps, and stops once within 0.5 px.
                    t.rt.anchoredPosition = new Vector2(0f, Mathf.Lerp(pos.y, target, Mathf.Min(1f, dt * 14f)));
                }
                y += t.height + ToastGap;
            }
        }

        /// <summary>
        /// Şeridin üstten uzaklığını ayarlar. Dar ekran modunda yalnızca değer saklanır;
        /// şerit dar ekrandan çıkınca bu konuma döner.
        /// </summary>
        public void SetLaneTop(float fromTop)
        {
            // The value is clamped to 60–320 px below the top and stored as a negative y. For
            // example, 400 becomes -320.
            laneY = -Mathf.Clamp(fromTop, 60f, 320f);
            if (compact) return;
            // Şerit yeni değere yumuşak kayar.
            var cur = toastRoot.anchoredPosition;
            // Each call moves only a fraction dt * 10 of the way, so the lane reaches the new
            // position only if this is called again on later frames.
            if (Mathf.Abs(cur.y - laneY) > 0.5f)
            {
                toastRoot.anchoredPosition = new Vector2(0f, Mathf.Lerp(cur.y, laneY,
                    Mathf.Min(1f, Time.unscaledDeltaTime * 10f)));
            }
        }

        /// <summary>maxAge'den eski görünen ve bekleyen toast'ları düşürür.</summary>
        private void DropStaleToasts(float maxAge)
        {
            // Visible rows are judged by display age, and waiting entries by time since they were
            // queued.
            for (int i = toasts.Count - 1; i >= 0; i--)
            {
                if (toasts[i].t > maxAge) RemoveToast(i);
            }
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime - pending[i].at > maxAge) pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Death screen can close without the state being reported again; avoid latching
        /// a closed screen forever.
        /// </summary>
        private bool IsDead()
        {
            // Only with a callback can the dead flag clear here. Without one it stays set until
            // SetContext reports not dead.
            if (dead && deathScreenOpen != null && !deathScreenOpen())
            {
                dead = false;
                held = heldByGame;
            }
            return dead;
        }

        // ------------------------------------------------------- loot impl

        public void Loot(string text, Color color, Sprite icon)
        {
            // Each item gets its own row, and only gold merges. A new row can push the oldest out
            // of the feed.
            if (string.IsNullOrEmpty(text) || IsDead())
            {
                return;
            }

            var row = NewLootRow();
            row.gold = false;
            row.text.text = UIText.Sanitize(text);
            row.text.color = color;
            // With no icon, the fallback bag sprite is tinted in the text colour. A supplied icon
            // is shown untinted.
            row.icon.sprite = icon != null ? icon : UIIcons.Get("bag");
            row.icon.color = icon != null ? Color.white : color;
            // The plate is the item colour scaled to 18 % brightness at 72 % alpha.
            row.plate.color = new Color(color.r * 0.18f, color.g * 0.18f, color.b * 0.18f, 0.72f);
            FitRow(row, row.text.text);
        }

        private static void FitRow(LootRow r, string shown)
        {
            // Text width is measured up to 900 px, then 46 px left inset and 22 px extra are added
            // and the result clamped to 150–470. For example, 200 px of text gives a 268 px row,
            // always 37 px tall.
            float w = r.text.GetPreferredValues(shown ?? "", 900f, 0f).x;
            r.rt.sizeDelta = new Vector2(Mathf.Clamp(w + 46f + 22f, 150f, 470f), 37f);
        }

        public void Gold(int amount)
        {
            // A zero amount is ignored. Any other amount either merges into a recent gold row or
            // opens a new one.
            if (amount == 0 || IsDead())
            {
                return;
            }

            // Kısa aralıkla gelen altın, hâlâ okunur durumdaki altın satırına eklenir.
            if (Time.unscaledTime - lastGoldTime < GoldMergeWindow)
            {
                for (int i = loot.Count - 1; i >= 0; i--)
                {
                    var r = loot[i];
                    // Newest rows are searched first. A gold row qualifies while its age is at
                    // most 3.2 s, that is, before its fade starts. For example, +50 at 0 s and +50
                    // at 1 s give one row reading +100, with its age reset to 0 and a 1.18 scale
                    // pop.
                    if (r.gold && r.t <= LootLife - 0.4f)
                    {
                        r.goldAmount += amount;
                        r.t = 0f;
                        r.punch = 1.18f;
                        // The row shows the formatted total, and FitRow measures the same text
                        // built as a string, so the width matches what is displayed.
                        r.text.SetText("+{0} Altın", r.goldAmount);
                        FitRow(r, "+" + r.goldAmount + " Altın");
                        // Refreshing the time keeps a steady stream of gold merging, as long as
                        // the gap between gains stays under 2.2 s.
                        lastGoldTime = Time.unscaledTime;
                        return;
                    }
                }
            }

            var row = NewLootRow();
            row.gold = true;
            row.goldAmount = amount;
            row.text.SetText("+{0} Altın", amount);
            row.text.color = new Color(1f, 0.85f, 0.35f);
            row.icon.sprite = UITheme.Coin();
            row.icon.color = Color.white;
            row.plate.color = new Color(0.16f, 0.12f, 0.03f, 0.7f);
            FitRow(row, "+" + amount + " Altın");
            lastGoldTime = Time.unscaledTime;
        }

        private LootRow NewLootRow()
        {
            // Evicts the oldest rows until there is room below MaxLoot, so the sixth pickup hides
            // the first at once.
            while (loot.Count >= MaxLoot)
            {
                var old = loot[0];
                loot.RemoveAt(0);
                old.rt.gameObject.SetActive(false);
                lootPool.Push(old);
            }

            var row = lootPool.Count > 0 ? lootPool.Pop() : MakeLootRow();
            row.t = 0f;
            row.punch = 1.12f;
            row.rt.gameObject.SetActive(true);
            row.cg.alpha = 0f;
            // New rows start 30 px left of their slot at alpha 0 with a 1.12 scale. UpdateLoot
            // slides them right, fades them in and shrinks them to 1.
            row.rt.anchoredPosition = new Vector2(-30f, -loot.Count * LootRowH);
            loot.Add(row);
            return row;
        }

        /// <summary>
        /// Anchor and pivot are top-left, so rows grow to the right from the feed edge as FitRow
        /// widens them.
        /// </summary>
        private LootRow MakeLootRow()
        {
            var r = new LootRow();
            r.plate = UIFactory.Plate(lootRoot, "Loot", new Color(0f, 0f, 0f, 0.7f));
            r.rt = r.plate.rectTransform;
            r.rt.anchorMin = r.rt.anchorMax = new Vector2(0f, 1f);
            r.rt.pivot = new Vector2(0f, 1f);
            r.rt.sizeDelta = new Vector2(440f, 37f);
            r.cg = r.rt.gameObject.AddComponent<CanvasGroup>();
            r.cg.blocksRaycasts = false;
            r.cg.interactable = false;

            r.icon = UIFactory.Image(r.rt, "Icon", null, Color.white);
            r.icon.preserveAspect = true;
            UIFactory.Place(r.icon.rectTransform,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(8f, 0f), new Vector2(30f, 30f));

            r.text = UIFactory.Text(r.rt, "Text", "", 23, Color.white,
                TMPro.TextAlignmentOptions.Left, false, true);
            UIFactory.SingleLine(r.text, true);
            UIFactory.Stretch(r.text.rectTransform, 46f, 2f, 12f, 2f);
            return r;
        }

        /// <summary>
        /// Ages every row, returns expired ones to the pool, and sets alpha, slot position and
        /// scale. Rows below a removed one move up because their index drops.
        /// </summary>
        private void UpdateLoot(float dt)
        {
            for (int i = 0; i < loot.Count; i++)
            {
                var r = loot[i];
                r.t += dt;
                if (r.t >= LootLife)
                {
                    loot.RemoveAt(i);
                    r.rt.gameObject.SetActive(false);
                    lootPool.Push(r);
                    i--;
                    continue;
                }

                // Alpha rises over 0.12 s, then from 3.1 s falls as (3.6 - t) / 0.5. For example,
                // at 3.35 s alpha is 0.5.
                r.cg.alpha = r.t < 0.12f ? r.t / 0.12f : r.t > 3.1f ? (LootLife - r.t) / 0.5f : 1f;
                var target = new Vector2(0f, -i * LootRowH);
                var pos = r.rt.anchoredPosition;
                if ((pos - target).sqrMagnitude > 0.25f)
                {
                    // Slides a fraction dt * 16 of the way each frame and stops once within 0.5
                    // px, since a squared distance of 0.25 equals 0.5 squared.
                    r.rt.anchoredPosition = Vector2.Lerp(pos, target, Mathf.Min(1f, dt * 16f));
                }
                if (r.punch > 1f)
                {
                    // Scale is only written while punch is above 1. MoveTowards ends exactly at 1,
                    // so the last write sets scale back to 1. A merged gold row goes from 1.18 to
                    // 1 in 0.15 s.
                    r.punch = Mathf.MoveTowards(r.punch, 1f, dt * 1.2f);
                    r.rt.localScale = new Vector3(r.punch, r.punch, 1f);
                }
            }
        }

        /// <summary>Şu an bir banner sahnede mi (giriş, gösterim veya çıkış).</summary>
        public bool BannerBusy => current != null;

        /// <summary>Banner gerçekten görünür durumda mı.</summary>
        public bool BannerVisible => current != null && bannerRoot.gameObject.activeSelf && bannerCg.alpha > 0.05f;

        private static readonly Vector3[] cornerScratch = new Vector3[4];
        /// <summary>
        /// Fills the caller's array with the band's four world corners. It returns false and leaves
        /// the array untouched when the banner is not visible or the array holds fewer than four
        /// entries.
        /// </summary>
        public bool BannerWorldCorners(Vector3[] corners)
        {
            if (!BannerVisible || corners == null || corners.Length < 4) return false;
            bannerBand.rectTransform.GetWorldCorners(corners);
            return true;
        }

        /// <summary>Bekleme başlayınca gösterilen banner hızla çekilir; yeterince süresi kalmışsa sessizce kuyruğa döner.</summary>
        private void OnHoldStart()
        {
            // Nothing is done with no banner or one already fading out. This also makes the
            // per-frame call from the Show phase run only once.
            if (current == null || phase == Phase.Out)
            {
                return;
            }

            // wasShown holds the time still left, dur minus shown. With more than 0.8 s left on a
            // kind that may requeue, a silent copy is queued for max(1.6, left + 0.4) s. For
            // example, 2 s left gives 2.4 s.
            float wasShown = current.dur - shown;
            if (Requeueable(current) && wasShown > 0.8f)
            {
                Requeue(current, Mathf.Max(1.6f, wasShown + 0.4f));
            }
            StartOut(FadeOutFast);
        }

        private static bool Requeueable(BannerReq r)
        {
            // Zone and Streak banners are never put back once cut off, and every other kind may
            // be.
            return r.kind != BannerKind.Zone && r.kind != BannerKind.Streak;
        }

        private void Requeue(BannerReq r, float dur)
        {
            // A copy is queued so the original can keep fading as current. It keeps its priority
            // and seq, so it sorts back among equals in its first place, and it is silent so its
            // sound does not play twice.
            var copy = r.Clone();
            copy.dur = dur;
            copy.silent = true;
            bannerQueue.Add(copy);
            SortQueue();
        }

        // ---------------------------------------------------------- public API

        public void Banner(BannerKind kind, string title, string sub, Color color, string small = null)
        {
            // Uses the kind's default priority and group, no icon, and plays a sound.
            Banner(kind, title, sub, color, small, null, false);
        }

        public void Banner(BannerKind kind, string title, string sub, Color color, string small, Sprite icon, bool silent)
        {
            // Passes -1 for priority, which selects the kind's default, and no group, which
            // becomes "skill" or "levelup" for those kinds.
            Banner(kind, title, sub, color, small, icon, silent, -1, null);
        }

        /// <summary>priority &lt; 0 ise türün varsayılan önceliği kullanılır. group: aynı gruptaki
        /// banner'lar (ör. yetenekler, seviye atlama) tek banner'da birleşir.</summary>
        public void Banner(BannerKind kind, string title, string sub, Color color, string small, Sprite icon, bool silent, int priority, string group)
        {
            // Requests made while dead are discarded, not queued.
            if (IsDead())
            {
                return;
            }

            // A null title or sub becomes empty, and an empty title rejects the whole request.
            title = UIText.Sanitize(title ?? "");
            sub = UIText.Sanitize(sub ?? "");
            if (string.IsNullOrEmpty(title))
            {
                return;
            }
            // An empty small line is stored as null, so Merge's fallback and ApplyVisual treat it
            // as absent.
            small = string.IsNullOrEmpty(small) ? null : UIText.Sanitize(small);

            if (string.IsNullOrEmpty(group))
            {
                // Only Skill and LevelUp get a default group, so other kinds merge only when the
                // caller names a group.
                group = kind == BannerKind.Skill ? "skill"
                    : kind == BannerKind.LevelUp ? "levelup"
                    : null;
            }

            var req = new BannerReq
            {
                kind = kind,
                title = title,
                sub = sub,
                small = small,
                color = color,
                icon = icon,
                silent = silent
            };
            // A priority below zero selects the kind's default from DefaultPrio.
            req.prio = priority >= 0 ? priority : DefaultPrio(kind);
            req.group = group;
            req.dur = Duration(kind);
            // seq is assigned even if the request is later merged or dropped, so numbers may skip.
            req.seq = ++seqCounter;
            req.at = Time.unscaledTime;
            // The skill name is taken from sub, which Merge later joins into a combined subtitle.
            if (kind == BannerKind.Skill && !string.IsNullOrEmpty(sub))
            {
                req.names.Add(sub);
            }

            // Aynı banner zaten gösteriliyorsa yalnızca süresini uzat.
            if (current != null && phase != Phase.Out && current.title == title && current.sub == sub)
            {
                // The same title and sub as the visible banner only extends it to at least 1.5 s
                // beyond now. For example, at 2.5 s shown with dur 3, dur becomes 4.0. No sound
                // plays and count is unchanged.
                current.dur = Mathf.Max(current.dur, shown + 1.5f);
                if (small != null && current.small != small)
                {
                    current.small = small;
                    ApplyVisual(current);
                }
                return;
            }

            // Aynı gruptan gösterilen banner'a birleştir.
            if (current != null && phase != Phase.Out && group != null && current.group == group)
            {
                // Merging into the visible banner redraws it, rewinds shown to at most 0.6 s,
                // restores at least the kind's default duration, and pops the scale with punch.
                Merge(current, req);
                ApplyVisual(current);
                shown = Mathf.Min(shown, 0.6f);
                current.dur = Mathf.Max(current.dur, Duration(current.kind));
                punch = 1.12f;
                return;
            }

            for (int i = 0; i < bannerQueue.Count; i++)
            {
                var q = bannerQueue[i];
                // The first queued entry with the same group absorbs the request and takes its
                // priority if higher. An entry with the same title and sub makes the request a
                // silent no-op.
                if (group != null && q.group == group)
                {
                    int oldPrio = q.prio;
                    Merge(q, req);
                    if (req.prio > oldPrio)
                    {
                        q.prio = req.prio;
                        SortQueue();
                    }
                    return;
                }
                if (q.title == title && q.sub == sub)
                {
                    return;
                }
            }

            // After sorting, the list is cut from the end, which holds the lowest priority and,
            // among equals, the newest. The new request can therefore be the one dropped.
            bannerQueue.Add(req);
            SortQueue();
            while (bannerQueue.Count > MaxQueue)
            {
                bannerQueue.RemoveAt(bannerQueue.Count - 1);
            }
        }

        /// <summary>
        /// Zone and any kind not listed fall through to 30.
        /// </summary>
        private static int DefaultPrio(BannerKind k)
        {
            switch (k)
            {
                case BannerKind.Boss: return Prio.Boss;
                case BannerKind.Alert: return Prio.Alert;
                case BannerKind.Event: return Prio.Event;
                case BannerKind.Victory: return Prio.Victory;
                case BannerKind.LevelUp: return Prio.LevelUp;
                case BannerKind.Skill: return Prio.Skill;
                case BannerKind.Streak: return Prio.Streak;
                default: return Prio.Zone;
            }
        }

        /// <summary>
        /// Alert and Boss fall through to 3 s. Duration only counts Show time after the banner
        /// starts, not time spent waiting.
        /// </summary>
        private static float Duration(BannerKind k)
        {
            switch (k)
            {
                case BannerKind.Zone: return 3.2f;
                case BannerKind.Victory: return 3.6f;
                case BannerKind.LevelUp: return 2.6f;
                case BannerKind.Skill: return 2.8f;
                case BannerKind.Event: return 3.4f;
                case BannerKind.Streak: return 1.8f;
                default: return 3f;
            }
        }

        // Önce yüksek öncelik, eşitse önce gelen.
        private void SortQueue()
        {
            // Higher priority comes first, and lower seq wins ties. List.Sort is not stable, so
            // the seq tie-breaker is what keeps equal priorities in arrival order.
            bannerQueue.Sort((a, b) => a.prio != b.prio ? b.prio.CompareTo(a.prio) : a.seq.CompareTo(b.seq));
        }

        /// <summary>
        /// Folds a later request into an earlier one. Skill-into-Skill merges collect names, and
        /// every other pair takes the incoming text.
        /// </summary>
        private static void Merge(BannerReq into, BannerReq from)
        {
            into.count++;
            if (into.kind == BannerKind.Skill && from.kind == BannerKind.Skill)
            {
                foreach (var name in from.names)
                {
                    if (!into.names.Contains(name))
                    {
                        into.names.Add(name);
                    }
                }

                // With more than one name the text is rebuilt. Three skills A, B and C give title
                // "3 YENİ YETENEK" and sub "A  ·  B  ·  C". Five give the first three then "  ·
                // +2".
                if (into.names.Count > 1)
                {
                    into.title = into.names.Count + " YENİ YETENEK";
                    into.sub = into.names.Count <= 3
                        ? string.Join("  ·  ", into.names)
                        : string.Join("  ·  ", into.names.GetRange(0, 3)) + "  ·  +" + (into.names.Count - 3);
                    into.small = "Yetenekler panelinden yuvalara ata";
                }
                else
                {
                    // A repeated single skill name only replaces sub and small. Icon and colour
                    // still follow the incoming request below.
                    into.sub = from.sub;
                    into.small = from.small ?? into.small;
                }

                if (from.icon != null)
                {
                    into.icon = from.icon;
                }
                into.color = from.color;
                return;
            }

            // For other kinds the incoming request replaces kind, title, sub and colour. The small
            // line is kept from the older request only for LevelUp when the new one has none.
            into.kind = from.kind;
            into.title = from.title;
            into.sub = from.sub;
            into.small = from.small ?? (into.kind == BannerKind.LevelUp ? into.small : null);
            into.color = from.color;
            if (from.icon != null)
            {
                into.icon = from.icon;
            }
            // The result is silent only if both requests were silent, and it keeps the higher of
            // the two priorities.
            into.silent = into.silent && from.silent;
            into.prio = Mathf.Max(into.prio, from.prio);
        }

        /// <summary>
        /// Resets phase, timers and punch before drawing, so a banner requeued with a shortened dur
        /// starts its fade-in from zero.
        /// </summary>
        private void StartBanner(BannerReq r)
        {
            current = r;
            phase = Phase.In;
            phaseT = 0f;
            shown = 0f;
            punch = 1f;
            bannerRoot.gameObject.SetActive(true);
            ApplyVisual(r);
            bannerCg.alpha = 0f;
            // Sound plays only here, at the start. Merges and extensions of a visible banner never
            // play one, and requeued copies are marked silent.
            if (!r.silent)
            {
                PlaySound(r);
            }
        }

        private static void PlaySound(BannerReq r)
        {
            string clip;
            switch (r.kind)
            {
                case BannerKind.LevelUp: clip = "levelup"; break;
                case BannerKind.Victory: clip = "boss_death"; break;
                case BannerKind.Alert:
                case BannerKind.Boss: clip = "boss_enrage"; break;
                default: clip = "quest"; break;
            }
            // Zone banners play at 0.6 volume and all others at 0.9.
            SoundManager.Play(clip, r.kind == BannerKind.Zone ? 0.6f : 0.9f, 0.08f);
        }

        /// <summary>
        /// Writes every visual property from the request. It is called on start and again whenever
        /// a merge or small-line change edits the current banner.
        /// </summary>
        private void ApplyVisual(BannerReq r)
        {
            string title = UIText.Upper(r.title);

            bannerTitle.text = title;
            // LevelUp always uses a fixed gold title colour, and every other kind uses the request
            // colour.
            bannerTitle.color = r.kind == BannerKind.LevelUp
                ? new Color(1f, 0.86f, 0.4f)
                : r.color;
            // The auto-size cap is 66 for LevelUp, 50 for Alert and Boss, and 56 otherwise. The
            // lower bound stays 30.
            bannerTitle.fontSizeMax = r.kind == BannerKind.LevelUp ? 66f
                : r.kind == BannerKind.Alert || r.kind == BannerKind.Boss ? 50f : 56f;

            bannerSub.text = r.sub ?? "";
            bannerSub.color = r.kind == BannerKind.Victory
                ? new Color(0.6f, 1f, 0.65f)
                : new Color(0.96f, 0.92f, 0.82f);

            bannerSmall.text = r.small ?? "";
            bannerGlow.color = new Color(r.color.r, r.color.g, r.color.b,
                r.kind == BannerKind.Alert || r.kind == BannerKind.Boss ? 0.22f : 0.3f);
            bannerDivL.color = Color.Lerp(UITheme.Gold, r.color, 0.35f);
            bannerDivL.gameObject.SetActive(!string.IsNullOrEmpty(r.sub));

            // İkon varsa rozet başlığın hemen soluna yaslanır; yoksa başlık ortada tam genişlikte durur.
            bool iconPlaces = r.icon != null;
            bannerIconBg.gameObject.SetActive(iconPlaces);
            var tr = bannerTitle.rectTransform;
            if (iconPlaces)
            {
                bannerIcon.sprite = r.icon;
                bannerIconBg.color = Color.Lerp(Color.white, r.color, 0.35f);
                // With an icon, the title shifts 44 px right and narrows to 900. The badge sits 52
                // px left of where the centred title begins. For example, a 600 px title puts it
                // at 44 - 300 - 52 = -308.
                float titleW = Mathf.Min(bannerTitle.GetPreferredValues(title).x, ToastMaxWidth);
                const float plateXAtRight = 44f;
                const float plateGap = 52f;
                tr.anchoredPosition = new Vector2(plateXAtRight, 30f);
                tr.sizeDelta = new Vector2(900f, 76f);
                bannerIconBg.rectTransform.anchoredPosition = new Vector2(
                    Mathf.Max(-500f, plateXAtRight - titleW * 0.5f - plateGap), 30f);
            }
            else
            {
                // Without an icon the title goes back to the centre at full width, undoing any
                // shift from a previous banner.
                tr.anchoredPosition = new Vector2(0f, 30f);
                tr.sizeDelta = new Vector2(1000f, 76f);
            }
        }

        private void StartOut(float dur)
        {
            if (current == null)
            {
                return;
            }
            // A fade-in cut short starts the Out phase at the matching alpha. For example, alpha
            // 0.4 with a 0.2 s fade gives phaseT 0.12, and 1 - 0.12 / 0.2 = 0.4. Show and Out
            // start from alpha 1.
            float a0 = phase == Phase.In ? bannerCg.alpha : 1f;
            phase = Phase.Out;
            outDur = Mathf.Max(0.05f, dur);
            // outDur is at least 0.05 s, which keeps the division in the Out phase away from zero.
            phaseT = Mathf.Clamp01(1f - a0) * outDur;
        }

        /// <summary>
        /// Ends the banner at once with no fade. The next queued banner can start on the next
        /// update once no hold or resume delay blocks it.
        /// </summary>
        private void HideBannerNow()
        {
            current = null;
            phase = Phase.None;
            bannerCg.alpha = 0f;
            bannerRoot.gameObject.SetActive(false);
        }

        // ---------------------------------------------------------- update

        private float laneY = ToastLaneY;

        /// <summary>
        /// Runs the resume delay, starts the next banner when idle, steps the phase machine, then
        /// sets the scale. urgent is true only when a Zone or Streak banner is current and the
        /// queue head has priority 80 or more.
        /// </summary>
        private void UpdateBanner(float dt)
        {
            if (held)
            {
                // Refilled on every held frame, so the 0.35 s countdown only runs after the hold
                // ends.
                resumeT = ResumeDelay;
            }
            else if (resumeT > 0f)
            {
                resumeT -= dt;
            }

            if (current == null)
            {
                // Stale Zone banners are purged only while no banner is current, and before the
                // head is chosen.
                for (int i = bannerQueue.Count - 1; i >= 0; i--)
                {
                    if (bannerQueue[i].kind == BannerKind.Zone && Time.unscaledTime - bannerQueue[i].at > StaleZoneAge)
                    {
                        bannerQueue.RemoveAt(i);
                    }
                }

                if (held || resumeT > 0f || bannerQueue.Count == 0)
                {
                    return;
                }

                // The head is the highest priority in the sorted queue. It is removed before
                // StartBanner, so only current holds it from then on.
                var next = bannerQueue[0];
                bannerQueue.RemoveAt(0);
                StartBanner(next);
            }

            // Zone/Streak gibi hafif bir banner, sırada acil bir banner varsa hemen çekilir.
            bool urgent = bannerQueue.Count > 0 && bannerQueue[0].prio >= Prio.Alert
                && (current.kind == BannerKind.Zone || current.kind == BannerKind.Streak);

            switch (phase)
            {
                case Phase.In:
                    phaseT += dt;
                    shown += dt;
                    // Alpha comes from time in the phase, and shown also advances, so time spent
                    // fading in counts toward the duration.
                    bannerCg.alpha = Mathf.Clamp01(phaseT / FadeIn);
                    // An urgent head cuts even a fading-in banner, continuing from its current
                    // alpha.
                    if (urgent)
                    {
                        StartOut(FadeOutFast);
                    }
                    else if (phaseT >= FadeIn)
                    {
                        phase = Phase.Show;
                    }
                    break;

                case Phase.Show:
                    shown += dt;
                    bannerCg.alpha = 1f;
                    // While held, OnHoldStart may requeue the banner and fades it fast. Its
                    // Out-phase guard stops it from acting twice.
                    if (held)
                    {
                        OnHoldStart();
                    }
                    else if (urgent)
                    {
                        StartOut(FadeOutFast);
                    }
                    else if (bannerQueue.Count > 0 && bannerQueue[0].prio > current.prio && shown >= MinShow)
                    {
                        // A higher-priority head cuts the banner only after 1.2 s on screen. With
                        // more than 1.2 s left, a silent copy is requeued for left + 0.4. For
                        // example, dur 3.0 with 1.3 s shown leaves 1.7, so the copy gets 2.1 s.
                        float left = current.dur - shown;
                        if (Requeueable(current) && left > MinShow)
                        {
                            Requeue(current, left + 0.4f);
                        }
                        StartOut(FadeOutFast);
                    }
                    else if (shown >= current.dur)
                    {
                        // The natural end uses the slower 0.45 s fade.
                        StartOut(FadeOut);
                    }
                    break;

                case Phase.Out:
                    phaseT += dt;
                    // Alpha falls linearly from the value StartOut chose to 0 across outDur.
                    bannerCg.alpha = Mathf.Clamp01(1f - phaseT / outDur);
                    if (phaseT >= outDur)
                    {
                        // Returns right after hiding so no scale is written to the now-hidden
                        // banner.
                        HideBannerNow();
                        return;
                    }
                    break;
            }

            if (current == null)
            {
                return;
            }

            // LevelUp and Victory drop from 1.45 to 0.95 over 0.22 s, then settle to 1 by 0.4 s.
            // For example, at 0.11 s the scale is 1.2. Other kinds grow slowly from 0.94 to 1.03
            // over their whole duration.
            float s = shown;
            float scale;
            if (current.kind == BannerKind.LevelUp || current.kind == BannerKind.Victory)
            {
                scale = s < 0.22f ? Mathf.Lerp(1.45f, 0.95f, s / 0.22f)
                    : s < 0.4f ? Mathf.Lerp(0.95f, 1f, (s - 0.22f) / 0.18f)
                    : 1f;
            }
            else
            {
                // The duration is taken as at least 0.1 s, which keeps the divisor above zero.
                scale = Mathf.Lerp(0.94f, 1.03f, Mathf.Clamp01(s / Mathf.Max(0.1f, current.dur)));
            }

            if (punch > 1f)
            {
                // The merge pop multiplies the base scale and decays toward 1, so it adds to the
                // kind's own animation.
                punch = Mathf.MoveTowards(punch, 1f, dt * 0.8f);
                scale *= punch;
            }
            bannerRoot.localScale = new Vector3(scale, scale, 1f);
        }

        public void Update(float dt)
        {
            // Nothing moves or expires while the dead flag is set. ClearAll already emptied
            // everything when death began.
            if (dead)
            {
                return;
            }
            UpdateToasts(dt);
            UpdateLoot(dt);
            UpdateBanner(dt);
        }

        /// <summary>Toast ve loot satırlarını temizler; banner'a dokunmaz.</summary>
        public void ClearTransient()
        {
            // Every visible toast goes back to the pool and all waiting entries are discarded. The
            // banner and its queue are left as they are.
            for (int i = toasts.Count - 1; i >= 0; i--)
            {
                RemoveToast(i);
            }
            pending.Clear();
            // Rows go back to the pool before the list is cleared, so a later NewLootRow reuses
            // them.
            for (int i = loot.Count - 1; i >= 0; i--)
            {
                loot[i].rt.gameObject.SetActive(false);
                lootPool.Push(loot[i]);
            }
            loot.Clear();
        }

        public void ClearAll()
        {
            ClearTransient();
            bannerQueue.Clear();
            // The queue is cleared first, so no queued banner can start after the current one is
            // hidden.
            HideBannerNow();
        }
    }
}
