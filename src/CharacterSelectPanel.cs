/*
 * Builds and runs a three-slot character selection overlay, plus a pointer surface that turns UI
 * drags into rotation input for a 3D character preview. PreviewDragSurface resolves its preview
 * through a delegate on every pointer event, scales the horizontal drag by the root canvas scale
 * factor, and reports the time elapsed since the previous event. CharacterSelectPanel builds its
 * whole canvas hierarchy in code on Awake and starts hidden. Open rebuilds every slot card from
 * SaveSystem summaries, and Close hides the panel and fires the caller's one-shot callback.
 * Deleting a character goes through a shared confirmation modal whose Yes handler is rebound on
 * each request.
 */
#nullable disable
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace MMO
{
    /// <summary>
    /// Interactive user-dragged 3D preview event proxy area.
    /// </summary>
    public class PreviewDragSurface : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// Read again on every pointer event rather than cached, so the preview it returns may
        /// change between events. A null delegate or a null result makes every handler do nothing.
        /// </summary>
        public Func<CharacterPreview> preview;
        private Canvas canvas;
        /// <summary>
        /// Unscaled time of the last pointer event, used to measure the interval passed to Drag.
        /// </summary>
        private float lastT;

        private void Awake()
        {
            // Looked up once. If no parent Canvas exists, Scale falls back to 1.
            canvas = GetComponentInParent<Canvas>();
        }

        /// <summary>
        /// Converts screen-pixel deltas into canvas units. For example, with a root scale factor of
        /// 2, a 10 px drag becomes 5. The 0.01 floor keeps a zero or tiny scale factor from
        /// dividing by zero or blowing up the delta.
        /// </summary>
        private float Scale()
        {
            if (canvas != null && canvas.rootCanvas != null)
            {
                return Mathf.Max(0.01f, canvas.rootCanvas.scaleFactor);
            }
            return 1f;
        }

        public void OnPointerDown(PointerEventData e)
        {
            // Resets the timer at press time, so the first drag step measures from the press and
            // not from some older gesture.
            lastT = Time.unscaledTime;
            CharacterPreview p = preview != null ? preview() : null;
            if (p != null) p.Grab();
        }

        public void OnBeginDrag(PointerEventData e)
        {
            // Resets the timer again when dragging starts, so any delay between press and drag
            // threshold does not count toward the first step.
            lastT = Time.unscaledTime;
        }

        public void OnDrag(PointerEventData e)
        {
            CharacterPreview p = preview != null ? preview() : null;
            if (p == null) return;
            // Uses unscaled time, so the elapsed value is still non-zero while the game is paused
            // with timeScale at 0.
            float now = Time.unscaledTime;
            // Only horizontal movement is forwarded. The second argument is the seconds since the
            // previous pointer event.
            p.Drag(e.delta.x / Scale(), now - lastT);
            // Advanced after the call, so each Drag receives the interval for its own step only.
            lastT = now;
        }

        public void OnEndDrag(PointerEventData e)
        {
            CharacterPreview p = preview != null ? preview() : null;
            // Ends the grab when a drag finishes.
            if (p != null) p.EndDrag();
        }

        public void OnPointerUp(PointerEventData e)
        {
            CharacterPreview p = preview != null ? preview() : null;
            // Also ends the grab on release, so a press with no drag still releases the grab.
            // After a real drag, both this and OnEndDrag reach EndDrag for the same gesture.
            if (p != null) p.EndDrag();
        }
    }

    /// <summary>
    /// Multi-character selection screen with up to 3 character slots.
    /// </summary>
    public class CharacterSelectPanel : MonoBehaviour
    {
        // State
        public static CharacterSelectPanel Instance { get; private set; }
        /// <summary>
        /// Full-screen overlay that parents the entire panel. Its active state is what IsOpen
        /// reports.
        /// </summary>
        private GameObject root;
        /// <summary>
        /// Kept so Open can fit the panel to the screen each time it is shown.
        /// </summary>
        private RectTransform mainPanel;

        /// <summary>
        /// False before BuildUI has run, as well as while the panel is hidden.
        /// </summary>
        public bool IsOpen => root != null && root.activeSelf;

        // Slot cards
        private readonly GameObject[] slotCards = new GameObject[3];

        // Delete confirmation modal
        private GameObject confirmModal;
        /// <summary>
        /// The modal's title and body texts are filled in per request by ConfirmDelete.
        /// </summary>
        private TextMeshProUGUI confirmModalTitle;
        private TextMeshProUGUI confirmModalBody;
        /// <summary>
        /// Built with no click action; ConfirmDelete attaches the delete handler for the chosen
        /// slot.
        /// </summary>
        private Button confirmModalYes;
        private Button confirmModalNo;

        // Scene callback
        private Action onClosedCallback;

        // Unity Callbacks
        private void Awake()
        {
            // Only the first instance becomes the static Instance. Later instances still build
            // their own UI but are not reachable through it.
            if (Instance == null) Instance = this;
            // Builds the UI immediately and then hides it, so the panel exists but is invisible
            // until Open is called.
            BuildUI();
            if (root != null) root.SetActive(false);
        }

        private void OnDestroy()
        {
            // Clears the singleton only if it points at this object, so destroying a secondary
            // instance leaves the first one registered.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Creates everything except the card contents; those are filled by PopulateCard on each
        /// refresh. Reuses any Canvas, CanvasScaler or GraphicRaycaster already on the object and
        /// adds whichever is missing.
        /// </summary>
        private void BuildUI()
        {
            Canvas rootCanvas = GetComponent<Canvas>();
            if (rootCanvas == null) rootCanvas = gameObject.AddComponent<Canvas>();
            rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvas with sorting order 50, so it draws above overlay canvases with lower
            // orders.
            rootCanvas.sortingOrder = 50;

            CanvasScaler sc = GetComponent<CanvasScaler>();
            if (sc == null) sc = gameObject.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new UnityEngine.Vector2(1920, 1080);
            sc.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Against a 1920x1080 reference, a match value of 0.6 weights height slightly more
            // than width when scaling.
            sc.matchWidthOrHeight = 0.6f;

            if (GetComponent<GraphicRaycaster>() == null) gameObject.AddComponent<GraphicRaycaster>();

            // Background semi-transparent dark full overlay curtain
            Image overlay = UIFactory.Image(transform, "CharSelectOverlay", ProceduralTextures.WhiteSprite(), new UnityEngine.Color(0.02f, 0.015f, 0.03f, 0.88f));
            // The dark overlay catches raycasts, so clicks cannot reach UI behind the panel while
            // it is open.
            overlay.raycastTarget = true;
            UIFactory.Stretch(overlay.rectTransform, 0, 0, 0, 0);
            // The overlay is the root whose active state shows and hides the whole screen.
            root = overlay.gameObject;
            // Drags on the screen around the panel turn the player's figure; its CharacterPreview is
            // added on first use, after CharacterVisuals has dressed it.
            Image dragZone = UIFactory.Image(overlay.transform, "PreviewDragZone", ProceduralTextures.WhiteSprite(), new UnityEngine.Color(0f, 0f, 0f, 0f));
            dragZone.raycastTarget = true;
            UIFactory.Stretch(dragZone.rectTransform, 0, 0, 0, 0);
            dragZone.gameObject.AddComponent<PreviewDragSurface>().preview = () => PlayerController.Instance == null ? null
                : PlayerController.Instance.GetComponent<CharacterPreview>() != null ? PlayerController.Instance.GetComponent<CharacterPreview>()
                : PlayerController.Instance.gameObject.AddComponent<CharacterPreview>();

            // Main Selection panel container
            Image panelImg = UIFactory.Image(overlay.transform, "CharSelectPanel", UITheme.GradientFill(), new UnityEngine.Color(0.07f, 0.055f, 0.085f, 0.98f));
            panelImg.raycastTarget = true;
            mainPanel = panelImg.rectTransform;
            UIFactory.Place(mainPanel, new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0.5f, 0.5f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(1260f, 820f));
            UIFactory.Frame(mainPanel, "Frame", UITheme.GoldBright, 3f);

            // Header with close button
            UIFactory.Header(mainPanel, Localization.Tr("KARAKTER SEÇİMİ", "CHARACTER SELECT"), Close);

            // Subtitle explaining slots
            TextMeshProUGUI subTitle = UIFactory.Text(mainPanel, "SubTitle", Localization.Tr("En Fazla 3 Karakter Açabilirsiniz", "You can create up to 3 characters"), 18f, UITheme.InkDim, TextAlignmentOptions.Center, false, false);
            UIFactory.Place(subTitle.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -68f), new UnityEngine.Vector2(800f, 28f));

            // Character Slots Cards Row container
            RectTransform cardsRow = UIFactory.Rect(mainPanel, "CardsRow");
            UIFactory.Place(cardsRow, new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0f, -20f), new UnityEngine.Vector2(1160f, 600f));

            // Card dimensions
            float cw = 360f;
            // Card width, height and spacing used to lay out the three cards around the row's
            // center.
            float ch = 580f;
            float gap = 30f;
            for (int i = 0; i < 3; i++)
            {
                int idx = i;
                // Places the cards at offsets -390, 0 and 390 for i = 0, 1 and 2. The outer edges
                // land at ±570, inside the 1160-wide row.
                float x = (i - 1) * (cw + gap);
                // Each card is only an empty positioned container at this point; PopulateCard
                // fills it later.
                slotCards[i] = BuildSlotCard(cardsRow, idx, new UnityEngine.Vector2(x, 0f), new UnityEngine.Vector2(cw, ch));
            }

            // Back button
            UIFactory.StyledButton(mainPanel, "ReturnBtn", Localization.Tr("Geri Dön", "Back"), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0f, 40f), new UnityEngine.Vector2(260f, 56f), Close, UIFactory.ButtonStyle.Ghost, 20f);

            // Confirm Deletion Modal Overlay
            Image modalImg = UIFactory.Image(mainPanel, "DeleteConfirmModal", ProceduralTextures.WhiteSprite(), new UnityEngine.Color(0.02f, 0.015f, 0.03f, 0.94f));
            modalImg.raycastTarget = true;
            UIFactory.Stretch(modalImg.rectTransform, -10, -10, -10, -10);
            // The modal is a child of the main panel, so hiding the root hides it as well.
            confirmModal = modalImg.gameObject;

            Image modalBox = UIFactory.Panel(modalImg.transform, "Box", new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0.5f, 0.5f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(740f, 380f), new UnityEngine.Color(0.09f, 0.07f, 0.11f, 0.99f), 14);
            UIFactory.Frame(modalBox.transform, "Frame", UITheme.Negative, 3f);

            confirmModalTitle = UIFactory.Text(modalBox.transform, "Title", "", 30f, UITheme.GoldBright, TextAlignmentOptions.Center, true, true);
            UIFactory.Place(confirmModalTitle.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -24f), new UnityEngine.Vector2(680f, 44f));
            UIFactory.DividerLine(modalBox.transform, "Div", new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -74f), 580f, UITheme.Gold);

            confirmModalBody = UIFactory.Text(modalBox.transform, "Body", "", 22f, UITheme.Ink, TextAlignmentOptions.Top, false, false);
            confirmModalBody.textWrappingMode = TextWrappingModes.Normal;
            UIFactory.Place(confirmModalBody.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -96f), new UnityEngine.Vector2(660f, 140f));

            // Modal buttons
            confirmModalNo = UIFactory.StyledButton(modalBox.transform, "CancelBtn", Localization.Tr("Vazgeç", "Cancel"), new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(40f, 30f), new UnityEngine.Vector2(280f, 72f), delegate { confirmModal.SetActive(false); }, UIFactory.ButtonStyle.Ghost, 22f);
            confirmModalYes = UIFactory.StyledButton(modalBox.transform, "YesBtn", Localization.Tr("Evet, Karakteri Sil", "Yes, Delete Character"), new UnityEngine.Vector2(1f, 0f), new UnityEngine.Vector2(1f, 0f), new UnityEngine.Vector2(-40f, 30f), new UnityEngine.Vector2(320f, 72f), null, UIFactory.ButtonStyle.Danger, 22f);

            // Starts hidden; ConfirmDelete is the only thing that shows it.
            confirmModal.SetActive(false);
        }

        /// <summary>
        /// Returns a blank RectTransform holder centered in the row at the given offset and size.
        /// The index only appears in the object name.
        /// </summary>
        private GameObject BuildSlotCard(RectTransform parent, int slotIndex, UnityEngine.Vector2 pos, UnityEngine.Vector2 size)
        {
            GameObject go = new GameObject($"SlotCard_{slotIndex}", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            UIFactory.Place(go.GetComponent<RectTransform>(), new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0.5f, 0.5f), pos, size);
            return go;
        }

        /// <summary>
        /// Rebuilds one card from scratch. An occupied slot gets a header, class medallion, name,
        /// level, zone, gold, and play and delete buttons. An empty slot gets a plus medallion and
        /// a create button. The button delegates capture this slotIndex and summary.
        /// </summary>
        private void PopulateCard(GameObject cardGo, int slotIndex, SaveSystem.CharacterSlotSummary info)
        {
            // Clear previous children
            for (int i = cardGo.transform.childCount - 1; i >= 0; i--)
            {
                // Destroy is deferred to the end of the frame, so the old children stay alongside
                // the newly added ones until then.
                UnityEngine.Object.Destroy(cardGo.transform.GetChild(i).gameObject);
            }

            // The active slot is drawn with a brighter background, a bright gold frame and pill,
            // and an active suffix on its tag.
            bool isActive = (SaveSystem.ActiveSlot == slotIndex);
            
            if (info.exists)
            {
                // Occupied Card
                Image bg = UIFactory.Image(cardGo.transform, "Bg", UITheme.GradientFill(), isActive ? new UnityEngine.Color(0.12f, 0.09f, 0.14f, 0.98f) : new UnityEngine.Color(0.06f, 0.045f, 0.07f, 0.96f));
                UIFactory.Stretch(bg.rectTransform, 0, 0, 0, 0);
                Image frame = UIFactory.Image(cardGo.transform, "CardFrame", UITheme.ThinFrame(), isActive ? UITheme.GoldBright : UITheme.GoldDim);
                frame.fillCenter = false;
                UIFactory.Stretch(frame.rectTransform, 0, 0, 0, 0);

                // Header Tag
                Image tag = UIFactory.Image(cardGo.transform, "HeaderTag", UITheme.Pill(), isActive ? new UnityEngine.Color(0.6f, 0.45f, 0.15f, 0.9f) : new UnityEngine.Color(0.18f, 0.14f, 0.12f, 0.9f));
                UIFactory.Place(tag.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -14f), new UnityEngine.Vector2(220f, 32f));
                // Slots are shown 1-based, so slot index 0 reads as 1.
                string tagStr = string.Format(Localization.Tr("{0}. KARAKTER", "SLOT {0}"), slotIndex + 1);
                if (isActive) tagStr += " " + Localization.Tr("(AKTİF)", "(ACTIVE)");
                TextMeshProUGUI tagTxt = UIFactory.Text(tag.transform, "Text", tagStr, 15f, UITheme.GoldBright, TextAlignmentOptions.Center, false, true);
                tagTxt.fontStyle = FontStyles.Bold;
                UIFactory.Stretch(tagTxt.rectTransform, 0, 0, 0, 0);

                // Determine class specifics
                string clsSymId;
                string clsName;
                // Class ids map as follows: 1 is Mage, 2 is Ranger, and any other value, including
                // 0 or an unknown id, falls through to Warrior. Each class also picks its
                // medallion icon key.
                if (info.classId == 1)
                {
                    clsName = Localization.Tr("Büyücü", "Mage");
                    clsSymId = "magic";
                }
                else if (info.classId == 2)
                {
                    clsName = Localization.Tr("Okçu", "Ranger");
                    clsSymId = "bow";
                }
                else
                {
                    clsName = Localization.Tr("Savaşçı", "Warrior");
                    clsSymId = "sword";
                }

                // Medallion Icon Ring
                Image medalRing = UIFactory.Image(cardGo.transform, "Medallion", ProceduralTextures.CircleSprite(128), new UnityEngine.Color(0.04f, 0.03f, 0.05f));
                UIFactory.Place(medalRing.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -110f), new UnityEngine.Vector2(100f, 100f));
                Image rim = UIFactory.Image(medalRing.transform, "Rim", ProceduralTextures.RingSprite(0.85f, 0.98f), UITheme.Gold);
                UIFactory.Stretch(rim.rectTransform, 0, 0, 0, 0);
                Image cls = UIFactory.Image(medalRing.transform, "Icon", UIIcons.Get(clsSymId), UITheme.GoldBright);
                UIFactory.Place(cls.rectTransform, new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0.5f, 0.5f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(56f, 56f));

                // Name
                TextMeshProUGUI name = UIFactory.Text(cardGo.transform, "Name", info.name, 26f, UITheme.GoldBright, TextAlignmentOptions.Center, true, true);
                name.fontStyle = FontStyles.Bold;
                UIFactory.Place(name.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -182f), new UnityEngine.Vector2(320f, 40f));

                // Class and Level
                TextMeshProUGUI lvl = UIFactory.Text(cardGo.transform, "ClassLevel", string.Format("{0} · {1} {2}", clsName, Localization.Tr("Seviye", "Level"), info.level), 18f, UITheme.Ink, TextAlignmentOptions.Center, false, false);
                UIFactory.Place(lvl.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -222f), new UnityEngine.Vector2(320f, 30f));

                UIFactory.Place(UIFactory.Image(cardGo.transform, "Divider", ProceduralTextures.WhiteSprite(), new UnityEngine.Color(1f, 0.85f, 0.45f, 0.25f)).rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -260f), new UnityEngine.Vector2(280f, 2f));

                // Zone and Gold
                TextMeshProUGUI locTxt = UIFactory.Text(cardGo.transform, "Loc", "<color=#B5A895>" + Localization.Tr("Konum:", "Zone:") + "</color> " + UIText.Sanitize(info.zone), 16f, UITheme.Ink, TextAlignmentOptions.Center, false, false);
                UIFactory.Place(locTxt.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -290f), new UnityEngine.Vector2(320f, 26f));

                // N0 adds group separators using the current culture with no decimals. For
                // example, 12345 shows as 12,345 under an English culture.
                TextMeshProUGUI goldTxt = UIFactory.Text(cardGo.transform, "Gold", string.Format("<color=#FFD97D>{0:N0} Altın</color>", info.gold), 17f, UITheme.GoldBright, TextAlignmentOptions.Center, false, false);
                UIFactory.Place(goldTxt.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -324f), new UnityEngine.Vector2(320f, 28f));

                // Play Button
                UIFactory.StyledButton(cardGo.transform, "PlayBtn", Localization.Tr("OYNA", "PLAY"), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0f, 96f), new UnityEngine.Vector2(260f, 62f), delegate
                {
                    // Close runs before the slot switch, so the onClosed callback fires and the
                    // panel is hidden before SwitchCharacterSlot is called.
                    SoundManager.Play("ui_open", 0.6f, 0.08f);
                    Close();
                    // If GameManager is absent, the panel still closes but no character is loaded.
                    if (GameManager.Instance != null) GameManager.Instance.SwitchCharacterSlot(slotIndex);
                }, UIFactory.ButtonStyle.Primary, 24f);

                // Delete Character Button
                UIFactory.StyledButton(cardGo.transform, "DeleteBtn", Localization.Tr("Karakteri Sil", "Delete Character"), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0f, 32f), new UnityEngine.Vector2(220f, 44f), delegate
                {
                    // Passes the name captured when this card was built into the confirmation
                    // text.
                    ConfirmDelete(slotIndex, info.name);
                }, UIFactory.ButtonStyle.Danger, 16f);
            }
            else
            {
                // Empty Card
                Image bg = UIFactory.Image(cardGo.transform, "Bg", UITheme.GradientFill(), new UnityEngine.Color(0.04f, 0.03f, 0.05f, 0.75f));
                UIFactory.Stretch(bg.rectTransform, 0, 0, 0, 0);
                Image frame = UIFactory.Image(cardGo.transform, "CardFrame", UITheme.ThinFrame(), new UnityEngine.Color(0.45f, 0.38f, 0.25f, 0.6f));
                frame.fillCenter = false;
                UIFactory.Stretch(frame.rectTransform, 0, 0, 0, 0);

                Image tag = UIFactory.Image(cardGo.transform, "HeaderTag", UITheme.Pill(), new UnityEngine.Color(0.12f, 0.1f, 0.12f, 0.9f));
                UIFactory.Place(tag.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -14f), new UnityEngine.Vector2(200f, 32f));
                // The empty card uses a different slot label text from the occupied card, but the
                // same 1-based numbering.
                string tagStr = string.Format(Localization.Tr("{0}. YUVA", "SLOT {0}"), slotIndex + 1);
                TextMeshProUGUI tagTxt = UIFactory.Text(tag.transform, "Text", tagStr, 15f, UITheme.InkDim, TextAlignmentOptions.Center, false, true);
                UIFactory.Stretch(tagTxt.rectTransform, 0, 0, 0, 0);

                // Medal ring placeholder
                Image med = UIFactory.Image(cardGo.transform, "PlusMedal", ProceduralTextures.CircleSprite(128), new UnityEngine.Color(0.08f, 0.07f, 0.1f));
                UIFactory.Place(med.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -150f), new UnityEngine.Vector2(110f, 110f));
                Image rim = UIFactory.Image(med.transform, "Rim", ProceduralTextures.RingSprite(0.85f, 0.98f), new UnityEngine.Color(0.6f, 0.5f, 0.3f, 0.5f));
                UIFactory.Stretch(rim.rectTransform, 0, 0, 0, 0);
                TextMeshProUGUI plus = UIFactory.Text(med.transform, "Plus", "+", 56f, UITheme.GoldBright, TextAlignmentOptions.Center, false, false);
                UIFactory.Place(plus.rectTransform, new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0f, 3f), new UnityEngine.Vector2(80f, 80f));

                TextMeshProUGUI label = UIFactory.Text(cardGo.transform, "EmptyNotice", Localization.Tr("Boş Karakter Yuvası", "Empty Character Slot"), 22f, UITheme.Gold, TextAlignmentOptions.Center, false, false);
                UIFactory.Place(label.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -240f), new UnityEngine.Vector2(300f, 32f));

                TextMeshProUGUI desc = UIFactory.Text(cardGo.transform, "Desc", Localization.Tr("Yeni bir kahraman yarat ve Gölge Diyarı efsanesini başlat.", "Create a new hero and embark on the legend."), 16f, UITheme.InkDim, TextAlignmentOptions.Center, false, false);
                desc.textWrappingMode = TextWrappingModes.Normal;
                UIFactory.Place(desc.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -285f), new UnityEngine.Vector2(280f, 60f));

                // Create Character Button
                UIFactory.StyledButton(cardGo.transform, "CreateBtn", Localization.Tr("+ YENİ KARAKTER", "+ CREATE CHARACTER"), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0f, 80f), new UnityEngine.Vector2(280f, 66f), delegate
                {
                    // As with Play, the panel closes and the callback fires before creation starts
                    // for this slot.
                    SoundManager.Play("ui_click", 0.6f, 0.08f);
                    Close();
                    if (GameManager.Instance != null) GameManager.Instance.StartCreationForSlot(slotIndex);
                }, UIFactory.ButtonStyle.Primary, 22f);
            }
        }

        /// <summary>
        /// Shows the shared modal for one slot. The Yes button's listeners are replaced each time,
        /// so only the most recent request's slot can be deleted.
        /// </summary>
        private void ConfirmDelete(int slotIndex, string charName)
        {
            // Does nothing if the UI was never built.
            if (confirmModal == null) return;

            confirmModalTitle.text = Localization.Tr("KARAKTERİ SİL", "DELETE CHARACTER");
            confirmModalBody.text = string.Format(Localization.Tr(
                "'{0}' adlı karakter kalıcı olarak silinecek.\n\nTüm eşyaların, seviyen ve ilerlemen kaybolacak. Bu işlem geri alınamaz!",
                "Character '{0}' will be permanently deleted.\n\nAll equipment, level, and progress will be lost. This cannot be undone!"), charName);

            // Clears the handler left by any earlier request before binding this slot.
            confirmModalYes.onClick.RemoveAllListeners();
            confirmModalYes.onClick.AddListener(() =>
            {
                confirmModal.SetActive(false);
                // Decided before DeleteSlot runs. It is true only when the slot being deleted is
                // the active one and a player currently exists.
                bool deletedActive = (slotIndex == SaveSystem.ActiveSlot && GameManager.Instance != null && GameManager.Instance.player != null);
                SaveSystem.DeleteSlot(slotIndex);
                // Deleting the live character closes the panel and resets game progress. Any other
                // deletion keeps the panel open, redraws the cards and shows a HUD notice.
                if (deletedActive)
                {
                    Close();
                    GameManager.Instance.ResetProgress();
                }
                else
                {
                    RefreshAll();
                    if (HUD.Instance != null) HUD.Instance.Notify(Localization.Tr("Karakter silindi.", "Character deleted."), UITheme.Negative);
                }
            });

            confirmModal.SetActive(true);
            // Moves the modal to last among its siblings, so it draws above the cards and buttons
            // under the main panel.
            confirmModal.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Pulls fresh summaries and rebuilds every card that exists. It expects GetAllSlots to
        /// return at least three entries, indexed by slot.
        /// </summary>
        public void RefreshAll()
        {
            var summaries = SaveSystem.GetAllSlots();
            for (int i = 0; i < 3; i++)
            {
                // Cards are null only if BuildUI has not created them, in which case that slot is
                // skipped.
                if (slotCards[i] != null)
                {
                    PopulateCard(slotCards[i], i, summaries[i]);
                }
            }
        }

        /// <summary>
        /// Any previous callback is overwritten without being invoked. Open must show the panel
        /// before fitting it, and it refreshes the cards every time, so save changes made while
        /// hidden are picked up.
        /// </summary>
        public void Open(Action onClosed = null)
        {
            onClosedCallback = onClosed;
            // Rebuilds the UI if the root is gone, for example after the hierarchy was destroyed.
            if (root == null) BuildUI();
            // Hides any leftover confirmation, so reopening never shows a stale delete prompt.
            if (confirmModal != null) confirmModal.SetActive(false);
            root.SetActive(true);
            // Moves the root to last among its siblings, so it draws over them.
            root.transform.SetAsLastSibling();
            RefreshAll();
            // Shrinks or keeps the 1260x820 panel so it fits the screen with a margin of 20.
            UIFactory.FitToScreen(mainPanel, 20f);
            // Lets the HUD react to the panel opening.
            if (HUD.Instance != null) HUD.Instance.OnPanelStateChanged();
        }

        /// <summary>
        /// Safe to call on an already hidden panel. The callback is still only invoked if one is
        /// pending.
        /// </summary>
        public void Close()
        {
            if (confirmModal != null) confirmModal.SetActive(false);
            if (root != null) root.SetActive(false);
            // The callback is cleared and then invoked, so each Open's callback runs at most once.
            Action cb = onClosedCallback;
            onClosedCallback = null;
            if (cb != null) cb();
            // Notifies the HUD after the panel is hidden, so the HUD sees the closed state.
            if (HUD.Instance != null) HUD.Instance.OnPanelStateChanged();
        }
    }
}
