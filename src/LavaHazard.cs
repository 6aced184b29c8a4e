/*
 * Deals periodic fire damage, a percentage of max health, while the player stands inside any of a
 * list of circular pools measured on the XZ plane. Each Update checks the pools in order and
 * applies at most one tick, from the first pool that contains the player. It then shows a nova
 * effect and a throttled HUD message.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Lav göleti — daire şeklinde alev hasarı veren çevresel tehlike.
    /// Oyuncu bölgedeyken her tikte saniyede Maksimum Canın belirlenen yüzdesi oranında alev hasarı alır.
    /// </summary>
    public class LavaHazard : MonoBehaviour
    {
        [System.Serializable]
        public struct Pool
        {
            public float x;
            public float z;
            public float radius;
        }

        public List<Pool> pools = new List<Pool>();

        public float percentPerSecond = 6f;    // Saniyede maksimum canın %6'sı
        public float tickInterval = 0.5f;
        public Element element = Element.Fire;
        public string message = "Lav! Yanıyorsun";

        public string vfxStyle = "fire";
        public Color vfxColor = new Color(1f, 0.45f, 0.1f);

        float nextTick;
        float nextNotify;

        void Update()
        {
            var p = PlayerController.Instance;
            // nextTick only advances after a hit, so a player who steps in is damaged on their
            // first frame inside.
            if (p == null || p.IsDead || Time.time < nextTick) return;

            Vector3 pp = p.transform.position;
            foreach (var pool in pools)
            {
                float dx = pp.x - pool.x, dz = pp.z - pool.z;
                if (dx * dx + dz * dz > pool.radius * pool.radius) continue;

                nextTick = Time.time + tickInterval;
                // Per-tick damage is the per-second share times the interval: 1000 max health, 6
                // percent and 0.5 s give 30 per tick.
                float damage = p.Stats.MaxHealth * percentPerSecond * 0.01f * tickInterval;
                
                var dmg = new DamageInfo
                {
                    amount = damage, element = element, source = null,
                    sourceLevel = 30, hitPoint = pp + Vector3.up * 1.2f,
                    isDot = true
                };
                p.Health.TakeDamage(dmg);

                VfxFactory.Nova(pp + Vector3.up * 0.1f, vfxColor, 0.8f, vfxStyle);

                // The warning repeats at most every three seconds, even though damage ticks
                // faster.
                if (Time.time > nextNotify && HUD.Instance != null)
                {
                    HUD.Instance.Notify(message, vfxColor);
                    nextNotify = Time.time + 3f;
                }
                // Overlapping pools do not stack; one hit per tick at most.
                break;
            }
        }
    }
}
