/*
 * The quest log (L/J and the tracker). Five fixed rows, filled from QuestManager on open and on
 * every change while open: the main quest (chapter, objective, progress), up to MaxSideQuests side
 * quests (objective) and the bounty (count, reward). Each held entry can be tracked or untracked
 * (SetTracked) and abandoned after HUD.Confirm asks. Opening and closing tell HUD through
 * OnPanelStateChanged.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    /// <summary>The quest log (L/J and the tracker).</summary>
    public class QuestLogPanel
    {
        readonly HUD hud;
        readonly GameObject root;
        /// <summary>
        /// Row 0 is the main quest, the last row is the bounty, and the rows between are side-quest
        /// slots.
        /// </summary>
        readonly Row[] rows = new Row[QuestManager.MaxSideQuests + 2];
        /// <summary>The manager whose OnChanged refreshes the open log; dropped on Close.</summary>
        QuestManager bound;

        /// <summary>
        /// Used by Toggle and by Close's guard.
        /// </summary>
        public bool IsOpen => root.activeSelf;

        /// <summary>One entry: a title, a body and its Track/Abandon buttons (hidden for empty entries).</summary>
        class Row
        {
            public RectTransform rt;
            public TextMeshProUGUI title, body, trackLabel;
            public Button track, abandon;
            /// <summary>
            /// Quest id or QuestManager.BountyKey, used for tracking. Null marks a placeholder row,
            /// whose buttons Set hides.
            /// </summary>
            public string key;
            /// <summary>
            /// Replaced on every Refresh, so the Abandon button always acts on the entry the row
            /// shows now.
            /// </summary>
            public Action onAbandon;
        }

        public QuestLogPanel(RectTransform panelRoot, HUD hud)
        {
            this.hud = hud;
            root = UIFactory.Panel(panelRoot, "QuestLogPanel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100f, 760f)).gameObject;
            UIFactory.Header(root.transform, "GÖREV GÜNLÜĞÜ", Close);
            for (int i = 0; i < rows.Length; i++)
            {
                // If MaxSideQuests were 3, the five rows would be named Main, Side_0, Side_1,
                // Side_2 and Bounty.
                string id = i == 0 ? "Main" : i == rows.Length - 1 ? "Bounty" : "Side_" + (i - 1);
                var r = rows[i] = new Row();
                r.rt = UIFactory.SubPanel(root.transform, "Quest_" + id, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(1040f, 120f)).rectTransform;
                r.title = UIFactory.Text(r.rt, "Title", "", 26f, UITheme.GoldBright, TextAlignmentOptions.TopLeft, false, false, true);
                UIFactory.Place(r.title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f, -10f), new Vector2(760f, 34f));
                r.body = UIFactory.Text(r.rt, "Body", "", 21f, UITheme.Ink, TextAlignmentOptions.TopLeft);
                r.body.textWrappingMode = TextWrappingModes.Normal;
                UIFactory.Stretch(r.body.rectTransform, 20f, 44f, 270f, 8f);
                // r is declared inside the loop, so each button's closure keeps its own row.
                r.track = UIFactory.StyledButton(r.rt, "Track_" + id, "", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-14f, -10f), new Vector2(230f, 50f), () => Track(r), UIFactory.ButtonStyle.Normal, 21f);
                r.trackLabel = r.track.GetComponentInChildren<TextMeshProUGUI>();
                r.abandon = UIFactory.StyledButton(r.rt, "Abandon_" + id, "İptal Et", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-14f, -66f), new Vector2(230f, 44f), () => r.onAbandon?.Invoke(), UIFactory.ButtonStyle.Danger, 20f);
            }
            root.SetActive(false);
        }

        public void Toggle() { if (IsOpen) Close(); else Show(); }
        void Show()
        {
            // The instance is stored so Close unsubscribes from the same manager even if
            // QuestManager.Instance changes later.
            bound = QuestManager.Instance;
            if (bound != null) bound.OnChanged += Refresh;
            // Fills the rows before the panel becomes visible.
            Refresh();
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            hud.OnPanelStateChanged();
        }
        public void Close()
        {
            if (!IsOpen) return;
            // Unsubscribing stops a closed log from refreshing on each quest change.
            if (bound != null) bound.OnChanged -= Refresh;
            bound = null;
            root.SetActive(false);
            hud.OnPanelStateChanged();
        }

        /// <summary>Refills the rows from QuestManager and stacks the shown ones from the top.</summary>
        void Refresh()
        {
            var qm = QuestManager.Instance;
            // Without a manager every row is hidden, leaving only the header.
            if (qm == null) { foreach (var r in rows) r.rt.gameObject.SetActive(false); return; }
            var q = qm.active;
            string chapter = QuestDefinition.ChapterName(qm.CurrentChapter);
            if (q == null)
                Set(rows[0], 110f, "Ana görev yok", chapter + "\nKöydeki ! işaretli kişilerle konuşarak yeni görev al.", null, null);
            else
            {
                // Once the quest can be turned in, the objective line is replaced by a green
                // return note naming the giver, or a generic giver when no name is set.
                string step = qm.CanTurnIn ? "<color=#9BFF9B>Tamamlandı - " + (string.IsNullOrEmpty(q.giverName) ? "görev vericiye" : q.giverName + "'e") + " dön</color>" : qm.ActiveObjectiveLine;
                string hint = qm.ActiveTravelHint;
                // Kills are capped at the requirement: 12 kills of 10 reads 10/10. The travel hint
                // is appended only when it is non-empty.
                Set(rows[0], 150f, q.title + " " + QuestManager.LevelTag(q),
                    QuestDefinition.ChapterName(q.chapter) + "\n" + step + "\nİlerleme: " + Mathf.Min(qm.kills, q.requiredKills) + "/" + q.requiredKills + (hint.Length > 0 ? "  <color=#C8B890>" + hint + "</color>" : ""),
                    q.id, () => Ask("Ana görevi iptal et", q.title, () => { if (qm.active == q) qm.AbandonMain(); }));
            }
            for (int i = 0; i < QuestManager.MaxSideQuests; i++)
            {
                // Slots beyond the current side count get null and fall through to the placeholder
                // or the hidden branch.
                var s = i < qm.sides.Count ? qm.sides[i] : null;
                var d = s != null ? QuestManager.Def(s) : null;
                if (d != null)
                    Set(rows[i + 1], 110f, "Yan görev: " + d.title,
                        (QuestManager.SideDone(s) ? "<color=#9BFF9B>Tamamlandı - " + (string.IsNullOrEmpty(d.giverName) ? "görev vericiye dön" : d.giverName + " ile konuş") + "</color>" : d.ObjectiveLine(s.kills)),
                        d.id, () => Ask("Yan görevi iptal et", d.title, () => qm.AbandonSide(d.id)));
                else if (i == 0 && qm.sides.Count == 0)
                    Set(rows[1], 80f, "Yan görev yok", "Köylülerin başındaki sarı ! işaretine bak.", null, null);
                else rows[i + 1].rt.gameObject.SetActive(false);
            }
            var b = qm.bounty;
            // A bounty object that is not active shows the placeholder, the same as no bounty.
            if (b != null && b.active)
                Set(rows[rows.Length - 1], 110f, "İlan: " + b.enemyName + (string.IsNullOrEmpty(b.zoneName) ? "" : " (" + b.zoneName + ")"),
                    (qm.CanTurnInBounty ? "<color=#9BFF9B>Tamamlandı - panoya dön</color>" : "Avla: " + b.kills + "/" + b.required)
                    + "\nÖdül: " + b.rewardGold + " altın, " + b.rewardXp + " TP",
                    QuestManager.BountyKey, () => Ask("İlanı iptal et", "İlan: " + b.enemyName, qm.AbandonBounty));
            else
                Set(rows[rows.Length - 1], 80f, "Aktif ilan yok", qm.BountyAvailable ? "Panoda yeni bir ilan seni bekliyor." : "Yeni ilan " + qm.BountyMinutesLeft + " dk içinde.", null, null);

            // Visible rows stack downward from -84 with an 8 px gap. A 150 px main row at -84 puts
            // the next row at -242.
            float y = -84f;
            foreach (var r in rows)
            {
                // Hidden rows take no space, so the shown rows close up.
                if (!r.rt.gameObject.activeSelf) continue;
                r.rt.anchoredPosition = new Vector2(0f, y);
                y -= r.rt.sizeDelta.y + 8f;
            }
        }

        void Set(Row r, float height, string title, string body, string key, Action onAbandon)
        {
            r.rt.gameObject.SetActive(true);
            // Height changes per entry: 150 for an active main quest, 110 for held entries, 80 for
            // placeholders.
            r.rt.sizeDelta = new Vector2(1040f, height);
            r.title.text = title;
            r.body.text = body;
            r.key = key;
            r.onAbandon = onAbandon;
            r.track.gameObject.SetActive(key != null);
            r.abandon.gameObject.SetActive(key != null);
            // Set is only reached from Refresh after its null check, so qm is non-null when key is
            // set.
            var qm = QuestManager.Instance;
            if (key != null) r.trackLabel.text = qm.IsTracked(key) ? "Takibi Bırak" : "Takip Et";
        }

        void Track(Row r)
        {
            var qm = QuestManager.Instance;
            // Placeholder rows have a null key, so a stray click on them does nothing.
            if (qm == null || r.key == null) return;
            SoundManager.Play("click", 0.5f, 0.08f);
            // Flips the tracked state. The button text is rewritten only when Refresh runs again.
            qm.SetTracked(r.key, !qm.IsTracked(r.key));
        }

        /// <summary>Abandons only after the player confirms; the log then shows the new state.</summary>
        void Ask(string title, string what, Action abandon)
        {
            hud.Confirm(title, "\"" + what + "\" iptal edilsin mi? İlerlemen silinir.", "İptal Et", true, abandon);
        }
    }
}
