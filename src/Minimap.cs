/*
 * Draws a round minimap in the top-right corner of the screen: the zone's map texture, centred on
 * the player and turned with the camera, plus pooled markers for nearby enemies, quest givers,
 * town services, shrines, unopened chests, portals and quest targets. The constructor builds the
 * whole UI tree once. The owner must then call Update every frame, because the class is not a
 * component. Each frame, Update recomputes the map window and rotation and hands out marker slots
 * in order through Dot, DotIcon, TownIcon and QuestMark. Each pool grows on demand, and any slot
 * not used this frame is hidden. A timer limits how often the place name is looked up, and a
 * second timer limits quest-target scans.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    public class Minimap
    {
        /// <summary>
        /// Objects placed under rotator turn with the map. Objects under overlayRoot or root do not
        /// turn, so anything placed there must be rotated by hand in Update.
        /// </summary>
        readonly RectTransform root, rotator, dotsRoot, overlayRoot;
        readonly RectTransform northRt, southRt, eastRt, westRt; 
        readonly RawImage map;
        readonly Image playerArrow;
        readonly Image playerGlow;     
        readonly TextMeshProUGUI zoneTitleText;
        readonly TextMeshProUGUI zoneSubText;
        readonly TextMeshProUGUI coordText;
        readonly RectTransform headerPlate;
        /// <summary>
        /// Half the widget size in pixels. Update uses it to scale world distances to pixels and to
        /// clamp rim markers.
        /// </summary>
        readonly float radius;
        /// <summary>
        /// Next unscaled-time moments at which the quest scan and the place-name lookup may run
        /// again.
        /// </summary>
        float nextQuestScan, nextPlaceCheck;
        /// <summary>
        /// Texture last assigned to the map. A different reference from ZoneInfo is treated as a
        /// zone change.
        /// </summary>
        Texture shownTex;
        /// <summary>
        /// Nearby place name last shown. It is reset to null on a zone change so the next lookup
        /// always refreshes the subtitle, even when the result is empty.
        /// </summary>
        string placeName;
        System.Action tapAction;
        /// <summary>
        /// Shared pool for enemy, talker, shrine, chest and portal markers. One slot may hold a
        /// plain circle one frame and an icon the next.
        /// </summary>
        readonly System.Collections.Generic.List<Image> dots = new System.Collections.Generic.List<Image>();
        readonly System.Collections.Generic.List<Image> questMarks = new System.Collections.Generic.List<Image>();
        /// <summary>
        /// Parallel lists: townGlyphs[i] is always the glyph child of townIcons[i], because both
        /// are added together.
        /// </summary>
        readonly System.Collections.Generic.List<Image> townIcons = new System.Collections.Generic.List<Image>();
        readonly System.Collections.Generic.List<Image> townGlyphs = new System.Collections.Generic.List<Image>();
        /// <summary>
        /// Instance IDs of rare monsters already announced. The set is never cleared, so each
        /// instance is announced at most once.
        /// </summary>
        readonly System.Collections.Generic.HashSet<int> announcedRares = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Diameter of the visible area in world units. It sets both the map zoom and the marker
        /// scale.
        /// </summary>
        float viewWorld = 80f; 
        int currentZoomLevel = 1;
        readonly System.Collections.Generic.List<QTarget> qTargets = new System.Collections.Generic.List<QTarget>();

        public bool HasTexture => map.texture != null;
        public RectTransform Root => root;

        public Minimap(RectTransform parent, Vector2 anchoredPos, float size)
        {
            radius = size * 0.5f;

            root = UIFactory.Rect(parent, "Minimap");
            // Anchored to the parent's top-right corner at the given offset.
            UIFactory.Place(root, new Vector2(1, 1), new Vector2(1, 1), anchoredPos, new Vector2(size, size));
            UIFactory.NestedCanvas(root.gameObject, true); 

            var glow = UIFactory.Image(root, "Shadow", ProceduralTextures.GlowSprite(), new Color(0, 0, 0, 0.75f));
            UIFactory.Stretch(glow.rectTransform, -24f, -24f, -24f, -24f);

            var ring = UIFactory.Image(root, "OuterBezel", UITheme.CompassBezel(), Color.white);
            UIFactory.Stretch(ring.rectTransform, -14f, -14f, -14f, -14f);

            var dialBg = UIFactory.Image(root, "RunicDial", ProceduralTextures.RingSprite(0.85f, 0.98f), new Color(0.08f, 0.07f, 0.1f, 0.98f));
            UIFactory.Stretch(dialBg.rectTransform, -2f, -2f, -2f, -2f);

            // The circle sprite clips every child of the mask to a disc. Because showMaskGraphic
            // is off, the white fill itself is not drawn.
            var mask = UIFactory.Image(root, "Mask", ProceduralTextures.CircleSprite(256), Color.white);
            mask.raycastTarget = false;
            UIFactory.Stretch(mask.rectTransform, 0, 0, 0, 0);
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            var mapBg = UIFactory.Image(mask.transform, "Bg", ProceduralTextures.WhiteSprite(), new Color(0.04f, 0.035f, 0.05f, 0.95f));
            UIFactory.Stretch(mapBg.rectTransform, 0, 0, 0, 0);

            rotator = UIFactory.Rect(mask.transform, "Rotator");
            // Same size as the mask and centred, so rotating it about Z spins the map around the
            // player.
            UIFactory.Place(rotator, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));

            map = new GameObject("Map", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            map.transform.SetParent(rotator, false);
            map.raycastTarget = false;
            map.color = Color.white;
            UIFactory.Stretch(map.rectTransform, 0, 0, 0, 0);

            // Markers live under the rotator, so positions given in unrotated world-aligned
            // offsets end up turned with the map.
            dotsRoot = UIFactory.Rect(rotator, "Dots");
            UIFactory.Stretch(dotsRoot, 0, 0, 0, 0);

            // Quest marks go here instead, outside the rotator. That keeps their clamping to the
            // rim exact, but Update must rotate their positions itself.
            overlayRoot = UIFactory.Rect(mask.transform, "Overlay");
            UIFactory.Stretch(overlayRoot, 0, 0, 0, 0);

            var vignette = UIFactory.Image(mask.transform, "InnerVignette", UITheme.Vignette(), new Color(0, 0, 0, 0.30f));
            vignette.raycastTarget = false;
            UIFactory.Stretch(vignette.rectTransform, 0, 0, 0, 0);

            var innerRing = UIFactory.Image(root, "InnerRing", ProceduralTextures.RingSprite(0.96f, 1.00f), UITheme.GoldBright);
            innerRing.raycastTarget = false;
            UIFactory.Stretch(innerRing.rectTransform, 0, 0, 0, 0);

            // Sits on root outside the mask and rotator, so the player marker stays centred and
            // upright while the map turns beneath it.
            var plHolder = UIFactory.Rect(root, "PlayerHolder");
            UIFactory.Place(plHolder, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(36, 36));

            playerGlow = UIFactory.Image(plHolder, "Glow", ProceduralTextures.GlowSprite(), new Color(1.0f, 0.85f, 0.35f, 0.35f));
            UIFactory.Stretch(playerGlow.rectTransform, -6f, -6f, -6f, -6f);

            playerArrow = UIFactory.Image(plHolder, "PlayerArrow", UIIcons.Get("pointer"), UITheme.GoldBright);
            UIFactory.Place(playerArrow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(26, 26));

            var js = UIFactory.Image(plHolder, "CenterJewel", ProceduralTextures.CircleSprite(128), Color.white);
            UIFactory.Place(js.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(6, 6));

            // Only north is moved in Update. The other three badges are built but hidden straight
            // away.
            northRt = CreateCardinalBadge(root, "North", "N", UITheme.GoldBright, new Color(0.14f, 0.10f, 0.05f, 0.95f), 22f, true);
            southRt = CreateCardinalBadge(root, "South", "S", UITheme.InkDim, new Color(0.08f, 0.07f, 0.1f, 0.95f), 18f, false);
            eastRt  = CreateCardinalBadge(root, "East", "E", UITheme.InkDim, new Color(0.08f, 0.07f, 0.1f, 0.95f), 18f, false);
            westRt  = CreateCardinalBadge(root, "West", "W", UITheme.InkDim, new Color(0.08f, 0.07f, 0.1f, 0.95f), 18f, false);
            
            southRt.gameObject.SetActive(false);
            eastRt.gameObject.SetActive(false);
            westRt.gameObject.SetActive(false);

            var plate = UIFactory.Image(root, "ZonePlate", UITheme.Pill(), new Color(0.05f, 0.04f, 0.07f, 0.9f));
            plate.type = Image.Type.Sliced;
            plate.raycastTarget = false;
            headerPlate = plate.rectTransform;
            UIFactory.Place(headerPlate, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0, -8f), new Vector2(size * 1.04f, 34f));
            
            var plateFrame = UIFactory.Image(headerPlate, "PlateFrame", UITheme.ThinFrame(), new Color(UITheme.Gold.r, UITheme.Gold.g, UITheme.Gold.b, 0.7f));
            plateFrame.type = Image.Type.Sliced;
            plateFrame.fillCenter = false;
            plateFrame.raycastTarget = false;
            UIFactory.Stretch(plateFrame.rectTransform, 0, 0, 0, 0);

            zoneTitleText = UIFactory.Text(headerPlate, "ZoneTitle", "BÖLGE ADI", 17f, UITheme.GoldBright, TextAlignmentOptions.Center, true);
            UIFactory.Stretch(zoneTitleText.rectTransform, 10f, 2f, 10f, 2f); 
            UIFactory.SingleLine(zoneTitleText, true);
            // Long zone names shrink between 17 and 12 points instead of overflowing the plate.
            zoneTitleText.enableAutoSizing = true;
            zoneTitleText.fontSizeMax = 17f;
            zoneTitleText.fontSizeMin = 12f;

            zoneSubText = UIFactory.Text(root, "ZoneSub", "", 15f, new Color(0.88f, 0.82f, 0.7f), TextAlignmentOptions.Center);
            UIFactory.Place(zoneSubText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0, -44f), new Vector2(size * 1.1f, 24f));
            UIFactory.SingleLine(zoneSubText, true);
            // Hidden until Update finds a named place near the player.
            zoneSubText.gameObject.SetActive(false); 

            coordText = null;

            BuildOnFrameControls(size);

            // A fully transparent circle 8 px larger than the map on each side. It is created
            // last, so it sits on top and catches clicks anywhere on the minimap.
            var tap = UIFactory.Image(root, "TapArea", ProceduralTextures.CircleSprite(128), new Color(0, 0, 0, 0));
            tap.raycastTarget = true;
            UIFactory.Stretch(tap.rectTransform, -8, -8, -8, -8);
            var btn = tap.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() =>
            {
                SoundManager.Play("ui_open", 0.45f, 0.08f);
                // tapAction stays null until SetTapAction is called. In that case a tap only plays
                // the sound.
                tapAction?.Invoke();
            });
        }

        /// <summary>
        /// Builds a round badge with a rim and a centred letter. The north badge gets a brighter
        /// rim and larger text. The returned rect lets Update move the badge around the edge.
        /// </summary>
        RectTransform CreateCardinalBadge(RectTransform parent, string name, string letter, Color textColor, Color bgColor, float size, bool isNorth)
        {
            var b = UIFactory.Image(parent, name, ProceduralTextures.CircleSprite(128), bgColor);
            b.raycastTarget = false;
            var rt = b.rectTransform;
            UIFactory.Place(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));

            var rim = UIFactory.Image(b.transform, "Rim", ProceduralTextures.RingSprite(0.8f, 0.98f), isNorth ? UITheme.GoldBright : UITheme.GoldDim);
            rim.raycastTarget = false;
            UIFactory.Stretch(rim.rectTransform, 0, 0, 0, 0);

            var t = UIFactory.Text(b.transform, "Text", letter, isNorth ? 16 : 13, textColor, TextAlignmentOptions.Center);
            t.fontStyle = FontStyles.Bold;
            UIFactory.Stretch(t.rectTransform, 0, 0, 0, 0);
            return rt;
        }

        void BuildOnFrameControls(float mapSize)
        {
        }

        /// <summary>
        /// Steps the zoom level, clamped to 0..2, and maps it to a view diameter. For example,
        /// level 1 plus dir +1 gives level 2, so viewWorld becomes 120 and the map shows more
        /// ground with smaller spacing between markers.
        /// </summary>
        private void AdjustZoom(int dir)
        {
            currentZoomLevel = Mathf.Clamp(currentZoomLevel + dir, 0, 2);
            switch (currentZoomLevel)
            {
                case 0: viewWorld = 56f; break;
                case 1: viewWorld = 80f; break;
                case 2: viewWorld = 120f; break;
            }
            SoundManager.Play("click", 0.4f, 0.08f);
        }

        public void SetTapAction(System.Action action){ tapAction = action; }

        /// <summary>Kamera kuzeye baktığında 0, doğuya bakıyorsa 90 — pusulanın ofseti.</summary>
        public static float CameraYaw()
        {
            // Uses the main camera's Y angle when there is one. Otherwise it uses the iso camera's
            // yaw, and 45 degrees when neither exists.
            var cam = Camera.main;
            if (cam != null) return cam.transform.eulerAngles.y;
            return IsoCamera.Instance != null ? IsoCamera.Instance.yaw : 45f;
        }

        /// <summary>
        /// Rotates v counter-clockwise by deg degrees, the same direction as a UI Z rotation. This
        /// keeps overlay positions in step with the rotator. For example, rotating (0,1) by 90
        /// gives (-1,0).
        /// </summary>
        static Vector2 Rot(Vector2 v, float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>
        /// Order matters: the zone check comes first so the title and texture are current, and each
        /// marker pass advances the shared counter n before the leftover slots are hidden.
        /// </summary>
        public void Update()
        {
            var pc = PlayerController.Instance;
            var zi = ZoneInfo.Instance;
            if (pc == null) return;

            // Compares the texture by reference. A new zone resets the title, clears the
            // remembered place and hides the subtitle.
            if (zi != null && shownTex != zi.mapTexture)
            {
                shownTex = zi.mapTexture;
                map.texture = zi.mapTexture;
                placeName = null;
                zoneTitleText.text = UIText.Upper(UIText.Sanitize(zi.displayName));
                zoneSubText.gameObject.SetActive(false);
            }

            Vector3 pp = pc.transform.position;

            if (zi != null && Time.unscaledTime >= nextPlaceCheck)
            {
                // The lookup runs at most four times a second. It takes the nearest point of
                // interest within 8 units, but gates never count as a place name.
                nextPlaceCheck = Time.unscaledTime + 0.25f;
                string place = ZoneInfo.TryGetPoiAt(pp, 8f, out var poi) && poi.kind != ZonePoiKind.Gate ? poi.name : "";
                // The text is only rewritten when the place changes. An empty result hides the
                // subtitle.
                if (place != placeName)
                {
                    placeName = place;
                    zoneTitleText.text = zi != null ? UIText.Upper(UIText.Sanitize(zi.displayName)) : "GÖLGE DİYARI";
                    zoneSubText.text = UIText.Sanitize(place);
                    zoneSubText.gameObject.SetActive(!string.IsNullOrEmpty(place));
                }
            }

            if (coordText != null) 
                coordText.text = $"{Mathf.RoundToInt(pp.x)}, {Mathf.RoundToInt(pp.z)}";

            // Falls back to 180 units when the zone gives no usable size. The map texture is taken
            // to span world×world with the world origin at its centre.
            float world = (zi != null && zi.mapWorldSize > 1f) ? zi.mapWorldSize : 180f;
            float half = world * 0.5f;
            
            float frac = viewWorld / world;
            // Picks a square UV window of viewWorld/world centred on the player. Example: world
            // 180, viewWorld 80 and a player at the origin give frac 0.444 and an origin of 0.5 -
            // 0.222 = 0.278, so the window runs from 0.278 to 0.722.
            map.uvRect = new Rect((pp.x + half) / world - frac * 0.5f, (pp.z + half) / world - frac * 0.5f, frac, frac);

            float yaw = CameraYaw();
            rotator.localRotation = Quaternion.Euler(0, 0, yaw);
            // The arrow shows the player's facing relative to the camera. When the player faces
            // the same way as the camera, the arrow points straight up.
            playerArrow.rectTransform.localRotation = Quaternion.Euler(0, 0, yaw - pc.transform.eulerAngles.y);

            float badgeRadius = radius + 1f;
            // Keeps north on the rim just outside the map. With yaw 90, north sits at the left
            // edge.
            northRt.anchoredPosition = Rot(new Vector2(0, 1), yaw) * badgeRadius;

            int n = 0;
            int t = 0;
            // Pixels per world unit. Example: size 200 gives radius 100, and with viewWorld 80 one
            // unit becomes 2.5 px, so an enemy 32 units east lands 80 px right.
            float dotScale = (radius * 2f) / viewWorld;
            // Squared view radius in world units, compared with the squared XZ distance. The
            // numbers above give 40 units, or 1600 squared, which is exactly the edge of the disc.
            float viewR2 = viewWorld * viewWorld * 0.25f; 

            // 1. Düşmanlar
            var all = EnemyController.All;
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                if (e == null || e.IsDead) continue;
                Vector3 d = e.transform.position - pp;
                if (d.x * d.x + d.z * d.z > viewR2) continue;
                bool boss = e.def != null && e.def.isBoss;
                bool elite = e.IsElite;
                
                // Rare Boss
                if (e.def != null && e.def.id != null && e.def.id.StartsWith("rare_"))
                {
                    // PingPong makes the star's size swing between 18 and 22 px. It runs on
                    // unscaled time, so the pulse keeps going when the game is paused.
                    float yPulse = Mathf.PingPong(Time.unscaledTime * 5f, 4f);
                    DotIcon(n++, new Vector2(d.x, d.z) * dotScale, "star", new Color(1, 0.82f, 0.25f), 18f + yPulse);

                    // HashSet.Add returns false for an ID already present, so the notice fires
                    // only the first time the monster comes into view.
                    if (announcedRares.Add(e.GetInstanceID()))
                    {
                        if (HUD.Instance != null)
                        {
                            HUD.Instance.Notify("Efsanevi canavar yakında: " + e.def.displayName + "!", new Color(1f, 0.82f, 0.3f));
                            SoundManager.Play("quest", 0.6f, 0.08f);
                        }
                    }
                }
                else if (boss)
                {
                    float bspU = Mathf.PingPong(Time.unscaledTime * 7f, 5f);
                    DotIcon(n++, new Vector2(d.x, d.z) * dotScale, "skull", new Color(1f, 0.35f, 0.08f), 20f + bspU);
                }
                else if (elite)
                {
                    Dot(n++, new Vector2(d.x, d.z) * dotScale, new Color(0.85f, 0.40f, 1f), 13f);
                }
                else
                {
                    Dot(n++, new Vector2(d.x, d.z) * dotScale, new Color(1f, 0.22f, 0.22f), 9.5f);
                }
            }

            // 2. Dostlar
            var talkers = NpcInteractable.All;
            for (int i = 0; i < talkers.Count; i++)
            {
                var tk = talkers[i];
                // Only quest-carrying NPCs get a talk marker here. NPCs that also provide a
                // service are skipped because the town pass gives them their own icon.
                if (tk == null || tk.quest == null) continue;
                if (tk.GetComponent<VendorInteractable>() != null || tk.GetComponent<BlacksmithInteractable>() != null || tk.GetComponent<HealerInteractable>() != null || tk.GetComponent<StashInteractable>() != null) continue;
                Vector3 d = tk.transform.position - pp;
                if (d.x * d.x + d.z * d.z > viewR2) continue;
                DotIcon(n++, new Vector2(d.x, d.z) * dotScale, "talk", new Color(1f, 0.85f, 0.3f), 13f);
            }

            // 3. Kasabalar
            var vendors = VendorInteractable.All;
            // Town icons use their own pool and counter t. TownIcon returns t unchanged when the
            // object is out of range, so the used slots stay packed from zero.
            for (int i = 0; i < vendors.Count; i++) if (vendors[i] != null) t = TownIcon(t, vendors[i].transform, pp, dotScale, yaw, NpcServices.RoleIcon(vendors[i].role), NpcServices.RoleColor(vendors[i].role));
            var stashes = StashInteractable.All;
            for (int i = 0; i < stashes.Count; i++) if (stashes[i] != null) t = TownIcon(t, stashes[i].transform, pp, dotScale, yaw, "chest", NpcServices.StashColor);
            var smiths = BlacksmithInteractable.All;
            for (int i = 0; i < smiths.Count; i++) if (smiths[i] != null) t = TownIcon(t, smiths[i].transform, pp, dotScale, yaw, "anvil", NpcServices.SmithColor);
            var healers = HealerInteractable.All;
            for (int i = 0; i < healers.Count; i++) if (healers[i] != null) t = TownIcon(t, healers[i].transform, pp, dotScale, yaw, "heartplus", NpcServices.HealerColor);
            var boards = BountyBoard.All;
            for (int i = 0; i < boards.Count; i++) if (boards[i] != null) t = TownIcon(t, boards[i].transform, pp, dotScale, yaw, "scroll", NpcServices.BoardColor);
            var alchemists = TownAlchemist.All;
            for (int i = 0; i < alchemists.Count; i++) if (alchemists[i] != null) t = TownIcon(t, alchemists[i].transform, pp, dotScale, yaw, "potion", new Color(0.35f, 0.95f, 0.45f));

            // Hides town slots left over from a frame that showed more services.
            for (int i = t; i < townIcons.Count; i++) if (townIcons[i].gameObject.activeSelf) townIcons[i].gameObject.SetActive(false);

            // 4. Dünya Şrinleri
            foreach (var s in WorldShrine.All)
            {
                if (s == null) continue;
                Vector3 d = s.transform.position - pp;
                if (d.x * d.x + d.z * d.z > viewR2) continue;
                DotIcon(n++, new Vector2(d.x, d.z) * dotScale, "star", s.shrineColor, 14f);
            }

            // 5. Açılmamış Gizli Sandıklar
            foreach (var c in WorldChest.All)
            {
                if (c == null || c.IsOpened) continue;
                Vector3 d = c.transform.position - pp;
                if (d.x * d.x + d.z * d.z > viewR2) continue;
                DotIcon(n++, new Vector2(d.x, d.z) * dotScale, "chest", c.ChestColor, 13f);
            }

            // 6. Zon Portalları
            foreach (var gate in ZonePortal.All)
            {
                if (gate == null) continue;
                Vector3 d = gate.transform.position - pp;
                // Portals are not range-culled. Distant ones are pinned 10 px inside the rim,
                // which shows their direction. The rotator turns the clamped point without
                // changing its length.
                Vector2 rel = new Vector2(d.x, d.z) * dotScale;
                if (rel.magnitude > radius - 10f) rel = rel.normalized * (radius - 10f);
                // Very dark portal colours would vanish against the dark map, so they are replaced
                // with light blue. Other colours are made opaque and lightened by 20 percent
                // toward white.
                Color gateColor = gate.color.maxColorComponent < 0.35f ? new Color(0.5f, 0.8f, 1f) : Color.Lerp(new Color(gate.color.r, gate.color.g, gate.color.b, 1f), Color.white, 0.2f);
                DotIcon(n++, rel, "portal", gateColor, 16f);
            }

            // Hides every pooled marker past the last one placed this frame.
            for (int i = n; i < dots.Count; i++) if (dots[i].gameObject.activeSelf) dots[i].gameObject.SetActive(false);

            // GÖREV NOKTALARI
            if (Time.unscaledTime >= nextQuestScan)
            {
                // Rescans twice a second and copies positions and kinds into qTargets, so the
                // frames in between reuse the cached list.
                nextQuestScan = Time.unscaledTime + 0.5f;
                qTargets.Clear();
                var list = QuestTargets.Current();
                for (int i = 0; i < list.Count; i++) qTargets.Add(new QTarget { pos = list[i].pos, kind = list[i].kind });

                // When the quest system reports no targets, the suggested portal is shown as a
                // quest-camp mark instead.
                if (qTargets.Count == 0)
                {
                    var gate = HudQuestTracker.SuggestedPortal();
                    if (gate != null) qTargets.Add(new QTarget { pos = gate.transform.position, kind = QuestTargets.Kind.QuestCamp });
                }
            }

            int qn = 0;
            for (int i = 0; i < qTargets.Count; i++)
            {
                var q = qTargets[i];
                Vector3 d = q.pos - pp;
                // Quest marks sit in the unrotated overlay, so their offset is rotated by yaw here
                // to line up with the map. Marks beyond radius - 14 px are pulled back to that
                // distance and flagged as far.
                Vector2 rel = Rot(new Vector2(d.x, d.z) * dotScale, yaw);
                bool far = rel.magnitude > radius - 14f;
                if (far) rel = rel.normalized * (radius - 14f);
                QuestMark(qn++, rel, QuestTargets.ColorOf(q.kind), q.kind == QuestTargets.Kind.TurnIn, far);
            }
            for (int i = qn; i < questMarks.Count; i++) if (questMarks[i].gameObject.activeSelf) questMarks[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Grows the quest-mark pool up to index, then reuses the slot. Far marks are slightly
        /// translucent and pulse between 22 and 26 px. Near marks are a steady 28 px. Turn-in
        /// targets show the question glyph instead of the exclamation mark.
        /// </summary>
        void QuestMark(int index, Vector2 pos, Color c, bool turnIn, bool far)
        {
            while (questMarks.Count <= index)
            {
                var m = UIFactory.Image(overlayRoot, "Quest", UITheme.Diamond(), Color.white);
                UIFactory.Place(m.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(26, 26));
                var g = UIFactory.Image(m.transform, "Glyph", UIIcons.Get("exclaim"), new Color(0.15f, 0.08f, 0));
                UIFactory.Stretch(g.rectTransform, 6, 6, 6, 6);
                questMarks.Add(m);
            }
            var d = questMarks[index];
            if (!d.gameObject.activeSelf) d.gameObject.SetActive(true);
            d.color = far ? new Color(c.r, c.g, c.b, 0.9f) : c;
            d.rectTransform.anchoredPosition = pos;
            float s = far ? 22f + Mathf.PingPong(Time.unscaledTime * 8f, 4f) : 28f;
            d.rectTransform.sizeDelta = new Vector2(s, s);
            // Relies on the glyph being the only child created in the loop above.
            var gl = d.transform.GetChild(0).GetComponent<Image>();
            var spr = UIIcons.Get(turnIn ? "question" : "exclaim");
            if (gl.sprite != spr) gl.sprite = spr;
        }

        /// <summary>
        /// Places one upright service icon and returns the next free slot index. Out-of-range
        /// objects return i unchanged and consume no slot.
        /// </summary>
        int TownIcon(int i, Transform t, Vector3 pp, float scale, float yaw, string icon, Color c)
        {
            if (t == null) return i;
            Vector3 d = t.position - pp;
            if (d.x * d.x + d.z * d.z > viewWorld * viewWorld * 0.25f) return i;
            while (townIcons.Count <= i)
            {
                var bg = UIFactory.Image(dotsRoot, "Town", ProceduralTextures.CircleSprite(128), new Color(0.06f, 0.05f, 0.08f, 0.88f));
                UIFactory.Place(bg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(20f, 20f));
                var rim = UIFactory.Image(bg.transform, "Rim", ProceduralTextures.RingSprite(0.85f, 0.98f), UITheme.GoldDim);
                UIFactory.Stretch(rim.rectTransform, 0, 0, 0, 0);
                var gl = UIFactory.Image(bg.transform, "Glyph", null, Color.white);
                gl.preserveAspect = true;
                UIFactory.Stretch(gl.rectTransform, 3, 3, 3, 3);
                townIcons.Add(bg);
                townGlyphs.Add(gl);
            }
            var img = townIcons[i];
            if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
            img.rectTransform.anchoredPosition = new Vector2(d.x, d.z) * scale;
            // Counter-rotates against the rotator's yaw, so the glyph stays upright on screen
            // while its position still turns with the map.
            img.rectTransform.localRotation = Quaternion.Euler(0, 0, -yaw);
            var glPic = townGlyphs[i];
            var spr = UIIcons.Get(icon);
            // The sprite and colour are only assigned when they differ, which avoids dirtying the
            // graphic every frame.
            if (glPic.sprite != spr) glPic.sprite = spr;
            if (glPic.color != c) glPic.color = c;
            return i + 1;
        }

        /// <summary>
        /// Draws a plain circle marker in the shared slot index, growing the pool if needed.
        /// </summary>
        void Dot(int index, Vector2 pos, Color c, float size)
        {
            while (dots.Count <= index)
            {
                var im = UIFactory.Image(dotsRoot, "Dot", ProceduralTextures.CircleSprite(128), Color.white);
                im.raycastTarget = false;
                UIFactory.Place(im.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(9, 9));
                dots.Add(im);
            }
            var d = dots[index];
            if (!d.gameObject.activeSelf) d.gameObject.SetActive(true);
            // The sprite is set unconditionally because this slot may have held an icon from
            // DotIcon in an earlier frame.
            d.sprite = ProceduralTextures.CircleSprite(128);
            if (d.color != c) d.color = c;
            d.rectTransform.anchoredPosition = pos;
            if (d.rectTransform.sizeDelta.x != size) d.rectTransform.sizeDelta = new Vector2(size, size);
        }

        /// <summary>
        /// Same pooling as Dot, but with an icon sprite that keeps its aspect ratio. A newly
        /// created slot starts at the requested size.
        /// </summary>
        void DotIcon(int index, Vector2 pos, string iconKey, Color c, float size)
        {
            while (dots.Count <= index)
            {
                var im = UIFactory.Image(dotsRoot, "DotIcon", null, Color.white);
                im.raycastTarget = false;
                im.preserveAspect = true;
                UIFactory.Place(im.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));
                dots.Add(im);
            }
            var d = dots[index];
            if (!d.gameObject.activeSelf) d.gameObject.SetActive(true);
            // The icon is reassigned each call because a slot can switch between kinds from frame
            // to frame. preserveAspect is set again for the same reason.
            d.sprite = UIIcons.Get(iconKey);
            d.preserveAspect = true;
            if (d.color != c) d.color = c;
            d.rectTransform.anchoredPosition = pos;
            if (d.rectTransform.sizeDelta.x != size) d.rectTransform.sizeDelta = new Vector2(size, size);
        }

        /// <summary>
        /// A snapshot of one quest target, kept between scans.
        /// </summary>
        struct QTarget
        {
            public Vector3 pos;
            public QuestTargets.Kind kind;
        }
    }
}
