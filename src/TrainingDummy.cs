using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// A high-HP Combat Test Dummy that displays incoming Damage Per Second (DPS).
    /// </summary>
    [RequireComponent(typeof(EnemyController), typeof(Health))]
    public class TrainingDummy : MonoBehaviour
    {
        /// <summary>
        /// Enabled dummies, kept in step by OnEnable and OnDisable.
        /// </summary>
        public static readonly System.Collections.Generic.List<TrainingDummy> All = new System.Collections.Generic.List<TrainingDummy>();

        private EnemyController ec;
        private Health health;
        private float lastHitTime;
        /// <summary>
        /// Total damage since dpsWindowStart; together they give the running DPS.
        /// </summary>
        private float rollingDamage;
        private float dpsWindowStart;
        private Quaternion baseRot;
        private float wobbleTime;
        private Vector3 wobbleDir = Vector3.forward;

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        private void Awake()
        {
            // The resting rotation is stored once so wobbles always return to the placed pose.
            baseRot = transform.localRotation;
            GameLayers.SetLayerRecursive(gameObject, GameLayers.EnemyLayer);

            ec = GetComponent<EnemyController>();
            if (ec != null)
            {
                ec.isDummy = true;
                // A definition assigned in the inspector is kept; only a missing one is replaced
                // by a runtime instance.
                if (ec.def == null)
                {
                    var def = ScriptableObject.CreateInstance<EnemyDefinition>();
                    def.id = "training_dummy";
                    def.displayName = "Talim Kuklası";
                    def.maxHealth = 999999f;
                    def.armor = 20f;
                    def.wander = false;
                    def.aggroRange = 0f;
                    def.headHeight = 1.9f;
                    ec.def = def;
                }
            }

            if (GetComponent<Collider>() == null)
            {
                // A capsule 1.9 tall centred at 0.95 spans from the feet to 1.9, matching
                // headHeight.
                var col = gameObject.AddComponent<CapsuleCollider>();
                col.center = new Vector3(0, 0.95f, 0);
                col.radius = 0.45f;
                col.height = 1.9f;
            }

            health = GetComponent<Health>();
            if (health != null)
            {
                health.maxHealth = 999999f;
                health.current = 999999f;
                health.armor = 20f;
                // Unsubscribed in OnDestroy.
                health.OnDamaged += OnDamaged;
            }
        }

        private void OnDestroy()
        {
            if (health != null)
                health.OnDamaged -= OnDamaged;
        }

        private void OnDamaged(DamageInfo info)
        {
            float now = Time.time;
            // A gap of more than 3.5 seconds starts a new window. Example: hits of 100 at 10s, 11s
            // and 12s give a window from 10s with 300 damage over 2s, which is 150 DPS.
            if (now - lastHitTime > 3.5f)
            {
                rollingDamage = 0f;
                dpsWindowStart = now;
            }
            lastHitTime = now;
            rollingDamage += info.amount;

            // The 0.5-second floor avoids dividing by zero on the first hit, so a lone 200 hit
            // reads as 400 DPS.
            float duration = Mathf.Max(0.5f, now - dpsWindowStart);
            float dps = rollingDamage / duration;

            SoundManager.PlayAt("arrow_hit", transform.position + Vector3.up * 1f, 0.7f);

            // A hit with no usable direction tilts the dummy backward instead.
            wobbleDir = info.direction.sqrMagnitude > 0.01f ? info.direction.normalized : -transform.forward;
            wobbleTime = 0.25f;

            VfxFactory.Pickup(info.hitPoint != Vector3.zero ? info.hitPoint : transform.position + Vector3.up * 1.1f,
                new Color(0.85f, 0.7f, 0.45f));

            if (HUD.Instance != null && info.amount > 0f)
            {
                string crit = info.isCrit ? " <color=#FFDD44>[KRİTİK!]</color>" : "";
                HUD.Instance.Notify($"Talim Kuklası: {Mathf.RoundToInt(info.amount)} Hasar{crit} | DPS: {Mathf.RoundToInt(dps)}", new Color(0.95f, 0.88f, 0.72f));
            }

            // Health is refilled after every hit, so damage never accumulates.
            if (health != null)
                health.current = health.maxHealth;
        }

        private void Update()
        {
            if (wobbleTime > 0f)
            {
                wobbleTime -= Time.deltaTime;
                // A 25 rad/s sine whose 10-degree amplitude shrinks linearly to 0 over the
                // 0.25-second wobble.
                float angle = Mathf.Sin(wobbleTime * 25f) * 10f * (wobbleTime / 0.25f);
                // The tilt axis lies flat and at right angles to the hit direction.
                Vector3 axis = Vector3.Cross(Vector3.up, wobbleDir);
                transform.localRotation = Quaternion.AngleAxis(angle, axis) * baseRot;
            }
            else
            {
                // Outside a wobble, the rotation eases back toward baseRot by a frame-rate-scaled
                // fraction.
                transform.localRotation = Quaternion.Slerp(transform.localRotation, baseRot, Time.deltaTime * 10f);
            }
        }
    }
}
