/*
 * Adds spine lean, aim pitch, hit recoil and idle breathing on top of the Animator pose, and
 * drives look-at IK. Update gathers the per-frame state: it fades activeWeight toward zero while
 * dead or in a state tagged NoIK, smooths velocity into roll and pitch lean, rescans a target
 * every 0.15 s, and steps the aim pitch and the recoil spring. LateUpdate scales all of this by
 * activeWeight and splits it 30/40/30 across Spine, Chest and UpperChest. OnAnimatorIK reuses the
 * same currentTarget, and OnMeleeHit is the outside entry that kicks the spring. Offsets are
 * multiplied onto the current bone rotation, so they stay bounded only while the Animator rewrites
 * those bones every frame.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Visual procedural motion layer for the player character.
    ///
    /// Responsibilities:
    ///   - Locomotion leaning: banks the spine into turns/acceleration without rotating
    ///     the character controller, stacked on top of Animator poses.
    ///   - LookAt IK: turns head/neck/spine toward the locked / nearest enemy or a nearby NPC,
    ///     with smoothed weighting.
    ///   - Melee aim pitch: tilts the upper body pitch toward the current target
    ///     while the skill executor is locked.
    ///   - Hit recoil: spring-damped procedural impulses on melee hits that decay naturally.
    ///   - Idle breathing: small sine amplitude on the spine while standing.
    ///
    /// Bone offsets are applied in LateUpdate, after the Animator has posed the skeleton.
    /// </summary>
    [DefaultExecutionOrder(-10)]
    [RequireComponent(typeof(Animator))]
    public class ProceduralCombatMotion : MonoBehaviour
    {
        [Header("Locomotion Leaning")]
        public bool enableLeaning = true;
        /// <summary>
        /// Degrees of roll per degree per second of turn rate, so turning at 150°/s gives -3° of
        /// roll.
        /// </summary>
        public float bankSensitivity = 0.02f;
        public float maxBankAngle = 6f;
        /// <summary>
        /// Degrees of pitch per m/s² of forward acceleration, clamped to between -0.7 ×
        /// maxPitchAngle and maxPitchAngle.
        /// </summary>
        public float accelSensitivity = 0.9f;
        public float maxPitchAngle = 5f;
        /// <summary>
        /// SmoothDamp time in seconds for roll; pitch uses 1.2 times this.
        /// </summary>
        public float leanSmoothing = 0.12f;

        [Header("LookAt IK")]
        public bool enableLookAt = true;
        /// <summary>
        /// Metres; it is squared before being compared with squared distances.
        /// </summary>
        public float lookRange = 12f;
        public float lookBodyWeight = 0.25f;
        public float lookHeadWeight = 0.8f;
        public float lookEyesWeight = 0.9f;
        public float lookClampWeight = 0.5f;

        [Header("Melee Aim Pitch")]
        public bool enableAimPitch = true;
        public float maxAimPitch = 12f;

        [Header("Hit Recoil Physics (Spring)")]
        public bool enableHitRecoil = true;
        /// <summary>
        /// With unit mass, stiffness 190 and damping 17 give a damping ratio of 17 / (2 × √190) ≈
        /// 0.62, so a hit overshoots slightly and settles at about 2.2 Hz.
        /// </summary>
        public float recoilStiffness = 190f;
        public float recoilDamping = 17f;

        [Header("Idle Breathing")]
        public bool enableIdleBreathing = true;
        /// <summary>
        /// Degrees of pitch; the sine runs at 2.1 rad/s, so one breath lasts about 3 s.
        /// </summary>
        public float breathAmplitude = 0.6f;

        /// <summary>
        /// Null on a non-humanoid rig; a null spine1Bone turns off LateUpdate entirely.
        /// </summary>
        private Transform spine1Bone;
        private Transform spine2Bone;
        private Transform spine3Bone;

        private Animator anim;
        private CharacterController cc;
        private PlayerController player;
        private SkillExecutor skillExec;
        private Health health;
        private Transform body;
        private CharacterVisuals vis;

        private Vector3 smoothVel;
        private Vector3 smoothVelRef;
        private Vector3 lastSmoothVel;
        /// <summary>
        /// Horizontal travel direction in degrees from +Z; it is trusted only while headingValid is
        /// set.
        /// </summary>
        private float heading;
        private float turnRate;
        private float currentRoll, rollVel, currentPitch, pitchVel;
        private bool headingValid;
        private Vector3 lastPos;

        private Vector3 lookTarget;
        private float currentLookWeight;
        /// <summary>
        /// Master fade from 0 to 1 that scales every bone offset and gates look-at.
        /// </summary>
        private float activeWeight = 1f;
        private Transform currentTarget;
        private float nextScan;
        private static readonly int NoIkTag = Animator.StringToHash("NoIK");

        private float currentAimPitch, aimPitchVel;

        /// <summary>
        /// Degrees, where x is pitch, y is yaw and z is roll, matching how LateUpdate passes them
        /// to Add.
        /// </summary>
        private Vector3 recoilAngles;
        private Vector3 recoilVelocity;
        private float idleTime;

        void Awake()
        {
            anim = GetComponent<Animator>();
            player = GetComponentInParent<PlayerController>();
            cc = GetComponentInParent<CharacterController>();
            skillExec = GetComponentInParent<SkillExecutor>();
            health = GetComponentInParent<Health>();
            vis = GetComponent<CharacterVisuals>();
            // Without a PlayerController the root transform supplies the position and axes.
            body = player != null ? player.transform : transform.root;
            // UpperChest is optional in a humanoid avatar, so spine3Bone can be null even here;
            // Add skips null bones.
            if (anim != null && anim.isHuman)
            {
                spine1Bone = anim.GetBoneTransform(HumanBodyBones.Spine);
                spine2Bone = anim.GetBoneTransform(HumanBodyBones.Chest);
                spine3Bone = anim.GetBoneTransform(HumanBodyBones.UpperChest);
            }
        }

        void Start()
        {
            lastPos = body.position;
            // Seeds the gaze point 4 m ahead at head height, so the first look-at lerp does not
            // start from the world origin.
            lookTarget = body.position + body.forward * 4f + Vector3.up * 1.5f;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // UpdateLean divides by dt, so paused or near-zero frames are skipped.
            if (dt < 0.001f) return;

            bool dead = health != null && health.IsDead;
            bool noIk = anim != null && anim.isActiveAndEnabled && anim.runtimeAnimatorController != null
                && anim.GetCurrentAnimatorStateInfo(0).tagHash == NoIkTag;
            // Moves 6 units per second, so a full fade in or out takes about 0.17 s.
            activeWeight = Mathf.MoveTowards(activeWeight, dead || noIk ? 0f : 1f, dt * 6f);

            UpdateLean(dt);

            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.15f;
                ScanTarget();
            }
            UpdateAimPitch();
            UpdateSpring(dt);
        }

        void UpdateLean(float dt)
        {
            Vector3 cur = body.position;
            Vector3 posDelta = cur - lastPos;
            lastPos = cur;

            // Prefers the controller's velocity and falls back to position difference over dt.
            Vector3 rawVel = (cc != null && cc.enabled) ? cc.velocity : posDelta / dt;
            rawVel.y = 0f;

            // More than 2 m in one frame, or more than 20 m/s, counts as a teleport.
            bool teleported = posDelta.sqrMagnitude > 4f || rawVel.sqrMagnitude > 400f;
            // True in slow motion or while the skill executor is locked; it zeroes both turn rate
            // and forward-acceleration pitch.
            bool hittle = Time.timeScale < 0.5f || (skillExec != null && skillExec.IsLocked);

            // Snaps the smoothed velocity to the raw one so that no acceleration spike follows,
            // and eases the lean back to zero.
            if (!enableLeaning || teleported)
            {
                smoothVel = rawVel;
                smoothVelRef = Vector3.zero;
                lastSmoothVel = rawVel;
                headingValid = false;
                currentRoll = Mathf.SmoothDamp(currentRoll, 0f, ref rollVel, leanSmoothing);
                currentPitch = Mathf.SmoothDamp(currentPitch, 0f, ref pitchVel, leanSmoothing);
                return;
            }

            smoothVel = Vector3.SmoothDamp(smoothVel, rawVel, ref smoothVelRef, 0.15f);
            Vector3 accel = (smoothVel - lastSmoothVel) / dt;
            lastSmoothVel = smoothVel;

            float yawRate = 0f;
            // Below about 0.77 m/s (√0.6) the heading is too noisy to use, so it is dropped.
            if (smoothVel.sqrMagnitude > 0.6f)
            {
                float desiredHeading = Mathf.Atan2(smoothVel.x, smoothVel.z) * Mathf.Rad2Deg;
                if (headingValid)
                {
                    float d = Mathf.DeltaAngle(heading, desiredHeading);
                    // A change of 60° or more in one frame is ignored; a step from 10° to 13° at
                    // dt 0.02 gives 150°/s.
                    if (Mathf.Abs(d) < 60f && !hittle) yawRate = d / dt;
                }
                heading = desiredHeading;
                headingValid = true;
            }
            else headingValid = false;

            // Frame-rate independent blend with a 0.1 s time constant; at dt 0.016, t ≈ 0.15.
            float t = 1f - Mathf.Exp(-dt / 0.1f);
            turnRate = Mathf.Lerp(turnRate, yawRate, t);

            // Negated so that a positive yaw rate rolls negative: 150°/s × 0.02 = 3, so the roll
            // is -3°, within ±6°.
            float tR = Mathf.Clamp(-turnRate * bankSensitivity, -maxBankAngle, maxBankAngle);
            float fwd = hittle ? 0f : Vector3.Dot(accel, body.forward);
            float tP = Mathf.Clamp(fwd * accelSensitivity, -maxPitchAngle * 0.7f, maxPitchAngle);

            currentRoll = Mathf.SmoothDamp(currentRoll, tR, ref rollVel, leanSmoothing);
            currentPitch = Mathf.SmoothDamp(currentPitch, tP, ref pitchVel, leanSmoothing * 1.2f);
        }

        void ScanTarget()
        {
            currentTarget = null;
            // Distances are measured from the feet, not the eyes.
            if (!enableLookAt && !enableAimPitch) return;

            Vector3 eye = body.position;
            Vector3 fwd = body.forward;

            // The locked target wins if it is in range and not behind, where a dot product above
            // -0.2 means within about 101° of forward.
            if (Targeting.HasLiveTarget)
            {
                EnemyController cur = Targeting.Current;
                Vector3 d = cur.transform.position - eye;
                if (d.sqrMagnitude < lookRange * lookRange
                    && Vector3.Dot(d.normalized, fwd) > -0.2f)
                {
                    currentTarget = cur.transform;
                    return;
                }
            }
            // Otherwise it takes the nearest live enemy inside the same range and cone.
            float best = lookRange * lookRange;
            var all = EnemyController.All;
            for (int i = 0; i < all.Count; i++)
            {
                EnemyController e = all[i];
                if (e == null || e.IsDead) continue;
                Vector3 delta = e.transform.position - eye;
                float sq = delta.sqrMagnitude;
                if (sq >= best || Vector3.Dot(delta.normalized, fwd) <= -0.2f) continue;
                best = sq;
                currentTarget = e.transform;
            }
            if (currentTarget != null) return;

            // As a last resort it takes the nearest active NPC within 5 m, in any direction.
            best = 5f * 5f;
            var npcs = NpcInteractable.All;
            for (int i = 0; i < npcs.Count; i++)
            {
                NpcInteractable n = npcs[i];
                if (n == null || !n.isActiveAndEnabled) continue;
                float sq = (n.transform.position - eye).sqrMagnitude;
                if (sq >= best) continue;
                best = sq;
                currentTarget = n.transform;
            }
        }

        void UpdateAimPitch()
        {
            bool locked = skillExec != null && skillExec.IsLocked;
            float aimTargetPitch = 0f;
            if (enableAimPitch && locked && currentTarget != null
                && spine2Bone != null)
            {
                // Raises the target by the chest's height above the body, so a target standing at
                // the same ground level gives zero pitch.
                Vector3 aimPoint = currentTarget.position
                    + Vector3.up * (spine2Bone.position.y - body.position.y)
                    - spine2Bone.position;
                
                // Targets closer than 0.2 m give an unstable direction and keep the pitch at zero.
                if (aimPoint.sqrMagnitude > 0.04f)
                {
                    // Clamping keeps Asin away from its ±1 edge. A target 1 m lower across 5 m of
                    // ground gives y ≈ -0.196 and a pitch of ≈ -11.3°, which is negated to +11.3°
                    // and then clamped to ±12.
                    float pitch = Mathf.Asin(Mathf.Clamp(aimPoint.normalized.y, -0.99f, 0.99f))
                                * Mathf.Rad2Deg;
                    // A 3° dead zone stops small height differences from tilting the body.
                    if (Mathf.Abs(pitch) < 3f) pitch = 0f;
                    aimTargetPitch = Mathf.Clamp(-pitch, -maxAimPitch, maxAimPitch);
                }
            }
            // Tracks faster while a skill is locked (0.08 s) and relaxes slower afterward (0.16
            // s).
            currentAimPitch = Mathf.SmoothDamp(currentAimPitch, aimTargetPitch,
                ref aimPitchVel, locked ? 0.08f : 0.16f);
        }

        void UpdateSpring(float dt)
        {
            if (!enableHitRecoil)
            {
                recoilAngles = Vector3.zero;
                recoilVelocity = Vector3.zero;
                return;
            }
            // Damped spring toward zero, integrated by semi-implicit Euler: velocity is updated
            // first, then angles.
            Vector3 accel = -recoilStiffness * recoilAngles - recoilDamping * recoilVelocity;
            recoilVelocity += accel * dt;
            recoilAngles += recoilVelocity * dt;
        }

        public void OnMeleeHit(Vector3 hitForward, int comboIndex)
        {
            if (!enableHitRecoil) return;
            // Combo index 1 mirrors yaw and roll; index 2 and above hits 1.6× harder, giving an
            // angle kick of (-1.92, 1.6, 1.28) and a velocity kick of (-14.4, 11.2, 9.6).
            float strength = comboIndex >= 2 ? 1.6f : 1f;
            float sgn = comboIndex == 1 ? -1f : 1f;
            recoilAngles += new Vector3(-1.2f, 1.0f * sgn, 0.8f * sgn) * strength;
            recoilVelocity += new Vector3(-9f, 7f * sgn, 6f * sgn) * strength;
        }

        /// <summary>
        /// Runs after the Animator has written the pose, so these rotations stack
        /// on top of the animated spine bones.
        /// </summary>
        void LateUpdate()
        {
            if (spine1Bone == null || activeWeight <= 0.001f) return;
            if (vis != null && vis.InShowcase) return;
            
            float dt = Time.deltaTime;
            float breath = 0f;
            // Without a PlayerController, "moving" means a smoothed speed above 0.2 m/s.
            bool moving = player != null ? player.IsMoving : smoothVel.sqrMagnitude > 0.04f;
            if (enableIdleBreathing && !moving)
            {
                idleTime += dt;
                breath = Mathf.Sin(idleTime * 2.1f) * breathAmplitude;
            }
            else
            {
                // Resetting idleTime makes breathing restart from zero phase, with no jump.
                idleTime = 0f;
            }

            float w = activeWeight;
            float rootPitch = (currentPitch + currentAimPitch + breath) * w;
            float rootRoll = currentRoll * w;
            Vector3 recoil = recoilAngles * w;

            // The shares 0.3, 0.4 and 0.3 add up to 1, so the whole bend is spread across the
            // three bones; with no UpperChest only 0.7 of it is applied.
            Add(spine1Bone, rootPitch * 0.3f + recoil.x * 0.3f, rootRoll * 0.3f + recoil.z * 0.3f, recoil.y * 0.3f);
            Add(spine2Bone, rootPitch * 0.4f + recoil.x * 0.4f, rootRoll * 0.4f + recoil.z * 0.4f, recoil.y * 0.4f);
            Add(spine3Bone, rootPitch * 0.3f + recoil.x * 0.3f, rootRoll * 0.3f + recoil.z * 0.3f, recoil.y * 0.3f);
        }

        void Add(Transform b, float pitch, float roll, float yaw)
        {
            if (b == null) return;
            // Skips near-zero offsets to avoid touching the bone.
            if (Mathf.Abs(pitch) + Mathf.Abs(roll) + Mathf.Abs(yaw) < 0.001f) return;
            // Rotations about the body's right, the body's forward and world up are pre-multiplied
            // in world space, so the lean follows the character and not the bone's own axes.
            b.rotation = Quaternion.AngleAxis(pitch, body.right)
                       * Quaternion.AngleAxis(roll, body.forward)
                       * Quaternion.AngleAxis(yaw, Vector3.up)
                       * b.rotation;
        }

        void OnAnimatorIK(int layerIndex)
        {
            if (!enableLookAt || anim == null || !anim.isHuman) return;
            if (vis != null && vis.InShowcase)
            {
                // In the showcase the look-at IK is switched off entirely.
                currentLookWeight = 0f;
                anim.SetLookAtWeight(0f);
                return;
            }

            float goalWeight = 0f;
            if (currentTarget != null && activeWeight > 0.5f)
            {
                Vector3 gaze = currentTarget.position + Vector3.up * 1.35f;
                lookTarget = Vector3.Lerp(lookTarget, gaze, Time.deltaTime * 7f);
                goalWeight = 0.85f;
            }
            else
            {
                Vector3 wander = body.position + body.forward * 5f + Vector3.up * 1.4f;
                lookTarget = Vector3.Lerp(lookTarget, wander, Time.deltaTime * 3f);
            }

            // OnAnimatorIK runs once per IK layer, so the weight fade advances only on layer 0 to
            // keep its speed independent of the layer count.
            if (layerIndex == 0)
                currentLookWeight = Mathf.MoveTowards(currentLookWeight, goalWeight, Time.deltaTime * 3.5f);

            // Below 0.01 the weight is set to zero outright.
            if (currentLookWeight > 0.01f)
            {
                anim.SetLookAtWeight(currentLookWeight, lookBodyWeight, lookHeadWeight, lookEyesWeight, lookClampWeight);
                anim.SetLookAtPosition(lookTarget);
            }
            else
            {
                anim.SetLookAtWeight(0f);
            }
        }
    }
}
