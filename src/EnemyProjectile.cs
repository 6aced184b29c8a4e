/*
 * An enemy or boss shot. Fire sends it straight from a point, turning towards the player by a
 * homing rate, until it reaches the player, strikes ground or an obstacle, or its lifetime ends.
 * Lob arcs it onto a landing point in a set flight time; it can only hurt on landing. On impact
 * it damages the player it touched, or any player within its splash radius, and seeds a ground
 * hazard when it carries one. A lifetime that runs out ends the shot without an impact.
 */
using UnityEngine;

namespace MMO
{
    public class EnemyProjectile : MonoBehaviour
    {
        static int solidMask = -1;
        static int SolidMask => solidMask == -1 ? (solidMask = LayerMask.GetMask(GameLayers.Ground, GameLayers.Obstacle)) : solidMask;

        Vector3 dir, from, landAt;
        float speed, dmg, aoe, size, homing, endTime, flight, t, arc;
        int level;
        Element element;
        Color color;
        HazardKind hazard;
        GameObject owner;
        bool lob;

        /// <summary>
        /// Flies along dir (any length) at speed m/s for lifetime seconds, turning towards the
        /// player's chest by up to homing degrees a second. aoe 0 hits only the player it touches.
        /// </summary>
        public static EnemyProjectile Fire(Vector3 from, Vector3 dir, float speed, float dmg, int level, Element element,
            Color color, float aoe, HazardKind hazard, GameObject owner, float size, float homing, float lifetime)
        {
            var p = Make(from, dmg, level, element, color, aoe, hazard, owner, size);
            p.dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            p.speed = speed; p.homing = homing;
            p.endTime = Time.time + lifetime;
            return p;
        }

        /// <summary>Arcs from from onto landAt in flight seconds and bursts there over aoe (at least 1 m).</summary>
        public static EnemyProjectile Lob(Vector3 from, Vector3 landAt, float flight, float dmg, int level, Element element,
            Color color, float aoe, HazardKind hazard, GameObject owner, float size)
        {
            var p = Make(from, dmg, level, element, color, Mathf.Max(1f, aoe), hazard, owner, size);
            p.lob = true; p.from = from; p.landAt = landAt;
            p.flight = Mathf.Max(0.05f, flight);
            // The apex rises a third of the flat distance, at least 1.5 m.
            p.arc = Mathf.Max(1.5f, EnemyGround.Flat(from, landAt) * 0.35f);
            return p;
        }

        static EnemyProjectile Make(Vector3 from, float dmg, int level, Element element, Color color, float aoe,
            HazardKind hazard, GameObject owner, float size)
        {
            var go = new GameObject("EnemyProjectile");
            go.transform.position = from;
            var p = go.AddComponent<EnemyProjectile>();
            p.dmg = dmg; p.level = level; p.element = element; p.color = color; p.aoe = aoe;
            p.hazard = hazard; p.owner = owner; p.size = size;
            if (Application.isPlaying) EnemyFx.TintProjectile(EnemyFx.MakeProjectileBody(go.transform), color, size);
            return p;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (lob)
            {
                t += dt / flight;
                float k = Mathf.Min(1f, t);
                transform.position = Vector3.Lerp(from, landAt, k) + Vector3.up * (arc * 4f * k * (1f - k));
                if (t >= 1f) Impact(landAt, false);
                return;
            }
            var pc = PlayerController.Instance;
            bool alive = pc != null && !pc.IsDead;
            Vector3 pos = transform.position;
            if (homing > 0f && alive)
                dir = Vector3.RotateTowards(dir, (pc.transform.position + Vector3.up * 1.1f - pos).normalized, homing * Mathf.Deg2Rad * dt, 0f);
            Vector3 next = pos + dir * speed * dt;
            if (alive && Touches(pos, next, pc.transform.position)) { Impact(next, true); return; }
            if (Physics.Raycast(pos, dir, out RaycastHit hit, speed * dt, SolidMask, QueryTriggerInteraction.Ignore)) { Impact(hit.point, false); return; }
            transform.position = next;
            if (Time.time >= endTime) { EnemyFx.GlintSmall(next, color); Destroy(gameObject); }
        }

        /// <summary>Whether the step from a to b passes within reach of the player standing at pp.</summary>
        bool Touches(Vector3 a, Vector3 b, Vector3 pp)
        {
            Vector3 ab = b - a, ap = pp - a; ab.y = 0f; ap.y = 0f;
            float k = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
            Vector3 c = Vector3.Lerp(a, b, k);
            return EnemyGround.Flat(c, pp) <= 0.45f + 0.25f * size && c.y > pp.y - 0.3f && c.y < pp.y + 2.2f;
        }

        void Impact(Vector3 at, bool direct)
        {
            var pc = PlayerController.Instance;
            if (pc != null && !pc.IsDead && (direct || (aoe > 0f && EnemyGround.Flat(at, pc.transform.position) <= aoe)) && dmg > 0f)
            {
                Vector3 push = EnemyGround.FlatDir(at, pc.transform.position);
                pc.Health.TakeDamage(new DamageInfo
                {
                    amount = dmg, element = element, source = owner != null ? owner : null, sourceLevel = level,
                    hitPoint = pc.transform.position + Vector3.up * 1.1f, direction = direct ? dir : push,
                    knockback = aoe > 0f ? 1.5f : 0.5f, stagger = 0.35f
                });
            }
            if (aoe > 0f)
            {
                VfxFactory.Explosion(at, color, aoe, element == Element.Fire ? "fire" : "nova");
                EnemyDirector.Sound("explosion", at, 0.6f, 0.08f);
            }
            else VfxFactory.HitSpark(at, color);
            if (hazard != HazardKind.None)
                EnemyHazard.Spawn(hazard, at, Mathf.Max(1.2f, aoe * 0.8f), 5f, dmg * 0.15f, level, owner,
                    hazard == HazardKind.Poison ? 20f : 0f);
            Destroy(gameObject);
        }
    }
}
