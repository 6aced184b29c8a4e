/*
 * Builds the game's interface in code with static helpers. They create GameObjects with
 * RectTransforms, attach Image, TextMeshPro, Button, ScrollRect and EventTrigger components, and
 * position them with Place for fixed size or Stretch for inset filling. Composite builders such as
 * Button, Header and ScrollList are small trees of Rect, Image and Text calls. Outlined text
 * materials are made lazily from the font's material and kept in static cache fields that every
 * caller shares. FitNow and CanvasUnits repeat the canvas scaler's math to shrink panels into the
 * safe area, and the pointer helpers attach press and release callbacks through EventTrigger.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace MMO
{
    /// <summary>Koyu ortacagdi arayuz (ikonlu tuslar, altin cerceveler), mobil olcek.</summary>
    public static class UIFactory
    {
        /// <summary>Govde fonu (Inspector'dan baglanir; bos ise TMP varsayilani).</summary>
        public static TMP_FontAsset Font;
        /// <summary>Baslik fonu; bos ise govde fonu kullanilir.</summary>
        public static TMP_FontAsset TitleFont;

        /// <summary>
        /// Falls back to the TMP default font asset when no body font is assigned, so text creation
        /// still has a font before the Inspector binding runs.
        /// </summary>
        public static TMP_FontAsset BodyFont => Font != null ? Font : TMP_Settings.defaultFontAsset;
        /// <summary>
        /// The fallback chain is TitleFont, then Font, then the TMP default, so titles never end up
        /// with a null font while a default exists.
        /// </summary>
        public static TMP_FontAsset HeadFont => TitleFont != null ? TitleFont : BodyFont;

        // Paylasimli dis cizgi materyali (font asset materyalinden turetilir).
        private static Material outlineMaterial;
        /// <summary>
        /// Each of these fields is a separate lazy cache filled by OutlineMaterial with its own
        /// width, colour and dilate, so the four Text variants and the title shadow never share one
        /// material instance.
        /// </summary>
        private static Material titleOutlineMaterial;
        private static Material thinOutlineMaterial;
        private static Material thinTitleOutlineMaterial;
        private static Material titleShadowMaterial;

        /// <summary>Font asset'ten turetilen dis cizgili (outline) materyal; cache'ler.</summary>
        public static Material OutlineMaterial(TMP_FontAsset font, ref Material cache, float width, Color color)
        {
            // Uses a face dilate of 0.05, which is below the 0.1 threshold, so materials made
            // through this overload never receive the WeightBold setting.
            return OutlineMaterial(font, ref cache, width, color, 0.05f);
        }

        /// <summary>Dis cizgi, harf kalinligi ve golge ayarli materyal; ilk cagrida olusturulup cache'lenir.</summary>
        public static Material OutlineMaterial(TMP_FontAsset font, ref Material cache, float width, Color color, float dilate)
        {
            // Once a cache field holds a material, the arguments are ignored and the first
            // configuration wins. The cache is filled by field and not by font, so a font change
            // afterwards still returns the material copied from the earlier font.
            if (cache != null) return cache;
            // Returns null without touching the cache, so a later call retries once a font and
            // material exist; callers must check for null before assigning.
            if (font == null || font.material == null) return null;
            // Copies the font's own material so the atlas and shader settings carry over. DontSave
            // keeps the runtime copy out of saved scenes and assets.
            cache = new Material(font.material) { name = font.name + "_Outline", hideFlags = HideFlags.DontSave };
            cache.EnableKeyword("OUTLINE_ON");
            cache.SetFloat(ShaderUtilities.ID_OutlineWidth, width);
            cache.SetColor(ShaderUtilities.ID_OutlineColor, color);
            
            // Harf icini (face) kalinlastir; belirgin kalinlikta WeightBold da verilir.
            cache.SetFloat(ShaderUtilities.ID_FaceDilate, dilate);
            // For example, the title materials in Text pass 0.14 or 0.16 and get WeightBold 0.3,
            // while the body materials pass 0.05 and do not. The HasProperty check skips shaders
            // that lack the property.
            if (dilate >= 0.1f && cache.HasProperty(ShaderUtilities.ID_WeightBold))
            {
                cache.SetFloat(ShaderUtilities.ID_WeightBold, 0.3f);
            }

            // Sag-alta dusen yumusak siyah golge (underlay).
            cache.EnableKeyword("UNDERLAY_ON");
            // The underlay settings are the same for every cached material, so only outline width,
            // outline colour and dilate differ between the Text variants.
            cache.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.8f)); 
            cache.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.35f);
            cache.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.35f);
            cache.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.3f);
            cache.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.35f);
            return cache;
        }

        // Varsayilanlar: koyu mor tas cam panel + acik altin metin + altin kenar.
        public static readonly Color PanelColor = UITheme.Bg;
        /// <summary>
        /// Default background for Button and RoundButton when no colour is given. Its brightest
        /// channel is 0.30, below the 0.36 floor in Button, so it is lifted there too.
        /// </summary>
        public static readonly Color PanelLight = new Color(0.30f, 0.24f, 0.17f, 1f);
        public static readonly Color Gold = UITheme.Gold;
        public static readonly Color GoldDark = UITheme.GoldDim;
        public static readonly Color TextColor = UITheme.Ink;
        public static readonly Color TextDim = UITheme.InkDim;
        public static readonly Color HealthRed = new Color(0.85f, 0.12f, 0.12f);
        public static readonly Color ManaBlue = new Color(0.15f, 0.4f, 0.95f);

        /// <summary>UIText'teki tr-TR kulturu.</summary>
        public static CultureInfo TR => UIText.TR;

        /// <summary>
        /// Delegates to UIText so upper-casing follows the same culture as TR.
        /// </summary>
        public static string Upper(string s) => UIText.Upper(s);

        /// <summary>RectTransform'a anchor + kenar bosluklariyle yerlestirir. offsetMin/Max null ise sifir (tam gerer).</summary>
        public static RectTransform Anchors(RectTransform rt, Vector2 min, Vector2 max, Vector2? offsetMin = null, Vector2? offsetMax = null)
        {
            // Setting both corner anchors and both offsets lets the same helper do point placement
            // or full stretch. With anchors (0,0) and (1,1) and null offsets, the rect fills its
            // parent exactly.
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = offsetMin ?? Vector2.zero;
            rt.offsetMax = offsetMax ?? Vector2.zero;
            return rt;
        }

        /// <summary>
        /// Reuses a Canvas already on the object instead of adding a second one. Override sorting
        /// is left untouched.
        /// </summary>
        public static Canvas NestedCanvas(GameObject go, bool raycast)
        {
            var c = go.GetComponent<Canvas>();
            if (c == null) c = go.AddComponent<Canvas>();
            // A nested canvas needs its own GraphicRaycaster for its children to receive pointer
            // events; the raycaster is added only when requested and when none is present.
            if (raycast && go.GetComponent<GraphicRaycaster>() == null) go.AddComponent<GraphicRaycaster>();
            return c;
        }

        /// <summary>Canvas'i tam geren ve SafeAreaFitter ile guvenli alana oturan tasiyici.</summary>
        public static RectTransform SafeRoot(RectTransform canvasRoot, string name = "Safe")
        {
            // The root stretches over the whole canvas with zero insets, and SafeAreaFitter then
            // adjusts it, so children placed under it follow the safe area.
            var sr = Rect(canvasRoot, name);
            Stretch(sr);
            sr.gameObject.AddComponent<SafeAreaFitter>();
            return sr;
        }

        /// <summary>Panel ekrana sigmazsa ScreenFit bileseniyle kucultur.</summary>
        public static void FitToScreen(RectTransform panel, float margin = 24f)
        {
            if (panel == null) return;
            var fit = panel.GetComponent<ScreenFit>();
            // Reuses an existing ScreenFit so repeated calls do not stack components. The margin
            // is written before Fit so the fit uses the new value.
            if (fit == null) fit = panel.gameObject.AddComponent<ScreenFit>();
            fit.margin = margin;
            fit.Fit();
        }

        /// <summary>Paneli guvenli alana (kenar boslugu dusulerek) sigacak sekilde hemen olcekler; olcek en fazla 1.</summary>
        public static void FitNow(RectTransform panel, float margin)
        {
            if (panel == null) return;
            // Searches upward for the nearest canvas and then measures with its root canvas,
            // because the root's scaler sets the units that panel sizes are expressed in.
            var canvas = panel.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            float cscale;
            Vector2 cs = CanvasUnits(canvas.rootCanvas, out cscale);
            // Clamped to at least 1 so the later divisions and subtractions never work with a zero
            // screen size.
            float sw = Mathf.Max(1f, Screen.width), sh = Mathf.Max(1f, Screen.height);
            Rect sa = Screen.safeArea;
            // Insets are ordered left, bottom, right, top in pixels. When Screen.safeArea is
            // degenerate (1 pixel or less), the values kept by SafeAreaFitter are used instead.
            Vector4 insetsPx = sa.width > 1f && sa.height > 1f
                ? new Vector4(sa.xMin, sa.yMin, sw - sa.xMax, sh - sa.yMax)
                : SafeAreaFitter.InsetsPx;
            // Each side is capped at 12 percent of the screen. On a 2400-pixel-wide screen each
            // side counts at most 288 pixels, so a bogus inset cannot shrink the panel to nothing.
            float px = Mathf.Clamp(insetsPx.x, 0f, sw * 0.12f) + Mathf.Clamp(insetsPx.z, 0f, sw * 0.12f);
            float py = Mathf.Clamp(insetsPx.y, 0f, sh * 0.12f) + Mathf.Clamp(insetsPx.w, 0f, sh * 0.12f);
            // Converts pixel insets to canvas units by dividing by the scale factor, then removes
            // the margin on both sides. Example: canvas 2195x988, scale 1.093, 100 px horizontal
            // insets, margin 24 gives cx = 2195 - 91.5 - 48 = 2055.5 and cy = 988 - 48 = 940.
            float cx = cs.x - px / cscale - margin * 2f;
            float cy = cs.y - py / cscale - margin * 2f;
            var size = panel.rect.size;
            // A panel that has not been laid out yet, or a space with no room left, resets to
            // scale 1 instead of dividing by a tiny size.
            if (size.x <= 1f || size.y <= 1f || cx <= 1f || cy <= 1f) { panel.localScale = Vector3.one; return; }
            // Uniform scale, capped at 1, so panels only shrink and never grow. Continuing the
            // example, a 1000x1100 panel gets min(1, 2.06, 0.855) = 0.855.
            float s = Mathf.Min(1f, cx / size.x, cy / size.y);
            // The second if is nested under this one, so a log line is written only when the scale
            // changes by more than 0.01, and only in the editor or in debug builds.
            if (Mathf.Abs(panel.localScale.x - s) > 0.01f)
            if (Application.isEditor || Debug.isDebugBuild)
            {
                // Caps logging at 40 lines in total through the static counter, so repeated refits
                // do not flood the console.
                if (fitLogs++ < 40)
                    Debug.Log($"[UI] fit {panel.name} {panel.localScale.x:0.00} -> {s:0.00} " +
                              $"(screen {Screen.width}x{Screen.height}, canvas {cs.x:0}x{cs.y:0}, insets {px:0}/{py:0}px, panel {size.x:0}x{size.y:0})");
            }
            // The scale is applied whether or not a log was written, and the z scale is kept at 1.
            panel.localScale = new Vector3(s, s, 1f);
        }

        /// <summary>
        /// Static counter for FitNow's log lines. Nothing in this class resets it, so the cap of 40
        /// covers the whole run.
        /// </summary>
        static int fitLogs;

        /// <summary>
        /// Returns the root canvas size in canvas units and gives the pixel-to-unit scale through
        /// the out parameter. It computes the size directly so it does not depend on the layout
        /// having updated this frame.
        /// </summary>
        public static Vector2 CanvasUnits(Canvas root, out float scaleFactor)
        {
            scaleFactor = 1f;
            // With no canvas, the result assumes the 1920x1080 reference used by CreateCanvas,
            // with a scale of 1.
            if (root == null) return new Vector2(1920f, 1080f);
            float screenW = Mathf.Max(1f, Screen.width), screenH = Mathf.Max(1f, Screen.height);
            var scaler = root.GetComponent<CanvasScaler>();
            // Only the ScaleWithScreenSize and MatchWidthOrHeight combination is recomputed by
            // hand; the reference size check keeps the logarithms finite.
            if (scaler != null && scaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize
                && scaler.screenMatchMode == CanvasScaler.ScreenMatchMode.MatchWidthOrHeight
                && scaler.referenceResolution.x > 1f && scaler.referenceResolution.y > 1f)
            {
                float logWidth = Mathf.Log(screenW / scaler.referenceResolution.x, 2f);
                float logHeight = Mathf.Log(screenH / scaler.referenceResolution.y, 2f);
                // Blends the width and height ratios in log2 space. Example: a 2400x1080 screen
                // against 1920x1080 with match 0.6 gives logW 0.322 and logH 0, lerp 0.129, scale
                // 2^0.129 = 1.093, so the canvas is about 2195x988 units. The 0.0001 floor keeps
                // the division safe.
                scaleFactor = Mathf.Max(0.0001f, Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, scaler.matchWidthOrHeight)));
                return new Vector2(screenW / scaleFactor, screenH / scaleFactor);
            }
            // Other scaler modes trust the canvas's current scale factor and rect. If the rect is
            // not laid out yet (1 unit or less), the size is derived from the screen instead.
            scaleFactor = Mathf.Max(0.0001f, root.scaleFactor);
            var size = ((RectTransform)root.transform).rect.size;
            return size.x > 1f && size.y > 1f ? size : new Vector2(screenW / scaleFactor, screenH / scaleFactor);
        }

        /// <summary>Metni tek satira alir; tasan metin istenirse ellipsis ile kisaltilir. Alt/ust harf
        /// uzantilari kirpilmasin diye dikey hizaya gore kenar boslugu disari acilir.</summary>
        public static TextMeshProUGUI SingleLine(TextMeshProUGUI t, bool ellipsis = true)
        {
            if (t == null) return null;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = ellipsis ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
            // Estimates half a line height from the larger of the current size and the auto-size
            // maximum, plus 2. Example: font size 24 without auto-sizing gives ceil(12) + 2 = 14.
            float halfAsc = Mathf.Ceil(Mathf.Max(t.fontSize, t.enableAutoSizing ? t.fontSizeMax : 0f) * 0.5f) + 2f;
            var m = t.margin;
            var va = t.verticalAlignment;
            // TMP margins are left, top, right, bottom, and negative values extend outward.
            // Top-aligned text opens the bottom by twice halfAsc (28 in the example),
            // bottom-aligned text opens the top, and centred text opens both by halfAsc. Left and
            // right margins are kept.
            if (va == VerticalAlignmentOptions.Top) t.margin = new Vector4(m.x, m.y, m.z, -halfAsc * 2f);
            else if (va == VerticalAlignmentOptions.Bottom) t.margin = new Vector4(m.x, -halfAsc * 2f, m.z, m.w);
            else t.margin = new Vector4(m.x, -halfAsc, m.z, -halfAsc);
            return t;
        }

        /// <summary>Gorunmez yuvarlak dokunma alani; gorsellerin arkasinda kalmasi icin ilk kardes yapilir.</summary>
        public static Image HitArea(Transform parent, float size)
        {
            // Fully transparent, but raycastTarget is set, so it still catches touches; the circle
            // sprite limits the visible footprint if the colour is ever changed.
            var img = Image(parent, "HitArea", ProceduralTextures.CircleSprite(128), new Color(0f, 0f, 0f, 0f));
            img.raycastTarget = true;
            Place(img.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(size, size));
            // Drawn first among siblings so the visible graphics render over it. Because it is a
            // child of the button, touches on it still reach the button.
            img.transform.SetAsFirstSibling();
            return img;
        }

        /// <summary>Hap (pill) seklinde, dilimli arka plan plakasi.</summary>
        public static Image Plate(Transform parent, string name, Color color)
        {
            // Image already picks Sliced when the sprite has borders; this forces Sliced so the
            // pill stretches by its borders at any size.
            var img = Image(parent, name, UITheme.Pill(), color);
            img.type = UnityEngine.UI.Image.Type.Sliced;
            return img;
        }

        /// <summary>Dikey ScrollRect fabrikasi: maskeli viewport, ust kenara bagli icerik ve
        /// otomatik gizlenen ince kaydirma cubugu.</summary>
        public static ScrollRect ScrollList(Transform parent, string name, Vector2 anchor, Vector2 pivot,
            Vector2 pos, Vector2 size, out RectTransform content, string contentName = "Content")
        {
            var go = Rect(parent, name);
            Place(go, anchor, pivot, pos, size);
            // Alpha 0.001 is practically invisible but nonzero, and the raycast target lets drags
            // that start in gaps between rows still move the list.
            var bg = go.gameObject.AddComponent<Image>();       // neredeyse seffaf; surukleme icin raycast yakalar
            bg.sprite = ProceduralTextures.WhiteSprite();
            bg.color = new Color(0, 0, 0, 0.001f);
            bg.raycastTarget = true;
            var viewport = Rect(go, "Viewport");
            // The 14-unit right inset leaves room for the scrollbar column, which is 8 units wide
            // on the right edge.
            Stretch(viewport, 0, 0, 14, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            content = Rect(viewport, contentName);
            // Content hangs from the top edge with a top pivot and starts at zero height. The
            // caller must grow its height before the list can scroll, and rows are placed downward
            // from y = 0.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(0.5f, 1);
            content.anchoredPosition = Vector2.zero; content.sizeDelta = new Vector2(0, 0);
            var sr = go.gameObject.AddComponent<ScrollRect>();
            sr.viewport = viewport; sr.content = content;
            sr.horizontal = false; sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Elastic;
            // Low elasticity makes overscroll snap back quickly. A deceleration rate of 0.12 stops
            // inertia soon after release, and a sensitivity of 40 sets the wheel step.
            sr.elasticity = 0.08f;
            sr.inertia = true; sr.decelerationRate = 0.12f; sr.scrollSensitivity = 40f;
            var bar = Rect(go, "Scrollbar");
            bar.anchorMin = new Vector2(1, 0); bar.anchorMax = new Vector2(1, 1); bar.pivot = new Vector2(1, 0.5f);
            // Anchored to the full right edge and 8 units wide. A height delta of -8 makes the
            // track 4 units shorter at each end.
            bar.sizeDelta = new Vector2(8, -8); bar.anchoredPosition = Vector2.zero;
            var track = bar.gameObject.AddComponent<Image>();
            track.sprite = ProceduralTextures.RoundedRectSprite(4, 0); track.type = UnityEngine.UI.Image.Type.Sliced;
            track.color = new Color(1, 1, 1, 0.06f);
            // The handle sits inside a stretched Sliding child, which the Scrollbar component uses
            // as the area it moves the handle within.
            var sliding = Rect(bar, "Sliding"); Stretch(sliding, 0, 0, 0, 0);
            var handle = Image(sliding, "Handle", ProceduralTextures.RoundedRectSprite(4, 0), new Color(Gold.r, Gold.g, Gold.b, .55f));
            handle.type = UnityEngine.UI.Image.Type.Sliced; Stretch(handle.rectTransform, 0, 0, 0, 0);
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle.rectTransform; scrollbar.targetGraphic = handle;
            // Bottom-to-top matches verticalNormalizedPosition, where 1 is the top of the list and
            // 0 the bottom.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            // AutoHide hides the bar while the content fits inside the viewport.
            sr.verticalScrollbar = scrollbar; sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return sr;
        }

        /// <summary>ScrollRect'in altina panel renginde, baslangicta gizli bir solma gorseli ekler.</summary>
        public static Image ScrollFade(ScrollRect sr, Color panelColor, float height = 46f)
        {
            if (sr == null) return null;
            var fade = Image(sr.transform, "Fade", UITheme.FadeBottom(),
                new Color(panelColor.r, panelColor.g, panelColor.b, 1f));
            fade.type = UnityEngine.UI.Image.Type.Simple;
            // Does not block raycasts, so dragging still works under the fade.
            fade.raycastTarget = false;
            var rt = fade.rectTransform;
            rt.anchorMin = new Vector2(0, 0); rt.anchorMax = new Vector2(1, 0); rt.pivot = new Vector2(0.5f, 0);
            rt.offsetMin = new Vector2(0f, 0f);
            // The -14 right offset matches the viewport's scrollbar inset, so the fade never
            // covers the scrollbar. The height sets how far up it reaches.
            rt.offsetMax = new Vector2(-14f, height);         
            // Starts hidden; UpdateScrollFade decides when to show it.
            fade.gameObject.SetActive(false);
            return fade;
        }

        /// <summary>Icerik viewport'tan tasiyor ve liste en altta degilse solmayi gosterir, aksi halde gizler.</summary>
        public static void UpdateScrollFade(ScrollRect sr, Image fade)
        {
            if (sr == null || fade == null || sr.content == null || sr.viewport == null) return;
            // Shown only when the content is more than 4 units taller than the viewport and the
            // list is not at the bottom. A normalized position of 0.01 or less counts as the
            // bottom. Nothing here runs on its own, so it must be called again after scrolling or
            // content changes.
            bool scrolled = sr.content.rect.height - sr.viewport.rect.height > 4f
                && sr.verticalNormalizedPosition > 0.01f;
            // Toggles only on a change, which avoids redundant SetActive calls when this runs
            // every frame.
            if (fade.gameObject.activeSelf != scrolled) fade.gameObject.SetActive(scrolled);
        }

        public static void SetButtonEnabled(Button b, bool on)
        {
            if (b == null) return;
            b.interactable = on;
            // A CanvasGroup is added once and reused. Its alpha also dims the label, border and
            // every other child, unlike the button's own disabled tint, which affects only the
            // target graphic.
            var cg = b.GetComponent<CanvasGroup>();
            if (cg == null) cg = b.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = on ? 1f : 0.45f;
        }

        public enum ButtonStyle { Normal, Primary, Danger, Success, Ghost }

        public static Button StyledButton(Transform parent, string name, string label,
                                          Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size,
                                          Action onClick, ButtonStyle style, float fontSize = 24f)
        {
            // The Ghost colour's brightest channel is 0.24, below Button's 0.36 floor, so Button
            // lifts it. Normal sits exactly at 0.36 and is kept as is.
            Color bg, fg;
            switch (style)
            {
                case ButtonStyle.Primary: bg = new Color(0.98f, 0.78f, 0.38f, 1f); fg = new Color(0.12f, 0.08f, 0.03f); break;
                case ButtonStyle.Danger: bg = new Color(0.66f, 0.20f, 0.15f, 1f); fg = UITheme.GoldBright; break;
                case ButtonStyle.Success: bg = new Color(0.26f, 0.52f, 0.24f, 1f); fg = new Color(0.95f, 1f, 0.90f); break;
                case ButtonStyle.Ghost: bg = new Color(0.22f, 0.19f, 0.24f, 0.9f); fg = UITheme.Ink; break;
                default: bg = new Color(0.36f, 0.30f, 0.23f, 1f); fg = UITheme.GoldBright; break;
            }
            var btn = Button(parent, name, label, anchor, pivot, pos, size, onClick, bg, fontSize, fg);
            var lbl = btn.GetComponentInChildren<TextMeshProUGUI>();
            // Only Primary buttons get the font's base material on the label; the others keep
            // whatever Text assigned.
            if (lbl != null && style == ButtonStyle.Primary)
                lbl.fontSharedMaterial = BodyFont != null ? BodyFont.material : lbl.fontSharedMaterial;
            return btn;
        }

        /// <summary>Basili tutma olaylari: birakma yalniz basan isaretciden (pointerId) gelirse sayilir;
        /// basma/birakma UITouchRegistry'ye de bildirilir.</summary>
        public static void AddHoldHandlers(GameObject go, Action<PointerEventData> down, Action<PointerEventData> up)
        {
            var trigger = go.GetComponent<EventTrigger>();
            if (trigger == null) trigger = go.AddComponent<EventTrigger>();
            // Captured per call, so each object has its own held pointer id. int.MinValue means
            // nothing is held.
            int held = int.MinValue;
            var entryDown = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
            // A later press from another pointer overwrites the held id, so only the latest
            // pointer's release is counted. The press is reported to UITouchRegistry before the
            // caller's callback runs.
            entryDown.callback.AddListener(d => { var pd = (PointerEventData)d; held = pd.pointerId; UITouchRegistry.Press(pd); down?.Invoke(pd); });
            trigger.triggers.Add(entryDown);
            var entryUp = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
            entryUp.callback.AddListener(d => {
                var pd = (PointerEventData)d;
                // A release from any other pointer is ignored entirely, including by
                // UITouchRegistry, so a second finger lifting does not end the hold.
                if (pd.pointerId != held) return;
                // The id is cleared before the callbacks run, so a repeated release for the same
                // press does nothing.
                held = int.MinValue;
                UITouchRegistry.Release(pd);
                up?.Invoke(pd);
            });
            trigger.triggers.Add(entryUp);
        }

        // ==== Temel kurulus ====
        public static Canvas CreateCanvas(string name, int order)
        {
            // The object is created with its canvas, scaler and raycaster, so the returned canvas
            // is ready to receive input once an EventSystem exists.
            var go = new GameObject(name, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Reference 1920x1080 with a match of 0.6 leans slightly toward height. CanvasUnits
            // repeats this same formula when it measures the canvas.
            scaler.matchWidthOrHeight = 0.6f;
            return canvas;
        }

        public static void EnsureEventSystem()
        {
            // Creates nothing when an EventSystem is already current, so repeated calls are
            // harmless. The Input System UI module is used instead of the legacy input module.
            if (EventSystem.current != null) return;
            var go = new GameObject("EventSystem", typeof(EventSystem));
            go.AddComponent<InputSystemUIInputModule>();
        }

        public static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the new local layout values instead of converting the
            // world position under the new parent.
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Both anchors are set to the same point, so sizeDelta is the rect's actual size and pos
        /// is measured from that anchor point to the pivot.
        /// </summary>
        public static RectTransform Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        public static RectTransform Stretch(RectTransform rt, float left = 0, float top = 0, float right = 0, float bottom = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Offsets are insets from each parent edge, and negative values grow past the parent.
            // Frame uses -6 and the round button's ring uses -4 to draw outside.
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }

        public static Image Image(Transform parent, string name, Sprite sprite, Color color)
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            // Raycasts are off by default, so decorations never block input; interactive builders
            // turn them back on.
            img.raycastTarget = false;
            // Sprites that have borders become Sliced automatically, and callers then override the
            // type where they need Simple, Tiled or Filled.
            if (sprite != null && sprite.border.sqrMagnitude > 0f) img.type = UnityEngine.UI.Image.Type.Sliced;
            return img;
        }

        // ==== Tas panel ====

        /// <summary>Gradyan dolgulu panel; uzerine hafif grenli doku dosenir.</summary>
        public static Image Panel(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, Color? color = null, int radius = 14)
        {
            var img = Image(parent, name, UITheme.GradientFill(), color ?? PanelColor);
            img.type = UnityEngine.UI.Image.Type.Simple;
            Place(img.rectTransform, anchor, pivot, pos, size);
            // The panel blocks raycasts so touches do not pass through to the world or to UI
            // behind it.
            img.raycastTarget = true;
            var grain = Image(img.transform, "Grain",
                UITheme.NoiseTile(), new Color(1f, 1f, 1f, 0.07f));
            grain.type = UnityEngine.UI.Image.Type.Tiled;
            // The grain is tiled at low alpha and inset 2 units so it stays off the panel's outer
            // edge.
            Stretch(grain.rectTransform, 2f, 2f, 2f, 2f);
            return img;
        }

        public static Image SubPanel(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, Color? color = null)
        {
            var img = Image(parent, name, UITheme.GradientFill(),
                color ?? new Color(0.04f, 0.03f, 0.05f, 0.75f));
            img.type = UnityEngine.UI.Image.Type.Simple;
            Place(img.rectTransform, anchor, pivot, pos, size);
            var frame = Image(img.transform, "Frame", UITheme.ThinFrame(), Color.white);
            // The frame draws only its border, so the gradient fill underneath stays visible.
            frame.fillCenter = false;
            Stretch(frame.rectTransform, 0, 0, 0, 0);
            return img;
        }

        /// <summary>Panel basligi: ust bant, altin ayirici, baslik metni ve istege bagli kapat tusu.</summary>
        public static TextMeshProUGUI Header(Transform panel, string title,
                                             Action onClose)
        {
            var band = Image(panel, "HeaderBand", UITheme.HeaderBand(),
                new Color(0.9f, 0.7f, 0.35f, 0.20f));

            var band2 = band.rectTransform;
            band2.anchorMin = new Vector2(0, 1); band2.anchorMax = new Vector2(1, 1); band2.pivot = new Vector2(0.5f, 1);
            // The band hangs 14 units below the panel top and is 48 tall. A width delta of -120
            // leaves 60 units free on each side.
            band2.anchoredPosition = new Vector2(0, -14); band2.sizeDelta = new Vector2(-120, 48);

            // Bandin altindaki altin ayirici cizgi.
            var divider = Image(panel, "HeaderDivider", UITheme.Divider(), Gold);
            var divider2 = divider.rectTransform;
            divider2.anchorMin = new Vector2(0, 1); divider2.anchorMax = new Vector2(1, 1); divider2.pivot = new Vector2(0.5f, 1);
            // At 64 units down, the divider begins just under the band, which ends at 14 + 48 =
            // 62.
            divider2.anchoredPosition = new Vector2(0, -64); divider2.sizeDelta = new Vector2(-60, 14);

            var titleTxt = Text(panel, "Title", title, 36, new Color(1f, 0.92f, 0.66f),
                TextAlignmentOptions.Center, title: true, outline: true);
            titleTxt.characterSpacing = 7f;
            titleTxt.fontStyle = FontStyles.Bold;

            var title2 = titleTxt.rectTransform;
            title2.anchorMin = new Vector2(0.5f, 1); title2.anchorMax = new Vector2(0.5f, 1); title2.pivot = new Vector2(0.5f, 1);
            title2.anchoredPosition = new Vector2(0, -16);
            // The title has a fixed width of 900 units centred on the panel, so on a narrower
            // panel it can extend past the panel edges.
            title2.sizeDelta = new Vector2(900, 46);

            if (onClose != null)
            {
                // Sag ust kosede yuvarlak kapat tusu.
                var close = RoundButton(panel, "Close", "", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-14, -10), 60, onClose, new Color(0.50f, 0.14f, 0.11f, 1f), 24);
                var icon = Image(close.transform, "X", UIIcons.Get("close"), UITheme.GoldBright);
                Stretch(icon.rectTransform, 16, 16, 16, 16);
                // The 100-unit hit area around the 60-unit button makes the close button easier to
                // tap.
                HitArea(close.transform, 100);   // tustan daha genis dokunma alani
            }
            return titleTxt;
        }

        /// <summary>Susleme cerceve; altin tonlari sprite'in kendi rengiyle (beyaz), digerleri beyaza yaklastirilarak cizilir.</summary>
        public static Image Frame(Transform parent, string name, Color color, float thickness = 3f)
        {
            // Exact colour equality: only Gold and GoldDark themselves keep the sprite's own
            // colours. Any other colour is pulled a quarter of the way toward white, so red
            // (1,0,0) becomes (1,0.25,0.25).
            if (color == GoldDark || color == Gold)
                color = Color.white;
            else
                color = Color.Lerp(Color.white, color, 0.75f);

            var f = Image(parent, name, UITheme.OrnateFrame(), color);
            f.type = UnityEngine.UI.Image.Type.Sliced; f.fillCenter = false;

            // Extends 6 units outside the parent on every side, so the ornament surrounds the
            // content instead of covering it.
            Stretch(f.rectTransform, -6f, -6f, -6f, -6f);
            return f;
        }

        /// <summary>Bant uzerinde ortalanmis bolum basligi.</summary>
        public static TextMeshProUGUI SectionTitle(Transform parent, string name, string title,
                                                   Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size,
                                                   float fontSize = 22f)
        {
            var band = Image(parent, name + "Band", UITheme.HeaderBand(),
                new Color(0.9f, 0.7f, 0.35f, 0.22f));

            Place(band.rectTransform, anchor, pivot, pos, size);

            // The text is parented to the band and stretched over it, so the band's anchor,
            // position and size place both.
            var txt = Text(band.transform, "Text", title, fontSize, new Color(1f, 0.92f, 0.66f),
                TextAlignmentOptions.Center, title: true, outline: false);
            txt.characterSpacing = 5f;
            txt.fontStyle = FontStyles.Bold;
            Stretch(txt.rectTransform, 0, 0, 0, 0);
            return txt;
        }

        public static Image DividerLine(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 pos, float width, Color? color = null)
        {
            var line = Image(parent, name, UITheme.Divider(), color ?? GoldDark);
            // The height is fixed at 12 units; only the width comes from the caller.
            Place(line.rectTransform, anchor, pivot, pos, new Vector2(width, 12f));
            return line;
        }

        public static TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.Center, bool title = false, bool outline = false, bool bold = false)
        {
            var go = Rect(parent, name).gameObject;
            var t = go.AddComponent<TextMeshProUGUI>();
            // Title text uses the heading font and the Turkish capitals preprocessor. Only the
            // initial string goes through UIText.Sanitize; text assigned later skips Sanitize but
            // still passes through the preprocessor.
            t.font = title ? HeadFont : BodyFont;
            t.textPreprocessor = title ? TurkishCapsPreprocessor.Instance : GlyphSafePreprocessor.Instance;
            t.text = UIText.Sanitize(text);
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            if (bold) t.fontStyle = FontStyles.Bold;
            t.raycastTarget = false;
            t.overflowMode = TextOverflowModes.Overflow;
            if (outline)
            {
                // Kucuk metinde daha ince dis cizgi.
                bool small = size < 30f;
                var mat = title
                    ? (small
                        ? OutlineMaterial(t.font, ref thinTitleOutlineMaterial, 0.12f, new Color(0f, 0f, 0f, 0.9f), 0.16f)
                        : OutlineMaterial(t.font, ref titleOutlineMaterial, 0.2f, new Color(0f, 0f, 0f, 0.92f), 0.14f))
                    : (small
                        ? OutlineMaterial(t.font, ref thinOutlineMaterial, 0.1f, new Color(0f, 0f, 0f, 0.85f))
                        : OutlineMaterial(t.font, ref outlineMaterial, 0.2f, new Color(0f, 0f, 0f, 0.9f)));
                // When no material could be made, the font's default material stays in place.
                if (mat != null) t.fontSharedMaterial = mat;
            }
            else if (title)
            {
                // Titles without an outline still get a light outline and shadow material, so
                // every title keeps a shadow.
                var shadow = OutlineMaterial(t.font, ref titleShadowMaterial, 0.08f, new Color(0f, 0f, 0f, 0.75f), 0.12f);
                if (shadow != null) t.fontSharedMaterial = shadow;
            }
            return t;
        }

        // ==== Tuslar ====
        public static Button Button(Transform parent, string name, string label,
                                    Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size,
                                    Action onClick, Color? bg = null, float fontSize = 26f, Color? textColor = null)
        {
            // Cok koyu arka plan renkleri okunur bir parlakliga cekilir.
            var iB = bg ?? PanelLight;
            // Colours whose brightest channel is under 0.36 are lifted. Near-black (under 0.05)
            // becomes a fixed brown. Otherwise each channel is scaled by 0.36 / max, weighted by
            // 0.85, and given a small offset, keeping alpha. Example: (0.2,0.1,0.05) scales by 1.8
            // and becomes about (0.356,0.193,0.107).
            float iM = Mathf.Max(iB.r, Mathf.Max(iB.g, iB.b));
            if (iM < 0.36f)
            {
                if (iM < 0.05f) iB = new Color(0.30f, 0.26f, 0.22f, iB.a);
                else { float lift = 0.36f / iM; iB = new Color(Mathf.Min(1f, iB.r * lift * 0.85f + 0.05f), Mathf.Min(1f, iB.g * lift * 0.85f + 0.04f), Mathf.Min(1f, iB.b * lift * 0.85f + 0.03f), iB.a); }
            }
            var img = Image(parent, name, UITheme.ButtonSprite(), iB);
            img.type = UnityEngine.UI.Image.Type.Sliced;
            img.raycastTarget = true;
            Place(img.rectTransform, anchor, pivot, pos, size);
            var btn = img.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            var cols = btn.colors;
            // Tint values multiply the image colour, so 1.2 brightens on hover, 0.7 darkens on
            // press, and the disabled value also lowers alpha.
            cols.highlightedColor = new Color(1.2f, 1.2f, 1.2f);
            cols.pressedColor = new Color(0.7f, 0.7f, 0.7f);
            cols.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.8f);
            cols.fadeDuration = 0.05f;
            btn.colors = cols;
            // The click sound is registered first, so it plays before the caller's action for
            // every click.
            btn.onClick.AddListener(() => SoundManager.Play("ui_click", 0.5f, 0.02f));
            if (onClick != null) btn.onClick.AddListener(() => onClick());

            // Ince altin kenar.
            var border = Image(img.transform, "Border", UITheme.ThinFrame(),
                new Color(1f, 0.85f, 0.55f, 0.9f));
            border.type = UnityEngine.UI.Image.Type.Sliced; border.fillCenter = false; border.raycastTarget = false;
            Stretch(border.rectTransform, 1, 1, 1, 1);

            var lbl = Text(img.transform, "Label", label, fontSize, textColor ?? UITheme.GoldBright,
                TextAlignmentOptions.Center, title: false, outline: false);
            lbl.fontStyle = FontStyles.Bold;
            lbl.characterSpacing = 1f;
            lbl.enableAutoSizing = true;
            lbl.fontSizeMax = fontSize;
            // Auto-sizing runs between the requested size and its 60 percent, with a floor of 12.
            // For example, 26 allows 15.6 to 26, and 18 allows 12 to 18.
            lbl.fontSizeMin = Mathf.Max(12f, fontSize * 0.6f);
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            // The label is inset 8 units horizontally and 2 vertically, so auto-sized text stays
            // inside the border.
            Stretch(lbl.rectTransform, 8, 2, 8, 2);
            return btn;
        }

        public static Button RoundButton(Transform parent, string name, string label,
                                         Vector2 anchor, Vector2 pivot, Vector2 pos, float size,
                                         Action onClick, Color? bg = null, float fontSize = 24f)
        {
            var img = Image(parent, name, ProceduralTextures.CircleSprite(128), bg ?? PanelLight);
            img.raycastTarget = true;
            Place(img.rectTransform, anchor, pivot, pos, new Vector2(size, size));
            // Disa tasan altin halka.
            Stretch(Image(img.transform, "Ring", UITheme.NodeRing(),
                Gold).rectTransform, -4, -4, -4, -4);
            var btn = img.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            var cols = btn.colors;
            cols.highlightedColor = new Color(1.2f, 1.2f, 1.2f);
            cols.pressedColor = new Color(0.7f, 0.7f, 0.7f);
            cols.fadeDuration = 0.05f;
            btn.colors = cols;
            btn.onClick.AddListener(() => SoundManager.Play("ui_click", 0.5f, 0.02f));
            if (onClick != null) btn.onClick.AddListener(() => onClick());
            var lbl = Text(img.transform, "Label", label, fontSize, UITheme.GoldBright,
                TextAlignmentOptions.Center, title: true, outline: false);
            Stretch(lbl.rectTransform, 0, 0, 0, 0);
            return btn;
        }

        /// <summary>Soldan dolan cubuk (HP/MP vb.); dolum gorseli out parametresiyle doner.</summary>
        public static Image Bar(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 pos,
                                Vector2 size, Color fillColor, out Image fill)
        {
            var bg = Image(parent, name, UITheme.SlotInset(), new Color(0.5f, 0.45f, 0.5f, 0.9f));
            bg.type = UnityEngine.UI.Image.Type.Sliced;
            Place(bg.rectTransform, anchor, pivot, pos, size);
            // Inset 3 units inside the background. Set fillAmount between 0 and 1 to show that
            // fraction from the left; it starts full.
            fill = Image(bg.transform, "Fill", ProceduralTextures.RoundedRectSprite(4, 0), fillColor);
            Stretch(fill.rectTransform, 3f, 3f, 3f, 3f);
            fill.type = UnityEngine.UI.Image.Type.Filled;
            fill.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            fill.fillOrigin = (int)UnityEngine.UI.Image.OriginHorizontal.Left;
            fill.fillAmount = 1f;
            // The gloss is created after the fill, so it draws over it at the same inset and stays
            // put as the fill shrinks.
            var gloss = Image(bg.transform, "Gloss", UITheme.GradientFill(), new Color(1f, 1f, 1f, 0.12f));
            gloss.type = UnityEngine.UI.Image.Type.Simple;
            Stretch(gloss.rectTransform, 3f, 3f, 3f, 3f);
            return bg;
        }

        public static Image Slot(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 pos,
                                 float size, out Image frame)
        {
            var slot = Image(parent, name, UITheme.SlotInset(), Color.white);
            slot.type = UnityEngine.UI.Image.Type.Sliced;
            Place(slot.rectTransform, anchor, pivot, pos, new Vector2(size, size));
            // The frame is returned through the out parameter so callers can recolour it, for
            // example to mark a selected slot.
            frame = Image(slot.transform, "Frame", UITheme.SlotFrame(),
                new Color(0.38f, 0.32f, 0.26f, 1f));
            frame.type = UnityEngine.UI.Image.Type.Sliced; frame.fillCenter = false;
            Stretch(frame.rectTransform, 0, 0, 0, 0);
            return slot;
        }

        // ==== Olaylar (hold-to-move) ====

        public static void AddPointerHandlers(GameObject go, Action<PointerEventData> down, Action<PointerEventData> up)
        {
            // Defaults to releaseOnExit true, so sliding a finger off the object ends the hold.
            AddPointerHandlers(go, down, up, true);
        }

        /// <summary>Basma/birakma olaylarini baglar; releaseOnExit ise isaretci nesneden cikinca da birakma cagrilir.</summary>
        public static void AddPointerHandlers(GameObject go, Action<PointerEventData> down, Action<PointerEventData> up,
                                              bool releaseOnExit)
        {
            var trigger = go.GetComponent<EventTrigger>();
            if (trigger == null) trigger = go.AddComponent<EventTrigger>();
            if (down != null)
            {
                var ed = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                // Every call adds new entries to the trigger, so calling this twice on one object
                // runs the callbacks twice.
                ed.callback.AddListener(d => down((PointerEventData)d)); trigger.triggers.Add(ed);
            }
            if (up != null)
            {
                var eu = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
                eu.callback.AddListener(d => up((PointerEventData)d)); trigger.triggers.Add(eu);
                if (releaseOnExit)
                {
                    // With exit and release both wired to up, one press can call up twice, once on
                    // exit and again on release, so up must tolerate repeated calls. Unlike
                    // AddHoldHandlers, no pointer id is checked.
                    var ex = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
                    ex.callback.AddListener(d => up((PointerEventData)d)); trigger.triggers.Add(ex);
                }
            }
        }

        /// <summary>
        /// Only RGB goes into the string and alpha is dropped; pure red gives "#FF0000", which fits
        /// a TMP rich-text color tag.
        /// </summary>
        public static string Hex(Color c) => $"#{ColorUtility.ToHtmlStringRGB(c)}";
    }
}
