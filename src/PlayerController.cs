/*
 * Drives the local player each frame. Keyboard, virtual joystick and mouse input become a
 * camera-relative move direction, which SkillExecutor may scale, root or replace. One
 * CharacterController move plus gravity and ground snapping follows, and the measured
 * displacement, not the commanded one, feeds animator speed and footstep timing. Health events
 * feed hit feedback, the knockback coroutine and the stun timer. Level-up events feed healing.
 * Awake must run before Update, because Update reads health, stats and cc without null checks.
 * Teleport and Respawn clear vertical velocity, push and stun state so the next frame starts
 * clean.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace MMO
{
    /// <summary>
    /// Awake subscribes to Health and CharacterStats events directly, so these required components
    /// must exist; the other components are optional and null-checked.
    /// </summary>
    [RequireComponent(typeof(CharacterController), typeof(CharacterStats), typeof(Health))]
    public class PlayerController : MonoBehaviour
    {
        /// <summary>
        /// Points at whichever instance ran Awake last; OnDestroy clears it only if it still points
        /// here.
        /// </summary>
        public static PlayerController Instance { get; set; }

        public Animator animator;
        /// <summary>
        /// Multiplied by deltaTime as the Slerp fraction: at 16 and 60 fps each frame closes about
        /// 27% of the remaining angle.
        /// </summary>
        public float rotationSpeed = 16f;
        /// <summary>
        /// Added to verticalVelocity every frame; grounding resets velocity to -2 rather than zero.
        /// </summary>
        public float gravity = -25f;
        /// <summary>
        /// When false, ReadButtons and ReadInput return early, so no actions and zero stick intent;
        /// gravity, regen and knockback still run.
        /// </summary>
        public bool inputEnabled = true;

        CharacterController cc;
        CharacterStats stats;
        Health health;
        SkillExecutor skills;
        Inventory inventory;
        Equipment equipment;
        ComboSystem combo;

        float verticalVelocity;
        float animSpeed;
        Transform camT;
        /// <summary>
        /// Stamped on any frame with nonzero applied movement; IsMoving stays true for 0.1 s after
        /// the last stamp.
        /// </summary>
        float lastMoveTime;                   // physical movement recency
        Vector3 moveWish;                     // WASD intent this frame
        Vector3 mouseAim;                     // last mouse-derived attack direction
        /// <summary>
        /// Starting at -99 makes AimDirection skip mouse aim until UpdateMouseAim first succeeds,
        /// since the 1.5 s window has long passed.
        /// </summary>
        float mouseAimTime = -99f;
        /// <summary>
        /// Set when a level-up arrives while dead, so the heal is not lost; Respawn clears it.
        /// </summary>
        bool pendingFullHeal;
        /// <summary>
        /// Scene default set by RefreshFootsteps; DetectGroundSurface returns it when no collider
        /// name matches.
        /// </summary>
        string footstepKey = "footstep_stone";
        float lastHurtSound;
        float lastHurtAnim;
        /// <summary>
        /// Kept so a new knockback stops the running Push instead of stacking two.
        /// </summary>
        Coroutine pushRoutine;
        /// <summary>
        /// Remembered because Animator.Rebind in Respawn resets parameters, and the stance must
        /// then be reapplied.
        /// </summary>
        bool neutralStance;
        static readonly int SpeedHash = Animator.StringToHash("Speed");
        static readonly int DieHash = Animator.StringToHash("Die");
        static readonly int NeutralHash = Animator.StringToHash("Neutral");
        static readonly int LocomotionHash = Animator.StringToHash("Locomotion");

        /// <summary>
        /// Equals the wish direction times the skill movement factor, so its magnitude runs from 0
        /// to the stick magnitude.
        /// </summary>
        Vector3 appliedWish;    // actual locomotion direction after slows/root (animation source of truth)
        /// <summary>
        /// Used to detect the first frame of locomotion, so OnLocomotionStart fires once per start.
        /// </summary>
        bool wasLocomoting;
        /// <summary>
        /// Compared against the stick magnitude, which is 0 to 1 after normalization.
        /// </summary>
        public const float MoveIntentStick = 0.3f;      // walking cancels spell prep past this
        /// <summary>
        /// TurnWhileRooted ignores stick directions shorter than this.
        /// </summary>
        const float RootedTurnStick = 0.15f;            // only real attack intent rotates a rooted caster
        /// <summary>
        /// Distance covered since the last footstep; reset every 1.4 units.
        /// </summary>
        float stepDistance;

        // Knockback model: a meaningful hit moves the player through a dedicated
        // CharacterController coroutine. Immunity states cancel the movement.
        const float MinPush = 0.75f;
        /// <summary>
        /// Knockback below MinPush causes no movement; larger values are clamped, so a knockback of
        /// 6 pushes 4.5 units.
        /// </summary>
        const float MaxPush = 4.5f;

        /// <summary>
        /// Lazy accessors return the cached reference or fetch it, so other scripts can use them
        /// before Awake; Unity's null check also treats destroyed components as missing.
        /// </summary>
        public CharacterStats Stats => stats ? stats : stats = GetComponent<CharacterStats>();
        public Health Health => health ? health : health = GetComponent<Health>();
        public SkillExecutor Skills => skills ? skills : skills = GetComponent<SkillExecutor>();
        public Inventory Inventory => inventory ? inventory : inventory = GetComponent<Inventory>();
        public Equipment Equipment => equipment ? equipment : equipment = GetComponent<Equipment>();
        public ProceduralCombatMotion ProceduralMotion { get; private set; }
        public ComboSystem Combo => combo ? combo : combo = GetComponent<ComboSystem>();
        /// <summary>
        /// Reads the field rather than the Health property, so it is false before Awake.
        /// </summary>
        public bool IsDead => health != null && health.IsDead;
        public bool IsMoving => Time.time - lastMoveTime < 0.1f;
        public Vector3 MoveWish => moveWish;
        public Vector3 Locomotion => appliedWish;
        // Attack aim decoupled from movement: recent mouse aim wins, else movement intent.
        public Vector3 AimDirection
        {
            // Example: the mouse was aimed 2 s ago and W is held, so the mouse window has expired
            // and the camera-forward move direction wins. With no input at all, the current facing
            // is used. 0.04 squared means a stick magnitude above 0.2.
            get
            {
                if (Time.time - mouseAimTime < 1.5f && mouseAim.sqrMagnitude > 0.01f) return mouseAim;
                if (moveWish.sqrMagnitude > 0.04f) return moveWish.normalized;
                return transform.forward;
            }
        }

        /// <summary>
        /// Caches every component once. A ComboSystem is added when absent, so Combo is never null
        /// afterwards. Event hooks made here are removed in OnDestroy.
        /// </summary>
        void Awake()
        {
            Instance = this;
            cc = GetComponent<CharacterController>();
            stats = GetComponent<CharacterStats>();
            health = GetComponent<Health>();
            skills = GetComponent<SkillExecutor>();
            inventory = GetComponent<Inventory>();
            equipment = GetComponent<Equipment>();
            ProceduralMotion = GetComponentInChildren<ProceduralCombatMotion>();
            combo = GetComponent<ComboSystem>();
            if (combo == null) combo = gameObject.AddComponent<ComboSystem>();
            if (animator == null) animator = GetComponentInChildren<Animator>();
            health.OnDied += OnDied;
            health.OnDamaged += OnDamaged;
            stats.OnLevelUp += OnLevelUp;
        }

        /// <summary>
        /// Also removes the sceneLoaded handler that Start adds.
        /// </summary>
        void OnDestroy()
        {
            if (health != null)
            {
                health.OnDied -= OnDied;
                health.OnDamaged -= OnDamaged;
            }
            if (stats != null) stats.OnLevelUp -= OnLevelUp;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= RefreshFootsteps;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Per-frame order: read input, build the wish direction, apply skill modulation, move
        /// once, snap to ground, measure actual speed, then rotation, animation, footsteps and the
        /// fall check.
        /// </summary>
        void Update()
        {
            // Retried every frame until a main camera exists; until then, movement uses world
            // axes.
            if (camT == null && Camera.main != null) camT = Camera.main.transform;

            // While dead, the held attack is released so it cannot resume on revive, and gravity,
            // movement and the fall check are all skipped.
            if (IsDead)
            {
                if (skills != null) skills.attackHeld = false;
                if (animator) animator.SetFloat(SpeedHash, 0f);
                return;
            }

            // Scaled by deltaTime, so HealthRegen acts as a per-second rate.
            health.Heal(stats.HealthRegen * Time.deltaTime);

            // 1) Read raw intent once, well before any waits/locks.
            bool stunned = IsStunned;
            // Buttons are read even while stunned, so releasing the left mouse still clears
            // attackHeld.
            ReadButtons(stunned);
            Vector2 input = stunned ? Vector2.zero : ReadInput();

            // 2) Camera-relative wish direction. WASD is kept separate from attack
            //    aim: it never rotates the forward attack cone.
            Vector3 wish = Vector3.zero;
            // Ignores tiny joystick drift.
            if (input.sqrMagnitude > 0.0001f)
            {
                Vector3 fwd = camT != null ? camT.forward : Vector3.forward;
                // Flattening and renormalizing keeps a tilted camera from shrinking forward speed.
                fwd.y = 0f; fwd.Normalize();
                Vector3 right = camT != null ? camT.right : Vector3.right;
                right.y = 0f; right.Normalize();
                wish = fwd * input.y + right * input.x;
                // Clamps a diagonal joystick value above length 1; keyboard input is already unit
                // length.
                if (wish.sqrMagnitude > 1f) wish.Normalize();
            }
            // Stored before any approach override, so AimDirection never follows an auto-approach
            // direction.
            moveWish = wish;
            float intent = wish.magnitude;

            // 3) Unified movement authority. SkillExecutor is the single source of
            //    movement modulation (rooted / walk-cancels-cast / slowed); intent is
            //    reported unconditionally so an animation lock can never freeze the
            //    player. Controller, skill and animation all read ONE effective speed.
            float mult = 1f;
            bool rootedNow = false;
            bool steeringSkill = false;
            bool approaching = false;
            if (skills != null)
            {
                // Walking cancels spell preparation instantly; above the stick
                // threshold movement overrides an active channel.
                bool walking = intent > MoveIntentStick;
                // Stick magnitude above 0.3 counts as walking: held-attack repeat is suppressed,
                // and any approach and cancellable cast are dropped.
                skills.suppressHoldAttack = walking;
                if (walking) { skills.CancelApproach(); skills.TryMoveCancel(); }
                mult = skills.MovementFactor;
                rootedNow = skills.RotationLocked;
                steeringSkill = skills.SteeringWindup;
                // A skill approach direction applies only when the player is not walking. It
                // forces full speed and lifts the root for that frame.
                if (skills.TryGetApproach(out Vector3 approachDir) && !walking)
                {
                    wish = approachDir; mult = 1f; rootedNow = false; approaching = true;
                }
            }

            Vector3 move = wish * mult;
            appliedWish = move;
            bool locomoting = move.sqrMagnitude > 0.001f;
            // Fires only on the frame locomotion goes from stopped to moving.
            if (locomoting && !wasLocomoting && skills != null) skills.OnLocomotionStart();
            wasLocomoting = locomoting;
            // 4) Gravity + single CharacterController motion.
            if (cc.isGrounded && verticalVelocity < 0f) verticalVelocity = -2f;
            verticalVelocity += gravity * Time.deltaTime;

            // Saved to measure real displacement after collisions and snapping.
            Vector3 before = transform.position;
            Vector3 motion = move * stats.MoveSpeed * Time.deltaTime
                           + Vector3.up * verticalVelocity * Time.deltaTime;
            // Skipped while cc is disabled, which Teleport does briefly.
            if (cc.enabled) cc.Move(motion);

            // Terrain conformance: never freeze airborne, but never float.
            // Raycast down from slightly above body; if grounded clamp into contact.
            RaycastHit groundHit;
            // Starts 0.5 above the pivot and reaches 0.7 below it, on all layers, ignoring
            // triggers.
            if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down,
                    out groundHit, 1.2f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Falling and within 0.15 of the hit surface resets velocity, so gravity does not
                // build up against the ground.
                if (verticalVelocity < 0f && transform.position.y <= groundHit.point.y + RootedTurnStick)
                    verticalVelocity = -2f;
            }
            else if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
            {
                // With no collider underneath, a NavMesh point within 2.5 units acts as the floor.
                // A player below it, or within 0.05 above it, is lifted to 0.02 above it.
                if (transform.position.y < hit.position.y + 0.05f)
                {
                    var p = transform.position;
                    p.y = hit.position.y + 0.02f;
                    transform.position = p;
                    verticalVelocity = -2f;
                }
            }

            // Horizontal displacement actually achieved this frame, after walls and snapping.
            Vector3 actualHoriz = transform.position - before; actualHoriz.y = 0f;
            // Guarded for a zero deltaTime, such as when paused. The reported speed below takes
            // the smaller of this and 1.05 times the commanded speed. Example: MoveSpeed 5 at full
            // stick gives a cap of 5.25; pressed against a wall, actual speed is 0, so the
            // animation shows idle.
            float actualSpeed = Time.deltaTime > 0f ? actualHoriz.magnitude / Time.deltaTime : 0f;

            // Reported speed = commanded speed clamped to the REAL achievable
            // distance, so animation can neither lead the model (running in
            // place) nor trail it (frozen in run after walls/obstacles release).
            float reported = move.sqrMagnitude < 0.0001f
                           ? 0f
                           : Mathf.Min(actualSpeed, stats.MoveSpeed * move.magnitude * 1.05f);

            // A free player turns toward movement. A rooted player that still moves only stamps
            // the time. A player stopped fully by a skill, not approaching, can turn via
            // TurnWhileRooted.
            if (!rootedNow && move.sqrMagnitude > 0.001f)
            {
                lastMoveTime = Time.time;
                FaceTowards(move, false);
            }
            else if (move.sqrMagnitude > 0.001f)
            {
                lastMoveTime = Time.time;
            }
            else if (!rootedNow && !approaching && mult < 0.01f)
            {
                // Movement fully suppressed by a skill: turning follows the
                // steering wind-up or the raw stick intent.
                TurnWhileRooted(steeringSkill, wish);
            }

            // Moves toward the reported speed at 40 units per second, about 0.67 per frame at 60
            // fps, so dropping from 5 to 0 takes about 8 frames.
            animSpeed = Mathf.MoveTowards(animSpeed, reported, Time.deltaTime * 40f);
            if (animator) animator.SetFloat(SpeedHash, animSpeed);
            // Steps play only when grounded and above 1 unit per second, once per 1.4 units: one
            // every 0.28 s at 5 units per second.
            if (reported > 1f && cc.isGrounded)
            {
                stepDistance += reported * Time.deltaTime;
                if (stepDistance > 1.4f)
                {
                    stepDistance = 0f;
                    string step = DetectGroundSurface();
                    // Scales with speed, clamped at 5: 2.5 units per second gives 0.375, 5 or more
                    // gives 0.75.
                    float pan = Mathf.Clamp01(reported / 5f) * MinPush;
                    SoundManager.Play(step, pan, 0.12f);
                    // Dust only on soft surfaces at more than 2.5 units per second.
                    if (reported > 2.5f && (step == "footstep_grass" || step == "footstep_sand" || step == "footstep_snow"))
                        VfxFactory.DustPuff(transform.position, move, 2);
                }
            }
            // Below y -5 the player is returned to the spawn point, else the checkpoint, else just
            // above the origin. The result is then moved onto NavMesh when a point lies within 5
            // units.
            if (transform.position.y < -5f)
            {
                Vector3 fallback = Vector3.up * 0.5f;
                if (GameManager.Instance != null && GameManager.Instance.playerSpawn != null)
                    fallback = GameManager.Instance.playerSpawn.position + Vector3.up * 0.2f;
                else if (GameManager.Instance != null && GameManager.Instance.HasCheckpoint)
                    fallback = GameManager.Instance.CheckpointPosition + Vector3.up * 0.2f;
                // If the fallback position is still inside terrain, find nearest NavMesh point.
                if (NavMesh.SamplePosition(fallback, out NavMeshHit fb, 5f, NavMesh.AllAreas))
                    fallback = fb.position + Vector3.up * 0.1f;
                Teleport(fallback);
                verticalVelocity = 0f;
            }
        }

        /// <summary>
        /// Applies the active scene's default before subscribing, so the first scene is covered.
        /// Every later load, additive ones included, overwrites the key.
        /// </summary>
        void Start()
        {
            RefreshFootsteps(UnityEngine.SceneManagement.SceneManager.GetActiveScene(), UnityEngine.SceneManagement.LoadSceneMode.Single);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += RefreshFootsteps;
        }

        void RefreshFootsteps(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m)
        {
            string n = s.name ?? "";
            // The first match wins: a scene named with both Frost and Forest gets grass.
            if (n.Contains("Forest") || n.Contains("Marsh")) footstepKey = "footstep_grass";
            else if (n.Contains("Frost") || n.Contains("Snow")) footstepKey = "footstep_snow";
            else if (n.Contains("Valley") || n.Contains("Desert")) footstepKey = "footstep_sand";
            else footstepKey = "footstep_stone";
        }

        /// <summary>Ground-aware footstep key: detects wood/stone/grass/snow/sand
        /// from the surface name under the feet before falling back to the
        /// scene default footstep key.</summary>
        string DetectGroundSurface()
        {
            Ray ray = new Ray(transform.position + Vector3.up * 0.5f, Vector3.down);
            // Checks the collider's name and its parent's name in a fixed order, so "stone_bridge"
            // gives wood and "Underground_Rock" gives stone, before "ground" is tested.
            if (Physics.Raycast(ray, out var hit, 1.6f, ~0, QueryTriggerInteraction.Ignore))
            {
                var col = hit.collider;
                if (col != null)
                {
                    string n = col.name;
                    Transform par = col.transform.parent;
                    string pn = par != null ? par.name : "";
                    if (MatchesSurface(n, pn, "wood", "plank", "board", "bridge", "dock", "pier", "timber", "floor_wood", "scaffold")) return "footstep_wood";
                    if (MatchesSurface(n, pn, "snow", "ice", "frost", "frozen")) return "footstep_snow";
                    if (MatchesSurface(n, pn, "sand", "desert", "dune", "dust")) return "footstep_sand";
                    if (MatchesSurface(n, pn, "stone", "rock", "cobble", "pavement", "ruin", "tile", "brick", "altar", "fountain", "waypoint", "wall", "pillar")) return "footstep_stone";
                    if (MatchesSurface(n, pn, "grass", "dirt", "mud", "foliage", "leaves", "moss", "swamp", "ground")) return "footstep_grass";
                }
            }
            return footstepKey;
        }

        /// <summary>
        /// Case-insensitive substring test of each token against both names; true on the first hit.
        /// </summary>
        static bool MatchesSurface(string name1, string name2, params string[] tokens)
        {
            for (int i = 0; i < tokens.Length; i++)
            {
                string t = tokens[i];
                if (name1.IndexOf(t, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (name2.IndexOf(t, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs before movement each frame. Clicks over UI are ignored, but releases are not, so
        /// attackHeld cannot stick on.
        /// </summary>
        void ReadButtons(bool stunned)
        {
            if (!inputEnabled || skills == null) return;
            if (stunned)
            {
                // While stunned, only the left-button release is honoured.
                var mouse0 = Mouse.current;
                if (mouse0 != null && mouse0.leftButton.wasReleasedThisFrame)
                    skills.attackHeld = false;
                return;
            }
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.spaceKey.wasPressedThisFrame) skills.TryDodge();
                if (kb.digit1Key.wasPressedThisFrame) CastSlot(0);
                if (kb.digit2Key.wasPressedThisFrame) CastSlot(1);
                if (kb.digit3Key.wasPressedThisFrame) CastSlot(2);
                if (kb.digit4Key.wasPressedThisFrame) CastSlot(3);
                if (kb.qKey.wasPressedThisFrame && HUD.Instance != null) HUD.Instance.UsePotion();
                if (kb.fKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame)
                {
                    if (HUD.Instance != null) HUD.Instance.DoInteract();
                }
            }
            var mouse = Mouse.current;
            if (mouse != null)
            {
                var ev = UnityEngine.EventSystems.EventSystem.current;
                bool overUI = ev != null && ev.IsPointerOverGameObject();
                if (mouse.leftButton.wasPressedThisFrame && !overUI)
                {
                    // Aim is refreshed before casting, so the skill reads the current cursor
                    // direction through AimDirection.
                    UpdateMouseAim();
                    skills.attackHeld = true;
                    AttackPrimary();
                }
                else if (mouse.leftButton.isPressed && skills.attackHeld) UpdateMouseAim();
                if (mouse.leftButton.wasReleasedThisFrame) skills.attackHeld = false;
                if (mouse.rightButton.wasPressedThisFrame && !overUI)
                {
                    UpdateMouseAim();
                    // Right click casts the same bar slot as key 1, aimed at the cursor.
                    CastSlot(0); // primary skill toward mouse
                }
            }
        }

        /// <summary>Raw keyboard (+virtual joystick) intent; ignored while locked.</summary>
        Vector2 ReadInput()
        {
            // Any held key replaces the joystick value entirely. Opposite keys cancel: W plus S
            // gives zero on y. Diagonals are normalized to about 0.707 per axis.
            if (!inputEnabled) return Vector2.zero;
            Vector2 input = Vector2.zero;
            var stick = VirtualJoystick.Instance;
            if (stick != null)
                input = stick.Value;
            var kb = Keyboard.current;
            if (kb != null)
            {
                Vector2 k = Vector2.zero;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) k.y += 1;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) k.y -= 1;
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) k.x -= 1;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) k.x += 1;
                if (k.sqrMagnitude > 0.01f) input = k.normalized;
            }
            return input;
        }

        /// <summary>
        /// Turning while movement is suppressed: a steering wind-up follows the
        /// attack aim; otherwise the player faces the stick once its intent
        /// passes the rooted threshold, unless an attack is being held.
        /// </summary>
        void TurnWhileRooted(bool steering, Vector3 stickDir)
        {
            // A steering wind-up follows the attack aim regardless of stick length.
            if (steering)
            {
                FaceTowards(AimDirection, false);
                return;
            }
            // Squared comparison: stick magnitude below 0.15 is ignored.
            if (stickDir.sqrMagnitude < RootedTurnStick * RootedTurnStick) return;
            // Full root: never fight an active attack; idle facing follows the stick.
            if (skills != null && skills.attackHeld && !skills.suppressHoldAttack) return;
            FaceTowards(stickDir, false);
        }

        /// <summary>
        /// Height is dropped so the player never pitches. Near-zero directions are ignored. A
        /// non-instant turn is a partial Slerp toward the target each call.
        /// </summary>
        public void FaceTowards(Vector3 dir, bool instant)
        {
            dir.y = 0;
            if (dir.sqrMagnitude < 0.0001f) return;
            var target = Quaternion.LookRotation(dir.normalized);
            transform.rotation = instant ? target : Quaternion.Slerp(transform.rotation, target, Time.deltaTime * rotationSpeed);
        }

        /// <summary>
        /// Does nothing when no basic skill is set.
        /// </summary>
        public void AttackPrimary()
        {
            if (skills == null) return;
            var basic = skills.BasicSkill;
            if (basic != null) skills.TryCast(basic);
        }

        /// <summary>
        /// Looks up SkillTree on each call; an empty slot or missing tree casts nothing.
        /// </summary>
        public void CastSlot(int slot)
        {
            var tree = GetComponent<SkillTree>();
            if (tree == null || skills == null) return;
            var def = tree.BarSkill(slot);
            if (def != null) skills.TryCast(def);
        }

        /// <summary>
        /// Intersects the cursor ray with a horizontal plane at the player's height. A point within
        /// 0.2 units, or a ray parallel to the plane, leaves the previous aim and timestamp
        /// unchanged.
        /// </summary>
        void UpdateMouseAim()
        {
            var mouse = Mouse.current;
            if (mouse == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            var ray = cam.ScreenPointToRay(mouse.position.ReadValue());
            var plane = new Plane(Vector3.up, transform.position);
            if (plane.Raycast(ray, out float d))
            {
                var p = ray.GetPoint(d) - transform.position;
                p.y = 0;
                if (p.sqrMagnitude > 0.04f)
                {
                    mouseAim = p.normalized;
                    mouseAimTime = Time.time;
                }
            }
        }

        /// <summary>
        /// Example: 50 damage on 500 max health gives a fraction of 0.1 and a flash of 0.4, or 0.6
        /// if heavy. A divisor of at least 1 avoids dividing by zero.
        /// </summary>
        void OnDamaged(DamageInfo info)
        {
            float frac = info.amount / Mathf.Max(1f, health.maxHealth);

            // 1) Instant readable hit feedback (never blocked by immunity).
            if (HUD.Instance != null && !info.isDot)
                HUD.Instance.PlayerHurtFlash(Mathf.Clamp01(frac * 4f + (info.heavy ? 0.2f : 0f)));
            // Hurt sounds are throttled to one per 0.12 s; its second argument runs from 0.5 to 1
            // as the hit fraction grows.
            if (!info.isDot && Time.time - lastHurtSound > 0.12f)
            {
                lastHurtSound = Time.time;
                SoundManager.Play("player_hurt", Mathf.Clamp(0.5f + frac * 3f, 0.5f, 1f), 0.08f);
            }
            // Damage over time and killing blows get feedback only: no knockback, stun or hit
            // animation.
            if (health.IsDead || info.isDot) return;

            // 2) Resolve hit behaviour.
            bool immune = skills != null && skills.KnockbackImmune;

            // 3) Direction: explicit hit direction, else source→player.
            Vector3 dir = info.direction;
            // Falls back to the source-to-player direction, then to straight behind the facing.
            if (dir.sqrMagnitude < 0.01f && info.source != null)
                dir = transform.position - info.source.transform.position;
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f) dir = -transform.forward;

            // Meaningful hit → animation is interrupted and the hit clip plays.
            bool meaningful = info.heavy || info.knockback >= 2f || frac >= 0.2f;

            // 4) PHYSICAL knockback — driven by a separate CharacterController
            //    coroutine. Immunity states cancel the movement.
            IsoCamera cam = IsoCamera.Instance;
            bool stunnedNow = false;
            // Immunity blocks both the push and the stun.
            if (!immune)
            {
                if (info.knockback >= MinPush)
                {
                    float dist = Mathf.Min(info.knockback, MaxPush);
                    if (pushRoutine != null) StopCoroutine(pushRoutine);
                    // Example: knockback 3 pushes 3 units over 0.26 s; knockback 1 pushes 1 unit
                    // over 0.20 s.
                    float duration = dist >= 2f ? 0.26f : 0.20f;
                    pushRoutine = StartCoroutine(Push(dir.normalized, dist, duration));
                }
                // Crowd control: stun.
                if (info.stunDuration > 0.05f) { ApplyStun(info.stunDuration); stunnedNow = IsStunned; }
            }

            // Meaningful hits interrupt the skill and play the heavy reaction. Shake is clamped to
            // between 0.25 and 0.55; a 0.2 fraction with knockback 2 gives 0.48.
            if (meaningful && !immune)
            {
                if (skills != null) { skills.Interrupt(); skills.FireTrigger("HitHeavy"); }
                if (cam != null) cam.Shake(Mathf.Clamp(0.2f + frac + info.knockback * 0.04f, 0.25f, 0.55f), 0.3f);
                lastHurtAnim = Time.time;
            }
            else if (stunnedNow)
            {
                if (skills != null) skills.FireTrigger("Hit");
                if (cam != null) cam.Shake(0.2f, 0.2f);
                lastHurtAnim = Time.time;
            }
            else if (info.stagger >= MoveIntentStick || frac >= 0.08f || (meaningful && immune))
            {
                // Lesser hits, and meaningful hits taken while immune, play the light reaction
                // only when no skill lock is active and 0.6 s have passed since the last one.
                if (skills != null && !skills.IsLocked && Time.time - lastHurtAnim > 0.6f)
                {
                    skills.FireTrigger("Hit");
                    lastHurtAnim = Time.time;
                }
                if (cam != null && (frac >= 0.1f || meaningful)) cam.Shake(meaningful ? 0.25f : 0.15f, 0.18f);
            }
        }

        /// <summary>
        /// SkillExecutor may refuse the stun; then nothing else happens. Stun length is capped at 3
        /// s and only extends: already stunned for 1 s, a 5 s stun ends 3 s from now.
        /// </summary>
        void ApplyStun(float seconds)
        {
            if (skills == null) return;
            skills.Stun(seconds);
            if (!skills.IsStunned) return;
            stunnedUntil = Mathf.Max(stunnedUntil, Time.time + Mathf.Min(seconds, 3f));
            float remain = stunnedUntil - Time.time;
            VfxFactory.StunStars(transform.position + Vector3.up * 2.05f, remain);
            BuffTracker.Add("stunned", "Sersemledin", "*", new Color(1f, 0.85f, 0.3f), remain, true);
            SnapAnimSpeed(0f);
        }

        /// <summary>
        /// Starts at zero, so the player is not stunned; Respawn sets it back to zero.
        /// </summary>
        float stunnedUntil;
        public bool IsStunned => Time.time < stunnedUntil;

        /// <summary>Horizontal knockback through the normal CharacterController
        /// path (gravity still applied), decelerating over its duration.</summary>
        System.Collections.IEnumerator Push(Vector3 dir, float distance, float duration)
        {
            // Each frame moves by the change in a cubic ease-out, so the steps sum to exactly the
            // distance. Halfway through the time, 87.5% is covered. The small downward term keeps
            // the controller grounded. Frames spent dead or with cc disabled still advance the
            // curve, so their share is lost.
            float t = 0f;
            float prev = 0f;
            while (t < duration)
            {
                float dt = Time.deltaTime;
                t += dt;
                float n = Mathf.Clamp01(t / duration);
                float eased = 1f - (1f - n) * (1f - n) * (1f - n);
                if (cc != null && cc.enabled && !IsDead)
                    cc.Move(dir * distance * (eased - prev) + Vector3.down * 2f * dt);
                prev = eased;
                yield return null;
            }
            pushRoutine = null;
        }

        /// <summary>Zero locomotion instantly on interrupt/hit (no residual
        /// animation slide); movement resumes driven by real input intent.</summary>
        public void SnapAnimSpeed(float v)
        {
            // Negative values clamp to zero.
            animSpeed = Mathf.Max(0f, v);
            if (animator) animator.SetFloat(SpeedHash, animSpeed);
        }

        /// <summary>
        /// Update's dead branch then holds the animator speed at zero and skips movement.
        /// </summary>
        void OnDied(Health h)
        {
            if (animator) animator.SetTrigger(DieHash);
            animSpeed = 0f;
            if (skills != null) skills.attackHeld = false;
            if (HUD.Instance != null) HUD.Instance.ShowDeath();
            SoundManager.Play("player_death", 1f, 0.08f);
        }

        /// <summary>
        /// Stats are synced first so maxHealth reflects the new level before healing. While dead,
        /// the full heal is deferred through pendingFullHeal, and no effects or save request occur.
        /// </summary>
        void OnLevelUp(int lvl)
        {
            health.SyncFromStats();
            if (IsDead)
            {
                pendingFullHeal = true;
                if (HUD.Instance != null) HUD.Instance.ShowLevelUp(lvl);
                return;
            }
            health.Heal(health.maxHealth);
            if (skills != null) skills.mana = stats.MaxMana;
            VfxFactory.LevelUp(transform);
            SoundManager.Play("levelup", 1f, 0.08f);
            if (HUD.Instance != null) HUD.Instance.ShowLevelUp(lvl);
            if (GameManager.Instance != null) GameManager.Instance.RequestSave();
        }

        public void SetStance(bool neutral)
        {
            neutralStance = neutral;
            if (HasAnimParam(NeutralHash)) animator.SetBool(NeutralHash, neutral);
        }

        /// <summary>
        /// Linear scan of the animator parameters. It returns false without a controller, so
        /// SetBool is never called for a missing parameter.
        /// </summary>
        bool HasAnimParam(int hash)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return false;
            foreach (var p in animator.parameters)
                if (p.nameHash == hash) return true;
            return false;
        }

        /// <summary>
        /// The controller is disabled while the position is set and then restored to its previous
        /// enabled state.
        /// </summary>
        public void Teleport(Vector3 pos)
        {
            verticalVelocity = 0f;
            bool was = cc.enabled;
            cc.enabled = false;
            transform.position = pos;
            cc.enabled = was;
        }

        /// <summary>
        /// Order matters. Moving first keeps the revive away from where the player died. Syncing
        /// stats before Revive uses current maximums. Rebind resets animator parameters, so the
        /// stance is reapplied and Update(0) commits it before Locomotion is played from its start.
        /// </summary>
        public void Respawn(Vector3 pos)
        {
            Teleport(pos);
            health.SyncFromStats();
            health.Revive(1f);
            pendingFullHeal = false;
            if (skills != null)
            {
                skills.mana = stats.MaxMana;
                skills.attackHeld = false;
                skills.GrantInvulnerability(2f);
            }
            BuffTracker.Clear();
            stunnedUntil = 0f;
            if (pushRoutine != null) { StopCoroutine(pushRoutine); pushRoutine = null; }
            if (skills != null) skills.ClearControlEffects();
            if (animator != null)
            {
                animator.Rebind();
                if (HasAnimParam(NeutralHash)) animator.SetBool(NeutralHash, neutralStance);
                animator.Update(0f);
                int loc = LocomotionHash;
                if (animator.HasState(0, loc)) animator.Play(loc, 0, 0f);
            }
            SnapAnimSpeed(0f);
        }

        /// <summary>
        /// Read-only view of the deferred level-up heal flag.
        /// </summary>
        public bool PendingFullHeal => pendingFullHeal;
    }
}
