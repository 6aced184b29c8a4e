/*
 * Keeps each player option as a PlayerPrefs entry under a fixed key. Each getter returns a
 * built-in default while its key is absent. Every write raises the static Changed event
 * afterwards, so listeners can re-read the values they use. Boolean options are stored as 0 or 1
 * through one pair of helpers, and music volume is stored as a clamped float.
 */
using System;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Oyun ayarları. Ses, dil (Localization), görsel efektler ve oynanış seçenekleri.
    /// Tüm tercihler PlayerPrefs'te saklanır.
    /// </summary>
    public static class UISettings
    {
        /// <summary>
        /// Renaming a key leaves earlier saved values unread, so that option falls back to its
        /// default.
        /// </summary>
        public const string KeyCameraShake = "opt_camshake";
        public const string KeyMusic = "music";
        public const string KeyDamageNumbers = "opt_dmgnum";
        public const string KeyShowFps = "opt_fps";
        public const string KeyHints = "opt_hints";
        public const string KeyFixedJoystick = "opt_fixedstick";
        public const string KeyPauseInMenus = "opt_menupause";
        public const string KeyMuteAll = "opt_muteall";
        public const string KeyVibration = "opt_vibration";
        public const string KeyAutoTarget = "opt_autotarget";

        /// <summary>Herhangi bir ayar değiştiğinde tetiklenir.</summary>
        public static event Action Changed;

        /// <summary>
        /// Any nonzero stored int reads as true, and an absent key yields def; for example,
        /// CameraShake stays on until it is first turned off.
        /// </summary>
        private static bool GetBool(string key, bool def) => PlayerPrefs.GetInt(key, def ? 1 : 0) != 0;

        private static void SetBool(string key, bool v)
        {
            PlayerPrefs.SetInt(key, v ? 1 : 0);
            // Fires on every assignment, even when the value is unchanged, and only after the
            // write, so handlers read the new value.
            Changed?.Invoke();
        }

        public static bool CameraShake
        {
            get => GetBool(KeyCameraShake, true);
            set => SetBool(KeyCameraShake, value);
        }

        public static bool DamageNumbers
        {
            get => GetBool(KeyDamageNumbers, true);
            set => SetBool(KeyDamageNumbers, value);
        }

        public static bool ShowFps
        {
            get => GetBool(KeyShowFps, false);
            set => SetBool(KeyShowFps, value);
        }

        public static bool Hints
        {
            get => GetBool(KeyHints, true);
            set => SetBool(KeyHints, value);
        }

        public static bool FixedJoystick
        {
            get => GetBool(KeyFixedJoystick, false);
            set => SetBool(KeyFixedJoystick, value);
        }

        public static bool PauseInMenus
        {
            get => GetBool(KeyPauseInMenus, true);
            set => SetBool(KeyPauseInMenus, value);
        }

        /// <summary>Tüm sesleri sustur.</summary>
        public static bool MuteAll
        {
            get => GetBool(KeyMuteAll, false);
            set => SetBool(KeyMuteAll, value);
        }

        /// <summary>Mobilde titreşim geri bildirimi.</summary>
        public static bool Vibration
        {
            get => GetBool(KeyVibration, true);
            set => SetBool(KeyVibration, value);
        }

        /// <summary>
        /// Reads and writes go through Localization and touch neither PlayerPrefs nor Changed here.
        /// </summary>
        public static Language CurrentLanguage
        {
            get => Localization.CurrentLanguage;
            set => Localization.CurrentLanguage = value;
        }

        public static bool AutoTarget
        {
            get => GetBool(KeyAutoTarget, true);
            set => SetBool(KeyAutoTarget, value);
        }

        public static float MusicVolume
        {
            get => PlayerPrefs.GetFloat(KeyMusic, 0.7f);
            set
            {
                // Input is clamped before storing, so 1.5 is saved as 1 and -0.2 as 0.
                PlayerPrefs.SetFloat(KeyMusic, Mathf.Clamp01(value));
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Raises Changed without writing anything, for changes that bypass the setters above, such
        /// as CurrentLanguage.
        /// </summary>
        public static void NotifyChanged() => Changed?.Invoke();
    }
}
