/*
 * Coordinates enemy behaviour through static state, with no scene object needed. Three
 * attack-token lists cap how many enemies of each kind attack at once, and a ten-entry slot array
 * spreads enemies around the player by angle. Callers take a token or slot, check it while acting,
 * and return it with ReleaseToken, ReleaseSlot or ReleaseAll; dead or disabled holders are swept
 * out lazily on the next query. Player velocity, the sight mask and the family sound keys are
 * computed on first read and then cached, and the slow and poison effects act on the player
 * singleton.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Wave 4 — Düşman takımlarının sahadaki ortak akıl defteri.
    ///   - Saldırı "jeton"u: aynı anda en fazla N düşman saldırır (Dark Souls usulü) → bunaltma hissi biter.
    ///   - Kuşatma "slotu": düşmanlar oyuncunun etrafında açı slotu tutar, üst üste binmez.
    ///   - Ortak ölüm/aggro sesi, yavaşlatma ve zehir efekti.
    /// Hepsi statik eriştirilir; singleton/GameObject gerekmez.
    /// </summary>
    public static class EnemyDirector
    {
        // ── Saldırı jetonu ─────────────────────────────────
        // Erken seviyede (≤ EarlyLevel) limitler düşer — oyuncu doğar doğmaz bombardıman edilmez.
        public const int MaxMeleeTokens = 3;
        public const int MaxRangedTokens = 2;
        public const int MaxSwarmTokens = 5;
        public const int EarlyLevel = 3;
        public const int EarlyMeleeTokens = 2;
        public const int EarlyRangedTokens = 1;
        public const int EarlySwarmTokens = 3;
        /// <summary>
        /// Holders of the melee, ranged and swarm tokens; kind 2 selects swarm, 1 ranged and any
        /// other value melee.
        /// </summary>
        private static readonly List<EnemyController> melee = new List<EnemyController>(8);
        private static readonly List<EnemyController> ranged = new List<EnemyController>(8);
        private static readonly List<EnemyController> swarm = new List<EnemyController>(8);

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that have not been checked yet.
        /// </summary>
        private static void Prune(List<EnemyController> l)
        {
            for (int i = l.Count - 1; i >= 0; i--)
            {
                var e = l[i];
                if (e == null || e.IsDead || !e.isActiveAndEnabled) l.RemoveAt(i);
            }
        }

        /// <summary>
        /// Level 3 or lower counts as early, so a level-2 melee enemy gets a cap of 2 and a
        /// level-10 one gets 3; unknown kinds fall back to the melee caps, matching the list
        /// TryTakeToken picks for them.
        /// </summary>
        public static int TokenCap(int kind, int level)
        {
            bool early = level <= 3;
            switch (kind)
            {
                case 0: return early ? 2 : 3;
                case 1: return early ? 1 : 2;   // ranged limit — orta hizada yığılmayı engeller
                case 2: return early ? 3 : 5;
                default: return early ? 2 : 3;
            }
        }

        public static bool TryTakeToken(EnemyController e, int kind)
        {
            List<EnemyController> l = kind == 2 ? swarm : (kind == 1 ? ranged : melee);
            // A null enemy is treated as level 99, so it is held to the full caps.
            int cap = TokenCap(kind, e != null ? e.Level : 99);
            // A holder keeps its token before any pruning or cap check, so it stays valid even
            // after the cap drops below the current count.
            if (l.Contains(e)) return true;
            Prune(l);
            if (l.Count >= cap) return false;
            l.Add(e);
            return true;
        }

        /// <summary>
        /// Answers the same question as TryTakeToken without taking the token.
        /// </summary>
        public static bool TokenFree(EnemyController e, int kind)
        {
            List<EnemyController> l = kind == 2 ? swarm : (kind == 1 ? ranged : melee);
            if (l.Contains(e)) return true;   // zaten jetonu var → her zaman geçerli
            Prune(l);
            return l.Count < TokenCap(kind, e != null ? e.Level : 99);
        }

        /// <summary>
        /// Returns the token without the caller needing to know its kind, because it removes from
        /// all three lists.
        /// </summary>
        public static void ReleaseToken(EnemyController e)
        {
            melee.Remove(e);
            ranged.Remove(e);
            swarm.Remove(e);
        }

        /// <summary>HUD için: şu an jeton tutan (yakın + uzak) düşman sayısı.</summary>
        public static int ActiveAttackers
        {
            // Counts only melee and ranged holders, so swarm attackers never appear in this total.
            get
            {
                Prune(melee);
                Prune(ranged);
                return melee.Count + ranged.Count;
            }
        }

        // ── Kuşatma slotu ────────────────────────────────
        private const int SlotCount = 10;
        /// <summary>
        /// Slot i sits i*36 degrees around the player, measured from +z toward +x; null means free.
        /// </summary>
        private static readonly EnemyController[] slots = new EnemyController[SlotCount];

        /// <summary>Oyuncu merkezli çemberin bir noktasını (slot) ayır; açıca en yakın boş slot.
        /// prefer: tercih edilen yön — verilirse preferWeight oranında o yöne yakın slotlar öne çıkar.</summary>
        public static int ClaimSlot(EnemyController e, Vector3 enemyPos, Vector3 playerPos, int current, Vector3 prefer = default, float preferWeight = 0f)
        {
            // An enemy that already holds its current slot keeps it, so it does not hop between
            // slots as it moves.
            if (current >= 0 && current < SlotCount && slots[current] == e) return current;
            for (int i = 0; i < SlotCount; i++)
                if (slots[i] != null && (slots[i].IsDead || !slots[i].isActiveAndEnabled)) slots[i] = null;
            Vector3 off = enemyPos - playerPos; off.y = 0f;
            // Atan2(x, z) gives the same angle convention SlotDirection uses. For an enemy at
            // offset (1,0,0) this yields 90°, which is 18° from both slot 2 (72°) and slot 3
            // (108°). Because the comparison below uses strict <, the tie goes to slot 2.
            float baseAng = Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg;
            // A preference applies only with a positive weight and a horizontal length above 0.1.
            bool hasPref = preferWeight > 0f && prefer.x * prefer.x + prefer.z * prefer.z > 0.01f;
            float prefAng = hasPref ? Mathf.Atan2(prefer.x, prefer.z) * Mathf.Rad2Deg : 0f;
            int best = -1; float bestScore = float.MaxValue;
            for (int i = 0; i < SlotCount; i++)
            {
                if (slots[i] != null && slots[i] != e) continue;
                float slotAng = i * 360f / SlotCount;
                float score = Mathf.Abs(Mathf.DeltaAngle(slotAng, baseAng));
                // Take the 90° enemy with prefer pointing to +z and a weight of 0.5. Slot 2 scores
                // 18+36=54, slot 3 scores 18+54=72 and slot 0 scores 90+0=90, so slot 2 wins.
                if (hasPref) score += preferWeight * Mathf.Abs(Mathf.DeltaAngle(slotAng, prefAng));
                if (score < bestScore) { bestScore = score; best = i; }
            }
            // If all ten slots belong to other enemies, best stays -1 and nothing is claimed.
            if (best >= 0) slots[best] = e;
            return best;
        }

        public static void ReleaseSlot(EnemyController e, int idx)
        {
            // Only the holder can free its slot, so a stale index from another enemy is ignored.
            if (idx >= 0 && idx < SlotCount && slots[idx] == e) slots[idx] = null;
        }

        /// <summary>Slot → oyuncudan slota birim yön.</summary>
        public static Vector3 SlotDirection(int idx)
        {
            float ang = idx * Mathf.PI * 2f / SlotCount;
            return new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
        }

        /// <summary>
        /// Meant for death or despawn: it frees every token and every slot held by the enemy,
        /// whatever index it cached.
        /// </summary>
        public static void ReleaseAll(EnemyController e)
        {
            melee.Remove(e); ranged.Remove(e); swarm.Remove(e);
            for (int i = 0; i < SlotCount; i++)
                if (slots[i] == e) slots[i] = null;
        }

        // ── Oyuncu hız takibi (hız+mesafe → öngörülü saldırı) ──
        private static Vector3 lastPlayerPos, playerVel;
        private static float lastSampleTime;
        private static int trackedFrame = -1;

        /// <summary>
        /// Samples the player at most once per frame, and only when this is read. The new reading
        /// is blended in at 35%: if the player moves 0.1 in 0.02 s, the raw speed is 5, so a
        /// velocity of 0 becomes 1.75.
        /// </summary>
        public static Vector3 PlayerVelocity
        {
            get
            {
                if (trackedFrame != Time.frameCount)
                {
                    trackedFrame = Time.frameCount;
                    var pc = PlayerController.Instance;
                    if (pc != null)
                    {
                        Vector3 p = pc.transform.position; float dt = Time.time - lastSampleTime;
                        // A gap of 0.5 s or more since the last read resets the velocity to zero
                        // rather than averaging over a long gap.
                        if (dt > 0.0001f && dt < 0.5f) playerVel = Vector3.Lerp(playerVel, (p - lastPlayerPos) / dt, 0.35f);
                        else playerVel = Vector3.zero;   // sekme sonrası ilk kare: sabit kabul et
                        lastPlayerPos = p; lastSampleTime = Time.time;
                    }
                }
                playerVel.y = 0f;
                return playerVel;
            }
        }

        // ── Görüş hattı (LoS) — ranged/swarm engel arkasından ateşlemesin ──
        private static int sightMask = -1;
        /// <summary>
        /// Uses -1 as the not-yet-built marker. If neither the Ground nor the Obstacle layer
        /// exists, it falls back to everything except Unity's built-in Ignore Raycast layer (2).
        /// </summary>
        public static int SightMask
        {
            get
            {
                if (sightMask == -1)
                {
                    int mask = 0;
                    int ground = LayerMask.NameToLayer("Ground");
                    if (ground >= 0) mask |= 1 << ground;
                    int obstacle = LayerMask.NameToLayer("Obstacle");
                    if (obstacle >= 0) mask |= 1 << obstacle;
                    sightMask = mask == 0 ? ~(1 << 2) : mask;
                }
                return sightMask;
            }
        }

        public static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            // Any non-trigger hit on the mask between the two points blocks sight.
            return !Physics.Linecast(from, to, SightMask, QueryTriggerInteraction.Ignore);
        }

        // ── Oyuncuyu yavaşlatma / zehirleme ─────────────
        private static float slowUntil;
        private const string SlowSource = "enemy_slow";

        public static void SlowPlayer(float percent, float duration = 1.5f, string label = null)
        {
            var pc = PlayerController.Instance;
            if (pc == null || pc.IsDead || pc.Stats == null || percent <= 0f) return;
            // Removes the earlier slow first, so slows replace each other instead of stacking. The
            // most recent call's strength applies, capped at 80%.
            pc.Stats.RemoveModifiersFromSource(SlowSource);
            pc.Stats.AddTimedModifier(StatType.MoveSpeed, ModifierType.Percent, -Mathf.Clamp(percent, 0f, 80f), duration, SlowSource);
            // This is overwritten by every call, so a shorter later slow also shortens
            // PlayerSlowed.
            slowUntil = Time.time + duration;
            BuffTracker.Add(SlowSource, string.IsNullOrEmpty(label) ? "Yavaşlatıldı" : label, "❄", new Color(0.45f, 0.8f, 1f), duration, true);
        }

        public static bool PlayerSlowed { get { return Time.time < slowUntil; } }

        public static void PoisonPlayer(float total, int level)
        {
            var pc = PlayerController.Instance;
            if (pc == null || pc.IsDead || total <= 0f || !pc.isActiveAndEnabled) return;
            BuffTracker.Add("enemy_poison", "Zehirlendin", "☠", new Color(0.45f, 1f, 0.35f), 3f, true);
            // Runs on the player's own MonoBehaviour. Each call starts an independent three-tick
            // coroutine, so repeated poisons overlap.
            pc.StartCoroutine(PoisonTicks(pc, total, level));
        }

        private static IEnumerator PoisonTicks(PlayerController pc, float total, int level)
        {
            for (int i = 0; i < 3; i++)
            {
                yield return new WaitForSeconds(1f);
                if (pc == null || pc.IsDead) yield break;
                // Each tick deals a third of the total with a minimum of 1: a total of 30 gives 10
                // per tick, and a total of 2 gives 1 per tick.
                pc.Health.TakeDamage(new DamageInfo { amount = Mathf.Max(1f, total / 3f), sourceLevel = level, hitPoint = pc.transform.position + Vector3.up, element = Element.Poison, isDot = true });
            }
        }

        // ── Ölüm/aggro sesleri (aile başına, kısıtlı) ────
        private static readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();
        /// <summary>
        /// Throttles per key using unscaled time, so it still works when the time scale changes.
        /// With a gap of 0.12, calls at 0, 0.05 and 0.13 play only at 0 and 0.13, because skipped
        /// calls do not move the timestamp.
        /// </summary>
        public static void Sound(string key, Vector3 pos, float volume, float minGap = 0.12f)
        {
            if (string.IsNullOrEmpty(key)) return;
            float now = Time.unscaledTime;
            float last;
            if (lastPlayed.TryGetValue(key, out last) && now - last < minGap) return;
            lastPlayed[key] = now;
            SoundManager.PlayAt(key, pos, volume);
        }
        private static void BuildFamilyKeys()
        {
            var all = (EnemyFamily[])System.Enum.GetValues(typeof(EnemyFamily));
            int max = 0;
            // Sizes the arrays by the largest enum value plus one, so they can be indexed directly
            // by the cast value.
            for (int i = 0; i < all.Length; i++) max = Mathf.Max(max, (int)all[i] + 1);
            aggroKeys = new string[max];
            dieKeys = new string[max];
            for (int i = 0; i < all.Length; i++)
            {
                string key = FamilyKey(all[i]);
                aggroKeys[(int)all[i]] = "enemy_aggro_" + key;
                dieKeys[(int)all[i]] = "enemy_die_" + key;
            }
        }

        private static string[] aggroKeys;
        private static string[] dieKeys;

        public static string AggroKey(EnemyFamily f)
        {
            if (aggroKeys == null) BuildFamilyKeys();
            int i = (int)f;
            // Builds the keys lazily on first use, and uses the goblin key for values outside the
            // array.
            return (i >= 0 && i < aggroKeys.Length) ? aggroKeys[i] : "enemy_aggro_goblin";
        }
        public static string DieKey(EnemyFamily f)
        {
            if (dieKeys == null) BuildFamilyKeys();
            int i = (int)f;
            return (i >= 0 && i < dieKeys.Length) ? dieKeys[i] : "enemy_die_goblin";
        }

        public static string FamilyKey(EnemyFamily f)
        {
            switch (f)
            {
                case EnemyFamily.Skeleton: return "skeleton";
                case EnemyFamily.Ghost: return "ghost";
                case EnemyFamily.Golem: return "golem";
                case EnemyFamily.Beast: return "beast";
                case EnemyFamily.Insect: return "insect";
                case EnemyFamily.Slime: return "slime";
                case EnemyFamily.Human: return "skeleton";
                case EnemyFamily.Dragon: return "dragon";
                default: return "goblin";
            }
        }
    }
}
