/*
 * Builds a character's visible look and keeps its animation details in step with it each frame.
 * Equipment changes go through Apply. In hero mode it switches on named body parts that already
 * exist and colours them with property blocks. Otherwise it spawns skinned parts and attachments
 * on hand, forearm or back sockets, and records any attachment that needs posing every frame as an
 * Upright entry. Update feeds weapon style, speed scaling, death and a random value to the
 * Animator and lets the legs join upper-body actions. LateUpdate then plants the pole, shapes the
 * arms, sways the cape and places props on top of the animated pose. OnAnimatorMove and
 * OnAnimatorIK handle action root motion, the left-hand grip and foot placement, and each public
 * entry point calls EnsureReady first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Modular equipment visuals. The character is built from separate SkinnedMeshRenderers sharing
    /// one skeleton, each swapped independently by EquipSlot. Weapons and shields attach to sockets
    /// on the hand (or forearm) bones.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public class CharacterVisuals : MonoBehaviour
    {
        /// <summary>
        /// Fallback look for one slot, used by Apply only when nothing else was spawned for that
        /// slot.
        /// </summary>
        [System.Serializable]
        public class DefaultPart
        {
            public EquipSlot slot;
            public GameObject prefab;
            /// <summary>
            /// When non-empty, replaces the prefab's materials. SpawnPart repeats the last entry if
            /// this list is shorter than a renderer's material list.
            /// </summary>
            public Material[] materials;
        }

        /// <summary>
        /// Every spawned skinned part is rebound to bones under this root. EnsureReady falls back
        /// to this object when it is unset and indexes every descendant by name.
        /// </summary>
        public Transform skeletonRoot;
        public List<DefaultPart> defaultParts = new List<DefaultPart>();
        /// <summary>
        /// When left empty, EnsureReady fills the hand bones from a bone named hand_r/Hand_R (or
        /// hand_l/Hand_L).
        /// </summary>
        public Transform rightHandBone;
        public Transform leftHandBone;
        /// <summary>
        /// Local pose of the right weapon socket under the hand bone. MakeSocket applies it again
        /// to an existing socket, so edits take effect on the next setup.
        /// </summary>
        public Vector3 rightSocketPos;
        public Vector3 rightSocketEuler;
        public Vector3 leftSocketPos;
        public Vector3 leftSocketEuler;

        /// <summary>
        /// Picks the gendered part names through HeroOutfits.ForGender and suppresses beards. Also
        /// selects the female armour prefab when the item has one.
        /// </summary>
        public bool isFemale;
        /// <summary>
        /// Indexed by the profile's hair value with wrap-around, so any integer picks a style. A
        /// null entry leaves the character without hair.
        /// </summary>
        public List<GameObject> hairStyles = new List<GameObject>();
        public GameObject beardPrefab;

        /// <summary>
        /// Hair object spawned on the non-hero path. It is hidden while a head item is worn.
        /// </summary>
        public GameObject hair;

        /// <summary>
        /// When true and a real shield mount exists, shields go on the forearm mount instead of the
        /// left hand socket.
        /// </summary>
        public bool shieldOnForearm = true;
        [Header("Shield on the left forearm (calibrated at build time)")]
        public Transform shieldBone;
        public Vector3 shieldMountPos;
        public Vector3 shieldMountEuler;

        /// <summary>
        /// Update divides the Speed parameter by the entry for the current style to get LocoScale.
        /// The index comes from WeaponStyleIndex, so a one-handed weapon with an empty off hand
        /// reads entry 6.
        /// </summary>
        [Header("Locomotion: top blend-tree speed (m/s) per style (0 unarmed,1 sword+shield,2 2H,3 spear,4 staff,5 bow,6 1H)")]
        public float[] locoTopSpeed = { 5.6f, 5.6f, 5.6f, 5.6f, 5.6f, 4.2f, 5.6f };

        [Header("Bow grip (calibrated at build time on the full-draw pose, left-socket space)")]
        public bool bowCalibrated;
        public Vector3 bowLimbAxis = Vector3.forward;
        public Vector3 bowStringDir = Vector3.left;
        public float bowDrawPeak = 0.85f;
        /// <summary>
        /// PlaceBow tilts the bow back about its grip point whenever its limbs lean more than this
        /// many degrees off vertical.
        /// </summary>
        public float bowMaxCant = 15f;

        [Header("Cape sway: the cape chain partly follows the hips instead of swinging rigidly with the chest")]
        public Transform capeHips;
        public Transform[] capeBones;
        /// <summary>
        /// Per-bone share of the hips-relative rotation mixed into the chest-following one, lowest
        /// bone last. Bones past the end of the array use 0.6.
        /// </summary>
        public float[] capeHipsFollow = { 0.35f, 0.55f, 0.7f, 0.8f };
        /// <summary>
        /// Authored local rotations. They are restored at the start of every cape pass, so the sway
        /// never builds on its own previous output.
        /// </summary>
        public Quaternion[] capeRestLocal;
        /// <summary>
        /// Per-bone rotation relative to the hips. The hips' world rotation times this gives the
        /// bone's fully hips-following target.
        /// </summary>
        public Quaternion[] capeHipsRel;
        /// <summary>
        /// Largest angle, in degrees, the hips follow may swing a bone away from its hips-relative
        /// direction.
        /// </summary>
        public float capeMaxLift = 55f;
        /// <summary>
        /// Per-bone strength of the pull toward world-down. Bones past the end use 0.4, and
        /// everything is scaled by how upright the spine stands.
        /// </summary>
        public float[] capeGravity = { 0.26f, 0.5f, 0.68f, 0.78f };
        /// <summary>
        /// A bone's angle from world-down at which the drape starts. Its strength grows linearly up
        /// to 70 degrees.
        /// </summary>
        public float capeDrapeFrom = 24f;

        [Header("Held pole (town guard's halberd): butt planted on the ground, the pole runs through the fist (set by the builder)")]
        public Transform poleProp;
        /// <summary>
        /// Butt point in the pole's own space, and the point in this object's space where it should
        /// rest. PlacePole moves the first onto the second.
        /// </summary>
        public Vector3 poleButtLocal;
        public Vector3 poleButtModel;
        /// <summary>
        /// Mirrors the finger direction used to roll the pole about its own axis.
        /// </summary>
        public bool poleLeftHand;
        /// <summary>
        /// The pole's long axis and a perpendicular side axis in its local frame. PlacePole skips a
        /// frame if the long axis has zero length or the two axes are parallel.
        /// </summary>
        public Vector3 poleAxisLocal = Vector3.forward;
        public Vector3 poleSideLocal = Vector3.up;
        /// <summary>
        /// Hand-held pose of the pole, captured the first time PlacePole runs and restored while
        /// walking.
        /// </summary>
        Quaternion poleRestLocalRot = Quaternion.identity;
        Vector3 poleRestLocalPos;
        bool poleRestSaved;
        /// <summary>
        /// 1 means fully planted and 0 means riding the hand. In play mode it eases at 5 per
        /// second, so a full change takes 0.2 s.
        /// </summary>
        float polePlantWeight = 1f;

        /// <summary>
        /// MakeSocket returns this transform when a bone is missing. Code compares a socket against
        /// transform to tell a real socket from that fallback.
        /// </summary>
        Transform rightSocket, leftSocket, shieldMount;
        /// <summary>
        /// Bone name to transform. When names repeat, the first one found in the hierarchy wins.
        /// </summary>
        Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        /// <summary>
        /// Object this component spawned for each slot: a Part_ holder under this transform or an
        /// Attach_ instance under a socket. Clear destroys it.
        /// </summary>
        Dictionary<EquipSlot, GameObject> spawned = new Dictionary<EquipSlot, GameObject>();
        /// <summary>
        /// Skin clones keyed by the original material's name. ApplySkinTint recolours them in
        /// place, which updates every renderer already using them.
        /// </summary>
        Dictionary<string, Material> tintedSkin = new Dictionary<string, Material>();
        /// <summary>
        /// Attachments posed again every LateUpdate. PlaceProps drops entries whose transform or
        /// socket has been destroyed.
        /// </summary>
        readonly List<Upright> uprights = new List<Upright>();
        /// <summary>
        /// Back-mounted copies, kept apart from the hand attachment so Clear removes both for a
        /// slot.
        /// </summary>
        readonly Dictionary<EquipSlot, GameObject> backSpawned = new Dictionary<EquipSlot, GameObject>();
        GameObject beardObj;
        /// <summary>
        /// Set before the setup body runs, which makes EnsureReady one-shot. Bones added to the
        /// skeleton later are not indexed.
        /// </summary>
        bool ready;
        Color skinTint = Color.white;
        Color hairTint = new Color(0.32f, 0.18f, 0.1f);

        // Synty modular hero rig (see HeroOutfits): body + outfit parts already exist as Chr_* children;
        // appearance swaps enable the chosen parts and tint their per-material color slots.
        // Game NPCs are assigned a preset outfit by prefab name (ApplyDefaults).
        [Header("Synty modular hero")]
        public bool heroMode;
        /// <summary>
        /// Null or empty means ApplyDefaults falls back to the preset found by prefab name and
        /// stores it here.
        /// </summary>
        public string[] heroOutfit;          // per-instance outfit; overrides the prefab-name preset
        /// <summary>
        /// Used only while hasOutfitPalette is true. It then brings outfitSkin and outfitHair along
        /// with it.
        /// </summary>
        public HeroOutfits.Palette outfitPalette;
        public Color outfitHair = new Color(0.32f, 0.18f, 0.1f);
        public Color outfitSkin = new Color(1f, 0.8f, 0.68f);
        public bool hasOutfitPalette;
        /// <summary>
        /// Every Chr_ descendant by name, active or not. Appearance changes only toggle these
        /// objects and never spawn new ones.
        /// </summary>
        Dictionary<string, GameObject> heroParts = new Dictionary<string, GameObject>();
        /// <summary>
        /// Part names each slot switched on, so clearing a slot switches off exactly those parts.
        /// </summary>
        Dictionary<EquipSlot, List<string>> heroActive = new Dictionary<EquipSlot, List<string>>();
        /// <summary>
        /// One active part per category. Activating a part in a taken category evicts the current
        /// holder.
        /// </summary>
        Dictionary<string, string> activeByRegion = new Dictionary<string, string>();  // part category -> active part
        /// <summary>
        /// Reverse of heroActive. When a part is evicted, it is removed from its owning slot's list
        /// so clearing that slot later leaves the new holder alone.
        /// </summary>
        Dictionary<string, EquipSlot> ownerOfPart = new Dictionary<string, EquipSlot>();
        /// <summary>
        /// Per-slot palette. PaletteOf falls back to the chest's entry, then to heroPalette.
        /// </summary>
        Dictionary<EquipSlot, HeroOutfits.Palette> slotPalette = new Dictionary<EquipSlot, HeroOutfits.Palette>();
        /// <summary>
        /// Names of the chosen shared head parts. HeroSet translates them for the body's gender
        /// before toggling them. The eyebrow starts with a default so HeroRefreshHead always has
        /// one to show.
        /// </summary>
        string heroHair, heroBeard, heroFace, heroFaceNoElements, heroEyebrow = "Chr_Eyebrow_Male_01";
        /// <summary>
        /// What HeroRefreshHead last showed for headgear, exposed through ShownHeadgear.
        /// </summary>
        string shownHelmet, shownHatHair;
        HeroOutfits.Palette heroPalette = HeroOutfits.DefaultPalette;
        Color heroSkin = new Color(1f, 0.8f, 0.68f);
        /// <summary>
        /// Reused list for passing single parts to HeroActivate without allocating. Callers clear
        /// and refill it each time.
        /// </summary>
        readonly List<string> scratch = new List<string>();

        /// <summary>
        /// Blade trail made by SpawnAttachment for a main-hand weapon other than a bow.
        /// Clear(MainHand) destroys it.
        /// </summary>
        TrailRenderer weaponTrail;
        /// <summary>
        /// Running trail coroutine, kept so a new swing stops the one still playing.
        /// </summary>
        Coroutine swing;

        static MaterialPropertyBlock mpbCache;
        /// <summary>
        /// One property block shared by every instance. Each use reads the renderer's current block
        /// first, so overrides set elsewhere survive.
        /// </summary>
        static MaterialPropertyBlock Mpb => mpbCache ?? (mpbCache = new MaterialPropertyBlock());
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int HeroSkinId = Shader.PropertyToID("_Color_Skin");
        static readonly int HeroHairId = Shader.PropertyToID("_Color_Hair");
        static readonly int HeroStubbleId = Shader.PropertyToID("_Color_Stubble");
        static readonly int HeroScarId = Shader.PropertyToID("_Color_Scar");
        static readonly int HeroPrimaryId = Shader.PropertyToID("_Color_Primary");
        static readonly int HeroSecondaryId = Shader.PropertyToID("_Color_Secondary");
        static readonly int HeroLeatherPId = Shader.PropertyToID("_Color_Leather_Primary");
        static readonly int HeroLeatherSId = Shader.PropertyToID("_Color_Leather_Secondary");
        static readonly int HeroMetalPId = Shader.PropertyToID("_Color_Metal_Primary");
        static readonly int HeroMetalSId = Shader.PropertyToID("_Color_Metal_Secondary");
        static readonly int HeroMetalDId = Shader.PropertyToID("_Color_Metal_Dark");
        static readonly int HeroEyesId = Shader.PropertyToID("_Color_Eyes");
        static readonly int HeroBodyArtId = Shader.PropertyToID("_Body_Art_Amount");
        static readonly int HeroBodyArtLegacyId = Shader.PropertyToID("_BodyArt_Amount");

        Animator anim;
        // Animator-parameter hashes + the parameter-name set are cached against the controller so Update()
        // doesn't string-hash and re-enumerate every frame.
        static readonly int SpeedHash = Animator.StringToHash("Speed");
        static readonly int WeaponStyleHash = Animator.StringToHash("WeaponStyle");
        static readonly int StyleFHash = Animator.StringToHash("StyleF");
        static readonly int LocoScaleHash = Animator.StringToHash("LocoScale");
        static readonly int DeadHash = Animator.StringToHash("Dead");
        static readonly int RandHash = Animator.StringToHash("Rand");
        static readonly int NeutralHash = Animator.StringToHash("Neutral");
        /// <summary>
        /// Layer state tags. Loco marks locomotion, Grip allows the left-hand IK in an action and
        /// NoIK frees the arm and turns off foot IK.
        /// </summary>
        public static readonly int LocoTag = Animator.StringToHash("Loco");
        public static readonly int GripTag = Animator.StringToHash("Grip");
        public static readonly int NoIkTag = Animator.StringToHash("NoIK");
        static readonly int LocomotionHash = Animator.StringToHash("Locomotion");
        // Character showcase (CharacterPreview): an idle pose that plays the weapon's "Showcase" state.
        public static readonly int ShowcaseHash = Animator.StringToHash("Showcase");
        /// <summary>
        /// Names of the optional grip layers. CacheAnimator stores their indices, which are -1 when
        /// the controller lacks them.
        /// </summary>
        public const string GripLayerRName = "GripR";
        public const string GripLayerLName = "GripL";
        static readonly int EmptyHash = Animator.StringToHash("Empty");
        static readonly int CastHash = Animator.StringToHash("Cast");
        static readonly int CastRaiseHash = Animator.StringToHash("CastRaise");
        static readonly int CastLongHash = Animator.StringToHash("CastLong");
        static readonly int SummonHash = Animator.StringToHash("Summon");
        static readonly int ShootHash = Animator.StringToHash("Shoot");
        static readonly int ShootRelHash = Animator.StringToHash("Shoot_Release");
        static readonly int ShootFastHash = Animator.StringToHash("ShootFast");
        /// <summary>
        /// Controller the parameter set was built against. Setting it to null forces CacheAnimator
        /// to rescan.
        /// </summary>
        RuntimeAnimatorController cachedCtrl;
        readonly HashSet<int> animParams = new HashSet<int>();
        Health health;
        /// <summary>
        /// Time.time at which Rand may take a new value.
        /// </summary>
        float nextRand;
        /// <summary>
        /// Set by UpdateWeaponStyle when the style actually changes in play mode. Update consumes
        /// it once with a crossfade back into locomotion.
        /// </summary>
        bool styleChangedWhilePlaying;
        /// <summary>
        /// Used only on the non-hero path, to keep newly spawned hair hidden while a head item is
        /// worn.
        /// </summary>
        bool hasHeadItem;     // a helmet/hood item is worn — the hair under it would clip

        public int WeaponStyle { get; private set; }            // 0 unarmed 1 sword+shield 2 2H 3 spear 4 staff 5 bow 6 1H
        public float StyleBlend => styleBlend;                  // blend-tree style value (1H with empty off hand = 6)

        /// <summary>
        /// Eased weights for the right and left grip layers.
        /// </summary>
        float gripWR, gripWL;
        /// <summary>
        /// Time.time until which the character counts as rooted. HoldStance only ever extends it.
        /// </summary>
        float stanceUntil;
        const float JoinMaxNormalized = 0.4f; // a new action may still join this far into an animation
        const float RootedJoinMax = 0.85f;    // rooted stances (cast/shoot) join only near their end
        /// <summary>
        /// True only for controllers with two or more layers and the Speed, StyleF and LocoScale
        /// parameters. It gates rooting, leg joining and arm shaping.
        /// </summary>
        bool joinCapable;
        /// <summary>
        /// Horizontal speed measured from this transform's own movement, apart from the Speed
        /// parameter. JoinLegs uses it to tell real walking from a stale Speed value.
        /// </summary>
        Vector3 lastPos;
        float movedSpeed;
        /// <summary>
        /// Local height at Awake. FootIk fades out as soon as the model sits more than 0.04 above
        /// it.
        /// </summary>
        float restLocalY;
        public bool IsRooted { get; private set; }

        [Header("Legs join an upper-body action once the hero stands (footwork instead of idle legs)")]
        public bool legsJoinActions = true;

        [Header("Root motion (swing footwork moves the capsule; dashes stay code-driven)")]
        public bool actionRootMotion = true;
        /// <summary>
        /// Multiplies each frame's horizontal root motion before it moves the controller.
        /// </summary>
        public float rootMotionScale = 1f;

        public bool gripIkEnabled = true;

        CharacterController rootCc;
        SkillExecutor rootSkills;
        /// <summary>
        /// Awake sets this after its own lookups, so the lazy searches in UpdateRooted and
        /// OnAnimatorMove run only if they are reached before Awake.
        /// </summary>
        bool rootCcSearched;
        /// <summary>
        /// Animator cache used by the IK and root-motion callbacks, kept separately from anim.
        /// </summary>
        Animator ikAnimator;

        void Awake()
        {
            // Builds bones, sockets and adopted parts before any other component can call Apply or
            // the socket accessors.
            EnsureReady();
            health = GetComponentInParent<Health>();
            rootCc = GetComponentInParent<CharacterController>();
            rootSkills = GetComponentInParent<SkillExecutor>();
            rootCcSearched = true;
            // Rest height for FootIk and a starting position so the first speed measurement does
            // not see a jump.
            restLocalY = transform.localPosition.y;
            lastPos = transform.position;
        }

        // A cancelled move eases the cast shaping out; a fresh cast re-engages it at once.
        void OnEnable()
        {
            // Awake runs before OnEnable on the same object, so rootSkills is already found and
            // these handlers match the ones OnDisable removes.
            if (rootSkills == null) return;
            rootSkills.OnMoveCancel += OnSkillMoveCancel;
            rootSkills.OnSkillCast += OnSkillCastStarted;
        }

        void OnDisable()
        {
            if (rootSkills == null) return;
            rootSkills.OnMoveCancel -= OnSkillMoveCancel;
            rootSkills.OnSkillCast -= OnSkillCastStarted;
        }

        // Hero NPCs dress themselves from their preset; preview figures are dressed by the preview,
        // and the player keeps its own parts and only needs the colors applied.
        void Start()
        {
            // Runs only in play mode and only for hero rigs. Other rigs are dressed from outside
            // through Apply and ApplyProfile.
            if (!Application.isPlaying || !heroMode) return;
            // Preview figures are recognised by their own name, a CharacterPreview above them or a
            // parent whose name contains Preview.
            if (name.Contains("Preview") || GetComponentInParent<CharacterPreview>() != null
                || (transform.parent != null && transform.parent.name.Contains("Preview")))
                return;
            // Anything not under a PlayerController is treated as an NPC and dressed from its
            // preset.
            if (GetComponentInParent<PlayerController>() == null)
            {
                ApplyDefaults();
                return;
            }
            // A player with its own outfit and palette takes that palette's skin and hair before
            // the existing parts are coloured.
            if (heroOutfit != null && heroOutfit.Length != 0 && hasOutfitPalette)
            {
                heroSkin = outfitSkin;
                hairTint = outfitHair;
            }
            ApplyHeroColors();
        }

        void EnsureReady()
        {
            // The flag is set first, so a nested call during setup returns at once.
            if (ready) return;
            ready = true;
            if (skeletonRoot == null) skeletonRoot = transform;
            bones.Clear();
            // Inactive bones are included. When two bones share a name, the first one found keeps
            // the entry.
            foreach (var t in skeletonRoot.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;
            // Both lower and upper case hand names are tried when no hand bone was assigned.
            if (rightHandBone == null && (bones.TryGetValue("hand_r", out var rh) || bones.TryGetValue("Hand_R", out rh)))
                rightHandBone = rh;
            if (leftHandBone == null && (bones.TryGetValue("hand_l", out var lh) || bones.TryGetValue("Hand_L", out lh)))
                leftHandBone = lh;
            if (heroMode)
            {
                // Parts are collected before sockets are made, and AdoptActiveParts takes over
                // whatever the prefab already has switched on.
                heroParts.Clear();
                foreach (var t in skeletonRoot.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith("Chr_") && !heroParts.ContainsKey(t.name)) heroParts[t.name] = t.gameObject;
                AdoptActiveParts();
            }
            // Sockets come after the bone lookup because MakeSocket parents them under the hand
            // and forearm bones.
            rightSocket = MakeSocket(rightHandBone, "WeaponSocket_R", rightSocketPos, rightSocketEuler);
            leftSocket = MakeSocket(leftHandBone, "WeaponSocket_L", leftSocketPos, leftSocketEuler);
            if (shieldBone != null) shieldMount = MakeSocket(shieldBone, "ShieldMount", shieldMountPos, shieldMountEuler);

            // Re-adopt parts and attachments that already exist (built in the editor or a previous session).
            foreach (Transform child in transform)
                if (child.name.StartsWith("Part_") && System.Enum.TryParse<EquipSlot>(child.name.Substring(5), out var s) && !spawned.ContainsKey(s))
                    spawned[s] = child.gameObject;
            // The shield mount may be null, and a fallback socket equals this transform, so
            // Attach_ children directly under the root are adopted too. Attach_ is 7 characters
            // long.
            foreach (var sock in new[] { rightSocket, leftSocket, shieldMount })
            {
                if (sock == null) continue;
                foreach (Transform child in sock)
                    if (child.name.StartsWith("Attach_") && System.Enum.TryParse<EquipSlot>(child.name.Substring(7), out var s) && !spawned.ContainsKey(s))
                        spawned[s] = child.gameObject;
            }
        }

        /// <summary>
        /// Reuses an existing child of that name and re-poses it, so repeated setup never stacks
        /// sockets. A missing bone returns this transform, so attachments still land on the root.
        /// </summary>
        Transform MakeSocket(Transform bone, string name, Vector3 pos, Vector3 euler)
        {
            if (bone == null) return transform;
            var existing = bone.Find(name);
            if (existing != null)
            {
                existing.localPosition = pos;
                existing.localRotation = Quaternion.Euler(euler);
                return existing;
            }
            var go = new GameObject(name);
            go.transform.SetParent(bone, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            return go.transform;
        }

        /// <summary>
        /// Every profile index is clamped into its table, so a skin of 99 with five tints picks the
        /// last one and a negative value picks the first.
        /// </summary>
        public void ApplyProfile(CharacterProfile p)
        {
            EnsureReady();
            if (p == null) return;
            skinTint = CharacterProfile.SkinTints[Mathf.Clamp(p.skin, 0, CharacterProfile.SkinTints.Length - 1)];
            hairTint = CharacterProfile.HairColors[Mathf.Clamp(p.hairColor, 0, CharacterProfile.HairColors.Length - 1)];
            // Hero rigs never spawn hair or beard objects. They toggle named parts and recolour
            // them instead.
            if (heroMode)
            {
                // The profile picks the part *names*; gendered parts don't all share names, so
                // beard/face/eyebrow go through the HeroOutfits translation.
                heroSkin = CharacterProfile.HeroSkinColors[Mathf.Clamp(p.skin, 0, CharacterProfile.HeroSkinColors.Length - 1)];
                // The old shared parts are switched off under their old names before being
                // replaced. Otherwise the previous hair or face would stay active next to the new
                // one.
                HeroSet(heroHair, false); HeroSet(heroBeard, false); HeroSet(heroFace, false);
                HeroSet(heroFaceNoElements, false); HeroSet(heroEyebrow, false);
                heroHair = HeroOutfits.Hair(p.hair);
                // Female bodies get no beard name, so HeroSet skips the beard from then on.
                heroBeard = isFemale ? null : HeroOutfits.Beard(p.BeardIndex);
                heroFace = HeroOutfits.Face(p.face, false, isFemale);
                heroFaceNoElements = HeroOutfits.Face(p.face, true, isFemale);
                heroEyebrow = HeroOutfits.EyebrowFor(p.face);
                // HeroRefreshHead decides which of the new parts may show under the current
                // headgear. Colouring comes after it because ApplyHeroColors skips inactive shared
                // parts.
                HeroRefreshHead();
                ApplyHeroColors();
                // The build scale goes on the skeleton root, so every part and socket scales with
                // it.
                if (skeletonRoot != null) skeletonRoot.localScale = CharacterProfile.BuildScales[Mathf.Clamp(p.build, 0, CharacterProfile.BuildScales.Length - 1)];
                return;
            }
            // Non-hero path: recolour skin materials, then spawn hair and beard, which take the
            // hair colour.
            ApplySkinTint();
            SetHair(p.hair);
            SetBeard(p.beard && !isFemale);
            if (skeletonRoot != null) skeletonRoot.localScale = CharacterProfile.BuildScales[Mathf.Clamp(p.build, 0, CharacterProfile.BuildScales.Length - 1)];
        }

        void SetHair(int index)
        {
            // The previous hair is destroyed even if the new index ends up spawning nothing.
            if (hair != null) Kill(hair);
            hair = null;
            if (hairStyles.Count == 0) return;
            // True modulo for negative indices: with three styles, -1 gives ((-1 % 3) + 3) % 3 =
            // 2, and 4 gives 1.
            index = ((index % hairStyles.Count) + hairStyles.Count) % hairStyles.Count;
            if (hairStyles[index] == null) return;
            // AttachPermanent returns null in hero mode. Tint and the SetActive below both
            // tolerate that.
            hair = AttachPermanent(hairStyles[index], null, "Hair");
            Tint(hair, hairTint);
            // A head item equipped earlier keeps newly spawned hair hidden.
            if (hair != null) hair.SetActive(!hasHeadItem);  // hidden while headgear is worn
        }

        void SetBeard(bool on)
        {
            // The beard is destroyed first, so calling this with false removes it.
            if (beardObj != null) Kill(beardObj);
            beardObj = null;
            if (!on || beardPrefab == null) return;
            beardObj = AttachPermanent(beardPrefab, null, "Beard");
            Tint(beardObj, hairTint);
        }

        /// <summary>
        /// Uses a property block, so shared materials are never changed and every renderer under
        /// the object gets the same base colour.
        /// </summary>
        static void Tint(GameObject go, Color c)
        {
            if (go == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Reads the existing block so overrides already set on this renderer are kept.
                r.GetPropertyBlock(Mpb);
                Mpb.SetColor(BaseColorId, c);
                r.SetPropertyBlock(Mpb);
            }
        }

        // Skin-bearing materials get a "_skin" clone carrying the profile tint so the shared
        // material stays untouched.
        static bool IsSkinMaterial(Material m)
            => m != null && (m.name.StartsWith("MI_Superhero") || m.name.StartsWith("MI_Regular"));

        /// <summary>
        /// Outside play mode nothing is cloned or recoloured.
        /// </summary>
        void ApplySkinTint()
        {
            if (!Application.isPlaying) return;
            // Recolours existing clones in place, which updates every renderer already using them.
            // The next line swaps any originals that remain.
            foreach (var kv in tintedSkin) kv.Value.SetColor(BaseColorId, skinTint);
            foreach (var r in GetComponentsInChildren<Renderer>(true)) ApplySkinToRenderer(r);
        }

        /// <summary>
        /// Replaces each skin material on the renderer with a tinted clone made from it and assigns
        /// the array back only if a slot changed.
        /// </summary>
        void ApplySkinToRenderer(Renderer r)
        {
            if (!Application.isPlaying) return;
            var mats = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                // Materials already ending in _skin are clones, so they are never cloned again.
                if (m == null || !IsSkinMaterial(m) || m.name.EndsWith("_skin")) continue;
                // Clones are keyed by the original's name, so two different materials with the
                // same name share one clone.
                if (!tintedSkin.TryGetValue(m.name, out var tinted))
                {
                    // A new clone starts at the current skinTint. Later tint changes reach it
                    // through ApplySkinTint.
                    tinted = new Material(m) { name = m.name + "_skin" };
                    tinted.SetColor(BaseColorId, skinTint);
                    tintedSkin[m.name] = tinted;
                }
                mats[i] = tinted;
                changed = true;
            }
            if (changed) r.sharedMaterials = mats;
        }

        void Kill(GameObject go)
        {
            if (go == null) return;
            // Play mode defers destruction to the end of the frame. In the editor the object is
            // removed immediately.
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }

        /// <summary>Game NPCs take their preset look from their prefab name:
        /// the outfit, its palette, the hair colour and a skin tone.</summary>
        public void ApplyDefaults()
        {
            // Hero rigs pick a preset by name. Other rigs just get every slot's default part
            // through Apply.
            EnsureReady();
            if (heroMode)
            {
                // The preset key comes from the parent's name, or from this object's name when
                // there is no parent. An NpcInteractable above overrides both.
                var objName = transform.parent != null ? transform.parent.name : name;
                var interact = GetComponentInParent<NpcInteractable>();
                if (interact != null) objName = interact.gameObject.name;
                // "Npc_Elder (Name)": the part before the "(" names the preset.
                int paren = objName.IndexOf('(');
                // Trimming at the first "(" drops the instance suffix. A "(" at index 0 leaves the
                // whole name as the key.
                string key = paren > 0 ? objName.Substring(0, paren).Trim() : objName;
                // Numbered guard spawns share the guard preset.
                if (key.StartsWith("Npc_Guard_") || key.StartsWith("Npc_PatrolGuard_"))
                    key = "Npc_Guard";
                // An unknown key is shortened after its last underscore. For example, Npc_Smith_2
                // becomes Npc_Smith if that preset exists.
                if (!HeroOutfits.Npc.ContainsKey(key))
                {
                    // Requiring the underscore past index 3 keeps the Npc_ prefix, so a key is
                    // never cut down to the bare prefix.
                    int us = key.LastIndexOf('_');
                    if (us > 3 && HeroOutfits.Npc.ContainsKey(key.Substring(0, us)))
                        key = key.Substring(0, us);
                }
                // An explicit per-instance outfit wins over the prefab-name preset.
                var outfit = heroOutfit;
                if (outfit == null || outfit.Length == 0)
                {
                    if (HeroOutfits.Npc.TryGetValue(key, out var preset))
                    {
                        outfit = preset;
                        // The preset is stored on the instance, so later calls and the player path
                        // find an explicit outfit.
                        heroOutfit = preset;
                    }
                }
                if (outfit != null && outfit.Length > 0)
                {
                    // An explicit palette brings its own skin and hair. Otherwise a per-key
                    // palette replaces the default when one exists.
                    var palette = hasOutfitPalette ? outfitPalette : HeroOutfits.DefaultPalette;
                    if (hasOutfitPalette)
                    {
                        // An explicitly assigned palette brings its own skin and hair colours.
                        heroSkin = outfitSkin; hairTint = outfitHair;
                    }
                    else if (HeroOutfits.NpcPalette.TryGetValue(key, out var tuned)) palette = tuned;
                    // Per-key hair and skin tables are checked after the palette choice, so they
                    // override even an explicit palette's colours.
                    if (HeroOutfits.NpcHair.TryGetValue(key, out var hair)) hairTint = hair;
                    if (HeroOutfits.NpcSkin.TryGetValue(key, out var skin)) heroSkin = skin;
                    // ApplyOutfit replaces every slot's parts, fills required regions, then
                    // refreshes the head and colours.
                    ApplyOutfit(outfit, palette);
                    return;
                }
                // Fallback: no preset — every slot gets its base parts.
                foreach (var s in Equipment.Slots) Apply(s, null);
                return;
            }
            foreach (var s in Equipment.Slots) Apply(s, null);
        }

        // Adopt the active Chr_* children of the prefab (the builder assembled the outfit), and
        // remember the shared parts (hair/beard/head/eyebrow) so appearance picks can swap them.
        void AdoptActiveParts()
        {
            // Rebuilt from scratch, so calling it again reflects the prefab's current active
            // parts.
            heroActive.Clear(); activeByRegion.Clear(); ownerOfPart.Clear();
            foreach (var kv in heroParts)
            {
                string nm = kv.Key; var go = kv.Value;
                // Inactive parts are not adopted. They stay available in heroParts for later
                // activation.
                if (go == null || !go.activeSelf) continue;
                var s = HeroOutfits.SlotOf(nm);
                if (s is not EquipSlot.None)
                {
                    string category = HeroOutfits.Category(nm);
                    // One part per category. Whichever active part of a category is enumerated
                    // first keeps it, and later duplicates are switched off.
                    if (activeByRegion.ContainsKey(category)) { go.SetActive(false); continue; }
                    if (!heroActive.TryGetValue(s, out var list)) heroActive[s] = list = new List<string>();
                    list.Add(nm);
                    activeByRegion[category] = nm;
                    ownerOfPart[nm] = s;
                }
                else if (nm.StartsWith("Chr_Hair_")) { if (heroHair != null && heroHair != nm && heroHair != "Chr_Hair_02") SetPart(heroHair, false); heroHair = nm; }
                else if (nm.StartsWith("Chr_FacialHair_")) { if (heroBeard != null && heroBeard != nm) SetPart(heroBeard, false); heroBeard = nm; }
                else if (nm.StartsWith("Chr_Head_")) { if (heroFace != null && heroFace != nm) SetPart(heroFace, false); heroFace = nm; }
                else if (nm.StartsWith("Chr_Eyebrow_") || nm.StartsWith("Chr_Female_Eyebrow_"))
                {
                    // The earlier eyebrow is switched off only if it is still active and is a
                    // different object, so a gendered name pair pointing at one object is left
                    // alone.
                    if (heroEyebrow != null && heroEyebrow != nm && heroParts.TryGetValue(heroEyebrow, out var prev) && prev.activeSelf && prev != go) SetPart(heroEyebrow, false);
                    heroEyebrow = nm;
                }
            }
            // An outfit with its own palette applies it to every slot.
            if (hasOutfitPalette)
            {
                // An outfit palette covers every slot, so PaletteOf never falls back to the chest
                // for this character.
                heroPalette = outfitPalette;
                foreach (var s in Equipment.Slots) slotPalette[s] = outfitPalette;
            }
        }

        void SetPart(string realName, bool on)
        {
            // Unknown, empty or destroyed names are ignored. SetActive is called only when the
            // state really changes.
            if (!string.IsNullOrEmpty(realName) && heroParts.TryGetValue(realName, out var o) && o != null && o.activeSelf != on) o.SetActive(on);
        }

        /// <summary>Gendered shared parts (hair/beard/face/eyebrow): translate the male name first.</summary>
        void HeroSet(string maleName, bool on)
        {
            // Null or empty names are ignored, so callers may pass an unset beard or face.
            if (string.IsNullOrEmpty(maleName)) return;
            SetPart(HeroOutfits.ForGender(maleName, isFemale), on);
        }

        // Deactivate whatever this equipment slot contributed.
        void HeroClearSlot(EquipSlot slot)
        {
            // A slot that never activated anything has no list, and clearing it is a no-op.
            if (!heroActive.TryGetValue(slot, out var list)) return;
            foreach (var nm in list)
            {
                SetPart(nm, false);
                ownerOfPart.Remove(nm);
                string category = HeroOutfits.Category(nm);
                // A category claim is released only if this part still holds it, since another
                // slot may have taken the category already.
                if (activeByRegion.TryGetValue(category, out string active) && active == nm)
                    activeByRegion.Remove(category);
            }
            // The list object is kept and emptied, so the dictionary entry can be reused.
            list.Clear();
        }

        // Activate the outfit's parts for a slot, first evicting any part already covering the
        // same body region.
        void HeroActivate(EquipSlot slot, IEnumerable<string> parts)
        {
            // The slot's list is created on first use, and new names are appended to it.
            if (!heroActive.TryGetValue(slot, out var list)) heroActive[slot] = list = new List<string>();
            foreach (var part in parts)
            {
                // Names are translated for gender here, so callers pass base names.
                string nm = HeroOutfits.ForGender(part, isFemale);
                // Names missing from the rig are skipped silently, so an outfit can list parts
                // that only exist on some bodies.
                if (nm == null || !heroParts.TryGetValue(nm, out var go) || go == null) continue;
                string category = HeroOutfits.Category(nm);
                // Another part holding the category is switched off and removed from its owner's
                // list, so clearing that slot later leaves the newcomer alone.
                if (activeByRegion.TryGetValue(category, out string current) && current != nm)
                {
                    SetPart(current, false);
                    if (ownerOfPart.TryGetValue(current, out var owner) && heroActive.TryGetValue(owner, out var ownerList))
                        ownerList.Remove(current);
                    ownerOfPart.Remove(current);
                }
                go.SetActive(true);
                activeByRegion[category] = nm;
                ownerOfPart[nm] = slot;
                // Activating the same part twice does not duplicate it in the slot's list.
                if (!list.Contains(nm)) list.Add(nm);
            }
        }

        // Any required body region the outfit left uncovered gets its base part.
        void HeroFillRequired()
        {
            // Runs after a slot or outfit change so that regions left empty get their base part
            // instead of showing a hole.
            foreach (var body in HeroOutfits.RequiredBase)
            {
                string nm = HeroOutfits.ForGender(body, isFemale);
                // Required parts the rig does not have are skipped.
                if (nm == null || !heroParts.ContainsKey(nm)) continue;
                // A category already held by any slot is left alone.
                if (activeByRegion.ContainsKey(HeroOutfits.Category(nm))) continue;
                // The untranslated name is passed because HeroActivate translates it. The owning
                // slot comes from SlotOf of the base name.
                scratch.Clear(); scratch.Add(body);
                HeroActivate(HeroOutfits.SlotOf(body), scratch);
            }
        }

        void HeroRefreshHead()
        {
            // Derives what the head slot covers from substrings in its part names. Each name
            // counts toward only the first marker it matches.
            string noElements = null; bool hasHelmetAttach = false, coversHair = false, coversBeard = false, coversHatHair = false;
            if (heroActive.TryGetValue(EquipSlot.Head, out var list))
                foreach (var nm in list)
                    if (nm.StartsWith("Chr_Head_No_Elements")) noElements = nm;
                    else if (nm.Contains("HelmetAttachment")) hasHelmetAttach = true;
                    else if (nm.Contains("HeadCoverings_No_Hair")) coversHair = true;
                    else if (nm.Contains("HeadCoverings_No_FacialHair")) coversBeard = true;
                    else if (nm.Contains("HeadCoverings_Base_Hair")) coversHatHair = true;
            // A no-elements head or a helmet attachment means a bare head: no hair, beard, face or
            // eyebrow.
            bool bareHead = noElements != null || hasHelmetAttach;
            // When no bare-head variant was chosen, one is built from the face index clamped to
            // 1..13 and written with two digits. For example, an index of 20 gives _13.
            if (heroFaceNoElements == null && hasHelmetAttach && noElements == null)
                heroFaceNoElements = "Chr_Head_No_Elements_Male_" + Mathf.Clamp(HeroOutfits.ParseIndex(heroFace), 1, 13).ToString("00");
            // A helmet attachment sits on the bare (no elements) head.
            HeroSet(heroFaceNoElements, noElements == null && hasHelmetAttach);
            if (noElements != null) SetPart(noElements, true);
            // Headgear that keeps the base hair shows the short Chr_Hair_02 fringe under it.
            bool showHatHair = coversHatHair && !bareHead && !coversHair;
            string hatHair = HeroOutfits.ForGender("Chr_Hair_02", isFemale);
            // When the chosen hair is itself the fringe, the separate fringe toggle is skipped.
            // Otherwise the two calls would fight over one object.
            bool onHatFringe = HeroOutfits.ForGender(heroHair, isFemale) == hatHair;
            if (!onHatFringe) SetPart(hatHair, showHatHair);
            shownHatHair = showHatHair ? hatHair : null;
            // Hair shows when nothing covers or bares the head, or when it is the fringe and the
            // fringe should show.
            HeroSet(heroHair, !(bareHead || coversHair || coversHatHair) || (onHatFringe && showHatHair));
            HeroSet(heroBeard, !(bareHead || coversBeard) && !isFemale); // female hero bodies carry no beard piece
            HeroSet(heroFace, !bareHead);
            HeroSet(heroEyebrow, !bareHead);
            // Records the bare head actually shown, or null, for ShownHeadgear.
            shownHelmet = noElements ?? (hasHelmetAttach ? HeroOutfits.ForGender(heroFaceNoElements, isFemale) : null);
        }

        // An equipment slot can carry its own palette; unset slots ride the chest's, then the outfit's.
        HeroOutfits.Palette PaletteOf(EquipSlot slot) =>
            slotPalette.TryGetValue(slot, out var pal) ? pal
            : slot != EquipSlot.Chest && slotPalette.TryGetValue(EquipSlot.Chest, out var baked) ? baked
            : heroPalette;

        // Palette + skin/hair onto a part: the materials read named _Color_* slots, which a
        // MaterialPropertyBlock drives without material clones.
        void ColorRenderer(GameObject go, HeroOutfits.Palette pal, Color stubble, Color? hairOverride = null)
        {
            // Colours only the part's own root renderer, not its children. Parts without a
            // renderer are skipped.
            if (go == null) return;
            var r = go.GetComponent<Renderer>();
            if (r == null) return;
            // The shared block is read first so unrelated overrides on this renderer survive.
            r.GetPropertyBlock(Mpb);
            Mpb.SetColor(HeroSkinId, heroSkin);
            Mpb.SetColor(HeroHairId, hairOverride ?? hairTint);
            Mpb.SetColor(HeroStubbleId, stubble);
            Mpb.SetColor(HeroScarId, heroSkin);
            // Eye colour is fixed and does not come from the palette.
            Mpb.SetColor(HeroEyesId, new Color(0.18f, 0.32f, 0.42f));
            // Body art off; both property spellings.
            Mpb.SetFloat(HeroBodyArtId, 0f); Mpb.SetFloat(HeroBodyArtLegacyId, 0f);
            // Secondary leather is 18% toward white. Metal is scaled to 62% and 32%, so a metal of
            // (1, 0.8, 0.5) gives (0.62, 0.5, 0.31); Color's multiply scales alpha as well.
            Mpb.SetColor(HeroPrimaryId, pal.primary);
            Mpb.SetColor(HeroSecondaryId, pal.secondary);
            Mpb.SetColor(HeroLeatherPId, pal.leather);
            Mpb.SetColor(HeroLeatherSId, Color.Lerp(pal.leather, Color.white, 0.18f));
            Mpb.SetColor(HeroMetalPId, pal.metal);
            Mpb.SetColor(HeroMetalSId, pal.metal * 0.62f);
            Mpb.SetColor(HeroMetalDId, pal.metal * 0.32f);
            r.SetPropertyBlock(Mpb);
        }

        /// <summary>
        /// Colours every slot part with its slot's palette, then the shared head parts with the
        /// head or chest palette.
        /// </summary>
        public void ApplyHeroColors()
        {
            if (!heroMode) return;
            // Stubble depends only on skin, hair and beard, so it is computed once for all parts.
            var stubble = StubbleColor();
            foreach (var kv in heroActive)
            {
                var pal = PaletteOf(kv.Key);
                foreach (var nm in kv.Value) if (heroParts.TryGetValue(nm, out var go)) ColorRenderer(go, pal, stubble);
            }
            // Shared parts ride the head palette when headgear is worn, else the chest's.
            var shared = heroActive.TryGetValue(EquipSlot.Head, out var headParts) && headParts.Count > 0
                ? PaletteOf(EquipSlot.Head) : PaletteOf(EquipSlot.Chest);
            // Chr_Hair_02 is always included because HeroRefreshHead may show it as the hat fringe
            // apart from the chosen hair.
            foreach (var nm in new[] { heroHair, heroBeard, heroFace, heroFaceNoElements, heroEyebrow, "Chr_Hair_02" })
            {
                var part = HeroOutfits.ForGender(nm, isFemale);
                // Only active parts are coloured, so callers must toggle parts before calling
                // this.
                if (part != null && heroParts.TryGetValue(part, out var go) && go != null && go.activeSelf)
                    ColorRenderer(go, shared, stubble, nm == heroEyebrow ? BrowColor() : hairTint);
            }
        }

        // Light hair colours get darker brows.
        Color BrowColor()
        {
            // Perceptual luminance. For hair of (0.9, 0.8, 0.6), this is 0.27 + 0.472 + 0.066 =
            // 0.81.
            float lum = hairTint.r * 0.3f + hairTint.g * 0.59f + hairTint.b * 0.11f;
            if (lum <= 0.55f) return hairTint;
            // Continuing the example, InverseLerp gives (0.81 - 0.55) / 0.35 = 0.74, so a male
            // brow is scaled by about 0.72 and the result is about (0.65, 0.58, 0.43).
            float dim = Mathf.Lerp(1f, isFemale ? 0.48f : 0.62f, Mathf.InverseLerp(0.55f, 0.9f, lum));
            return new Color(hairTint.r * dim, hairTint.g * dim, hairTint.b * dim, 1f);
        }

        // Stubble: a darkened skin tone tinted a quarter toward the hair colour.
        Color StubbleColor()
        {
            // Females and beardless males get stubble equal to the skin, which makes it invisible.
            if (isFemale || string.IsNullOrEmpty(heroBeard)) return heroSkin;
            // With skin (1, 0.8, 0.68) and hair (0.32, 0.18, 0.1), the darkened skin (0.72, 0.58,
            // 0.49) moved a quarter toward the hair gives about (0.62, 0.48, 0.39).
            return Color.Lerp(new Color(heroSkin.r * 0.72f, heroSkin.g * 0.72f, heroSkin.b * 0.72f, 1f), hairTint, 0.25f);
        }

        // Dresses the hero in a full outfit (part names) with one palette for every slot.
        public void ApplyOutfit(string[] parts, HeroOutfits.Palette palette)
        {
            EnsureReady();
            // Does nothing on non-hero rigs or for a null list. An empty list still clears every
            // slot below.
            if (!heroMode || parts == null) return;
            // A new outfit replaces the previous one outright.
            foreach (var s in Equipment.Slots) HeroClearSlot(s);
            foreach (var part in parts)
            {
                // Parts that belong to a slot go through HeroActivate, which evicts any part in
                // the same category.
                var slot = HeroOutfits.SlotOf(part);
                if (slot != EquipSlot.None)
                {
                    scratch.Clear(); scratch.Add(part);
                    HeroActivate(slot, scratch);
                    continue;
                }
                // Shared parts: the name prefix decides which one it replaces.
                if (part.StartsWith("Chr_Hair_")) { HeroSet(heroHair, false); heroHair = part; }
                else if (part.StartsWith("Chr_FacialHair_")) { HeroSet(heroBeard, false); heroBeard = part; }
                else if (part.StartsWith("Chr_Head_")) { HeroSet(heroFace, false); heroFace = part; }
                else if (part.StartsWith("Chr_Eyebrow_") || part.StartsWith("Chr_Female_Eyebrow_"))
                { HeroSet(heroEyebrow, false); heroEyebrow = part; }
            }
            // Required regions are filled after all outfit parts, so the base parts only go where
            // the outfit left gaps.
            HeroFillRequired();
            heroPalette = palette;
            // Item-specific palettes from earlier Apply calls are dropped. The whole outfit uses
            // the one palette.
            slotPalette.Clear();
            foreach (var s in Equipment.Slots) slotPalette[s] = palette;
            // Head visibility first, colours last, since colouring skips inactive shared parts.
            HeroRefreshHead();
            ApplyHeroColors();
        }

        // Fires the held weapon's blade trail along its arc. `delay` lands the trail on the
        // action's strike frame and `color` tints it.
        public void WeaponSwing(float duration, float delay, Color color)
        {
            // Without a trail, for example on a bow, or outside play mode, the call does nothing.
            if (weaponTrail == null || !Application.isPlaying) return;
            // A new swing cuts the running one short, so emission timing follows the latest
            // action.
            if (swing != null) StopCoroutine(swing);
            swing = StartCoroutine(SwingRoutine(duration, delay, color));
        }

        IEnumerator SwingRoutine(float duration, float delay, Color color)
        {
            // The wait puts the trail start on the strike frame instead of the wind-up.
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (weaponTrail == null) yield break;
            // The head key is lerped toward white; the alpha keys stay unchanged.
            var g = weaponTrail.colorGradient;
            var keys = g.colorKeys;
            if (keys.Length >= 3) // only the 3-key trail gradient is recoloured
            {
                // The head key goes 60% toward white. A red swing gets a pale pink head and a
                // solid red body.
                keys[0].color = Color.Lerp(color, Color.white, 0.6f);
                keys[1].color = color;
                keys[2].color = color;
                g.SetKeys(keys, g.alphaKeys);
            }
            // The gradient is assigned back so the renderer uses the changed keys.
            weaponTrail.colorGradient = g;
            // Old trail points are dropped so the new arc does not connect to the previous swing.
            weaponTrail.Clear();
            weaponTrail.emitting = true;
            // Emits for the rest of the action, at least 0.12 s. A duration of 0.5 with a delay of
            // 0.2 emits for 0.3 s.
            yield return new WaitForSeconds(Mathf.Max(0.12f, duration - delay));
            if (weaponTrail != null) weaponTrail.emitting = false;
        }

        /// <summary>
        /// Spawns a slot-less skinned part, such as hair or a beard, and renames its holder. It is
        /// not stored in spawned, so the caller owns it and destroys it.
        /// </summary>
        public GameObject AttachPermanent(GameObject prefab, Material[] mats, string holderName)
        {
            EnsureReady();
            if (prefab == null) return null;
            // Hero rigs already have these parts, so the method returns null. Callers must handle
            // that.
            if (heroMode) return null; // body parts already exist; hair/beard are picked from presets
            var go = SpawnPart(EquipSlot.None, prefab, mats, Color.white, null, null);
            go.name = holderName;
            return go;
        }

        public void Apply(EquipSlot slot, ItemInstance item)
        {
            EnsureReady();
            // Every path starts from an empty slot, so an unequip (null item) simply leaves the
            // default or nothing.
            Clear(slot);
            var def = item != null ? item.Def : null;
            // Style is updated before any visuals so the Animator sees the new stance on the next
            // Update.
            if (slot == EquipSlot.MainHand || slot == EquipSlot.OffHand) UpdateWeaponStyle(slot, def);

            if (heroMode)
            {
                // On hero rigs, armour and empty slots toggle named parts. Attachments fall
                // through to the socket code below.
                if (def == null || def.visualKind != VisualKind.Attachment)
                {
                    // An item without hero part names shows the slot's base parts.
                    var names = def != null && def.heroParts != null && def.heroParts.Length > 0
                        ? def.heroParts : HeroOutfits.BaseParts(slot);
                    HeroActivate(slot, names);
                    // Clearing the slot may have released a required region, and this fills it
                    // again.
                    HeroFillRequired();
                    // An item may carry its own palette (graded by rarity); otherwise the slot rides the default.
                    if (def != null && def.heroPalette) slotPalette[slot] = HeroOutfits.ForRarity(
                        new HeroOutfits.Palette(def.heroPrimary, def.heroSecondary, def.heroLeather, def.heroMetal), item.rarity);
                    else slotPalette.Remove(slot);
                    // The chest palette also becomes the default for slots without their own, as
                    // PaletteOf reads it.
                    if (slot == EquipSlot.Chest)
                        heroPalette = slotPalette.TryGetValue(EquipSlot.Chest, out var pal) ? pal : HeroOutfits.DefaultPalette;
                    HeroRefreshHead();
                    ApplyHeroColors();
                    return;
                }
                // Attachments (weapons, capes, shields) attach to the sockets / back like any other equippable.
            }

            // Non-hero hair is hidden under any head item and comes back when the head slot is
            // emptied.
            if (slot == EquipSlot.Head)
            {
                hasHeadItem = def != null;
                if (hair != null) hair.SetActive(def == null); // hide hair under headgear
            }

            if (def != null && def.visualKind == VisualKind.ArmorPart)
            {
                // Female bodies use the female prefab when the item has one. That prefab keeps its
                // own materials instead of the item's list.
                bool fem = isFemale && def.visualPrefabFemale != null;
                var prefab = fem ? def.visualPrefabFemale : def.visualPrefab;
                if (prefab != null) { spawned[slot] = SpawnPart(slot, prefab, fem ? null : def.visualMaterials, def.tint, def.swapFromMaterial, def.swapToMaterial); return; }
            }

            if (def != null && def.visualKind == VisualKind.Attachment && def.visualPrefab != null)
            {
                // Hand, forearm or back attachment. SpawnAttachment also records props, trail and
                // grip target.
                spawned[slot] = SpawnAttachment(slot, def, item);
                return;
            }

            // fall back to a default part for armor slots with no asset
            var def0 = defaultParts.Find(p => p.slot == slot && p.prefab != null);
            // Reached when the slot is empty or its item's asset is missing. A slot with no
            // default part stays empty.
            if (def0 != null) spawned[slot] = SpawnPart(slot, def0.prefab, def0.materials, Color.white, null, null);
        }

        void Clear(EquipSlot slot)
        {
            // Hero parts the slot contributed are switched off first. Shared categories they
            // released become free.
            if (heroMode) HeroClearSlot(slot);
            // The trail belongs to the main hand and is destroyed with it.
            if (slot == EquipSlot.MainHand && weaponTrail != null) { Kill(weaponTrail.gameObject); weaponTrail = null; }
            // Dropping the grip target lets OnAnimatorIK release the left hand on its next pass.
            if (slot == EquipSlot.MainHand) { if (gripL != null) Kill(gripL.gameObject); gripL = null; }
            if (spawned.TryGetValue(slot, out var go) && go != null)
            {
                // The object's Upright entry is removed before destroying it, so no pose is
                // written to a dying object.
                uprights.RemoveAll(u => u.t == go.transform);
                Kill(go);
            }
            // The key is removed even if the object was already gone, so later lookups treat the
            // slot as empty.
            spawned.Remove(slot);
            if (backSpawned.TryGetValue(slot, out var bgo) && bgo != null)
            {
                uprights.RemoveAll(u => u.t == bgo.transform);
                Kill(bgo);
            }
            backSpawned.Remove(slot);
        }

        void UpdateWeaponStyle(EquipSlot slot, ItemDefinition def)
        {
            // Only weapons set the main-hand definition. Any other main-hand item counts as
            // unarmed.
            if (slot == EquipSlot.MainHand)
                mainDef = def != null && def.type == ItemType.Weapon ? def : null;
            else if (slot == EquipSlot.OffHand)
                hasShield = def != null && def.type == ItemType.Shield;

            // For example, a one-handed sword with an empty off hand gives style 1 and blend 6.
            // Adding a shield keeps style 1 but blend 1, and a shield alone also gives style 1
            // with blend 1.
            int style = 0;
            float blend = 0f;
            if (mainDef != null)
            {
                switch (mainDef.weaponClass)
                {
                    case WeaponClass.TwoHanded: style = 2; blend = 2f; break;
                    case WeaponClass.Spear: style = 3; blend = 3f; break;
                    case WeaponClass.Staff: style = 4; blend = 4f; break;
                    case WeaponClass.Bow: style = 5; blend = 5f; break;
                    default: style = 1; blend = hasShield ? 1f : 6f; break;
                }
            }
            else if (hasShield) { style = 1; blend = 1f; }

            // The flag is raised only when style or blend really changes, and only in play mode.
            if (style != WeaponStyle || !Mathf.Approximately(blend, styleBlend))
                styleChangedWhilePlaying = Application.isPlaying;

            WeaponStyle = style;
            styleBlend = blend;
        }

        // ----- Animator plumbing -----

        void CacheAnimator()
        {
            // Looks up the Animator lazily, so the component works when the Animator is added
            // later.
            if (anim == null) anim = GetComponent<Animator>();
            // Without a controller the cache is emptied. Every later animator write is skipped
            // until one is assigned.
            if (anim == null || anim.runtimeAnimatorController == null) { cachedCtrl = null; animParams.Clear(); return; }
            // The parameter scan is skipped while the controller is unchanged.
            if (cachedCtrl == anim.runtimeAnimatorController) return;
            cachedCtrl = anim.runtimeAnimatorController;
            animParams.Clear();
            // Parameter existence is checked once here, so per-frame writes never hit missing
            // parameters.
            foreach (var p in anim.parameters) animParams.Add(p.nameHash);
            // Layered controllers with the Speed/StyleF/LocoScale parameters support the legs join;
            // every other controller keeps the single-layer path.
            joinCapable = anim.layerCount >= 2 && animParams.Contains(SpeedHash)
                       && animParams.Contains(StyleFHash) && animParams.Contains(LocoScaleHash);
            // GetLayerIndex returns -1 for missing layers, and UpdateGrips then leaves that layer
            // alone.
            gripLayerR = anim.GetLayerIndex(GripLayerRName);
            gripLayerL = anim.GetLayerIndex(GripLayerLName);
        }

        // Grip-layer weights: the right grip follows a held main-hand item, the left grip a shield
        // or a two-handed / spear / bow / left-hand item.
        int gripLayerR = -1, gripLayerL = -1;

        /// <summary>
        /// Does nothing when the controller has neither grip layer.
        /// </summary>
        void UpdateGrips(float dt)
        {
            if (anim == null || (gripLayerR < 0 && gripLayerL < 0)) return;
            // Reads as a shield, or a main-hand weapon that uses the left hand (left-hand attach,
            // two-handed, spear or bow).
            bool leftEquip = hasShield || mainDef != null
                && (mainDef.attachToLeftHand || mainDef.weaponClass == WeaponClass.TwoHanded
                 || mainDef.weaponClass == WeaponClass.Spear || mainDef.weaponClass == WeaponClass.Bow);
            bool rightEquip = mainDef != null;
            // At 5 per second a weight goes from 0 to 1 in 0.2 s. A negative dt snaps it.
            gripWR = StepTo(gripWR, rightEquip ? 1f : 0f, 5f, dt);
            gripWL = StepTo(gripWL, leftEquip ? 1f : 0f, 5f, dt);
            if (gripLayerR >= 0) anim.SetLayerWeight(gripLayerR, gripWR);
            if (gripLayerL >= 0) anim.SetLayerWeight(gripLayerL, gripWL);
        }

        // Pushes the current weapon style into the animator at once (snapping the grip weights).
        public void SyncAnimator()
        {
            // With no known parameters the controller is forgotten, so CacheAnimator scans it
            // again.
            if (animParams.Count == 0) cachedCtrl = null;
            CacheAnimator();
            if (anim == null || cachedCtrl == null) return;
            if (animParams.Contains(WeaponStyleHash)) anim.SetInteger(WeaponStyleHash, WeaponStyle);
            if (animParams.Contains(StyleFHash)) anim.SetFloat(StyleFHash, styleBlend);
            // LocoScale returns to 1 so a newly synced animator does not keep an old speed
            // stretch.
            if (animParams.Contains(LocoScaleHash)) anim.SetFloat(LocoScaleHash, 1f);
            if (animParams.Contains(NeutralHash) && (WeaponStyle == 4 || WeaponStyle == 5)) anim.SetBool(NeutralHash, true);
            // A negative dt makes the grip weights jump straight to their targets.
            UpdateGrips(-1f);
        }

        void Update()
        {
            // Without known parameters, re-check the controller every 32 frames.
            if (!Application.isPlaying) return;
            // frameCount & 31 is zero once every 32 frames. Only then is a controller with no
            // known parameters scanned again.
            if (animParams.Count == 0 && (Time.frameCount & 31) == 0) cachedCtrl = null;
            CacheAnimator();
            // A missing, disabled or controller-less animator skips everything below, including
            // the speed measurement.
            if (anim == null || cachedCtrl == null || !anim.isActiveAndEnabled) return;
            if (animParams.Contains(WeaponStyleHash)) anim.SetInteger(WeaponStyleHash, WeaponStyle);
            if (animParams.Contains(StyleFHash)) anim.SetFloat(StyleFHash, styleBlend);

            // Only joinable controllers can be rooted. Others always report false here.
            bool rooted = joinCapable && UpdateRooted();
            // A rooted stance forces Speed to 0 so the legs stand instead of walking.
            if (rooted && animParams.Contains(SpeedHash)) anim.SetFloat(SpeedHash, 0f);   // stance, not a stroll
            // Grip weights ease on unscaled time during the showcase, and on scaled time
            // otherwise.
            UpdateGrips(BlendDt(anim));

            if (animParams.Contains(LocoScaleHash))
            {
                float speed = animParams.Contains(SpeedHash) ? anim.GetFloat(SpeedHash) : 0f;
                // Top speed is floored at 0.5 to avoid dividing by tiny values, and 5.6 is used
                // when there is no entry for the style.
                float ts = locoTopSpeed != null && WeaponStyleIndex() < locoTopSpeed.Length
                    ? Mathf.Max(0.5f, locoTopSpeed[WeaponStyleIndex()]) : 5.6f;
                // With the bow's 4.2 top speed, Speed 6 gives a scale of 1.43 and Speed 8 is
                // capped at 1.7. Speeds at or under the top speed give 1.
                anim.SetFloat(LocoScaleHash, speed > ts ? Mathf.Min(speed / ts, 1.7f) : 1f);
            }
            if (health != null && animParams.Contains(DeadHash)) anim.SetBool(DeadHash, health.IsDead);
            if (animParams.Contains(RandHash) && Time.time >= nextRand)
            {
                // A new random value every 0.15 s, not every frame, so transitions keyed on it
                // stay stable for a moment.
                anim.SetFloat(RandHash, Random.value);
                nextRand = Time.time + 0.15f;
            }
            if (styleChangedWhilePlaying)
            {
                // The flag is cleared even when no crossfade happens, so an action that was
                // playing is not interrupted afterwards.
                styleChangedWhilePlaying = false;
                var st = anim.GetCurrentAnimatorStateInfo(0);
                // During the showcase the return goes to the Showcase state if the controller has
                // one.
                int locoState = showcaseActive && anim.HasState(0, ShowcaseHash) ? ShowcaseHash : LocomotionHash;
                // Crossfades only from a locomotion-tagged state that is not already in a
                // transition, so a running action is never cut off.
                if (st.tagHash == LocoTag && !anim.IsInTransition(0) && anim.HasState(0, locoState))
                    anim.CrossFadeInFixedTime(locoState, 0.25f, 0);
            }

            Vector3 pos = transform.position;
            // A paused frame (dt 0) keeps the previous speed instead of dividing by zero.
            if (Time.deltaTime > 0f)
            {
                float dx = pos.x - lastPos.x, dz = pos.z - lastPos.z;
                movedSpeed = Mathf.Sqrt(dx * dx + dz * dz) / Time.deltaTime;
            }
            lastPos = pos;

            // Runs after the speed measurement, which it uses to tell a standing character from a
            // moving one.
            JoinLegs(rooted);
        }

        /// <summary>Keeps the character in a rooted stance for at least the given seconds.</summary>
        public void HoldStance(float seconds)
        {
            // Extends the stance and never shortens it. Zero or negative durations are ignored.
            if (seconds > 0f)
                stanceUntil = Mathf.Max(stanceUntil, Time.time + seconds);
        }

        /// <summary>Hit-stun / knockback: drop any rooted stance immediately.</summary>
        public void ReleaseStance() => stanceUntil = 0f;

        /// <summary>
        /// Left-hand IK target created under the main-hand socket for two-handed weapons and
        /// spears. It is null otherwise.
        /// </summary>
        Transform gripL;
        /// <summary>
        /// Eased left-hand IK weight, updated once per frame on the layer-0 IK pass.
        /// </summary>
        float gripWeight;

        bool UpdateRooted()
        {
            // A dead body is never rooted, and any remaining hold is cancelled.
            if (health != null && health.IsDead)
            {
                stanceUntil = 0f;          // a leftover hold must not root the dead body
                IsRooted = false;
                return false;
            }
            // Only reached if this runs before Awake. Awake normally does these lookups.
            if (!rootCcSearched)
            {
                rootCcSearched = true;
                rootCc = GetComponentInParent<CharacterController>();
                rootSkills = GetComponentInParent<SkillExecutor>();
            }
            bool rooted = Time.time < stanceUntil;
            // A skill that roots the caster counts as rooted only while it is not approaching its
            // target.
            if (!rooted && rootSkills != null && rootSkills.IsRooted && !rootSkills.TryGetApproach(out _)) rooted = true;
            IsRooted = rooted;
            return rooted;
        }

        // When an upper-body action starts early enough, the locomotion layer crossfades into the same
        // state at the same phase so the legs join the action instead of idling.
        void JoinLegs(bool rooted)
        {
            // Requires the layered controller and a running animator. joinCapable guarantees layer
            // 1 exists.
            if (!legsJoinActions || !joinCapable || anim.speed <= 0.001f) return;
            if (health != null && health.IsDead) return;
            // Joining during either layer's transition would cut that transition short.
            if (anim.IsInTransition(0) || anim.IsInTransition(1)) return;
            // Only a standing (or rooted) character joins; a moving one keeps its locomotion legs.
            if (!rooted && anim.GetFloat(SpeedHash) >= 0.5f && movedSpeed >= 0.3f) return;
            // The legs join only from locomotion, never from another full-body state.
            var loco = anim.GetCurrentAnimatorStateInfo(0);
            if (loco.tagHash != LocoTag) return;
            var act = anim.GetCurrentAnimatorStateInfo(1);
            // Only listed upper-body actions are joined. Hit reactions and unlisted states leave
            // the legs alone.
            if (!JoinableActions.Contains(act.shortNameHash)) return;
            float norm = act.normalizedTime;
            float maxJoin = rooted ? RootedJoinMax : JoinMaxNormalized;
            // A rooted cast at 0.6 of its clip still joins. An unrooted swing at 0.6 is past the
            // 0.4 limit and does not.
            if (norm < 0f || norm > maxJoin) return;
            // The fade is 0.12 s expressed as a fraction of the locomotion state's length. A 2.4 s
            // loop gives 0.05, while a 0.2 s loop gives 0.6, which is clamped to 0.5.
            float fade = Mathf.Clamp(0.12f / Mathf.Max(0.1f, loco.length), 0.01f, 0.5f);
            // Starting layer 0 at the action's own normalized time keeps both layers in phase.
            anim.CrossFade(act.shortNameHash, fade, 0, norm);
        }

        /// <summary>
        /// Rounds the blend value to a style index in 0..6, so a one-handed weapon with an empty
        /// off hand reads index 6.
        /// </summary>
        int WeaponStyleIndex() => Mathf.Clamp(Mathf.RoundToInt(styleBlend), 0, 6);
        /// <summary>
        /// Opens a 0.25 s window in which ShapeArms eases the cast shaping out quickly.
        /// </summary>
        void OnSkillMoveCancel() => shapeCancelUntil = Time.time + ShapeCancelWindow;
        /// <summary>
        /// A new cast closes the window, so the shaping comes back at once.
        /// </summary>
        void OnSkillCastStarted(SkillDefinition s) => shapeCancelUntil = 0f; // a fresh cast aims at once

        // The root-motion states (swings, casts, shots, heavy hits).
        static readonly HashSet<int> RootMotionStates = new HashSet<int>
        {
            Animator.StringToHash("Attack"), Animator.StringToHash("Attack_Rec"),
            Animator.StringToHash("Attack2"), Animator.StringToHash("Attack2_Rec"), Animator.StringToHash("Attack3"),
            Animator.StringToHash("Slash2H"), Animator.StringToHash("Chop2H"), Animator.StringToHash("Heavy2H"),
            Animator.StringToHash("Spin2H"), Animator.StringToHash("Stab2H"), Animator.StringToHash("BlockAttack"),
            Animator.StringToHash("Throw"), Animator.StringToHash("Cast"), Animator.StringToHash("CastRaise"),
            Animator.StringToHash("CastLong"), Animator.StringToHash("Summon"), Animator.StringToHash("Shoot"),
            Animator.StringToHash("Shoot_Release"), Animator.StringToHash("ShootFast"), Animator.StringToHash("HitHeavy")
        };

        // Action states the legs may join.
        static readonly HashSet<int> JoinableActions = new HashSet<int>
        {
            Animator.StringToHash("Attack"), Animator.StringToHash("Attack2"), Animator.StringToHash("Attack3"),
            Animator.StringToHash("Slash2H"), Animator.StringToHash("Chop2H"), Animator.StringToHash("Heavy2H"),
            Animator.StringToHash("Stab2H"), Animator.StringToHash("BlockAttack"), Animator.StringToHash("Throw"),
            Animator.StringToHash("Cast"), Animator.StringToHash("CastRaise"), Animator.StringToHash("CastLong"),
            Animator.StringToHash("Summon"), Animator.StringToHash("Shoot"), Animator.StringToHash("Shoot_Release"),
            Animator.StringToHash("ShootFast")
        };
        /// <summary>
        /// Eased weight of the showcase blade rest, 0 to 1.
        /// </summary>
        float bladeRestW;
        /// <summary>
        /// Eased staff lean added during casts, in degrees.
        /// </summary>
        float castLeanDeg;

        // Late upper-body weights, eased toward their target (snapped when dt < 0).
        float staffW = 1f;
        float shieldW = 1f;
        float bowW = 1f;
        float plantW = 1f;
        float shapeW;
        float shapePulse;
        float bowRestW;
        /// <summary>
        /// Weight of the right-arm bow rest pose at full bowRestW.
        /// </summary>
        const float BowRestArm = 0.85f;
        // While a cast is being cancelled the arm shaping eases out quickly instead of holding at full weight.
        const float ShapeCancelRate = 1f / 0.12f;
        /// <summary>
        /// Length of the cancel window opened by OnSkillMoveCancel.
        /// </summary>
        const float ShapeCancelWindow = 0.25f;
        float shapeCancelUntil;
        /// <summary>
        /// Per-cast shaping: armIn pulls both arms in, raise and thrust aim the right arm, gesture
        /// aims the left arm, lean tilts the staff in degrees and hold is how long the pulse stays
        /// at full.
        /// </summary>
        struct CastProfile
        {
            public float armIn, raise, thrust, gesture, lean, hold;
            public CastProfile(float i, float u, float t, float g, float l, float h)
                { armIn = i; raise = u; thrust = t; gesture = g; lean = l; hold = h; }
        }
        /// <summary>
        /// Profile of the last cast seen, kept so the shaping eases out with it after the cast
        /// state ends.
        /// </summary>
        CastProfile shapeProfile;
        /// <summary>
        /// Whether last frame shaped the arms, and the rotations it left, used to skip reshaping
        /// when the Animator wrote nothing new.
        /// </summary>
        bool shapedLast;
        /// <summary>
        /// Makes the next ReadPose snap every eased weight, which BeginShowcase uses after a snap
        /// start.
        /// </summary>
        bool snapNext;
        Quaternion lastShapeR, lastShapeL;
        /// <summary>
        /// Humanoid arm and head bones, looked up lazily by FindArmBones.
        /// </summary>
        Transform armUL, armLL, armUR, armLR, headBone;

        // Per-frame pose read; a struct so it allocates nothing.
        struct PoseState
        {
            /// <summary>
            /// valid stays false without a usable animator. loco defaults to true so props keep
            /// their locomotion pose in that case.
            /// </summary>
            public bool valid, loco, freeArm, showcase;
            public bool cast, shooting;
            public int castState, shootState;
            public float castT, castPulse, shootT;
            public float speed, dt;
            public CastProfile profile;
        }

        // Cape runtime buffers, re-captured whenever the bone count changes.
        Quaternion[] capeRigid, capeLag;
        /// <summary>
        /// Per-bone local direction toward the next bone, used to measure where each bone points.
        /// </summary>
        Vector3[] capeAxis;
        /// <summary>
        /// False until one cape pass has run with positive dt, so the first pass snaps instead of
        /// lagging from zero rotations.
        /// </summary>
        bool capeLagValid;

        const float RestAbduction = 14f;       // upper arm rest angle off the flank
        // Forearm-mounted shield hangs inboard on the left forearm at this yaw.
        const float ShieldHangYaw = -66f;
        const float ShieldGripStandOff = 0.05f; // how far the gripping hand leads the shield socket

        /// <summary>
        /// Blend-tree style written by UpdateWeaponStyle: 0 to 5 by weapon class, and 6 for a
        /// one-handed weapon without a shield.
        /// </summary>
        float styleBlend;
        ItemDefinition mainDef;
        /// <summary>
        /// Off-hand shield flag. It persists while the main hand changes.
        /// </summary>
        bool hasShield;

        /// <summary>
        /// Humanoid bones for BodyFrame, looked up lazily.
        /// </summary>
        Transform legUL, legUR, spineBone, hipsBone;
        bool showcaseActive;
        /// <summary>
        /// Animator modes saved when the showcase begins and restored by EndShowcase.
        /// </summary>
        AnimatorUpdateMode savedUpdateMode;
        AnimatorCullingMode savedCulling;

        static readonly AvatarIKGoal[] FeetGoals = { AvatarIKGoal.LeftFoot, AvatarIKGoal.RightFoot };
        /// <summary>
        /// Eased overall foot IK weight.
        /// </summary>
        float footIkWeight;
        /// <summary>
        /// Current pelvis drop in metres. It is always zero or negative.
        /// </summary>
        float pelvisOffset;
        /// <summary>
        /// Ground raycast mask, built on first use from the Default and Ground layers.
        /// </summary>
        int footMask = -1;
        /// <summary>
        /// Per-foot vertical correction from the last FootIk pass. The lower value sets the pelvis
        /// drop.
        /// </summary>
        readonly float[] footDelta = new float[2];

        [Header("Clips retargeted from the chibi KayKit rig (set by the builder)")]
        [Tooltip("Their humanoid foot IK goals carry the chibi's wide foot placement: the ground IK fades out on them and the feet keep the forward-kinematic pose (whose leg muscles the import narrows, see Step_AnimLibs).")]
        public AnimationClip[] chibiClips;
        /// <summary>
        /// Built once from chibiClips on first use. Later changes to the array are not seen.
        /// </summary>
        HashSet<AnimationClip> chibiSet;
        /// <summary>
        /// Shared buffer for clip queries, reused so the IK pass allocates nothing.
        /// </summary>
        static readonly List<AnimatorClipInfo> clipScratch = new List<AnimatorClipInfo>();

        /// <summary>
        /// Cast and any unknown state share the last profile, with the strongest thrust and the 28
        /// degree lean.
        /// </summary>
        static CastProfile ProfileOf(int state)
        {
            if (state == CastRaiseHash) return new CastProfile(0.85f, 0.95f, 0.0f, 0.35f, 0f, 0.22f);
            if (state == CastLongHash) return new CastProfile(0.80f, 0.35f, 0.2f, 0.70f, 12f, 0.45f);
            if (state == SummonHash) return new CastProfile(0.75f, 0.75f, 0.0f, 0.50f, 0f, 0.3f);
            return new CastProfile(0.85f, 0f, 0.45f, 0.80f, 28f, 0.15f);
        }

        /// <summary>
        /// Maps a cast state hash to its AnimTimings key. Unknown states read the Cast entry.
        /// </summary>
        static string CastName(int state)
        {
            if (state == CastRaiseHash) return "CastRaise";
            if (state == CastLongHash) return "CastLong";
            if (state == SummonHash) return "Summon";
            return "Cast";
        }

        // Strike envelope: ramps up to the strike beat, holds at full strength, then relaxes over 0.35.
        static float Pulse(float t, float strike, float hold)
        {
            // With a strike of 0.4 and hold of 0.15, t = 0.2 gives 0.5, t = 0.5 gives 1 and t =
            // 0.725 gives 0.5 on the way down.
            strike = Mathf.Clamp(strike, ShieldGripStandOff, 0.9f);
            if (t < strike) return Mathf.SmoothStep(0f, 1f, t / strike);
            if (t < strike + hold) return 1f;
            return 1f - Mathf.SmoothStep(0f, 1f, (t - strike - hold) / 0.35f);
        }

        // dt < 0 = snap to the target.
        static float StepTo(float cur, float target, float rate, float dt)
            => dt < 0f ? target : Mathf.MoveTowards(cur, target, rate * dt);

        /// <summary>
        /// The showcase and unscaled animators ease on unscaled time, so weights keep moving while
        /// the game is paused.
        /// </summary>
        float BlendDt(Animator a)
            => showcaseActive || (a != null && a.updateMode == AnimatorUpdateMode.UnscaledTime)
                ? Time.unscaledDeltaTime : Time.deltaTime;

        /// <summary>
        /// Runs after the Animator has written this frame's pose, so every change here lands on top
        /// of it before rendering.
        /// </summary>
        void LateUpdate() => UpdateUprights();

        /// <summary>Late pass after the Animator: plants the held pole, shapes the arms, sways the cape
        /// and places the carried props.</summary>
        public void UpdateUprights()
        {
            // The pole is placed even when there is nothing else to do.
            if (poleProp != null) PlacePole();
            // Nothing to do without props, cape or a joinable controller.
            if (uprights.Count == 0 && (capeBones == null || capeBones.Length == 0)
                && !joinCapable && Application.isPlaying) return;
            // Reads the pose once and passes it by reference to every later stage.
            ReadPose(out var s);
            ShapeArms(in s);
            SwayCape(in s);
            PlaceProps(in s);
        }

        void PlacePole()
        {
            // The pole's parent is treated as the gripping hand. An unparented pole is not placed.
            Transform hand = poleProp.parent;
            if (hand == null) return;
            // The rest pose is captured on the first call, before any planting has changed it.
            if (!poleRestSaved)
            {
                poleRestLocalPos = poleProp.localPosition;
                poleRestLocalRot = poleProp.localRotation;
                poleRestSaved = true;
            }
            if (anim == null) anim = GetComponent<Animator>();
            // Without an active animator the speed reads as 0, so the pole plants.
            float speed = anim != null && anim.isActiveAndEnabled ? anim.GetFloat(SpeedHash) : 0f;
            bool still = speed < 0.15f;        // planted at rest, released when moving
            // Outside play mode the weight jumps straight to its target.
            polePlantWeight = Application.isPlaying
                ? Mathf.MoveTowards(polePlantWeight, still ? 1f : 0f, Time.deltaTime * 5f)
                : (still ? 1f : 0f);
            // A fully released pole sits in its hand-held pose.
            if (polePlantWeight <= 0.001f)
            {
                // Moving: the pole rides the hand in its rest pose.
                poleProp.localPosition = poleRestLocalPos;
                poleProp.localRotation = poleRestLocalRot;
                return;
            }
            // The planted butt point is fixed in this object's space, so it moves with the
            // character.
            Vector3 butt = transform.TransformPoint(poleButtModel);
            Vector3 dir = hand.position - butt;
            if (dir.sqrMagnitude < 0.04f) return; // butt within 20cm of the hand — no stable aim line
            dir.Normalize();
            // The pole rolls so its side axis faces the fingers. A right-hand pole uses the
            // character's right.
            Vector3 fingers = poleLeftHand ? -transform.right : transform.right;
            // The roll reference lies perpendicular to the pole. When the fingers line up with the
            // pole, body forward is used instead.
            Vector3 grip = Vector3.ProjectOnPlane(fingers, dir);
            if (grip.sqrMagnitude < 1e-4f) grip = Vector3.ProjectOnPlane(transform.forward, dir);
            if (poleAxisLocal.sqrMagnitude < 1e-6f || Vector3.Cross(poleAxisLocal, poleSideLocal).sqrMagnitude < 1e-6f) return;
            // Maps the pole's local long axis onto the butt-to-hand line and its side axis toward
            // the grip reference.
            Quaternion aim = Quaternion.LookRotation(dir, grip)
                           * Quaternion.Inverse(Quaternion.LookRotation(poleAxisLocal, poleSideLocal));
            // Translation that moves the pole's butt point onto the planted point.
            Vector3 upTarget = poleProp.position + (butt - poleProp.TransformPoint(poleButtLocal));
            if (polePlantWeight >= 0.999f)
            {
                poleProp.rotation = aim;
                poleProp.position = upTarget;
                return;
            }
            // Partly planted: blend between the hand-held rest pose and the planted pose.
            Vector3 restUp = hand.TransformPoint(poleRestLocalPos);
            Quaternion restRot = hand.rotation * poleRestLocalRot;
            poleProp.position = Vector3.Lerp(restUp, upTarget, polePlantWeight);
            poleProp.rotation = Quaternion.Slerp(restRot, aim, polePlantWeight);
        }

        void ReadPose(out PoseState s)
        {
            // Starts from an invalid, locomotion pose. The early return below leaves it that way.
            s = default;
            s.loco = true;
            if (anim == null) anim = GetComponent<Animator>();
            // snapNext snaps the eased weights for one frame (after a showcase snap).
            s.dt = Application.isPlaying && !snapNext ? BlendDt(anim) : -1f;
            snapNext = false;
            // Without an active animator and controller the pose stays invalid, and ShapeArms
            // resets its weights.
            if (anim == null || !anim.isActiveAndEnabled || anim.runtimeAnimatorController == null) return;

            CacheAnimator();
            s.valid = true;
            // Layer 0 decides locomotion, the free-arm tag and the showcase pose.
            var a = anim.GetCurrentAnimatorStateInfo(0);
            s.loco = a.tagHash == LocoTag;
            s.freeArm = a.tagHash == NoIkTag;
            s.showcase = a.shortNameHash == ShowcaseHash;
            var st = a;
            // A tagged, non-locomotion state on layer 1 overrides layer 0 as the action being
            // read. Untagged upper states are ignored.
            if (anim.layerCount > 1)
            {
                var loco1 = anim.GetCurrentAnimatorStateInfo(1);
                if (loco1.tagHash != 0 && loco1.tagHash != LocoTag) { s.loco = false; s.showcase = false; st = loco1; }
            }
            int state = st.shortNameHash;
            if (!s.loco && (state == CastHash || state == CastRaiseHash || state == CastLongHash || state == SummonHash))
            {
                s.cast = true;
                s.castState = state;
                // Looping states report a counter that wraps at every clip boundary — fold it into one cycle.
                s.castT = st.loop ? Mathf.Repeat(st.normalizedTime, 1f) : Mathf.Clamp01(st.normalizedTime);
                s.profile = ProfileOf(state);
                // The strike time comes from the shared timing table, so the arm pulse peaks on
                // the same beat as the gameplay hit.
                s.castPulse = Pulse(s.castT, AnimTimings.Get(CastName(state)).strike, s.profile.hold);
            }
            else if (!s.loco && (state == ShootHash || state == ShootRelHash || state == ShootFastHash))
            {
                s.shooting = true;
                s.shootState = state;
                s.shootT = st.loop ? Mathf.Repeat(st.normalizedTime, 1f) : Mathf.Clamp01(st.normalizedTime);
            }
            // Speed is read directly. Update has already zeroed it for a rooted stance.
            s.speed = animParams.Contains(SpeedHash) ? anim.GetFloat(SpeedHash) : 0f;
        }

        // ----- Arm shaping: casts, bow rest and shooting poses -----

        /// <summary>Last cast-shaping report (written outside play mode).</summary>
        public string LastShapeReport { get; private set; }

        bool FindArmBones()
        {
            // Bones are looked up once. Any missing bone makes shaping and BodyFrame give up each
            // frame.
            if (armUL != null && armLL != null && armUR != null && armLR != null) return true;
            if (anim == null || !anim.isHuman) return false;
            armUL = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            armLL = anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            armUR = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
            armLR = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
            headBone = anim.GetBoneTransform(HumanBodyBones.Head);
            return armUL != null && armLL != null && armUR != null && armLR != null;
        }

        void ShapeArms(in PoseState s)
        {
            // An invalid pose or a single-layer controller resets the weights so nothing jumps
            // when shaping resumes.
            if (!s.valid || !joinCapable)
            {
                shapeW = 0f; bowRestW = 0f; shapedLast = false;
                return;
            }
            // The profile and pulse are refreshed only during a cast, so the ease-out after it
            // uses the last values.
            if (s.cast)
            {
                shapeProfile = s.profile;
                shapePulse = s.castPulse;
            }
            // A cancelled cast eases the shaping out quickly; otherwise it follows the cast state.
            bool cancelling = Application.isPlaying && Time.time < shapeCancelUntil;
            // A cancelled cast drops from 1 to 0 in 0.12 s. A normal finish eases at 6 per second,
            // about 0.17 s.
            shapeW = StepTo(shapeW, s.cast && !cancelling ? 1f : 0f, cancelling ? ShapeCancelRate : 6f, s.dt);
            // Bow-rest pose: standing idle with a bow.
            bowRestW = s.shooting ? 0f : StepTo(bowRestW, s.loco && !s.showcase && WeaponStyle == 5 && s.speed < 0.6f ? 1f : 0f, 5f, s.dt);
            // With no shaping to apply, the arms keep the Animator's pose and the skip check is
            // reset.
            if (shapeW <= 0.001f && bowRestW <= 0.001f && !s.shooting) { shapedLast = false; return; }
            if (!FindArmBones()) { shapedLast = false; return; }
            // Skip when the arms still hold last frame's shaped rotation (no new animator write).
            if (Application.isPlaying && shapedLast
                && armUR.localRotation == lastShapeR && armUL.localRotation == lastShapeL)
                return;

            // All aims are in the character's frame, so they turn with the body.
            Vector3 up = transform.up, fwd = transform.forward, right = transform.right;

            // Bow rest: right upper arm hanging down, slightly out and forward, at up to 85%
            // weight.
            if (bowRestW > 0.001f)
                AimUpperArm(armUR, armLR, (-up * 0.96f + right * 0.22f + fwd * 0.06f).normalized, BowRestArm * bowRestW);

            // Shooting: the bow arm points forward; the draw arm pulls back.
            if (s.shooting)
            {
                // While shooting, the left (bow) arm points forward and the right arm tucks in
                // before the draw poses.
                AimUpperArm(armUL, armLL, (fwd + up * 0.06f + right * 0.02f).normalized, 0.88f);
                ArmIn(armUR, armLR, false, 0.85f);
                // In the Shoot state the draw arm pulls back with the clip, from 15% to 85% of it.
                if (s.shootState == ShootHash)
                    AimUpperArm(armUR, armLR, (-fwd * 0.45f + up * 0.18f + right * 0.22f).normalized, 0.62f * Mathf.SmoothStep(0.15f, 0.85f, s.shootT));
                else
                {
                    // Release and fast shots hold a steadier bow arm and a shorter pull.
                    AimUpperArm(armUL, armLL, (fwd + up * ShieldGripStandOff).normalized, 0.92f);
                    AimUpperArm(armUR, armLR, (right * 0.22f - fwd * 0.18f + up * 0.12f).normalized, 0.68f);
                }
            }

            // Arm-in runs first on both arms. The raise, thrust and gesture aims then start from
            // the tucked arms.
            if (shapeW > 0.001f)
            {
                var profile = shapeProfile;
                float w = shapeW, pulse = shapePulse;
                // Abduction before shaping is recorded only for the editor report below.
                float aL = Abduction(armUL, armLL, true);
                float aR = Abduction(armUR, armLR, false);
                ArmIn(armUL, armLL, true, profile.armIn * w);
                ArmIn(armUR, armLR, false, profile.armIn * w);
                if (profile.raise > 0f) AimUpperArm(armUR, armLR, (up + fwd * 0.30f + right * 0.25f).normalized, profile.raise * pulse * w);
                if (profile.thrust > 0f) AimUpperArm(armUR, armLR, (fwd * 0.75f - up * 0.65f + right * 0.1f).normalized, profile.thrust * pulse * w);
                // The left-hand gesture is skipped while a shield or bow occupies that hand.
                bool freeLeft = !hasShield && WeaponStyle != 5;
                if (profile.gesture > 0f && freeLeft) AimUpperArm(armUL, armLL, (fwd - up * 0.30f + right * 0.10f).normalized, profile.gesture * pulse * w);

                // Outside play mode a text report is built so the shaping can be checked without
                // running the game.
                if (!Application.isPlaying)
                {
                    float charH = rightHandBone != null && headBone != null ? rightHandBone.position.y - headBone.position.y : 0f;
                    LastShapeReport = string.Format(
                        "{0}@{1:0.00} w={2:0.00} pulse={3:0.00} abduction L {4:0}->{5:0} R {6:0}->{7:0} deg, staff hand {8:+0.00;-0.00} m vs head",
                        CastName(s.castState), s.castT, w, pulse, aL, Abduction(armUL, armLL, true), aR, Abduction(armUR, armLR, false), charH);
                }
            }
            // Saved so that the next frame can tell whether the Animator wrote new rotations.
            lastShapeR = armUR.localRotation;
            lastShapeL = armUL.localRotation;
            shapedLast = true;
        }

        // Sideways angle of the upper arm off the body's down axis.
        float Abduction(Transform upper, Transform lower, bool left)
        {
            // An arm pointing straight down gives 0 degrees and one held straight out sideways
            // gives 90.
            Vector3 d = lower.position - upper.position;
            if (d.sqrMagnitude < 1e-8f) return 0f;
            d.Normalize();
            Vector3 lateral = left ? -transform.right : transform.right;
            return Mathf.Atan2(Vector3.Dot(d, lateral), Vector3.Dot(d, -transform.up)) * Mathf.Rad2Deg;
        }

        // Rotate the upper arm (about its root) in toward the body, for arms held between the rest
        // angle and 105° out.
        void ArmIn(Transform upper, Transform lower, bool left, float w)
        {
            // Pulls an outward-held upper arm in toward the body about the character's forward
            // axis.
            if (w <= 0.001f) return;
            Vector3 d = lower.position - upper.position;
            if (d.sqrMagnitude < 1e-8f) return;
            d.Normalize();
            Vector3 lateral = left ? -transform.right : transform.right;
            float fwd = Vector3.Dot(d, -transform.up);
            float side = Vector3.Dot(d, lateral);
            if (side <= 0f) return; // already crossing the body

            float angle = Mathf.Atan2(side, fwd) * Mathf.Rad2Deg;
            // Arms within 14 degrees of the flank are already at rest. Arms raised past 105
            // degrees are left alone.
            if (angle <= RestAbduction || angle > 105f) return;
            float planar = Mathf.Sqrt(fwd * fwd + side * side);
            // Example: an arm at 44 degrees lying fully in the frontal plane (planar 0.9) at
            // weight 1 turns in by (44 - 14) × 0.85 = 25.5 degrees. An arm pointing mostly forward
            // has a small planar value and turns less.
            float deg = Mathf.Min((angle - RestAbduction) * 0.85f, 55f) * w * Mathf.InverseLerp(0.35f, 0.8f, planar);
            if (deg <= 0.01f) return;
            // Turns the world rotation about body forward, with the sign mirrored per side so both
            // arms move inward.
            upper.rotation = Quaternion.AngleAxis(left ? deg : -deg, transform.forward) * upper.rotation;
        }

        // Weight-blended aim of the upper arm toward a world direction.
        static void AimUpperArm(Transform upper, Transform lower, Vector3 dir, float w)
        {
            // Rotates the upper arm part of the way, by weight, from its current direction toward
            // the target.
            if (w <= 0.001f) return;
            Vector3 d = lower.position - upper.position;
            if (d.sqrMagnitude < 1e-8f) return;
            // Measures the arm's current direction from the elbow position, so the turn accounts
            // for the animated pose.
            Quaternion aim = Quaternion.FromToRotation(d.normalized, dir);
            upper.rotation = Quaternion.Slerp(Quaternion.identity, aim, Mathf.Clamp01(w)) * upper.rotation;
        }

        // ----- Cape sway: the chain partly follows the hips instead of swinging rigidly with the chest -----

        void SwayCape(in PoseState s)
        {
            // The cape needs every array it reads. Missing data makes the pass a no-op.
            if (capeBones == null || capeHips == null || capeRestLocal == null || capeHipsRel == null) return;
            // Uses the shortest of the bone and rotation arrays, so extra entries are ignored.
            int n = Mathf.Min(capeBones.Length, Mathf.Min(capeRestLocal.Length, capeHipsRel.Length));
            if (n == 0) return;

            // Buffers are rebuilt only when the bone count changes. The rebuild also resets the
            // lag so the next pass snaps.
            if (capeRigid == null || capeRigid.Length != n)
            {
                capeRigid = new Quaternion[n];
                capeLag = new Quaternion[n];
                capeAxis = new Vector3[n];
                capeLagValid = false;
                for (int i = 0; i < n; i++)
                {
                    // Each bone's axis is its child's local offset. The last bone copies the
                    // previous axis, and a single bone points down.
                    Vector3 off = i + 1 < n && capeBones[i + 1] != null ? capeBones[i + 1].localPosition
                                : i > 0 ? capeAxis[i - 1] : Vector3.down;
                    capeAxis[i] = off.sqrMagnitude > 1e-8f ? off.normalized : Vector3.down;
                }
            }
            // Start from the authored pose, then record the rigid (chest-following) rotations.
            for (int i = 0; i < n; i++)
                if (capeBones[i] != null) capeBones[i].localRotation = capeRestLocal[i];
            // Rigid rotations are captured right after the rest pose is restored, so they show
            // where the chest alone would carry each bone.
            for (int i = 0; i < n; i++) capeRigid[i] = capeBones[i] != null ? capeBones[i].rotation : Quaternion.identity;

            Quaternion hips = capeHips.rotation;
            Quaternion hipsInv = Quaternion.Inverse(hips);
            // Exponential lag relative to the hips; snaps on the first frame or when dt is not positive.
            float damp = s.dt > 0f && capeLagValid ? 1f - Mathf.Exp(-s.dt * RestAbduction) : 1f;

            // Gravity is scaled by how upright the spine stands over the hips.
            bool framed = BodyFrame(out Vector3 chestFwd, out Vector3 hipsFwd);
            // Dot of the spine direction with world up: 1 for an upright torso and lower when bent
            // over.
            float torque = framed && hipsBone != null && spineBone != null
                ? Vector3.Dot((spineBone.position - hipsBone.position).normalized, Vector3.up) : 0f;
            // Gravity fades in as the spine rises from a dot of 0.25 to 0.6. An upright dot of 0.9
            // gives full drape and 0.4 gives 0.43.
            float windup = Mathf.InverseLerp(ShapeCancelWindow, 0.6f, torque);

            // Every bone is blended toward the hips, limited in angle, draped toward down and
            // lagged in hips space.
            for (int i = 0; i < n; i++)
            {
                var b = capeBones[i];
                if (b == null) continue;
                // Bones past the end of the follow array use 0.6.
                float follow = capeHipsFollow != null && i < capeHipsFollow.Length ? capeHipsFollow[i] : 0.6f;
                // Where the bone would point if it followed the hips completely.
                Quaternion rel = hips * capeHipsRel[i];
                // The follow may not swing the bone more than capeMaxLift away from its hips-relative direction.
                Quaternion target = Quaternion.Slerp(capeRigid[i], rel, follow);
                // Measures the bone's axis under the blended and the hips-relative rotations, to
                // compare their directions.
                Vector3 followDir = target * capeAxis[i], restDir = rel * capeAxis[i];
                // A swing beyond capeMaxLift is pulled back to exactly that angle from the
                // hips-relative direction.
                if (Vector3.Angle(followDir, restDir) > capeMaxLift)
                    target = Quaternion.FromToRotation(followDir,
                        Vector3.RotateTowards(restDir, followDir, capeMaxLift * Mathf.Deg2Rad, 0f)) * target;

                // Gravity drape: lean the bone toward world-down, growing with its angle from down
                // (capeDrapeFrom..70°), without letting it swing in front of the body.
                float g = (capeGravity != null && i < capeGravity.Length ? capeGravity[i] : 0.4f) * windup;
                // Drape needs the chest and hips frames to keep the cape from swinging in front of
                // the body.
                if (framed && g > 0.001f)
                {
                    Vector3 tdir = target * capeAxis[i];
                    // A bone 47 degrees from down gets half its drape strength. Below 24 degrees
                    // it gets none.
                    g *= Mathf.InverseLerp(capeDrapeFrom, 70f, Vector3.Angle(tdir, Vector3.down));
                    // A bone pointing almost straight up is not draped.
                    if (g > 0.001f && Vector3.Dot(tdir, Vector3.down) > -0.95f)
                    {
                        // Position along the chain, 0 at the top and 1 at the end. It blends the
                        // chest and hips forward limits.
                        float pos = n > 1 ? (float)i / (n - 1) : 1f;
                        // Forward limit direction: chest forward at the top and hips forward at
                        // the bottom.
                        Vector3 floor = Vector3.Slerp(chestFwd, hipsFwd, pos).normalized;
                        // How far forward the bone already leans at rest. A backward-leaning rest
                        // keeps the limit at its current lean.
                        float rest = Mathf.Lerp(Vector3.Dot(capeRigid[i] * capeAxis[i], chestFwd),
                                                Vector3.Dot(restDir, hipsFwd), pos);
                        // The drape may not push the bone further forward than it is now, or than
                        // its rest lean when that is backward.
                        float dFloor = Mathf.Max(Vector3.Dot(tdir, floor), Mathf.Min(rest, 0f));
                        Vector3 drape = Vector3.Slerp(tdir, Vector3.down, g);
                        // A drape that would swing past the limit has its forward component
                        // capped.
                        if (Vector3.Dot(drape, floor) > dFloor)
                            drape = Vector3.ProjectOnPlane(drape, floor) + floor * dFloor;
                        if (drape.sqrMagnitude > 1e-6f)
                            target = Quaternion.FromToRotation(tdir, drape.normalized) * target;
                    }
                }

                // The result is stored relative to the hips so the lag smooths cape motion, not
                // whole-body turns.
                Quaternion local = hipsInv * target;
                // The lag keeps the blend factor from the line above. At 60 fps, dt ≈ 0.0167 gives
                // about 0.21 of the remaining distance each frame.
                if (damp < 1f) local = Quaternion.Slerp(capeLag[i], local, damp);
                capeLag[i] = local;
                // The world rotation is rebuilt from the current hips, so the cape stays attached
                // while only its sway lags.
                b.rotation = hips * local;
            }
            // Lag counts as valid only after a pass with positive dt. A snapping pass leaves the
            // next one to snap too.
            capeLagValid = s.dt > 0f;
        }

        // Chest and hips forward from the shoulder span vs the hip span (bone axes differ per rig).
        bool BodyFrame(out Vector3 chestFwd, out Vector3 hipsFwd)
        {
            // Starts from body forward so callers always get usable directions, even when it
            // returns false.
            chestFwd = transform.forward;
            hipsFwd = transform.forward;
            if (!FindArmBones()) return false;
            if (legUL == null || legUR == null || spineBone == null || hipsBone == null)
            {
                if (anim == null || !anim.isHuman) return false;
                legUL = anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                legUR = anim.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                spineBone = anim.GetBoneTransform(HumanBodyBones.Spine);
                hipsBone = anim.GetBoneTransform(HumanBodyBones.Hips);
                if (legUL == null || legUR == null || spineBone == null || hipsBone == null) return false;
            }
            Vector3 shoulders = (armUL.position + armUR.position) * 0.5f;
            // The shoulder span crossed with the spine-to-shoulders direction gives the chest
            // forward, whatever the bone axes are.
            Vector3 cf = Vector3.Cross(armUR.position - armUL.position, shoulders - spineBone.position);
            Vector3 hf = Vector3.Cross(legUR.position - legUL.position, spineBone.position - hipsBone.position);
            // Zero-length results, for example from coincident bones, report failure instead of
            // normalizing zero.
            if (cf.sqrMagnitude < 1e-8f || hf.sqrMagnitude < 1e-8f) return false;
            chestFwd = cf.normalized;
            hipsFwd = hf.normalized;
            return true;
        }

        /// <summary>Largest angle (degrees) the last cape pass moved any bone away from its rigid pose.</summary>
        public float CapeCorrection()
        {
            // Zero until the cape has run once. The comparison uses the rigid rotations captured
            // in the last pass.
            if (capeBones == null || capeRigid == null) return 0f;
            float worst = 0f;
            for (int i = 0; i < capeBones.Length && i < capeRigid.Length; i++)
                if (capeBones[i] != null) worst = Mathf.Max(worst, Quaternion.Angle(capeBones[i].rotation, capeRigid[i]));
            return worst;
        }

        // ----- Carried props: staff upright, shield on the arm, bow grip, blade rest, back items -----

        void PlaceProps(in PoseState s)
        {
            // Weights are eased only when there are props to place.
            if (uprights.Count == 0) return;
            float dt = s.dt;
            // The staff stands upright during locomotion and casts and returns to the hand grip
            // during other actions, at 7 per second.
            staffW = StepTo(staffW, s.loco || s.cast ? 1f : 0f, 7f, dt);
            // The shield lets go of its hang pose in free-arm states, and eases 1.4 times faster
            // than the others.
            shieldW = StepTo(shieldW, s.freeArm ? 0f : 1f, 7f * 1.4f, dt);
            // The bow gives up its rest pose at once when shooting starts, and eases back only in
            // locomotion.
            bowW = s.shooting ? 0f : StepTo(bowW, s.loco ? 1f : 0f, 7f, dt);
            // The staff butt plants while standing, at under 0.35 speed.
            plantW = StepTo(plantW, s.loco && s.speed < 0.35f ? 1f : 0f, 4f, dt);  // standing: staff butt planted
            bladeRestW = StepTo(bladeRestW, s.showcase ? 1f : 0f, 5f, dt);
            // The staff lean follows the cast pulse at up to 160 degrees per second. A Cast at
            // full pulse leans 28 degrees.
            castLeanDeg = StepTo(castLeanDeg, s.cast ? s.profile.lean * s.castPulse : 0f, 160f, dt);

            // Body rotation used for back items and the shield orientations.
            Quaternion body = transform.rotation;
            // Staff stands upright with a 7° forward tilt plus the cast lean.
            Quaternion staffRest = Quaternion.AngleAxis(7f + castLeanDeg, transform.right)
                                 * Quaternion.LookRotation(Vector3.up, -transform.forward);
            // Treated as ground level for planting: the root position plus 2 cm.
            Vector3 guardBase = transform.position;
            guardBase.y += 0.02f;

            // On-arm shield: blend by how far down the forearm points.
            float shieldArm = 0f;
            // How far the forearm points down, from 0.35 to 0.8 along body down. It moves the
            // shield from chest-square to hanging.
            if (shieldBone != null && leftHandBone != null)
            {
                Vector3 arm = leftHandBone.position - shieldBone.position;
                if (arm.sqrMagnitude > 1e-6f)
                    shieldArm = Mathf.InverseLerp(0.35f, 0.8f, Vector3.Dot(arm.normalized, -transform.up));
            }
            // Shield square on the chest, turned 20 degrees and tipped 4 degrees.
            Quaternion worldShield = body * Quaternion.Euler(-4f, -20f, 0f); // default square-on the chest
            // A hanging forearm turns the shield inboard to the hang yaw.
            if (shieldArm > 0f) worldShield = Quaternion.Slerp(worldShield, body * Quaternion.Euler(0f, ShieldHangYaw, 0f), shieldArm);

            // Iterates backwards so removing dead entries keeps later indices valid.
            for (int i = uprights.Count - 1; i >= 0; i--)
            {
                var u = uprights[i];
                if (u.t == null || u.socket == null) { uprights.RemoveAt(i); continue; }
                // Back items follow the body's rotation and a body-space offset from the spine
                // socket, ignoring the socket's own rotation.
                if (u.kind == PropKind.Back)
                {
                    u.t.rotation = body * Quaternion.Euler(u.euler) * u.localRot;
                    u.t.position = u.socket.position + body * u.attachPos;
                    continue;
                }
                // The animated hand pose of the prop is where every blend starts.
                Quaternion handRot = u.socket.rotation * u.localRot;
                Vector3 handPos = u.socket.TransformPoint(u.attachPos);
                if (u.kind == PropKind.Bow)
                {
                    // Bows have their own rest and cant logic.
                    PlaceBow(u, handRot, handPos, s.freeArm, s.shooting);
                    continue;
                }
                if (u.kind == PropKind.Blade)
                {
                    // Blades rest pointing down and slightly forward during the showcase.
                    if (bladeRestW <= 0.001f)
                    {
                        // Outside the showcase a blade just rides the hand.
                        u.t.SetPositionAndRotation(handPos, handRot);
                        continue;
                    }
                    // Rest direction for the blade: down, 0.45 forward and 0.12 to the right,
                    // normalized.
                    Vector3 restDir = (-transform.up + transform.forward * 0.45f + transform.right * 0.12f).normalized;
                    Vector3 restUp = Vector3.ProjectOnPlane(u.socket.rotation * Vector3.up, restDir);
                    // When the socket's up lies along the rest direction, body forward is used as
                    // the up reference.
                    if (restUp.sqrMagnitude < 1e-6f) restUp = transform.forward;
                    Quaternion restRot = Quaternion.LookRotation(restDir, restUp);
                    // The rest position keeps the attachment offset, rotated into the rest frame.
                    Blend(u, handPos, handRot, u.socket.position + restRot * u.attachPos, restRot * u.localRot, bladeRestW);
                }
                else if (u.kind == PropKind.Shield)
                {
                    // The shield sits ShieldGripStandOff ahead of the socket, body-forward, and follows the
                    // left hand as the forearm hangs down.
                    Vector3 hold = u.socket.position + body * new Vector3(0f, 0f, ShieldGripStandOff * (1f - shieldArm));
                    // As the forearm hangs, the hold point moves toward the left hand socket,
                    // ShieldGripStandOff ahead along the shield's face.
                    if (shieldArm > 0.001f && leftSocket != null && leftSocket != transform)
                        hold = Vector3.Lerp(hold, leftSocket.position + worldShield * Vector3.forward * ShieldGripStandOff, shieldArm);
                    // The shield blends between its hand pose and the body-set pose by shieldW, so
                    // free-arm states give it back to the hand.
                    Blend(u, handPos, handRot, hold + worldShield * u.attachPos, worldShield * u.localRot, shieldW);
                }
                else
                {
                    // Staff: held upright over the hand.
                    Vector3 upPos = u.socket.position + staffRest * u.attachPos;
                    // Plant the butt on the ground when standing and the correction is small.
                    if (plantW > 0.001f && u.bottomZ < -0.05f)
                    {
                        // Staff axis and the height its lowest point reaches with the current
                        // attachment.
                        Vector3 axis = staffRest * Vector3.forward;
                        // Socket height plus the axis rise over bottomZ, which is negative, gives
                        // the estimated butt height.
                        float floor = u.socket.position.y + axis.y * u.bottomZ;
                        // Distance along the staff that puts the butt on the ground. A staff
                        // tilted further than about 60 degrees from up gets 1, which falls outside
                        // the window below.
                        float extra = axis.y > 0.5f ? (guardBase.y - floor) / axis.y : 1f;
                        // Only small corrections apply: between 0.4 m down and 0.15 m up along the
                        // axis. Larger gaps leave the staff where it is.
                        if (extra >= -0.4f && extra <= 0.15f) upPos += axis * (extra * plantW);
                    }
                    // Staff pose blended by staffW, so action states give it back to the hand.
                    Blend(u, handPos, handRot, upPos, staffRest * u.localRot, staffW);
                }
            }
        }

        /// <summary>
        /// Weights at the ends snap to either pose exactly and skip the interpolation.
        /// </summary>
        static void Blend(Upright u, Vector3 handPos, Quaternion handRot, Vector3 upPos, Quaternion upRot, float w)
        {
            if (w <= 0.001f) { u.t.SetPositionAndRotation(handPos, handRot); return; }
            if (w >= 0.999f) { u.t.SetPositionAndRotation(upPos, upRot); return; }
            u.t.SetPositionAndRotation(Vector3.Lerp(handPos, upPos, w), Quaternion.Slerp(handRot, upRot, w));
        }

        // Bow at rest: limbs tilted slightly off vertical with the string toward the body, then the limb
        // cant is clamped to bowMaxCant around the grip.
        void PlaceBow(Upright u, Quaternion handRot, Vector3 handPos, bool freeArm, bool shooting)
        {
            // Free-arm and shooting states keep the bow exactly as the hand holds it.
            Quaternion rot = handRot;
            Vector3 pos = handPos;
            if (!freeArm && !shooting)
            {
                // World scale applied to the mesh grip offset, so scaled bows still meet the
                // socket at their grip.
                Vector3 scl = u.t.lossyScale;
                if (bowW > 0.001f)
                {
                    // The rest pose puts the bow's grip point on the socket.
                    Vector3 head = u.socket.position;
                    // Rest limb axis: world up tipped 13 degrees about body right and 6 degrees
                    // about body forward.
                    Vector3 restStr = Quaternion.AngleAxis(6f, transform.forward) * Quaternion.AngleAxis(13f, transform.right) * Vector3.up;
                    // The string side faces the character's root, measured horizontally and
                    // projected off the limb axis.
                    Vector3 sight = transform.position - head;
                    sight.y = 0f;
                    Vector3 toHead = Vector3.ProjectOnPlane(sight, restStr);
                    // When the socket sits almost over the root (under 5 cm horizontally), body
                    // backward is used.
                    if (toHead.sqrMagnitude < 0.0025f) toHead = -transform.forward;
                    // meshInv changes from the mesh frame to the bow's transform, so the limb and
                    // string axes line up with the rest frame.
                    Quaternion restRot = LimbFrame(restStr, toHead) * u.meshInv;
                    // Places the transform so the scaled grip point lands on the socket.
                    Vector3 restPos = head - restRot * Vector3.Scale(u.grip, scl);
                    if (bowW >= 0.999f) { rot = restRot; pos = restPos; }
                    else
                    {
                        rot = Quaternion.Slerp(handRot, restRot, bowW);
                        pos = Vector3.Lerp(handPos, restPos, bowW);
                    }
                }

                // The bow's world limb axis, compared against whichever of up or down it points
                // toward.
                Vector3 limb = rot * u.meshL;
                Vector3 up = Vector3.Dot(limb, Vector3.up) >= 0f ? Vector3.up : Vector3.down;
                if (Vector3.Angle(limb, up) > bowMaxCant + 0.01f)
                {
                    // The cant correction pivots about the grip, so the position is recomputed to
                    // keep the grip in place.
                    Vector3 grip = pos + rot * Vector3.Scale(u.grip, scl);
                    rot = Quaternion.FromToRotation(limb, Vector3.RotateTowards(up, limb, bowMaxCant * Mathf.Deg2Rad, 0f)) * rot;
                    pos = grip - rot * Vector3.Scale(u.grip, scl);
                }
            }
            u.t.SetPositionAndRotation(pos, rot);
        }

        // Bow telemetry: limb tilt off vertical, string direction vs the right hand, and grip height.
        public bool MeasureBow(out float limbTilt, out float stringToHand, out float gripHeight)
        {
            // A stringToHand of -1 means the angle could not be measured. The method returns false
            // when no bow is attached.
            limbTilt = 0f; stringToHand = -1f; gripHeight = 0f;
            foreach (var u in uprights)
            {
                if (u.kind != PropKind.Bow || u.t == null) continue;
                Vector3 limb = u.t.rotation * u.meshL;
                // Tilt is taken against up or down, whichever the limb points toward, so a flipped
                // bow still reads near zero.
                limbTilt = Vector3.Angle(limb, Vector3.Dot(limb, Vector3.up) >= 0f ? Vector3.up : Vector3.down);
                Vector3 grip = u.t.TransformPoint(u.grip);
                Vector3 strSelf = Vector3.ProjectOnPlane(u.t.rotation * u.meshS, Vector3.up);
                Vector3 toHand = rightHandBone != null ? Vector3.ProjectOnPlane(rightHandBone.position - grip, Vector3.up) : Vector3.zero;
                if (strSelf.sqrMagnitude > 1e-6f && toHand.sqrMagnitude > 1e-6f)
                    stringToHand = Vector3.Angle(strSelf, toHand);
                // Grip height above this object's origin.
                gripHeight = grip.y - transform.position.y;
                return true;
            }
            return false;
        }

        // ----- Character showcase: idle pose + Animator 'Showcase' state on the unscaled clock -----

        public bool InShowcase => showcaseActive;

        /// <summary>Switches to the Showcase Animator state. <paramref name="snap"/> plays frame zero
        /// immediately instead of crossfading. Returns false without an animator controller.</summary>
        public bool BeginShowcase(bool snap = false)
        {
            // Returns false without a controller. The saved modes are left untouched in that case.
            EnsureReady();
            if (anim == null) anim = GetComponent<Animator>();
            if (anim == null || anim.runtimeAnimatorController == null) return false;
            // Modes are saved only on the first entry, so repeated calls keep the original values
            // for EndShowcase.
            if (!showcaseActive) { savedUpdateMode = anim.updateMode; savedCulling = anim.cullingMode; }
            showcaseActive = true;
            // The showcase animates on unscaled time and even when off-screen; EndShowcase restores both.
            anim.updateMode = AnimatorUpdateMode.UnscaledTime;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // A paused or nearly stopped animator is restarted at normal speed.
            if (anim.speed < 0.5f) anim.speed = 1f;
            // An uninitialized animator is rebound and snapped.
            bool rebind = !anim.isInitialized;
            // An uninitialized animator is rebound and always snapped, since there is no pose to
            // crossfade from.
            if (rebind) { anim.Rebind(); snap = true; }
            // Rebuild the parameter cache before resetting the parameters.
            animParams.Clear();
            // Forcing a rescan lets SyncAnimator write style and grips against the current
            // controller.
            cachedCtrl = null;
            SyncAnimator();
            // Clear triggers, stop locomotion and raise the Showcase flag.
            foreach (var pr in anim.parameters)
            {
                // Triggers are cleared so queued actions do not fire over the pose. Speed goes to
                // 0 and the Showcase bool is raised when present.
                if (pr.type == AnimatorControllerParameterType.Trigger)
                    anim.ResetTrigger(pr.nameHash);
                else if (pr.nameHash == SpeedHash && pr.type == AnimatorControllerParameterType.Float)
                    anim.SetFloat(SpeedHash, 0f);
                else if (pr.nameHash == ShowcaseHash && pr.type == AnimatorControllerParameterType.Bool)
                    anim.SetBool(ShowcaseHash, true);
            }
            // Fall back to Locomotion when the controller has no Showcase state.
            int start = anim.HasState(0, ShowcaseHash) ? ShowcaseHash : LocomotionHash;
            // A snap plays frame zero, sends upper layers to Empty, evaluates with Update(0) so
            // the pose exists now, and makes the next ReadPose snap the eased weights.
            if (snap) { anim.Play(start, 0, 0f); for (int li = 1; li < anim.layerCount; li++) if (anim.HasState(li, EmptyHash)) anim.Play(EmptyHash, li, 0f); anim.Update(0f); snapNext = true; }
            else
            {
                // Otherwise layer 0 fades in over 0.2 s and upper layers fade to Empty over 0.15
                // s.
                anim.CrossFadeInFixedTime(start, 0.2f, 0);
                for (int li = 1; li < anim.layerCount; li++)
                    if (anim.HasState(li, EmptyHash)) anim.CrossFadeInFixedTime(EmptyHash, 0.15f, li);
            }
            return true;
        }

        public void EndShowcase()
        {
            // A second call, or one without a showcase, does nothing.
            if (!showcaseActive) return;
            showcaseActive = false;
            // Restore the animator's update and culling modes.
            if (anim == null) return;
            // Modes are restored even when the controller has since been removed.
            anim.updateMode = savedUpdateMode;
            anim.cullingMode = savedCulling;
            // Only the Showcase flag is cleared. Triggers and Speed are left to the normal game
            // update.
            if (anim.runtimeAnimatorController == null) return;
            foreach (var p in anim.parameters)
                if (p.nameHash == ShowcaseHash && p.type == AnimatorControllerParameterType.Bool)
                    anim.SetBool(ShowcaseHash, false);
        }

        // ========================= model assembly =========================

        GameObject SpawnPart(EquipSlot slot, GameObject prefab, Material[] mats, Color tint, string swapFrom, Material swapTo)
        {
            // Named Part_ plus the slot so EnsureReady can adopt it again. AttachPermanent renames
            // it.
            var go = new GameObject("Part_" + slot);
            go.transform.SetParent(transform, false);
            go.layer = gameObject.layer;

            // A temporary instance supplies the meshes and bone names. It is destroyed at the end.
            var inst = Instantiate(prefab);
            inst.SetActive(true);
            // Only skinned meshes are copied. Other renderers on the prefab are dropped with the
            // temporary instance.
            foreach (var src in inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Copy each skinned mesh onto the shared skeleton, matching bones by name.
                var copy = new GameObject(src.name);
                copy.transform.SetParent(go.transform, false);
                copy.layer = gameObject.layer;
                var r = copy.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = src.sharedMesh;
                var srcBones = src.bones;
                var map = new Transform[srcBones.Length];
                // Each source bone is mapped to the game skeleton by name, so the copy deforms
                // with the shared rig.
                for (int b = 0; b < srcBones.Length; b++) map[b] = Remap(srcBones[b]);
                r.bones = map;
                var mappedRoot = Remap(src.rootBone);
                // A root bone with no match falls back to the skeleton root.
                r.rootBone = mappedRoot != null ? mappedRoot : skeletonRoot;
                // Bounds are copied and offscreen updates are off, so culling uses the source's
                // bounds.
                r.localBounds = src.localBounds;
                r.updateWhenOffscreen = false;
                r.quality = SkinQuality.Bone4;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                r.receiveShadows = true;

                // Explicit materials override the prefab's own; a shorter list repeats its last entry.
                var sharedMats = src.sharedMaterials;
                // Equal counts replace the list outright. Otherwise, three slots with two
                // materials give [m0, m1, m1].
                if (mats != null && mats.Length > 0)
                {
                    if (mats.Length == sharedMats.Length) sharedMats = mats;
                    else
                    {
                        sharedMats = new Material[src.sharedMaterials.Length];
                        for (int i = 0; i < sharedMats.Length; i++) sharedMats[i] = mats[Mathf.Min(i, mats.Length - 1)];
                    }
                }
                // Material swap; clone the array so the shared one is never written through.
                if (!string.IsNullOrEmpty(swapFrom) && swapTo != null)
                {
                    // The array is cloned before the swap so it never writes into the list passed
                    // in or the prefab's own list.
                    sharedMats = (Material[])sharedMats.Clone();
                    for (int i = 0; i < sharedMats.Length; i++)
                        if (sharedMats[i] != null && sharedMats[i].name == swapFrom) sharedMats[i] = swapTo;
                }
                r.sharedMaterials = sharedMats;
                // Skin materials on the new part get the shared tinted clones.
                ApplySkinToRenderer(r);
                // A non-white tint goes through the property block, leaving shared materials
                // untouched.
                if (tint != Color.white) { r.GetPropertyBlock(Mpb); Mpb.SetColor(BaseColorId, tint); r.SetPropertyBlock(Mpb); }
            }
            // Only the copied renderers under the holder remain.
            Kill(inst);
            return go;
        }

        // Remap a source bone to the game skeleton by name, falling back up the ancestor chain.
        Transform Remap(Transform b)
        {
            // A bone missing from the skeleton binds to its nearest named ancestor that exists. If
            // none exists, it binds to the skeleton root.
            if (b == null) return null;
            for (var t = b; t != null; t = t.parent)
                if (bones.TryGetValue(t.name, out var m)) return m;
            return skeletonRoot;
        }

        // ----- Weapon direction calibration from the mesh bounds -----

        // Bounds of the prefab's meshes in the prefab root's local frame, from each mesh's 8 transformed corners.
        static bool LocalBounds(GameObject prefab, out Bounds b)
        {
            // Returns false with default bounds when the prefab has no meshes.
            b = default;
            bool any = false;
            var toLocal = prefab.transform.worldToLocalMatrix;
            foreach (var f in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                var sb = f.sharedMesh.bounds;
                // Maps each mesh's local space into the prefab root's space.
                Matrix4x4 m = toLocal * f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick min or max on x, y and z, giving all 8 corners.
                    var p = m.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? sb.min.x : sb.max.x,
                        (i & 2) == 0 ? sb.min.y : sb.max.y,
                        (i & 4) == 0 ? sb.min.z : sb.max.z));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return any;
        }

        static void SortedAxes(Vector3 size, out int longA, out int midA, out int thinA)
        {
            // Axes sorted by size, largest first. A size of (0.1, 1.2, 0.4) gives long = y, mid =
            // z and thin = x.
            int[] a = { 0, 1, 2 };
            System.Array.Sort(a, (x, y) => size[y].CompareTo(size[x]));
            longA = a[0]; midA = a[1]; thinA = a[2];
        }

        static Vector3 Axis(int a) { var u = Vector3.zero; u[a] = 1f; return u; }

        // Bow mesh: the longest bounds axis runs along the limbs, the middle one toward the string side;
        // the grip sits opposite the string.
        static bool BowMesh(GameObject prefab, out Vector3 L, out Vector3 S, out Vector3 grip, out Quaternion meshFrame)
        {
            // The outputs default to forward, right and origin when the prefab has no meshes.
            L = Vector3.forward; S = Vector3.right; grip = Vector3.zero; meshFrame = Quaternion.identity;
            if (!LocalBounds(prefab, out var b)) return false;
            SortedAxes(b.size, out int iL, out int iS, out _);
            L = Axis(iL); S = Axis(iS);
            // The string axis points toward the side where the bounds centre sits off the origin.
            if (b.center[iS] < 0f) S = -S;
            // The grip sits 75% of the half-width back from the centre on the other side. A centre
            // of 0.04 with an extent of 0.05 gives 0.0025.
            grip = b.center - S * (b.extents[iS] * 0.75f);
            // Mesh frame with forward along the limbs and right along the string side.
            meshFrame = Quaternion.LookRotation(L, Vector3.Cross(L, S));
            return true;
        }

        // Frame whose forward runs along `limb` with the string side as close to `stringSide` as the
        // plane allows.
        static Quaternion LimbFrame(Vector3 limb, Vector3 stringSide)
        {
            // A zero limb falls back to forward.
            Vector3 x = limb.sqrMagnitude > 1e-8f ? limb.normalized : Vector3.forward;
            Vector3 z = Vector3.ProjectOnPlane(stringSide, x);
            // A string side along the limb is replaced by up, or by right when the limb is nearly
            // vertical.
            if (z.sqrMagnitude < 1e-6f) z = Vector3.ProjectOnPlane(Mathf.Abs(x.y) < 0.9f ? Vector3.up : Vector3.right, x);
            z.Normalize();
            // With forward x and up x × z, the frame's right axis is z, so the string side becomes
            // local right.
            return Quaternion.LookRotation(x, Vector3.Cross(x, z));
        }

        // Bow grip in the hand socket: the mesh frame aligned to the socket's limb and string
        // directions, with the grip point on the socket.
        static bool BowGrip(GameObject prefab, float scale, Vector3 limbSock, Vector3 stringSock,
                            out Quaternion rot, out Vector3 pos)
        {
            rot = Quaternion.identity;
            pos = Vector3.zero;
            // Fails when the prefab has no meshes, and the bow then keeps its definition pose.
            if (!BowMesh(prefab, out var _, out var _, out var grip, out var meshFrame)) return false;
            // Maps the mesh frame onto the socket's limb and string frame.
            rot = LimbFrame(limbSock, stringSock) * Quaternion.Inverse(meshFrame);
            // Offsets the bow so the scaled, rotated grip point lands on the socket origin.
            pos = -(rot * (grip * scale));
            return true;
        }

        // Socket-space Z of the staff's lowest bounds corner (0 when nothing pokes below the socket).
        static float StaffBottom(GameObject prefab, Transform inst)
        {
            // A prefab without meshes reports 0, and planting is then skipped.
            if (!LocalBounds(prefab, out var b)) return 0f;
            // The instance's local transform carries the bounds into socket space.
            Matrix4x4 m = Matrix4x4.TRS(inst.localPosition, inst.localRotation, inst.localScale);
            float minZ = float.MaxValue;
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z));
                minZ = Mathf.Min(minZ, p.z);
            }
            // A lowest corner at -0.9 returns -0.9. A staff entirely above the socket returns 0.
            return minZ < 0f ? minZ : 0f;
        }

        // Socket-space direction from the hand bone toward the socket, in the socket's XY plane.
        static Vector3 FingersInSocket(Transform socket)
        {
            // A socket at the bone origin gives no direction, so right is used.
            if (socket == null || socket.localPosition.sqrMagnitude < 1e-8f) return Vector3.right;
            // The socket's offset from the hand bone, expressed in the socket's own frame.
            Vector3 f = Quaternion.Inverse(socket.localRotation) * socket.localPosition.normalized;
            f = Vector3.ProjectOnPlane(f, Vector3.forward); // (0,0,1) in socket space
            return f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.right;
        }

        // Forearm shield: the thinnest bounds axis is the face normal, the longest runs along the arm;
        // the back face sits on the mount.
        static bool ShieldGrip(GameObject prefab, float scale, out Quaternion rot, out Vector3 pos)
        {
            // Defaults to identity at the origin when the prefab has no meshes.
            rot = Quaternion.identity;
            pos = Vector3.zero;
            if (!LocalBounds(prefab, out var b)) return false;
            SortedAxes(b.size, out int iL, out _, out int iT);
            Vector3 T = Axis(iT);
            // The face normal points toward the side the bounds centre sits on.
            if (b.center[iT] < 0f) T = -T;
            Vector3 L = Axis(iL);
            // Turns the face normal onto socket forward and the long axis onto socket up.
            rot = Quaternion.Inverse(Quaternion.LookRotation(T, L));
            // Puts the back face's centre, scaled, on the mount origin.
            pos = -(rot * ((b.center - T * b.extents[iT]) * scale));
            return true;
        }

        GameObject SpawnAttachment(EquipSlot slot, ItemDefinition def, ItemInstance item = null)
        {
            bool shield = def.type == ItemType.Shield;
            bool bow = def.type == ItemType.Weapon && def.weaponClass == WeaponClass.Bow;
            // hand socket by default; shields may ride the forearm mount instead.
            var socket = def.attachToLeftHand || slot == EquipSlot.OffHand ? leftSocket : rightSocket;
            // The forearm mount is used only for shields, when enabled and when the mount is a
            // real bone child.
            bool armMounted = shield && shieldOnForearm && shieldMount != null && shieldMount != transform;
            if (armMounted) socket = shieldMount;
            // The instance is parented to the socket, so it follows the hand bone when nothing
            // else places it.
            var inst = Instantiate(def.visualPrefab, socket);
            inst.SetActive(true);
            // Named Attach_ plus the slot so EnsureReady can adopt it again.
            inst.name = "Attach_" + slot;
            // The attach scale multiplies the prefab's own scale.
            inst.transform.localScale = def.visualPrefab.transform.localScale * def.attachScale;
            inst.transform.localPosition = def.attachPos;
            // The definition's rotation is applied on top of the prefab's own rotation.
            inst.transform.localRotation = Quaternion.Euler(def.attachEuler) * def.visualPrefab.transform.localRotation;
            // A forearm shield ignores the definition pose and uses the bounds-derived mount pose.
            if (armMounted && ShieldGrip(def.visualPrefab, def.attachScale, out var sGrip, out var sPos))
            {
                inst.transform.localRotation = sGrip;
                inst.transform.localPosition = sPos;
            }
            else if (bow)
            {
                Quaternion bGrip;
                Vector3 bPos;
                // Calibrated axes win. Otherwise the bow aims along socket forward, with the
                // string opposite the finger direction.
                if (BowGrip(def.visualPrefab, def.attachScale, bowCalibrated ? bowLimbAxis : Vector3.forward,
                            bowCalibrated ? bowStringDir : -FingersInSocket(socket), out bGrip, out bPos))
                {
                    inst.transform.localRotation = bGrip;
                    inst.transform.localPosition = bPos;
                }
            }
            // Colliders are stripped. In the editor they go at once, since deferred Destroy is
            // only allowed in play mode.
            if (Application.isPlaying) foreach (var col in inst.GetComponentsInChildren<Collider>()) Destroy(col);
            else foreach (var col in inst.GetComponentsInChildren<Collider>()) DestroyImmediate(col);
            // Matches the character's layer on the whole attachment.
            GameLayers.SetLayerRecursive(inst, gameObject.layer);

            // Explicit materials replace a renderer's materials when the counts match.
            if (def.visualMaterials != null && def.visualMaterials.Length > 0)
                foreach (var r in inst.GetComponentsInChildren<Renderer>())
                {
                    // Renderers whose material count differs keep their own materials.
                    if (r.sharedMaterials.Length == def.visualMaterials.Length) r.sharedMaterials = def.visualMaterials;
                }

            if (def.tint != Color.white) Tint(inst, def.tint);
            // Staff-type props are posed upright each frame. Bows use their own entry instead.
            if (def.upright && !bow)
            {
                uprights.Add(new Upright { t = inst.transform, socket = socket, localRot = inst.transform.localRotation, attachPos = inst.transform.localPosition, kind = PropKind.Staff, bottomZ = StaffBottom(def.visualPrefab, inst.transform) });
            }
            // Bows are tracked with the mesh axes PlaceBow needs for its rest pose and cant limit.
            if (bow && BowMesh(def.visualPrefab, out var meshL, out var meshS, out var bowGripPoint, out var meshFrame))
            {
                uprights.Add(new Upright {
                    t = inst.transform, socket = socket,
                    localRot = inst.transform.localRotation, attachPos = inst.transform.localPosition,
                    kind = PropKind.Bow,
                    meshL = meshL, meshS = meshS, grip = bowGripPoint, meshInv = Quaternion.Inverse(meshFrame)
                });
            }
            // A forearm shield gets the hanging and chest poses from PlaceProps.
            if (armMounted) uprights.Add(new Upright { t = inst.transform, socket = socket, localRot = inst.transform.localRotation, attachPos = inst.transform.localPosition, kind = PropKind.Shield });
            // One-handed swords and daggers in the right hand take the showcase rest pose.
            if (slot == EquipSlot.MainHand && socket == rightSocket &&
                (def.weaponClass == WeaponClass.OneHanded || def.weaponClass == WeaponClass.Dagger))
                uprights.Add(new Upright { t = inst.transform, socket = socket, localRot = inst.transform.localRotation, attachPos = inst.transform.localPosition, kind = PropKind.Blade });
            // The tip glow is created only in play mode.
            if (def.tipGlow && Application.isPlaying)
                VfxFactory.StaffOrb(inst.transform, def.tipLocal, def.glowColor, def.tier);

            if (slot == EquipSlot.MainHand)
            {
                // Two-handed weapons and spears: the left hand grips further down the shaft (IK target).
                if ((def.weaponClass == WeaponClass.TwoHanded || def.weaponClass == WeaponClass.Spear) && rightHandBone != null && leftHandBone != null)
                {
                    // Left-hand target named after the left grip layer, placed down the shaft from
                    // the socket.
                    var grip = new GameObject(GripLayerLName).transform;
                    grip.SetParent(socket, false);
                    // Spears grip 0.34 m down the socket's Z axis and two-handed weapons 0.15 m.
                    grip.localPosition = new Vector3(0f, 0f, def.weaponClass == WeaponClass.Spear ? -0.34f : -0.15f);
                    // Rotated so the hand faces along the shaft with its up axis flipped.
                    grip.localRotation = Quaternion.LookRotation(Vector3.forward, -Vector3.up);
                    gripL = grip;
                }
            }

            if (slot == EquipSlot.MainHand)
            {
                // Weapon aura: high upgrade level first, then a socketed gem, then a legendary power.
                Color auraColor = Color.white;
                // Aura tier. An item with no aura source gets no aura.
                int auraTier = 1;
                bool hasAura = false;
                // Upgrade level comes first: +7 is blue at tier 3, +8 gold at tier 4, and +9 or
                // higher pink at tier 5.
                if (item != null && item.upgrades >= 7)
                {
                    hasAura = true;
                    if (item.upgrades == 7) { auraColor = new Color(0.12f, 0.88f, 1f); auraTier = 3; }          // +7 blue
                    else if (item.upgrades == 8) { auraColor = new Color(1f, 0.82f, 0.15f); auraTier = 4; }     // +8 gold
                    else { auraColor = new Color(1f, 0.22f, 0.75f); auraTier = 5; }                             // +9 pink
                }
                else if (item != null && item.socketedGems != null && item.socketedGems.Count > 0)
                {
                    // Only the first socketed gem sets the aura. An unknown gem leaves the weapon
                    // without one.
                    var g = GemSystem.Get(item.socketedGems[0]);
                    if (g != null)
                    {
                        hasAura = true;
                        auraColor = g.color;
                        // Gem tier plus one, clamped to 1..4.
                        auraTier = Mathf.Clamp((int)g.tier + 1, 1, 4);
                    }
                }
                else if (item != null && !string.IsNullOrEmpty(item.power))
                {
                    // A legendary power gives a tier-3 aura in the power's colour.
                    hasAura = true;
                    auraColor = PowerAuraColor(item.power);
                    auraTier = 3;
                }
                if (hasAura) VfxFactory.WeaponAura(inst.transform, auraColor, auraTier);

                // Trail tip: 94% of the way to the mesh corner farthest from the socket.
                if (def.weaponClass != WeaponClass.Bow)
                {
                    // Searches the weapon's mesh corners for the one farthest from the socket.
                    Vector3 best = inst.transform.position;
                    float bestD = -1f;
                    foreach (var f in inst.GetComponentsInChildren<MeshFilter>())
                    {
                        if (f.sharedMesh == null) continue;
                        var b = f.sharedMesh.bounds;
                        for (int i = 0; i < 8; i++)
                        {
                            var wP = f.transform.TransformPoint(new Vector3(
                                (i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                            float d = (wP - socket.position).sqrMagnitude;
                            if (d > bestD) { bestD = d; best = wP; }
                        }
                    }
                    // The trail tip is 94% of the way from the socket to that corner, so a corner
                    // 1 m away gives a tip at 0.94 m.
                    var tipWorld = Vector3.Lerp(socket.position, best, 0.94f);
                    Color colC = hasAura ? auraColor : Color.white;
                    // The trail takes the aura colour when there is one, and white otherwise.
                    weaponTrail = VfxFactory.WeaponTrail(inst.transform, inst.transform.InverseTransformPoint(tipWorld), colC);
                }
            }

            // Back items (shields / capes): visual only, tracked by their socket on the body.
            if (def.backPrefab != null)
            {
                // The first spine bone found by these names, or this transform as a last resort.
                var spine = GetBone("spine_03") ?? GetBone("Spine_03") ?? GetBone("spine_02") ?? GetBone("Spine_02") ?? transform;
                // Back items hang under this transform. PlaceProps moves them onto the spine every
                // frame.
                var back = Instantiate(def.backPrefab, transform);
                back.SetActive(true);
                back.name = "Back_" + slot;
                // The back scale multiplies the back prefab's own scale.
                back.transform.localScale = def.backPrefab.transform.localScale * def.backScale;
                foreach (var col in back.GetComponentsInChildren<Collider>()) if (Application.isPlaying) Destroy(col); else DestroyImmediate(col);
                GameLayers.SetLayerRecursive(back, gameObject.layer);
                // An earlier back item for the slot is removed with its entry before the new one
                // is recorded.
                if (backSpawned.TryGetValue(slot, out var old) && old != null) { uprights.RemoveAll(u => u.t == old.transform); Kill(old); }
                backSpawned[slot] = back;
                // The back entry stores a body-space offset and rotation that PlaceProps composes
                // with the body each frame.
                uprights.Add(new Upright
                {
                    t = back.transform, socket = spine,
                    localRot = def.backPrefab.transform.localRotation,   // default: asset rotation (capes)
                    attachPos = def.backPos,                    // body-local for back items
                    kind = PropKind.Back,
                    euler = def.backEuler // rotation composed with the body each frame
                });
            }
            return inst;
        }

        // Legendary power -> aura color.
        public static Color PowerAuraColor(string power) => power switch
        {
            "burn" => new Color(1f, 0.45f, 0.12f),
            "frost" => new Color(0.4f, 0.85f, 1f),
            "chain" => new Color(1f, 0.95f, 0.35f),
            "leech" => new Color(0.9f, 0.1f, 0.25f),
            "executioner" => new Color(0.95f, 0.12f, 0.08f),
            "stormcaller" => new Color(1f, 0.86f, 0.18f),
            "thorns" => new Color(0.55f, 0.72f, 0.28f),
            "haste" => new Color(0.35f, 1f, 0.75f),
            "second_wind" => new Color(0.55f, 1f, 0.6f),
            "bulwark" => new Color(0.72f, 0.78f, 0.88f),
            "greed" => new Color(1f, 0.8f, 0.2f),
            "whirl_vortex" => new Color(1f, 0.6f, 0.18f),
            "quake_fissure" => new Color(1f, 0.48f, 0.12f),
            "charge_quake" => new Color(0.9f, 0.74f, 0.45f),
            "meteor_shower" => new Color(1f, 0.38f, 0.06f),
            "frost_shatter" => new Color(0.55f, 0.9f, 1f),
            "split_fireball" => new Color(1f, 0.52f, 0.1f),
            "venom_bloom" => new Color(0.42f, 0.95f, 0.18f),
            "volley_storm" => new Color(0.62f, 1f, 0.55f),
            "roll_arrows" => new Color(0.95f, 0.96f, 1f),
            _ => new Color(0.85f, 0.5f, 1f), // unknown power: purple
        };

        // Action root motion: the swing's own horizontal footwork moves the character controller.
        void OnAnimatorMove()
        {
            // With OnAnimatorMove present the Animator does not move the object itself. Only this
            // method applies root motion.
            if (!Application.isPlaying || !actionRootMotion) return;
            // Only reached if this runs before Awake.
            if (!rootCcSearched)
            {
                rootCcSearched = true;
                rootCc = GetComponentInParent<CharacterController>();
                rootSkills = GetComponentInParent<SkillExecutor>();
            }
            // Without an active character controller there is nothing to move.
            if (rootCc == null || !rootCc.enabled) return;
            // Dashes own the capsule; casts in place must not slide the model.
            if (rootSkills != null && rootSkills.IsDashing) return;
            // In-place casts keep the capsule still.
            if (rootSkills != null && rootSkills.CastInPlace) return;
            if (ikAnimator == null) ikAnimator = GetComponent<Animator>();
            var an = ikAnimator;
            // A dead body does not move.
            if (an == null || (health != null && health.IsDead)) return;
            // Only the action states move the capsule, never locomotion.
            var st = an.GetCurrentAnimatorStateInfo(0);
            // Only listed action states move the capsule. Locomotion speed stays code-driven.
            if (!RootMotionStates.Contains(st.shortNameHash)) return;
            Vector3 delta = an.deltaPosition;
            // Height is dropped, so root motion never lifts or sinks the character.
            delta.y = 0f;
            float sq = delta.sqrMagnitude;
            // A step over 0.09 squared (0.3 m in one frame) is treated as a clip wrap and skipped.
            if (sq < 1e-8f || sq > 0.09f) return;   // no movement / a jump across the clip wrap
            // A small downward push keeps the controller grounded.
            rootCc.Move(delta * rootMotionScale + Vector3.down * 0.02f);
        }

        // ----- IK: left-hand grip and foot placement -----

        // Share of the current animation weight that comes from chibi-retargeted clips.
        float ChibiWeight(Animator a)
        {
            // Without chibi clips the weight is 0 and foot IK runs at full strength.
            if (chibiClips == null || chibiClips.Length == 0) return 0f;
            // The lookup set is built on first use.
            if (chibiSet == null)
            {
                chibiSet = new HashSet<AnimationClip>();
                foreach (var clip in chibiClips) if (clip != null) chibiSet.Add(clip);
            }
            float chibi = 0f, total = 0f;
            // During a transition, current clips count by (1 - t) and next clips by t.
            bool blending = a.IsInTransition(0);
            float t = blending ? Mathf.Clamp01(a.GetAnimatorTransitionInfo(0).normalizedTime) : 0f;
            a.GetCurrentAnimatorClipInfo(0, clipScratch);
            for (int i = 0; i < clipScratch.Count; i++)
            {
                var info = clipScratch[i];
                // Example at t = 0.4: a current chibi clip contributes 0.6 and a next normal clip
                // 0.4, giving a share of 0.6.
                float w = info.weight * (1f - t);
                total += w;
                if (info.clip != null && chibiSet.Contains(info.clip)) chibi += w;
            }
            if (blending)
            {
                a.GetNextAnimatorClipInfo(0, clipScratch);
                for (int i = 0; i < clipScratch.Count; i++)
                {
                    var info = clipScratch[i];
                    float w = info.weight * t;
                    total += w;
                    if (info.clip != null && chibiSet.Contains(info.clip)) chibi += w;
                }
            }
            // No weight at all returns 0 instead of dividing by zero.
            return total > 0.0001f ? Mathf.Clamp01(chibi / total) : 0f;
        }

        void OnAnimatorIK(int layer)
        {
            // Grip and foot IK need a humanoid animator.
            if (ikAnimator == null) ikAnimator = GetComponent<Animator>();
            if (ikAnimator == null || !ikAnimator.isHuman) return;
            // The feet are solved only on the layer-0 pass.
            if (layer == 0) FootIk();
            bool want = gripIkEnabled && gripL != null && GripPhase();
            // OnAnimatorIK runs once per IK layer, so the weight is eased only on layer 0 to step
            // once per frame.
            if (layer == 0)
                gripWeight = Application.isPlaying
                    ? Mathf.MoveTowards(gripWeight, want ? 1f : 0f, BlendDt(ikAnimator) * 7f)
                    : (want ? 1f : 0f);
            // With no weight or no target the left-hand goal is released on every pass.
            if (gripWeight <= 0f || gripL == null)
            {
                ikAnimator.SetIKPositionWeight(AvatarIKGoal.LeftHand, 0f);
                ikAnimator.SetIKRotationWeight(AvatarIKGoal.LeftHand, 0f);
                return;
            }
            ikAnimator.SetIKPositionWeight(AvatarIKGoal.LeftHand, gripWeight);
            // Rotation is applied at 80% of the weight, so the hand settles on the shaft without
            // fully turning.
            ikAnimator.SetIKRotationWeight(AvatarIKGoal.LeftHand, gripWeight * 0.8f);
            ikAnimator.SetIKPosition(AvatarIKGoal.LeftHand, gripL.position);
            ikAnimator.SetIKRotation(AvatarIKGoal.LeftHand, gripL.rotation);
        }

        // The left-hand grip applies in locomotion and in states tagged "Grip".
        bool GripPhase()
        {
            // Uses layer 0's tag unless layer 1 plays a tagged action, whose tag then decides.
            var a = ikAnimator;
            int tag = a.GetCurrentAnimatorStateInfo(0).tagHash;
            if (a.layerCount > 1)
            {
                int upper = a.GetCurrentAnimatorStateInfo(1).tagHash;
                if (upper != 0 && upper != LocoTag) tag = upper;
            }
            // Locomotion and Grip-tagged actions keep the hand on the shaft. Any other tag lets it
            // go.
            return tag == LocoTag || tag == GripTag;
        }

        // Feet follow the ground below them; the pelvis drops to let the lower foot reach.
        void FootIk()
        {
            // Foot IK runs only in play mode.
            if (!Application.isPlaying) return;
            // The mask is built once.
            if (footMask < 0) footMask = LayerMask.GetMask("Default", "Ground");
            var a = ikAnimator;
            // NoIK states and death turn foot IK off.
            bool want = a.GetCurrentAnimatorStateInfo(0).tagHash != NoIkTag && (health == null || !health.IsDead);
            // Entering a NoIK state starts the fade-out during the transition.
            if (a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).tagHash == NoIkTag) want = false;
            // Lifted off its rest height (mounted, jumping): no foot IK.
            if (transform.localPosition.y > restLocalY + 0.04f) footIkWeight = 0f;
            else footIkWeight = Mathf.MoveTowards(footIkWeight, want ? 1f : 0f, BlendDt(a) * 6f);
            // The weight falls with the share of chibi clips in the current blend.
            float w = footIkWeight > 0f ? footIkWeight * (1f - ChibiWeight(a)) : 0f;
            // With no weight, both feet are released and the pelvis returns to neutral.
            if (w <= 0.001f)
            {
                for (int i = 0; i < 2; i++)
                {
                    a.SetIKPositionWeight(FeetGoals[i], 0f);
                    a.SetIKRotationWeight(FeetGoals[i], 0f);
                }
                pelvisOffset = 0f;
                return;
            }
            // The root height is the reference for how high each foot is lifted.
            float rootY = transform.position.y;
            for (int i = 0; i < 2; i++)
            {
                var goal = FeetGoals[i];
                footDelta[i] = 0f;
                Vector3 foot = a.GetIKPosition(goal);
                // Sole height lets the IK goal, which sits at the ankle, keep the sole on the
                // ground.
                float sole = i == 0 ? a.leftFeetBottomHeight : a.rightFeetBottomHeight;
                // A foot lifted in the animation keeps that lift over the new ground height.
                float lift = Mathf.Max(0f, foot.y - rootY - sole);
                // Casts from 0.5 m above the foot down 1.2 m plus the lift, ignoring triggers. A
                // miss leaves that foot to the animation.
                if (!Physics.Raycast(foot + Vector3.up * 0.5f, Vector3.down, out var hit, 1.2f + lift, footMask, QueryTriggerInteraction.Ignore))
                {
                    a.SetIKPositionWeight(goal, 0f);
                    a.SetIKRotationWeight(goal, 0f);
                    continue;
                }
                // The target keeps the foot's horizontal position and sets its height to the
                // ground plus sole plus lift.
                var target = new Vector3(foot.x, hit.point.y + sole + lift, foot.z);
                // A negative delta means the ground under this foot is lower than the animation
                // assumed.
                footDelta[i] = target.y - foot.y;
                a.SetIKPositionWeight(goal, w);
                a.SetIKPosition(goal, target);
                // Align the foot to the slope (at most 30°), only while it is near the ground.
                float slope = Vector3.Angle(Vector3.up, hit.normal);
                // The slope is capped at 30 degrees. A 45 degree slope blends 30/45 of the way to
                // its normal.
                Vector3 normal = slope > 0.01f ? Vector3.Slerp(Vector3.up, hit.normal, Mathf.Min(1f, 30f / slope)) : Vector3.up;
                // A foot fully on the ground (lift up to 3 cm) takes the slope rotation. At 12 cm
                // or more it takes none.
                float planted = 1f - Mathf.InverseLerp(0.03f, 0.12f, lift);
                a.SetIKRotationWeight(goal, w * 0.6f * planted);
                a.SetIKRotation(goal, Quaternion.FromToRotation(Vector3.up, normal) * a.GetIKRotation(goal));
            }
            // The pelvis drops by the lower foot's shortfall, at most 25 cm. It never rises.
            float drop = Mathf.Clamp(Mathf.Min(0f, Mathf.Min(footDelta[0], footDelta[1])), -0.25f, 0f);
            // The drop moves 10 × dt of the way each frame toward the target. At 60 fps that is
            // about a sixth.
            pelvisOffset = Mathf.Lerp(pelvisOffset, drop, BlendDt(a) * 10f);
            // The body is lowered by the drop times the IK weight, so the lower leg can reach its
            // target.
            a.bodyPosition += Vector3.up * pelvisOffset * w;
        }

        /// <summary>
        /// Each accessor runs setup first, so sockets exist even before Awake.
        /// </summary>
        public Transform RightSocket { get { EnsureReady(); return rightSocket; } }
        public Transform LeftSocket { get { EnsureReady(); return leftSocket; } }
        /// <summary>
        /// Falls back to the left hand socket when there is no real forearm mount.
        /// </summary>
        public Transform ShieldSocket { get { EnsureReady(); return shieldMount != null && shieldMount != transform ? shieldMount : leftSocket; } }
        /// <summary>
        /// Lookup by exact bone name. Unknown names return null.
        /// </summary>
        public Transform GetBone(string boneName) { EnsureReady(); return bones.TryGetValue(boneName, out var t) ? t : null; }

        // The head part currently shown for headgear (helmet head or hat fringe), if any.
        public string ShownHeadgear => shownHelmet ?? shownHatHair;

        /// <summary>
        /// Lazy enumeration over the live dictionaries. Changing parts while enumerating would
        /// invalidate it.
        /// </summary>
        public IEnumerable<string> ActiveHeroParts()
        {
            foreach (var kv in heroActive) foreach (var nm in kv.Value) yield return nm;
        }

        /// <summary>
        /// One posed attachment. The socket is where its hand pose comes from, and kind selects the
        /// placement rule in PlaceProps.
        /// </summary>
        class Upright
        {
            public Transform t;
            public Transform socket;
            public Quaternion localRot;
            /// <summary>
            /// Offset from the socket: socket-local for hand props and body-local for back items.
            /// </summary>
            public Vector3 attachPos;
            public PropKind kind;
            /// <summary>
            /// Extra body-space rotation, used by back items.
            /// </summary>
            public Vector3 euler;
            /// <summary>
            /// Lowest point of a staff along socket Z, 0 when nothing hangs below the socket.
            /// Planting needs below -0.05.
            /// </summary>
            public float bottomZ;
            /// <summary>
            /// Bow limb and string axes, grip point, and the inverse mesh frame, all in the bow's
            /// own space.
            /// </summary>
            public Vector3 meshL;
            public Vector3 meshS;
            public Vector3 grip;
            public Quaternion meshInv = Quaternion.identity;
        }

        /// <summary>
        /// Placement rule for an upright entry.
        /// </summary>
        enum PropKind
        {
            Staff,
            Back,
            Shield,
            Bow,
            Blade,
        }
    }
}
