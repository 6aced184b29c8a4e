/*
 * Drives a village resident that turns toward the nearby player, tells the HUD when the player
 * enters or leaves range, and opens dialogue when talked to. Each frame Update measures
 * ground-plane distance against interactRadius. The marker properties read QuestManager to choose
 * between "!", "?" and nothing, walking the quest chain past finished entries. Interact plays a
 * sound, reports the talk to QuestManager, then hands this object to the HUD dialogue.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MMO
{
    /// <summary>
    /// Köy sakinleri (insanlar ve köpek): yaklaşan oyuncuya döner, konuşunca diyalog açar
    /// ve başının üstünde görev işaretçisi (! / ?) gösterir.
    /// </summary>
    public class NpcInteractable : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Static registry of enabled villagers, kept current by OnEnable and OnDisable.
        /// </summary>
        public static readonly List<NpcInteractable> All = new List<NpcInteractable>();
        public string npcName = "Köylü";
        public string title = "";
        /// <summary>
        /// role picks the prompt verb, the interact sound, the id reported to QuestManager and the
        /// side quests this NPC owns; "dog" is special-cased throughout.
        /// </summary>
        public string role = "villager";
        [TextArea] public string idleText = "Merhaba yolcu.";
        public QuestDefinition quest;
        public float interactRadius = 3f;
        public Animator animator;
        public float markerHeight = 2.4f;
        private Transform player;
        private bool inRange;

        public string Prompt => (role == "dog" ? "Sev: " : "Konuş: ") + npcName;

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void Start()
        {
            if (animator == null) animator = GetComponentInChildren<Animator>();
        }

        // NPC'ler yürümüyor; sadece yaklaşan oyuncuya dönüyorlar.
        private void Update()
        {
            var pc = PlayerController.Instance;
            if (pc == null) return;
            player = pc.transform;
            Vector3 to = player.position - transform.position;
            // Height is zeroed so only X and Z distance counts; the player must be within
            // interactRadius units on the ground plane.
            to.y = 0f;
            bool near = to.magnitude <= interactRadius;
            // Turning is skipped when the player is almost on top of the NPC, where LookRotation
            // would get a near-zero vector; the factor of 4 × deltaTime spreads the turn over
            // several frames.
            if (near && to.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), Time.deltaTime * 4f);
            // The HUD is told only on enter or leave transitions, not every frame.
            if (near != inRange)
            {
                inRange = near;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }
        // ---------------- Görev işaretçisi (WoW tarzı ! / ?) ----------------

        /// <summary>İşaretçiyi gösterilecek görev sırasındaki eleman — bitmiş olanlar atlanır.</summary>
        public QuestDefinition CurrentQuest
        {
            get
            {
                QuestManager qm = QuestManager.Instance;
                QuestDefinition d = quest;
                int guard = 0;
                while (d != null && qm != null && qm.IsFinished(d) && guard++ < 256) d = d.nextQuest;
                return d;
            }
        }

        public string MarkerGlyph
        {
            get
            {
                QuestManager qm = QuestManager.Instance;
                if (qm == null) return "";
                QuestDefinition d = CurrentQuest;
                if (d != null)
                {
                    // An active story quest that is not ready to turn in shows no "?" here and
                    // falls through to the side-quest checks.
                    if (qm.active == d)
                    {
                        if (qm.CanTurnIn) return "?";           // hazır — teslim et
                    }
                    else if (qm.active == null && !qm.IsFinished(d))
                    {
                        return "!";                             // alınabilir
                    }
                }
                // Yan iş: sahibinden teslim, yoksa bu köyde yeni bir teklif varsa
                QuestManager.SideQuest side = qm.SideFrom(role);
                // A done side quest owned by this role shows "?"; a new side offer shows "!" only
                // while fewer than 3 side quests are held, the same limit SideOffer uses.
                if (side != null && QuestManager.SideDone(side)) return "?";
                if (qm.sides.Count < 3 && qm.SideOfferFor(role) != null) return "!";
                return "";
            }
        }

        /// <summary>Bu NPC'nin şu anki yan iş teklifi (null = yok).</summary>
        public QuestDefinition SideOffer
        {
            get
            {
                QuestManager qm = QuestManager.Instance;
                if (qm == null || qm.sides.Count >= 3) return null;
                return qm.SideOfferFor(role);
            }
        }

        /// <summary>İşaretçinin o anki konumu.</summary>
        public Vector3 MarkerPosition => transform.position + Vector3.up * markerHeight;

        /// <summary>Konuşma: görev sistemine bildirir ve diyalog penceresini açar.</summary>
        public void Interact()
        {
            SoundManager.Play(role == "dog" ? "loot_drop" : "ui_open", 1f, 0.08f);
            // Talk id: a plain or empty-role villager with a quest reports "elder"; otherwise the
            // role is reported, or "villager" when the role is empty. For example, role "dog"
            // reports "dog".
            string id = (quest != null && (string.IsNullOrEmpty(role) || role == "villager") ? "elder" : (string.IsNullOrEmpty(role) ? "villager" : role));
            if (QuestManager.Instance != null) QuestManager.Instance.ReportTalk(id);
            if (HUD.Instance != null) HUD.Instance.OpenDialogue(this);
        }
    }
}
