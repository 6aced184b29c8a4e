/*
 * Keeps one character's skill-tree ranks and four-slot skill bar for a class, and turns them into
 * unspent points, per-skill bonuses and stat modifiers. Unspent points are never stored on their
 * own: RecomputePoints derives them from level minus ranks spent, with the root's first rank free,
 * so every rank or level change is followed by it. The bar holds skill ids resolved through the
 * class's skill list and is pruned and refilled whenever class, level or saved data change.
 * Passive nodes reach CharacterStats under the "tree" source, rebuilt from scratch each time, and
 * listeners learn of changes through OnChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
	[DisallowMultipleComponent]
	public class SkillTree : MonoBehaviour
	{
		public ClassDefinition classDef;
		public int points;

		public const int PointsPerLevel = 1;
		public const int BarSlots = 4;
		public const string RootId = "root_mastery";

		/// <summary>
		/// Node id to purchased rank; an absent id means rank 0.
		/// </summary>
		readonly Dictionary<string, int> ranks = new Dictionary<string, int>();
		/// <summary>
		/// Skill id per slot, null when empty; an id that no longer resolves through FindSkill
		/// counts as empty for AutoAssign and is cleared by PruneBar.
		/// </summary>
		readonly string[] bar = new string[BarSlots];
		CharacterStats stats;
		Coroutine refundNotice;

		/// <summary>
		/// Node ids no longer in any tree, mapped to the name shown in the refund message when an
		/// old save still holds ranks in them.
		/// </summary>
		static readonly Dictionary<string, string> RetiredNodes = new Dictionary<string, string>
		{
			{ "m_blink_buff", "Arkan Işınlanma Ustalığı" },
			{ "r_roll_buff",  "Gölge Çevikliği" },
		};

		public SkillDefinition BasicSkill
		{
			get
			{
				foreach (var s in ActiveSkills)
					if (s != null && s.isBasicAttack) return s;
				return ActiveSkills.Count > 0 ? ActiveSkills[0] : null;
			}
		}

		public SkillDefinition BarSkill(int slot)
		{
			if (slot < 0 || slot >= BarSlots) return null;
			return FindSkill(bar[slot]);
		}

		public int BarSlotOf(SkillDefinition s)
		{
			if (s == null) return -1;
			for (int i = 0; i < BarSlots; i++)
				if (bar[i] == s.id) return i;
			return -1;
		}

		public SkillDefinition FindSkill(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			foreach (var s in ActiveSkills)
				if (s != null && s.id == id) return s;
			return null;
		}

		static bool Barable(SkillDefinition s) => s != null && !s.isBasicAttack && !s.IsEvade;

		/// <summary>
		/// Fails for basic attacks, evades, locked skills and bad slots. The skill is cleared from
		/// any other slot first, so it sits in at most one; whatever held the target slot drops off
		/// the bar.
		/// </summary>
		public bool AssignToBar(SkillDefinition s, int slot)
		{
			if (!Barable(s) || slot < 0 || slot >= BarSlots || !IsUnlocked(s)) return false;
			for (int i = 0; i < BarSlots; i++)
				if (bar[i] == s.id) bar[i] = null;
			bar[slot] = s.id;
			OnChanged?.Invoke();
			return true;
		}

		public void ClearBarSlot(int slot)
		{
			if (slot < 0 || slot >= BarSlots) return;
			bar[slot] = null;
			OnChanged?.Invoke();
		}

		/// <summary>
		/// Returns true if the skill is already barred or lands in the first slot holding no
		/// resolvable skill, false when the bar is full. It raises no OnChanged, so callers do.
		/// </summary>
		bool AutoAssign(SkillDefinition s)
		{
			if (!Barable(s)) return false;
			if (BarSlotOf(s) >= 0) return true;
			for (int i = 0; i < BarSlots; i++)
			{
				if (FindSkill(bar[i]) == null)
				{
					bar[i] = s.id;
					return true;
				}
			}
			return false;
		}

		void PruneBar()
		{
			for (int i = 0; i < BarSlots; i++)
			{
				var s = FindSkill(bar[i]);
				if (s == null || !IsUnlocked(s) || !Barable(s))
					bar[i] = null;
			}
		}

		/// <summary>
		/// Places unlocked skills in class order; the first failed placement means the bar is full,
		/// so the loop stops.
		/// </summary>
		void FillBar()
		{
			foreach (var s in ActiveSkills)
			{
				if (!Barable(s) || !IsUnlocked(s) || BarSlotOf(s) >= 0) continue;
				if (!AutoAssign(s)) break;
			}
		}

		public event Action OnChanged;
		public event Action<SkillDefinition> OnSkillUnlocked;

		public IReadOnlyList<SkillDefinition> ActiveSkills => classDef != null ? classDef.skills : Array.Empty<SkillDefinition>();
		public IReadOnlyList<SkillNodeDef> Nodes => classDef != null ? classDef.nodes : Array.Empty<SkillNodeDef>();

		int Level
		{
			get
			{
				if (stats == null) stats = GetComponent<CharacterStats>();
				return stats != null ? Mathf.Max(1, stats.level) : 1;
			}
		}

		/// <summary>
		/// One point per level. SpentPoints leaves out the free root rank: at level 5 with root at
		/// rank 1 and two more ranks bought, TotalSpent is 3, SpentPoints 2 and points 3.
		/// </summary>
		public int AllowedPoints => Level;
		public int SpentPoints => Mathf.Max(0, TotalSpent - 1);

		void Awake()
		{
			stats = GetComponent<CharacterStats>();
			if (stats != null) stats.OnLevelUp += OnLevelUp;
		}

		void OnDestroy()
		{
			if (stats != null) stats.OnLevelUp -= OnLevelUp;
		}

		void OnLevelUp(int lvl)
		{
			RecomputePoints();
			AnnounceUnlocks(lvl);
			OnChanged?.Invoke();
		}

		public void CheckAutoUnlocks(int lvl)
		{
			if (classDef == null) return;
			PruneBar();
			FillBar();
		}

		/// <summary>
		/// Only skills whose unlock level equals lvl exactly are announced and auto-placed; the
		/// notice text depends on whether a free slot was found.
		/// </summary>
		void AnnounceUnlocks(int lvl)
		{
			if (classDef == null) return;
			foreach (var s in ActiveSkills)
			{
				if (!Barable(s) || s.unlockLevel != lvl) continue;
				bool placed = AutoAssign(s);
				OnSkillUnlocked?.Invoke(s);
				if (HUD.Instance != null)
					HUD.Instance.Notify(placed ? "Yeni yetenek: " + s.displayName
					                           : "Yeni yetenek: " + s.displayName + " — Yetenekler panelinden bir yuvaya ata",
						s.iconColor);
			}
			PruneBar();
		}

		/// <summary>
		/// Wipes ranks and bar, then rebuilds in order: free root, points, bar, passives, so
		/// ApplyPassives also removes modifiers left by the previous class.
		/// </summary>
		public void SetClass(ClassDefinition def)
		{
			classDef = def;
			ranks.Clear();
			for (int i = 0; i < BarSlots; i++) bar[i] = null;
			if (stats == null) stats = GetComponent<CharacterStats>();
			GrantFreeRoot();
			RecomputePoints();
			FillBar();
			ApplyPassives();
			OnChanged?.Invoke();
		}

		void GrantFreeRoot()
		{
			if (FindNode(RootId) != null || classDef == null)
				ranks[RootId] = Mathf.Max(GetRank(RootId), 1);
		}

		void RecomputePoints()
		{
			points = Mathf.Max(0, AllowedPoints - SpentPoints);
		}

		public SkillNodeDef FindNode(string id)
		{
			foreach (var n in Nodes)
				if (n != null && n.id == id) return n;
			return null;
		}

		/// <summary>
		/// Prefers a non-root node targeting the skill; only then falls back to any targeting node,
		/// root included, or a node whose id equals the skill id.
		/// </summary>
		public SkillNodeDef NodeForSkill(SkillDefinition s)
		{
			if (s == null) return null;
			foreach (var n in Nodes)
				if (n != null && n.id != RootId && n.TargetSkill == s) return n;
			foreach (var n in Nodes)
				if (n != null && (n.TargetSkill == s || n.id == s.id)) return n;
			return null;
		}

		public int GetRank(string id) => id != null && ranks.TryGetValue(id, out int r) ? r : 0;
		public int GetRank(SkillNodeDef n) => n != null ? GetRank(n.id) : 0;
		/// <summary>
		/// One plus the ranks of every node targeting the skill, without the root's free rank: root
		/// at rank 2 plus another node at rank 1 gives 1 + 1 + 1 = 3. A null skill reports 1.
		/// </summary>
		public int GetRank(SkillDefinition s)
		{
			if (s == null) return 1;
			int sum = 0;
			foreach (var n in Nodes)
			{
				if (n == null || n.TargetSkill != s) continue;
				int r = GetRank(n);
				if (n.id == RootId) r = Mathf.Max(0, r - 1);
				sum += r;
			}
			return 1 + sum;
		}

		public bool IsUnlocked(SkillDefinition s)
		{
			if (s == null) return false;
			if (s.IsEvade) return true;
			return Level >= s.unlockLevel;
		}

		public bool IsClassSkill(SkillDefinition s) => s != null && classDef != null && classDef.skills.Contains(s);

		public float GetSkillDamageBonus(SkillDefinition s)
		{
			if (s == null) return 0f;
			float bonus = 0f;
			foreach (var n in Nodes)
			{
				if (n == null || n.TargetSkill != s) continue;
				int r = GetRank(n);
				if (r <= 0) continue;
				bonus += n.skillDamageBonusPerRank * r;
			}
			return bonus;
		}

		public float GetSkillCooldownReduction(SkillDefinition s)
		{
			if (s == null) return 0f;
			float pct = 0f;
			foreach (var n in Nodes)
			{
				if (n == null || n.TargetSkill != s) continue;
				int r = GetRank(n);
				if (r <= 0) continue;
				pct += n.skillCooldownReductionPerRank * r;
			}
			return Mathf.Min(50f, pct);
		}

		public float GetSkillRadiusBonus(SkillDefinition s)
		{
			if (s == null) return 0f;
			float bonus = 0f;
			foreach (var n in Nodes)
			{
				if (n == null || n.TargetSkill != s) continue;
				int r = GetRank(n);
				if (r <= 0) continue;
				bonus += n.skillRadiusBonusPerRank * r;
			}
			return bonus;
		}

		public bool PrereqsMet(SkillNodeDef n)
		{
			if (n == null) return false;
			if (n.requires == null || n.requires.Length == 0) return true;
			foreach (var rid in n.requires)
			{
				if (string.IsNullOrEmpty(rid)) continue;
				if (GetRank(rid) <= 0) return false;
			}
			return true;
		}

		/// <summary>
		/// Checks run in a fixed order and reason reports the first failure: node, max rank,
		/// prerequisites, locked skill, exclusive group, points. The exclusive group is checked
		/// only for a first rank, so a node already chosen in its group can keep ranking up.
		/// </summary>
		public bool CanUpgrade(SkillNodeDef n, out string reason)
		{
			reason = "";
			if (n == null) { reason = "Düğüm yok"; return false; }
			int r = GetRank(n);
			if (r >= n.maxRank) { reason = "En yüksek rütbe"; return false; }
			if (!PrereqsMet(n))
			{
				string names = "";
				foreach (var rid in n.requires)
				{
					var pre = FindNode(rid);
					if (pre != null && GetRank(pre) <= 0)
						names += (names.Length > 0 ? ", " : "") + pre.displayName;
				}
				reason = "Önce: " + names;
				return false;
			}
			if (n.TargetSkill != null && !IsUnlocked(n.TargetSkill))
			{
				reason = $"Önce yetenek açılmalı (Sv. {n.TargetSkill.unlockLevel})";
				return false;
			}
			if (!string.IsNullOrEmpty(n.exclusiveGroup) && r <= 0)
				foreach (var other in Nodes)
					if (other != null && other != n && other.exclusiveGroup == n.exclusiveGroup && GetRank(other) > 0)
					{
						reason = "Kilit taşı seçildi: " + other.displayName;
						return false;
					}
			if (points <= 0) { reason = "Yetenek puanı yok"; return false; }
			return true;
		}

		public bool CanUpgrade(SkillDefinition s, out string reason) => CanUpgrade(NodeForSkill(s), out reason);

		public bool Upgrade(SkillNodeDef n)
		{
			if (!CanUpgrade(n, out _)) return false;
			ranks[n.id] = GetRank(n) + 1;
			RecomputePoints();
			if (n.IsActive && n.TargetSkill != null && IsUnlocked(n.TargetSkill))
				AutoAssign(n.TargetSkill);
			ApplyPassives();
			OnChanged?.Invoke();
			return true;
		}

		public bool Upgrade(SkillDefinition s) => Upgrade(NodeForSkill(s));

		/// <summary>
		/// Returns every point but the free root rank; bar slots do not depend on ranks, so barred
		/// skills stay unless locked or unknown.
		/// </summary>
		public void ResetAll()
		{
			ranks.Clear();
			GrantFreeRoot();
			PruneBar();
			RecomputePoints();
			ApplyPassives();
			OnChanged?.Invoke();
		}

		public bool HasUpgradeAvailable()
		{
			if (points <= 0) return false;
			foreach (var n in Nodes)
				if (CanUpgrade(n, out _)) return true;
			return false;
		}

		/// <summary>
		/// Counts only ranks whose id matches a current node, so stray ids in ranks cost nothing.
		/// </summary>
		public int TotalSpent
		{
			get
			{
				int s = 0;
				foreach (var kv in ranks)
					if (FindNode(kv.Key) != null || (kv.Key == RootId && Nodes.Count == 0))
						s += kv.Value;
				return s;
			}
		}

		/// <summary>
		/// Removing all tree modifiers before re-adding keeps repeated calls from stacking. A
		/// passive node adds value per rank times rank, so 2 per rank at rank 3 gives 6; the second
		/// stat is added only when its value is nonzero.
		/// </summary>
		void ApplyPassives()
		{
			if (stats == null) stats = GetComponent<CharacterStats>();
			if (stats == null) return;
			stats.RemoveModifiersFromSource("tree");
			var list = new List<StatModifier>();
			foreach (var n in Nodes)
			{
				if (n == null || n.IsActive) continue;
				if (n.valuePerRank == 0f) continue;
				int r = GetRank(n);
				if (r <= 0) continue;
				list.Add(new StatModifier(n.stat, n.modType, n.valuePerRank * r, "tree"));
				if (n.valuePerRank2 != 0f)
					list.Add(new StatModifier(n.stat2, n.modType2, n.valuePerRank2 * r, "tree"));
			}
			if (list.Count > 0) stats.AddModifiers(list);
		}

		public List<string> Serialize()
		{
			var list = new List<string>();
			foreach (var kv in ranks) list.Add(kv.Key + ":" + kv.Value);
			return list;
		}

		public List<string> SerializeBar()
		{
			var list = new List<string>();
			for (int i = 0; i < BarSlots; i++) list.Add(bar[i] ?? "");
			return list;
		}

		public void DeserializeBar(List<string> data)
		{
			for (int i = 0; i < BarSlots; i++)
				bar[i] = data != null && i < data.Count && !string.IsNullOrEmpty(data[i]) ? data[i] : null;
			PruneBar();
			FillBar();
			OnChanged?.Invoke();
		}

		/// <summary>
		/// Unspent points come from level through RecomputePoints, so every rank dropped here
		/// returns to the pool by itself; refund only feeds the message.
		/// </summary>
		public void Deserialize(List<string> data, int savedPoints)
		{
			ranks.Clear();
			int refund = 0;
			var removed = new List<string>();
			if (data != null)
				foreach (var entry in data)
				{
					if (string.IsNullOrEmpty(entry)) continue;
					// LastIndexOf lets ids contain colons; entries with no id, no number or a rank
					// of zero or less are skipped.
					int colon = entry.LastIndexOf(':');
					if (colon <= 0) continue;
					string id = entry.Substring(0, colon);
					if (!int.TryParse(entry.Substring(colon + 1), out int r) || r <= 0) continue;
					var node = FindNode(id);
					if (node == null)
					{
						if (RetiredNodes.TryGetValue(id, out string dead))
						{
							refund += r;
							if (!removed.Contains(dead)) removed.Add(dead);
						}
						continue;
					}
					// A saved 5 on a max-rank-3 node loads as 3.
					ranks[id] = Mathf.Min(r, Mathf.Max(1, node.maxRank));
				}
			GrantFreeRoot();
			var cascaded = new List<string>();
			bool pruned = true;
			// Repeats until a pass removes nothing, because dropping one node can break
			// prerequisites of a node already checked in that pass; the root is never removed.
			while (pruned)
			{
				pruned = false;
				foreach (var n in Nodes)
				{
					if (n == null || n.id == RootId) continue;
					int r = GetRank(n);
					if (r <= 0 || PrereqsMet(n)) continue;
					ranks.Remove(n.id);
					refund += r;
					pruned = true;
					if (!cascaded.Contains(n.displayName)) cascaded.Add(n.displayName);
				}
			}
			if (SpentPoints > AllowedPoints)
			{
				ranks.Clear();
				GrantFreeRoot();
			}
			RecomputePoints();
			ApplyPassives();
			OnChanged?.Invoke();
			if (refund > 0)
			{
				var reasons = new List<string>();
				if (removed.Count > 0) reasons.Add(string.Join(", ", removed) + " kaldırıldı");
				if (cascaded.Count > 0) reasons.Add("bağlı düğümler sıfırlandı (" + string.Join(", ", cascaded) + ")");
				string msg = $"Yetenek ağacı yenilendi: {string.Join(", ", reasons)}; {refund} yetenek puanı iade edildi.";
				Debug.Log("[SkillTree] save migration: " + msg);
				if (refundNotice != null) StopCoroutine(refundNotice);
				refundNotice = isActiveAndEnabled ? StartCoroutine(NotifyWhenHudReady(msg)) : null;
			}
		}

		/// <summary>
		/// Waits up to six unscaled seconds for a HUD and another 1.5 real seconds, so time scale
		/// cannot hold it back; with no HUD the message stays in the log only.
		/// </summary>
		IEnumerator NotifyWhenHudReady(string msg)
		{
			float until = Time.unscaledTime + 6f;
			while (HUD.Instance == null && Time.unscaledTime < until)
				yield return null;
			yield return new WaitForSecondsRealtime(1.5f);
			if (HUD.Instance != null) HUD.Instance.Notify(msg, new Color(1f, 0.85f, 0.40f));
			refundNotice = null;
		}
	}
}
