/*
 * Runs a first-time tutorial layer over the HUD. Each frame, Update hides everything while hints
 * are off or the player is busy. Otherwise it either advances the active lesson or, every 0.4 s,
 * walks Priority and starts the first lesson that is not stored as done and whose live condition
 * holds. Begin sets the tip text, sizes the plate and records the target control. Layout then
 * pulses a ring or frame over that control and places the tip beside it with an arrow pointing at
 * it. A lesson ends through Completed, a time-out or a matching Signal, and Finish stores it in
 * PlayerPrefs so it is never shown again.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MMO
{
    /// <summary>
    /// This is not a MonoBehaviour, so its owner has to call Update every frame and forward the
    /// OnBasicCast, OnHurt and Signal events.
    /// </summary>
    public class HudOnboarding
    {
        public enum Step { Move, Talk, Attack, Evade, Potion, Bag, Skill, Portal }

        /// <summary>
        /// Candidate lessons are checked in this order, and the first one that is not done and is
        /// eligible wins. Every Step value appears exactly once, so every lesson can be reached.
        /// </summary>
        private static readonly Step[] Priority =
        {
            Step.Potion, Step.Attack, Step.Evade, Step.Move, Step.Talk, Step.Bag, Step.Skill, Step.Portal
        };

        private readonly HUD hud;
        private readonly RectTransform safe;
        private readonly RectTransform host;
        private readonly RectTransform hint;
        private readonly RectTransform pointer;
        private readonly CanvasGroup hintCg;
        private readonly TextMeshProUGUI hintText;
        private readonly Image ring;
        private readonly Image frame;

        /// <summary>
        /// hasStep is what marks current as meaningful, since current defaults to Move even when no
        /// lesson is active.
        /// </summary>
        private bool hasStep;
        private Step current;
        /// <summary>
        /// Seconds the current lesson has been shown, summed from the dt passed to Update and
        /// compared against the time-out.
        /// </summary>
        private float shownT;
        /// <summary>
        /// The control the tip points at, taken from the HUD in Begin. It may be null, and then
        /// Layout centers the tip instead.
        /// </summary>
        private RectTransform target;

        /// <summary>
        /// Captured when a lesson begins: the player's starting position and the joystick hold time
        /// that Completed measures for Move.
        /// </summary>
        private Vector3 moveStart;
        private float stickTime;

        /// <summary>
        /// A shared counter bumped by MarkAllDone. Each instance compares it with seenAllDoneGen,
        /// so a bulk completion made anywhere clears a tip that is already on screen.
        /// </summary>
        private static int allDoneGen;
        private int seenAllDoneGen;
        /// <summary>
        /// Basic casts since the current lesson began. Begin resets it, so Attack needs four casts
        /// made while its tip is shown.
        /// </summary>
        private int basicCasts;
        /// <summary>
        /// Starts far in the past so that the two-second hurt window for Evade stays closed until
        /// OnHurt is first called.
        /// </summary>
        private float lastHurt = -100f;

        /// <summary>
        /// Earliest unscaled time for the next lesson search. It limits the Eligible scan to once
        /// per 0.4 s while no lesson is active.
        /// </summary>
        private float nextCheck;

        /// <summary>
        /// EdgePad keeps the plate off the edge it is anchored to. TipGap is the space between the
        /// target's edge and the plate.
        /// </summary>
        private const float EdgePad = 16f;
        private const float TipGap = 26f;

        /// <summary>
        /// Builds the whole overlay under its own stretched child of the safe area, which has a
        /// nested canvas. The ring, frame and tip stay hidden until a lesson begins.
        /// </summary>
        public HudOnboarding(HUD hud, RectTransform safeRoot)
        {
            this.hud = hud;
            safe = safeRoot;
            host = UIFactory.Rect(safeRoot, "Onboarding");
            UIFactory.Stretch(host, 0f, 0f, 0f, 0f);
            UIFactory.NestedCanvas(host.gameObject, false);

            ring = UIFactory.Image(host, "PulseRing", ProceduralTextures.RingSprite(0.8f, 0.97f), new Color(1f, 0.85f, 0.35f, 0.9f));
            // The ring, frame and tip all ignore raycasts, so the highlighted control beneath them
            // still receives the tap.
            ring.raycastTarget = false;
            ring.gameObject.SetActive(false);

            frame = UIFactory.Image(host, "PulseFrame", UITheme.ThinFrame(), new Color(1f, 0.85f, 0.35f, 1f));
            frame.type = Image.Type.Sliced; frame.fillCenter = false;
            frame.raycastTarget = false;
            frame.gameObject.SetActive(false);

            hint = UIFactory.Plate(host, "Hint", new Color(0.05f, 0.035f, 0.02f, 0.92f)).rectTransform;
            // This is only the initial size; Begin resizes the plate to fit each message.
            UIFactory.Place(hint, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(520f, 70f));
            hintCg = hint.gameObject.AddComponent<CanvasGroup>();
            hintCg.blocksRaycasts = false;
            hintCg.interactable = false;
            var innerFrame = UIFactory.Image(hint, "Edge", UITheme.ThinFrame(), new Color(1f, 0.85f, 0.45f, 0.95f));
            innerFrame.type = Image.Type.Sliced; innerFrame.fillCenter = false;
            UIFactory.Stretch(innerFrame.rectTransform, 0f, 0f, 0f, 0f);
            UIFactory.Place(UIFactory.Image(hint, "Icon", UIIcons.Get("exclaim"), UITheme.Gold).rectTransform,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(30f, 30f));
            hintText = UIFactory.Text(hint, "Text", "", 25f, UITheme.GoldBright,
                TextAlignmentOptions.Left, false, true);
            hintText.textWrappingMode = TextWrappingModes.Normal;
            // Reserves 52 units on the left for the icon and 18 on the right. Together these match
            // the 70 units that Begin subtracts when it measures text height.
            UIFactory.Stretch(hintText.rectTransform, 52f, 8f, 18f, 8f);

            pointer = UIFactory.Image(hint, "Pointer", UIIcons.Get("chevdown"), new Color(1f, 0.85f, 0.45f)).rectTransform;
            // The arrow hangs below the plate by default. Layout moves it to the top and flips it
            // when the tip sits under its target.
            UIFactory.Place(pointer, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, 4f), new Vector2(34f, 34f));

            hint.gameObject.SetActive(false);
        }

        /// <summary>
        /// There is one PlayerPrefs key per lesson, built from the enum name. Renaming a Step value
        /// therefore makes that lesson look unfinished for existing saves.
        /// </summary>
        private static string Key(Step s) { return "ftue_" + s.ToString().ToLowerInvariant(); }
        public static bool IsDone(Step s) { return PlayerPrefs.GetInt(Key(s), 0) == 1; }

        private static void MarkDone(Step s) { PlayerPrefs.SetInt(Key(s), 1); }

        /// <summary>
        /// Stores every lesson as done and bumps the generation, so live instances clear any shown
        /// tip on their next Update.
        /// </summary>
        public static void MarkAllDone()
        {
            foreach (Step s in Enum.GetValues(typeof(Step))) MarkDone(s);
            allDoneGen++;
        }

        /// <summary>
        /// Deletes only the stored flags. It does not bump the generation, so a lesson already on
        /// screen keeps running.
        /// </summary>
        public static void ResetAll()
        {
            foreach (Step s in Enum.GetValues(typeof(Step))) PlayerPrefs.DeleteKey(Key(s));
        }

        public void OnBasicCast() { basicCasts++; }
        public void OnHurt() { lastHurt = Time.unscaledTime; }

        /// <summary>
        /// If s is the lesson on screen, it finishes normally. Otherwise the action is recorded so
        /// that lesson never starts, except for Move and Talk, which are never marked done this
        /// way.
        /// </summary>
        public void Signal(Step s)
        {
            if (hasStep && current == s) { Finish(); return; }
            if (!IsDone(s) && s != Step.Move && s != Step.Talk) MarkDone(s);
        }

        /// <summary>
        /// The lesson is stored as done before hasStep is cleared, so a lesson that timed out is
        /// also never shown again.
        /// </summary>
        private void Finish()
        {
            MarkDone(current);
            hasStep = false;
            Hide();
        }

        private void Hide()
        {
            // Each object's activeSelf is checked first, so the per-frame calls skip redundant
            // SetActive calls.
            if (hint.gameObject.activeSelf) hint.gameObject.SetActive(false);
            if (ring.gameObject.activeSelf) ring.gameObject.SetActive(false);
            if (frame.gameObject.activeSelf) frame.gameObject.SetActive(false);
        }

        public void Update(float dt)
        {
            // The new generation is recorded first, so this drop runs once per bump.
            if (seenAllDoneGen != allDoneGen) { seenAllDoneGen = allDoneGen; if (hasStep) { hasStep = false; Hide(); } }
            var p = hud.Player;
            // Hiding here keeps hasStep and shownT intact. An interrupted lesson therefore resumes
            // when the panel or dialogue closes, and its timer is frozen in the meantime.
            if (!UISettings.Hints || p == null || p.IsDead || hud.AnyPanelOpen
                || hud.DialogueOpen || !hud.ControlsVisible)
            {
                Hide();
                return;
            }

            if (hasStep)
            {
                shownT += dt;
                if (Completed(p))
                {
                    Finish();
                    return;
                }

                // Move gets 30 seconds and every other lesson gets 14. A lesson that times out is
                // still stored as done.
                if (shownT > (current == Step.Move ? 30f : 14f))
                {
                    Finish();
                    return;
                }

                // Re-shows the tip after an interruption hid it; Layout restores the highlight
                // itself.
                if (!hint.gameObject.activeSelf) hint.gameObject.SetActive(true);
                Layout(dt);
                return;
            }

            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.4f;

            // At most one lesson begins per scan. Begin runs Layout straight away, so the tip
            // appears on the same frame.
            foreach (Step s in Priority)
            {
                if (IsDone(s) || !Eligible(s, p)) continue;
                Begin(s, p);
                return;
            }
        }

        /// <summary>
        /// Holds the live start conditions for each lesson. The caller checks IsDone, and some
        /// cases also require an earlier lesson to be done.
        /// </summary>
        private bool Eligible(Step s, PlayerController p)
        {
            var qm = QuestManager.Instance;
            switch (s)
            {
                case Step.Move:
                    return p.Stats.level <= 3;

                case Step.Talk:
                    // Talk needs Move done and a quest manager with no active and no finished
                    // quest. It then needs any registered NPC that shows the "!" glyph.
                    if (!IsDone(Step.Move) || qm == null || qm.active != null || qm.finished.Count > 0) return false;
                    foreach (NpcInteractable npc in NpcInteractable.All)
                        if (npc != null && npc.MarkerGlyph == "!") return true;
                    return false;

                case Step.Attack:
                    return hud.MainButtonRect != null && NearestEnemyWithin(p, 12f);

                case Step.Evade:
                    // Evade is offered only after Attack is done, while the evade button is active
                    // in the hierarchy, and within two seconds of the last OnHurt.
                    return IsDone(Step.Attack) &&
                        hud.EvadeButtonRect != null && hud.EvadeButtonRect.gameObject.activeInHierarchy &&
                        Time.unscaledTime - lastHurt < 2f;

                case Step.Potion:
                    // Starts below 45% health, while Completed waits for more than 70%. A heal
                    // from 44% to 50% therefore keeps the tip up.
                    return hud.PotionCount > 0 && p.Health.Normalized < 0.45f;

                case Step.Bag:
                    return hud.NewItemCount > 0;

                case Step.Skill:
                    {
                        var tree = p.GetComponent<SkillTree>();
                        return tree != null && p.Stats.level >= 2 && tree.points > 0 && tree.HasUpgradeAvailable();
                    }

                case Step.Portal:
                    return hud.CurrentInteract is ZonePortal;

                default: return false;
            }
        }

        /// <summary>
        /// Evade has no case here and falls through to false, so it ends only through Signal or the
        /// time-out.
        /// </summary>
        private bool Completed(PlayerController p)
        {
            var qm = QuestManager.Instance;
            switch (current)
            {
                case Step.Move:
                    // Joystick time accumulates only while this runs, meaning while the tip is
                    // allowed, and only for deflections above 0.2 (0.04 squared).
                    if (VirtualJoystick.Instance != null && VirtualJoystick.Instance.Active &&
                        VirtualJoystick.Instance.Value.sqrMagnitude > 0.04f)
                        stickTime += Time.unscaledDeltaTime;
                    // Completion needs more than 3 units of travel (9 squared) or more than 0.8 s
                    // on the stick. Moving from the origin to (2,0,2) gives 8, which is not
                    // enough; moving to (3,0,1) gives 10, which completes it.
                    return (p.transform.position - moveStart).sqrMagnitude > 9f || stickTime > 0.8f;

                case Step.Talk:
                    return qm != null && (qm.active != null || qm.finished.Count > 0);

                case Step.Attack:
                    return basicCasts >= 4;
                case Step.Potion:
                    return p.Health.Normalized > 0.7f;
                case Step.Bag:
                    return hud.NewItemCount == 0;

                case Step.Skill:
                    {
                        var tree = p.GetComponent<SkillTree>();
                        // Completes once no points remain, or when the tree component is missing.
                        return tree == null || tree.points == 0;
                    }

                case Step.Portal:
                    // Completes as soon as the portal stops being the current interactable,
                    // whether the player used it or walked away.
                    return !(hud.CurrentInteract is ZonePortal);
            }

            return false;
        }

        /// <summary>
        /// Resets all per-lesson progress and picks the text and HUD control for the lesson. It
        /// then sizes the plate and shows it fully transparent so that Layout can fade it in.
        /// </summary>
        private void Begin(Step s, PlayerController p)
        {
            hasStep = true;
            current = s;
            shownT = 0f;
            stickTime = 0f;
            basicCasts = 0;
            moveStart = p.transform.position;

            string message;
            RectTransform anchor;
            switch (s)
            {
                case Step.Move:
                    message = "Hareket etmek için sol alttaki çubuğu sürükle";
                    anchor = hud.JoystickRect;
                    break;
                case Step.Talk:
                    // This fallback name is replaced by the first registered NPC that shows "!",
                    // which is the same test Eligible used.
                    string npc = "Yaşlı Bilge Aldric";
                    foreach (NpcInteractable n in NpcInteractable.All)
                        if (n != null && n.MarkerGlyph == "!") { npc = n.npcName; break; }
                    message = UIText.Sanitize(npc) + " ile konuş: sarı ! işaretini takip et";
                    anchor = hud.TrackerRect;
                    break;
                case Step.Attack:
                    message = "Saldırmak için basılı tut: kombo kendiliğinden akar";
                    anchor = hud.MainButtonRect;
                    break;
                case Step.Evade:
                    message = "Kaçınma tuşu: darbelerin içinden sıyrıl";
                    anchor = hud.EvadeButtonRect;
                    break;
                case Step.Potion:
                    message = "Canın azaldı! İksir iç";
                    anchor = hud.PotionButtonRect;
                    break;
                case Step.Bag:
                    message = "Yeni eşya! Çantayı aç, yeşil ok daha iyi demek";
                    anchor = hud.BagButtonRect;
                    break;
                case Step.Skill:
                    message = "Yetenek puanın var: Yetenekler'e dokun";
                    anchor = hud.SkillsButtonRect;
                    break;
                // default covers Portal.
                default:
                    message = "Geçide dokun: yeni bölgeye geç";
                    anchor = hud.InteractRect;
                    break;
            }

            target = anchor;
            hintText.text = message;

            // Width is the preferred text width, measured with a 480 limit, plus 76, and is capped
            // at 560. Height is the text height wrapped at width minus 70, plus 20, with a minimum
            // of 64. A message measuring 300 wide gives a width of 376 and a wrap width of 306.
            float width = Mathf.Min(560f, hintText.GetPreferredValues(message, 480f, 0f).x + 76f);
            hint.sizeDelta = new Vector2(width,
                                         Mathf.Max(64f, hintText.GetPreferredValues(message, width - 70f, 0f).y + 20f));

            hint.gameObject.SetActive(true);
            hintCg.alpha = 0f;
            SoundManager.Play("ui_open", 0.35f, 0.08f);
            Layout(0f);
        }

        /// <summary>
        /// Expresses a fixed-anchor control in root's terms: anchor is a normalized point of root,
        /// and center is the control's center offset from that point. It walks up at most 16
        /// parents and composes each parent's anchors and offsets. It fails if t itself stretches,
        /// if a parent is scaled or rotated, or if root is not reached.
        /// </summary>
        private static bool AnchorIn(RectTransform t, RectTransform root, out Vector2 anchor, out Vector2 center,
            out Vector2 size)
        {
            anchor = center = size = Vector2.zero;
            if (t == null || root == null || t.anchorMin != t.anchorMax) return false;
            size = t.sizeDelta;
            anchor = t.anchorMin;
            // Moves anchoredPosition from the pivot to the rect's center. A 100x40 control with
            // pivot (0,0) at (10,10) gets a center of (60,30).
            center = t.anchoredPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - t.pivot, size);
            var parent = t.parent as RectTransform;
            for (int d = 0; parent != null && parent != root && d++ < 16; parent = parent.parent as RectTransform)
            {
                if ((parent.localScale - Vector3.one).sqrMagnitude > 1e-4f || parent.localRotation != Quaternion.identity)
                    return false;
                Vector2 pMin = parent.anchorMin, pMax = parent.anchorMax;
                // A point at fractional anchor a inside the parent lies offsetMin + a*(offsetMax -
                // offsetMin) from the parent's own anchor, so center has to be lifted before
                // anchor is remapped into the grandparent's range.
                center += parent.offsetMin + Vector2.Scale(anchor, parent.offsetMax - parent.offsetMin);
                anchor = pMin + Vector2.Scale(anchor, pMax - pMin);
            }
            // True only when the loop stopped at root, not at a null parent or at the depth cap.
            return parent == root;
        }

        /// <summary>
        /// Runs on every shown frame, and once from Begin with dt 0. It fades the tip in,
        /// highlights the target, and places the tip and its arrow.
        /// </summary>
        private void Layout(float dt)
        {
            // Four alpha units per second makes the fade-in last a quarter second.
            hintCg.alpha = Mathf.MoveTowards(hintCg.alpha, 1f, dt * 4f);

            Vector2 anchor, center, size;
            bool hasTarget = AnchorIn(target, safe, out anchor, out center, out size) && target.gameObject.activeInHierarchy;
            float pulse = Mathf.Sin(Time.unscaledTime * 5f);

            // A target more than 1.3 times longer in one direction gets the sliced frame, and a
            // near-square one gets the ring. When AnchorIn fails, size is zero, so the ring is
            // chosen and then hidden.
            bool wide = size.x > size.y * 1.3f || size.y > size.x * 1.3f;
            var on = wide ? frame : ring;
            var off = on == ring ? frame : ring;
            if (off.gameObject.activeSelf) off.gameObject.SetActive(false);

            if (hasTarget)
            {
                if (!on.gameObject.activeSelf) on.gameObject.SetActive(true);
                RectTransform box = on.rectTransform;
                box.anchorMin = box.anchorMax = anchor;
                box.pivot = new Vector2(0.5f, 0.5f);
                box.anchoredPosition = center;
                // The frame pads by 9 to 19 units, while the ring grows with the larger side. A
                // 100x100 button at pulse 0 gets 100*0.16+10=26, which makes it 126x126.
                float pulseWidth = wide ? (14f + 5f * pulse) : (Mathf.Max(size.x, size.y) * (0.16f + 0.06f * pulse) + 10f);
                box.sizeDelta = size + new Vector2(pulseWidth, pulseWidth);

                // Alpha blinks between 0.55 and 1 at a different rate from the size pulse.
                on.canvasRenderer.SetAlpha(0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f)));
            }
            else if (on.gameObject.activeSelf) on.gameObject.SetActive(false);

            Vector2 box2 = hint.sizeDelta;
            Vector2 anc;
            Vector2 pos;
            bool below;
            if (!hasTarget)
            {
                anc = new Vector2(0.5f, 0.5f);
                pos = new Vector2(0f, -120f);
                below = true;
            }
            else if (hud.IsClusterControl(target))
            {
                // For cluster controls the tip goes to the bottom-right corner, inset by half its
                // width plus 24. It sits above whichever is higher, the cluster top or the
                // target's top.
                anc = new Vector2(1f, 0f);
                below = true;
                float panelTop = Mathf.Max(hud.SkillClusterTop, center.y + size.y * 0.5f);
                pos = new Vector2(-box2.x * 0.5f - 24f, panelTop + TipGap + box2.y * 0.5f);
            }
            else
            {
                anc = anchor;
                // Targets anchored in the lower half get the tip above them with the arrow at the
                // plate's bottom. Upper-half targets get the tip below with the arrow flipped.
                below = anchor.y < 0.5f;
                float vOff = size.y * 0.5f + TipGap + box2.y * 0.5f;
                pos = center + new Vector2(0f, below ? vOff : -vOff);
                // These clamps keep the plate inside the edges the target is anchored to. Targets
                // on the top-right corner keep 260 units clear on the right instead of EdgePad.
                if (anchor.x <= 0.001f) pos.x = Mathf.Max(pos.x, box2.x * 0.5f + EdgePad);
                else if (anchor.x >= 0.999f)
                {
                    float rightPad = anchor.y >= 0.999f ? box2.x * 0.5f + 260f : box2.x * 0.5f + EdgePad;
                    pos.x = Mathf.Min(pos.x, -rightPad);
                }
                if (anchor.y <= 0.001f) pos.y = Mathf.Max(pos.y, box2.y * 0.5f + EdgePad);
                else if (anchor.y >= 0.999f) pos.y = Mathf.Min(pos.y, -(box2.y * 0.5f + EdgePad));
            }

            hint.anchorMin = hint.anchorMax = anc;
            hint.pivot = new Vector2(0.5f, 0.5f);
            // The 4-unit bob is added after clamping, so the clamps do not account for it.
            hint.anchoredPosition = pos + new Vector2(0f, Mathf.Sin(Time.unscaledTime * 3f) * 4f);

            float arrowX;
            // The arrow leans toward the target only when the tip shares the target's anchor.
            // Cluster and fallback placements keep it centered.
            if (hasTarget && anc == anchor) arrowX = center.x - pos.x; else arrowX = 0f;
            // The lean becomes a fraction of the plate width, held between 0.12 and 0.88. A target
            // 100 units right of a 400-wide tip gives 0.75.
            pointer.anchorMin = pointer.anchorMax = new Vector2(Mathf.Clamp(0.5f + arrowX / Mathf.Max(1f, box2.x), 0.12f, 0.88f), below ? 0f : 1f);
            pointer.pivot = new Vector2(0.5f, below ? 1f : 0f);
            pointer.anchoredPosition = new Vector2(0f, below ? 4f : -4f);
            pointer.localRotation = Quaternion.Euler(0f, 0f, below ? 0f : 180f);
        }

        /// <summary>
        /// Scans every registered enemy and skips null and dead ones. It returns true on the first
        /// enemy strictly inside range, comparing squared distances.
        /// </summary>
        private static bool NearestEnemyWithin(PlayerController p, float range)
        {
            List<EnemyController> enemies = EnemyController.All;
            Vector3 origin = p.transform.position;
            float rangeSq = range * range;
            for (int i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                if (enemy == null || enemy.IsDead) continue;
                if ((enemy.transform.position - origin).sqrMagnitude < rangeSq) return true;
            }
            return false;
        }
    }
}
