/*
 * The screen a dead player sees: what killed them, the gold the death costs, and the three ways
 * back (checkpoint, village, zone entry) through GameManager. NoteHit remembers the last thing
 * that hurt the player; Update hides the screen once the player lives again.
 */
using UnityEngine;
using TMPro;

namespace MMO
{
    /// <summary>Death overlay with the respawn choices.</summary>
    public class DeathScreen
    {
        readonly HUD hud;
        readonly GameObject root;
        readonly TextMeshProUGUI killer, penalty, checkpointLabel;
        string lastKiller;

        public bool IsOpen => root.activeSelf;

        public DeathScreen(HUD hud, RectTransform panelRoot)
        {
            this.hud = hud;
            var shade = UIFactory.Image(panelRoot, "DeathScreen", null, new Color(0.12f, 0f, 0f, 0.75f));
            UIFactory.Stretch(shade.rectTransform);
            shade.raycastTarget = true;
            root = shade.gameObject;
            var t = UIFactory.Text(root.transform, "Title", "ÖLDÜN", 72f, new Color(0.9f, 0.2f, 0.15f), TextAlignmentOptions.Center, true, true);
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 220f), new Vector2(900f, 100f));
            killer = UIFactory.Text(root.transform, "Killer", "", 28f, UITheme.Ink);
            UIFactory.Place(killer.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 140f), new Vector2(900f, 44f));
            penalty = UIFactory.Text(root.transform, "Penalty", "", 24f, UITheme.Gold);
            UIFactory.Place(penalty.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 90f), new Vector2(900f, 40f));
            var cp = UIFactory.StyledButton(root.transform, "RespawnCheckpoint", "", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), new Vector2(420f, 70f),
                () => { if (GameManager.Instance != null) GameManager.Instance.RespawnPlayer(); }, UIFactory.ButtonStyle.Primary);
            checkpointLabel = cp.GetComponentInChildren<TextMeshProUGUI>();
            UIFactory.StyledButton(root.transform, "RespawnVillage", "Köyde Doğ", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -90f), new Vector2(420f, 70f),
                () => { if (GameManager.Instance != null) GameManager.Instance.RespawnInVillage(); }, UIFactory.ButtonStyle.Normal);
            UIFactory.StyledButton(root.transform, "RespawnZoneEntry", "Bölge Girişinde Doğ", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -180f), new Vector2(420f, 70f),
                () => { if (GameManager.Instance != null) GameManager.Instance.RespawnAtZoneEntry(); }, UIFactory.ButtonStyle.Normal);
            root.SetActive(false);
        }

        /// <summary>Records who hurt the player last, for the "killed by" line.</summary>
        public void NoteHit(GameObject source, float amount)
        {
            if (amount <= 0f) return;
            // Hazards hit with no source, so an older attacker is not named for them.
            var ec = source != null ? source.GetComponentInParent<EnemyController>() : null;
            lastKiller = ec != null ? ec.DisplayName : source != null ? source.name : null;
        }

        public void Show()
        {
            var gm = GameManager.Instance;
            killer.text = string.IsNullOrEmpty(lastKiller) ? "" : "Seni öldüren: " + lastKiller;
            int cost = gm != null ? gm.DeathPenalty : 0;
            penalty.text = cost > 0 ? string.Format("Bedel: {0} altın", cost) : "";
            checkpointLabel.text = gm != null ? gm.RespawnLabel : "Doğ";
            root.transform.SetAsLastSibling();
            root.SetActive(true);
        }

        /// <summary>Hides the screen once the player is alive again.</summary>
        public void Update(PlayerController p)
        {
            if (!IsOpen || p == null || p.IsDead) return;
            root.SetActive(false);
            lastKiller = null;
            hud.OnPanelStateChanged();
        }
    }
}
