/*
 * Holds per-target damage-over-time state, one slot per DoT type indexed by the type's integer
 * value, and deals it from Update on a shared half-second clock. Apply and ApplyBurn reject dead
 * targets or empty hits, fetch or add the component through Of and call Add, which re-enables it;
 * Update disables it again once no slot is active and clears everything when the owner dies.
 */
using UnityEngine;

namespace MMO
{
	/// <summary>Damage-over-time. One component per affected entity. DoTs tick through
	/// Health.TakeDamage with isDot=true. Stacking: each application adds one stack up to a
	/// per-DoT cap; each DoT type keeps an independent timer — re-applying extends duration.
	/// Ticks happen twice a second; the total damage of an application is spread over its duration.</summary>
	[DisallowMultipleComponent]
	public class StatusEffects : MonoBehaviour
	{
		struct Dot
		{
			public float perStackDps;   // damage/sec per stack
			public float until;
			public int stacks;
			public int maxStacks;
			public GameObject source;
			public int sourceLevel;
			/// <summary>
			/// An expired slot keeps its fields; Add resets stacks and damage when it finds the
			/// slot inactive.
			/// </summary>
			public bool Active => stacks > 0 && Time.time < until;
		}

		const float TickInterval = 0.5f;
		readonly Dot[] dots = new Dot[4];
		Health health;
		float nextTick;

		/// <summary>Containers are created lazily on the target's own GameObject.</summary>
		public static StatusEffects Of(Health h)
		{
			if (h == null) return null;
			var se = h.GetComponent<StatusEffects>();
			if (se == null) se = h.gameObject.AddComponent<StatusEffects>();
			return se;
		}

		/// <summary>Apply a DoT: `totalDamage` is spread evenly over `duration`.</summary>
		public static void Apply(Health target, DotType type, float totalDamage, float duration,
			int maxStacks, GameObject source, int sourceLevel)
		{
			if (target == null || target.IsDead || type == DotType.None || totalDamage <= 0f || duration <= 0f) return;
			var se = Of(target);
			if (se != null) se.Add(type, totalDamage, duration, maxStacks, source, sourceLevel);
		}

		/// <summary>Burn shortcut with a cap of three stacks.</summary>
		public static void ApplyBurn(Health target, float totalDamage, float duration, GameObject source, int sourceLevel)
		{
			Apply(target, DotType.Burn, totalDamage, duration, 3, source, sourceLevel);
		}

		public bool Has(DotType t) => t != DotType.None && dots[(int)t].Active;
		public int Stacks(DotType t) => Has(t) ? dots[(int)t].stacks : 0;

		void Awake()
		{
			health = GetComponent<Health>();
		}

		public void Add(DotType type, float total, float duration, int maxStacks, GameObject source, int sourceLevel)
		{
			int i = (int)type;
			var d = dots[i];
			// 30 damage over 3 seconds gives 10 per second; durations under 0.1 count as 0.1.
			float dps = total / Mathf.Max(0.1f, duration);

			if (!d.Active)
			{
				d.stacks = 0;
				d.perStackDps = 0f;
			}
			d.maxStacks = Mathf.Max(1, maxStacks);
			d.stacks = Mathf.Min(d.maxStacks, d.stacks + 1);
			d.perStackDps = Mathf.Max(d.perStackDps, dps); // strongest application sets the tick damage
			// A new application never shortens the timer, only extends it to its own end when that
			// is later.
			d.until = Mathf.Max(d.until, Time.time + duration);
			d.source = source;
			d.sourceLevel = sourceLevel;
			dots[i] = d;

			if (!enabled) enabled = true;
			// A fresh run's first tick comes half a second after application; new stacks on a
			// running DoT join the existing schedule.
			if (nextTick < Time.time) nextTick = Time.time + TickInterval;
		}

		public void ClearAll()
		{
			for (int i = 0; i < dots.Length; i++) dots[i] = default;
			enabled = false;
		}

		void Update()
		{
			if (health == null || health.IsDead)
			{
				ClearAll();
				return;
			}
			if (Time.time < nextTick) return;
			nextTick = Time.time + TickInterval;

			bool any = false;
			// Slot 0 is never ticked.
			for (int i = 1; i < dots.Length; i++)
			{
				var d = dots[i];
				if (!d.Active) continue;
				any = true;

				// source died → its DoT ends
				if (d.source != null)
				{
					var sh = d.source.GetComponent<Health>();
					if (sh != null && sh.IsDead) { dots[i] = default; continue; }
				}

				// half-second tick across all stacks
				float dmg = Mathf.Max(1f, Mathf.Round(d.perStackDps * d.stacks * TickInterval));
				var type = (DotType)i;
				Element el = type == DotType.Burn ? Element.Fire
				           : type == DotType.Poison ? Element.Poison
				           : default(Element);
				Vector3 hitPoint = transform.position + Vector3.up * 1.1f;
				health.TakeDamage(new DamageInfo
				{
					amount = dmg,
					source = d.source,
					sourceLevel = Mathf.Max(1, d.sourceLevel),
					hitPoint = hitPoint,
					element = el,
					isDot = true,
					isSkill = true
				});
				VfxFactory.DotPuff(hitPoint, type);
				if (health.IsDead) break; // ClearAll next frame
			}
			// Update stops running until Add re-enables the component.
			if (!any) enabled = false;
		}
	}
}
