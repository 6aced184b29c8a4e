/*
 * Builds the whole in-game HUD at runtime on five sorted canvases and drives it every frame with
 * unscaled time, so it keeps animating while the world is paused. BindPlayer caches the player's
 * stats, health, skills, inventory, equipment and skill tree and subscribes to their events;
 * Rebind and UnbindPlayer undo those subscriptions before the player changes. Update polls the
 * orbs, skill cluster, interact prompt, safe-area state, world floaters, notification lanes,
 * panels and keyboard shortcuts. Every panel, dialogue or death change goes through
 * OnPanelStateChanged, which alone derives player input, Time.timeScale and control visibility
 * from what is open. Notify, ShowBanner and the NotifyLoot overloads sort incoming text by prefix
 * and keyword into gold, loot, toast, boss and level-up lanes.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MMO
{
    /// <summary>
    /// Player HUD: orbs, skill cluster, floating numbers, nameplates, notifications,
    /// dialogue and the menu panels.
    /// </summary>
    public class HUD : MonoBehaviour
    {
        /// <summary>
        /// Awake overwrites this with the newest HUD; OnDestroy clears it only while it still
        /// points at the instance being destroyed, so tearing down an older HUD cannot null out a
        /// newer one.
        /// </summary>
        public static HUD Instance { get; private set; }

        /// <summary>
        /// Created in Build with sort orders 5, 10, 20, 30 and 40 in the order listed, so floaters
        /// and nameplates draw under the HUD, which draws under panels, then toasts, then modals.
        /// </summary>
        Canvas worldCanvas, hudCanvas, panelCanvas, toastCanvas, modalCanvas;
        /// <summary>
        /// hudSafe and toastSafe are safe-area roots from UIFactory.SafeRoot; most widgets parent
        /// to hudSafe, so the positions used in this class are in hudSafe units.
        /// </summary>
        RectTransform worldRoot, hudRoot, hudSafe, panelRoot, toastSafe, modalRoot;
        Camera cam;
        /// <summary>
        /// player and the five fields after it stay null until a PlayerController exists; Update
        /// keeps calling BindPlayer every frame until one is found.
        /// </summary>
        PlayerController player;
        CharacterStats stats;
        Health health;
        SkillExecutor skills;
        Inventory inventory;
        Equipment equipment;
        /// <summary>
        /// Held apart from player so UnbindPlayer can unsubscribe from the exact SkillTree instance
        /// it subscribed to, even after player has changed.
        /// </summary>
        SkillTree boundTree;

        /// <summary>
        /// Helpers created in Build. Update calls notes, tracker, combo, buffTray, onboarding,
        /// death and confirm without null checks, so Build must have run before Update gets past
        /// the player check.
        /// </summary>
        HudNotifications notes;
        HudCombatText combatText;
        HudNameplates nameplates;
        HudBuffTray buffTray;
        HudComboBadge combo;
        HudQuestTracker tracker;
        HudOnboarding onboarding;
        DeathScreen death;
        PauseMenu pause;
        ConfirmDialog confirm;

        void Awake()
        {
            Instance = this;
        }
        /// <summary>
        /// The order matters: BindPlayer runs before Build because MakeSkillButton reads the class
        /// id and BuildSkillBar reads the skill tree and evade skill. ApplySettings runs last
        /// because it touches fpsText and the joystick and calls OnPanelStateChanged, which all
        /// need built widgets.
        /// </summary>
        void Start()
        {
            cam = Camera.main;
            UIFactory.EnsureEventSystem();
            BindPlayer();
            Build();
            Health.AnyDamaged += OnAnyDamaged;
            UISettings.Changed += ApplySettings;
            Localization.OnLanguageChanged += UpdateTopRightLabels;
            ApplySettings();
        }

        /// <summary>
        /// Health.AnyDamaged, UISettings.Changed and Localization.OnLanguageChanged are static
        /// events, so they would keep calling into this destroyed HUD unless removed here.
        /// </summary>
        void OnDestroy()
        {
            Health.AnyDamaged -= OnAnyDamaged;
            UISettings.Changed -= ApplySettings;
            Localization.OnLanguageChanged -= UpdateTopRightLabels;
            UnbindPlayer();
            if (tracker != null) tracker.Unbind();
            if (stashPanel != null) stashPanel.Detach();
            if (shopPanel != null) shopPanel.Detach();
            if (fastTravelPanel != null) fastTravelPanel.Detach();
            // Never leave the game frozen if the HUD is rebuilt or the scene unloads.
            if (pausedByUI) { pausedByUI = false; Time.timeScale = 1f; }
            // Drops every press the HUD registered so no touch stays marked as held after
            // teardown.
            UITouchRegistry.Clear();
            if (Instance == this) Instance = null;
        }

        public PlayerController Player => player;   // cached in Start()/Rebind()
        public Camera WorldCamera => cam;
        /// <summary>
        /// Returns null for overlay canvases, which is the camera RectTransformUtility expects for
        /// screen-space overlay; otherwise returns the canvas's own world camera.
        /// </summary>
        public Camera HudCanvasCamera =>
            (hudCanvas == null || hudCanvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : hudCanvas.worldCamera;
        /// <summary>
        /// False whenever the HUD canvas is inactive in the hierarchy, even if SetControlsVisible
        /// last passed true.
        /// </summary>
        public bool ControlsVisible => controlsVisible && hudCanvas != null && hudCanvas.gameObject.activeInHierarchy;
        public bool DialogueOpen => dialoguePanel != null && dialoguePanel.activeSelf;
        /// <summary>
        /// The Max keeps the sentinel from reaching callers, who see 0 until UpdateOrbs has counted
        /// the bag.
        /// </summary>
        public int PotionCount => Mathf.Max(0, potions); // -1 while unknown
        public int NewItemCount => newItemCount;
        public IInteractable CurrentInteract => interactTarget;
        /// <summary>
        /// These rect accessors return null before Build and for the moment BuildSkillBar has
        /// nulled mainButton and dodgeButton before recreating them.
        /// </summary>
        public RectTransform MainButtonRect => mainButton != null ? mainButton.rt : null;
        public RectTransform EvadeButtonRect => dodgeButton != null ? dodgeButton.rt : null;
        public RectTransform PotionButtonRect => potionRt;
        public RectTransform BagButtonRect => bagRt;
        public RectTransform SkillsButtonRect => skillsRt;
        public RectTransform InteractRect => interactButton != null ? interactButton.GetComponent<RectTransform>() : null;
        public RectTransform JoystickRect => joystick != null ? joystick.baseRect : null;
        public RectTransform TrackerRect => tracker == null ? null : tracker.Root;
        /// <summary>
        /// True for the potion button or any skill button rect; skillButtons holds Main and Evade
        /// as well as the four bar slots, so those count too.
        /// </summary>
        public bool IsClusterControl(RectTransform rt)
        {
            if (rt == null) return false;
            if (rt == potionRt) return true;
            foreach (var b in skillButtons) if (b != null && b.rt == rt) return true;
            return false;
        }
        /// <summary>Highest point of the visible skill cluster, in hudSafe coordinates.</summary>
        public float SkillClusterTop
        {
            // The buttons have a centre pivot and a bottom anchor, so each top edge is the
            // anchored y plus half the height. Main gives 210 + 88 = 298; the bar slot at 75° sits
            // at 210 + sin 75° × 205 ≈ 408, giving a top of about 462. The value uses basePos, so
            // pop scaling does not move it. Hidden buttons are skipped, and with nothing visible
            // the result is 0.
            get
            {
                float top = 0f;
                foreach (var b in skillButtons)
                {
                    if (b == null || b.root == null || !b.root.activeSelf) continue;
                    top = Mathf.Max(top, b.basePos.y + b.rt.sizeDelta.y * 0.5f);
                }
                if (potionRt != null && potionRt.gameObject.activeSelf)
                    top = Mathf.Max(top, potionRt.anchoredPosition.y + potionRt.sizeDelta.y * 0.5f);
                return top;
            }
        }

        // ---------- panel-only coop host freeze ----------
        bool heldByServer;

        // ================================================================== bind

        public void Rebind()
        {
            UnbindPlayer();
            player = null;
            stats = null;
            health = null;
            skills = null;
            inventory = null;
            equipment = null;
            BindPlayer();
            if (hudRoot != null) BuildSkillBar();
            lastHp = lastMp = lastXp = lastLevel = lastGold = -1;
            lastName = null;
            potionsDirty = true;
            if (combatText != null) combatText.Clear();
            if (nameplates != null) nameplates.Clear();
        }

        /// <summary>
        /// Uses the PlayerController singleton first and falls back to a scene search. Each
        /// subscription removes the handler before adding it, so repeated calls from Update or
        /// Rebind leave exactly one subscription per event.
        /// </summary>
        void BindPlayer()
        {
            player = PlayerController.Instance;
            if (player == null) player = FindFirstObjectByType<PlayerController>();
            if (player == null) return;
            stats = player.Stats;
            health = player.Health;
            skills = player.Skills;
            inventory = player.Inventory;
            equipment = player.Equipment;
            if (skills != null)
            {
                skills.OnCastFailed -= OnCastFailedHandler;
                skills.OnCastFailed += OnCastFailedHandler;
                skills.OnSkillCast -= OnSkillCastHandler;
                skills.OnSkillCast += OnSkillCastHandler;
            }
            boundTree = player.GetComponent<SkillTree>();
            if (boundTree != null)
            {
                boundTree.OnChanged -= OnTreeChangedHandler;
                boundTree.OnChanged += OnTreeChangedHandler;
                boundTree.OnSkillUnlocked -= OnSkillUnlockedHandler;
                boundTree.OnSkillUnlocked += OnSkillUnlockedHandler;
            }
            if (equipment != null)
            {
                equipment.OnSlotChanged -= OnEquipChangedForSkills;
                equipment.OnSlotChanged += OnEquipChangedForSkills;
            }
            // Starts the 2 s window in which OnInventoryChanged treats everything in the bag as
            // already seen.
            boundAt = Time.unscaledTime;
            if (inventory != null)
            {
                inventory.OnChanged -= OnInventoryChanged;
                inventory.OnChanged += OnInventoryChanged;
                // Whatever is already in the bag when binding counts as seen.
                seenItems.Clear();
                foreach (var q in inventory.items)
                    if (q != null && !string.IsNullOrEmpty(q.uid)) seenItems.Add(q.uid);
                newItemCount = 0;
            }
            potionsDirty = true;
        }

        /// <summary>
        /// Only removes handlers and clears boundTree; the other cached components are nulled by
        /// Rebind afterwards.
        /// </summary>
        void UnbindPlayer()
        {
            if (skills != null)
            {
                skills.OnCastFailed -= OnCastFailedHandler;
                skills.OnSkillCast -= OnSkillCastHandler;
            }
            if (boundTree != null)
            {
                boundTree.OnChanged -= OnTreeChangedHandler;
                boundTree.OnSkillUnlocked -= OnSkillUnlockedHandler;
            }
            if (equipment != null) equipment.OnSlotChanged -= OnEquipChangedForSkills;
            if (inventory != null) inventory.OnChanged -= OnInventoryChanged;
            boundTree = null;
        }

        // ================================================================== build

        RectTransform controlsRoot, clusterRoot;
        /// <summary>
        /// controlsCg hides the joystick, skill cluster and interact button together; orbsCg fades
        /// the orbs behind dialogue; hudGroup and worldGroup blank whole canvases while a
        /// full-screen panel, pause or death is up.
        /// </summary>
        CanvasGroup controlsCg, orbsCg, hudGroup, worldGroup;
        /// <summary>
        /// Last state UpdatePanelFocus applied, so the CanvasGroups are written only when the state
        /// changes.
        /// </summary>
        bool hudHiddenForPanel;
        TextMeshProUGUI evadeCaption;
        Image hpFill, mpFill, xpFill, hpGlow, mpGlow, xpFlash;
        // Shield arc: a bubble over the health fill plus a ring around the orb.
        // shieldShown rises at 4/s and decays at 1.5/s toward the current shield.
        Image hpShieldRing, hpShieldBubble;
        float shieldShown;

        /// <summary>
        /// Returns early when the value is unchanged, so repeated hold requests do not recompute
        /// panel state.
        /// </summary>
        public void HoldWorld(bool hold)
        {
            if (heldByServer == hold) return;
            heldByServer = hold;
            // Freezes the world through the same pause path the panels use.
            OnPanelStateChanged();
        }

        TextMeshProUGUI hpText, mpText, levelText, xpText, nameText, goldText, fpsText;
        TextMeshProUGUI xpGainText;
        Image classIcon;
        /// <summary>
        /// Running total shown in xpGainText while ShowXpGain's 1.2 s merge window is open.
        /// </summary>
        int xpGainSum;
        string lastName;
        /// <summary>
        /// Unscaled time of the next UpdateSafeArea poll; ShowZoneTitle pushes it 4 s out.
        /// </summary>
        float nextSafeCheck;

        /// <summary>
        /// Set by OnSkillUnlockedHandler and consumed once at the end of UpdateSkills, which
        /// flashes and pops the matching button and then clears it.
        /// </summary>
        SkillDefinition pulseSkill;
        // Main near the lower-right corner, Evade below and right of it, the four bar
        // skills on an arc around Main.
        static readonly Vector2 MainPos = new Vector2(-235f, 210f);
        static readonly Vector2 EvadePos = new Vector2(-95f, 95f);
        /// <summary>
        /// Width of the bottom-right strip in which Update makes combat numbers avoid the controls.
        /// </summary>
        const float ClusterAvoidW = 540f;  // in hudSafe units
        const float MainSize = 176f;
        const float SkillSize = 108f;
        const float EvadeSize = 106f;
        const float ArcRadius = 205f;
        /// <summary>
        /// ArcPos puts each slot at MainPos plus 205 units along the given angle. For example, 195°
        /// gives about (-433, 157), left of Main and slightly lower, and 75° gives about (-182,
        /// 408), above and to the right.
        /// </summary>
        static readonly float[] ArcAngles = { 195f, 155f, 115f, 75f }; // bar index order: skill1..skill4

        SkillButton mainButton, dodgeButton;
        SkillDefinition dodgeSkill;
        // Charge pips along the bottom of the Evade button; -1 forces the first refresh.
        Image[] evadePips;
        Image evadeRecharge;
        int lastEvadeCharges = -1;
        /// <summary>
        /// Slot ids joined as "id|id|-|-|" for the four bar slots the current buttons were built
        /// from. CurrentBarSignature builds the same string so that tree events rebuild the bar
        /// only when a slot really changed.
        /// </summary>
        string barSignature = "";
        bool attackHeld;
        /// <summary>
        /// int.MinValue means no hold. ReleaseAttack restores it, and OnMainUp only lets the
        /// pointer that started the hold end it.
        /// </summary>
        int attackPointer = int.MinValue;
        int attackTouch = -1; // new-Input-System touchId for this hold; -1 = not a touch
        /// <summary>
        /// Last unscaled time each key or reason was shown. RateLimitedToast and
        /// OnCastFailedHandler share it, so one reason string throttles both.
        /// </summary>
        readonly Dictionary<string, float> failToastTime = new Dictionary<string, float>();

        RectTransform potionRt;
        Image potionCd, potionGlow;
        TextMeshProUGUI potionCount;
        int potions = -1;
        /// <summary>
        /// Health and mana potions each keep their own end time but both use this 4 s length.
        /// </summary>
        const float PotionCooldown = 4f;
        /// <summary>
        /// Measured in Time.time, which is scaled, so the cooldown does not run down while the HUD
        /// holds timeScale at 0.
        /// </summary>
        float potionCooldownEnd;
        float manaPotionCooldownEnd;
        /// <summary>
        /// Set by inventory changes, level-ups, drinking and binding; UpdateOrbs recounts the
        /// health potions only when this is set.
        /// </summary>
        bool potionsDirty = true;

        Button interactButton;
        TextMeshProUGUI interactText;
        Image interactIcon;
        IInteractable interactTarget;
        /// <summary>
        /// True while the Main button shows the interact face instead of the basic attack.
        /// UpdateInteract switches it, and BuildSkillBar resets it because the face belongs to the
        /// destroyed button.
        /// </summary>
        bool interactMode;
        /// <summary>
        /// Unscaled time of the next interact-mode check; 0 forces a check on the next frame.
        /// </summary>
        float nextInteractCheck;
        float nextPromptRefresh;
        TextMeshProUGUI mainLabel;
        Image mainInteractIcon;
        Image mainChip;
        TextMeshProUGUI mainChipText;

        Button skillsButton, bagButton, mapButton, menuButton;
        Image skillBadge, bagBadge;
        TextMeshProUGUI skillBadgeText, bagBadgeText;
        TextMeshProUGUI menuBtnLbl, bagBtnLbl, skillsBtnLbl, mapBtnLbl;
        /// <summary>
        /// Item uids counted as seen. Only equippable items that are not in this set add to
        /// newItemCount.
        /// </summary>
        readonly HashSet<string> seenItems = new HashSet<string>();
        int newItemCount;
        /// <summary>
        /// Starts at -10 so the 2 s grace window in OnInventoryChanged cannot be active before the
        /// first bind.
        /// </summary>
        float boundAt = -10f;
        RectTransform bagRt, skillsRt;

        CharacterPanel characterPanel;
        SkillPanel skillPanel;
        ShopPanel shopPanel;
        Minimap minimap;
        /// <summary>
        /// Created on first use in ToggleMap; every other panel is created in Build.
        /// </summary>
        MapPanel mapPanel;
        UpgradePanel upgradePanel;
        StashPanel stashPanel;
        QuestLogPanel questLog;
        BestiaryPanel bestiary;
        FastTravelPanel fastTravelPanel;
        public bool MinimapReady => minimap != null && minimap.HasTexture;

        /// <summary>
        /// A dialogue button's action is kept here until that button fires. The handlers clear it
        /// before invoking, so one press runs it at most once.
        /// </summary>
        System.Action dialogueAcceptAction;
        System.Action dialogueTurnInAction;
        GameObject dialoguePanel;
        TextMeshProUGUI dialogueName, dialogueText, dialogueReward;
        Button dialogueAccept, dialogueTurnIn, dialogueClose;
        /// <summary>
        /// Set by OpenDialogue(npc) after the generic overload has cleared it, so it is non-null
        /// only for NPC-driven dialogue.
        /// </summary>
        NpcInteractable dialogueNpc;
        RectTransform dialogueRt;

        VirtualJoystick joystick;
        /// <summary>
        /// True while this HUD is the one holding timeScale at 0. OnPanelStateChanged writes
        /// Time.timeScale only when this flag flips.
        /// </summary>
        bool pausedByUI;

        float fpsTimer;
        int fpsFrames;
        /// <summary>
        /// Reused every frame for the banner corners, so no array is allocated per frame.
        /// </summary>
        readonly Vector3[] bandCorners = new Vector3[4];

        /// <summary>
        /// Builds the canvases first, then the safe roots, then the widgets. The joystick, orbs,
        /// potion, skill bar and interact button parent under controlsRoot, so one CanvasGroup
        /// there hides all of them. Panels and helpers receive this HUD and their parent root.
        /// </summary>
        void Build()
        {
            worldCanvas = UIFactory.CreateCanvas("WorldCanvas", 5);
            worldRoot = worldCanvas.GetComponent<RectTransform>();
            hudCanvas = UIFactory.CreateCanvas("HudCanvas", 10);
            hudRoot = hudCanvas.GetComponent<RectTransform>();
            panelCanvas = UIFactory.CreateCanvas("PanelCanvas", 20);
            panelRoot = panelCanvas.GetComponent<RectTransform>();
            toastCanvas = UIFactory.CreateCanvas("ToastCanvas", 30);
            modalCanvas = UIFactory.CreateCanvas("ModalCanvas", 40);
            modalRoot = modalCanvas.GetComponent<RectTransform>();
            // Parenting the canvases under the HUD object means they are destroyed together with
            // it.
            foreach (var c in new[] { worldCanvas, hudCanvas, panelCanvas, toastCanvas, modalCanvas })
                c.transform.SetParent(transform, false);
            // World numbers and toasts never take input.
            worldCanvas.GetComponent<GraphicRaycaster>().enabled = false;
            toastCanvas.GetComponent<GraphicRaycaster>().enabled = false;

            // Used by UpdatePanelFocus to fade and un-block the whole HUD canvas.
            hudGroup = hudCanvas.gameObject.AddComponent<CanvasGroup>();
            worldGroup = worldCanvas.gameObject.AddComponent<CanvasGroup>();
            // The world canvas never takes pointer input, so nameplates and floaters cannot
            // swallow taps.
            worldGroup.blocksRaycasts = false;
            worldGroup.interactable = false;

            hudSafe = UIFactory.SafeRoot(hudRoot, "Safe");
            toastSafe = UIFactory.SafeRoot(toastCanvas.GetComponent<RectTransform>(), "Safe");

            // HudCombatText gets WorldToCanvas to project world positions into the canvases it
            // draws on.
            combatText = new HudCombatText(worldRoot, hudRoot, WorldToCanvas);

            controlsRoot = UIFactory.Rect(hudSafe, "Controls");
            UIFactory.Stretch(controlsRoot, 0f, 0f, 0f, 0f);
            controlsCg = controlsRoot.gameObject.AddComponent<CanvasGroup>();

            BuildJoystick();
            BuildOrbs();
            BuildTopLeft();
            BuildTopRight();

            clusterRoot = UIFactory.Rect(controlsRoot, "SkillCluster");
            UIFactory.Stretch(clusterRoot, 0f, 0f, 0f, 0f);
            UIFactory.NestedCanvas(clusterRoot.gameObject, true);
            BuildPotion();
            BuildSkillBar();
            BuildInteract();

            nameplates = new HudNameplates(this, worldRoot, hudSafe, WorldToCanvas);
            // The buff tray sits at y -124; Update moves the tracker between -206 and -124
            // depending on whether any buffs are shown.
            buffTray = new HudBuffTray(hudSafe, new Vector2(24f, -124f));
            tracker = new HudQuestTracker(this, hudSafe, new Vector2(20f, -206f));
            combo = new HudComboBadge(hudSafe);
            // The lambda reads the death screen live, so later changes to death are seen without
            // rebuilding notes.
            notes = new HudNotifications(toastSafe, hudSafe, () => death != null && death.IsOpen);
            minimap = new Minimap(hudSafe, new Vector2(-22f, -22f), 192f);
            // Tapping the minimap runs the same path as the map button and the M key.
            minimap.SetTapAction(ToggleMap);

            BuildDialogue();
            characterPanel = new CharacterPanel(panelRoot, this);
            skillPanel = new SkillPanel(panelRoot, this);
            shopPanel = new ShopPanel(panelRoot, this);
            upgradePanel = new UpgradePanel(panelRoot, this);
            stashPanel = new StashPanel(panelRoot, this);
            questLog = new QuestLogPanel(panelRoot, this);
            bestiary = new BestiaryPanel(panelRoot, this);
            fastTravelPanel = new FastTravelPanel(panelRoot, this);
            pause = new PauseMenu(this, panelRoot);
            death = new DeathScreen(this, panelRoot);
            confirm = new ConfirmDialog(modalRoot);
            onboarding = new HudOnboarding(this, hudSafe);
            // Ask and Alert also reactivate this canvas, because SetVisible(false) can turn it
            // off.
            modalCanvas.gameObject.SetActive(true);
        }

        /// <summary>
        /// Runs on Start and whenever UISettings.Changed fires. It ends with OnPanelStateChanged
        /// because the PauseInMenus setting changes whether panels freeze the world.
        /// </summary>
        void ApplySettings()
        {
            if (fpsText != null) fpsText.gameObject.SetActive(UISettings.ShowFps);
            if (joystick != null) joystick.fixedMode = UISettings.FixedJoystick;
            UpdateTopRightLabels();
            OnPanelStateChanged();
        }

        /// <summary>
        /// The zone is a transparent image covering the lower-left 42% by 64% of the controls area;
        /// raycastTarget makes a touch anywhere inside it reach the VirtualJoystick. The visuals'
        /// CanvasGroup blocks no raycasts, so the base and knob never take the zone's pointer
        /// events.
        /// </summary>
        void BuildJoystick()
        {
            var zone = UIFactory.Image(controlsRoot, "JoystickZone", null, new Color(0f, 0f, 0f, 0f));
            zone.raycastTarget = true;
            var zoneRt = zone.rectTransform;
            zoneRt.pivot = Vector2.zero;
            UIFactory.Anchors(zoneRt, Vector2.zero, new Vector2(0.42f, 0.64f), null, null);
            joystick = zone.gameObject.AddComponent<VirtualJoystick>();

            var visuals = new GameObject("JoystickVisuals", typeof(RectTransform), typeof(CanvasGroup));
            visuals.transform.SetParent(zone.transform, false);
            UIFactory.Stretch(visuals.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            UIFactory.NestedCanvas(visuals, false);
            var visualsCg = visuals.GetComponent<CanvasGroup>();
            visualsCg.blocksRaycasts = false;
            visualsCg.interactable = false;

            var stickBase = UIFactory.Image(visuals.transform, "Base", ProceduralTextures.RingSprite(0.84f, 0.97f),
                new Color(1f, 0.95f, 0.85f, 0.6f));
            UIFactory.Place(stickBase.rectTransform, Vector2.zero, new Vector2(0.5f, 0.5f),
                new Vector2(250f, 240f), new Vector2(260f, 260f));
            var baseFill = UIFactory.Image(stickBase.transform, "BaseFill", ProceduralTextures.CircleSprite(128),
                new Color(0f, 0f, 0f, 0.28f));
            UIFactory.Stretch(baseFill.rectTransform, 8f, 8f, 8f, 8f);

            // Four direction chevrons around the base.
            for (int i = 0; i < 4; i++)
            {
                var dir = UIFactory.Image(stickBase.transform, "Dir", UIIcons.Get("chevdown"),
                    new Color(1f, 0.9f, 0.7f, 0.45f)).rectTransform;
                dir.anchorMin = dir.anchorMax = new Vector2(0.5f, 0.5f);
                dir.sizeDelta = new Vector2(26f, 26f);
                // The chevrons go round in 90° steps: i = 0 sits 100 units below the centre with
                // no rotation, i = 1 sits to the right turned 90°, i = 2 above and i = 3 to the
                // left, so each down-pointing chevron is turned to face outward.
                float ang = i * 90f * Mathf.Deg2Rad;
                dir.anchoredPosition = new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang)) * 100f;
                dir.localRotation = Quaternion.Euler(0f, 0f, i * 90f);
            }

            var knob = UIFactory.Image(visuals.transform, "Knob", ProceduralTextures.CircleSprite(128),
                new Color(0.92f, 0.86f, 0.72f, 0.92f));
            UIFactory.Place(knob.rectTransform, Vector2.zero, new Vector2(0.5f, 0.5f),
                new Vector2(250f, 240f), new Vector2(104f, 104f));
            var knobRing = UIFactory.Image(knob.transform, "KnobRing", ProceduralTextures.RingSprite(0.8f, 0.96f), UIFactory.GoldDark);
            UIFactory.Stretch(knobRing.rectTransform, 0f, 0f, 0f, 0f);

            joystick.baseRect = stickBase.rectTransform;
            joystick.knobRect = knob.rectTransform;
            joystick.visuals = visualsCg;
            joystick.radius = 120f;
            joystick.fixedMode = UISettings.FixedJoystick;
        }

        /// <summary>
        /// Children are drawn in the order they are created: the glow behind the orb, then the
        /// fill, gloss, rings and text on top. The fill is a vertical fill from the bottom, so
        /// fillAmount is the shown fraction. The orb is returned so the caller can add the shield
        /// layers to it.
        /// </summary>
        Image BuildOrb(Transform parent, string name, Vector2 pos, Color color,
            out Image fill, out TextMeshProUGUI text, out Image glow)
        {
            glow = UIFactory.Image(parent, name + "Glow", ProceduralTextures.GlowSprite(),
                new Color(color.r, color.g, color.b, 0.45f));
            UIFactory.Place(glow.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f), pos, new Vector2(230f, 230f));

            var orb = UIFactory.Image(parent, name, ProceduralTextures.CircleSprite(128), new Color(0.04f, 0.03f, 0.05f, 0.98f));
            UIFactory.Place(orb.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f), pos, new Vector2(136f, 136f));

            fill = UIFactory.Image(orb.transform, "Fill", UITheme.OrbLiquidCore(), color);
            UIFactory.Stretch(fill.rectTransform, 7f, 7f, 7f, 7f);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            fill.fillOrigin = (int)Image.OriginVertical.Bottom;
            fill.fillAmount = 1f;

            var gloss = UIFactory.Image(orb.transform, "Gloss", ProceduralTextures.SoftCircleSprite(128), new Color(1f, 1f, 1f, 0.24f));
            UIFactory.Place(gloss.rectTransform, new Vector2(0.5f, 0.72f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(86f, 48f));
            gloss.raycastTarget = false;

            var outer = UIFactory.Image(orb.transform, "OuterRing", ProceduralTextures.RingSprite(0.89f, 0.995f), UIFactory.Gold);
            outer.raycastTarget = false;
            UIFactory.Stretch(outer.rectTransform, -4f, -4f, -4f, -4f);
            var inner = UIFactory.Image(orb.transform, "InnerRing", ProceduralTextures.RingSprite(0.82f, 0.88f), UITheme.GoldDim);
            inner.raycastTarget = false;
            UIFactory.Stretch(inner.rectTransform, -2f, -2f, -2f, -2f);

            text = UIFactory.Text(orb.transform, "Text", "", 24f, Color.white, TextAlignmentOptions.Center, false, true);
            text.fontStyle = FontStyles.Bold;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMin = 16f;
            text.fontSizeMax = 24f;
            UIFactory.Stretch(text.rectTransform, 8f, 0f, 8f, 0f);
            return orb;
        }

        void BuildOrbs()
        {
            var root = UIFactory.Rect(hudSafe, "Orbs");
            UIFactory.Stretch(root, 0f, 0f, 0f, 0f);
            UIFactory.NestedCanvas(root.gameObject, false);
            orbsCg = root.gameObject.AddComponent<CanvasGroup>();
            // The orbs block no raycasts, so taps over them pass through to the controls
            // underneath.
            orbsCg.blocksRaycasts = false;
            orbsCg.interactable = false;

            // The orbs sit 154 units either side of the bottom centre, flanking the level badge
            // and the XP bar.
            var hpOrb = BuildOrb(root, "HealthOrb", new Vector2(-154f, 100f), UIFactory.HealthRed, out hpFill, out hpText, out hpGlow);
            BuildOrb(root, "ManaOrb", new Vector2(154f, 100f), UIFactory.ManaBlue, out mpFill, out mpText, out mpGlow);

            hpShieldBubble = UIFactory.Image(hpOrb.transform, "ShieldBubble", ProceduralTextures.SoftCircleSprite(128),
                new Color(0.55f, 0.85f, 1f, 0.36f));
            UIFactory.Stretch(hpShieldBubble.rectTransform, 4f, 4f, 4f, 4f);
            hpShieldBubble.raycastTarget = false;
            // Placed directly after the fill so the bubble tints the liquid but stays under the
            // gloss, the rings and the text.
            hpShieldBubble.transform.SetSiblingIndex(hpFill.transform.GetSiblingIndex() + 1);

            hpShieldRing = UIFactory.Image(hpOrb.transform, "ShieldRing", ProceduralTextures.RingSprite(0.86f, 0.99f),
                new Color(0.62f, 0.9f, 1f, 0.95f));
            UIFactory.Stretch(hpShieldRing.rectTransform, -13f, -13f, -13f, -13f);
            hpShieldRing.raycastTarget = false;
            // A radial ring filling clockwise from the bottom; UpdateOrbs sets fillAmount to
            // shieldShown. The ring and the bubble start hidden and are shown together.
            hpShieldRing.type = Image.Type.Filled;
            hpShieldRing.fillMethod = Image.FillMethod.Radial360;
            hpShieldRing.fillOrigin = (int)Image.Origin360.Bottom;
            hpShieldRing.fillClockwise = true;
            hpShieldRing.fillAmount = 0f;
            hpShieldBubble.gameObject.SetActive(false);
            hpShieldRing.gameObject.SetActive(false);

            var xpBar = UIFactory.Bar(root, "XpBar", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 6f), new Vector2(640f, 12f), new Color(0.96f, 0.78f, 0.28f, 0.98f), out xpFill);
            var xpFrame = UIFactory.Image(xpBar.transform, "Frame", ProceduralTextures.RoundedRectSprite(6, 2f), UIFactory.GoldDark);
            xpFrame.fillCenter = false;
            UIFactory.Stretch(xpFrame.rectTransform, -1f, -1f, -1f, -1f);
            // XP flash glow; it starts at alpha 0. ShowXpGain and ShowLevelUp raise it, and
            // UpdateOrbs fades it out.
            xpFlash = UIFactory.Image(xpBar.transform, "Flash", ProceduralTextures.GlowSprite(), new Color(1f, 0.9f, 0.5f, 0f));
            UIFactory.Stretch(xpFlash.rectTransform, -20f, -20f, -20f, -20f);

            var xpPlate = UIFactory.Plate(root, "XpPlate", new Color(0.02f, 0.015f, 0.03f, 0.65f));
            UIFactory.Place(xpPlate.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 22f), new Vector2(196f, 26f));
            var plateFrame = UIFactory.Image(xpPlate.transform, "Frame", UITheme.ThinFrame(), new Color(0.85f, 0.72f, 0.38f, 0.4f));
            plateFrame.fillCenter = false;
            UIFactory.Stretch(plateFrame.rectTransform, 0f, 0f, 0f, 0f);

            xpText = UIFactory.Text(root, "XpText", "", 16f, new Color(1f, 0.92f, 0.7f), TextAlignmentOptions.Center, false, true);
            UIFactory.Place(xpText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 23f), new Vector2(180f, 24f));
            xpGainText = UIFactory.Text(root, "XpGain", "", 20f, new Color(0.82f, 0.72f, 1f), TextAlignmentOptions.Center, false, true);
            xpGainText.fontStyle = FontStyles.Bold;
            UIFactory.Place(xpGainText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 48f), new Vector2(220f, 26f));

            var badge = UIFactory.Image(root, "LevelBadge", ProceduralTextures.CircleSprite(128), new Color(0.06f, 0.045f, 0.07f, 0.98f));
            UIFactory.Place(badge.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 106f), new Vector2(74f, 74f));
            badge.raycastTarget = false;
            var badgeOuter = UIFactory.Image(badge.transform, "OuterRing", ProceduralTextures.RingSprite(0.86f, 0.99f), UIFactory.Gold);
            UIFactory.Stretch(badgeOuter.rectTransform, -5f, -5f, -5f, -5f);
            var badgeInner = UIFactory.Image(badge.transform, "InnerRing", ProceduralTextures.RingSprite(0.72f, 0.8f), UITheme.GoldDim);
            UIFactory.Stretch(badgeInner.rectTransform, -2f, -2f, -2f, -2f);
            // Starts at "1"; UpdateOrbs writes the real level on the first frame because lastLevel
            // starts at -1.
            levelText = UIFactory.Text(badge.transform, "LevelText", "1", 34f, UITheme.GoldBright, TextAlignmentOptions.Center, false, true);
            levelText.fontStyle = FontStyles.Bold;
            levelText.enableAutoSizing = true;
            levelText.fontSizeMin = 24f;
            levelText.fontSizeMax = 34f;
            UIFactory.Stretch(levelText.rectTransform, 4f, 0f, 4f, 0f);
        }

        void BuildTopLeft()
        {
            var panel = UIFactory.Panel(hudSafe, "PlayerPanel", new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(20f, -20f), new Vector2(430f, 94f), new Color(0.05f, 0.04f, 0.06f, 0.78f), 12);
            panel.raycastTarget = false;
            var frame = UIFactory.Image(panel.transform, "Frame", UITheme.ThinFrame(), Color.white);
            frame.type = Image.Type.Sliced;
            frame.fillCenter = false;
            UIFactory.Stretch(frame.rectTransform, 0f, 0f, 0f, 0f);

            var emblem = UIFactory.Image(panel.transform, "Emblem", UITheme.NodeFace(), Color.white);
            UIFactory.Place(emblem.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(10f, 0f), new Vector2(72f, 72f));
            var emblemRing = UIFactory.Image(emblem.transform, "Ring", UITheme.NodeRing(), UITheme.Gold);
            UIFactory.Stretch(emblemRing.rectTransform, -4f, -4f, -4f, -4f);
            classIcon = UIFactory.Image(emblem.transform, "Icon", UIIcons.Get("crossed"), Color.white);
            UIFactory.Stretch(classIcon.rectTransform, 14f, 14f, 14f, 14f);

            // The initial name text is replaced once UpdateOrbs finds a non-empty profile name.
            nameText = UIFactory.Text(panel.transform, "Name", "Kahraman", 27f, UITheme.GoldBright,
                TextAlignmentOptions.Left, true, true);
            nameText.enableAutoSizing = true;
            nameText.fontSizeMin = 20f;
            nameText.fontSizeMax = 27f;
            UIFactory.SingleLine(nameText, true);
            UIFactory.Place(nameText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(94f, -9f), new Vector2(322f, 38f));

            var coin = UIFactory.Image(panel.transform, "Coin", UITheme.Coin(), Color.white);
            UIFactory.Place(coin.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(96f, -52f), new Vector2(26f, 26f));
            goldText = UIFactory.Text(panel.transform, "Gold", "0", 23f, new Color(1f, 0.86f, 0.42f),
                TextAlignmentOptions.Left, false, true);
            goldText.fontStyle = FontStyles.Bold;
            UIFactory.Place(goldText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(128f, -50f), new Vector2(240f, 32f));

            fpsText = UIFactory.Text(hudSafe, "Fps", "", 18f, UIFactory.TextDim, TextAlignmentOptions.Left, false, true);
            UIFactory.Place(fpsText.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(12f, 4f), new Vector2(160f, 24f));
            // Initial visibility only; ApplySettings toggles it again when the setting changes.
            fpsText.gameObject.SetActive(UISettings.ShowFps);
        }

        /// <summary>
        /// A 66-unit round button anchored to the top-right corner at the given x and 28 units
        /// down. The border and the built-in text label are hidden, so only the icon shows.
        /// </summary>
        Button IconButton(string name, string icon, string caption, float x, System.Action onClick,
            out RectTransform rt, string hotkey = null)
        {
            var btn = UIFactory.Button(hudSafe, name, "", new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(x, -28f), new Vector2(66f, 66f), onClick, Color.white, 16f, null);
            var bg = btn.GetComponent<Image>();
            bg.sprite = UITheme.HudRoundButton();
            bg.type = Image.Type.Simple;
            var border = btn.transform.Find("Border");
            if (border != null) border.gameObject.SetActive(false);
            rt = btn.GetComponent<RectTransform>();

            var img = UIFactory.Image(btn.transform, "Icon", UIIcons.Get(icon), new Color(0.98f, 0.86f, 0.6f));
            UIFactory.Place(img.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(38f, 38f));
            img.preserveAspect = true;

            var label = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null) label.gameObject.SetActive(false);
            return btn;
        }

        /// <summary>
        /// A red count dot on the parent's top-right corner. It starts hidden, and RefreshBadges
        /// shows it and sets its number.
        /// </summary>
        Image Badge(Transform parent, out TextMeshProUGUI text)
        {
            var badge = UIFactory.Image(parent, "Badge", ProceduralTextures.CircleSprite(128), new Color(0.88f, 0.2f, 0.12f, 1f));
            UIFactory.Place(badge.rectTransform, new Vector2(1f, 1f), new Vector2(0.5f, 0.5f),
                new Vector2(-6f, -6f), new Vector2(28f, 28f));
            var ring = UIFactory.Image(badge.transform, "Ring", ProceduralTextures.RingSprite(0.8f, 0.98f), new Color(1f, 0.85f, 0.6f));
            UIFactory.Stretch(ring.rectTransform, 0f, 0f, 0f, 0f);
            text = UIFactory.Text(badge.transform, "Count", "", 16f, Color.white, TextAlignmentOptions.Center, false, true);
            text.fontStyle = FontStyles.Bold;
            UIFactory.Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
            badge.gameObject.SetActive(false);
            return badge;
        }

        /// <summary>
        /// The four buttons are spaced 76 units apart, from -236 to -464 measured from the right
        /// edge. The *BtnLbl fields are whatever GetComponentInChildren returns after IconButton
        /// has hidden the label; SetBtnCaption skips null labels.
        /// </summary>
        void BuildTopRight()
        {
            RectTransform unused;
            mapButton = IconButton("MapButton", "hud_map", "Harita", -236f, ToggleMap, out unused, "M");
            mapBtnLbl = mapButton.GetComponentInChildren<TextMeshProUGUI>();
            bagButton = IconButton("BagButton", "hud_bag", "Çanta", -312f, () => characterPanel.Toggle(), out bagRt, "C");
            bagBtnLbl = bagButton.GetComponentInChildren<TextMeshProUGUI>();
            skillsButton = IconButton("SkillsButton", "hud_skills", "Yetenek", -388f, () => skillPanel.Toggle(), out skillsRt, "K");
            skillsBtnLbl = skillsButton.GetComponentInChildren<TextMeshProUGUI>();
            menuButton = IconButton("MenuButton", "hud_menu", "Menü", -464f, TogglePause, out unused, "ESC");
            menuBtnLbl = menuButton.GetComponentInChildren<TextMeshProUGUI>();

            skillBadge = Badge(skillsButton.transform, out skillBadgeText);
            bagBadge = Badge(bagButton.transform, out bagBadgeText);
            UpdateTopRightLabels();
        }

        /// <summary>
        /// Called on build, on settings changes and on Localization.OnLanguageChanged;
        /// Localization.Tr picks between the two given strings.
        /// </summary>
        void UpdateTopRightLabels()
        {
            SetBtnCaption(menuBtnLbl, Localization.Tr("Menü", "Menu"), "ESC");
            SetBtnCaption(bagBtnLbl, Localization.Tr("Çanta", "Bag"), "C");
            SetBtnCaption(skillsBtnLbl, Localization.Tr("Yetenek", "Skills"), "K");
            SetBtnCaption(mapBtnLbl, Localization.Tr("Harita", "Map"), "M");
        }

        static void SetBtnCaption(TextMeshProUGUI lbl, string caption, string hotkey)
        {
            if (lbl == null) return;
            // The hotkey suffix is left off on mobile platforms. Elsewhere the map label becomes
            // the caption followed by "[M]" in a gold colour tag.
            bool showKey = !Application.isMobilePlatform && !string.IsNullOrEmpty(hotkey);
            lbl.text = showKey ? caption + " <color=#FFD97D>[" + hotkey + "]</color>" : caption;
        }

        /// <summary>True while any panel, menu or dialogue is open.</summary>
        public bool AnyPanelOpen =>
            (characterPanel != null && characterPanel.IsOpen)
            || (skillPanel != null && skillPanel.IsOpen)
            || (shopPanel != null && shopPanel.IsOpen)
            || (pause != null && pause.IsOpen)
            || (upgradePanel != null && upgradePanel.IsOpen)
            || (questLog != null && questLog.IsOpen)
            || (bestiary != null && bestiary.IsOpen)
            || (stashPanel != null && stashPanel.IsOpen)
            || (mapPanel != null && mapPanel.IsOpen)
            || (fastTravelPanel != null && fastTravelPanel.IsOpen)
            || (CharacterSelectPanel.Instance != null && CharacterSelectPanel.Instance.IsOpen)
            || (death != null && death.IsOpen)
            || DialogueOpen;

        /// <summary>Any full-screen panel that hides the HUD.</summary>
        public bool FullscreenPanelOpen =>
            (characterPanel != null && characterPanel.IsOpen)
            || (skillPanel != null && skillPanel.IsOpen)
            || (shopPanel != null && shopPanel.IsOpen)
            || (upgradePanel != null && upgradePanel.IsOpen)
            || (stashPanel != null && stashPanel.IsOpen)
            || (questLog != null && questLog.IsOpen)
            || (bestiary != null && bestiary.IsOpen)
            || (CharacterSelectPanel.Instance != null && CharacterSelectPanel.Instance.IsOpen)
            || (mapPanel != null && mapPanel.IsOpen)
            || (fastTravelPanel != null && fastTravelPanel.IsOpen);
        /// <summary>
        /// Creates the CharacterSelectPanel object when no instance exists yet, then opens it.
        /// </summary>
        public void OpenCharacterSelect()
        {
            var panel = CharacterSelectPanel.Instance;
            if (panel == null)
            {
                var go = new GameObject("CharacterSelectPanel");
                panel = go.AddComponent<CharacterSelectPanel>();
            }
            panel.Open(null);
        }

        /// <summary>
        /// Back key: closes the topmost UI and returns true; only when nothing is open
        /// is this false, so the caller may open the pause menu. Ordered by depth: the
        /// confirm modal is on top of dialogue, which is on top of full-screen panels.
        /// </summary>
        public bool CloseActivePanel()
        {
            if (ConfirmOpen) { confirm.Close(); return true; }
            if (DialogueOpen) { CloseDialogue(); return true; }
            if (CharacterSelectPanel.Instance != null && CharacterSelectPanel.Instance.IsOpen) { CharacterSelectPanel.Instance.Close(); return true; }
            // Only the pause branch calls OnPanelStateChanged here, the same as TogglePause does;
            // that recompute is what lets timeScale return to 1.
            if (pause != null && pause.IsOpen) { pause.Close(); OnPanelStateChanged(); return true; }
            if (characterPanel != null && characterPanel.IsOpen) { characterPanel.Close(); return true; }
            if (skillPanel != null && skillPanel.IsOpen) { skillPanel.Close(); return true; }
            if (mapPanel != null && mapPanel.IsOpen) { mapPanel.Close(); return true; }
            if (questLog != null && questLog.IsOpen) { questLog.Close(); return true; }
            if (bestiary != null && bestiary.IsOpen) { bestiary.Close(); return true; }
            if (shopPanel != null && shopPanel.IsOpen) { shopPanel.Close(); return true; }
            if (upgradePanel != null && upgradePanel.IsOpen) { upgradePanel.Close(); return true; }
            if (stashPanel != null && stashPanel.IsOpen) { stashPanel.Close(); return true; }
            if (fastTravelPanel != null && fastTravelPanel.IsOpen) { fastTravelPanel.Close(); return true; }
            return false;
        }

        /// <summary>
        /// The map is created on first use. It will not open while any other UI is open, but it can
        /// always be closed.
        /// </summary>
        public void ToggleMap()
        {
            if (mapPanel == null) mapPanel = new MapPanel(panelRoot, this);
            if (!mapPanel.IsOpen && AnyPanelOpen) return;
            mapPanel.Toggle();
        }

        /// <summary>Shows/hides the new-item dot on the bag button and the skill-points dot on the skills button.</summary>
        public void RefreshBadges()
        {
            var tree = player != null ? player.GetComponent<SkillTree>() : null;
            bool points = tree != null && tree.HasUpgradeAvailable();
            if (skillBadge != null) skillBadge.gameObject.SetActive(points);
            if (skillBadgeText != null && tree != null) skillBadgeText.text = tree.points.ToString();
            if (bagBadge != null)
            {
                bagBadge.gameObject.SetActive(newItemCount > 0);
                bagBadgeText.text = newItemCount.ToString();
            }
        }

        /// <summary>
        /// Same work as OnTreeChangedHandler except the skill panel refresh; the bar is rebuilt
        /// only when a slot's skill id changed.
        /// </summary>
        public void OnSkillTreeChanged()
        {
            if (CurrentBarSignature() != barSignature) BuildSkillBar();
            RefreshBadges();
            foreach (var b in skillButtons) RefreshSkillButtonLock(b);
        }

        /// <summary>
        /// Will not open the pause menu over the death screen, but an open pause menu can always
        /// close. Opening also asks the GameManager to save.
        /// </summary>
        public void TogglePause()
        {
            if (pause == null) return;
            if (!pause.IsOpen && death != null && death.IsOpen) return;
            if (!pause.IsOpen)
            {
                pause.Open();
                if (GameManager.Instance != null) GameManager.Instance.RequestSave();
            }
            else pause.Close();
            OnPanelStateChanged();
        }
        public void Confirm(string title, string body, string confirmLabel, bool danger,
            System.Action onConfirm, System.Action onCancel = null, float holdSeconds = 0f)
        {
            // With no dialog built, the confirm action runs at once instead of waiting for the
            // player.
            if (confirm == null) { onConfirm?.Invoke(); return; }
            confirm.Show(title, body, confirmLabel, danger, onConfirm, onCancel, holdSeconds, null, false);
        }

        /// <summary>Two-option modal prompt with its own cancel label.</summary>
        public void Ask(string title, string body, string confirmLabel, string cancelLabel,
            System.Action onConfirm, System.Action onCancel)
        {
            // With no dialog built, neither callback runs.
            if (confirm == null) return;
            if (modalCanvas != null) modalCanvas.gameObject.SetActive(true);
            confirm.Show(title, body, confirmLabel, false, onConfirm, onCancel, 0f, cancelLabel, false);
        }

        /// <summary>Single-button informational modal on the same canvas as Confirm.</summary>
        public void Alert(string title, string body, string buttonLabel, System.Action onClose = null)
        {
            // With no dialog built, onClose runs at once.
            if (confirm == null) { onClose?.Invoke(); return; }
            if (modalCanvas != null) modalCanvas.gameObject.SetActive(true);
            confirm.Show(title, body, buttonLabel, false, onClose, null, 0f, null, true);
        }

        public bool ConfirmOpen => confirm != null && confirm.IsOpen;

        /// <summary>
        /// Shared by quest and generic dialogue. It sanitizes the speaker, title and body, appends
        /// the title smaller and tinted, clears the reward row, and shows only the buttons that
        /// have an action. When both actions exist, Accept moves 344 units left of Turn In, one
        /// 330-unit button width plus a gap, so Turn In keeps the right edge.
        /// </summary>
        public void OpenDialogue(string speaker, string title, string text,
            string acceptLabel, System.Action accept, string turnInLabel, System.Action turnIn)
        {
            dialogueNpc = null;
            dialogueAcceptAction = accept;
            dialogueTurnInAction = turnIn;
            dialogueName.text = UIText.Sanitize(speaker) + (string.IsNullOrEmpty(title) ? "" : "  <size=65%><color=#B0A090>" + UIText.Sanitize(title) + "</color></size>");
            dialogueText.text = UIText.Sanitize(text);
            if (dialogueReward != null) dialogueReward.text = "";
            dialogueAccept.gameObject.SetActive(accept != null);
            // A null label falls back to the default caption "Kabul" (and "Tamam" for turn-in
            // below).
            if (accept != null) dialogueAccept.GetComponentInChildren<TextMeshProUGUI>(true).text = acceptLabel ?? "Kabul";
            dialogueTurnIn.gameObject.SetActive(turnIn != null);
            if (turnIn != null) dialogueTurnIn.GetComponentInChildren<TextMeshProUGUI>(true).text = turnInLabel ?? "Tamam";
            // Primary action at the right edge; a secondary action sits to its left.
            var turnInRt = dialogueTurnIn.transform as RectTransform;
            var acceptRt = dialogueAccept.transform as RectTransform;
            if (accept != null && turnIn != null)
            {
                if (turnInRt != null) turnInRt.anchoredPosition = new Vector2(-26f, 20f);
                if (acceptRt != null) acceptRt.anchoredPosition = new Vector2(-370f, 20f);
            }
            else
            {
                if (turnInRt != null) turnInRt.anchoredPosition = new Vector2(-26f, 20f);
                if (acceptRt != null) acceptRt.anchoredPosition = new Vector2(-26f, 20f);
            }
            dialoguePanel.SetActive(true);
            // Keeps the panel inside the screen with a 16-unit margin after it is shown.
            UIFactory.FitToScreen(dialogueRt, 16f);
            SoundManager.Play("ui_open", 0.5f, 0.08f);
            OnPanelStateChanged();
        }

        /// <summary>
        /// Main quest first. If this NPC's quest is the active one, the player either turns it in
        /// or sees progress text. If no quest is active and this one is unfinished, it is offered
        /// with its level tag, and any CanAccept reason is added as a red line while the accept
        /// button is still offered. If another quest is active, the player is told to finish it. An
        /// NPC whose quest chain is over shows a closing line.
        /// </summary>
        public void OpenDialogue(NpcInteractable npc)
        {
            var qm = QuestManager.Instance;
            string text = npc.idleText;
            System.Action accept = null, turnIn = null;

            var q = npc.CurrentQuest;
            QuestDefinition rewardDef;

            if (q != null && qm != null)
            {
                if (qm.active == q)
                {
                    if (qm.CanTurnIn)
                    {
                        text = q.completeText;
                        turnIn = () => qm.TurnIn(player);
                    }
                    else
                    {
                        text = string.IsNullOrEmpty(q.progressText) ? q.offerText : q.progressText;
                    }
                }
                else if (qm.active == null && !qm.IsFinished(q))
                {
                    qm.CanAccept(q, out string reason);
                    string tag = QuestManager.LevelTag(q);
                    text = "<color=#FFD37A><b>" + UIText.Sanitize(q.title) + "</b></color>"
                        + (string.IsNullOrEmpty(tag) ? "" : "  " + tag) + "\n" + q.offerText;
                    if (!string.IsNullOrEmpty(reason))
                        text += "\n<color=#FF9A7A>" + reason + "</color>";
                    accept = () => qm.Accept(q);
                }
                else if (qm.active != null && qm.active != q)
                {
                    text = "Önce elindeki görevi bitir: " + qm.active.title;
                }
            }
            else if (npc.quest != null && qm != null)
            {
                text = "Bu köy sana çok şey borçlu, kahraman. Gölge Kralı'nın düşüşü şarkılarda anlatılacak.";
            }

            // The reward row belongs to the main quest only when this visit offers or completes
            // it.
            rewardDef = (accept != null || turnIn != null) ? q : null;

            // YAN GÖREV: with no main-quest action here, offer or turn in the side
            // quest that fits the NPC's role.
            if (qm != null && rewardDef == null
                && (q == null || qm.active != q))
            {
                // A side quest already taken from this NPC's role comes first: it is turned in
                // when done, otherwise its progress and kill objective are shown with no buttons.
                var side = qm.SideFrom(npc.role);
                var sideDef = QuestManager.Def(side);
                if (sideDef != null && QuestManager.SideDone(side))
                {
                    text = sideDef.completeText;
                    turnIn = () => qm.TurnInSide(player, side);
                    rewardDef = sideDef;
                }
                else if (sideDef != null)
                {
                    text = "<color=#BFD4FF><b>" + UIText.Sanitize(sideDef.title) + "</b></color>\n"
                        + (string.IsNullOrEmpty(sideDef.progressText) ? sideDef.offerText : sideDef.progressText)
                        + "\n<color=#C8B890>" + UIText.Sanitize(sideDef.ObjectiveLine(side.kills)) + "</color>";
                }
                else
                {
                    // When the side-quest cap is what blocks the offer, say so.
                    var offer = qm.SideOfferFor(npc.role);
                    // With three or more side quests running, the offer is replaced by a line
                    // asking the player to finish one first.
                    if (offer != null && qm.sides.Count >= 3)
                    {
                        text = npc.idleText + "\n\n<color=#C8B890>Sana bir işim var, ama önce elindeki yan görevlerden birini bitir.</color>";
                    }
                    else if (offer != null)
                    {
                        qm.CanAccept(offer, out string why);
                        string tag = QuestManager.LevelTag(offer);
                        text = "<color=#BFD4FF><b>Yan Görev: " + UIText.Sanitize(offer.title) + "</b></color>"
                            + (string.IsNullOrEmpty(tag) ? "" : "  " + tag) + "\n" + offer.offerText;
                        if (!string.IsNullOrEmpty(why)) text += "\n<color=#FF9A7A>" + why + "</color>";
                        var pickThis = offer;
                        accept = () => qm.AcceptSide(pickThis);
                        rewardDef = offer;
                    }
                }
            }

            // The generic overload clears dialogueNpc and the reward row, so both are set only
            // after it returns.
            OpenDialogue(npc.npcName, npc.title, text, "Görevi Kabul Et", accept, "Ödülü Al", turnIn);
            if (dialogueReward != null && rewardDef != null && (accept != null || turnIn != null))
                dialogueReward.text = RewardLine(rewardDef);
            dialogueNpc = npc;
        }

        /// <summary>
        /// The action is taken and cleared, and the dialogue closes before the action runs, so a
        /// panel or new dialogue the action opens is not shut straight afterwards. The tracker is
        /// marked dirty because accepting changes the quests it lists.
        /// </summary>
        void OnDialogueAccept()
        {
            var act = dialogueAcceptAction;
            dialogueAcceptAction = null;
            CloseDialogue();
            act?.Invoke();
            if (tracker != null) tracker.MarkDirty();
        }
        void OnDialogueTurnIn()
        {
            var act = dialogueTurnInAction;
            dialogueTurnInAction = null;
            CloseDialogue();
            act?.Invoke();
            if (tracker != null) tracker.MarkDirty();
        }

        /// <summary>Reward summary line: XP, gold and the item tinted by its rarity.</summary>
        static string RewardLine(QuestDefinition q)
        {
            if (q == null) return "";
            var sb = new System.Text.StringBuilder(160);
            sb.Append("<color=#E8C890><b>ÖDÜL</b></color>   ");
            sb.Append("<color=#C8B0FF>").Append(q.rewardXp.ToString("N0", UIText.TR)).Append(" TP</color>");
            if (q.rewardGold > 0) sb.Append("  ·  <color=#FFD66A>").Append(q.rewardGold.ToString("N0", UIText.TR)).Append(" altın</color>");
            if (q.rewardItem != null)
            {
                string what = q.rewardItem.IsEquippable
                    ? " " + UIText.Lower(RarityColors.SlotTR(q.rewardItem.slot))
                    : " eşya";
                sb.Append("  ·  ").Append("<color=")
                    .Append(UIFactory.Hex(RarityColors.Get(QuestManager.RewardRarity(q))))
                    .Append('>').Append(RarityColors.TR(QuestManager.RewardRarity(q))).Append(what).Append("</color>");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Leaves the pending actions in place; the next OpenDialogue overwrites them, and the
        /// button handlers clear them before use.
        /// </summary>
        void CloseDialogue()
        {
            dialoguePanel.SetActive(false);
            SoundManager.Play("ui_close", 0.4f, 0.08f);
            OnPanelStateChanged();
        }

        public void SetPlayerInput(bool enabled)
        {
            OnPanelStateChanged();
        }

        /// <summary>Recomputes timescale, joystick, and control visibility after a panel state change.</summary>
        public void OnPanelStateChanged()
        {
            // Player input is on exactly when no panel, menu, dialogue or death screen is open,
            // except during character creation, which manages input itself.
            bool anyPanel = AnyPanelOpen;
            // Never enable input while the new-character modal has it locked off; it
            // re-enables itself through its own path when the player confirms.
            bool inCreation = GameManager.Instance != null && GameManager.Instance.InCreation;
            if (player != null && !inCreation)
                player.inputEnabled = !anyPanel;
            // A held attack and a deflected stick would otherwise keep acting behind the panel.
            if (anyPanel)
            {
                ReleaseAttack();
                if (joystick != null) joystick.ResetStick();
            }

            // A scene without ZoneInfo counts as safe. Otherwise the player's position decides, or
            // the zone's own flag when no player is bound.
            bool safe = ZoneInfo.Instance == null
                || (player != null ? ZoneInfo.IsSafeAt(player.transform.position) : ZoneInfo.Instance.safeZone);
            // The server hold and the pause menu always pause. A full-screen panel pauses only
            // when PauseInMenus is on and the player stands outside a safe area, so for example an
            // open bag freezes the world in the wilds but not in the village square.
            bool wantPause = heldByServer || (pause != null && pause.IsOpen)
                || (FullscreenPanelOpen && UISettings.PauseInMenus && !safe);
            if (wantPause != pausedByUI)
            {
                pausedByUI = wantPause;
                Time.timeScale = wantPause ? 0f : 1f;
            }

            bool dead = death != null && death.IsOpen;
            // Controls hide for death and dialogue; full-screen panels hide the whole HUD canvas
            // through UpdatePanelFocus.
            SetControlsVisible(!dead && !DialogueOpen);
            RefreshInteractVisibility();
        }

        /// <summary>
        /// Shows at most one prompt: the separate interact button when Main is in attack mode (for
        /// example for a portal, or with an enemy close by), or the chip on Main when it is in
        /// interact mode. Both hide while any UI is open.
        /// </summary>
        void RefreshInteractVisibility()
        {
            bool anyPanel = AnyPanelOpen;
            bool near = interactTarget != null && !anyPanel;
            if (interactButton != null)
            {
                bool show = near && !interactMode;
                if (interactButton.gameObject.activeSelf != show) interactButton.gameObject.SetActive(show);
            }
            if (mainChip != null)
            {
                bool show = near && interactMode;
                if (mainChip.gameObject.activeSelf != show) mainChip.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// Skips the layout when the text is unchanged. The width is the preferred text width plus
        /// 34 units of padding, clamped to 120–420; a 150-unit text gives a 184-unit chip.
        /// </summary>
        void SetMainChip(string text)
        {
            if (mainChip == null || mainChipText == null) return;
            if (mainChipText.text == text) return;
            mainChipText.text = text;
            float w = mainChipText.GetPreferredValues(text, 900f, 0f).x + 34f;
            mainChip.rectTransform.sizeDelta = new Vector2(Mathf.Clamp(w, 120f, 420f), 38f);
        }

        /// <summary>
        /// Hides the controls with alpha 0 and no raycasts instead of deactivating them, so the
        /// buttons keep their state and simply take no input.
        /// </summary>
        void SetControlsVisible(bool on)
        {
            controlsVisible = on;
            if (controlsCg == null) return;
            controlsCg.alpha = on ? 1f : 0f;
            controlsCg.blocksRaycasts = on;
            controlsCg.interactable = on;
        }

        /// <summary>
        /// With one point or none, the first line is used; with more, the unspent count is named,
        /// for example "Harcanmamış 3 yetenek puanı…" for 3 points.
        /// </summary>
        string LevelUpSub()
        {
            int pts = boundTree != null ? boundTree.points : 0;
            return pts <= 1
                ? "+1 yetenek puanı  ·  Yetenekler'den harca"
                : "Harcanmamış " + pts + " yetenek puanı  ·  Yetenekler'den harca";
        }

        /// <summary>
        /// Raises the XP flash to 0.9 alpha, which UpdateOrbs fades at 0.9 per second (about 1 s).
        /// The lock and badge refresh and the potion recount catch up with anything the new level
        /// changed.
        /// </summary>
        public void ShowLevelUp(int lvl)
        {
            if (notes != null)
                notes.Banner(HudNotifications.BannerKind.LevelUp, "SEVİYE " + lvl,
                    LevelUpSub(), UITheme.Gold, null);
            if (xpFlash != null) xpFlash.color = new Color(1f, 0.9f, 0.5f, 0.9f);
            RefreshBadges();
            foreach (var b in skillButtons) RefreshSkillButtonLock(b);
            potionsDirty = true;
        }

        /// <summary>
        /// SetContext takes the same three flags Update passes each frame (panel, full-screen,
        /// death), so notes are muted at once rather than on the next frame.
        /// </summary>
        public void ShowDeath()
        {
            if (death == null) return;
            death.Show();
            ReleaseAttack();
            // A dead player gets neither XP toasts nor banners.
            if (notes != null) { notes.ClearAll(); notes.SetContext(true, false, true); }
            if (combo != null) combo.ClearCallouts();
            if (combatText != null) combatText.Clear();
            OnPanelStateChanged();
        }

        /// <summary>Overlay hook: player is hit, red vignette pulses (clamped 0..1).</summary>
        public void PlayerHurtFlash(float intensity)
        {
            if (combatText != null) combatText.Hurt(Mathf.Clamp01(intensity));
        }

        /// <summary>Routes loot/reward/item messages into the stacking notification lanes.</summary>
        public void NotifyLoot(string text, Color color)
        {
            if (notes == null || string.IsNullOrEmpty(text)) return;
            text = UIText.Sanitize(text);
            if (TryParseGold(text, out int gold)) { notes.Gold(gold); return; }
            Sprite icon = null;
            if (text.StartsWith("Alındı: ")) text = text.Substring(8);
            else if (text.StartsWith("Ödül: "))
            {
                text = text.Substring(6);
                icon = UIIcons.Get("chest");
            }
            notes.Loot(text, color, icon);
        }

        /// <summary>Item pickups: icon, rarity band, stack count and the legendary banner.</summary>
        public void NotifyLoot(ItemInstance item)
        {
            if (notes == null || item == null) return;
            Sprite icon = item.Def != null ? item.Def.icon : null;
            string stack = item.quantity > 1 ? "  ×" + item.quantity : "";
            notes.Loot(item.Name + stack, item.Color, icon);
            if (item.rarity >= Rarity.Legendary)
                notes.Banner(HudNotifications.BannerKind.Victory, "EFSANEVİ EŞYA",
                    item.Name, item.Color, null, icon, true);
            else if (item.rarity >= Rarity.Epic)
                notes.Toast("Destansı eşya: " + item.Name, item.Color, UIIcons.Get("star"));
        }

        public void NotifyGold(int amount)
        {
            if (notes != null) notes.Gold(amount);
        }

        /// <summary>Quest/region titles.</summary>
        public void ShowBanner(string title, string subtitle, Color color)
        {
            if (notes == null || string.IsNullOrEmpty(title)) return;
            string t = UIText.Upper(title);
            bool win = t.Contains("TAMAMLANDI") || t.Contains("PÜSKÜRTÜLDÜ") || t.Contains("EFSANEVİ") || t.Contains("TEMİZLENDİ");
            Sprite icon = t.Contains("EFSANEVİ") ? UIIcons.Get("star")
                : t.Contains("GÖREV") ? UIIcons.Get("scroll") : null;
            // A title naming a living boss gets the keyed boss banner; other alerts use
            // the normal alert banner with a 70 s lifetime.
            if (icon == null && IsBossName(title))
            {
                notes.Banner(HudNotifications.BannerKind.Boss, title, subtitle, color, null, UIIcons.Get("skull"), true, 90, "boss:" + title);
                return;
            }
            if (win)
                notes.Banner(HudNotifications.BannerKind.Victory, title, subtitle, color, null, icon, true);
            else
                notes.Banner(HudNotifications.BannerKind.Alert, title, subtitle, color, null, icon, true, 70, null);
        }

        /// <summary>A boss-phase line: one keyed banner per boss.</summary>
        public void ShowBossPhase(string bossName, string line, Color color)
        {
            if (notes == null || string.IsNullOrEmpty(bossName)) return;
            string sub = line ?? "";
            if (sub.StartsWith(bossName, System.StringComparison.Ordinal))
                sub = sub.Substring(bossName.Length).Trim();
            notes.Banner(HudNotifications.BannerKind.Boss, bossName, CapitalizeTR(sub), color, null, UIIcons.Get("skull"), true, 90, "boss:" + bossName);
        }

        /// <summary>
        /// An exact, case-sensitive match against the display names of bosses in
        /// EnemyController.All.
        /// </summary>
        static bool IsBossName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var all = EnemyController.All;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].IsBoss && all[i].def != null
                    && all[i].def.displayName == name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first live boss whose display name starts the message and splits off the
        /// rest. Unprefixed messages containing "derinliklerinden" or starting with "Zemin eriyor"
        /// are attached to the first engaged live boss.
        /// </summary>
        static bool TryBossLine(string msg, out string bossName, out string rest)
        {
            bossName = null; rest = null;
            var all = EnemyController.All;
            EnemyController fallback = null;
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                if (e == null || !e.IsBoss || e.IsDead || e.def == null
                    || string.IsNullOrEmpty(e.def.displayName)) continue;
                if (fallback == null && e.Engaged) fallback = e;
                if (msg.StartsWith(e.def.displayName, System.StringComparison.Ordinal))
                {
                    bossName = e.def.displayName;
                    rest = msg.Substring(bossName.Length).Trim();
                    return true;
                }
            }
            // Some boss messages come without the boss-name prefix. Attach them to an
            // already engaged boss instead of opening another banner.
            if (fallback != null && (msg.Contains("derinliklerinden")
                || msg.StartsWith("Zemin eriyor", System.StringComparison.Ordinal)))
            {
                bossName = fallback.def.displayName;
                rest = msg;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Upper-cases only the first character through UIText.Upper; null gives an empty string.
        /// </summary>
        static string CapitalizeTR(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            return UIText.Upper(s.Substring(0, 1)) + s.Substring(1);
        }

        public void SetVisible(bool on)
        {
            if (hudCanvas != null) hudCanvas.gameObject.SetActive(on);
            if (worldCanvas != null) worldCanvas.gameObject.SetActive(on);
            if (panelCanvas != null) panelCanvas.gameObject.SetActive(on);
            if (toastCanvas != null) toastCanvas.gameObject.SetActive(on);
            if (modalCanvas != null) modalCanvas.gameObject.SetActive(on);
            // Never keep a press alive while this HUD is hidden.
            if (!on) { ReleaseAttack(); UITouchRegistry.Clear(); }
        }

        /// <summary>
        /// A gain within 1.2 s of the previous one adds to the running total, otherwise the total
        /// restarts. For example, +40 then +25 half a second later shows "+65 TP". UpdateOrbs holds
        /// the text for 1.4 s, fades it over 0.6 s and clears it at 2 s.
        /// </summary>
        public void ShowXpGain(int xp, Vector3 worldPos)
        {
            if (xp <= 0 || xpGainText == null) return;
            xpGainSum = (xpGainT >= 0f && xpGainT < 1.2f) ? xpGainSum + xp : xp;
            xpGainT = 0f;
            xpGainText.text = "+" + xpGainSum + " TP";
            if (xpFlash != null) xpFlash.color = new Color(1f, 0.9f, 0.5f, 0.55f);
        }

        /// <summary>
        /// Leaving range clears the target only if it is the current one, so walking out of one
        /// trigger does not cancel a target another trigger has set.
        /// </summary>
        public void SetInteractInRange(IInteractable who, bool inRange)
        {
            if (inRange) SetInteractTarget(who);
            else if (interactTarget == who) SetInteractTarget(null);
        }

        /// <summary>The targeted NPC/fountain/chest drives the context key.</summary>
        public void SetInteractTarget(IInteractable target)
        {
            interactTarget = target;
            if (interactButton == null) return;
            if (target != null)
            {
                string prompt = UIText.Sanitize(target.Prompt);
                interactText.text = prompt;
                interactIcon.sprite = UIIcons.ForInteract(target);
                SetMainChip(ChipText(target, prompt));
                nextPromptRefresh = Time.unscaledTime + 0.5f; // NPC prompts can change while in range
            }
            RefreshInteractVisibility();
            nextInteractCheck = 0f;
        }

        // "Al: 500 XP" -> "500 XP" so the chip names the ACTION, not the verb again.
        static string ChipText(IInteractable t, string prompt)
        {
            if (string.IsNullOrEmpty(prompt)) return "";
            int colon = prompt.IndexOf(": ", System.StringComparison.Ordinal);
            return colon > 0 && colon < 14 ? prompt.Substring(colon + 2) : prompt;
        }

        /// <summary>
        /// Combat feedback. Loot and reward notifications route through the stacking notification lanes.
        /// </summary>
        public void Notify(string msg, Color color)
        {
            if (notes == null || string.IsNullOrEmpty(msg)) return;
            msg = UIText.Sanitize(msg);
            if (TryParseGold(msg, out int gold)) { notes.Gold(gold); return; }
            if (msg.StartsWith("Alındı: ")) { notes.Loot(msg.Substring(8), color, null); return; }
            if (msg.StartsWith("Ödül: ")) { notes.Loot(msg.Substring(6), color, UIIcons.Get("chest")); return; }
            if (msg.StartsWith("Yeni yetenek") && Time.unscaledTime - lastSkillUnlockTime < 1f) return;

            // Legendary item message -> one loud banner.
            if (UIText.Upper(msg).Contains("EFSANEVİ EŞYA"))
            {
                // The text after the first colon becomes the banner subtitle; without a colon the
                // subtitle is empty.
                int colon = msg.IndexOf(':');
                notes.Banner(HudNotifications.BannerKind.Alert, "EFSANEVİ EŞYA!",
                    colon >= 0 ? msg.Substring(colon + 1).Trim() : "", color, null);
                return;
            }

            string bossName, bossLine;
            if (TryBossLine(msg, out bossName, out bossLine))
            {
                ShowBossPhase(bossName, bossLine, color);
                return;
            }

            if (msg.Contains("öfkelendi") || msg.Contains("son gücünü"))
            {
                SplitSentence(msg, out string title, out string sub);
                notes.Banner(HudNotifications.BannerKind.Alert, title, sub, new Color(1f, 0.45f, 0.3f), null);
                return;
            }

            // "Seviye X! ..." gets its own unmistakable banner.
            int bang = msg.IndexOf('!');
            // Matches "Seviye N!" with the '!' before index 12. The banner shows stats.level, not
            // the parsed number. For example, "Seviye 5! …" with text after the '!' gives a
            // "SEVİYE 5" banner, while a bare "Seviye 5!" becomes a toast keyed "levelnote".
            if (msg.StartsWith("Seviye ", System.StringComparison.Ordinal) && bang > 0 && bang < 12)
            {
                string rest = msg.Substring(bang + 1).Trim();
                int lvl = stats != null ? stats.level : 0;
                if (lvl > 0 && rest.Length > 0)
                {
                    notes.Banner(HudNotifications.BannerKind.LevelUp, "SEVİYE " + lvl,
                        LevelUpSub(), UITheme.Gold, rest);
                    return;
                }
                notes.Toast(msg, color, null, "levelnote", false);
                return;
            }

            notes.Toast(msg, color, null);
        }

        /// <summary>
        /// Splits at the first '!' or ':', keeping the mark in the title. For example, "A
        /// öfkelendi! Kaç!" gives "A öfkelendi!" and "Kaç!". A mark at index 0 or at the very end
        /// leaves the whole message as the title.
        /// </summary>
        static void SplitSentence(string msg, out string title, out string sub)
        {
            int cut = msg.IndexOfAny(new[] { '!', ':' });
            if (cut > 0 && cut < msg.Length - 1)
            {
                title = msg.Substring(0, cut + 1).Trim();
                sub = msg.Substring(cut + 1).Trim();
            }
            else
            {
                title = msg;
                sub = "";
            }
        }

        /// <summary>
        /// Accepts '+', then digits with '.' ignored, then exactly "Altın" or "altın" after
        /// trimming. For example, "+1.250 Altın" gives 1250, while "+ 30 altın" and "+30 gold" are
        /// rejected.
        /// </summary>
        static bool TryParseGold(string s, out int amount)
        {
            amount = 0;
            if (string.IsNullOrEmpty(s) || s[0] != '+') return false;
            int i = 1, v = 0;
            bool digits = false;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
            {
                if (s[i] != '.') { v = v * 10 + (s[i] - '0'); digits = true; }
                i++;
            }
            if (!digits) return false;
            string sfx = s.Substring(i).Trim();
            if (sfx != "Altın" && sfx != "altın") return false;
            amount = v;
            return true;
        }

        /// <summary>Region entry: a zone banner instead of yet another toast.</summary>
        public void ShowZoneTitle(string zoneName, string subtitle = "")
        {
            if (notes == null) return;
            if (string.IsNullOrEmpty(subtitle) && ZoneInfo.Instance != null)
                subtitle = ZoneSubtitle(out _);
            notes.Banner(HudNotifications.BannerKind.Zone, zoneName, subtitle, UIFactory.Gold, null);
            if (tracker != null) tracker.MarkDirty();
            lastSafeState = -1;
            nextSafeCheck = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// In a zone with a village radius the text depends on whether the spot is safe; otherwise
        /// the zone is labelled safe or dangerous. The level part reads "Seviye 5-10" for levelMin
        /// 5 and levelMax 10, or "Önerilen seviye N+" when the two are equal.
        /// </summary>
        string ZoneSubtitle(out bool safeHere)
        {
            var z = ZoneInfo.Instance;
            safeHere = false;
            if (z == null) return "";
            Vector3 p = player != null ? player.transform.position : z.safeCenter;
            safeHere = ZoneInfo.IsSafeAt(p);
            bool villageZone = z.safeRadius > 0.01f;   // 0 = no village area in this zone
            string lv = z.levelMax > z.levelMin
                ? "Seviye " + z.levelMin + "-" + z.levelMax
                : "Önerilen seviye " + z.recommendedLevel + "+";
            if (villageZone)
            {
                if (!safeHere)
                    return "<color=#FFB070>Köy Dışı  ·  Dikkat</color>   ·   " + lv;
                return "<color=#8CFF8C>Köy Meydanı  ·  Güvenli</color>";
            }
            // Zones without a village: say explicitly whether the spot is safe.
            if (safeHere)
                return "<color=#8CFF8C>Güvenli Bölge</color>";
            return lv + "   ·   <color=#FF8070>Tehlikeli Bölge</color>";
        }

        void UpdateSafeArea()
        {
            // Polled every 0.5 s. A toast fires only on a change after a known state, so the first
            // sample after a reset stays silent.
            if (Time.unscaledTime < nextSafeCheck || player == null || notes == null) return;
            nextSafeCheck = Time.unscaledTime + 0.5f;
            var z = ZoneInfo.Instance;
            if (z == null || z.safeRadius <= 0.01f || player.IsDead)
            {
                lastSafeState = -1; // not a village zone, or dead: never announce
                return;
            }
            int now = ZoneInfo.IsSafeAt(player.transform.position) ? 1 : 0;
            if (lastSafeState >= 0 && now != lastSafeState)
            {
                if (now == 1)
                    notes.AreaToast("Köy Meydanı  ·  Güvenli", new Color(0.55f, 1f, 0.55f), UIIcons.Get("shield"));
                else
                    notes.AreaToast("Köy dışına çıktın  ·  Dikkat, canavarlar var", new Color(1f, 0.7f, 0.4f), UIIcons.Get("skull"));
                // The world pause rule depends on safety, so crossing the boundary recomputes
                // pause and input.
                OnPanelStateChanged();
            }
            lastSafeState = now;
        }

        /// <summary>Boss kill reward: victory banner keyed to the boss.</summary>
        public void ShowBossVictoryBanner(string bName, string subtitle = "BÖLGE TEMİZLENDİ!")
        {
            if (notes == null) return;
            string sub = subtitle ?? "";
            if (UIText.Upper(sub).Contains("BAŞLADI"))
            {
                notes.Banner(HudNotifications.BannerKind.Event, bName, sub, new Color(0.9f, 0.45f, 1f), null);
                return;
            }
            notes.Banner(HudNotifications.BannerKind.Victory, "ZAFER",
                UIText.Sanitize(bName) + " bozguna uğratıldı!", new Color(1f, 0.85f, 0.25f), sub,
                UIIcons.Get("skull"), true, 90, "boss:" + bName);
        }

        /// <summary>A kill landed: the combo counter beats.</summary>
        public void PulseCombo()
        {
            if (combo != null) combo.Punch();
        }

        /// <summary>Damage numbers, affixes and zone toasts.</summary>
        public void ShowFloatingText(Vector3 worldPos, string text, Color color, float size)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (IsStreakCallout(text)) { ShowStreakCallout(text, color); return; }
            if (IsGoldPickupText(text)) return; // loot rail already says +N altın
            if (combatText == null || (death != null && death.IsOpen)) return;
            combatText.Text(worldPos, text, color, size);
        }

        /// <summary>KATLİAM x3, combos and ready flourishes -> the combo rail.</summary>
        public void ShowStreakCallout(string text, Color color)
        {
            if (combo == null || string.IsNullOrEmpty(text)) return;
            if (death != null && death.IsOpen) return;
            // XP in a callout reads as TP, same as the XP counter.
            if (text.EndsWith(" XP", System.StringComparison.Ordinal))
                text = text.Substring(0, text.Length - 3) + " TP";
            combo.Callout(text, color);
        }

        static bool IsStreakCallout(string t)
        {
            return t.Contains("KATLİAM") || t.Contains("KOMBO") || t.Contains("VURUŞ")
                || t.Contains("SUSAMIŞ") || t.Contains("DURDURULAMAZ");
        }

        /// <summary>Pickup floaters ("+30 altın") duplicate the loot-rail gold line.</summary>
        static bool IsGoldPickupText(string t)
        {
            return t.Length > 1 && t[0] == '+' && char.IsDigit(t[1])
                && (t.EndsWith(" altın", System.StringComparison.Ordinal) || t.EndsWith(" Altın", System.StringComparison.Ordinal));
        }

        /// <summary>
        /// In interact mode, except for portals, a press interacts instead of attacking. Otherwise
        /// it starts a hold remembering the pointer id and touch id, swings at once, and shrinks
        /// the button to 0.9, from which UpdateSkills eases it back.
        /// </summary>
        void OnMainDown(PointerEventData d)
        {
            if (interactMode && interactTarget != null && !(interactTarget is ZonePortal))
            { DoInteract(); return; }
            attackHeld = true;
            attackPointer = d.pointerId;
            attackTouch = UITouchRegistry.TouchIdOf(d);
            if (skills != null) skills.attackHeld = true; // instant first swing
            if (mainButton != null) TryCast(mainButton.skill);
            if (mainButton != null) mainButton.pop = 0.9f;
        }
        void OnMainUp(PointerEventData d)
        {
            if (d.pointerId == attackPointer) ReleaseAttack();
        }
        /// <summary>
        /// Clears the skill executor's flag only when this HUD had set it, then resets the hold ids
        /// to their no-hold values.
        /// </summary>
        void ReleaseAttack()
        {
            if (attackHeld && skills != null) skills.attackHeld = false;
            attackHeld = false;
            attackPointer = int.MinValue;
            attackTouch = -1;
        }

        /// <summary>
        /// Does nothing while dead, unbound or behind any open UI.
        /// </summary>
        void TryCast(SkillDefinition s)
        {
            if (s == null || skills == null || player == null || player.IsDead) return;
            if (AnyPanelOpen) return;
            skills.TryCast(s);
        }

        /// <summary>
        /// On success the onboarding step is signalled and the button pops; on failure it shakes
        /// for 0.25 s.
        /// </summary>
        void TryDodge()
        {
            if (skills == null || player == null || player.IsDead || AnyPanelOpen) return;
            if (skills.TryDodge())
            {
                if (onboarding != null) onboarding.Signal(HudOnboarding.Step.Evade);
                if (dodgeButton != null) dodgeButton.pop = 0.9f;
            }
            else if (dodgeButton != null) dodgeButton.failT = 0.25f;
        }

        /// <summary>
        /// Drinks one specific potion from the bag. Health and mana potions have
        /// separate cooldowns.
        /// </summary>
        public bool DrinkFromBag(ItemInstance potion, out string error)
        {
            error = null;
            if (player == null || inventory == null || player.IsDead || potion == null || potion.Def == null)
            { error = "Şu an kullanılamaz"; return false; }
            var def = potion.Def;
            bool heals = def.healAmount > 0f;
            if (Time.time < (heals ? potionCooldownEnd : manaPotionCooldownEnd))
            { error = "İksir henüz hazır değil"; return false; }
            float restored = heals ? (def.healAmount + player.Stats.MaxHealth * 0.25f) : 0f;
            if (heals) player.Health.Heal(restored);
            if (def.manaAmount > 0f && skills != null)
                skills.mana = Mathf.Min(stats.MaxMana, skills.mana + def.manaAmount);
            inventory.Remove(potion, 1);
            if (heals) potionCooldownEnd = Time.time + PotionCooldown;
            else manaPotionCooldownEnd = Time.time + PotionCooldown;
            potionsDirty = true;
            SoundManager.Play("potion", 1f, 0.08f);
            if (heals) ShowFloatingText(player.transform.position + Vector3.up * 2.2f,
                "+" + Mathf.RoundToInt(restored), new Color(0.45f, 1f, 0.45f), 34f);
            return true;
        }

        /// <summary>
        /// Drinks the stack FindConsumable returns for healAmount &gt; 0, with the same heal
        /// formula and 4 s health cooldown as DrinkFromBag. Cooldown and empty-bag toasts are
        /// limited to one per 1.5 s per key.
        /// </summary>
        public void UsePotion()
        {
            if (player == null || inventory == null || player.IsDead || AnyPanelOpen) return;
            if (Time.time < potionCooldownEnd)
            {
                RateLimitedToast("potioncd", "İksir henüz hazır değil", new Color(1f, 0.6f, 0.5f));
                return;
            }

            var stack = inventory.FindConsumable(d => d.healAmount > 0f);
            if (stack == null)
            {
                RateLimitedToast("nopotion", "İksir yok! Tüccardan satın al.", new Color(1f, 0.5f, 0.4f));
                SoundManager.Play("ui_error", 0.5f, 0.08f);
                return;
            }

            float restored = stack.Def.healAmount + player.Stats.MaxHealth * 0.25f;
            player.Health.Heal(restored);
            if (stack.Def.manaAmount > 0f && skills != null)
                skills.mana = Mathf.Min(stats.MaxMana, skills.mana + stack.Def.manaAmount);
            inventory.Remove(stack, 1);
            potionCooldownEnd = Time.time + PotionCooldown;
            potionsDirty = true;
            VfxFactory.Pickup(player.transform.position + Vector3.up * 1f, new Color(1f, 0.3f, 0.4f));
            SoundManager.Play("potion", 1f, 0.08f);
            ShowFloatingText(player.transform.position + Vector3.up * 2.2f,
                "+" + Mathf.RoundToInt(restored), new Color(0.45f, 1f, 0.45f), 34f);
            if (onboarding != null) onboarding.Signal(HudOnboarding.Step.Potion);
        }

        void RateLimitedToast(string key, string msg, Color c)
        {
            // Per key, at most one toast every 1.5 s of unscaled time.
            if (failToastTime.TryGetValue(key, out float t) && Time.unscaledTime - t < 1.5f) return;
            failToastTime[key] = Time.unscaledTime;
            if (notes != null) notes.Toast(msg, c, null);
        }

        // Short labels for fail reasons shown next to a skill button.
        static readonly Dictionary<string, string> s_ReasonShort = new Dictionary<string, string>
        {
            { "Yetenek kilitli", "Kilitli" },
        };

        void OnCastFailedHandler(SkillDefinition s, string reason)
        {
            if (string.IsNullOrEmpty(reason)) return;
            bool shown = false;
            bool freshToast;
            float prev;
            // A reason counts as fresh when it was not seen in the last 0.6 s; only fresh reasons
            // get a fail label next to the button.
            freshToast = !failToastTime.TryGetValue(reason, out prev) || Time.unscaledTime - prev >= 0.6f;
            foreach (var b in skillButtons)
            {
                if (b.skill != s || b.root == null || !b.root.activeSelf) continue;
                shown = true;
                b.failT = 0.35f;
                // The small state text on the button reads "MANA" or "KİLİTLİ" by substring, and
                // is blank for other reasons.
                b.stateText.text = reason.Contains("mana") ? "MANA" : reason.Contains("kilit") ? "KİLİTLİ" : "";
                if (freshToast) ShowFailLabel(b, reason);
            }
            if (freshToast && shown) failToastTime[reason] = Time.unscaledTime;
            if (!shown) RateLimitedToast(reason, reason, new Color(1f, 0.55f, 0.45f));
        }

        /// <summary>
        /// For Evade, the wait is (1 − recharge progress) × cooldown, with 1.5 s used when the
        /// cooldown is tiny; for example, a 3 s cooldown at 0.4 progress shows 1.8 s. For other
        /// skills, waits under 10 s show one decimal and longer ones whole seconds. The pill width
        /// is the text width plus 30, clamped to 120–300.
        /// </summary>
        void ShowFailLabel(SkillButton b, string reason)
        {
            if (b.failRt == null) return;
            string text = UIText.Sanitize(reason);
            if (s_ReasonShort.TryGetValue(reason, out string tr)) text = tr;
            if (b.evade && skills != null && reason.EndsWith("dolmadı", System.StringComparison.Ordinal))
            {
                // Show the real time left until the next evade charge.
                float full = b.skill != null && b.skill.cooldown > 0.05f ? b.skill.cooldown : 1.5f;
                float wait = (1f - skills.EvadeRechargeProgress) * full;
                if (wait > 0.05f)
                    text = UIText.Sanitize(skills.EvadeDisplayName) + " dolmadı  " + wait.ToString("0.0", UIText.TR) + " sn";
            }
            else if (b.skill != null && skills != null && reason.StartsWith("Bekleme"))
            {
                float wait = skills.CooldownRemaining(b.skill);
                if (wait > 0.05f) text = "Bekleme  " + wait.ToString(wait < 10f ? "0.0" : "0", UIText.TR) + " sn";
            }
            b.failRt.gameObject.SetActive(true);
            b.failText.text = text;
            float w = b.failText.GetPreferredValues(text, 600f, 0f).x + 30f;
            w = Mathf.Clamp(w, 120f, 300f);
            b.failRt.sizeDelta = new Vector2(w, 38f);
            // Push the label outward away from the HUD edge.
            b.failRt.anchoredPosition = new Vector2(Mathf.Min(0f, -14f - w * 0.5f - b.basePos.x), 8f);
            b.failShowT = 0f;
            b.failCg.alpha = 1f;
        }

        void OnSkillCastHandler(SkillDefinition s) { if (s != null && s.isBasicAttack && onboarding != null) onboarding.OnBasicCast(); }
        void OnTreeChangedHandler()
        {
            if (CurrentBarSignature() != barSignature) BuildSkillBar();
            RefreshBadges();
            foreach (var b in skillButtons) RefreshSkillButtonLock(b);
            if (skillPanel != null) skillPanel.Refresh();
        }
        /// <summary>
        /// Equipment changes re-run the lock and visibility check for every bar button.
        /// </summary>
        void OnEquipChangedForSkills(EquipSlot slot, ItemInstance it)
        {
            foreach (var b in skillButtons) RefreshSkillButtonLock(b);
        }

        /// <summary>
        /// Within 2 s of binding, everything in the bag is marked seen and nothing is announced.
        /// Afterwards, the count of equippable items whose uid is not in seenItems becomes the bag
        /// badge, which is refreshed only when that count changes.
        /// </summary>
        void OnInventoryChanged()
        {
            potionsDirty = true;
            if (inventory == null) return;
            // Anything in the bag the player hasn't looked at yet gets the red dot.
            if (Time.unscaledTime - boundAt < 2f)
            {
                // Starter kit on login: already there, don't announce it.
                foreach (var q in inventory.items)
                    if (q != null && !string.IsNullOrEmpty(q.uid)) seenItems.Add(q.uid);
                return;
            }
            int unseen = 0;
            foreach (var q in inventory.items)
            {
                if (q == null || q.Def == null || !q.Def.IsEquippable) continue;
                if (string.IsNullOrEmpty(q.uid) || seenItems.Contains(q.uid)) continue;
                unseen++;
            }
            if (unseen != newItemCount) { newItemCount = unseen; RefreshBadges(); }
            if (characterPanel != null && characterPanel.IsOpen) characterPanel.Refresh();
        }

        /// <summary>
        /// Uses the same rule as the badge count: an equippable item with a uid that has not been
        /// marked seen.
        /// </summary>
        public bool IsNewItem(ItemInstance it)
        {
            return it != null && !string.IsNullOrEmpty(it.uid) && it.Def != null && it.Def.IsEquippable
                && !seenItems.Contains(it.uid);
        }

        /// <summary>
        /// Marks every current bag item as seen and clears the bag badge.
        /// </summary>
        public void MarkItemsSeen()
        {
            if (inventory == null) return;
            foreach (var q in inventory.items)
                if (q != null && !string.IsNullOrEmpty(q.uid)) seenItems.Add(q.uid);
            newItemCount = 0;
            RefreshBadges();
        }

        public void OnBagOpened() { if (onboarding != null) onboarding.Signal(HudOnboarding.Step.Bag); }
        public void OnSkillsOpened() { if (onboarding != null) onboarding.Signal(HudOnboarding.Step.Skill); }

        // ================================================================== Update

        void Update()
        {
            // While no player is bound, the HUD retries binding each frame and builds the bar once
            // one appears; nothing else updates until then.
            if (player == null)
            {
                BindPlayer();
                if (player == null) return;
                BuildSkillBar();
            }
            if (cam == null) cam = Camera.main;
            // Unscaled delta time keeps HUD animations and timers running while the world is
            // paused.
            float dt = Time.unscaledDeltaTime;
            UITouchRegistry.Prune();

            UpdateOrbs(dt);
            UpdateSkills(dt);
            UpdateInteract();
            UpdateSafeArea();

            // Nameplates and combat numbers update only while the world canvas is active, for
            // example not after SetVisible(false).
            if (worldCanvas.gameObject.activeInHierarchy)
            {
                nameplates.Update(dt, player);
                combatText.Update(dt, health != null ? health.Normalized : 1f,
                    player != null && !player.IsDead);
            }

            bool deathOpen = death != null && death.IsOpen;
            bool creating = GameManager.Instance != null && GameManager.Instance.InCreation;
            bool pauseOpen = pause != null && pause.IsOpen;
            // Notes treat any blocking UI, character creation or a hidden HUD canvas as a panel
            // context; death gets its own flag.
            bool panelForNotes = FullscreenPanelOpen || DialogueOpen || pauseOpen || ConfirmOpen
                || creating || !hudCanvas.gameObject.activeInHierarchy;
            notes.SetContext(panelForNotes, FullscreenPanelOpen || pauseOpen || DialogueOpen, deathOpen);
            // Notification lanes start below the top-centre nameplates.
            if (nameplates != null)
                notes.SetLaneTop(Mathf.Max(96f, nameplates.TopCentreBottom) + 14f);
            notes.Update(dt);
            UpdatePanelFocus();
            if (combatText != null)
            {
                if (notes.BannerWorldCorners(bandCorners))
                {
                    // Opposite corners are turned into a min/max rect in world-canvas space, so
                    // the corner order does not matter; the numbers and nameplates then avoid the
                    // visible banner.
                    Vector2 a = worldRoot.InverseTransformPoint(bandCorners[0]);
                    Vector2 b = worldRoot.InverseTransformPoint(bandCorners[2]);
                    var avoid = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                        Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
                    combatText.SetAvoid(avoid);
                    // Nameplates keep clear of the visible banner as well.
                    if (nameplates != null)
                    {
                        nameplates.SetAvoid(avoid);
                        // The same banner rect in screen pixels.
                        Vector3 s0 = bandCorners[0];
                        Vector3 s2 = bandCorners[2];
                        nameplates.SetBannerScreenRect(Rect.MinMaxRect(
                            Mathf.Min(s0.x, s2.x), Mathf.Min(s0.y, s2.y),
                            Mathf.Max(s0.x, s2.x), Mathf.Max(s0.y, s2.y)));
                    }
                }
                else
                {
                    combatText.SetAvoid(null);
                    if (nameplates != null) { nameplates.SetAvoid(null); nameplates.SetBannerScreenRect(null); }
                }
                // Digits drawn in the skill corner get popped just outside of it.
                if (controlsVisible && worldRoot != null)
                {
                    // The avoid strip is 540 units wide at the bottom-right and at least 300 tall,
                    // or up to 20 above the highest cluster control; a cluster top of 462 makes it
                    // 482.
                    Rect r = worldRoot.rect;
                    // Bottom band up to the topmost control, so high arc buttons also repel floaters.
                    combatText.SetClusterAvoid(Rect.MinMaxRect(r.xMax - ClusterAvoidW, r.yMin, r.xMax,
                        r.yMin + Mathf.Max(300f, SkillClusterTop + 20f)));
                }
                else combatText.SetClusterAvoid(null);
            }
            // The combo badge stays above the skill cluster and the Evade caption.
            float evadeTop = dodgeButton != null && dodgeButton.root != null && dodgeButton.root.activeSelf
                ? dodgeButton.basePos.y + dodgeButton.rt.sizeDelta.y * 0.5f + 30f : 0f;
            combo.Layout(hudSafe.rect.height, Mathf.Max(SkillClusterTop, evadeTop) + 6f);
            combo.Update(dt, player);
            buffTray.Update();
            // The quest tracker drops below the buff tray while buffs are shown.
            float trackerY = buffTray.Count > 0 ? -206f : -124f;
            if (Mathf.Abs(tracker.Root.anchoredPosition.y - trackerY) > 0.5f)
                tracker.Root.anchoredPosition = new Vector2(20f, trackerY);
            tracker.Update();
            onboarding.Update(dt);
            death.Update(player);
            confirm.Update(dt);
            if (minimap != null) minimap.Update();
            if (mapPanel != null) mapPanel.Update();
            if (shopPanel != null) shopPanel.Update(dt);
            if (upgradePanel != null) upgradePanel.Update(dt);
            if (stashPanel != null) stashPanel.Update(dt);
            if (skillPanel != null) skillPanel.Update(dt);
            if (fastTravelPanel != null) fastTravelPanel.Update(dt);

            if (fpsText != null && fpsText.gameObject.activeSelf)
            {
                fpsFrames++;
                fpsTimer += dt;
                // The reading is frames over elapsed time every 0.5 s or more; for example, 31
                // frames in 0.52 s gives 60 FPS, and the text is rewritten only when the value
                // changes.
                if (fpsTimer >= 0.5f)
                {
                    int fps = Mathf.RoundToInt(fpsFrames / fpsTimer);
                    if (fps != lastFps)
                    {
                        lastFps = fps;
                        fpsText.text = fps + " FPS";
                    }
                    fpsFrames = 0;
                    fpsTimer = 0f;
                }
            }

            UpdateKeyboardShortcuts();
        }

        /// <summary>
        /// Escape first closes the top UI, the pause menu included, and opens pause only when
        /// nothing was open. With nothing open, C/B/I, K, M and L/J open their panels. With
        /// something open, each key closes only its own panel, so one panel's key never opens a
        /// second panel on top.
        /// </summary>
        void UpdateKeyboardShortcuts()
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;
            if (kb.escapeKey.wasPressedThisFrame)
            {
                if (!CloseActivePanel()) TogglePause();
                return;
            }

            if (!AnyPanelOpen)
            {
                if (kb.cKey.wasPressedThisFrame || kb.bKey.wasPressedThisFrame || kb.iKey.wasPressedThisFrame)
                {
                    if (characterPanel != null) characterPanel.Toggle();
                    return;
                }
                if (kb.kKey.wasPressedThisFrame)
                {
                    if (skillPanel != null) skillPanel.Toggle();
                    return;
                }
                if (kb.mKey.wasPressedThisFrame)
                {
                    ToggleMap();
                    return;
                }
                if (kb.lKey.wasPressedThisFrame || kb.jKey.wasPressedThisFrame)
                {
                    ToggleQuestLog();
                    return;
                }
            }
            else
            {
                if (kb.cKey.wasPressedThisFrame || kb.bKey.wasPressedThisFrame || kb.iKey.wasPressedThisFrame)
                {
                    if (characterPanel != null && characterPanel.IsOpen) { characterPanel.Close(); return; }
                }
                if (kb.kKey.wasPressedThisFrame)
                {
                    if (skillPanel != null && skillPanel.IsOpen) { skillPanel.Close(); return; }
                }
                if (kb.mKey.wasPressedThisFrame)
                {
                    if (mapPanel != null && mapPanel.IsOpen) { mapPanel.Close(); return; }
                }
                if (kb.lKey.wasPressedThisFrame || kb.jKey.wasPressedThisFrame)
                {
                    if (questLog != null && questLog.IsOpen) { questLog.Close(); return; }
                }
            }
        }

        void UpdatePanelFocus()
        {
            // The pause menu and death screen hide the HUD canvas just like full-screen panels do,
            // and its raycasts are blocked so hidden buttons cannot be tapped.
            bool panelForHud = FullscreenPanelOpen
                || (pause != null && pause.IsOpen) || (death != null && death.IsOpen);
            if (panelForHud != hudHiddenForPanel)
            {
                hudHiddenForPanel = panelForHud;
                if (hudGroup != null)
                {
                    hudGroup.alpha = panelForHud ? 0f : 1f;
                    hudGroup.blocksRaycasts = !panelForHud;
                }
                if (worldGroup != null) worldGroup.alpha = panelForHud ? 0f : 1f;
            }
            // The orbs fade out behind a dialogue box, even when no panel is open.
            if (orbsCg != null)
            {
                // The fade runs at 6 alpha per second, about 0.17 s from full to hidden.
                float orbsTarget = DialogueOpen ? 0f : 1f;
                if (Mathf.Abs(orbsCg.alpha - orbsTarget) > 0.001f)
                    orbsCg.alpha = Mathf.MoveTowards(orbsCg.alpha, orbsTarget, Time.unscaledDeltaTime * 6f);
            }
        }

        void UpdateOrbs(float dt)
        {
            if (health == null || stats == null) return;

            float hp = health.Normalized;
            // Drains fast, recovery glides.
            hpShown = Mathf.MoveTowards(hpShown, hp, dt * 2.5f + Mathf.Abs(hpShown - hp) * dt * 8f);
            if (Mathf.Abs(hpFill.fillAmount - hpShown) > 0.0005f) hpFill.fillAmount = hpShown;

            // Rounding up makes a player with 0.3 HP read 1 rather than 0.
            int curHp = Mathf.CeilToInt(health.current);
            int maxHp = Mathf.CeilToInt(health.maxHealth);
            if (curHp != lastHp || maxHp != lastHpMax)
            {
                lastHp = curHp;
                lastHpMax = maxHp;
                hpText.text = curHp + "/" + maxHp;
            }
            // wounded -> the red begins to glow and the digits pulse
            float glowT = 0.18f + 0.30f * hp + (hp < 0.30f ? Mathf.PingPong(Time.unscaledTime * 2f, 0.3f) : 0f);
            hpGlow.canvasRenderer.SetAlpha(glowT / 0.4f);

            // Shield: pale blue ring and bubble around the health orb.
            float shieldNorm = Mathf.Clamp01(health.ShieldNormalized / 0.35f);
            if (shieldNorm > 0f || shieldShown > 0f)
            {
                shieldShown = shieldNorm > shieldShown
                    ? Mathf.MoveTowards(shieldShown, shieldNorm, dt * 4f)
                    : Mathf.MoveTowards(shieldShown, shieldNorm, dt * 1.5f);
                // Below 0.005 the ring and bubble are switched off together, so a shield that has
                // faded out hides instead of drawing an empty ring.
                bool ringOn = shieldShown > 0.005f;
                if (hpShieldRing.gameObject.activeSelf != ringOn)
                {
                    hpShieldRing.gameObject.SetActive(ringOn);
                    hpShieldBubble.gameObject.SetActive(ringOn);
                }
                if (ringOn)
                {
                    hpShieldRing.fillAmount = shieldShown;
                    // gentle pulse of the bubble
                    hpShieldBubble.canvasRenderer.SetAlpha(0.55f
                        + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 2.2f)));
                }
            }

            float maxMp = stats.MaxMana;
            // Without skills or with zero max mana the orb reads empty. Current mana is rounded
            // down here, while HP above is rounded up.
            float mp = skills != null && maxMp > 0f ? Mathf.Clamp01(skills.mana / maxMp) : 0f;
            mpShown = Mathf.MoveTowards(mpShown, mp, dt * 2.5f + Mathf.Abs(mpShown - mp) * dt * 8f);
            if (Mathf.Abs(mpFill.fillAmount - mpShown) > 0.0005f) mpFill.fillAmount = mpShown;
            int curMp = skills != null ? Mathf.FloorToInt(skills.mana) : 0;
            int maxMp2 = Mathf.CeilToInt(maxMp);
            if (curMp != lastMp || maxMp2 != lastMpMax)
            {
                lastMp = curMp;
                lastMpMax = maxMp2;
                mpText.text = curMp + "/" + maxMp2;
            }

            int lvl = stats.level;
            // The XP texts and fill are rewritten only when XP, the XP needed for the next level
            // or the level changes.
            if (stats.xp != lastXp || stats.XpToNext != lastXpNext || lvl != lastLevel)
            {
                lastXp = stats.xp;
                lastXpNext = stats.XpToNext;
                xpFill.fillAmount = stats.XpNormalized;
                xpText.text = lastXp + " / " + lastXpNext + " TP";
                if (lvl != lastLevel)
                {
                    lastLevel = lvl;
                    levelText.text = lvl.ToString();
                }
            }
            // Fades at 0.9 alpha per second: about 1 s after a level-up and 0.6 s after an XP
            // gain.
            if (xpFlash.color.a > 0.001f)
                xpFlash.color = new Color(1f, 0.9f, 0.5f, Mathf.MoveTowards(xpFlash.color.a, 0f, dt * 0.9f));
            // -1 means idle. The text stays fully visible for 1.4 s, fades over 0.6 s and is
            // cleared at 2 s.
            if (xpGainT >= 0f)
            {
                xpGainT += dt;
                float a = xpGainT < 1.4f ? 1f : 1f - (xpGainT - 1.4f) / 0.6f;
                xpGainText.canvasRenderer.SetAlpha(Mathf.Clamp01(a));
                if (xpGainT > 2f) { xpGainT = -1f; xpGainText.text = ""; }
            }

            int g = inventory != null ? inventory.gold : 0;
            if (g != lastGold)
            {
                // Gains flash green and losses red, easing back to gold at 3 × dt per frame; the
                // first reading, with lastGold at -1, does not flash.
                if (lastGold >= 0)
                    goldText.color = g > lastGold ? new Color(0.7f, 1f, 0.55f) : new Color(1f, 0.55f, 0.45f);
                lastGold = g;
                // Group separators keep large amounts readable.
                goldText.text = g.ToString("N0", UIText.TR);
            }
            else if (goldText.color != new Color(1f, 0.86f, 0.42f))
                goldText.color = Color.Lerp(goldText.color, new Color(1f, 0.86f, 0.42f), dt * 3f);

            // Runs once per bind, since Rebind sets lastName back to null, and picks the class
            // emblem from the class id.
            if (lastName == null && GameManager.Instance != null && !string.IsNullOrEmpty(GameManager.Instance.Profile.name))
            {
                lastName = GameManager.Instance.Profile.name;
                nameText.text = UIText.Sanitize(lastName);
                // Wizard/ranger get their own emblems instead of the warrior mark.
                var cls = stats.classDef;
                string cid = cls != null ? cls.id : "";
                classIcon.sprite = UIIcons.Get(cid == "mage" ? "star" : cid == "ranger" ? "arrow" : "crossed");
                classIcon.color = cls != null ? Color.Lerp(cls.iconColor, Color.white, 0.3f) : Color.white;
            }

            // Potions only change when the inventory does - never count every frame.
            if (potionsDirty)
            {
                potionsDirty = false;
                int count = 0;
                if (inventory != null)
                    foreach (var q in inventory.items)
                        if (q != null && q.Def != null && q.Def.healAmount > 0f) count += q.quantity;
                if (count != potions)
                {
                    potions = count;
                    potionCount.text = count.ToString();
                    potionCount.color = count > 0 ? Color.white : new Color(1f, 0.45f, 0.4f);
                }
            }
            // The remaining cooldown as a fraction; 3 s left of 4 gives a 0.75 dark sweep.
            float cd = Mathf.Clamp01((potionCooldownEnd - Time.time) / PotionCooldown);
            if (Mathf.Abs(potionCd.fillAmount - cd) > 0.001f) potionCd.fillAmount = cd;
            // The potion glow pulses between 0.35 and 0.7 alpha only under 35% HP, with potions in
            // the bag, off cooldown and alive.
            float potT = hp < 0.35f && potions > 0 && cd <= 0f && !player.IsDead
                ? 0.35f + 0.35f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5f)) : 0f;
            if (Mathf.Abs(potionGlow.color.a - potT) > 0.01f)
                potionGlow.color = new Color(1f, 0.3f, 0.3f, potT);
        }

        /// <summary>
        /// A gained charge flashes and pops the button. Pips light for charges held. The refill
        /// ring shows progress only below max charges, and the dim overlay appears only at zero
        /// charges, shrinking as the charge refills: 0.3 progress leaves 0.7 dimmed.
        /// </summary>
        void UpdateEvade(SkillButton b)
        {
            if (skills == null || evadePips == null) return;
            int c = skills.EvadeCharges;
            int max = skills.EvadeMaxCharges;
            float p = skills.EvadeRechargeProgress;
            if (c != lastEvadeCharges)
            {
                if (lastEvadeCharges >= 0 && c > lastEvadeCharges)
                {
                    b.flashT = 0f;
                    b.flash.gameObject.SetActive(true);
                    b.pop = 1.12f;
                }
                lastEvadeCharges = c;
                // Full pips light cool blue, empties recede; the icon dims at zero.
                for (int i = 0; i < evadePips.Length; i++)
                    evadePips[i].color = i < c
                        ? new Color(0.55f, 0.95f, 1f)
                        : new Color(0.2f, 0.25f, 0.3f, 0.9f);
                b.icon.color = c > 0 ? new Color(0.80f, 0.95f, 1f) : new Color(0.45f, 0.50f, 0.60f);
            }
            float rp = c < max ? p : 0f;
            if (Mathf.Abs(evadeRecharge.fillAmount - rp) > 0.002f) evadeRecharge.fillAmount = rp;
            float dimT = (c <= 0) ? 1f - p : 0f;
            if (Mathf.Abs(b.cooldown.fillAmount - dimT) > 0.002f) b.cooldown.fillAmount = dimT;
        }

        /// <summary>
        /// While a hold is active it is dropped if the registry no longer sees that pointer or
        /// touch down; otherwise the skill executor's attack flag is set again every frame.
        /// </summary>
        void UpdateSkills(float dt)
        {
            // A dropped pointer-up event must not leave the basic attack firing forever.
            if (attackHeld)
            {
                if (!UITouchRegistry.StillDown(attackPointer, attackTouch)) ReleaseAttack();
                else if (skills != null) skills.attackHeld = true;
            }
            if (skills == null) return;
            for (int i = 0; i < skillButtons.Count; i++)
            {
                var b = skillButtons[i];
                if (b.root == null || !b.root.activeSelf) continue;
                var s = b.skill;

                // Evade uses charges + recharge, not a plain cooldown.
                if (b.evade && evadePips != null)
                {
                    UpdateEvade(b);
                    s = null;
                }
                if (s != null)
                {
                    float remaining = skills.CooldownRemaining(s);
                    float filled = s.isBasicAttack ? 0f : skills.CooldownFraction(s);
                    if (Mathf.Abs(b.cooldown.fillAmount - filled) > 0.001f) b.cooldown.fillAmount = filled;
                    // The key is whole seconds rounded up at 1 s or more, and negative tenths
                    // below 1 s; for example, 2.3 s gives 3 and 0.45 s gives -5, shown as 0.5. The
                    // text is rewritten only when the key changes.
                    int key = s.isBasicAttack || remaining <= 0f ? 0
                        : (remaining >= 1f ? Mathf.CeilToInt(remaining) : -Mathf.CeilToInt(remaining * 10f));
                    if (key != b.lastCdKey)
                    {
                        b.lastCdKey = key;
                        if (key == 0) b.cdText.text = "";
                        else if (key > 0) b.cdText.text = key.ToString();
                        else b.cdText.SetText("{0:1}", -key / 10f);
                    }

                    // The end of a cooldown flashes the ring and pops the button to 1.14.
                    bool cooling = remaining > 0.05f && !s.isBasicAttack;
                    if (b.wasCooling && !cooling)
                    {
                        b.flashT = 0f;
                        b.flash.gameObject.SetActive(true);
                        b.pop = 1.14f;
                    }
                    b.wasCooling = cooling;

                    // Toggles the veil, icon tint and cost pill colour only on a change; the state
                    // text is left alone while a fail shake is running and on Main.
                    bool noMana = !b.evade && skills.mana < s.manaCost;
                    if (noMana != b.lastNoMana)
                    {
                        b.lastNoMana = noMana;
                        b.manaVeil.gameObject.SetActive(noMana);
                        b.icon.color = noMana ? new Color(0.55f, 0.6f, 0.85f) : Color.white;
                        if (b.costPill != null)
                            b.costPill.color = noMana
                                ? new Color(0.75f, 0.15f, 0.15f, 0.95f)
                                : new Color(0.16f, 0.36f, 0.9f, 0.95f);
                        if (b.failT < 0f && !b.main)
                            b.stateText.text = noMana ? "MANA" : "";
                    }
                }

                // The ring flash lasts 0.3 s, fading from full and growing to 1.25 × size.
                if (b.flashT >= 0f)
                {
                    b.flashT += dt;
                    float t = b.flashT / 0.30f;
                    b.flash.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - t));
                    b.flash.rectTransform.localScale = Vector3.one * (1f + t * 0.25f);
                    if (t >= 1f)
                    {
                        b.flashT = -1f;
                        b.flash.gameObject.SetActive(false);
                    }
                }

                if (b.failT >= 0f)
                {
                    b.failT -= dt;
                    // shake + red ring flash
                    float shake = b.failT > 0f ? Mathf.Sin(b.failT * 60f) * 6f * (b.failT / 0.35f) : 0f;
                    b.icon.rectTransform.anchoredPosition = new Vector2(shake, 0f);
                    b.ring.color = b.failT > 0f
                        ? new Color(1f, 0.3f, 0.25f)
                        : (b.main ? UIFactory.Gold : b.evade ? new Color(0.5f, 0.85f, 1f) : UITheme.GoldDim);
                    if (b.failT < 0f && !b.main)
                        b.stateText.text = b.lastNoMana ? "MANA" : "";
                }

                if (b.pop != 1f)
                {
                    // Eases back to 1 at 1.2 per second: 0.9 takes about 0.08 s and 1.3 about 0.25
                    // s.
                    b.pop = Mathf.MoveTowards(b.pop, 1f, dt * 1.2f);
                    b.rt.localScale = new Vector3(b.pop, b.pop, 1f);
                }

                // Fail label next to the button: holds, then fades out.
                if (b.failShowT >= 0f)
                {
                    // The label holds for 0.9 s, fades over 0.35 s, squashes from 1.18 during the
                    // first 0.12 s and hides at 1.25 s.
                    b.failShowT += dt;
                    float t = b.failShowT;
                    b.failCg.alpha = t < 0.9f ? 1f : Mathf.Clamp01(1f - (t - 0.9f) / 0.35f);
                    float sc = t < 0.12f ? Mathf.Lerp(1.18f, 1f, t / 0.12f) : 1f; // brief squash
                    b.failRt.localScale = new Vector3(sc, sc, 1f);
                    if (t >= 1.25f)
                    {
                        b.failShowT = -1f;
                        b.failRt.gameObject.SetActive(false);
                    }
                }
            }

            // While the basic attack is held the button keeps a soft pressed scale.
            if (attackHeld && mainButton != null && mainButton.pop > 0.94f) mainButton.pop = 0.94f;

            // Flashes and pops every visible button bound to the newly unlocked skill once, then
            // clears the request.
            if (pulseSkill != null)
            {
                for (int i = 0; i < skillButtons.Count; i++)
                {
                    var b = skillButtons[i];
                    if (b.skill != pulseSkill || b.root == null || !b.root.activeSelf) continue;
                    b.flashT = 0f;
                    b.flash.gameObject.SetActive(true);
                    b.pop = 1.30f;
                }
                pulseSkill = null;
            }
        }
        /// <summary>
        /// Lets Notify drop a "Yeni yetenek" message that arrives within 1 s of the unlock banner.
        /// </summary>
        float lastSkillUnlockTime = -10f;
        void OnSkillUnlockedHandler(SkillDefinition s)
        {
            if (s == null || notes == null) return;
            lastSkillUnlockTime = Time.unscaledTime;
            // BarSlotOf is 0-based, so the banner shows slot + 1; -1 gives the hint to assign the
            // skill from the skills panel.
            int slot = boundTree != null ? boundTree.BarSlotOf(s) : -1;
            var icon = s.icon != null ? s.icon : UIIcons.ForSkill(s);
            string sub = slot >= 0 ? "Yetenek çubuğuna eklendi (" + (slot + 1) + ". yuva)" : "Yetenekler panelinden bir yuvaya ata";
            notes.Banner(HudNotifications.BannerKind.Skill, "YENİ YETENEK", s.displayName, s.iconColor, sub, icon, false);
            pulseSkill = s;
            RefreshBadges();
        }

        void UpdateInteract()
        {
            if (interactButton == null) return;

            // NPC prompts can change while the player stays in range: refresh every
            // 0.5s while visible, not every frame.
            if (interactTarget != null && Time.unscaledTime > nextPromptRefresh
                && interactButton.gameObject.activeSelf)
            {
                nextPromptRefresh = Time.unscaledTime + 0.5f;
                string fresh = UIText.Sanitize(interactTarget.Prompt);
                if (fresh != interactText.text)
                {
                    interactText.text = fresh;
                    SetMainChip(ChipText(interactTarget, fresh));
                }
            }

            if (Time.unscaledTime < nextInteractCheck) return;
            nextInteractCheck = Time.unscaledTime + 0.25f;

            // Main switches to interact mode for a non-portal target with no live enemy within 10
            // units, checked every 0.25 s; portals always use the separate button.
            bool wantMode = interactTarget != null && !(interactTarget is ZonePortal) && !EnemyNear(10f);
            if (wantMode != interactMode && mainButton != null)
            {
                interactMode = wantMode;
                mainButton.icon.gameObject.SetActive(!wantMode);
                if (mainInteractIcon != null)
                {
                    mainInteractIcon.gameObject.SetActive(wantMode);
                    if (wantMode) mainInteractIcon.sprite = UIIcons.ForInteract(interactTarget);
                }
                if (mainLabel != null) mainLabel.text = wantMode ? InteractVerb(interactTarget) : "";
                mainButton.ring.color = wantMode ? new Color(0.6f, 1f, 0.6f) : UIFactory.Gold;
                if (mainButton.hotkeyText != null) mainButton.hotkeyText.text = wantMode ? "F / TIK" : "SOL TIK";
                RefreshInteractVisibility();
            }
            else if (wantMode && mainInteractIcon != null)
                mainInteractIcon.sprite = UIIcons.ForInteract(interactTarget);
        }

        static string InteractVerb(IInteractable t) => NpcServices.Verb(t);

        /// <summary>
        /// Compares squared distances against range²; an enemy exactly at the range is not counted.
        /// </summary>
        bool EnemyNear(float range)
        {
            if (player == null) return false;
            Vector3 p = player.transform.position;
            float r2 = range * range;
            var all = EnemyController.All;
            for (int i = 0; i < all.Count; i++)
            {
                var enemy = all[i];
                if (enemy == null || enemy.IsDead) continue;
                if ((enemy.transform.position - p).sqrMagnitude < r2) return true;
            }
            return false;
        }

        /// <summary>
        /// A point behind the camera (negative z) returns false. The world canvas's camera is used
        /// for whichever rect is passed, including the HUD root that HudCombatText also receives.
        /// </summary>
        bool WorldToCanvas(RectTransform canvasRect, Vector3 world, out Vector2 local)
        {
            local = Vector2.zero;
            if (cam == null) return false;
            Vector3 screen = cam.WorldToScreenPoint(world);
            if (screen.z < 0f) return false;
            var canvas = worldCanvas;
            Camera camOfCanvas = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen, camOfCanvas, out local);
        }

        /// <summary>
        /// Hits on the bound player drive the hurt flash, red or element-coloured numbers raised
        /// 0.9 units, the death screen's record and onboarding. Other hits dealt by the player are
        /// noted on nameplates even with damage numbers off. For enemy hits the style order is DoT,
        /// crit finisher, crit, finisher, staggered, then normal, raised 0.6 units.
        /// </summary>
        void OnAnyDamaged(Health h, DamageInfo info)
        {
            if (h == null || combatText == null) return;
            if (health != null && h == health)
            {
                float frac = h.maxHealth > 0f ? info.amount / h.maxHealth : 0f;
                // Damage-over-time ticks only trigger the hurt flash from 4% of max HP.
                if (!info.isDot || frac >= 0.04f) combatText.Hurt(frac);
                if (UISettings.DamageNumbers)
                {
                    if (info.isDot)
                        combatText.Damage(h, info.hitPoint + Vector3.up * 0.9f, info.amount,
                            HudCombatText.NumStyle.Dot, ElementColor(info.element, dot: true));
                    else
                        combatText.Damage(h, info.hitPoint + Vector3.up * 0.9f, info.amount,
                            HudCombatText.NumStyle.Player, new Color(1f, 0.38f, 0.32f));
                }
                if (death != null) death.NoteHit(info.source, info.amount);
                if (onboarding != null) onboarding.OnHurt();
                return;
            }

            if (player != null && info.source == player.gameObject && nameplates != null)
                nameplates.NotePlayerHit(h.GetComponent<EnemyController>());

            if (!UISettings.DamageNumbers) return;
            var target = h.GetComponent<EnemyController>();
            bool staggered = target != null && target.IsStaggered;
            HudCombatText.NumStyle style;
            Color col;
            if (info.isDot) { style = HudCombatText.NumStyle.Dot; col = ElementColor(info.element, dot: true); }
            else if (info.isCrit && info.isFinisher) { style = HudCombatText.NumStyle.CritFinisher; col = new Color(1f, 0.80f, 0.16f); }
            else if (info.isCrit) { style = HudCombatText.NumStyle.Crit; col = staggered ? new Color(1f, 0.95f, 0.35f) : new Color(1f, 0.92f, 0.22f); }
            else if (info.isFinisher) { style = HudCombatText.NumStyle.Finisher; col = new Color(1f, 0.55f, 0.15f); }
            else if (staggered) { style = HudCombatText.NumStyle.Crit; col = new Color(1f, 0.82f, 0.25f); }
            else { style = HudCombatText.NumStyle.Normal; col = ElementColor(info.element, dot: false); }

            combatText.Damage(h, info.hitPoint + Vector3.up * 0.6f, info.amount, style, col);
        }

        /// <summary>
        /// Ice, Lightning and Holy use the same colour for DoT ticks and direct hits; elements not
        /// listed are reddish for DoT and white for hits.
        /// </summary>
        static Color ElementColor(Element e, bool dot)
        {
            switch (e)
            {
                case Element.Fire: return dot ? new Color(1f, 0.58f, 0.25f) : new Color(1f, 0.50f, 0.15f);
                case Element.Ice: return new Color(0.50f, 0.90f, 1f);
                case Element.Lightning: return new Color(1f, 0.95f, 0.40f);
                case Element.Poison: return dot ? new Color(0.55f, 1f, 0.40f) : new Color(0.45f, 1f, 0.45f);
                case Element.Holy: return new Color(1f, 0.95f, 0.72f);
                default: return dot ? new Color(1f, 0.45f, 0.42f) : Color.white;
            }
        }

        bool controlsVisible = true;

        /// <summary>
        /// -1 forces the first UpdateOrbs to write every text.
        /// </summary>
        int lastHp = -1, lastHpMax = -1;
        int lastMp = -1, lastMpMax = -1;
        int lastXp = -1, lastXpNext = -1, lastLevel = -1;
        int lastGold = -1;
        /// <summary>
        /// Both orbs start full, so the first frames ease the shown value down to the real one.
        /// </summary>
        float hpShown = 1f;
        float mpShown = 1f;
        float xpGainT = -1f;
        /// <summary>
        /// -1 means unknown: no area toast until a known state changes.
        /// </summary>
        int lastSafeState = -1;

        /// <summary>
        /// Built in the order Main, the four bar slots, then Evade.
        /// </summary>
        readonly List<SkillButton> skillButtons = new List<SkillButton>();

        int lastFps = -1;

        /// <summary>
        /// Per-button widgets plus animation state. flashT, failT and failShowT use -1 for idle,
        /// pop rests at 1, and lastCdKey at int.MinValue forces the cooldown text to be rewritten.
        /// </summary>
        class SkillButton
        {
            public SkillDefinition skill;
            public GameObject root;
            public RectTransform rt;
            public Image bg, tint, icon, cooldown, ring, flash, manaVeil, costPill, hotkeyPill, lockIcon;
            public TextMeshProUGUI cdText, costText, stateText, hotkeyText;
            public bool lastNoMana;
            public bool wasCooling;
            public bool evade;
            public bool main;

            public RectTransform failRt;
            public CanvasGroup failCg;
            public TextMeshProUGUI failText;

            public Vector2 basePos;

            public int lastCdKey = int.MinValue;
            public float flashT = -1f;
            public float failT = -1f;
            public float pop = 1f;
            public float failShowT = -1f;
        }

        static Vector2 ArcPos(float deg, float r)
            => MainPos + new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad)) * r;

        /// <summary>
        /// Children are drawn in the order they are created: tint, icon, mana veil, cooldown sweep,
        /// ring, flash, cooldown digits, lock, state text, fail label, cost pill and hotkey pill.
        /// The hit area adds 64 units for Main, 18 for Evade and 8 for bar skills. Main gets hold
        /// handlers and the interact face; the others register the press in UITouchRegistry and
        /// fire once per press.
        /// </summary>
        SkillButton MakeSkillButton(SkillDefinition s, Vector2 pos, float size, bool main, bool evade)
        {
            var b = new SkillButton { skill = s, main = main, evade = evade, basePos = pos };

            var bgColor = main ? new Color(0.08f, 0.06f, 0.04f, 0.98f)
                : evade ? new Color(0.04f, 0.06f, 0.12f, 0.96f)
                : new Color(0.05f, 0.04f, 0.07f, 0.96f);
            var bg = UIFactory.Image(clusterRoot, "Skill_" + (s != null ? s.id : (main ? "main" : evade ? "evade" : "none")),
                ProceduralTextures.CircleSprite(), bgColor);
            bg.raycastTarget = true;
            UIFactory.Place(bg.rectTransform, new Vector2(1f, 0f), new Vector2(0.5f, 0.5f), pos, new Vector2(size, size));
            b.root = bg.gameObject;
            b.bg = bg;
            b.rt = bg.rectTransform;
            UIFactory.HitArea(bg.transform, size + (main ? 64f : evade ? 18f : 8f));

            var elemColor = new Color(0.9f, 0.75f, 0.45f, 0.55f);
            if (main) elemColor = new Color(1f, 0.78f, 0.35f, 0.45f);
            else if (evade) elemColor = new Color(0.25f, 0.75f, 1f, 0.65f);
            else if (s != null)
            {
                switch (s.element)
                {
                    case Element.Fire: elemColor = new Color(1f, 0.45f, 0.1f, 0.65f); break;
                    case Element.Ice: elemColor = new Color(0.2f, 0.75f, 1f, 0.65f); break;
                    case Element.Poison: elemColor = new Color(0.25f, 0.95f, 0.3f, 0.65f); break;
                    case Element.Lightning: elemColor = new Color(0.75f, 0.45f, 1f, 0.65f); break;
                    default: elemColor = s.iconColor.a > 0f ? new Color(s.iconColor.r, s.iconColor.g, s.iconColor.b, 0.6f) : new Color(1f, 0.8f, 0.4f, 0.55f); break;
                }
            }
            b.tint = UIFactory.Image(bg.transform, "Tint", ProceduralTextures.SoftCircleSprite(), elemColor);
            UIFactory.Stretch(b.tint.rectTransform,
                size * 0.05f, size * 0.05f, size * 0.05f, size * 0.05f);

            float iconInset = main ? 0.22f : 0.20f;
            if (main)
            {
                string cid = player != null && player.Stats != null ? player.Stats.ClassId : "";
                b.icon = UIFactory.Image(bg.transform, "Icon", UIIcons.ForClassBasicAttack(cid), UITheme.GoldBright);
            }
            else if (evade)
            {
                b.icon = UIFactory.Image(bg.transform, "Icon", UIIcons.Get("runner"),
                    new Color(0.85f, 0.95f, 1f));
            }
            else
            {
                b.icon = UIFactory.Image(bg.transform, "Icon",
                    s != null && s.icon != null ? s.icon : UIIcons.ForSkill(s), Color.white);
            }
            UIFactory.Stretch(b.icon.rectTransform,
                size * iconInset, size * iconInset, size * iconInset, size * iconInset);
            b.icon.preserveAspect = true;

            // The mana veil paints over the icon.
            b.manaVeil = UIFactory.Image(bg.transform, "ManaVeil", ProceduralTextures.CircleSprite(),
                new Color(0.10f, 0.2f, 0.65f, 0.55f));
            UIFactory.Stretch(b.manaVeil.rectTransform, 3f, 3f, 3f, 3f);
            b.manaVeil.gameObject.SetActive(false);

            b.cooldown = UIFactory.Image(bg.transform, "Cooldown", ProceduralTextures.CircleSprite(),
                new Color(0.02f, 0.02f, 0.04f, 0.78f));
            UIFactory.Stretch(b.cooldown.rectTransform, 3f, 3f, 3f, 3f);
            b.cooldown.type = Image.Type.Filled;
            b.cooldown.fillMethod = Image.FillMethod.Radial360;
            b.cooldown.fillOrigin = (int)Image.Origin360.Top;
            b.cooldown.fillClockwise = false;
            b.cooldown.fillAmount = 0f;

            if (main)
            {
                b.ring = UIFactory.Image(bg.transform, "Ring", UITheme.CombatMainRing(), Color.white);
                UIFactory.Stretch(b.ring.rectTransform, -20f, -20f, -20f, -20f);
            }
            else if (evade)
            {
                b.ring = UIFactory.Image(bg.transform, "Ring", UITheme.CombatEvadeRing(), Color.white);
                UIFactory.Stretch(b.ring.rectTransform, -6f, -6f, -6f, -6f);
            }
            else
            {
                b.ring = UIFactory.Image(bg.transform, "Ring", UITheme.CombatSkillRing(), Color.white);
                UIFactory.Stretch(b.ring.rectTransform, -6f, -6f, -6f, -6f);
            }

            b.flash = UIFactory.Image(bg.transform, "Flash", ProceduralTextures.RingSprite(0.7f, 0.99f),
                new Color(1f, 1f, 1f, 0f));
            UIFactory.Stretch(b.flash.rectTransform, -10f, -10f, -10f, -10f);
            b.flash.gameObject.SetActive(false);

            b.cdText = UIFactory.Text(bg.transform, "CdText", "", Mathf.Max(34f, size * 0.34f),
                Color.white, TextAlignmentOptions.Center, false, true);
            b.cdText.fontStyle = FontStyles.Bold;
            UIFactory.Stretch(b.cdText.rectTransform, 0f, 0f, 0f, 0f);

            // Lock face, hidden by default; locked bar skills are hidden entirely.
            b.lockIcon = UIFactory.Image(bg.transform, "Lock", UIIcons.Get("lock"),
                new Color(1f, 0.85f, 0.6f, 0.95f));
            UIFactory.Place(b.lockIcon.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(size * 0.36f, size * 0.36f));
            b.lockIcon.gameObject.SetActive(false);

            b.stateText = UIFactory.Text(bg.transform, "State", "", 17f, Color.white,
                TextAlignmentOptions.Center, false, true);
            b.stateText.fontStyle = FontStyles.Bold;
            UIFactory.Place(b.stateText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, size * 0.12f), new Vector2(size, 22f));

            var fail = UIFactory.Image(bg.transform, "FailLabel", UITheme.Pill(),
                new Color(0.35f, 0.06f, 0.05f, 0.92f));
            fail.type = Image.Type.Sliced;
            fail.raycastTarget = false;
            b.failRt = fail.rectTransform;
            // Default: dock just left of the button; ShowFailLabel resizes and re-docks it
            // once the reason text's real width is known.
            float failX = Mathf.Min(0f, -134f - b.basePos.x);
            UIFactory.Place(b.failRt, new Vector2(0.5f, 1f), new Vector2(0.5f, 0f),
                new Vector2(failX, 8f), new Vector2(240f, 38f));
            b.failCg = fail.gameObject.AddComponent<CanvasGroup>();
            b.failCg.blocksRaycasts = false;
            b.failCg.interactable = false;
            b.failText = UIFactory.Text(fail.transform, "Text", "", 19f,
                new Color(1f, 0.9f, 0.85f), TextAlignmentOptions.Center, false, true);
            b.failText.fontStyle = FontStyles.Bold;
            b.failText.textWrappingMode = TextWrappingModes.NoWrap;
            UIFactory.Stretch(b.failText.rectTransform, 12f, 0f, 12f, 0f);
            fail.gameObject.SetActive(false);

            // Mana cost badge.
            if (!main && !evade && s != null && s.manaCost > 0f)
            {
                b.costPill = UIFactory.Image(bg.transform, "CostPill", UITheme.Pill(),
                    new Color(0.16f, 0.36f, 0.9f, 0.95f));
                b.costPill.type = Image.Type.Sliced;
                UIFactory.Place(b.costPill.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                    new Vector2(4f, -2f), new Vector2(48f, 28f));
                b.costText = UIFactory.Text(b.costPill.transform, "Cost", "", 18f, Color.white,
                    TextAlignmentOptions.Center, false, true);
                b.costText.fontStyle = FontStyles.Bold;
                b.costText.SetText("{0}", Mathf.Round(s.manaCost));
                UIFactory.Stretch(b.costText.rectTransform, 0f, 0f, 0f, 0f);
            }

            var pill = UIFactory.Image(bg.transform, "HotkeyPlate", UITheme.Pill(),
                new Color(0.06f, 0.045f, 0.08f, 0.95f));
            pill.type = Image.Type.Sliced;
            b.hotkeyPill = pill;

            float pillW = main ? 76f : evade ? 74f : 32f;
            UIFactory.Place(pill.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 2f), new Vector2(pillW, 22f));
            var pillBorder = UIFactory.Image(pill.transform, "Border", UITheme.ThinFrame(),
                new Color(0.85f, 0.72f, 0.45f, 0.75f));
            pillBorder.type = Image.Type.Sliced;
            pillBorder.fillCenter = false;
            UIFactory.Stretch(pillBorder.rectTransform, 0f, 0f, 0f, 0f);

            b.hotkeyText = UIFactory.Text(pill.transform, "Key", "", 13f, UITheme.GoldBright,
                TextAlignmentOptions.Center, false, true);
            b.hotkeyText.fontStyle = FontStyles.Bold;
            UIFactory.Stretch(b.hotkeyText.rectTransform, 0f, 0f, 0f, 0f);
            if (Application.isMobilePlatform) pill.gameObject.SetActive(false);

            if (main)
            {
                UIFactory.AddHoldHandlers(bg.gameObject, OnMainDown, OnMainUp);

                // The Main button switches to an interact face when an NPC/vendor/
                // fountain/chest is in range and no enemy is close.
                mainInteractIcon = UIFactory.Image(bg.transform, "InteractIcon", UIIcons.Get("talk"), UITheme.GoldBright);
                UIFactory.Stretch(mainInteractIcon.rectTransform,
                    size * 0.25f, size * 0.20f, size * 0.25f, size * 0.30f);
                mainInteractIcon.gameObject.SetActive(false);
                // The interact verb shares Main's state text, so it and the cast-fail text write
                // to the same label.
                mainLabel = b.stateText;

                // A chip above the button names the action in interact mode; hidden
                // whenever a panel is open.
                mainChip = UIFactory.Plate(bg.transform, "InteractChip", new Color(0.05f, 0.04f, 0.05f, 0.9f));
                mainChip.raycastTarget = false;
                UIFactory.Place(mainChip.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0f),
                    new Vector2(0f, 10f), new Vector2(200f, 38f));
                var edge = UIFactory.Image(mainChip.transform, "Edge", UITheme.ThinFrame(),
                    new Color(0.6f, 1f, 0.6f, 0.7f));
                edge.type = Image.Type.Sliced;
                edge.fillCenter = false;
                UIFactory.Stretch(edge.rectTransform, 0f, 0f, 0f, 0f);
                mainChipText = UIFactory.Text(mainChip.transform, "Text", "", 20f,
                    new Color(0.92f, 1f, 0.9f), TextAlignmentOptions.Center, false, true);
                mainChipText.fontStyle = FontStyles.Bold;
                UIFactory.SingleLine(mainChipText, true);
                UIFactory.Stretch(mainChipText.rectTransform, 14f, 0f, 14f, 0f);
                mainChip.gameObject.SetActive(false);
            }
            else if (evade)
            {
                UIFactory.AddPointerHandlers(bg.gameObject, d =>
                {
                    UITouchRegistry.Press(d);
                    TryDodge();
                }, d => UITouchRegistry.Release(d), false);
            }
            else
            {
                UIFactory.AddPointerHandlers(bg.gameObject, d =>
                {
                    UITouchRegistry.Press(d);
                    TryCast(s);
                }, d => UITouchRegistry.Release(d), false);
            }
            return b;
        }

        /// <summary>
        /// Destroys and rebuilds every cluster button and resets the interact chip and mode that
        /// lived on the old Main. Without a class tree, the first basic attack in the database
        /// becomes Main and the other skills fill the bar in order; for example, [basic, s1, s2]
        /// hides slots 3 and 4 and gives the signature "s1|s2|-|-|". Main can end up with a null
        /// skill, which TryCast ignores.
        /// </summary>
        void BuildSkillBar()
        {
            if (clusterRoot == null) return;
            foreach (var b in skillButtons)
                if (b != null && b.root != null) Destroy(b.root);
            skillButtons.Clear();
            mainButton = null;
            dodgeButton = null;
            // Interact chip/state belong to the destroyed Main button: forget them before
            // the rebuilt button starts a fresh state machine.
            mainChip = null; mainChipText = null; interactMode = false; nextInteractCheck = 0f;
            ReleaseAttack();

            var db = GameDatabase.Instance;
            var tree = player != null ? player.GetComponent<SkillTree>() : null;
            SkillDefinition basic = null;
            var bar = new List<SkillDefinition>();
            if (tree != null && tree.classDef != null)
            {
                basic = tree.BasicSkill;
                for (int i = 0; i < 4; i++)
                    bar.Add(tree.BarSkill(i));
            }
            else
            {
                // Without a loaded profile use the database order, keeping the basic
                // attack separate from the bar skills.
                foreach (var s in (db != null ? db.playerSkills : new List<SkillDefinition>()))
                {
                    if (s == null) continue;
                    if (s.isBasicAttack && basic == null) basic = s;
                    else bar.Add(s);
                }
            }

            mainButton = MakeSkillButton(basic, MainPos, MainSize, main: true, evade: false);
            if (mainButton.hotkeyText != null) mainButton.hotkeyText.text = "SOL TIK";
            skillButtons.Add(mainButton);

            barSignature = "";
            for (int i = 0; i < 4; i++)
            {
                var s = i < bar.Count ? bar[i] : null;
                var b = MakeSkillButton(s, ArcPos(ArcAngles[i], ArcRadius), SkillSize, false, false);
                if (b.hotkeyText != null) b.hotkeyText.text = (i + 1).ToString();
                if (s == null) b.root.SetActive(false);
                skillButtons.Add(b);
                barSignature += (s != null ? s.id : "-") + "|";
            }

            // The evade button's icon and colour are set again here after MakeSkillButton has
            // given them their evade defaults.
            dodgeSkill = skills != null ? skills.EvadeSkill : null;
            dodgeButton = MakeSkillButton(dodgeSkill, EvadePos, EvadeSize, false, true);
            if (dodgeButton.hotkeyText != null) dodgeButton.hotkeyText.text = "BOŞLUK";
            dodgeButton.icon.sprite = UIIcons.Get("runner");
            dodgeButton.icon.color = new Color(1f, 0.92f, 0.75f);
            BuildEvadeCharges(dodgeButton);
            // The evade ability's name as a caption on the button.
            evadeCaption = UIFactory.Text(dodgeButton.bg.transform, "EvadeName",
                skills != null ? UIText.Upper(skills.EvadeDisplayName) : "",
                16f, new Color(0.74f, 0.93f, 1f, 0.95f), TextAlignmentOptions.Center, false, true);
            evadeCaption.fontStyle = FontStyles.Bold;
            evadeCaption.characterSpacing = 2f;
            UIFactory.SingleLine(evadeCaption, false);
            UIFactory.Place(evadeCaption.rectTransform, new Vector2(0.5f, 1f),
                new Vector2(0.5f, 0f), new Vector2(0f, 6f), new Vector2(150f, 22f));
            // Puts the caption at the fail label's sibling index, which moves the label one place
            // later so it draws over the caption.
            if (dodgeButton.failRt != null)
                evadeCaption.transform.SetSiblingIndex(dodgeButton.failRt.GetSiblingIndex());
            skillButtons.Add(dodgeButton);
            foreach (var b in skillButtons) RefreshSkillButtonLock(b);
            RefreshBadges();
            // Rebuild happens on tree/equip/zone events; if an interact prompt is up,
            // the chip must come back with it.
            if (interactTarget != null)
                SetMainChip(ChipText(interactTarget, UIText.Sanitize(interactTarget.Prompt)));
            RefreshInteractVisibility();
        }

        /// <summary>Builds the charge pips + refill ring of an Evade button.</summary>
        void BuildEvadeCharges(SkillButton b)
        {
            // Charges are clamped to 0–5 and centred 20 units apart; three pips sit at x -20, 0
            // and 20. lastEvadeCharges is reset so UpdateEvade paints them on its first call.
            int max = skills != null ? Mathf.Clamp(skills.EvadeMaxCharges, 0, 5) : 0;
            evadePips = new Image[max];
            lastEvadeCharges = -1;
            evadeRecharge = UIFactory.Image(b.bg.transform, "Recharge",
                ProceduralTextures.RingSprite(0.9f, 0.99f), new Color(0.55f, 0.9f, 1f, 0.9f));
            UIFactory.Stretch(evadeRecharge.rectTransform, -6f, -6f, -6f, -6f);
            evadeRecharge.type = Image.Type.Filled;
            evadeRecharge.fillMethod = Image.FillMethod.Radial360;
            evadeRecharge.fillOrigin = (int)Image.Origin360.Top;
            evadeRecharge.fillClockwise = true;
            evadeRecharge.fillAmount = 0f;
            float gap = 20f;
            float w = (max - 1) * gap;
            for (int i = 0; i < max; i++)
            {
                var pip = UIFactory.Image(b.bg.transform, "Charge" + i, UITheme.Diamond(),
                    new Color(0.55f, 0.9f, 1f));
                UIFactory.Place(pip.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f),
                    new Vector2(-w * 0.5f + i * gap, -6f), new Vector2(18f, 18f));
                evadePips[i] = pip;
            }
        }

        /// <summary>Signature of the current class's live bar; the last built one when no tree is bound.</summary>
        string CurrentBarSignature()
        {
            var tree = player != null ? player.GetComponent<SkillTree>() : null;
            // Without a class tree the built signature is returned, so callers comparing it see no
            // change and skip the rebuild.
            if (tree == null || tree.classDef == null) return barSignature;
            string sig = "";
            for (int i = 0; i < 4; i++)
            {
                var s = tree.BarSkill(i);
                sig += (s != null ? s.id : "-") + "|";
            }
            return sig;
        }

        /// <summary>
        /// Evade is always shown. A button with no skill, or a skill the tree reports as locked, is
        /// hidden. An unlocked button resets its icon, veil and cache values so UpdateSkills
        /// re-applies the mana and cooldown state on its next pass.
        /// </summary>
        void RefreshSkillButtonLock(SkillButton b)
        {
            if (b == null || b.root == null) return;
            if (b.evade)
            {
                b.root.SetActive(true);
                b.lockIcon.gameObject.SetActive(false);
                return;
            }
            if (b.skill == null)
            {
                b.root.SetActive(false);
                return;
            }
            var tree = player != null ? player.GetComponent<SkillTree>() : null;
            if (tree != null && !tree.IsUnlocked(b.skill))
            {
                b.root.SetActive(false);
                return;
            }
            // Unlocked: never the lock face; mana state is re-evaluated next frame.
            b.root.SetActive(true);
            b.lockIcon.gameObject.SetActive(false);
            b.icon.color = Color.white;
            b.lastNoMana = false;
            b.manaVeil.gameObject.SetActive(false);
            b.lastCdKey = int.MinValue;
        }

        /// <summary>
        /// The potion button sits 500 units left of the right edge at y 76, with a 140-unit hit
        /// area. A pointer press calls UsePotion directly, without registering in UITouchRegistry.
        /// The count badge and the Q plate sit on its corners, and the plate is hidden on mobile.
        /// </summary>
        void BuildPotion()
        {
            var bg = UIFactory.Image(clusterRoot, "PotionButton", ProceduralTextures.CircleSprite(),
                new Color(0.10f, 0.06f, 0.08f, 0.95f));
            bg.raycastTarget = true;
            potionRt = bg.rectTransform;
            UIFactory.Place(potionRt, new Vector2(1f, 0f), new Vector2(0.5f, 0.5f),
                new Vector2(-500f, 76f), new Vector2(EvadeSize, EvadeSize));
            UIFactory.HitArea(bg.transform, 140f);

            potionGlow = UIFactory.Image(bg.transform, "Glow", ProceduralTextures.GlowSprite(),
                new Color(1f, 0.3f, 0.3f, 0f));
            UIFactory.Stretch(potionGlow.rectTransform, -30f, -30f, -30f, -30f);
            potionGlow.transform.SetSiblingIndex(1);

            var ring = UIFactory.Image(bg.transform, "Ring", ProceduralTextures.RingSprite(0.86f, 0.99f),
                new Color(0.95f, 0.45f, 0.4f));
            UIFactory.Stretch(ring.rectTransform, 0f, 0f, 0f, 0f);
            var icon = UIFactory.Image(bg.transform, "Icon", UIIcons.Get("potion"), new Color(1f, 0.32f, 0.35f));
            icon.preserveAspect = true;
            UIFactory.Stretch(icon.rectTransform, 22f, 20f, 22f, 24f);

            potionCd = UIFactory.Image(bg.transform, "Cd", ProceduralTextures.CircleSprite(),
                new Color(0f, 0f, 0f, 0.7f));
            UIFactory.Stretch(potionCd.rectTransform, 3f, 3f, 3f, 3f);
            potionCd.type = Image.Type.Filled;
            potionCd.fillMethod = Image.FillMethod.Radial360;
            potionCd.fillOrigin = (int)Image.Origin360.Top;
            potionCd.fillClockwise = false;
            potionCd.fillAmount = 0f;

            var bagPill = UIFactory.Image(bg.transform, "CountBg", ProceduralTextures.CircleSprite(),
                new Color(0.12f, 0.08f, 0.10f, 1f));
            UIFactory.Place(bagPill.rectTransform, new Vector2(1f, 0f), new Vector2(0.5f, 0.5f),
                new Vector2(-12f, 14f), new Vector2(38f, 38f));
            var pillRing = UIFactory.Image(bagPill.transform, "Ring", ProceduralTextures.RingSprite(0.8f, 0.98f),
                UITheme.Gold);
            UIFactory.Stretch(pillRing.rectTransform, 0f, 0f, 0f, 0f);
            potionCount = UIFactory.Text(bagPill.transform, "Count", "0", 20f, Color.white,
                TextAlignmentOptions.Center, false, true);
            potionCount.fontStyle = FontStyles.Bold;
            UIFactory.Stretch(potionCount.rectTransform, 0f, 0f, 0f, 0f);

            // Q badge, tucked under the flask.
            var qPill = UIFactory.Image(bg.transform, "HotkeyPlate", UITheme.Pill(),
                new Color(0.06f, 0.045f, 0.08f, 0.95f));
            qPill.type = Image.Type.Sliced;
            UIFactory.Place(qPill.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 2f), new Vector2(32f, 22f));
            var qBorder = UIFactory.Image(qPill.transform, "Border", UITheme.ThinFrame(),
                new Color(0.85f, 0.72f, 0.45f, 0.75f));
            qBorder.type = Image.Type.Sliced;
            qBorder.fillCenter = false;
            UIFactory.Stretch(qBorder.rectTransform, 0f, 0f, 0f, 0f);
            var qKey = UIFactory.Text(qPill.transform, "Key", "Q", 13f, UITheme.GoldBright,
                TextAlignmentOptions.Center, false, true);
            qKey.fontStyle = FontStyles.Bold;
            UIFactory.Stretch(qKey.rectTransform, 0f, 0f, 0f, 0f);
            if (Application.isMobilePlatform) qPill.gameObject.SetActive(false);

            UIFactory.AddPointerHandlers(bg.gameObject, d => UsePotion(), null);
        }

        /// <summary>
        /// The interact button sits 196 units above the bottom centre, 420 by 70; the label is
        /// inset 60 units on the left to leave room for the icon.
        /// </summary>
        void BuildInteract()
        {
            // The label and icon swap live with the target's prompt.
            interactButton = UIFactory.Button(controlsRoot, "Interact", "Konuş",
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 196f), new Vector2(420f, 70f),
                () => DoInteract(),
                new Color(0.13f, 0.10f, 0.12f, 0.94f), 24f, UITheme.GoldBright);
            interactText = interactButton.GetComponentInChildren<TextMeshProUGUI>();
            UIFactory.Stretch(interactText.rectTransform, 60f, 2f, 16f, 2f);
            interactIcon = UIFactory.Image(interactButton.transform, "Icon", UIIcons.Get("talk"),
                UITheme.GoldBright);
            UIFactory.Place(interactIcon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(16f, 0f), new Vector2(38f, 38f));
            interactButton.gameObject.SetActive(false);
        }

        /// <summary>Interacts with the current target (F, the interact button or the Main button).</summary>
        public void DoInteract()
        {
            // Ignored with no target or while any UI is open.
            if (interactTarget == null || AnyPanelOpen || DialogueOpen) return;
            var target = interactTarget;
            // Using a portal counts as an onboarding step.
            if (target is ZonePortal && onboarding != null) onboarding.Signal(HudOnboarding.Step.Portal);
            target.Interact();
        }

        // ------------------------------------------------------------- dialogue

        void BuildDialogue()
        {
            var panel = UIFactory.Panel(panelRoot, "Dialogue", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 30f), new Vector2(1180f, 300f), null, 16);
            UIFactory.Frame(panel.transform, "Frame", UIFactory.GoldDark, 3f);
            dialoguePanel = panel.gameObject;
            dialogueRt = panel.rectTransform;

            var portrait = UIFactory.Image(panel.transform, "Portrait", UITheme.NodeFace(), Color.white);
            UIFactory.Place(portrait.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(26f, -22f), new Vector2(84f, 84f));
            var portraitRing = UIFactory.Image(portrait.transform, "Ring", UITheme.NodeRing(), UITheme.Gold);
            UIFactory.Stretch(portraitRing.rectTransform, -4f, -4f, -4f, -4f);
            var portraitIcon = UIFactory.Image(portrait.transform, "Icon", UIIcons.Get("talk"), UITheme.GoldBright);
            UIFactory.Stretch(portraitIcon.rectTransform, 18f, 18f, 18f, 18f);

            dialogueName = UIFactory.Text(panel.transform, "Name", "", 32f, UIFactory.Gold,
                TextAlignmentOptions.Left, true, true);
            dialogueName.textWrappingMode = TextWrappingModes.NoWrap;
            UIFactory.Place(dialogueName.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(128f, -24f), new Vector2(1000f, 42f));
            dialogueText = UIFactory.Text(panel.transform, "Text", "", 25f, UIFactory.TextColor,
                TextAlignmentOptions.TopLeft, false, false);
            dialogueText.textWrappingMode = TextWrappingModes.Normal;
            // Quest copy is varied; autosize keeps it inside the box at any length.
            dialogueText.enableAutoSizing = true;
            dialogueText.fontSizeMin = 17f;
            dialogueText.fontSizeMax = 25f;
            UIFactory.Place(dialogueText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(128f, -72f), new Vector2(1020f, 88f));
            dialogueAccept = UIFactory.StyledButton(panel.transform, "Accept", "Görevi Kabul Et",
                new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-26f, 20f), new Vector2(330f, 84f), OnDialogueAccept, UIFactory.ButtonStyle.Success, 25f);
            dialogueTurnIn = UIFactory.StyledButton(panel.transform, "TurnIn", "Ödülü Al",
                new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-26f, 20f), new Vector2(330f, 84f), OnDialogueTurnIn, UIFactory.ButtonStyle.Primary, 25f);
            dialogueClose = UIFactory.StyledButton(panel.transform, "Close", "Kapat",
                new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(26f, 20f), new Vector2(220f, 84f), CloseDialogue, UIFactory.ButtonStyle.Ghost, 25f);

            // The reward line gets its own row just above the buttons.
            dialogueReward = UIFactory.Text(panel.transform, "Reward", "",
                23f, UITheme.Ink, TextAlignmentOptions.Left, false, true);
            dialogueReward.enableAutoSizing = true;
            dialogueReward.fontSizeMin = 18f;
            dialogueReward.fontSizeMax = 23f;
            UIFactory.SingleLine(dialogueReward, true);
            UIFactory.Place(dialogueReward.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(128f, 112f), new Vector2(1020f, 34f));

            dialoguePanel.SetActive(false);
        }

        /// <summary>
        /// The shop, stash, upgrade and fast-travel openers close the dialogue first, because
        /// AnyPanelOpen counts it; if another panel is still open afterwards, nothing opens.
        /// </summary>
        public void OpenUpgrade(BlacksmithInteractable s)
        {
            if (upgradePanel == null) return;
            CloseDialogueFor();
            if (!AnyPanelOpen) upgradePanel.Open(s);
        }

        /// <summary>
        /// Like ToggleMap: opens only when nothing else is open, and can always close.
        /// </summary>
        public void ToggleQuestLog()
        {
            if (questLog == null) return;
            if (!questLog.IsOpen && AnyPanelOpen) return;
            questLog.Toggle();
        }
        public void ToggleBestiary()
        {
            if (bestiary == null) return;
            if (!bestiary.IsOpen && AnyPanelOpen) return;
            bestiary.Toggle();
        }

        public void OpenStash(StashInteractable s)
        {
            if (stashPanel == null) return;
            CloseDialogueFor();
            if (!AnyPanelOpen) stashPanel.Open(s);
        }

        public void OpenShop(VendorInteractable v)
        {
            if (shopPanel == null) return;
            CloseDialogueFor();
            if (!AnyPanelOpen) shopPanel.Open(v);
        }

        /// <summary>
        /// The waypoint may be null and is passed to the panel as given.
        /// </summary>
        public void OpenFastTravel(TownWaypoint waypoint = null)
        {
            if (fastTravelPanel == null) return;
            CloseDialogueFor();
            if (!AnyPanelOpen) fastTravelPanel.Open(waypoint);
        }
        public void CloseFastTravel()
        {
            if (fastTravelPanel != null) fastTravelPanel.Close();
        }

        /// <summary>Close any open NPC dialogue box so it cannot overlap a vendor / stash panel.</summary>
        void CloseDialogueFor()
        {
            if (!DialogueOpen) return;
            dialogueAcceptAction = null;
            dialogueTurnInAction = null;
            dialoguePanel.SetActive(false);
            OnPanelStateChanged();
        }
    }
}
