/*
 * Drives a character creation screen: it builds its whole UI in code, edits a private copy of a
 * CharacterProfile and reports each edit to the caller. Open copies the profile, stores the two
 * callbacks and shows the root. Buttons, swatches and choosers change the copy and then call
 * Changed, which runs Refresh to restyle every control from the profile and then invokes
 * onChanged. Refresh also checks the typed name, and that check decides whether the confirm button
 * is usable. Confirm trims and rechecks the name, hides the screen and hands the profile to
 * onConfirm, while drags and rotate buttons turn the PlayerController instance.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MMO
{
    /// <summary>
    /// Character creation: name, class and appearance selection.
    /// The hero preview is rotated by dragging on the right side of the screen or via the rotate buttons.
    /// </summary>
    public class CharacterCreationPanel : MonoBehaviour
    {
        /// <summary>
        /// The class tables are parallel arrays indexed by class id 0..2, together with ClassColors
        /// and ClassIcons, so an added class needs an entry in every one of them and in the loops
        /// that hard-code 3.
        /// </summary>
        static readonly string[] ClassNamesTR = { "Savaşçı", "Büyücü", "Okçu" };
        static readonly string[] ClassNamesEN = { "Warrior", "Mage", "Ranger" };
        static readonly string[] ClassRolesTR = { "Kılıç & Kalkan · Tank", "Asa & Arkana · Yıkım", "Yay & Gölge · Çeviklik" };
        static readonly string[] ClassRolesEN = { "Blade & Shield · Tank", "Staff & Arcane · Burst", "Bow & Shadow · Agility" };
        static readonly string[] ClassDescsTR =
        {
            "Yakın dövüş ustası. Kalkan duvarı, ağır kılıç ya da balta yolunu seçerek orduları durdur.",
            "Uzaktan yıkıcı büyü saldırıları. Ateş, buz ya da arkana yolunda ustalaşarak düşmanlarını kül et.",
            "Hızlı ve ölümcül avcı. Nişancılık, zehirli oklar ya da gölge adımlarıyla avını sessizce avla."
        };
        static readonly string[] ClassDescsEN =
        {
            "Master of close-quarters combat. Wield heavy shields and broadswords to hold the front line.",
            "Ranged arcane spellcaster. Command flame, frost, and void arts to obliterate whole legions.",
            "Swift and lethal hunter. Strike from distance with precision archery, poisons, and shadow arts."
        };
        /// <summary>
        /// English display names, chosen when Localization.IsTurkish is false; Refresh clamps or
        /// wraps the index against each array's own length, so a length that differs from the
        /// matching CharacterProfile list never indexes past the end.
        /// </summary>
        static readonly string[] HairNamesEN = { "Short", "Messy", "Spiky", "Wavy", "Ponytail", "Bun", "Long Straight", "Long Wavy", "Curly", "Side Part" };
        static readonly string[] BeardNamesEN = { "None", "Short Beard", "Full Beard", "Goatee", "Mustache", "Sideburns", "Elder Beard" };
        static readonly string[] SkinNamesEN = { "Fair", "Light", "Tanned", "Dark" };
        static readonly string[] HairColorNamesEN = { "Black", "Brown", "Blonde", "Red", "White", "Blue" };
        static readonly string[] BuildNamesEN = { "Standard", "Slim", "Athletic" };
        static readonly Color[] ClassColors =
        {
            new Color(1f, 0.72f, 0.32f), new Color(0.55f, 0.65f, 1f), new Color(0.45f, 0.95f, 0.55f),
        };
        static readonly string[] ClassIcons = { "sword", "magic", "bow" };
        /// <summary>
        /// Hair wrapping uses this list's length, not HairNamesEN, so the number of selectable hair
        /// styles comes from CharacterProfile.
        /// </summary>
        static string[] HairNames => CharacterProfile.HairNames;

        public static CharacterCreationPanel Instance { get; private set; }
        /// <summary>
        /// False before Build has created root, and false again once Confirm hides it.
        /// </summary>
        public bool IsOpen => root != null && root.activeSelf;

        CharacterProfile profile;
        Action<CharacterProfile> onChanged;
        Action<CharacterProfile> onConfirm;

        Canvas canvas;
        GameObject root;
        TMP_InputField nameField;
        /// <summary>
        /// Sized 3 to match the class tables; Build fills the slots and Refresh rewrites their
        /// text.
        /// </summary>
        TextMeshProUGUI[] classCardNames = new TextMeshProUGUI[3];
        TextMeshProUGUI[] classCardRoles = new TextMeshProUGUI[3];
        TextMeshProUGUI hairLabel;
        TextMeshProUGUI hairColorLabel;
        TextMeshProUGUI beardLabel;
        TextMeshProUGUI buildLabel;
        TextMeshProUGUI nameStatusLabel;
        TextMeshProUGUI classDesc;
        TextMeshProUGUI skinLabel;
        Button confirmButton;
        /// <summary>
        /// Slot 0 is male and slot 1 female, matching how Refresh compares profile.IsFemale.
        /// </summary>
        Button[] genderButtons = new Button[2];
        Image[] genderFrames = new Image[2];
        /// <summary>
        /// Created in Build with one entry per hair colour or skin tint, so their lengths follow
        /// CharacterProfile.
        /// </summary>
        Image[] colorSwatches;
        Image[] skinSwatches;
        Image[] classFrames;
        Image[] classGlows;
        /// <summary>
        /// Parent of all beard controls, so Refresh can hide the whole row for a female hero in one
        /// call.
        /// </summary>
        RectTransform beardRow;
        /// <summary>
        /// Kept so Open can refit the panel to the screen each time it is shown.
        /// </summary>
        RectTransform panelRt;
        TextMeshProUGUI faceLabel;

        void Awake()
        {
            // Last one awake wins; OnDestroy clears the reference only if it still points here.
            Instance = this;
            Build();
            // The UI is built hidden and only becomes visible through Open.
            if (root != null) root.SetActive(false);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Open(CharacterProfile p, Action<CharacterProfile> changed, Action<CharacterProfile> confirm)
        {
            // All edits go to the object returned by Clone, and that object, not p, is what both
            // callbacks receive.
            profile = p.Clone();
            onChanged = changed;
            onConfirm = confirm;
            // Builds the UI if it does not exist yet; Awake normally has already done this.
            if (root == null) Build();
            root.SetActive(true);
            // Pushes the profile name into the field, which fires onValueChanged and so an extra
            // Refresh.
            if (nameField != null) nameField.text = profile.name;
            UIFactory.FitToScreen(panelRt, 16f);
            Refresh();
        }

        /// <summary>
        /// Sets both the profile and the field but calls Refresh instead of Changed, so onChanged
        /// is not invoked for name changes.
        /// </summary>
        public void SetName(string n)
        {
            profile.name = n;
            if (nameField != null) nameField.text = n;
            Refresh();
        }

        /// <summary>
        /// SetClass and SetHair wrap out-of-range input (class 4 becomes 1), while SetHairColor and
        /// SetSkin clamp it (a colour of 9 becomes the last index).
        /// </summary>
        public void SetGender(int g) { profile.SetGender(g); Changed(); }
        public void SetClass(int c) { profile.classId = Wrap(c, 3); Changed(); }
        public void SetHair(int h) { profile.hair = Wrap(h, HairNames.Length); Changed(); }
        public void SetHairColor(int c) { profile.hairColor = Mathf.Clamp(c, 0, CharacterProfile.HairColors.Length - 1); Changed(); }
        public void SetSkin(int s) { profile.skin = Mathf.Clamp(s, 0, CharacterProfile.SkinTints.Length - 1); Changed(); }

        /// <summary>
        /// Uses the field text, not profile.name, so the saved name is always what was typed,
        /// trimmed. On an invalid name it returns silently and the panel stays open.
        /// </summary>
        public void Confirm()
        {
            profile.name = (nameField.text ?? "").Trim();
            if (!ValidName(profile.name, out _)) return;
            // The screen is hidden before onConfirm runs, so the callback sees IsOpen as false.
            root.SetActive(false);
            onConfirm?.Invoke(profile);
        }

        /// <summary>
        /// Length counts characters of the string as given; callers trim first, so "  a " becomes
        /// "a" with length 1 and fails. The upper bound of 16 matches the field's characterLimit,
        /// so a typed name can only fail on being too short.
        /// </summary>
        static bool ValidName(string n, out string error)
        {
            error = "";
            if (string.IsNullOrWhiteSpace(n) || n.Length < 2)
            {
                error = Localization.Tr("İsim en az 2 karakter olmalı", "Name must be at least 2 characters");
                return false;
            }
            if (n.Length > 16)
            {
                error = Localization.Tr("İsim en fazla 16 karakter olabilir", "Name must be 16 characters or less");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refresh runs before onChanged, so the panel already shows the new state when the caller
        /// reacts to the edited profile.
        /// </summary>
        void Changed()
        {
            Refresh();
            onChanged?.Invoke(profile);
        }

        /// <summary>
        /// Rebuilds every visual from the profile on each call; nothing is updated incrementally,
        /// so any edit path only needs to change the profile and call this.
        /// </summary>
        void Refresh()
        {
            // Wrapping keeps an out-of-range classId on a real card; for example, 5 gives ((5 % 3)
            // + 3) % 3 = 2, the third card.
            int ci = Wrap(profile.classId, 3);
            if (classDesc != null) classDesc.text = Localization.IsTurkish ? ClassDescsTR[ci] : ClassDescsEN[ci];
            for (int i = 0; i < 3; i++)
            {
                bool s = i == ci;
                if (classFrames[i] != null)
                    classFrames[i].color = s ? UITheme.GoldBright : new Color(0.4f, 0.35f, 0.30f, 0.9f);
                if (classGlows[i] != null)
                {
                    // The selected card glows in its class colour at alpha 0.42; the others get a
                    // fully transparent glow rather than being disabled.
                    if (s)
                        classGlows[i].color = new Color(ClassColors[i].r, ClassColors[i].g, ClassColors[i].b, 0.42f);
                    else
                        classGlows[i].color = new Color(0, 0, 0, 0);
                }
                // Scales the card itself, the frame's parent, so the selected card is drawn 4%
                // larger.
                if (classFrames[i] != null)
                    classFrames[i].transform.parent.localScale = Vector3.one * (s ? 1.04f : 1f);
                // Names and roles are rewritten on every refresh, so a language change shows up
                // the next time anything changes.
                if (classCardNames[i] != null)
                    classCardNames[i].text = Localization.IsTurkish ? ClassNamesTR[i] : ClassNamesEN[i];
                if (classCardRoles[i] != null)
                    classCardRoles[i].text = Localization.IsTurkish ? ClassRolesTR[i] : ClassRolesEN[i];
            }
            for (int g = 0; g < 2; g++)
            {
                // Compares against 1 for female and 0 for male, matching the button order created
                // in Build.
                bool s = (profile.IsFemale ? 1 : 0) == g;
                if (genderFrames[g] != null)
                    genderFrames[g].color = s ? UITheme.GoldBright : new Color(0.35f, 0.30f, 0.25f, 0.7f);
                if (genderButtons[g] != null)
                {
                    Image bg = genderButtons[g].GetComponent<Image>();
                    if (bg != null) bg.color = s ? new Color(0.26f, 0.20f, 0.15f, 0.98f) : new Color(0.10f, 0.08f, 0.12f, 0.85f);
                }
            }
            if (skinLabel != null) skinLabel.text = Localization.IsTurkish ? CharacterProfile.SkinNames[Mathf.Clamp(profile.skin, 0, CharacterProfile.SkinNames.Length - 1)] : SkinNamesEN[Mathf.Clamp(profile.skin, 0, SkinNamesEN.Length - 1)];
            // The selected swatch is enlarged to 1.25; if profile.skin is outside the swatch
            // range, every swatch stays at normal size.
            for (int i = 0; i < skinSwatches.Length; i++)
                if (skinSwatches[i] != null) skinSwatches[i].transform.localScale = Vector3.one * (i == profile.skin ? 1.25f : 1f);
            // Wraps the index the same way as Wrap; for example, hair -1 with 10 names gives ((-1
            // % 10) + 10) % 10 = 9, the last style.
            if (hairLabel != null) hairLabel.text = Localization.IsTurkish ? HairNames[(profile.hair % HairNames.Length + HairNames.Length) % HairNames.Length] : HairNamesEN[(profile.hair % HairNamesEN.Length + HairNamesEN.Length) % HairNamesEN.Length];
            if (hairColorLabel != null) hairColorLabel.text = Localization.IsTurkish ? CharacterProfile.HairColorNames[Mathf.Clamp(profile.hairColor, 0, CharacterProfile.HairColorNames.Length - 1)] : HairColorNamesEN[Mathf.Clamp(profile.hairColor, 0, HairColorNamesEN.Length - 1)];
            for (int i = 0; i < colorSwatches.Length; i++)
                if (colorSwatches[i] != null) colorSwatches[i].transform.localScale = Vector3.one * (i == profile.hairColor ? 1.25f : 1f);
            if (beardLabel != null) beardLabel.text = Localization.IsTurkish ? HeroOutfits.BeardNames[Mathf.Clamp(profile.BeardIndex, 0, HeroOutfits.BeardNames.Length - 1)] : BeardNamesEN[Mathf.Clamp(profile.BeardIndex, 0, BeardNamesEN.Length - 1)];
            // Shows a one-based number instead of a name, so face index 0 reads as "Face 1".
            if (faceLabel != null) faceLabel.text = Localization.Tr("Yüz ", "Face ") + (Wrap(profile.face, HeroOutfits.FaceNames.Length) + 1);
            // Beard controls are only shown for a male hero, but the beard values stored in the
            // profile are left untouched.
            if (beardRow != null) beardRow.gameObject.SetActive(!profile.IsFemale);
            if (buildLabel != null) buildLabel.text = Localization.IsTurkish ? CharacterProfile.BuildNames[Mathf.Clamp(profile.build, 0, CharacterProfile.BuildNames.Length - 1)] : BuildNamesEN[Mathf.Clamp(profile.build, 0, BuildNamesEN.Length - 1)];
            // Checks the live field text, so the status line and the confirm button follow each
            // keystroke before profile.name is updated.
            bool valid = ValidName((nameField != null ? nameField.text : "").Trim(), out var nameErr);
            if (nameStatusLabel != null)
                nameStatusLabel.text = valid ? "<color=#70E080>✓ " + Localization.Tr("İsim Geçerli", "Name Valid") + "</color>" : $"<color=#E0A860>⚠ {nameErr}</color>";
            // Confirm rechecks the name anyway, so this only mirrors the validity for the player.
            if (confirmButton != null) confirmButton.interactable = valid;
        }

        void Build()
        {
            canvas = UIFactory.CreateCanvas("CreationCanvas", 45);
            canvas.transform.SetParent(transform, false);
            RectTransform sr = canvas.GetComponent<RectTransform>();
            root = UIFactory.Rect(UIFactory.SafeRoot(sr, "Safe"), "Root").gameObject;
            UIFactory.Stretch(root.GetComponent<RectTransform>(), 0, 0, 0, 0);
            UIFactory.Stretch(UIFactory.Image(root.transform, "Vignette", UITheme.Vignette(), new Color(0, 0, 0, 0.65f)).rectTransform, -150, -100, -150, -100);

            // Turntable zone on the right side of the screen, rotating the hero via drag
            GameObject tZone = new GameObject("TurntableZone", typeof(RectTransform), typeof(Image));
            // Placed under root before the panel and the other controls, so controls created later
            // draw above the drag zone.
            tZone.transform.SetParent(root.transform, false);
            RectTransform tRt = tZone.GetComponent<RectTransform>();
            UIFactory.Place(tRt, new Vector2(0.35f, 0f), new Vector2(0.35f, 0f), Vector2.zero, new Vector2(1300f, 1080f));
            // The anchors and zero offsets set after Place override its layout, so the zone covers
            // the right 65% of the root at full height.
            tRt.anchorMin = new Vector2(0.35f, 0f);
            tRt.anchorMax = new Vector2(1f, 1f);
            tRt.offsetMin = Vector2.zero;
            tRt.offsetMax = Vector2.zero;
            Image tImg = tZone.GetComponent<Image>();
            // Nearly transparent yet a raycast target, so pointer drags reach TurntableDrag while
            // the hero preview behind it stays visible.
            tImg.color = new Color(0, 0, 0, 0.001f);
            tImg.raycastTarget = true;
            var drag = tZone.AddComponent<TurntableDrag>();
            // Screen pixels become degrees, with the sign flipped: dragging 100 px to the right
            // turns the hero by -55 degrees around Y.
            drag.OnDragHorizontal += delta => Rotate(delta * -0.55f);

            // Game title above the hero preview area
            UIFactory.Place(
        UIFactory.Image(root.transform, "TitleBand", UITheme.HeaderBand(), new Color(0.04f, 0.03f, 0.05f, 0.85f)).rectTransform,
        new Vector2(0.72f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(880f, 100f)
    );
            // The title, subtitle and rotate controls share the 0.72 horizontal anchor, which
            // keeps them centred over the preview area of the drag zone.
            var gtitle = UIFactory.Text(root.transform, "GameTitle", "REALM OF SHADOWS", 48f, UITheme.GoldBright,
                TextAlignmentOptions.Center, bold: true, outline: true);
            gtitle.characterSpacing = 12f;
            UIFactory.Place(gtitle.rectTransform, new Vector2(0.72f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -22f), new Vector2(860f, 54f));
            UIFactory.Place(
                UIFactory.Text(root.transform, "GameSub", Localization.Tr("Kahramanını yarat, gölgeleri fethet", "Awaken your hero, conquer the shadows"), 18f, UITheme.InkDim,
                    TextAlignmentOptions.Center, false, false).rectTransform,
                new Vector2(0.72f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -76f), new Vector2(700f, 26f)
            );

            Image panel = UIFactory.Panel(root.transform, "Panel",
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(36f, 0f), new Vector2(650f, 960f),
                new Color(0.065f, 0.05f, 0.08f, 0.98f), 14);
            panelRt = panel.rectTransform;
            UIFactory.Frame(panel.transform, "Frame", UITheme.GoldBright, 3);
            UIFactory.Header(panel.transform, Localization.Tr("KAHRAMANINI YARAT", "CREATE YOUR HERO"), null);

            // Running top offset for the panel layout in pixels; each section places itself at y
            // and then moves y down by its own height.
            float y = -80f;

            // NAME
            UIFactory.SectionTitle(panel.transform, "NameTitle", Localization.Tr("KAHRAMAN ADI", "HERO NAME"), new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, y), new Vector2(300, 26), 18);
            nameField = MakeInputField(panel.transform, new Vector2(28, y - 32f), new Vector2(594, 54));
            // Caps typing at ValidName's maximum, so the too-long message can only come from text
            // set in code.
            nameField.characterLimit = 16;
            // Only refreshes the status line and button; the name reaches the profile through
            // Confirm or SetName.
            nameField.onValueChanged.AddListener(_ => Refresh());
            nameStatusLabel = UIFactory.Text(panel.transform, "NameStatus", "", 15, UITheme.Gold, TextAlignmentOptions.Left);
            UIFactory.Place(nameStatusLabel.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(34, y - 90), new Vector2(580, 22));
            y -= 118f;

            // CLASS
            UIFactory.SectionTitle(panel.transform, "ClassTitle", Localization.Tr("SINIF SEÇİMİ", "CHOOSE CLASS"), new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, y), new Vector2(300, 26), 18);
            y -= 34f;
            classFrames = new Image[3];
            classGlows = new Image[3];
            // Cards start at 28 and step by 201 (28, 229, 430), so the third one ends at 622, the
            // same right edge as the 594-wide name field.
            float cw = 192f, gap = 9f;
            for (int i = 0; i < 3; i++)
            {
                // A copy per iteration is needed because every lambda in a for loop would
                // otherwise capture the same i and see its final value of 3.
                int idx = i;
                float x = 28f + i * (cw + gap);
                var card = UIFactory.SubPanel(panel.transform, "Class" + i, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, y), new Vector2(cw, 130), new Color(0.09f, 0.07f, 0.12f, 0.95f));
                card.raycastTarget = true;
                classGlows[i] = UIFactory.Image(card.transform, "Glow", ProceduralTextures.GlowSprite(), new Color(0, 0, 0, 0));
                UIFactory.Stretch(classGlows[i].rectTransform, -16, -16, -16, -16);
                // Moving the glow to the first sibling draws it behind the card's face, text and
                // frame.
                classGlows[i].transform.SetAsFirstSibling();
                var face = UIFactory.Image(card.transform, "Face", UITheme.NodeFace(), Color.Lerp(Color.white, ClassColors[i], 0.35f));
                UIFactory.Place(face.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -8), new Vector2(52, 52));
                UIFactory.Stretch(UIFactory.Image(face.transform, "Icon", UIIcons.Get(ClassIcons[i]), Color.white).rectTransform, 8, 8, 8, 8);
                UIFactory.Stretch(UIFactory.Image(face.transform, "Ring", UITheme.NodeRing(), UITheme.Gold).rectTransform, -3, -3, -3, -3);
                var nm = UIFactory.Text(card.transform, "Name", Localization.IsTurkish ? ClassNamesTR[i] : ClassNamesEN[i], 20f, UITheme.GoldBright,
                    TextAlignmentOptions.Center, bold: true);
                classCardNames[i] = nm;
                UIFactory.Place(nm.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -66), new Vector2(180, 26));
                var rl = UIFactory.Text(card.transform, "Role", Localization.IsTurkish ? ClassRolesTR[i] : ClassRolesEN[i], 12f, UITheme.InkDim,
                    TextAlignmentOptions.Center);
                classCardRoles[i] = rl;
                UIFactory.Place(rl.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -92), new Vector2(184, 28));
                // Expects SubPanel to have created a child named "Frame"; Refresh colours that
                // frame and scales its parent, the card.
                classFrames[i] = card.transform.Find("Frame").GetComponent<Image>();
                var btn = card.gameObject.AddComponent<Button>();
                btn.targetGraphic = card;
                // Assigns the id directly rather than through SetClass; idx is always 0..2 here,
                // so no wrapping is needed.
                btn.onClick.AddListener(() => { SoundManager.Play("ui_click", 0.5f, 0.08f); profile.classId = idx; Changed(); });
            }
            y -= 138f;

            var descPlate = UIFactory.Image(panel.transform, "DescPlate", ProceduralTextures.RoundedRectSprite(4, 0f), new Color(0.04f, 0.035f, 0.05f, 0.80f));
            UIFactory.Place(descPlate.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, y), new Vector2(594, 44));
            classDesc = UIFactory.Text(descPlate.transform, "ClassDesc", "", 14f, UITheme.Ink, TextAlignmentOptions.Center);
            classDesc.textWrappingMode = TextWrappingModes.Normal;
            UIFactory.Stretch(classDesc.rectTransform, 8f, 4f, 8f, 4f);
            y -= 54f;

            // APPEARANCE
            UIFactory.SectionTitle(panel.transform, "LookTitle", Localization.Tr("GÖRÜNÜM", "APPEARANCE"), new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, y), new Vector2(300, 26), 18);
            y -= 36f;

            // Gender
            Caption(panel.transform, Localization.Tr("Cinsiyet", "Gender"), y);
            for (int g = 0; g < 2; g++)
            {
                int gi = g;
                // Anchored to the top right: x = -28 - (1 - g) * 154 puts Male at -182 and Female
                // at -28, so Female is the rightmost button.
                genderButtons[g] = UIFactory.StyledButton(
                    panel.transform, "Gender" + g, g == 0 ? Localization.Tr("Erkek", "Male") : Localization.Tr("Kadın", "Female"),
                    new Vector2(1, 1), new Vector2(1, 1), new Vector2(-28f - (1 - g) * 154f, y + 6f), new Vector2(146, 44),
                    () => { profile.SetGender(gi); Changed(); }, UIFactory.ButtonStyle.Normal, 18f);
                // The frame is optional; when the styled button has no "Frame" child the slot
                // stays null and Refresh skips it.
                genderFrames[g] = genderButtons[g].transform.Find("Frame") != null ? genderButtons[g].transform.Find("Frame").GetComponent<Image>() : null;
            }
            y -= 50f;

            // Skin tone
            Caption(panel.transform, Localization.Tr("Ten Rengi", "Skin Tone"), y);
            skinLabel = UIFactory.Text(panel.transform, "SkinName", "", 15, UITheme.Gold, TextAlignmentOptions.Left);
            UIFactory.Place(skinLabel.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, y - 24), new Vector2(180, 20));
            // One swatch per skin tint, placed 58 px apart starting at x 220 (220, 278, 336, 394),
            // each filled from skinCols by the same index.
            skinSwatches = new Image[CharacterProfile.SkinTints.Length];
            Color[] skinCols =
            {
                new Color(0.85f, 0.65f, 0.50f), new Color(0.98f, 0.82f, 0.70f),
                new Color(0.80f, 0.60f, 0.42f), new Color(0.45f, 0.30f, 0.22f),
            };
            for (int s = 0; s < skinSwatches.Length; s++)
            {
                int si = s;
                skinSwatches[s] = Swatch(panel.transform, "Skin" + s, skinCols[s],
                    new Vector2(220f + s * 58f, y + 4f), () => { profile.skin = si; Changed(); });
            }
            y -= 50f;

            // Hair style
            hairLabel = MakeChooser(panel.transform, ref y,
                Localization.Tr("Saç Modeli", "Hair Style"),
                () => { profile.hair = Wrap(profile.hair - 1, HairNames.Length); Changed(); },
                () => { profile.hair = Wrap(profile.hair + 1, HairNames.Length); Changed(); });

            // Hair colour
            Caption(panel.transform, Localization.Tr("Saç Rengi", "Hair Color"), y);
            hairColorLabel = UIFactory.Text(panel.transform, "ColorName", "", 15, UITheme.Gold, TextAlignmentOptions.Left);
            UIFactory.Place(hairColorLabel.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, y - 24), new Vector2(180, 20));
            colorSwatches = new Image[CharacterProfile.HairColors.Length];
            for (int k = 0; k < colorSwatches.Length; k++)
            {
                int ki = k;
                Color c = CharacterProfile.HairColors[k];
                // Each channel is clamped into 0..1 for the swatch fill, so a HairColors entry
                // above 1 is shown at full intensity.
                colorSwatches[k] = Swatch(panel.transform, "Swatch" + k, new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)),
                    new Vector2(220f + k * 58f, y + 4f), () => { profile.hairColor = ki; Changed(); });
            }
            y -= 50f;

            beardRow = UIFactory.Rect(panel.transform, "BeardRow");
            // The row has its own rect and a local bRowY starting at 0, so the chooser inside is
            // laid out relative to the row, and the outer y is moved down separately.
            UIFactory.Place(beardRow, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, y), new Vector2(650, 48));
            float bRowY = 0f;
            beardLabel = MakeChooser(beardRow, ref bRowY,
                Localization.Tr("Sakal", "Beard"),
                () => { profile.beardStyle = Wrap(profile.BeardIndex - 1, HeroOutfits.BeardNames.Length); profile.beard = profile.beardStyle > 0; Changed(); },
                () => { profile.beardStyle = Wrap(profile.BeardIndex + 1, HeroOutfits.BeardNames.Length); profile.beard = profile.beardStyle > 0; Changed(); });
            y -= 48f;

            faceLabel = MakeChooser(panel.transform, ref y,
                Localization.Tr("Yüz", "Face"),
                () => { profile.face = Wrap(profile.face - 1, HeroOutfits.FaceNames.Length); Changed(); },
                () => { profile.face = Wrap(profile.face + 1, HeroOutfits.FaceNames.Length); Changed(); });

            // Body build
            buildLabel = MakeChooser(panel.transform, ref y,
                Localization.Tr("Vücut", "Build"),
                () => { profile.build = Wrap(profile.build - 1, 3); Changed(); },
                () => { profile.build = Wrap(profile.build + 1, 3); Changed(); });

            // Divider, Randomize and Confirm are anchored to the panel bottom, independent of the
            // running y used above.
            UIFactory.DividerLine(panel.transform, "Div", new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 100), 594, UITheme.Gold);
            UIFactory.StyledButton(panel.transform, "Random", Localization.Tr("Rastgele", "Randomize"), new Vector2(0, 0), new Vector2(0, 0), new Vector2(28, 30), new Vector2(180, 58),
                () => { profile.RandomizeAppearance(); Changed(); SoundManager.Play("ui_click", 0.4f, 0.08f); }, UIFactory.ButtonStyle.Ghost, 20f);
            confirmButton = UIFactory.StyledButton(panel.transform, "Confirm", Localization.Tr("Maceraya Başla", "Enter Realm"), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-28, 30), new Vector2(390, 58),
                Confirm, UIFactory.ButtonStyle.Primary, 22f);

            // Rotate controls below the hero preview
            RectTransform rotCtrl = UIFactory.Rect(root.transform, "RotateControls");
            // Placed on root rather than the panel, at the bottom centre of the preview column.
            UIFactory.Place(rotCtrl, new Vector2(0.72f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 32f), new Vector2(360f, 90f));
            UIFactory.Place(
                UIFactory.Text(rotCtrl, "Hint", Localization.Tr("Kahramanı Döndür (Sürükle veya Tuşlar)", "Rotate Hero (Drag or Keys)"), 15f, UITheme.InkDim,
                    TextAlignmentOptions.Center, false, true).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 0f), new Vector2(340f, 24f)
            );

            // Each button press turns the hero a fixed 35 degrees; the left button uses a negative
            // step.
            UIFactory.RoundButton(rotCtrl, "RotL", "<", new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-46f, 26f), 52f, () => Rotate(-35f), new Color(0.14f, 0.11f, 0.16f, 1f), 24f);
            UIFactory.RoundButton(rotCtrl, "RotR", ">", new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(46f, 26f), 52f, () => Rotate(35f), new Color(0.14f, 0.11f, 0.16f, 1f), 24f);
        }

        /// <summary>
        /// The caption text doubles as the GameObject name, so captions with the same text get
        /// objects with the same name.
        /// </summary>
        static void Caption(Transform parent, string text, float y)
        {
            var t = UIFactory.Text(parent, text, text, 18f, UITheme.Ink, TextAlignmentOptions.Left, bold: true);
            UIFactory.Place(t.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, y), new Vector2(180, 30));
        }

        static Image Swatch(Transform parent, string name, Color c, Vector2 pos, Action onClick)
        {
            var sw = UIFactory.Image(parent, name, ProceduralTextures.CircleSprite(128), c);
            sw.raycastTarget = true;
            UIFactory.Place(sw.rectTransform, new Vector2(0, 1), new Vector2(0, 1), pos, new Vector2(44, 44));
            // The hit area is larger than the 44 px swatch, so clicks just outside the visible
            // circle still count.
            UIFactory.HitArea(sw.transform, 56);
            UIFactory.Stretch(UIFactory.Image(sw.transform, "Ring", UITheme.NodeRing(), UITheme.Gold).rectTransform, -3, -3, -3, -3);
            var b = sw.gameObject.AddComponent<Button>();
            b.targetGraphic = sw;
            // The click sound plays before the caller's action, so every swatch sounds the same
            // whatever it changes.
            b.onClick.AddListener(() => { SoundManager.Play("ui_click", 0.4f, 0.08f); onClick(); });
            return sw;
        }

        /// <summary>
        /// Gives a result in 0..n-1 even for negative v, where C#'s % alone would stay negative:
        /// Wrap(-1, 3) = ((-1 % 3) + 3) % 3 = 2. n must not be zero.
        /// </summary>
        static int Wrap(int v, int n) => ((v % n) + n) % n;

        void Rotate(float deg)
        {
            PlayerController pc = PlayerController.Instance;
            // Turns the player object around its own Y axis; when there is no PlayerController
            // instance, rotation does nothing.
            if (pc != null) pc.transform.Rotate(0, deg, 0);
        }

        /// <summary>
        /// Lays out one row, with a left caption, a prev button, a centred value label and a next
        /// button aligned from the right edge, then moves the caller's y down by 48 so the next row
        /// stacks below it.
        /// </summary>
        TextMeshProUGUI MakeChooser(Transform parent, ref float y, string caption, Action prev, Action next)
        {
            Caption(parent, caption, y);
            var p = UIFactory.RoundButton(parent, caption + "_Prev", "<", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-238, y + 6), 42, prev, new Color(0.16f, 0.13f, 0.18f, 1f), 20f);
            UIFactory.HitArea(p.transform, 60);
            var lbl = UIFactory.Text(parent, caption + "_Value", "", 18, UITheme.Gold, TextAlignmentOptions.Center);
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            // Auto-sizing between 13 and 18 points with no wrapping keeps long names on one line
            // inside the 148 px label.
            lbl.enableAutoSizing = true;
            lbl.fontSizeMin = 13f;
            lbl.fontSizeMax = 18f;
            UIFactory.Place(lbl.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-78, y + 4), new Vector2(148, 36));
            var n = UIFactory.RoundButton(parent, caption + "_Next", ">", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-28, y + 6), 42, next, new Color(0.16f, 0.13f, 0.18f, 1f), 20f);
            UIFactory.HitArea(n.transform, 60);
            y -= 48f;
            return lbl;
        }

        TMP_InputField MakeInputField(Transform parent, Vector2 pos, Vector2 size)
        {
            Image bg = UIFactory.Image(parent, "NameField", UITheme.SlotInset(), new Color(0.7f, 0.65f, 0.7f, 1f));
            bg.type = Image.Type.Sliced;
            bg.raycastTarget = true;
            UIFactory.Place(bg.rectTransform, new Vector2(0, 1), new Vector2(0, 1), pos, size);
            var frame = UIFactory.Image(bg.transform, "Frame", UITheme.SlotFrame(), UITheme.GoldDim);
            frame.type = Image.Type.Sliced;
            frame.fillCenter = false;
            UIFactory.Stretch(frame.rectTransform, 0, 0, 0, 0);
            // The input component sits on the background image, which also serves as its target
            // graphic for hover and press tint.
            TMP_InputField input = bg.gameObject.AddComponent<TMP_InputField>();
            RectTransform viewport = UIFactory.Rect(bg.transform, "TextArea");
            UIFactory.Stretch(viewport, 16, 8, 16, 8);
            // RectMask2D clips the typed text to the inset viewport, so long input scrolls inside
            // the field instead of spilling over the frame.
            viewport.gameObject.AddComponent<RectMask2D>();
            var ph = UIFactory.Text(viewport, "Placeholder", Localization.Tr("İsim gir...", "Enter hero name..."), 22, UITheme.InkDim, TextAlignmentOptions.Left);
            UIFactory.Stretch(ph.rectTransform, 0, 0, 0, 0);
            var txt = UIFactory.Text(viewport, "Text", "", 22, UITheme.Ink, TextAlignmentOptions.Left);
            UIFactory.Stretch(txt.rectTransform, 0, 0, 0, 0);
            // TMP_InputField draws nothing until its viewport, text component and placeholder are
            // assigned.
            input.textViewport = viewport;
            input.textComponent = txt;
            input.placeholder = ph;
            input.targetGraphic = bg;
            input.caretColor = UITheme.Gold;
            input.selectionColor = new Color(UITheme.Gold.r, UITheme.Gold.g, UITheme.Gold.b, 0.4f);
            input.pointSize = 22f;
            return input;
        }

        /// <summary>
        /// Forwards horizontal drag movement from the EventSystem to whoever subscribed; it does no
        /// rotation itself.
        /// </summary>
        class TurntableDrag : MonoBehaviour, IDragHandler
        {
            public System.Action<float> OnDragHorizontal;
            public void OnDrag(PointerEventData eventData)
            {
                // delta.x is the pointer movement in screen pixels since the last drag event,
                // positive to the right.
                OnDragHorizontal?.Invoke(eventData.delta.x);
            }
        }
    }
}
