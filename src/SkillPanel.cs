/*
 * The skill tree screen (K and the skills button). The class's nodes sit on their column/row grid,
 * each with its rank; choosing one shows its description, rank, cost, prerequisites and the reason
 * it cannot rank up. The player spends a point on it, puts its skill on one of the four bar slots
 * or clears a slot, and resets the whole tree after a confirmation. Every change goes through
 * SkillTree and is then passed to HUD.OnSkillTreeChanged; SkillTree.OnChanged reaches Refresh
 * through HUD. Opening and closing go through HUD.OnPanelStateChanged.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MMO
{
    /// <summary>The skill tree screen (K and the skills button).</summary>
    public class SkillPanel
    {
        /// <summary>
        /// Top-left anchor and pivot for every placed element, so positions count right and down as
        /// negative y.
        /// </summary>
        static readonly Vector2 TL = new Vector2(0f, 1f);
        /// <summary>
        /// Node fill colours, chosen in Refresh in this order: Chosen for the picked node, Ranked
        /// when it has any rank, Open when it can rank up now, Shut otherwise.
        /// </summary>
        static readonly Color Ranked = new Color(0.55f, 0.42f, 0.18f), Open = new Color(0.36f, 0.30f, 0.23f),
            Shut = new Color(0.16f, 0.14f, 0.17f), Chosen = new Color(0.85f, 0.62f, 0.25f);
        readonly HUD hud;
        readonly GameObject root;
        readonly RectTransform tree;
        readonly TextMeshProUGUI points, detail, status;
        readonly Button upgrade;
        /// <summary>
        /// One label per bar slot; each is the text child of its slot button.
        /// </summary>
        readonly TextMeshProUGUI[] barLabels = new TextMeshProUGUI[SkillTree.BarSlots];
        /// <summary>
        /// Parallel lists: nodeButtons[i] is the button for nodes[i]. Build adds to both together
        /// and skips null nodes, so the indices stay aligned.
        /// </summary>
        readonly List<Button> nodeButtons = new List<Button>();
        readonly List<SkillNodeDef> nodes = new List<SkillNodeDef>();
        /// <summary>
        /// The class the node buttons were built for; Refresh rebuilds them when the tree's class
        /// is a different object.
        /// </summary>
        ClassDefinition builtFor;
        SkillNodeDef sel;
        /// <summary>
        /// Seconds left before the status line clears; Say sets it to 4.
        /// </summary>
        float statusT;

        public bool IsOpen => root.activeSelf;

        public SkillPanel(RectTransform panelRoot, HUD hud)
        {
            this.hud = hud;
            var rt = UIFactory.Panel(panelRoot, "SkillPanel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100f, 780f)).rectTransform;
            root = rt.gameObject;
            UIFactory.Header(rt, "YETENEKLER", Close);
            points = UIFactory.Text(rt, "Points", "", 24f, UITheme.GoldBright, TextAlignmentOptions.Left, bold: true);
            UIFactory.Place(points.rectTransform, TL, TL, new Vector2(34f, -84f), new Vector2(600f, 40f));
            // Anchored at the top-right corner, so the negative x moves the button left from that
            // edge.
            UIFactory.StyledButton(rt, "ResetTree", "Sıfırla", Vector2.one, Vector2.one, new Vector2(-30f, -82f), new Vector2(180f, 44f),
                AskReset, UIFactory.ButtonStyle.Danger, 20f);
            tree = UIFactory.SubPanel(rt, "Tree", TL, TL, new Vector2(30f, -134f), new Vector2(680f, 480f)).rectTransform;

            detail = UIFactory.Text(rt, "Detail", "", 19f, UITheme.Ink, TextAlignmentOptions.TopLeft);
            detail.textWrappingMode = TextWrappingModes.Normal;
            UIFactory.Place(detail.rectTransform, TL, TL, new Vector2(734f, -140f), new Vector2(336f, 390f));
            upgrade = UIFactory.StyledButton(rt, "Upgrade", "Yükselt (1 puan)", TL, TL, new Vector2(730f, -550f), new Vector2(340f, 60f),
                Upgrade, UIFactory.ButtonStyle.Primary, 22f);

            var hint = UIFactory.Text(rt, "BarHint", "Beceri çubuğu: seçili yeteneği bir yuvaya koy", 18f, UITheme.InkDim, TextAlignmentOptions.Left);
            UIFactory.Place(hint.rectTransform, TL, TL, new Vector2(34f, -628f), new Vector2(800f, 28f));
            // Each slot pair sits 262 apart. The slot button is at x 30 + 262·i and its clear
            // button 200 further right, so slot 3 (i = 2) is at 554 with its clear button at 754.
            for (int i = 0; i < SkillTree.BarSlots; i++)
            {
                // Copy of the loop index, so each lambda keeps its own slot.
                int slot = i;
                var b = UIFactory.StyledButton(rt, "BarSlot_" + (i + 1), "", TL, TL, new Vector2(30f + i * 262f, -662f), new Vector2(196f, 54f),
                    () => Assign(slot), UIFactory.ButtonStyle.Normal, 18f);
                barLabels[i] = b.GetComponentInChildren<TextMeshProUGUI>(true);
                UIFactory.StyledButton(rt, "ClearSlot_" + (i + 1), "Boşalt", TL, TL, new Vector2(230f + i * 262f, -662f), new Vector2(54f, 54f),
                    () => Clear(slot), UIFactory.ButtonStyle.Ghost, 14f);
            }
            status = UIFactory.Text(rt, "Status", "", 20f, UITheme.Ink);
            UIFactory.Place(status.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(1040f, 34f));
            root.SetActive(false);
        }

        /// <summary>
        /// Looked up on every call, so a missing player yields null and callers do nothing.
        /// </summary>
        SkillTree Tree => hud.Player != null ? hud.Player.GetComponent<SkillTree>() : null;

        public void Toggle() { if (IsOpen) Close(); else Show(); }

        void Show()
        {
            sel = null;
            status.text = "";
            root.transform.SetAsLastSibling();
            // Activated before Refresh, because Refresh returns while the panel is hidden; fitting
            // to the screen also follows activation.
            root.SetActive(true);
            UIFactory.FitToScreen((RectTransform)root.transform, 16f);
            hud.OnSkillsOpened();
            Refresh();
            hud.OnPanelStateChanged();
        }

        public void Close()
        {
            if (!IsOpen) return;
            root.SetActive(false);
            hud.OnPanelStateChanged();
        }

        /// <summary>The status line clears itself after a few seconds.</summary>
        public void Update(float dt)
        {
            if (!IsOpen || statusT <= 0f) return;
            // For example, after Say, about four seconds of Update calls bring statusT to zero or
            // below and the line is blanked. The timer pauses while the panel is closed.
            statusT -= dt;
            if (statusT <= 0f) status.text = "";
        }

        /// <summary>Redraws points, nodes, the chosen node and the bar; rebuilds the nodes when the class changed.</summary>
        public void Refresh()
        {
            var t = Tree;
            // Also reached through HUD when the tree changes; a closed panel skips the work and is
            // redrawn on its next Show.
            if (!IsOpen || t == null) return;
            if (builtFor != t.classDef) Build(t);
            points.text = "Yetenek puanı: " + t.points;
            for (int i = 0; i < nodeButtons.Count; i++)
            {
                var n = nodes[i];
                int r = t.GetRank(n);
                // The rank is read fresh for each node: a node at rank 2 of 5 shows "  2/5" after
                // its name.
                nodeButtons[i].GetComponentInChildren<TextMeshProUGUI>(true).text = n.displayName + "  " + r + "/" + n.maxRank;
                // CanUpgrade's reason is discarded here; ShowNode shows it for the picked node
                // only.
                nodeButtons[i].GetComponent<Image>().color = n == sel ? Chosen : r > 0 ? Ranked : t.CanUpgrade(n, out _) ? Open : Shut;
            }
            for (int i = 0; i < barLabels.Length; i++)
            {
                var s = t.BarSkill(i);
                barLabels[i].text = (i + 1) + ": " + (s != null ? s.displayName : "Boş");
            }
            ShowNode(t);
        }

        void Build(SkillTree t)
        {
            // Old buttons are destroyed and both lists cleared before the rebuild. sel is dropped
            // because it belongs to the old class's nodes.
            foreach (var b in nodeButtons) Object.Destroy(b.gameObject);
            nodeButtons.Clear();
            nodes.Clear();
            builtFor = t.classDef;
            sel = null;
            foreach (var n in t.Nodes)
            {
                if (n == null) continue;
                var node = n;
                nodes.Add(n);
                // Grid cells are 222 by 92 from an origin of (16, -14), so column 2, row 1 sits at
                // (460, -106). Buttons are 206 by 70, leaving gaps of 16 and 22.
                nodeButtons.Add(UIFactory.StyledButton(tree, "Node_" + n.id, n.displayName, TL, TL,
                    new Vector2(16f + n.column * 222f, -14f - n.row * 92f), new Vector2(206f, 70f),
                    () => { sel = node; status.text = ""; Refresh(); }, UIFactory.ButtonStyle.Normal, 18f));
            }
        }

        /// <summary>Name, description, rank, cost, prerequisites and effect of the chosen node, and whether it can rank up.</summary>
        void ShowNode(SkillTree t)
        {
            // With nothing picked, the upgrade button is hidden rather than disabled.
            if (sel == null)
            {
                detail.text = "<color=#A0A0A0>Bir yetenek seç.</color>";
                upgrade.gameObject.SetActive(false);
                return;
            }
            var sb = new StringBuilder();
            sb.Append("<b>").Append(sel.displayName).Append("</b>\n").Append(sel.description).Append("\n\n");
            sb.Append("Rütbe: ").Append(t.GetRank(sel)).Append(" / ").Append(sel.maxRank).Append("\nBedel: 1 puan\n");
            if (sel.requires != null && sel.requires.Length > 0)
            {
                sb.Append("Gerekli:");
                // Each prerequisite shows green when it has at least one rank and red otherwise;
                // ids that FindNode cannot resolve are left out.
                foreach (var id in sel.requires)
                {
                    var pre = t.FindNode(id);
                    if (pre != null) sb.Append(t.GetRank(pre) > 0 ? " <color=#7CFF7C>" : " <color=#FF7C7C>").Append(pre.displayName).Append("</color>");
                }
                sb.Append('\n');
            }
            // A node either improves a skill (TargetSkill set) or adds up to two stat modifiers
            // per rank. A node with neither and a zero value shows no per-rank line.
            var s = sel.TargetSkill;
            if (s != null)
            {
                sb.Append("\nYetenek: ").Append(s.displayName);
                if (s.manaCost > 0f) sb.Append(" · ").Append(s.manaCost.ToString("0")).Append(" mana");
                if (s.cooldown > 0f) sb.Append(" · ").Append(s.cooldown.ToString("0.#", UIText.TR)).Append(" sn");
                // The unlock level is separate from the node's own rank-up check below; a locked
                // skill cannot be put on the bar.
                if (!t.IsUnlocked(s)) sb.Append("\n<color=#FF7C7C>Seviye ").Append(s.unlockLevel).Append("'de açılır</color>");
                // BarSlotOf is negative when the skill is not on the bar; slots are shown 1-based.
                int slot = t.BarSlotOf(s);
                if (slot >= 0) sb.Append("\nÇubukta: yuva ").Append(slot + 1);
                sb.Append("\nRütbe başına: +%").Append(sel.skillDamageBonusPerRank.ToString("0", UIText.TR)).Append(" hasar");
                if (sel.skillCooldownReductionPerRank > 0f) sb.Append(", -%").Append(sel.skillCooldownReductionPerRank.ToString("0", UIText.TR)).Append(" bekleme");
            }
            else if (sel.valuePerRank != 0f)
            {
                sb.Append("\nRütbe başına: ").Append(new StatModifier(sel.stat, sel.modType, sel.valuePerRank).Describe());
                // The second modifier is listed only when its per-rank value is non-zero.
                if (sel.valuePerRank2 != 0f) sb.Append(", ").Append(new StatModifier(sel.stat2, sel.modType2, sel.valuePerRank2).Describe());
            }
            // The reason is shown only when the node cannot rank up, and the button is then
            // disabled.
            bool can = t.CanUpgrade(sel, out string reason);
            if (!can) sb.Append("\n<color=#FF7C7C>").Append(reason).Append("</color>");
            detail.text = sb.ToString();
            upgrade.gameObject.SetActive(true);
            UIFactory.SetButtonEnabled(upgrade, can);
        }

        void Upgrade()
        {
            var t = Tree;
            if (t == null || sel == null) return;
            // The rank is read after the upgrade, so the message shows the new rank. On failure,
            // CanUpgrade is asked again only for the reason text.
            if (t.Upgrade(sel)) Changed("Yükseltildi: " + sel.displayName + " " + t.GetRank(sel) + "/" + sel.maxRank, true);
            else { t.CanUpgrade(sel, out string reason); Say(reason, false); }
        }

        void Assign(int slot)
        {
            var t = Tree;
            if (t == null) return;
            var s = sel != null ? sel.TargetSkill : null;
            // Basic attacks, evades and stat nodes with no skill cannot go on the bar.
            if (s == null || s.isBasicAttack || s.IsEvade) { Say("Önce çubuğa konabilecek bir yetenek seç", false); return; }
            if (!t.IsUnlocked(s)) { Say("Seviye " + s.unlockLevel + "'de açılır", false); return; }
            // If AssignToBar refuses, nothing is reported.
            if (t.AssignToBar(s, slot)) Changed("Yuva " + (slot + 1) + ": " + s.displayName, true);
        }

        void Clear(int slot)
        {
            var t = Tree;
            // Clearing an empty slot does nothing and shows no message.
            if (t == null || t.BarSkill(slot) == null) return;
            t.ClearBarSlot(slot);
            Changed("Yuva " + (slot + 1) + " boşaltıldı", true);
        }

        void AskReset()
        {
            if (Tree == null) return;
            // The confirm callback runs later, so it fetches the tree again and stops if the
            // player is gone.
            hud.Confirm("YETENEKLERİ SIFIRLA", "Harcanan tüm yetenek puanları geri verilir.", "Sıfırla", true, () =>
            {
                var t = Tree;
                if (t == null) return;
                t.ResetAll();
                Changed("Yetenek ağacı sıfırlandı", true);
            });
        }

        void Changed(string msg, bool ok)
        {
            // HUD is told first, then this panel redraws, so the status message is set after the
            // redraw.
            hud.OnSkillTreeChanged();
            Refresh();
            Say(msg, ok);
        }

        void Say(string msg, bool ok)
        {
            status.text = msg ?? "";
            status.color = ok ? UITheme.Positive : UITheme.Negative;
            statusT = 4f;
            // Only failures play the error sound.
            if (!ok) SoundManager.Play("ui_error", 0.5f, 0.08f);
        }
    }
}
