/*
 * A ground zone left by enemy attacks, affixes, bosses and world events: burning ground, poison
 * and lava pools, frost, sticky webs and wandering sand whirls. It lies on the ground for its
 * duration and, every half second while the player stands inside its radius (measured on the XZ
 * plane), deals its damage as a damage-over-time tick of the kind's element. Web and Sand also
 * slow, and Poison also leaves a lingering poison of a share of each tick. A static list of live
 * zones lets a dying boss end everything it made.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    public class EnemyHazard : MonoBehaviour
    {
        const float Tick = 0.5f;
        static readonly List<EnemyHazard> live = new List<EnemyHazard>();

        HazardKind kind;
        float radius, damage, extra, endTime, nextTick, wanderSpeed;
        int level;
        GameObject owner;
        Vector3 home, wanderDir;

        /// <summary>
        /// Lays a zone on the ground at pos. damage is dealt per tick; extra is the slow percent
        /// for Web and Sand (30 when 0) and, for Poison, the percent of each tick that lingers as
        /// poison. owner may be null; EndFrom(owner) ends the zone early. None gives null.
        /// </summary>
        public static EnemyHazard Spawn(HazardKind kind, Vector3 pos, float radius, float duration, float damage,
                                        int level, GameObject owner = null, float extra = 0f)
        {
            if (kind == HazardKind.None || duration <= 0f || radius <= 0f) return null;
            var go = new GameObject("Hazard_" + kind);
            go.transform.position = EnemyGround.Snap(pos);
            var h = go.AddComponent<EnemyHazard>();
            h.kind = kind; h.radius = radius; h.damage = damage; h.level = level; h.extra = extra;
            h.owner = owner; h.home = go.transform.position;
            h.endTime = Time.time + duration;
            live.Add(h);
            // The aura disc spans 2.6 times its radius, so 0.77 of the zone radius covers the zone.
            EnemyFx.Aura(go.transform, ColorOf(kind), radius * 0.77f, 4f + radius * 4f);
            if (kind == HazardKind.Fire || kind == HazardKind.Lava)
                EnemyFx.Decal(go.transform.position, new Color(0.08f, 0.05f, 0.04f, 0.8f), radius * 2f, duration);
            return h;
        }

        /// <summary>Ends every zone that owner made.</summary>
        public static void EndFrom(GameObject owner)
        {
            if (owner == null) return;
            for (int i = live.Count - 1; i >= 0; i--)
                if (live[i] != null && live[i].owner == owner) live[i].End();
        }

        /// <summary>Makes the zone drift at speed m/s, turning at random and held within 8 m of where it was laid.</summary>
        public void Wander(float speed)
        {
            wanderSpeed = speed;
            wanderDir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
        }

        void End() { live.Remove(this); Destroy(gameObject); }

        void OnDestroy() { live.Remove(this); }

        void Update()
        {
            float now = Time.time;
            if (now >= endTime) { End(); return; }
            if (wanderSpeed > 0f) Drift();

            var p = PlayerController.Instance;
            if (p == null || p.IsDead || now < nextTick) return;
            Vector3 pp = p.transform.position;
            if (EnemyGround.Flat(transform.position, pp) > radius || Mathf.Abs(pp.y - transform.position.y) > 3f) return;
            nextTick = now + Tick;

            if (damage > 0f)
                p.Health.TakeDamage(new DamageInfo
                {
                    amount = damage, element = ElementOf(kind), source = owner != null ? owner : null,
                    sourceLevel = level, hitPoint = pp + Vector3.up, isDot = true
                });
            if (kind == HazardKind.Web || kind == HazardKind.Sand)
                EnemyDirector.SlowPlayer(extra > 0f ? extra : 30f, 1f, kind == HazardKind.Web ? "Yapışkan Ağ" : "Kum Fırtınası");
            else if (kind == HazardKind.Poison && extra > 0f && damage > 0f)
                EnemyDirector.PoisonPlayer(damage * extra / 100f, level);
        }

        void Drift()
        {
            // Turns by up to 90°/s at random, and heads back home once 8 m out.
            wanderDir = Quaternion.Euler(0f, Random.Range(-90f, 90f) * Time.deltaTime, 0f) * wanderDir;
            if (EnemyGround.FlatSqr(home, transform.position) > 64f)
                wanderDir = EnemyGround.FlatDir(transform.position, home);
            transform.position = EnemyGround.Snap(transform.position + wanderDir * wanderSpeed * Time.deltaTime);
        }

        static Element ElementOf(HazardKind k)
        {
            switch (k)
            {
                case HazardKind.Fire: case HazardKind.Lava: return Element.Fire;
                case HazardKind.Poison: case HazardKind.Web: return Element.Poison;
                case HazardKind.Frost: return Element.Ice;
                default: return Element.Physical;
            }
        }

        static Color ColorOf(HazardKind k)
        {
            switch (k)
            {
                case HazardKind.Fire: return EnemyTelegraph.Fire;
                case HazardKind.Lava: return new Color(1f, 0.32f, 0.05f);
                case HazardKind.Poison: return EnemyTelegraph.Poison;
                case HazardKind.Web: return new Color(0.9f, 0.9f, 1f);
                case HazardKind.Frost: return new Color(0.5f, 0.85f, 1f);
                default: return new Color(0.85f, 0.7f, 0.45f);
            }
        }
    }
}
