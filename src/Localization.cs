/*
 * Holds every registered interface string as a Turkish/English pair and resolves text against one
 * current language. On first use, the language is read from the opt_lang pref, or from the system
 * language when no pref exists, and is then cached in a static field. Assigning a different
 * language saves it and raises OnLanguageChanged. Callers either look up a key with Get,
 * optionally filling placeholders, or pick between two inline strings with Tr. All of these read
 * CurrentLanguage at call time, so text built earlier keeps its old language until it is rebuilt.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>Central string store for the 2 supported languages (TR default, EN alt). Every player-facing UI string must come from here.</summary>
    public static class Localization
    {
        /// <summary>
        /// Stores the chosen Language cast to int.
        /// </summary>
        public const string PrefKey = "opt_lang";

        /// <summary>
        /// Both texts for one key; which field is returned depends only on whether the current
        /// language is Turkish.
        /// </summary>
        private struct StringPair
        {
            public string tr;
            public string en;
            public StringPair(string tr, string en) { this.tr = tr; this.en = en; }
        }

        /// <summary>
        /// Keys compare case-insensitively, so "game_title" and "GAME_TITLE" find the same pair.
        /// Because entries use indexer assignment, a repeated key would overwrite the earlier entry
        /// rather than throw.
        /// </summary>
        private static readonly Dictionary<string, StringPair> Strings = new Dictionary<string, StringPair>(System.StringComparer.OrdinalIgnoreCase)
        {
            // App
            ["GAME_TITLE"]            = new StringPair("REALM OF SHADOWS",   "REALM OF SHADOWS"),
            ["GAME_SUB"]              = new StringPair("Kahramanını yarat, gölgeleri fethet", "Awaken your hero, conquer the shadows"),

            // Pause
            ["PAUSED"]                = new StringPair("DURAKLATILDI",     "PAUSED"),
            ["RESUME"]                = new StringPair("Devam Et",          "Resume"),
            ["SETTINGS"]              = new StringPair("Ayarlar",           "Settings"),
            ["QUEST_LOG"]             = new StringPair("Görev Günlüğü",     "Quest Log"),
            ["MAP"]                   = new StringPair("Harita",            "World Map"),
            ["SAVE_AND_QUIT"]         = new StringPair("Kaydet ve Çık",     "Save & Exit"),

            // Settings panel
            ["SETTINGS_TITLE"]        = new StringPair("AYARLAR", "SETTINGS"),
            ["SECTION_LANG"]          = new StringPair("DİL / LANGUAGE", "LANGUAGE / DİL"),
            ["SECTION_AUDIO"]         = new StringPair("SES AYARLARI", "AUDIO SETTINGS"),
            ["SECTION_GRAPHICS"]      = new StringPair("GRAFİK", "GRAPHICS"),
            ["SECTION_GAMEPLAY"]      = new StringPair("OYUN & KONTROLLER", "GAMEPLAY & CONTROLS"),
            ["SECTION_ACCOUNT"]       = new StringPair("HESAP & VERİ", "ACCOUNT & DATA"),
            ["SFX_VOLUME"]            = new StringPair("Efekt sesi", "SFX Volume"),
            ["MUSIC_VOLUME"]          = new StringPair("Müzik", "Music Volume"),
            ["AMBIENT_VOLUME"]        = new StringPair("Ortam sesi", "Ambience"),
            ["MUTE_ALL"]              = new StringPair("Tüm sesleri kapat", "Mute all audio"),
            ["QUALITY"]               = new StringPair("Kalite", "Quality"),
            ["QUALITY_LOW"]           = new StringPair("Düşük", "Low"),
            ["QUALITY_MED"]           = new StringPair("Orta", "Medium"),
            ["QUALITY_HIGH"]          = new StringPair("Yüksek", "High"),
            ["FRAMERATE"]             = new StringPair("Kare hızı", "Frame rate"),
            ["FPS_COUNTER"]           = new StringPair("FPS göstergesi", "Show FPS"),
            ["FPS_30_NOTE"]           = new StringPair("pil dostu", "battery saver"),
            ["FPS_60_NOTE"]           = new StringPair("akıcı, daha çok pil", "smooth 60fps, high drain"),
            ["DAMAGE_NUMBERS"]        = new StringPair("Hasar sayıları", "Damage numbers"),
            ["CAMERA_SHAKE"]          = new StringPair("Ekran sarsıntısı", "Camera shake"),
            ["TUTORIAL_HINTS"]        = new StringPair("Rehber ipuçları", "Tutorial hints"),
            ["FIXED_JOYSTICK"]        = new StringPair("Sabit joystick", "Fixed joystick"),
            ["PAUSE_IN_MENUS"]        = new StringPair("Menüde oyunu duraklat", "Pause in menus"),
            ["VIBRATION"]             = new StringPair("Titreşim geri bildirimi", "Haptic vibration"),
            ["AUTO_TARGET"]           = new StringPair("Otomatik hedef alma", "Auto-target foes"),
            ["RESET_HINTS"]           = new StringPair("İpuçlarını baştan göster", "Reset tutorial hints"),
            ["HINTS_RESET_DONE"]      = new StringPair("İpuçları sıfırlandı", "Tutorial hints reset"),
            ["WIPE_CHARACTER"]        = new StringPair("Yeni Karakter (kaydı sil)", "New Character (wipe save)"),
            ["WIPE_CONFIRM_TITLE"]    = new StringPair("KAYIT SİLİNSİN Mİ?", "DELETE CHARACTER SAVE?"),
            ["WIPE_CONFIRM_BODY"]     = new StringPair("Karakterin, eşyaların, altının ve görev ilerlemen kalıcı olarak silinir. Bu geri alınamaz.",
                                                       "Your character, inventory, gold, and quest progress will be permanently erased. This action cannot be undone."),
            ["WIPE_CONFIRM_BTN"]      = new StringPair("Kaydı Sil", "Delete Save"),
            ["HOLD_TO_CONFIRM"]       = new StringPair("basılı tut", "hold"),
            ["CANCEL"]                = new StringPair("Vazgeç", "Cancel"),
            ["CONFIRM"]               = new StringPair("Onayla", "Confirm"),
            ["ON"]                    = new StringPair("AÇIK", "ON"),
            ["OFF"]                   = new StringPair("KAPALI", "OFF"),

            // Character creation
            ["CREATE_HERO"]           = new StringPair("KARAKTERİNİ YARAT",    "CREATE YOUR HERO"),
            ["HERO_NAME"]             = new StringPair("KARAKTER ADI",          "CHARACTER NAME"),
            ["HERO_CLASS"]            = new StringPair("SINIF",                  "CLASS"),
            ["WARRIOR"]               = new StringPair("Savaşçı",               "Warrior"),
            ["MAGE"]                  = new StringPair("Büyücü",                "Mage"),
            ["RANGER"]                = new StringPair("Okçu",                  "Ranger"),
            ["GENDER_MALE"]           = new StringPair("Erkek",                 "Male"),
            ["GENDER_FEMALE"]         = new StringPair("Kadın",                 "Female"),
            ["SKIN"]                  = new StringPair("Ten",                   "Skin"),
            ["HAIR_STYLE"]            = new StringPair("Saç Modeli",            "Hair Style"),
            ["HAIR_COLOR"]            = new StringPair("Saç Rengi",             "Hair Color"),
            ["BEARD"]                 = new StringPair("Sakal",                 "Beard"),
            ["FACE"]                  = new StringPair("Yüz",                   "Face"),
            ["START_ADVENTURE"]       = new StringPair("MACERAYA BAŞLA",        "ENTER REALM"),

            // Death
            ["YOU_DIED"]              = new StringPair("ÖLDÜN",                 "YOU DIED"),
            ["RESPAWN_CHECKPOINT"]    = new StringPair("Kontrol Noktasında Doğ", "Respawn at Checkpoint"),
            ["RETURN_TOWN"]           = new StringPair("Köye Dön",              "Return to Town"),
            ["COST_LOST_GOLD"]        = new StringPair("Kaybedilen altın: {0}", "Lost gold: {0}"),

            // HUD labels
            ["HUD_MENU"]              = new StringPair("Menü",                  "Menu"),
            ["HUD_BAG"]               = new StringPair("Çanta",                 "Bag"),
            ["HUD_SKILLS"]            = new StringPair("Yetenek",               "Skills"),
            ["HUD_MAP"]               = new StringPair("Harita",                "Map"),

            // Float messages / system messages
            ["NOT_ENOUGH_MANA"]       = new StringPair("Yetersiz mana",         "Not enough mana"),
            ["ON_COOLDOWN"]           = new StringPair("Bekleme süresinde",     "On cooldown"),
            ["NO_TARGET"]             = new StringPair("Hedef yok",             "No target in range"),
            ["SILENCED"]              = new StringPair("Susturuldun",           "Silenced"),
            ["STUNNED"]               = new StringPair("Sersemledin",           "Stunned"),
            ["LEVEL_UP"]              = new StringPair("SEVİYE ATLADIN!",       "LEVEL UP!"),
            ["WAVE_CLEARED"]          = new StringPair("DALGA TEMİZLENDİ!",     "WAVE CLEARED!"),
            ["EVENT_INVASION"]        = new StringPair("GÖLGE İSTİLASI",        "SHADOW INVASION"),
            ["EVENT_BLOOD_MOON"]      = new StringPair("KANLI AY",              "BLOOD MOON"),
        };

        /// <summary>
        /// Null until the first read or write; the nullable lets the getter tell a language not yet
        /// loaded apart from one that is.
        /// </summary>
        private static Language? currentLanguage;
        /// <summary>
        /// Raised only when the language actually changes, never on first load.
        /// </summary>
        public static event System.Action OnLanguageChanged;

        public static Language CurrentLanguage
        {
            get
            {
                // Resolution happens once; later pref changes made outside the setter are not
                // seen.
                if (currentLanguage == null)
                {
                    // A stored value is clamped to 0..(int)Language.English, so an out-of-range
                    // pref maps to the nearest language. With no pref, a Turkish system language
                    // picks Turkish and any other picks English; this default is not saved until
                    // the setter runs.
                    if (PlayerPrefs.HasKey(PrefKey))
                        currentLanguage = (Language)Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, 0), 0, (int)Language.English);
                    else
                        currentLanguage = Application.systemLanguage == SystemLanguage.Turkish ? Language.Turkish : Language.English;
                }
                // Always has a value here, because the branch above fills it.
                return currentLanguage.Value;
            }
            set
            {
                // Reassigning the language already in effect does nothing: no save and no event.
                // While nothing is loaded yet, the value is always written, even when it matches
                // the system default.
                if (currentLanguage != null && currentLanguage.Value == value) return;
                currentLanguage = value;
                PlayerPrefs.SetInt(PrefKey, (int)value);
                // Written to disk before handlers run.
                PlayerPrefs.Save();
                // Handlers run after currentLanguage is updated, so any Get or Tr they call
                // already returns the new language.
                if (OnLanguageChanged != null) OnLanguageChanged();
            }
        }

        public static bool IsTurkish { get { return CurrentLanguage == Language.Turkish; } }
        public static bool IsEnglish { get { return CurrentLanguage == Language.English; } }
        /// <summary>
        /// Every language other than Turkish reports EN, just as Tr and Get fall back to the
        /// English text.
        /// </summary>
        public static string LanguageCode { get { return IsTurkish ? "TR" : "EN"; } }

        /// <summary>
        /// Same as assigning CurrentLanguage, including doing nothing for an unchanged value.
        /// </summary>
        public static void SetLanguage(Language lang) { CurrentLanguage = lang; }

        /// <summary>Pick the string for the current language inline. No key lookup needed — just provide TR + EN alternatives:<br/>
        /// <code>closeButton.GetComponentInChildren&lt;Text&gt;().text = Localization.Tr("Kapat", "Close");</code></summary>
        public static string Tr(string tr, string en) { return IsTurkish ? (tr ?? "") : (en ?? ""); }

        /// <summary>Localize a registered UI key — useful when a string is data-driven (NPC dialog, skill name). Returns the TR text for Turkish, EN for English; if the key
        /// isn't registered, return the key as-is. For dynamic strings (numbers, names), build with Tr() at the call site instead.</summary>
        public static string Get(string key)
        {
            // A null or empty key gives an empty string instead of reaching the dictionary, which
            // would throw on null.
            if (string.IsNullOrEmpty(key)) return "";
            // For example, GAME_SUB returns "Awaken your hero, conquer the shadows" when English
            // is current.
            if (Strings.TryGetValue(key, out var pair)) return IsTurkish ? pair.tr : pair.en;
            return key;
        }

        /// <summary>Localize and format: `Localization.Get("COST_LOST_GOLD", amount)` replaces {0}, {1}, ... after Get().</summary>
        public static string Get(string key, params object[] args)
        {
            // Resolves the key first, so an unknown key itself becomes the format string and a
            // null key formats an empty string.
            string source = Get(key);
            // Any formatting exception, such as a placeholder index beyond the supplied args or a
            // null args array, returns the unformatted text. In English, Get("COST_LOST_GOLD",
            // 120) gives "Lost gold: 120". Get("COST_LOST_GOLD") with no args binds to the
            // single-argument overload and returns "Lost gold: {0}".
            try { return string.Format(source, args); } catch { return source; }
        }
    }
}
