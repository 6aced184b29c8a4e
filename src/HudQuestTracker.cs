/*
 * Builds a clickable panel in the top-left of the HUD that shows what to do next: world-event and
 * trial status, the tracked main quest, tracked side quests and the bounty. Update is called every
 * frame. It keeps MarkDirty subscribed to whichever QuestManager is current, and otherwise
 * rebuilds at most once per second. Build fills the line list. Key flattens it into an untruncated
 * string that is used only to detect changes. Compose produces the displayed text, with Fit
 * shortening each body to its row budget using metrics that EnsureMetrics measures once. The panel
 * height then follows the text.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MMO
{
    public class HudQuestTracker
    {
        private readonly HUD hud;
        private readonly RectTransform root;
        private readonly Image plate;
        private readonly TextMeshProUGUI text;
        /// <summary>
        /// Reused by Key on every refresh so change detection does not allocate a new builder;
        /// Compose uses its own.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder(256);
        /// <summary>
        /// Cleared and refilled by every Build; each entry keeps its markup apart from its body so
        /// that only the body is ever shortened.
        /// </summary>
        private readonly System.Collections.Generic.List<Line> lines = new System.Collections.Generic.List<Line>(8);
        /// <summary>
        /// Compared against unscaled time, so the once-per-second refresh keeps running when the
        /// time scale is zero or changed.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// Untruncated text of the last layout; an identical build skips measuring. Set to null
        /// when metrics were not ready, so the next refresh lays out again.
        /// </summary>
        private string last = "";
        private bool dirty = true;

        /// <summary>
        /// The instance whose OnChanged currently holds MarkDirty, kept so the handler is removed
        /// from that same instance.
        /// </summary>
        private QuestManager boundQm;
        private const float Width = 430f;
        private const float PadL = 50f;
        private const float PadR = 34f;
        private const float PadV = 10f;
        /// <summary>
        /// 430 - 50 - 34 = 346, the width used for every measurement; it matches the text rect left
        /// by the Stretch padding in the constructor.
        /// </summary>
        private const float TextW = Width - PadL - PadR;

        /// <summary>
        /// The panel height is clamped to this range; text taller than 250 is cut by the text
        /// component's ellipsis overflow.
        /// </summary>
        private const float MinHeight = 54f;
        private const float MaxHeight = 250f;
        private const string HeadPre = "<color=#FFD37A><b>";
        private const string HeadPost = "</b></color>";
        private const string HintPre = "<color=#C8B890>» ";
        private const string HintPost = "</color>";

        /// <summary>
        /// Height of a single text row and the extra height each further row adds; both stay 0
        /// until EnsureMetrics succeeds.
        /// </summary>
        private float lineH1;
        private float lineStep;

        public RectTransform Root => root;

        public HudQuestTracker(HUD hud, RectTransform parent, Vector2 pos)
        {
            this.hud = hud;
            plate = UIFactory.Plate(parent, "QuestTracker", new Color(0.02f, 0.015f, 0.03f, 0.72f));
            root = plate.rectTransform;
            // Anchor and pivot are both top-left, so pos is an offset from the parent's top-left
            // corner and extra height grows downward.
            UIFactory.Place(root, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, new Vector2(Width, MinHeight));
            // The plate must take raycasts so the Button added below receives clicks anywhere on
            // the panel.
            plate.raycastTarget = true;

            var edge = UIFactory.Image(root, "Edge", UITheme.ThinFrame(), new Color(1f, 0.85f, 0.5f, 0.35f));
            edge.type = Image.Type.Sliced;
            edge.fillCenter = false;
            UIFactory.Stretch(edge.rectTransform, 0f, 0f, 0f, 0f);

            var ico = UIFactory.Image(root, "Icon", UIIcons.Get("scroll"), UITheme.Gold);
            UIFactory.Place(ico.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(12f, -12f), new Vector2(30f, 30f));

            var chev = UIFactory.Image(root, "More", UIIcons.Get("chevdown"), new Color(1f, 0.85f, 0.5f, 0.7f));
            UIFactory.Place(chev.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-10f, -14f), new Vector2(22f, 22f));
            chev.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 90f);

            text = UIFactory.Text(root, "Text", "", 22f, UITheme.Ink, TextAlignmentOptions.TopLeft, false, true);
            // Wrapping is enabled because Fit budgets each line in wrapped rows; the ellipsis mode
            // only acts when content passes the clamped height.
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.lineSpacing = -4f;
            UIFactory.Stretch(text.rectTransform, PadL, PadV, PadR, PadV);

            // With no transition the panel does not change look on hover or press; a click plays a
            // sound and toggles the quest log through the HUD.
            var btn = root.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() =>
            {
                SoundManager.Play("ui_open", 0.5f, 0.08f);
                hud.ToggleQuestLog();
            });
        }

        /// <summary>
        /// Makes the next Update rebuild regardless of the one-second timer; this is the handler
        /// attached to QuestManager.OnChanged.
        /// </summary>
        public void MarkDirty() => dirty = true;

        /// <summary>
        /// Runs on every Update so a replaced or newly created QuestManager is picked up; the early
        /// return keeps MarkDirty from being attached twice to one instance.
        /// </summary>
        private void Bind()
        {
            var qm = QuestManager.Instance;
            if (qm == boundQm) return;
            if (boundQm != null) boundQm.OnChanged -= MarkDirty;
            boundQm = qm;
            if (qm != null) qm.OnChanged += MarkDirty;
            dirty = true;
        }

        /// <summary>
        /// After this, a later Update binds again to the current instance.
        /// </summary>
        public void Unbind()
        {
            if (boundQm != null) boundQm.OnChanged -= MarkDirty;
            boundQm = null;
        }

        /// <summary>
        /// Null parts become empty strings and maxLines is raised to at least 1, so Key and Fit
        /// never see null and always have a positive row budget.
        /// </summary>
        private void Add(string pre, string body, string post, int maxLines)
            => lines.Add(new Line { pre = pre ?? "", body = body ?? "", post = post ?? "", maxLines = Mathf.Max(1, maxLines) });

        private void Head(string title)
            => Add(HeadPre, title, HeadPost, 1);

        public void Update()
        {
            Bind();
            if (!dirty && Time.unscaledTime < nextRefresh) return;
            dirty = false;
            nextRefresh = Time.unscaledTime + 1f;

            var s = Build();
            // Unchanged content means the current text and size are still correct, so the
            // measuring below is skipped.
            if (s == last) return;
            last = s;

            // Metrics are taken before Compose so Fit can truncate; while they are unavailable
            // Fits accepts everything, and the text is shown untruncated.
            bool measured = EnsureMetrics();
            var assembled = Compose();
            text.text = assembled;

            var pref = text.GetPreferredValues(assembled, TextW, 0).y;
            // Example: a preferred height of 60.3 gives 61 + 20 + 2 = 83; anything under 54
            // becomes 54 and anything over 250 becomes 250.
            root.sizeDelta = new Vector2(Width, Mathf.Clamp(Mathf.Ceil(pref) + PadV * 2f + 2f, MinHeight, MaxHeight));
            if (!measured) last = null;
        }

        private string Build()
        {
            lines.Clear();
            var qm = QuestManager.Instance;
            var we = WorldEventManager.Instance;
            // Event and trial status always come first, above the quest lines.
            if (we != null && we.HasActiveEvent && !string.IsNullOrEmpty(we.EventStatusText))
                Add("<color=#E7A6FF>", UIText.Sanitize(we.EventStatusText), HintPost, 2);
            if (TrialObelisk.ActiveTrial != null && !string.IsNullOrEmpty(TrialObelisk.ActiveTrial.StatusText))
                Add("<color=#FF6E54>", UIText.Sanitize(TrialObelisk.ActiveTrial.StatusText), HintPost, 2);

            // Without a QuestManager only the default first step is added, and returning here also
            // skips the side-quest and bounty sections.
            if (qm == null)
            {
                Head("Sıradaki adım");
                Add("", "Köy muhtarı Aldric ile konuş", "", 2);
                return Key();
            }

            // An active but untracked quest matches neither branch, so no main-quest section is
            // shown in that case.
            if (qm.active != null && qm.IsTracked(qm.active.id))
            {
                var q = qm.active;
                var tag = QuestManager.LevelTag(q);
                // The level tag goes into post, so truncation only ever shortens the title.
                Add(HeadPre, UIText.Sanitize(q.title), string.IsNullOrEmpty(tag) ? HeadPost : HeadPost + " <size=85%>" + tag + "</size>", 1);
                if (qm.CanTurnIn)
                {
                    if (q.autoComplete)
                    {
                        Add("<color=#9BFF9B>Tamamlandı!</color>", "", "", 1);
                    }
                    else
                    {
                        Add("<color=#9BFF9B>Tamamlandı!</color> ", GiverName(q), " ile konuş", 2);
                        // The return-home hint appears only outside the home scene and when no NPC
                        // here currently offers this quest.
                        if (!InHomeZone && FindGiver(q) == null)
                            Add("<color=#C8B890>» Gölgeköy'e dön</color>", "", "", 1);
                    }
                }
                else
                {
                    Add("", UIText.Sanitize(qm.ActiveObjectiveLine), "", 2);
                    // A travel hint from the quest manager takes precedence; a portal is only
                    // suggested when there is no hint and the target is not in this scene.
                    var hint = qm.ActiveTravelHint;
                    if (!string.IsNullOrEmpty(hint))
                    {
                        Add(HintPre, UIText.Sanitize(hint), HintPost, 2);
                    }
                    else if (!TargetInThisZone(q))
                    {
                        var portal = SuggestedPortal();
                        if (portal != null)
                            Add(HintPre, UIText.Sanitize(portal.targetDisplayName), " geçidine git</color>", 2);
                    }
                }
            }
            else if (qm.active == null)
            {
                // With nothing active: first an NPC here offering an unfinished quest, then a
                // prompt to go home if any quest is unfinished, else an all-done line that
                // reflects bounty state.
                var npc = OfferingNpc(qm);
                if (npc != null)
                {
                    Head("Sıradaki adım");
                    Add("", UIText.Sanitize(npc.npcName), " ile konuş", 2);
                    if (npc.CurrentQuest != null)
                        Add("<color=#C8B890>Yeni görev: ", UIText.Sanitize(npc.CurrentQuest.title), HintPost, 1);
                }
                else if (AnyQuestLeft(qm))
                {
                    Head("Sıradaki adım");
                    if (InHomeZone) Add("", "Köy muhtarı Aldric ile konuş", "", 2);
                    else Add("", "Gölgeköy'e dön: Yaşlı Bilge Aldric yeni bir görev verecek", "", 2);
                }
                else
                {
                    Head("Tüm görevler tamam");
                    Add("", qm.bounty != null && qm.bounty.active ? "Ödül avına devam et"
                        : qm.BountyAvailable ? "Ödül panosunda yeni ilan var"
                        : "Bölgeleri keşfet, elitleri avla", "", 2);
                }
            }

            foreach (var s in qm.sides)
            {
                var q = QuestManager.Def(s);
                if (q == null || !qm.IsTracked(q.id)) continue;
                // Finished side quests point back to their giver, or to a generic giver when none
                // is named; unfinished ones show progress from the kill count.
                if (QuestManager.SideDone(s))
                    Add("<color=#9BFF9B>", UIText.Sanitize(q.title), ": " + UIText.Sanitize(string.IsNullOrEmpty(q.giverName) ? "görev vericiye dön" : q.giverName + " ile konuş") + HintPost, 1);
                else
                    Add("<color=#BFD4FF>", UIText.Sanitize(q.title) + ": " + UIText.Sanitize(q.ObjectiveLine(s.kills)), HintPost, 1);
            }

            // The bounty is tracked under the fixed id "__bounty".
            if (qm.bounty != null && qm.bounty.active && qm.IsTracked("__bounty"))
            {
                if (qm.CanTurnInBounty)
                    Add("<color=#9BFF9B>İlan tamam: panoya dön</color>", "", "", 1);
                else
                    Add("<color=#E0D0A0>İlan: ", UIText.Sanitize(qm.bounty.enemyName), " " + qm.bounty.kills + "/" + qm.bounty.required + HintPost, 1);
            }
            // Event and trial lines count here too, so the placeholder only appears when nothing
            // else was added.
            if (lines.Count == 0)
                Add("<color=#908878>", "Takip edilen görev yok (günlükten aç)", HintPost, 1);
            return Key();
        }

        /// <summary>
        /// Joins the full, untruncated lines; used only as the change key, so truncation never
        /// hides a change.
        /// </summary>
        private string Key()
        {
            sb.Length = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0) sb.Append('\n');
                var l = lines[i];
                sb.Append(l.pre).Append(l.body).Append(l.post);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same joining as Key, but each line passes through Fit first.
        /// </summary>
        private string Compose()
        {
            var o = new StringBuilder(256);
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0) o.Append('\n');
                o.Append(Fit(lines[i]));
            }
            return o.ToString();
        }

        /// <summary>
        /// Measures one row and two rows once. For example, heights of 26 and 48 give lineH1 26 and
        /// lineStep 22. It returns false while the font yields no usable heights.
        /// </summary>
        private bool EnsureMetrics()
        {
            if (lineStep > 1f) return true;
            float h1 = text.GetPreferredValues("Ağ", TextW, 0).y;
            float h2 = text.GetPreferredValues("Ağ\nAğ", TextW, 0).y;
            if (h1 < 1f || h2 - h1 < 1f) return false;
            lineH1 = h1;
            lineStep = h2 - h1;
            return true;
        }

        /// <summary>
        /// The limit allows half a row of slack. With lineH1 26, lineStep 22 and maxLines 2, the
        /// limit is 26 + 1.5 × 22 = 59, so two rows (48) fit and three (70) do not.
        /// </summary>
        private bool Fits(string s, int maxLines)
        {
            if (lineStep <= 1f) return true;
            return text.GetPreferredValues(s, TextW, 0).y
                <= lineH1 + (maxLines - 0.5f) * lineStep;
        }

        /// <summary>
        /// Binary search for the largest count of visible body characters that still fits with pre
        /// and post. For a 10-character body it searches 0..9; mid rounds up so lo always advances.
        /// </summary>
        private string Fit(Line l)
        {
            string full = l.pre + l.body + l.post;
            if (l.body.Length == 0 || Fits(full, l.maxLines)) return full;
            int lo = 0;
            int hi = VisibleLength(l.body) - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Fits(l.pre + Cut(l.body, mid) + l.post, l.maxLines)) lo = mid;
                else hi = mid - 1;
            }
            // If even one character does not fit, lo stays 0 and the body becomes only the
            // ellipsis plus any tags.
            return l.pre + Cut(l.body, Mathf.Max(0, lo)) + l.post;
        }

        /// <summary>
        /// Returns the index of the '&gt;' that closes a tag starting at i, or -1; a '&lt;' with no
        /// later '&gt;' counts as ordinary visible text.
        /// </summary>
        private static int TagEnd(string s, int i)
        {
            if (s[i] != '<') return -1;
            return s.IndexOf('>', i + 1);
        }

        /// <summary>
        /// Counts characters outside tags, for example 2 for "&lt;b&gt;Hi&lt;/b&gt;".
        /// </summary>
        private static int VisibleLength(string s)
        {
            int visible = 0;
            for (int i = 0; i < s.Length; i++)
            {
                int end = TagEnd(s, i);
                if (end > i) { i = end; continue; }
                visible++;
            }
            return visible;
        }

        /// <summary>
        /// Every tag is copied, even after the cut point, so colour and bold tags stay closed. For
        /// example, Cut("&lt;b&gt;Hello&lt;/b&gt;", 3) gives "&lt;b&gt;Hel…&lt;/b&gt;".
        /// </summary>
        private static string Cut(string s, int n)
        {
            var o = new StringBuilder(s.Length + 2);
            int seen = 0;
            bool cut = false;
            for (int i = 0; i < s.Length; i++)
            {
                int end = TagEnd(s, i);
                if (end > i)
                {
                    o.Append(s, i, end - i + 1);
                    i = end;
                    continue;
                }
                if (cut) continue;
                if (seen == n)
                {
                    while (o.Length > 0 && (o[o.Length - 1] == ' ' || o[o.Length - 1] == ',' || o[o.Length - 1] == ':')) o.Length--;
                    o.Append('…');
                    cut = true;
                }
                else { o.Append(s[i]); seen++; }
            }
            // Reached only when n is at least the visible length; Fit never asks for that, because
            // its search stays below the visible length.
            if (!cut) o.Append('…');
            return o.ToString();
        }

        /// <summary>
        /// Falls back to the scene name "Demo" when there is no GameManager; PortalHome uses the
        /// same fallback.
        /// </summary>
        private static bool InHomeZone
        {
            get
            {
                var gm = GameManager.Instance;
                string home = gm != null ? gm.homeScene : "Demo";
                return SceneManager.GetActiveScene().name == home;
            }
        }

        /// <summary>
        /// Matches the exact definition object an NPC currently offers and returns the first such
        /// NPC in the scene.
        /// </summary>
        private static NpcInteractable FindGiver(QuestDefinition q)
        {
            foreach (var n in NpcInteractable.All)
                if (n != null && n.CurrentQuest == q) return n;
            return null;
        }

        /// <summary>
        /// Order: the NPC offering this quest, the quest's own giverName, any NPC here that has a
        /// quest, and finally a fixed default name.
        /// </summary>
        private static string GiverName(QuestDefinition q)
        {
            var n = FindGiver(q);
            if (n != null) return UIText.Sanitize(n.npcName);
            if (q != null && !string.IsNullOrEmpty(q.giverName)) return UIText.Sanitize(q.giverName);
            foreach (var other in NpcInteractable.All)
            {
                if (other != null && other.quest != null) { n = other; break; }
            }
            if (n == null) return "Yaşlı Bilge Aldric";
            return UIText.Sanitize(n.npcName);
        }

        /// <summary>
        /// Returns the first NPC whose current quest is not yet finished.
        /// </summary>
        private static NpcInteractable OfferingNpc(QuestManager qm)
        {
            foreach (var n in NpcInteractable.All)
                if (n != null && n.CurrentQuest != null && !qm.IsFinished(n.CurrentQuest)) return n;
            return null;
        }

        /// <summary>
        /// With no database loaded it reports that quests remain, so the go-home prompt is shown
        /// rather than the all-done message.
        /// </summary>
        private static bool AnyQuestLeft(QuestManager qm)
        {
            var db = GameDatabase.Instance;
            if (db == null) return true;
            foreach (var q in db.quests)
                if (q != null && !qm.IsFinished(q)) return true;
            return false;
        }

        private static string CurrentScene => SceneManager.GetActiveScene().name;

        /// <summary>
        /// An explicit zone scene decides alone; Talk quests count as here only in the home scene;
        /// otherwise the decision comes from the target enemy.
        /// </summary>
        private static bool TargetInThisZone(QuestDefinition q)
        {
            if (q == null) return true;
            if (!string.IsNullOrEmpty(q.zoneScene)) return q.zoneScene == CurrentScene;
            if (q.objective == QuestObjective.Talk) return InHomeZone;
            return TargetInThisZone(q.targetEnemyId);
        }

        /// <summary>Hedef yaratık bu sahnede karşımıza çıkıyor mu?</summary>
        private static bool TargetInThisZone(string enemyId)
        {
            if (string.IsNullOrEmpty(enemyId)) return true;
            var direct = EnemyController.All;
            for (int i = 0; i < direct.Count; i++)
                if (direct[i] != null && direct[i].def != null && direct[i].def.id == enemyId) return true;
            // Any target of the QuestCamp kind in the current scene's quest targets also counts,
            // whatever enemyId is.
            var targets = QuestTargets.Current();
            for (int i = 0; i < targets.Count; i++)
                if (targets[i].kind == QuestTargets.Kind.QuestCamp) return true;
            return false;
        }

        /// <summary>Aktif görevin önerilen geçidi; görev bu sahnede bitiyorsa null.</summary>
        public static ZonePortal SuggestedPortal()
        {
            var qm = QuestManager.Instance;
            if (qm == null || qm.active == null) return null;

            // For a finished quest, no portal is needed when it completes itself, the player is
            // home, or the giver is in this scene.
            if (qm.CanTurnIn)
            {
                if (qm.active.autoComplete || InHomeZone || FindGiver(qm.active) != null) return null;
                return PortalHome();
            }

            var q = qm.active;
            if (TargetInThisZone(q)) return null;

            // A portal straight to the quest's scene wins at once; otherwise the last portal to
            // the next hop found by ZoneDirectory is used.
            if (!string.IsNullOrEmpty(q.zoneScene))
            {
                string hop = ZoneDirectory.NextHop(CurrentScene, q.zoneScene);
                ZonePortal fallback = null;
                foreach (var p in ZonePortal.All)
                {
                    if (p == null) continue;
                    if (p.targetScene == q.zoneScene) return p;
                    if (hop != null && p.targetScene == hop) fallback = p;
                }
                if (fallback != null) return fallback;
            }

            if (q.objective == QuestObjective.Talk) return PortalHome();

            var db = GameDatabase.Instance;
            var def = db != null ? db.GetEnemy(qm.active.targetEnemyId) : null;
            // Without the enemy definition the target level defaults to 1.
            int tl = def != null ? def.level : 1;

            ZonePortal best = null;
            int bestLevel = -1;
            foreach (var p in ZonePortal.All)
            {
                if (p == null) continue;
                // Picks the highest-recommended portal at most one level above the target. For
                // example, with target level 5 and portals at 1, 4 and 7, the 7 is skipped and the
                // 4 is chosen; among equal levels the first one is kept.
                int rec = Mathf.Max(1, p.recommendedLevel);
                if (rec > tl + 1) continue;
                if (rec > bestLevel) { best = p; bestLevel = rec; }
            }
            // When every portal is too high, the lowest-recommended one is used instead.
            if (best == null)
            {
                foreach (var p in ZonePortal.All)
                {
                    if (p == null) continue;
                    if (best == null || p.recommendedLevel < best.recommendedLevel) best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Prefers a portal into the home scene, then the lowest-recommended portal, and returns
        /// null only when the scene has no portals.
        /// </summary>
        private static ZonePortal PortalHome()
        {
            var gm = GameManager.Instance;
            string home = gm != null ? gm.homeScene : "Demo";
            foreach (var p in ZonePortal.All)
                if (p != null && p.targetScene == home) return p;

            ZonePortal best = null;
            foreach (var p in ZonePortal.All)
                if (p != null && (best == null || p.recommendedLevel < best.recommendedLevel)) best = p;
            return best;
        }

        /// <summary>
        /// One displayed line: pre and post hold markup that is always kept, body is the only part
        /// Fit shortens, and maxLines is its wrapped-row budget.
        /// </summary>
        private struct Line
        {
            public string pre;
            public string body;
            public string post;
            public int maxLines;
        }
    }
}
