/*
 * Chooses skillshot targets and blast centers from EnemyController.All and keeps one locked target
 * shared by every caller. Confirm stamps Current and the time; Pick gives that enemy a bonus for
 * 2.5 seconds, while HasLiveTarget keeps it valid for six. ClusterPoint takes the picked enemy and
 * finds nearby ground that covers the most enemies.
 */
using UnityEngine;

namespace MMO
{
	/// <summary>Skillshot targeting. Every skillshot goes through Pick() instead of reading the
	/// aim straight. The pick scores each enemy in range by distance and by how close it lies to
	/// the aim direction, prefers the recently confirmed target, bosses and elites, and skips
	/// farther enemies that are out of line of sight.</summary>
	public static class Targeting
	{
		const float StickySeconds = 2.5f;
		/// <summary>
		/// -1 marks the mask as not yet read; LosMask fills it on first use.
		/// </summary>
		static int losMask = -1;

		/// <summary>The locked target, set through Confirm.</summary>
		public static EnemyController Current { get; set; }
		public static float LastConfirmTime { get; set; }

		public static bool HasLiveTarget => Current != null && Current.isActiveAndEnabled &&
		                                    !Current.IsDead && Time.time - LastConfirmTime < StickySeconds * 2.4f;

		public static void Confirm(EnemyController e)
		{
			if (e == null) return;
			Current = e;
			LastConfirmTime = Time.time;
		}

		public static void Clear() => Current = null;

		/// <summary>Layers that block line of sight.</summary>
		public static int LosMask
		{
			get
			{
				if (losMask < 0) losMask = LayerMask.GetMask("Ground", "Obstacle");
				return losMask;
			}
		}

		/// <summary>
		/// Casts from 1.2 above the caster to 1 above the enemy, ignoring triggers; any hit on
		/// Ground or Obstacle means no sight.
		/// </summary>
		public static bool HasLineOfSight(Vector3 from, EnemyController e)
		{
			if (e == null) return false;
			Vector3 eye = from + Vector3.up * 1.2f;
			Vector3 to = e.transform.position + Vector3.up * 1.0f;
			return !Physics.Linecast(eye, to, LosMask, QueryTriggerInteraction.Ignore);
		}

		/// <param name="origin">The caster.</param>
		/// <param name="aimDir">Horizontal cast direction; need not be normalized.</param>
		/// <param name="range">Cast range.</param>
		/// <param name="requireLos">When false, no line-of-sight check is made.</param>
		public static EnemyController Pick(Vector3 origin, Vector3 aimDir, float range, bool requireLos = true)
		{
			aimDir.y = 0f;
			// An aim shorter than 0.1 counts as none, leaving distance and bonuses to decide.
			bool hasAim = aimDir.sqrMagnitude > 0.01f;
			if (hasAim) aimDir.Normalize();
			float range2 = range * range;

			EnemyController best = null;
			float bestScore = float.MaxValue;
			bool sticky = Current != null && !Current.IsDead && Time.time - LastConfirmTime < StickySeconds;

			var all = EnemyController.All;
			for (int i = 0; i < all.Count; i++)
			{
				var e = all[i];
				if (e == null || e.IsDead || !e.isActiveAndEnabled) continue;

				Vector3 to = e.transform.position - origin; to.y = 0f;
				float d2 = to.sqrMagnitude;
				if (d2 > range2) continue;
				float d = Mathf.Sqrt(d2);
				float score = d / Mathf.Max(1f, range); // 0..1, closer is better

				// The 0.3 floor avoids dividing by a near-zero distance; enemies that close get no
				// aim penalty.
				if (hasAim && d > 0.3f)
				{
					// Aim is a cone bonus, not a hard filter: a target slightly off the cursor
					// line still wins if it is much closer.
					float dot = Vector3.Dot(aimDir, to / d); // 1 dead-ahead, -1 behind
					// Adds 0 dead ahead, 0.75 at a right angle and 1.5 behind, cut to 35% inside
					// 2.2 units. With range 10, an enemy 8 ahead scores 0.8, one 3 off at a right
					// angle 1.05, one 2 behind 0.725, so the one behind wins.
					score += 1.5f * (1f - dot) * 0.5f * (d < 2.2f ? 0.35f : 1f);
				}

				if (sticky && ReferenceEquals(e, Current)) score -= 0.40f;

				// Bosses and elites are preferred. Lower score = better.
				if (e.def != null && e.def.isBoss) score -= 0.15f;
				else if (e.IsElite) score -= 0.10f;

				// Ties keep the enemy met first, and the raycast runs only for an enemy that would
				// become the new best.
				if (score >= bestScore) continue;
				if (requireLos && d > StickySeconds && !HasLineOfSight(origin, e)) continue;

				bestScore = score;
				best = e;
			}
			return best;
		}

		/// <summary>Ground point that covers the most mobs: the densest cluster around the
		/// chosen target, so a pack is hit as a pack even when the cursor sits on the outermost
		/// one. Falls back to a point ahead of the caster when there is no target at all.</summary>
		public static Vector3 ClusterPoint(Vector3 origin, EnemyController aimed, Vector3 fallbackDir, float radius, float range)
		{
			// With no target, aims up to 6 units along the flattened fallback direction, or world
			// forward when that is near zero.
			if (aimed == null)
			{
				fallbackDir.y = 0f;
				if (fallbackDir.sqrMagnitude < 0.01f) fallbackDir = Vector3.forward;
				return origin + fallbackDir.normalized * Mathf.Min(range, 6f);
			}

			var all = EnemyController.All;
			Vector3 center = aimed.transform.position;
			Vector3 best = center;
			int bestCount = -1;

			// Candidate centers: every mob within 2.2 blast radii of the target and within reach.
			float catch2 = radius * 2.2f * (radius * 2.2f);
			float blast2 = radius * radius;
			float maxDist2 = (range + radius * 0.5f) * (range + radius * 0.5f);
			for (int i = 0; i < all.Count; i++)
			{
				var c = all[i];
				if (c == null || c.IsDead) continue;
				Vector3 cand = c.transform.position;
				if ((cand - center).sqrMagnitude > catch2) continue;
				Vector3 toCand = cand - origin; toCand.y = 0f;
				if (toCand.sqrMagnitude > maxDist2) continue;

				// Counts enemies within one flat radius of the candidate and keeps their centroid;
				// strict > lets the first candidate with the top count win.
				int count = 0;
				Vector3 sum = Vector3.zero;
				for (int j = 0; j < all.Count; j++)
				{
					var n = all[j];
					if (n == null || n.IsDead) continue;
					Vector3 p = n.transform.position;
					Vector3 d = p - cand; d.y = 0f;
					if (d.sqrMagnitude <= blast2)
					{
						count++;
						sum += p;
					}
				}
				if (count > bestCount)
				{
					bestCount = count;
					best = count > 0 ? sum / count : cand;
				}
			}

			// Keep the pick-point near the target — the ground blast should not jump onto a
			// cluster that is far from where the player aimed.
			Vector3 d2 = center - best; d2.y = 0f;
			// With radius 4 and a centroid 5 units from the target, the point is pulled back along
			// that line to 3.2 units.
			if (d2.magnitude > radius * 0.8f)
				best = center - d2.normalized * (radius * 0.8f);
			best.y = center.y;
			return best;
		}
	}
}
