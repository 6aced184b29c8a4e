/*
 * The pause menu (Esc and the menu button). It is where the options kept elsewhere are reached,
 * each a button that flips or steps what already exists: the UISettings switches and music volume,
 * SoundManager's effect and ambience volumes, GraphicsOptions' quality and frame rate, the
 * language, the hints (HudOnboarding.ResetAll), character select, the bestiary, the online status
 * with account deletion (asked first) and quit. Every button rewrites all labels after it acts.
 * Resume goes through hud.TogglePause so timeScale comes back; HUD itself calls
 * OnPanelStateChanged around Open and Close.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace MMO
{
    /// <summary>The pause menu with the game's options.</summary>
    public class PauseMenu
    {
        readonly HUD hud;
        readonly GameObject root;
        readonly TextMeshProUGUI status;
        /// <summary>Each option's label with the text it shows for the current values.</summary>
        readonly List<KeyValuePair<TextMeshProUGUI, Func<string>>> labels = new List<KeyValuePair<TextMeshProUGUI, Func<string>>>();

        public bool IsOpen => root.activeSelf;

        public PauseMenu(HUD hud, RectTransform panelRoot)
        {
            this.hud = hud;
            var mid = new Vector2(0.5f, 0.5f);
            root = UIFactory.Panel(panelRoot, "PauseMenu", mid, mid, Vector2.zero, new Vector2(1100f, 760f)).gameObject;
            UIFactory.Header(root.transform, "DURAKLATILDI", hud.TogglePause);

            Column(0, "OYNANIŞ");
            Switch(0, 0, "CameraShake", "Kamera Sarsıntısı", () => UISettings.CameraShake, v => UISettings.CameraShake = v);
            Switch(0, 1, "DamageNumbers", "Hasar Sayıları", () => UISettings.DamageNumbers, v => UISettings.DamageNumbers = v);
            Switch(0, 2, "ShowFps", "FPS Göstergesi", () => UISettings.ShowFps, v => UISettings.ShowFps = v);
            Switch(0, 3, "Hints", "İpuçları", () => UISettings.Hints, v => UISettings.Hints = v);
            Switch(0, 4, "FixedJoystick", "Sabit Joystick", () => UISettings.FixedJoystick, v => UISettings.FixedJoystick = v);
            Switch(0, 5, "PauseInMenus", "Menüde Duraklat", () => UISettings.PauseInMenus, v => UISettings.PauseInMenus = v);
            Switch(0, 6, "Vibration", "Titreşim", () => UISettings.Vibration, v => UISettings.Vibration = v);
            Switch(0, 7, "AutoTarget", "Otomatik Hedef", () => UISettings.AutoTarget, v => UISettings.AutoTarget = v);

            Column(1, "SES VE GÖRÜNTÜ");
            Switch(1, 0, "MuteAll", "Sessiz", () => UISettings.MuteAll, v => UISettings.MuteAll = v);
            Volume(1, 1, "Music", "Müzik", () => UISettings.MusicVolume, v => UISettings.MusicVolume = v);
            Volume(1, 2, "Sfx", "Efektler", () => SoundManager.SfxVolume, v => SoundManager.SfxVolume = v);
            Volume(1, 3, "Ambient", "Ortam Sesi", () => SoundManager.AmbientVolume, v => SoundManager.AmbientVolume = v);
            Option(1, 4, "Quality", () => "Grafik: " + GraphicsOptions.CurrentName, GraphicsOptions.CycleQuality);
            Option(1, 5, "Fps60", () => "Kare Hızı: " + GraphicsOptions.FpsName, GraphicsOptions.ToggleFps);
            Option(1, 6, "Language", () => "Dil: " + (Localization.IsTurkish ? "Türkçe" : "English"),
                () => Localization.SetLanguage(Localization.IsTurkish ? Language.English : Language.Turkish));

            Column(2, "OYUN");
            Option(2, 0, "HintsAgain", () => "İpuçlarını Baştan Göster", () => { HudOnboarding.ResetAll(); UISettings.Hints = true; });
            // Both leave the menu first: the bestiary opens only over nothing else, and the world
            // should not stay frozen behind the select screen.
            Option(2, 1, "CharacterSelect", () => "Karakter Seçimi", () => { hud.TogglePause(); hud.OpenCharacterSelect(); });
            Option(2, 2, "Bestiary", () => "Canavar Kitabı", () => { hud.TogglePause(); hud.ToggleBestiary(); });
            status = UIFactory.Text(root.transform, "OnlineStatus", "", 22f, UITheme.InkDim);
            UIFactory.Place(status.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(360f, -150f - 3 * 64f), new Vector2(340f, 54f));
            Option(2, 4, "DeleteAccount", () => "Hesabı Sil", AskDeleteAccount, UIFactory.ButtonStyle.Danger);
            Option(2, 5, "Quit", () => "Oyundan Çık", Application.Quit);

            UIFactory.StyledButton(root.transform, "Resume", "Devam Et", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 34f),
                new Vector2(360f, 68f), hud.TogglePause, UIFactory.ButtonStyle.Primary);
            root.SetActive(false);
        }

        public void Open()
        {
            Refresh();
            root.SetActive(true);
            root.transform.SetAsLastSibling();
        }

        public void Close() { root.SetActive(false); }

        void Refresh()
        {
            foreach (var l in labels) l.Key.text = l.Value();
            status.text = "Bağlantı: " + OnlineService.StatusText;
        }

        void Column(int col, string title)
        {
            UIFactory.SectionTitle(root.transform, "Col" + col, title, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2((col - 1) * 360f, -92f), new Vector2(340f, 40f));
        }

        /// <summary>A button in column col, row row; its label is text() and a click runs act, then Refresh.</summary>
        void Option(int col, int row, string name, Func<string> text, Action act, UIFactory.ButtonStyle style = UIFactory.ButtonStyle.Normal)
        {
            var b = UIFactory.StyledButton(root.transform, "Opt_" + name, text(), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2((col - 1) * 360f, -150f - row * 64f), new Vector2(340f, 54f), () => { act(); Refresh(); }, style, 22f);
            labels.Add(new KeyValuePair<TextMeshProUGUI, Func<string>>(b.GetComponentInChildren<TextMeshProUGUI>(), text));
        }

        void Switch(int col, int row, string name, string title, Func<bool> get, Action<bool> set)
        {
            Option(col, row, name, () => title + ": " + (get() ? "Açık" : "Kapalı"), () => set(!get()));
        }

        /// <summary>Steps the volume 0, 25, 50, 75, 100 % and back to 0; 70 % steps to 100 %.</summary>
        void Volume(int col, int row, string name, string title, Func<float> get, Action<float> set)
        {
            Option(col, row, name, () => title + ": %" + Mathf.RoundToInt(get() * 100f), () => set((Mathf.RoundToInt(get() * 4f) + 1) % 5 / 4f));
        }

        /// <summary>
        /// Held two seconds to confirm. A deleted account also loses its characters, so the game
        /// then starts over at character creation (the loaded one would otherwise be saved back).
        /// </summary>
        void AskDeleteAccount()
        {
            hud.Confirm("HESABI SİL", "Hesabın ve tüm karakterlerin sunucudan ve bu cihazdan kalıcı olarak silinecek. Bu işlem geri alınamaz.",
                "Hesabı Sil", true, () => OnlineService.DeleteAccount((ok, error) =>
                {
                    if (!ok) hud.Alert("Hesap silinemedi", error, "Tamam");
                    else if (GameManager.Instance != null) GameManager.Instance.ResetProgress();
                }), null, 2f);
        }
    }
}
