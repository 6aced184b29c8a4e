/*
 * Positions an isometric gameplay camera each LateUpdate from a pitch/yaw rotation, a smoothed
 * follow distance and a smoothed look-ahead offset taken from the player's locomotion. Pinch and
 * wheel zoom write a user distance, a live boss target adds extra distance, and trauma-driven
 * Perlin shake is layered on top of a separately smoothed base position. SetPreview switches to a
 * close three-quarter view around an anchor, turns off the occluder and suppresses shake.
 * SnapToTarget and SetPreview both reset the smoothing state, so the next frame starts from a
 * known position instead of easing in from stale velocities.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace MMO
{
    /// <summary>
    /// Isometric 3D camera that smoothly follows the local player (no rigidbody jitter).
    /// </summary>
    public class IsoCamera : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here, so a later camera
        /// that replaced it keeps the slot.
        /// </summary>
        public static IsoCamera Instance { get; private set; }
        /// <summary>
        /// When empty, LateUpdate picks up the local player's transform, and until then the
        /// gameplay camera does not move.
        /// </summary>
        public Transform target;
        public float pitch = 50f;
        public float yaw = 45f;
        /// <summary>
        /// Live smoothed distance that eases toward the user or boss distance each frame; in play
        /// mode Awake resets it to zoomDefault clamped to the zoom range.
        /// </summary>
        public float distance = 14.5f;
        public float minDistance = 9.5f;
        public float maxDistance = 22f;
        /// <summary>
        /// zoomMin and zoomMax bound every pinch, wheel and UserDistance write, and zoomMax also
        /// caps the boss pull-back.
        /// </summary>
        public float zoomDefault = 14.5f;
        public float zoomMin = 9.5f;
        public float zoomMax = 22f;
        public float bossExtraDistance = 3.5f;
        /// <summary>
        /// SmoothDamp time for the base position; about 0.12 s of lag keeps the follow soft without
        /// trailing far behind.
        /// </summary>
        public float smoothTime = 0.12f;
        // Bakış noktası: oyuncunun hemen üzerinde.
        public Vector3 lookOffset = new Vector3(0f, 1.1f, 0f);
        // İleri bakış: look-at noktası oyuncunun hareket yönüne doğru kayar.
        public float lookAhead = 1.3f;
        /// <summary>
        /// SmoothDamp time for the look-ahead offset, so a sudden direction change slides the aim
        /// point over roughly a third of a second.
        /// </summary>
        public float lookAheadSmooth = 0.35f;
        public float defaultFov = 44f;

        /// <summary>
        /// Any value at or below zero means "no override", and every reader then falls back to
        /// distance.
        /// </summary>
        float userDistance = -1f; // pinch-zoom lets the player override the auto distance

        /// <summary>Oyun kamerasının far-clip mesafesi.</summary>
        public static float GameplayFarClip = 120f;
        public float previewDistance = 4.2f;
        public float previewSideOffset = 0.8f;
        public float previewFarClip = 150f;

        /// <summary>
        /// Switching preview on or off clears the follow velocity and hasBase, so gameplay follow
        /// restarts from wherever the camera is when preview ends.
        /// </summary>
        public void SetPreview(bool on, bool snap = false, Vector3? anchor = null)
        {
            preview = on;
            // Leaving preview also arms the snap, so the next preview entry jumps straight into
            // place on its first frame.
            if (snap || !preview) previewSnap = true;
            if (anchor.HasValue) previewAnchor = anchor.Value;
            velocity = Vector3.zero;
            hasBase = false;
            // Önizlemede occluder kapatılır (karakter kameraya çok yakın)
            var o = GetComponent<CameraOccluder>();
            // The occluder is disabled only while preview is on and re-enabled when it is turned
            // off.
            if (o != null) o.enabled = !on;
        }
        bool preview, previewSnap;
        Vector3? previewAnchor;
        float zoomVel;
        Camera ownCamera;
        /// <summary>
        /// basePos is the smoothed follow position without shake, velocity is its SmoothDamp state,
        /// and ahead/aheadVel hold the look-ahead offset and its SmoothDamp state.
        /// </summary>
        Vector3 velocity, basePos, aheadVel, ahead;
        bool hasBase;
        float distanceAtPinch;
        /// <summary>
        /// Touch ids that began over UI; they stay excluded from pinch until the finger lifts, even
        /// if it slides off the UI.
        /// </summary>
        readonly HashSet<int> uiTouches = new HashSet<int>();
        /// <summary>
        /// Ids and starting finger distance of the current pinch; -1 means no pinch is in progress.
        /// </summary>
        int pinchA = -1, pinchB = -1;
        float pinchStart = -1f;

        /// <summary>Oyun kamerası her zaman tek sabit far-clip ve varsayılan FOV kullanır; önizlemede
        /// far-clip en az previewFarClip olur.</summary>
        void ApplyFarClip()
        {
            if (ownCamera == null) ownCamera = GetComponent<Camera>();
            if (ownCamera == null) return;
            // In preview the far plane is the larger of the two, e.g. max(150, 120) = 150; the
            // comparisons only write the camera when the value actually differs.
            float want = preview ? Mathf.Max(previewFarClip, GameplayFarClip) : GameplayFarClip;
            if (Mathf.Abs(ownCamera.farClipPlane - want) > 0.01f) ownCamera.farClipPlane = want;
            // FOV is forced back to the default only outside preview, so a FOV set during preview
            // stays until gameplay resumes.
            if (!preview && Mathf.Abs(ownCamera.fieldOfView - defaultFov) > 0.01f) ownCamera.fieldOfView = defaultFov;
        }

        void Awake()
        {
            Instance = this;
            if (GetComponent<CameraOccluder>() == null) gameObject.AddComponent<CameraOccluder>();
            // Random Perlin seed so separate camera instances do not shake in lockstep.
            seed = Random.value * 100f;
            ApplyFarClip();
            // Oyun yayında uzaklığı manuel zoom limitlerine çek — Inspector değerleri
            // serialized kaldığından Play'de farklı bir uzaklıkla başlanabiliyordu.
            if (Application.isPlaying)
            {
                distance     = Mathf.Clamp(zoomDefault, zoomMin, zoomMax);
                userDistance = distance;
                minDistance  = zoomMin;
                maxDistance  = zoomMax;
            }
            // The flag is static, so the settings subscription is added once per process; the
            // handler writes the static shakeEnabled, which every instance reads.
            if (!shakeHooked)
            {
                shakeHooked = true;
                shakeEnabled = UISettings.CameraShake; // ayarlarda kapatıldıysa ilk saniyelerde doğru başlasın
                UISettings.Changed += () => shakeEnabled = UISettings.CameraShake;
            }
        }
        void OnDestroy() { if (Instance == this) Instance = null; }

        void LateUpdate()
        {
            ApplyFarClip();
            if (preview)
            {
                // Anchor falls back to the target, then to the world origin; the view looks at a
                // point 1 m above it.
                Vector3 anchor = previewAnchor ?? (target != null ? target.position : Vector3.zero);
                Vector3 look = anchor + Vector3.up * 1f;
                // A fixed world direction at yaw 45°, independent of the gameplay yaw; the camera
                // sits 4.2 m out along it and 0.35 m higher, then shifts sideways along its own
                // right axis.
                Vector3 dir = Quaternion.Euler(0f, 45f, 0f) * Vector3.forward;
                Vector3 pv = look + dir * previewDistance + Vector3.up * 0.35f;
                Quaternion pq = Quaternion.LookRotation(look - pv, Vector3.up);
                pv += pq * Vector3.right * (-previewSideOffset);
                // Önizlemede ilk kare anında otur
                if (previewSnap)
                {
                    transform.position = pv;
                    transform.rotation = pq;
                    previewSnap = false;
                    return;
                }
                // Frame-rate independent easing: at 60 fps dt ≈ 0.0167 gives pt ≈ 1 − e^−0.2 ≈
                // 0.18, so about 18% of the remaining gap closes each frame.
                float pt = 1f - Mathf.Exp(-Time.deltaTime * 12f);
                transform.position = Vector3.Lerp(transform.position, pv, pt);
                transform.rotation = Quaternion.Slerp(transform.rotation, pq, pt);
                return;
            }
            if (target == null)
            {
                var player = PlayerController.Instance;
                if (player != null) target = player.transform; else return;
            }

            // Zoom runs before the distance blend so this frame's pinch or wheel input already
            // affects the target distance.
            HandleZoom();

            // Önünü gör: oyuncunun son hareket yönüne hafifçe kaymış look-at
            Vector3 aheadGoal = Vector3.zero;
            var pc = PlayerController.Instance;
            // Look-ahead only applies while the followed transform is the living local player;
            // otherwise it eases back to zero.
            if (pc != null && pc.transform == target && !pc.IsDead)
                aheadGoal = pc.Locomotion * lookAhead;
            ahead = Vector3.SmoothDamp(ahead, aheadGoal, ref aheadVel, lookAheadSmooth);

            // Boss encounters pull the camera further back
            float wanted = userDistance > 0f ? userDistance : distance;
            if (Targeting.HasLiveTarget && Targeting.Current.def != null && Targeting.Current.def.isBoss)
                wanted = Mathf.Min(zoomMax + bossExtraDistance, wanted + bossExtraDistance);
            distance = Mathf.SmoothDamp(distance, wanted, ref zoomVel, 0.35f);

            Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
            // Unshaken goal position: the aim point (target + ahead + lookOffset) backed off along
            // the view direction by the current distance.
            Vector3 right = target.position + ahead + lookOffset - rot * Vector3.forward * distance;

            if (!hasBase)
            {
                // Without this, the first frame after a reset would smooth from an old basePos.
                basePos = transform.position; // start from the current position on the first frame
                hasBase = true;
            }
            // Baz hedef pozisyon YUMUŞATILIYOR; trauma BUNUN ÜZERİNE eklenir — yumuşatma
            // sonradan shake pozisyonunu silip kamerayı yavaşça yeniden salıyordu
            basePos = Vector3.SmoothDamp(basePos, right, ref velocity, smoothTime);
            Vector3 offset = Vector3.zero;
            Quaternion tilt = Quaternion.identity;
            // Shake is added after smoothing, so SmoothDamp never sees or damps the offset.
            if (trauma > 0.0001f)
            {
                // Amplitude grows as trauma^1.5: trauma 0.5 gives s ≈ 0.354, about 0.18 m of
                // offset, 0.7° of pitch/yaw and 0.85° of roll at most.
                float s = trauma * Mathf.Sqrt(trauma); // amplitüd: trauma^1.5
                // Uses unscaled time, so shake keeps moving and decaying while Time.timeScale is
                // slowed or zero.
                float t = Time.unscaledTime * 22f;
                // Three channels read the same noise at offset seeds, so x, y and roll move
                // independently but stay smooth.
                float nx = Mathf.PerlinNoise(seed, t) * 2f - 1f;
                float ny = Mathf.PerlinNoise(seed + 13.7f, t) * 2f - 1f;
                float nr = Mathf.PerlinNoise(seed + 41.3f, t) * 2f - 1f;
                offset = (transform.right * nx + transform.up * ny) * 0.5f * s;
                tilt = Quaternion.Euler(ny * 2f * s, nx * 2f * s, nr * 2.4f * s);
                trauma = Mathf.MoveTowards(trauma, 0f, traumaDecay * Time.unscaledDeltaTime);
            }
            transform.position = basePos + offset;
            // The rotation is always the fixed pitch/yaw plus tilt and never looks at the target,
            // so the look-ahead shifts the view by moving the camera, not by turning it.
            transform.rotation = rot * tilt;
        }

        /// <summary>
        /// Writes only userDistance, which the LateUpdate distance blend then eases toward.
        /// </summary>
        void HandleZoom()
        {
            var ts = Touchscreen.current;
            if (ts != null)
            {
                int active = 0;
                int idA = -1, idB = -1;
                Vector2 posA = Vector2.zero, posB = Vector2.zero;
                // Counts presses not claimed by UI, keeping the first two as the pinch pair; a
                // third finger makes active 3, which cancels the pinch.
                foreach (var t in ts.touches)
                {
                    int id = t.touchId.ReadValue();
                    // Parmak UI ÜZERİNDE basmışsa kamera havuzuna GİRMEZ — HUD butonu üzerindeki
                    // dokunuşlar kamerayı hareket ettirmesin (joystick/buton ateşi ile kamera karışıyordu)
                    if (t.press.wasPressedThisFrame && TouchOverUI(id)) uiTouches.Add(id);
                    // A released touch is dropped from the UI set here, so the same id can count
                    // as a pinch finger next time.
                    if (!t.press.isPressed) { uiTouches.Remove(id); continue; }
                    if (uiTouches.Contains(id) || UITouchRegistry.IsUITouch(id)) continue;
                    if (active == 0) { posA = t.position.ReadValue(); idA = id; }
                    else if (active == 1) { posB = t.position.ReadValue(); idB = id; }
                    active++;
                }
                // Joystick veya saldırı basılıyken iki parmak pinch olarak sayılmaz
                var joyCh = VirtualJoystick.Instance;
                var pSkill = PlayerController.Instance != null ? PlayerController.Instance.Skills : null;
                bool inputActive = (joyCh != null && joyCh.Active) || (pSkill != null && pSkill.attackHeld);
                // Exactly two free fingers, and no joystick or held attack, are needed; anything
                // else resets the pinch below.
                if (active == 2 && !inputActive)
                {
                    float d = Vector2.Distance(posA, posB);
                    // A new pinch, or a change in which fingers form the pair, re-bases the start
                    // distance so the zoom does not jump.
                    if (pinchStart < 0f || idA != pinchA || idB != pinchB)
                    {
                        pinchStart = d;
                        distanceAtPinch = userDistance > 0f ? userDistance : distance;
                        pinchA = idA; pinchB = idB;
                    }
                    else
                    {
                        // Spreading fingers shrinks the distance: going from 200 px to 400 px
                        // gives scale 0.5, so 14.5 would want 7.25, which clamps to 9.5. Max(1, d)
                        // guards against a zero finger gap.
                        float scale = pinchStart / Mathf.Max(1f, d);
                        float wantedDist = Mathf.Clamp(distanceAtPinch * scale, zoomMin, zoomMax);
                        // The step is capped at 24 units per second of real time, so fast pinches
                        // still ease instead of teleporting.
                        userDistance = Mathf.MoveTowards(userDistance > 0f ? userDistance : distance, wantedDist, 24f * Time.unscaledDeltaTime);
                    }
                }
                else
                {
                    pinchStart = -1f;
                    pinchA = pinchB = -1;
                }
            }
            var mouse = Mouse.current;
            if (mouse != null)
            {
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                {
                // Fare imleç UI paneli üzerindeyse scroll HUD'a/butona kayar — kamera zoom'u tetiklenmez
                var es = EventSystem.current;
                if (es == null || !es.IsPointerOverGameObject())
                    userDistance = Mathf.Clamp((userDistance > 0f ? userDistance : distance) - Mathf.Sign(scroll) * 0.8f, zoomMin, zoomMax);
                }
            }
        }

        static bool TouchOverUI(int touchId)
        {
            // The registry is checked first, so a touch it claims counts as UI even if the
            // EventSystem reports nothing under it.
            if (UITouchRegistry.IsUITouch(touchId)) return true;
            var es = EventSystem.current;
            return es != null && es.IsPointerOverGameObject(touchId);
        }

        // Trauma sistemi
        public void Shake(float amount) => Shake(amount, 0.25f);
        /// <summary>
        /// Ignored while shake is disabled or during preview.
        /// </summary>
        public void Shake(float intensity, float duration)
        {
            if (!shakeEnabled || preview) return;
            intensity = Mathf.Clamp01(intensity);
            // A hit below 80% of the current trauma is dropped; e.g. at trauma 0.5, 0.35 is
            // ignored but 0.45 is accepted.
            if (intensity < trauma * 0.8f) return; // hâlâ daha sert bir shake sönmüyor
            trauma = Mathf.Max(trauma, intensity);
            // Decay is chosen so the current trauma fades in about duration seconds; the 0.05 s
            // floor stops a zero duration from dividing by zero.
            traumaDecay = trauma / Mathf.Max(0.05f, duration);
        }

        // Diğer sistemler için statik kısayol
        public static void ShakeCam(float intensity, float duration = 0.25f)
        {
            // Silently does nothing when no camera instance exists.
            if (Instance != null) Instance.Shake(intensity, duration);
        }

        float trauma, traumaDecay, seed;
        static bool shakeEnabled = true, shakeHooked;

        /// <summary>Current camera distance; setting it clamps the value to the zoom range.</summary>
        public float UserDistance
        {
            // Reads the override when set, otherwise the live smoothed distance.
            get => userDistance > 0f ? userDistance : distance;
            // Any write, including zero or a negative, becomes a valid override because it is
            // clamped up to zoomMin.
            set => userDistance = Mathf.Clamp(value, zoomMin, zoomMax);
        }

        /// <summary>Snap the camera to its target immediately, without smoothing.</summary>
        public void SnapToTarget()
        {
            if (target == null) return;
            Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
            // Puts the camera at the target without any look-ahead and at the current smoothed
            // distance, not the wanted one.
            transform.position = target.position + lookOffset - rot * Vector3.forward * distance;
            transform.rotation = rot;
            basePos = transform.position;
            hasBase = true;
            velocity = Vector3.zero;
            ahead = Vector3.zero;
            aheadVel = Vector3.zero;
            // Clearing trauma stops any running shake so the snap lands on an exact pose.
            trauma = 0f;
        }
    }
}
