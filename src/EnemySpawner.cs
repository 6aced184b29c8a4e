/*
 * Spawns one enemy pack on the NavMesh around this object and cooperates with sibling spawners
 * under a shared "Camp_" parent. Start either spawns after an optional delay or arms an ambush.
 * Update polls the ambush radius four times a second; once the pack is wiped, it checks once a
 * second whether the camp's lead spawner may respawn every spawner together. SpawnGroup builds a
 * roster, rolls at most one of a champion leader, an elite pack or a treasure enemy, and places
 * each enemy through SpawnOne and SpawnPos. Enemies report back through NotifyDeath, whose wiped
 * flag and wipedAt drive the respawn timer.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    public class EnemySpawner : MonoBehaviour
    {
        /// <summary>
        /// Number of main-definition enemies per pack. At least 1 is used, and EarlyPackSize may
        /// trim it on low-level camps.
        /// </summary>
        public int count = 3;
        /// <summary>
        /// Radius of the spawn circle. InView also uses it to size the box it tests against the
        /// camera.
        /// </summary>
        public float radius = 4f;
        public EnemyDefinition definition;
        /// <summary>
        /// Only raises the respawn wait above its floor of 45 seconds, or 600 seconds for a boss.
        /// </summary>
        public float respawnDelay = 25f;
        /// <summary>
        /// Delays only the first non-ambush spawn; respawns and ambushes ignore it.
        /// </summary>
        public float initialDelay;

        [Tooltip("Extra members for mixed packs (e.g. 5 raiders + 1 shaman + 1 brute).")]
        public List<Member> members = new List<Member>();

        [System.Serializable]
        public class Member { public EnemyDefinition definition; public int count = 1; }
        [Tooltip("0 = automatic: the definition level, raised to the zone's recommended level when it is lower.")]
        public int level;
        [Tooltip("Hidden until the player comes within ambushRadius; then the pack rises from the ground.")]
        public bool ambush;
        public float ambushRadius = 10f;
        /// <summary>
        /// A negative value falls back to definition.eliteChance. Either value is divided by the
        /// number of spawners in the camp.
        /// </summary>
        [Range(-1f, 1f)] public float championPackChance = -1f;
        /// <summary>
        /// A negative value falls back to definition.championChance, split across the camp in the
        /// same way.
        /// </summary>
        [Range(-1f, 1f)] public float rareLeaderChance = -1f;
        /// <summary>Chance that a pack brings one Treasure Goblin along, shared among the camp's spawners.</summary>
        [Range(0f, 1f)] public float treasureChance = 0.03f;

        /// <summary>
        /// May still hold destroyed or dead entries until Prune runs. Alive exposes the list
        /// unpruned; AliveCount prunes first.
        /// </summary>
        readonly List<EnemyController> alive = new List<EnemyController>();
        public IReadOnlyList<EnemyController> Alive => alive;
        public int AliveCount { get { Prune(); return alive.Count; } }
        public bool Wiped => wiped;

        /// <summary>
        /// A spawner that never spawned, such as an untriggered ambush, cannot become wiped and
        /// never holds back the camp's respawn.
        /// </summary>
        bool everSpawned, wiped, ambushArmed;
        float wipedAt, nextCheck;

        /// <summary>
        /// Cached on first access, so spawners added to or removed from the parent later are not
        /// seen.
        /// </summary>
        EnemySpawner[] camp;
        EnemySpawner[] Camp
        {
            get
            {
                if (camp != null) return camp;
                var parent = transform.parent;
                // Siblings are grouped only under a parent named "Camp_…" that is not itself a
                // spawner. The array follows child order, so its first wiped spawner is the lead.
                if (parent != null && parent.name.StartsWith("Camp_")
                    && parent.GetComponent<EnemySpawner>() == null)
                {
                    var list = new List<EnemySpawner>();
                    foreach (Transform child in parent)
                    {
                        var s = child.GetComponent<EnemySpawner>();
                        if (s != null) list.Add(s);
                    }
                    camp = list.Count > 0 ? list.ToArray() : new[] { this };
                }
                else
                {
                    camp = new[] { this };
                }
                return camp;
            }
        }

        void Start()
        {
            // Ambush spawners skip initialDelay; their first spawn comes from Update once the
            // player is within range.
            if (ambush) { ambushArmed = true; return; }
            StartCoroutine(SpawnInitial());
        }

        IEnumerator SpawnInitial()
        {
            if (initialDelay > 0f) yield return new WaitForSeconds(initialDelay);
            yield return SpawnGroup();
        }

        /// <summary>Ambush trigger and respawn timer: a wiped camp returns after its delay, but only while the player is away and not looking at it.</summary>
        void Update()
        {
            float now = Time.time;
            if (now < nextCheck) return;

            var player = PlayerController.Instance;

            if (ambushArmed)
            {
                nextCheck = now + 0.25f;
                if (player != null && !player.IsDead && EnemyGround.Flat(player.transform.position, transform.position) < ambushRadius)
                {
                    // Disarmed before the coroutine starts, so the ambush fires only once per
                    // arming.
                    ambushArmed = false;
                    StartCoroutine(SpawnGroup(withFx: true, rise: true));
                }
                return;
            }

            nextCheck = now + 1f;
            if (!wiped || definition == null) return;

            var camp = Camp;
            // Returns here on every other spawner, so the respawn runs only once per camp.
            if (camp.Length > 1)
                foreach (var s in camp)
                    if (s != null && s.wiped) { if (s != this) return; break; } // only the camp's lead spawner acts

            // The timer counts from the last spawner wiped. If A is wiped at 100 s and B at 130 s
            // with a 45 s delay, the camp respawns no earlier than 175 s.
            var latest = wipedAt;
            foreach (var s in camp)
            {
                if (s == null) continue;
                if (!s.wiped && s.everSpawned) return; // a living part of the pack keeps it together
                latest = Mathf.Max(latest, s.wipedAt);
            }

            var isBoss = definition.isBoss;
            // Both the delay and the distance threshold follow the acting lead's definition.
            var delay = isBoss ? Mathf.Max(600f, respawnDelay) : Mathf.Max(45f, respawnDelay);
            if (now - latest < delay) return;

            // With no player instance, the distance and view checks are skipped and the camp
            // respawns as soon as the delay has passed.
            if (player != null)
            {
                // too close: the respawn waits until the player has moved on a little
                if (EnemyGround.Flat(player.transform.position, transform.position)
                    < (isBoss ? 60f : 35f)) return;

                if (InView()) return; // and never where the player can watch enemies appear
            }

            // Resets every spawner in the camp. Ambush members re-arm instead of spawning, so they
            // rise again when approached.
            foreach (var s in camp)
            {
                if (s == null) continue;
                s.wiped = false;
                if (s.ambush) s.ambushArmed = true;
                else s.StartCoroutine(s.SpawnGroup(withFx: true));
            }
        }

        /// <summary>
        /// Shared across all spawners and reused by each InView call instead of being allocated
        /// each time.
        /// </summary>
        static readonly Plane[] frustum = new Plane[6];

        bool InView()
        {
            var cam = Camera.main;
            if (cam == null) return false;
            GeometryUtility.CalculateFrustumPlanes(cam, frustum);
            // A box around the spawn area, 1 unit up: with radius 4 it measures 12 by 4 by 12.
            // Only the frustum is tested, not occlusion.
            var bounds = new Bounds(transform.position + Vector3.up, new Vector3(radius * 2f + 4f, 4f, radius * 2f + 4f));
            return GeometryUtility.TestPlanesAABB(frustum, bounds);
        }

        /// <summary>
        /// Camps below this level never roll champion, elite or treasure enemies.
        /// </summary>
        public const int EliteMinCampLevel = 2;

        /// <summary>The level an enemy of this pack spawns at: the spawner's fixed level (keeping the member's spread),
        /// or else its definition level, raised near the zone's recommended level when it lags far behind.</summary>
        public int LevelFor(EnemyDefinition d)
        {
            if (d == null) return 1;
            if (level > 0)
            {
                // keep the member-to-leader spread, and never go below 1
                var spread = definition != null ? d.level - definition.level : 0;
                return Mathf.Clamp(level + spread, 1, 45);
            }
            var zone = ZoneInfo.Instance;
            // Example: with a recommended level of 12, a non-boss definition at level 8 (below 10)
            // gets 11 plus its id hash mod 3, so 11, 12 or 13. A null id adds 0.
            if (zone != null && !d.isBoss && d.level < zone.recommendedLevel - 2)
                return zone.recommendedLevel - 1 + Mathf.Abs(d.id != null ? d.id.GetHashCode() : 0) % 3;
            return d.level;
        }

        /// <summary>Trimmed group size for early camps: low-level camps spawn one enemy fewer in larger packs.</summary>
        public static int EarlyPackSize(int n, int campLevel)
        {
            // Returns on the first rule that matches, so at most one enemy is removed. A pack of 3
            // at level 3 becomes 2; a pack of 4 at level 5 stays 4.
            if (campLevel <= 3 && n >= 3) return n - 1;
            if (campLevel <= 5 && n >= 5) return n - 1;
            return n;
        }

        IEnumerator SpawnGroup(bool withFx = false, bool rise = false)
        {
            // Spawns nothing and leaves everSpawned false.
            if (definition == null || definition.prefab == null) yield break;
            Prune();
            // The main definition's level sets the trimming and the affix counts for the whole
            // pack.
            var campLevel = LevelFor(definition);

            var n = Mathf.Max(1, count);
            if (!definition.isBoss) n = EarlyPackSize(n, campLevel);
            var roster = new List<EnemyDefinition>();
            for (var i = 0; i < n; i++) roster.Add(definition);
            // Member entries come after the main ones and are never trimmed. Roster order sets
            // each enemy's spawn angle slot.
            if (members != null)
                foreach (var m in members)
                    if (m != null && m.definition != null && m.definition.prefab != null)
                        for (var k = 0; k < Mathf.Max(1, m.count); k++) roster.Add(m.definition);

            // Optional elite roll (never on bosses — they already are the event): a champion
            // pack (one named leader with affixes, the rest complete) or a full elite pack.
            var kind = EnemyController.EliteKind.None;
            List<EnemyAffix> packAffixes = null;
            var leaderIndex = -1;
            // elite and champion chances are shared among the spawners of a camp
            var skSplit = 1f / Mathf.Max(1, Camp.Length);
            var eliteP = (championPackChance >= 0f ? championPackChance : definition.eliteChance) * skSplit;
            var leaderP = (rareLeaderChance >= 0f ? rareLeaderChance : definition.championChance) * skSplit;
            EnemyDefinition treasureDef = null;
            if (!definition.isBoss && roster.Count > 0 && campLevel >= EliteMinCampLevel)
            {
                // One roll is split into bands. With leaderP 0.05 and eliteP 0.1, a roll of 0.03
                // gives a champion and 0.12 gives an elite pack; anything higher goes on to a
                // separate treasure roll.
                var roll = UnityEngine.Random.value;
                var lvl = campLevel;
                if (roll < leaderP)
                {
                    leaderIndex = PickLeader(roster);
                    kind = EnemyController.EliteKind.Champion;
                    // Affix count: level 25+ gives 4, 10+ gives 3, 4+ gives 2, otherwise 1. The
                    // affixes are rolled for the leader's definition; Max guards a negative index.
                    packAffixes = EliteAffixes.Roll(lvl >= 25 ? 4 : lvl >= 10 ? 3 : lvl >= 4 ? 2 : 1, roster[Mathf.Max(0, leaderIndex)]);
                }
                else if (roll < leaderP + eliteP)
                {
                    kind = EnemyController.EliteKind.Pack;
                    // Pack affix count: level 25+ gives 3, 6+ gives 2, otherwise 1. They are
                    // rolled for the main definition.
                    packAffixes = EliteAffixes.Roll(lvl >= 25 ? 3 : lvl >= 6 ? 2 : 1, definition);
                }
                else if (UnityEngine.Random.value < treasureChance / Mathf.Max(1, Camp.Length)
                    && GameDatabase.Instance != null)
                {
                    treasureDef = GameDatabase.Instance.GetEnemy("treasure_goblin");
                }
            }

            for (var i = 0; i < roster.Count; i++)
            {
                var d = roster[i];
                var itemKind = EnemyController.EliteKind.None;
                // Every entry receives packAffixes, but in an elite pack swarm entries keep the
                // None kind.
                if (kind == EnemyController.EliteKind.Pack && !d.swarm) itemKind = EnemyController.EliteKind.Pack;
                else if (kind == EnemyController.EliteKind.Champion && i == leaderIndex) itemKind = EnemyController.EliteKind.Champion;
                var e = SpawnOne(d, itemKind, packAffixes, i, roster.Count);
                // Skeletons always use the rising variant when effects are on.
                if (e != null && withFx) e.PlaySpawn(rise || d.family == EnemyFamily.Skeleton);
                // Ambush-triggered enemies are aggroed at once.
                if (e != null && rise) e.Aggro(false);
                // With effects, spawns are 0.12 s apart, so 7 enemies take about 0.84 s. Without
                // effects, a frame passes after every third spawn.
                if (withFx) yield return new WaitForSeconds(0.12f);
                else if (i % 3 == 2) yield return null; // a spawn without effects spreads over frames instead of stalling one
            }

            if (treasureDef != null && treasureDef.prefab != null)
            {
                // The treasure enemy takes the slot after the roster, index roster.Count of
                // roster.Count + 1.
                var tg = SpawnOne(treasureDef, EnemyController.EliteKind.Treasure, null, roster.Count, roster.Count + 1);
                if (tg != null && withFx) tg.PlaySpawn(false);
            }

            // Set only after every enemy is placed; until then NotifyDeath cannot mark this
            // spawner wiped.
            everSpawned = true;
        }

        /// <summary>
        /// Returns the first non-swarm entry with the highest maxHealth. If every entry is swarm,
        /// it returns 0.
        /// </summary>
        static int PickLeader(List<EnemyDefinition> roster)
        {
            var best = 0;
            var bestHp = -1f;
            for (var i = 0; i < roster.Count; i++)
            {
                if (roster[i].swarm) continue;
                if (roster[i].maxHealth > bestHp) { bestHp = roster[i].maxHealth; best = i; }
            }
            return best;
        }

        /// <summary>
        /// The first try for a multi-enemy pack uses an evenly spaced angle (index 2 of 6 gives
        /// about 2.09 rad, ±0.3) at 35–90% of the radius. Later tries pick random points in the
        /// disk. Each candidate is snapped to the NavMesh within 4 units; after six failures the
        /// centre is sampled within 10 units, else the raw centre is used.
        /// </summary>
        Vector3 SpawnPos(int index, int total)
        {
            var center = transform.position;
            for (var attempt = 0; attempt < 6; attempt++)
            {
                Vector3 candidate;
                if (attempt == 0 && total > 1)
                {
                    var angle = index / (float)total * Mathf.PI * 2f + Random.Range(-0.3f, 0.3f);
                    var dist = radius * Mathf.Lerp(0.35f, 0.9f, Random.value);
                    candidate = center + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                }
                else
                {
                    var c = Random.insideUnitCircle * radius;
                    candidate = center + new Vector3(c.x, 0f, c.y);
                }
                if (NavMesh.SamplePosition(candidate, out var hit, 4f, NavMesh.AllAreas)) return hit.position;
            }
            return NavMesh.SamplePosition(center, out var fallback, 10f, NavMesh.AllAreas) ? fallback.position : center;
        }

        EnemyController SpawnOne(EnemyDefinition d, EnemyController.EliteKind kind, IList<EnemyAffix> affixes, int index, int total)
        {
            var pos = SpawnPos(index, total);
            var go = Instantiate(d.prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            go.SetActive(true);
            var ec = go.GetComponent<EnemyController>();
            // Prefabs without an EnemyController get one added, so Init always has a target.
            if (ec == null) ec = go.AddComponent<EnemyController>();
            ec.Init(d, this, kind, affixes);
            // Tracking here is what lets NotifyDeath and AggroGroup reach this enemy.
            alive.Add(ec);
            return ec;
        }

        /// <summary>
        /// Spawns one plain enemy of the main definition without setting everSpawned. Total is at
        /// least alive.Count + 1, so the new index still gets a valid angle slot.
        /// </summary>
        public EnemyController Spawn()
        {
            if (definition == null || definition.prefab == null) return null;
            Prune();
            var total = Mathf.Max(count, alive.Count + 1);
            return SpawnOne(definition, EnemyController.EliteKind.None, null, alive.Count, total);
        }

        void Prune()
        {
            // Iterates backwards so RemoveAt does not skip the following entry.
            for (var i = alive.Count - 1; i >= 0; i--)
                if (alive[i] == null || alive[i].IsDead) alive.RemoveAt(i);
        }

        public void NotifyDeath(EnemyController e)
        {
            alive.Remove(e);
            Prune();
            // Marks the spawner wiped only on the first transition; wipedAt stays fixed until
            // Update clears the flag on respawn.
            if (alive.Count == 0 && everSpawned && !wiped)
            {
                wiped = true;
                wipedAt = Time.time;
            }
        }

        /// <summary>
        /// A despawned enemy counts the same as a killed one toward wiping the camp.
        /// </summary>
        public void NotifyGone(EnemyController e) => NotifyDeath(e);

        /// <summary>Draw aggro across the whole camp (call-for-aid shouts reach every spawner of the pack).</summary>
        public void AggroGroup(EnemyController src)
        {
            foreach (var s in Camp)
            {
                if (s == null) continue;
                for (var i = 0; i < s.alive.Count; i++)
                {
                    var a = s.alive[i];
                    // Skips the caller, dead enemies and treasure enemies.
                    if (a == null || a == src || a.IsDead || a.IsTreasure) continue;
                    a.Aggro(false);
                }
            }
        }

        /// <summary>Pack behavior adds (e.g. shaman summons): an enemy of a definition near a position,
        /// with NO spawner behind it — killed adds stay dead instead of respawning.</summary>
        public static EnemyController SpawnMinion(EnemyDefinition def, Vector3 near)
        {
            if (def == null || def.prefab == null) return null;
            // Tries a point within 1.2 units snapped within 3, then the position itself within 6,
            // else uses near as given. The minion is never added to an alive list.
            var pos = near;
            var offsetXZ = Random.insideUnitCircle * 1.2f;
            if (NavMesh.SamplePosition(near + new Vector3(offsetXZ.x, 0f, offsetXZ.y), out var hit, 3f, NavMesh.AllAreas))
                pos = hit.position;
            else if (NavMesh.SamplePosition(near, out var fallback, 6f, NavMesh.AllAreas)) pos = fallback.position;
            var go = Instantiate(def.prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            go.SetActive(true);
            var ec = go.GetComponent<EnemyController>();
            if (ec == null) ec = go.AddComponent<EnemyController>();
            // flagged before Init
            ec.isMinion = true;
            ec.Init(def, null);
            return ec;
        }

        void OnDrawGizmosSelected()
        {
            // Drawn only while the object is selected in the editor: the spawn radius in red, plus
            // the ambush radius in purple for ambush spawners.
            Gizmos.color = new Color(1f, 0.3f, 0.3f, 0.5f);
            Gizmos.DrawWireSphere(transform.position, radius);
            if (ambush)
            {
                Gizmos.color = new Color(0.7f, 0.3f, 1f, 0.4f);
                Gizmos.DrawWireSphere(transform.position, ambushRadius);
            }
        }
    }
}
