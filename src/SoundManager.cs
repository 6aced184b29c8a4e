/*
 * Turns cue keys and zone state into sound through a fixed pool of one-shot AudioSources and two
 * A/B pairs of looping beds, one pair for ambience and one for music. Awake fills the library from
 * assets and builds the synthesized clips, so the static Play calls do nothing until an instance
 * has woken. Lookup resolves a key in a fixed order: authored entry, alias, synth clip, then
 * fallback. PlayInternal then throttles, caps and steals voices. Every two seconds Update picks an
 * ambient key and a music mood from the scene name, the safe-zone test and nearby engaged bosses,
 * and each frame it fades the active bed of each pair in and the other out. Volume levels live in
 * PlayerPrefs and are mirrored into cached fields that settings events refresh.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    // Plays cues from the AudioLibrary asset (Resources/AudioLibrary), falling back to procedurally
    // synthesized clips for keys the library lacks.
    // Throttled per key; up to 24 overlapping cues; music/ambient crossfade A/B beds.
    public class SoundManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Every static entry point returns early while it
        /// is null, so cues sent before an instance exists are dropped with no error.
        /// </summary>
        public static SoundManager Instance { get; private set; }
        /// <summary>
        /// Size of the one-shot pool built in Awake. The four bed sources are extra and are not
        /// counted here.
        /// </summary>
        const int VoiceCount = 24;
        /// <summary>
        /// The music target is musicCache times this factor, so a music slider at 0.7 gives a bed
        /// volume of 0.21. Ambient uses its own slider value unscaled.
        /// </summary>
        const float MusicLevel = 0.30f; // beds play under the mix level sliders
        /// <summary>
        /// Seconds between zone evaluations, counted in unscaled time so the checks keep running
        /// when timeScale is zero.
        /// </summary>
        const float ZoneCheckInterval = 2f;
        /// <summary>
        /// Mono sample rate for every generated clip. A clip of dur seconds holds CeilToInt(dur *
        /// Rate) samples, so 0.18 s gives 3969.
        /// </summary>
        const int Rate = 22050;
        /// <summary>
        /// Bed length before MakeBed's loop blend trims the tail, which leaves a 7.5 s clip.
        /// </summary>
        const float BedSeconds = 8f;

        // Volume settings: stored in PlayerPrefs and mirrored into the live caches.
        public static float SfxVolume
        {
            // Read from PlayerPrefs on every get, with a default of 1.
            get => PlayerPrefs.GetFloat("sfx", 1f);
            // Also updates the live cache that PlayInternal multiplies into each cue's volume, so
            // the next cue uses the new level.
            set { PlayerPrefs.SetFloat("sfx", value); if (Instance != null) Instance.sfxCache = value; }
        }
        public static float AmbientVolume
        {
            get => PlayerPrefs.GetFloat("ambient", 0.6f);
            // SnapBedVolumes applies the change to the playing ambient bed at once instead of
            // waiting for Update's fade.
            set { PlayerPrefs.SetFloat("ambient", value); if (Instance != null) { Instance.ambientCache = value; Instance.SnapBedVolumes(); } }
        }
        public string MusicMood => musicMood;
        public string AmbientKey => ambKey;
        /// <summary>
        /// Sums the synth clip keys and the library keys. The loot keys in clips share clip objects
        /// with legendary_drop and epic_drop, but they are still counted separately.
        /// </summary>
        public int ClipCount => clips.Count + library.Count;
        public int LibraryCount => library.Count;

        /// <summary>
        /// Awake runs inside AddComponent, so the pool, the beds and the clips all exist by the
        /// time this returns.
        /// </summary>
        public static SoundManager Ensure()
        {
            if (Instance == null)
            {
                var go = new GameObject("SoundManager");
                DontDestroyOnLoad(go);
                Instance = go.AddComponent<SoundManager>();
            }
            return Instance;
        }

        // Key aliases: older call sites use these names; play the library entry under the mapped key.
        static readonly Dictionary<string, string> Alias = new Dictionary<string, string>
        {
            { "swing", "swing_light" }, { "hit", "hit_flesh" }, { "hurt", "player_hurt" },
            { "zap", "lightning" }, { "arrow", "bow_release" }, { "slam", "hit_heavy" },
            { "dash", "dodge" }, { "blink", "arcane" }, { "finisher", "hit_heavy" },
            { "buff", "shrine" }, { "pickup", "loot_drop" }, { "ui", "ui_click" },
            { "die", "player_death" }, { "whoosh", "dodge" }, { "legendary_drop", "loot_legendary" },
            { "epic_drop", "loot_rare" }, { "ding", "upgrade" }, { "boss_rage", "boss_enrage" },
            { "bounty_turnin", "quest" }, { "enemy_hit", "hit_flesh" },
            { "block", "block" }, { "anvil_strike", "hit_metal" },
            { "shrine_bell", "upgrade" }, { "tavern_cheer", "gold" },
            { "dog_bark", "loot_drop" }, { "bard_lute", "gold" },
            { "frog_croak", "enemy_aggro_slime" }
        };

        // Layers: when a library key plays, also play the paired key at the given relative volume.
        static readonly Dictionary<string, KeyValuePair<string, float>> Layers = new Dictionary<string, KeyValuePair<string, float>>
        {
            { "enemy_spawn", new KeyValuePair<string, float>("spawn_rise", 0.55f) }
        };

        // Fallbacks: when the library has no entry for a key, play this synthetic key instead.
        static readonly Dictionary<string, string> SynthFor = new Dictionary<string, string>
        {
            { "lightning", "zap" }, { "loot_legendary", "legendary_drop" }, { "player_death", "die" },
            { "levelup", "levelup" }, { "quest", "quest" }, { "portal", "portal" }, { "ui_error", "ui_error" },
            { "telegraph", "telegraph" }, { "powerup", "powerup" },
            { "loot_rare", "epic_drop" }, { "boss_enrage", "boss_roar" }, { "boss_roar", "boss_roar" },
            { "boss_death", "die" }, { "swing_light", "swing" }, { "swing_heavy", "swing" }, { "hit_flesh", "hit" },
            { "hit_metal", "hit" }, { "hit_heavy", "slam" }, { "crit", "crit" }, { "dodge", "whoosh" },
            { "cast", "arcane" }, { "fire", "fire" }, { "frost", "frost" }, { "arcane", "arcane" }, { "poison", "potion" },
            { "explosion", "slam" }, { "heal", "buff" }, { "shrine", "buff" }, { "gold", "gold" },
            { "loot_drop", "pickup" }, { "potion", "potion" }, { "chest_open", "chest_open" }, { "ui_click", "ui" },
            { "ui_open", "ui" }, { "ui_close", "ui" }, { "player_hurt", "hurt" }, { "bow_release", "arrow" },
            { "arrow_hit", "hit" }, { "upgrade", "slam" }, { "equip", "pickup" }, { "enemy_spawn", "spawn_rise" }, { "gem_socket", "pickup" },
            { "bow_draw", "whoosh" }, { "enemy_attack_swing", "swing" }
        };

        // Synth cues with raised priority: they may steal a voice when their key's cap is reached.
        static readonly HashSet<string> Important = new HashSet<string>
        {
            "levelup", "quest", "loot_legendary", "legendary_drop", "boss_roar", "boss_enrage", "boss_death",
            "player_death", "telegraph", "portal", "upgrade"
        };

        readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Fade times in seconds for Update. SetAmbient sets ambFade back to 2, and StartMusic sets
        /// musFade to 1.5 for the boss mood and 3.5 for every other mood.
        /// </summary>
        float ambFade = 2.0f, musFade = 3.5f;

        void Awake()
        {
            // A second copy destroys its own GameObject before touching any state, so only the
            // first instance survives scene loads.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            sfxCache = PlayerPrefs.GetFloat("sfx", 1f);
            ambientCache = AmbientVolume;
            musicCache = UISettings.MusicVolume;
            // The one-shot voices are non-spatial. Direction comes only from panStereo, which
            // PlayAt computes.
            for (int i = 0; i < VoiceCount; i++)
            {
                var s = gameObject.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 0f;
                s.loop = false;
                voices.Add(new Voice { src = s });
            }
            // The beds must exist before anything below calls SetAmbient, StartMusic or
            // SnapBedVolumes, because those methods read and assign the A/B sources.
            ambA = BedSource(); ambB = BedSource(); ambActive = ambA;
            musA = BedSource(); musB = BedSource(); musActive = musA;
            LoadLibrary();
            // The synth clips must be built before the first zone evaluation, because AmbientClip
            // and Lookup both read the clips dictionary.
            BuildClips();
            Health.AnyDamaged += OnDamaged;
            UISettings.Changed += OnSettingsChanged;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Runs the scene hook by hand for the scene already active when this instance wakes,
            // since the subscription only covers later loads.
            OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
            // The player may not exist yet at first load; first exact check lands in ~0.5s.
            nextZoneCheck = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// Bed sources loop and start silent at volume 0. Priority 16 is far more important than
        /// the Unity default of 128, which makes the beds less likely to be culled when voices run
        /// short.
        /// </summary>
        AudioSource BedSource()
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.loop = true; s.playOnAwake = false; s.spatialBlend = 0f; s.volume = 0f; s.priority = 16;
            return s;
        }

        void OnDestroy()
        {
            // Unsubscribing keeps the static events from calling a destroyed instance.
            Health.AnyDamaged -= OnDamaged;
            UISettings.Changed -= OnSettingsChanged;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Instance is cleared only when it points here, so destroying a duplicate from Awake
            // leaves the real instance registered.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Recomputes all three caches from PlayerPrefs and UISettings, with MuteAll forcing each
        /// one to zero.
        /// </summary>
        void OnSettingsChanged()
        {
            sfxCache = UISettings.MuteAll ? 0f : PlayerPrefs.GetFloat("sfx", 1f);
            ambientCache = UISettings.MuteAll ? 0f : PlayerPrefs.GetFloat("ambient", 0.6f);
            musicCache = UISettings.MuteAll ? 0f : UISettings.MusicVolume;
            SnapBedVolumes(); // slider drag should sound underneath it, even with no fade in flight
        }

        // Playing beds follow the settings levels instantly instead of waiting for a fade.
        void SnapBedVolumes()
        {
            // Only the active bed of each pair is touched. A bed that is fading out keeps its
            // volume, and Update carries it on to zero.
            float amb = UISettings.MuteAll ? 0f : ambientCache;
            float mus = UISettings.MuteAll ? 0f : musicCache * MusicLevel;
            if (ambActive != null && ambActive.isPlaying) ambActive.volume = amb;
            if (musActive != null && musActive.isPlaying) musActive.volume = mus;
        }

        /// <summary>
        /// Maps a key to its authored entry. Only entries with at least one non-null clip are
        /// stored, and the ranger entries built below replace any authored entry under the same
        /// key.
        /// </summary>
        readonly Dictionary<string, AudioLibrary.Entry> library = new Dictionary<string, AudioLibrary.Entry>();

        void LoadLibrary()
        {
            // Clearing first means a second load cannot keep entries that have since vanished from
            // the asset.
            library.Clear();
            var lib = Resources.Load<AudioLibrary>("AudioLibrary");
            if (lib != null && lib.entries != null)
                foreach (var e in lib.entries)
                {
                    // Rows with no key or a null clip array are skipped. When two rows share a
                    // key, the later row overwrites the earlier one.
                    if (e == null || string.IsNullOrEmpty(e.key) || e.clips == null) continue;
                    bool seated = false;
                    foreach (var clip in e.clips)
                        if (clip != null) { seated = true; break; }
                    if (seated) library[e.key] = e; // empty rows load no entry; synth fallback covers those keys
                }
            // Ranger bow clips (Resources/Audio/Ranger) override the library: shots feed "bow_release",
            // hits feed "arrow_hit"; the draw and the multishot, poison and explosive shots get their own keys.
            var ranger = Resources.LoadAll<AudioClip>("Audio/Ranger");
            // Clip names are lowercased and matched by substring, and the first matching test
            // wins. A name that contains both "bow_shot" and "poison" therefore feeds bow_release.
            if (ranger != null && ranger.Length > 0)
            {
                var releases = new List<AudioClip>(); var hits = new List<AudioClip>();
                AudioClip draw = null, multi = null, poison = null, blast = null;
                foreach (var c in ranger)
                {
                    if (c == null) continue;
                    string n = c.name.ToLowerInvariant();
                    if (n.Contains("bow_shot")) releases.Add(c);
                    else if (n.Contains("arrow_hit")) hits.Add(c);
                    else if (n.Contains("bow_draw")) draw = c;
                    else if (n.Contains("multishot")) multi = c;
                    else if (n.Contains("poison")) poison = c;
                    else if (n.Contains("explosive")) blast = c;
                }
                // These entries are built in code with fixed settings. A minInterval of 0.04
                // allows at most 25 starts per second on a key, and 8 voices let fast volleys
                // overlap.
                if (releases.Count > 0) library["bow_release"] = new AudioLibrary.Entry { key = "bow_release", clips = releases.ToArray(), volume = 0.95f, pitchMin = 0.94f, pitchMax = 1.06f, minInterval = 0.04f, priority = 3, maxVoices = 8 };
                if (hits.Count > 0) library["arrow_hit"] = new AudioLibrary.Entry { key = "arrow_hit", clips = hits.ToArray(), volume = 0.95f, pitchMin = 0.92f, pitchMax = 1.08f, minInterval = 0.04f, priority = 3, maxVoices = 8 };
                // The draw and the special shots each use one clip with a wider interval of 0.06 s
                // and a cap of 4 voices. The special shots get priority 4, so they can take voices
                // from lower-priority cues.
                if (draw != null) library["bow_draw"] = new AudioLibrary.Entry { key = "bow_draw", clips = new[] { draw }, volume = 0.8f, pitchMin = 0.95f, pitchMax = 1.05f, minInterval = 0.06f, priority = 2, maxVoices = 4 };
                if (multi != null) library["multishot"] = new AudioLibrary.Entry { key = "multishot", clips = new[] { multi }, volume = 1.0f, pitchMin = 0.95f, pitchMax = 1.05f, minInterval = 0.06f, priority = 4, maxVoices = 4 };
                if (poison != null) library["poison_arrow"] = new AudioLibrary.Entry { key = "poison_arrow", clips = new[] { poison }, volume = 1.0f, pitchMin = 0.95f, pitchMax = 1.05f, minInterval = 0.06f, priority = 4, maxVoices = 4 };
                if (blast != null) library["explosive_arrow"] = new AudioLibrary.Entry { key = "explosive_arrow", clips = new[] { blast }, volume = 1.05f, pitchMin = 0.95f, pitchMax = 1.05f, minInterval = 0.06f, priority = 4, maxVoices = 4 };
            }
        }

        /// <summary>
        /// Remembers per EnemyDefinition whether hits sound metallic, so the substring tests run
        /// once per definition.
        /// </summary>
        readonly Dictionary<EnemyDefinition, bool> metalCache = new Dictionary<EnemyDefinition, bool>();
        void OnDamaged(Health h, DamageInfo info)
        {
            // Damage-over-time ticks make no hit sound. Damage to the player is also skipped in
            // the next step.
            if (info.isDot || h == null) return;
            var pc = PlayerController.Instance;
            if (pc != null && h.gameObject == pc.gameObject) return; // player hurt sound lives in the controller
            string key;
            // Crit wins over finisher or heavy, and both win over the material test. A heavy crit
            // therefore plays "crit" at volume 1, because the volume test below checks heavy
            // before crit.
            if (info.isCrit) key = "crit";
            else if (info.isFinisher || info.heavy) key = "finisher";
            else
            {
                bool metal = false;
                var ec = h.GetComponent<EnemyController>();
                // On a cache hit TryGetValue fills metal and the block is skipped. An enemy with
                // no controller or no def stays flesh.
                if (ec != null && ec.def != null && !metalCache.TryGetValue(ec.def, out metal))
                {
                    // A null id becomes an empty string so the Contains calls cannot throw.
                    string id = ec.def.id ?? "";
                    metal = ec.def.family == EnemyFamily.Skeleton || ec.def.family == EnemyFamily.Golem
                            || id.Contains("skeleton") || id.Contains("golem") || id.Contains("knight")
                            || id.Contains("undead") || id.Contains("armor") || id.Contains("guard");
                    metalCache[ec.def] = metal;
                }
                key = metal ? "hit_metal" : "hit_flesh";
            }
            float v = info.isFinisher || info.heavy ? 1f : info.isCrit ? 0.9f : 0.7f;
            // Goes through PlayAt so distance attenuation and panning apply. "finisher" resolves
            // through Alias to hit_heavy when the library has that key.
            PlayAt(key, info.hitPoint, v);
        }

        // Music & ambient. Two ambient beds and two music beds crossfade; music clips build in a
        // coroutine a slice per frame. Zones are checked every couple of seconds, and a nearby
        // engaged boss holds the boss mood for a few seconds.
        readonly Dictionary<string, AudioClip> ambientClips = new Dictionary<string, AudioClip>();
        readonly Dictionary<string, AudioClip> musicClips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Music moods ordered for eviction, with the front trimmed first. StartMusic moves a mood
        /// to the back, while BuildMusic puts a newly built mood at the front until it actually
        /// starts.
        /// </summary>
        readonly List<string> musicLru = new List<string>();
        /// <summary>
        /// Scratch list of keys to remove, because a Dictionary cannot be modified inside its own
        /// foreach.
        /// </summary>
        readonly List<string> tmpKeys = new List<string>();
        /// <summary>
        /// Effective levels that the fades and cues read. OnSettingsChanged sets them to zero under
        /// MuteAll.
        /// </summary>
        float sfxCache = 1f, ambientCache = 0.6f, musicCache = 0.7f;
        /// <summary>
        /// In each pair, the *Active field points at the bed fading in, and the other bed fades to
        /// silence and stops.
        /// </summary>
        AudioSource ambA, ambB, ambActive, musA, musB, musActive;
        /// <summary>
        /// musicMood is the last mood started, wantMusicMood is the latest request and decides
        /// whether a finished build starts, and buildingMood is the mood being synthesized now.
        /// </summary>
        string musicMood, wantMusicMood, buildingMood;
        /// <summary>
        /// bossHoldUntil is an unscaled time, and until it passes every zone evaluation forces the
        /// boss mood.
        /// </summary>
        float nextZoneCheck, bossHoldUntil;
        /// <summary>
        /// Handle to the running music build, so that a request for another mood can stop it.
        /// </summary>
        Coroutine musicBuild;
        string sceneName;

        void OnSceneLoaded(Scene s, LoadSceneMode mode)
        {
            // Additive loads keep the recorded name unless none has been recorded yet, so the zone
            // follows the main scene.
            if (mode == LoadSceneMode.Single || string.IsNullOrEmpty(sceneName)) sceneName = s.name;
            StartCoroutine(StartBedsNextFrame());
        }

        IEnumerator StartBedsNextFrame()
        {
            // The zone check runs a frame later, after the new scene's objects have woken.
            yield return null; // let the new scene's world exist before the first zone check
            // Clearing the hold keeps a boss from the previous scene from carrying the boss mood
            // into this one.
            bossHoldUntil = 0f;
            EvaluateZone(false);
            nextZoneCheck = Time.unscaledTime + ZoneCheckInterval;
        }

        void Update()
        {
            float now = Time.unscaledTime;
            if (now >= nextZoneCheck)
            {
                nextZoneCheck = now + ZoneCheckInterval;
                EvaluateZone(false);
            }
            float dt = Time.unscaledDeltaTime;
            // Both beds of each pair are driven every frame: the active bed toward the current
            // level, the other toward zero.
            FadeBed(ambA, ambA == ambActive ? ambientCache : 0f, ambFade, dt);
            FadeBed(ambB, ambB == ambActive ? ambientCache : 0f, ambFade, dt);
            float musTarget = musicCache * MusicLevel;
            // Both music beds fade to zero until a mood has actually started.
            FadeBed(musA, musA == musActive && musicMood != null ? musTarget : 0f, musFade, dt);
            FadeBed(musB, musB == musActive && musicMood != null ? musTarget : 0f, musFade, dt);
        }

        /// <summary>
        /// The step size scales with the larger of target and current volume, so a fade takes about
        /// `seconds` whatever the level. The 0.05 floor lets fades from zero get moving. For
        /// example, with target 0.6, volume 0, seconds 2 and dt 0.016, the step is 0.0048 per
        /// frame, which reaches 0.6 in about 125 frames.
        /// </summary>
        static void FadeBed(AudioSource s, float target, float seconds, float dt)
        {
            if (s == null || (!s.isPlaying && target <= 0f)) return;
            float rate = Mathf.Max(0.05f, Mathf.Max(target, s.volume)) * dt / Mathf.Max(0.1f, seconds);
            s.volume = Mathf.MoveTowards(s.volume, target, rate);
            // A bed that has faded out is stopped and set exactly to zero, so it stops playing
            // silently.
            if (target <= 0f && s.volume <= 0.001f) { s.Stop(); s.volume = 0f; }
        }

        void EvaluateZone(bool immediate)
        {
            string sn = sceneName ?? "";
            var pc = PlayerController.Instance;
            // With both a player and ZoneInfo, the position decides. With no ZoneInfo at all, the
            // zone counts as safe. With ZoneInfo but no player, its safeZone flag is used.
            bool safe = pc != null && ZoneInfo.Instance != null
                        ? ZoneInfo.IsSafeAt(pc.transform.position)
                        : ZoneInfo.Instance == null || ZoneInfo.Instance.safeZone; // no player yet: trust the waypoint toggle
            ZoneBeds(sn, safe, out string amb, out string mood);
            // Each check with a boss in range pushes the hold 6 s ahead. If the boss was last seen
            // at t=100, the mood returns to the zone's own at the first check at or after t=106.
            if (pc != null && !pc.IsDead && BossEngagedNear(pc.transform.position)) bossHoldUntil = Time.unscaledTime + 6f;
            if (Time.unscaledTime < bossHoldUntil) mood = "boss";
            // The boss override changes only the music; the ambience always follows the scene.
            SetAmbient(amb, immediate);
            SetMusic(mood, immediate);
        }

        /// <summary>
        /// Tests run in the order listed and the first match wins, so "FrostCave" gives cave and
        /// dungeon. The safe flag matters only when the name matches no region.
        /// </summary>
        static void ZoneBeds(string scene, bool safe, out string amb, out string mood)
        {
            if (Contains(scene, "Cave") || Contains(scene, "Dungeon") || Contains(scene, "Crypt")) { amb = "amb_cave"; mood = "dungeon"; }
            else if (Contains(scene, "Valley") || Contains(scene, "Desert")) { amb = "amb_desert"; mood = "desert"; }
            else if (Contains(scene, "Frost") || Contains(scene, "Snow")) { amb = "amb_snow"; mood = "frost"; }
            else if (Contains(scene, "Ash") || Contains(scene, "Volcano") || Contains(scene, "Lava")) { amb = "amb_lava"; mood = "ash"; }
            else if (Contains(scene, "Marsh") || Contains(scene, "Swamp")) { amb = "amb_marsh"; mood = "marsh"; }
            else if (Contains(scene, "Forest")) { amb = "amb_forest"; mood = "wilds"; }
            else if (safe) { amb = "amb_village"; mood = "village"; }
            else { amb = "amb_forest"; mood = "wilds"; } // outside any region: wilderness feel
        }

        /// <summary>
        /// Case-insensitive ordinal substring test.
        /// </summary>
        static bool Contains(string s, string part) => s.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Only alive, engaged bosses count, and distance is measured on the ground plane.
        /// Comparing squared lengths against 1600 is the same as a 40 m radius without a square
        /// root.
        /// </summary>
        static bool BossEngagedNear(Vector3 p)
        {
            var all = EnemyController.All;
            for (int i = 0; i < all.Count; i++)
            {
                var ec = all[i];
                if (ec == null || !ec.IsBoss || ec.IsDead || !ec.Engaged) continue;
                Vector3 d = ec.transform.position - p; d.y = 0f;
                if (d.sqrMagnitude < 40f * 40f) return true;
            }
            return false;
        }

        // Manual override; the next zone check corrects it.
        public void PlayAmbient(string key) => SetAmbient(key, false);

        /// <summary>
        /// Key of the ambience last switched to. It stays unchanged when a requested key yields no
        /// clip.
        /// </summary>
        string ambKey;

        void SetAmbient(string key, bool immediate)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Asking again for the playing key does nothing, so the periodic zone checks do not
            // restart the bed.
            if (key == ambKey && ambActive != null && ambActive.isPlaying) return;
            var clip = AmbientClip(key);
            // An unknown key leaves the current bed playing.
            if (clip == null) return;
            ambKey = key;
            var next = ambActive == ambA ? ambB : ambA;
            // If the inactive bed already plays this clip, for example when switching back
            // mid-fade, it carries on from its current volume and position without restarting.
            if (next.clip != clip || !next.isPlaying)
            {
                next.clip = clip;
                next.volume = immediate ? ambientCache : 0f;
                next.Play();
                // Starts at a random point in the first 80% of the clip, so returning to a zone
                // does not always open on the same sound. The time is set after Play is called.
                next.time = Random.Range(0f, clip.length * 0.8f);
            }
            // An immediate switch cuts the old bed instead of fading it.
            if (immediate && ambActive != null && ambActive != next) ambActive.Stop();
            ambActive = next;
            ambFade = 2f;
            // Once more than three generated beds are cached, every one not loaded on either bed
            // is destroyed. Clips taken from the synth dictionary never enter this cache.
            if (ambientClips.Count > 3) // a small budget: clips on neither bed are reclaimed
            {
                tmpKeys.Clear();
                foreach (var kv in ambientClips)
                    if (kv.Value != ambA.clip && kv.Value != ambB.clip) tmpKeys.Add(kv.Key);
                foreach (var k in tmpKeys)
                {
                    var c = ambientClips[k]; ambientClips.Remove(k);
                    if (c != null) Destroy(c);
                }
            }
        }

        /// <summary>
        /// Checks the bed cache, then a synth clip under the same key, then builds the bed. A key
        /// BuildAmbient does not know returns null.
        /// </summary>
        AudioClip AmbientClip(string key)
        {
            if (ambientClips.TryGetValue(key, out var c) && c != null) return c;
            if (clips.TryGetValue(key, out c) && c != null) return c; // a synth clip under that key
            c = BuildAmbient(key);
            if (c != null) ambientClips[key] = c;
            return c;
        }

        void SetMusic(string mood, bool immediate)
        {
            if (string.IsNullOrEmpty(mood)) return;
            // wantMusicMood is recorded before any early return, so a build already running knows
            // which mood is wanted now.
            wantMusicMood = mood;
            if (mood == musicMood && musActive != null && musActive.isPlaying) return;
            if (musicClips.TryGetValue(mood, out var c) && c != null) { StartMusic(mood, c, immediate); return; }
            // A repeat request for the mood being built waits for that build. A request for a
            // different mood stops the old build, and its progress is lost.
            if (buildingMood == mood) return;
            if (musicBuild != null) StopCoroutine(musicBuild);
            buildingMood = mood;
            musicBuild = StartCoroutine(BuildMusic(mood, immediate));
        }

        /// <summary>
        /// Calls Step with 4000 until it returns true, yielding a frame between calls, then wraps
        /// build.Data in a mono clip at Rate.
        /// </summary>
        IEnumerator BuildMusic(string mood, bool immediate)
        {
            var build = new ProceduralMusic.Job(mood);
            // Synthesis runs in slices so it never stalls a frame.
            while (!build.Step(4000)) yield return null;
            var clip = AudioClip.Create("music_" + mood, build.Length, 1, Rate, false);
            clip.SetData(build.Data, 0);
            musicClips[mood] = clip;
            // A new mood goes to the front of the eviction order and moves to the back only if
            // StartMusic plays it.
            musicLru.Remove(mood); musicLru.Insert(0, mood);
            buildingMood = null; musicBuild = null;
            // If another mood was requested during the build, the clip stays cached and nothing
            // starts. A wanted clip goes on a bed first, as StartMusic trims only after that.
            if (wantMusicMood == mood) StartMusic(mood, clip, immediate);
            else TrimMusicCache();
        }

        void StartMusic(string mood, AudioClip clip, bool immediate)
        {
            // musicMood and the eviction order are updated before the early return, so
            // re-confirming the playing clip still marks it as recently used.
            musicMood = mood;
            musicLru.Remove(mood); musicLru.Add(mood);
            if (musActive != null && musActive.clip == clip && musActive.isPlaying) return;
            var next = musActive == musA ? musB : musA;
            if (next.clip != clip || !next.isPlaying)
            {
                next.clip = clip;
                next.volume = immediate ? musicCache * MusicLevel : 0f;
                next.Play();
                // Boss music starts from its beginning. Other moods start at a random point in the
                // first half.
                if (mood != "boss") next.time = Random.Range(0f, clip.length * 0.5f); // dodge the shared downbeat
            }
            if (immediate && musActive != null && musActive != next) musActive.Stop();
            musActive = next;
            musFade = mood == "boss" ? 1.5f : 3.5f;
            TrimMusicCache();
        }

        /// <summary>
        /// Walks the order from the front while more than three clips are cached, skipping clips on
        /// either bed. The i-- after each removal keeps the index on the entry that moved into
        /// place. For example, with the order a b c d e, five clips and b on a bed, a and c are
        /// removed and the loop stops at three.
        /// </summary>
        void TrimMusicCache()
        {
            for (int i = 0; i < musicLru.Count && musicClips.Count > 3; i++)
            {
                string k = musicLru[i];
                if (!musicClips.TryGetValue(k, out var c)) { musicLru.RemoveAt(i--); continue; } // stale slot: drop it, don't advance past the next entry
                if (c == musA.clip || c == musB.clip) continue; // on the air
                musicClips.Remove(k); musicLru.RemoveAt(i--);
                if (c != null) Destroy(c);
            }
        }

        // 3D one-shot: silence beyond earshot, panned by where it landed.
        public static void PlayAt(string key, Vector3 position, float volume = 1f)
        {
            // Returns silently while no instance exists.
            if (Instance == null) return;
            float near = 1f; float pan = 0f;
            var pc = PlayerController.Instance;
            if (pc != null)
            {
                Vector3 d = position - pc.transform.position; d.y = 0f;
                float dist = d.magnitude;
                // Volume is full within 9 m and falls linearly to zero at 35 m. At 22 m, 1 - 13/26
                // gives 0.5.
                near = Mathf.Clamp01(1f - (dist - 9f) / (35f - 9f));
                var cam = Camera.main;
                // Panning is the sideways offset along the camera's right axis divided by 14,
                // clamped to ±0.75. A hit 7 m to the right pans to 0.5.
                if (cam != null) pan = Mathf.Clamp(Vector3.Dot(d, cam.transform.right) / 14f, -0.75f, 0.75f);
            }
            // Cues at about 34.5 m or farther are dropped, not played near-silent. Without a
            // player, near stays 1 and the cue plays centred.
            if (near <= 0.02f) return;
            Instance.PlayInternal(key, volume * near, 0.08f, pan);
        }

        /// <summary>
        /// Centred 2D cue with no distance attenuation.
        /// </summary>
        public static void Play(string key, float volume = 1f, float pitchJitter = 0.08f)
        {
            if (Instance == null) return;
            Instance.PlayInternal(key, volume, pitchJitter, 0f);
        }

        /// <summary>
        /// True whenever any of Lookup's paths resolves, even if the cue would then be throttled or
        /// dropped for lack of a voice.
        /// </summary>
        public static bool Has(string key) => Instance != null && Instance.Lookup(key, out _, out _);

        /// <summary>
        /// Fills exactly one of the outputs. For "lightning" with no library entry: it is not in
        /// clips, and SynthFor maps it to the synth "zap".
        /// </summary>
        bool Lookup(string key, out AudioLibrary.Entry entry, out AudioClip synth)
        {
            entry = null; synth = null;
            if (string.IsNullOrEmpty(key)) return false;
            if (library.TryGetValue(key, out entry)) return true;
            if (Alias.TryGetValue(key, out var al) && library.TryGetValue(al, out entry)) return true;
            if (clips.TryGetValue(key, out synth)) return true;
            // SynthFor is read with the alias target. "ding" maps to "upgrade", and with no
            // library upgrade it plays the synth "slam".
            string baseKey = Alias.TryGetValue(key, out var a2) ? a2 : key;
            if (SynthFor.TryGetValue(baseKey, out var syn) && clips.TryGetValue(syn, out synth)) return true;
            return false;
        }

        // Per-key state: minInterval throttling and the last clip index, so a multi-clip entry
        // doesn't repeat the same clip back to back.
        readonly Dictionary<string, KeyState> keyStates = new Dictionary<string, KeyState>();
        /// <summary>
        /// Starting last at -99 means a key's first play is never throttled.
        /// </summary>
        class KeyState { public float last = -99f; public int lastClip = -1; }
        readonly List<Voice> voices = new List<Voice>(VoiceCount);
        /// <summary>
        /// key, priority and start describe the last cue given to the source. Only isPlaying
        /// decides whether the voice is busy.
        /// </summary>
        class Voice { public AudioSource src; public string key; public int priority; public float start; }

        void PlayInternal(string key, float volume, float pitchJitter, float pan)
        {
            if (!Lookup(key, out var entry, out var synth)) return;
            float now = Time.unscaledTime;
            // State is keyed by the requested key, not its alias, so "hit" and "hit_flesh" are
            // throttled apart.
            if (!keyStates.TryGetValue(key, out var st)) keyStates[key] = st = new KeyState();
            // Synth cues default to a 0.03 s interval, 3 voices and priority 1, or 2 if the
            // requested key is in Important.
            float minInterval = entry != null ? entry.minInterval : 0.03f;
            int maxVoices = entry != null ? Mathf.Max(1, entry.maxVoices) : 3;
            int prio = entry != null ? entry.priority : (Important.Contains(key) ? 2 : 1);
            if (now - st.last < minInterval) return;
            int sameKey = 0; Voice oldest = null; float oldStart = float.MaxValue;
            // Counts the playing voices that hold this key and finds the oldest of them.
            for (int i = 0; i < voices.Count; i++)
            {
                var v = voices[i];
                if (v.key != key || !v.src.isPlaying) continue;
                sameKey++;
                if (v.start < oldStart) { oldStart = v.start; oldest = v; }
            }
            Voice reuse = null;
            if (sameKey >= maxVoices)
            {
                // Only priority 2 and above can go past a key's cap, and they do it by replacing
                // that key's oldest voice.
                if (prio < 2 || oldest == null) return; // cap reached by a normal cue: drop
                reuse = oldest; // important re-fire steals this key's oldest voice
            }
            if (reuse == null)
            {
                // Takes the first idle voice. Failing that, it takes the oldest voice whose
                // priority is no higher than this cue's. A priority-1 cue with all 24 voices busy
                // on priority-3 bow shots is dropped.
                Voice free = null, weakest = null; float weakStart = float.MaxValue;
                for (int i = 0; i < voices.Count; i++)
                {
                    var v = voices[i];
                    if (!v.src.isPlaying) { free = v; break; }
                    if (v.priority <= prio && v.start < weakStart) { weakStart = v.start; weakest = v; }
                }
                reuse = free ?? weakest;
                if (reuse == null) return; // all voices busy with equal/more important cues: drop
            }
            AudioClip clip = synth;
            float vol = volume;
            // Synth pitch is 1 ± pitchJitter, and library entries override it below.
            float pitch = 1f + Random.Range(-pitchJitter, pitchJitter);
            if (entry != null)
            {
                int n = entry.clips.Length;
                int idx = Random.Range(0, n);
                // Avoids repeating the last clip. With n=3, a last index of 1 and a draw of 1, the
                // shift of 2 or 3 gives index 0 or 2, never 1.
                if (n > 1 && idx == st.lastClip) idx = (idx + 1 + Random.Range(0, n - 1)) % n;
                clip = entry.clips[idx];
                // Skips null slots forward, at most n times. If every slot is null, clip stays
                // null and the cue is dropped below.
                for (int tryN = 0; clip == null && tryN < n; tryN++) { idx = (idx + 1) % n; clip = entry.clips[idx]; }
                st.lastClip = idx;
                vol *= entry.volume;
                // The entry's pitch range applies, and the caller's jitter adds only half its
                // width.
                pitch = Random.Range(entry.pitchMin, entry.pitchMax) + Random.Range(-pitchJitter, pitchJitter) * 0.5f;
            }
            if (clip == null) return;
            // The throttle clock moves only when a clip actually starts, so dropped cues do not
            // block the next try.
            st.last = now;
            var s = reuse.src;
            // Stopping first lets a stolen voice cut cleanly to the new clip.
            s.Stop();
            s.clip = clip;
            // The product is clamped to 1, so an entry volume above 1, such as 1.05, at full sfx
            // volume plays at exactly 1.
            s.volume = Mathf.Clamp01(vol * sfxCache);
            s.pitch = Mathf.Clamp(pitch, 0.4f, 2.5f);
            s.panStereo = pan;
            s.Play();
            reuse.key = key; reuse.priority = prio; reuse.start = now; // voice becomes the key's "newest"
            // A layer plays only for library entries and passes through the full throttle and
            // voice rules under its own key. The key check stops a key from layering onto itself.
            if (entry != null && Layers.TryGetValue(key, out var layer) && layer.Key != key)
                PlayInternal(layer.Key, volume * layer.Value, pitchJitter, pan); // layered cue plays through the same path
        }

        // ---- synth clips ----
        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Each clip is built once. Noise draws from one seeded generator, so the result depends
        /// only on the order of calls.
        /// </summary>
        void BuildClips()
        {
            // Combat
            clips["swing"] = Make("swing", 0.18f, (t, d) => Noise() * Env(t, d, 0.01f, 0.12f) * Sweep(t, d, 0.2f, 1f), lowpass: 0.35f);
            // The frequency argument falls as t rises, which gives a dropping thump under the
            // noise.
            clips["hit"] = Make("hit", 0.14f, (t, d) => (Sine(t, 110 - t * 300) * 0.7f + Noise() * 0.5f) * Env(t, d, 0.002f, 0.1f), lowpass: 0.5f);
            clips["crit"] = Make("crit", 0.28f, (t, d) => (Sine(t, 160 - t * 350) * 0.65f + Noise() * 0.45f + Sine(t, 1975) * 0.45f * Env(t, d, 0.001f, 0.18f)) * Env(t, d, 0.001f, 0.2f), lowpass: 0.75f);
            clips["finisher"] = Make("finisher", 0.35f, (t, d) => (Sine(t, 80 - t * 80f) * 0.85f + Noise() * 0.55f) * Env(t, d, 0.002f, 0.24f), lowpass: 0.55f);
            clips["boss_break"] = Make("boss_break", 0.75f, (t, d) => (Sine(t, 65 - t * 35f) * 0.8f + Noise() * 0.75f * Env(t, 0.25f, 0.001f, 0.16f) + Sine(t, 1760) * 0.4f * Env(t, d, 0.005f, 0.55f)) * Env(t, d, 0.002f, 0.5f), lowpass: 0.7f);
            clips["boss_enrage"] = Make("boss_enrage", 1.2f, (t, d) => (Sine(t, 55 + Mathf.Sin(t * 22f) * 18f) * 0.75f + Noise() * 0.45f * Sweep(t, d, 0.3f, 1.2f)) * Env(t, d, 0.05f, 0.9f), lowpass: 0.45f);
            clips["hurt"] = Make("hurt", 0.22f, (t, d) => (Sine(t, 180 - t * 200) * 0.5f + Noise() * 0.6f) * Env(t, d, 0.005f, 0.16f), lowpass: 0.3f);
            // Skills
            clips["fire"] = Make("fire", 0.45f, (t, d) => Noise() * Env(t, d, 0.05f, 0.3f) * Sweep(t, d, 0.3f, 1f), lowpass: 0.25f);
            clips["frost"] = Make("frost", 0.5f, (t, d) => (Sine(t, 880) + Sine(t, 1320) * 0.6f + Sine(t, 1760) * 0.4f + Noise() * 0.15f) * Env(t, d, 0.02f, 0.4f) * 0.4f, lowpass: 0.9f);
            clips["arcane"] = Make("arcane", 0.25f, (t, d) => (Sine(t, 520 + t * 900) * 0.6f + Sine(t, 1040 + t * 1200) * 0.3f) * Env(t, d, 0.01f, 0.18f), lowpass: 0.95f);
            clips["zap"] = Make("zap", 0.3f, (t, d) => Noise() * Env(t, d, 0.001f, 0.2f) * (0.6f + 0.4f * Sine(t, 60)), lowpass: 0.85f);
            // Bow release: sharp crack, pitched thud, low impact and a noise tail
            clips["arrow"] = Make("arrow", 0.24f, (t, d) => { float crack = (Noise() * 0.7f + Sine(t, 3200) * 0.3f) * Env(t, d, 0.001f, 0.012f) * 1.5f;
                                                              // The pitch starts at 340 × 1.35 ≈ 459 Hz and
                                                              // settles toward 340 Hz with a 25 ms time constant.
                                                              float freq = 340f * (1f + 0.35f * Mathf.Exp(-t / 0.025f));
                                                              float thud = (Sine(t, freq) * 0.65f + Sine(t, freq * 2.02f) * 0.35f + Sine(t, freq * 3f) * 0.15f) * Env(t, d, 0.002f, 0.14f);
                                                              float impact = Sine(t, 110f) * Env(t, d, 0.002f, 0.04f) * 0.6f;
                                                              float tail = Noise() * Env(t, d, 0.02f, 0.18f) * Sweep(t, d, 1f, 0.2f) * 0.5f;
                                                              return crack + thud + impact + tail; }, lowpass: 0.85f);
            clips["slam"] = Make("slam", 0.5f, (t, d) => (Sine(t, 70 - t * 60f) * 0.9f + Noise() * 0.4f) * Env(t, d, 0.005f, 0.4f), lowpass: 0.2f);
            clips["whoosh"] = Make("whoosh", 0.22f, (t, d) => Noise() * Env(t, d, 0.005f, 0.16f) * Sweep(t, d, 0.7f, 0.2f), lowpass: 0.4f);
            clips["buff"] = Make("buff", 0.6f, (t, d) => (Sine(t, 330) + Sine(t, 415) * 0.8f + Sine(t, 495) * 0.6f) * Env(t, d, 0.05f, 0.5f) * 0.35f, lowpass: 0.9f);
            // Economy
            clips["pickup"] = Make("pickup", 0.22f, (t, d) => Sine(t, t < 0.08f ? 1319 : 1760) * 0.7f * Env(t, d, 0.002f, 0.15f), lowpass: 0.98f);
            clips["gold"] = Make("gold", 0.18f, (t, d) => (Sine(t, 2093) * 0.5f + Sine(t, 2637) * 0.4f) * Env(t, d, 0.001f, 0.12f), lowpass: 0.98f);
            clips["potion"] = Make("potion", 0.4f, (t, d) => Sine(t, 300 + Mathf.Sin(t * 40f) * 120f) * Env(t, d, 0.02f, 0.3f) * 0.6f, lowpass: 0.9f);
            // Progression
            clips["levelup"] = Make("levelup", 1.1f, (t, d) => { int note = Mathf.Min(3, (int)(t / 0.22f));
                                                                 // The note index steps every 0.22 s and is capped at
                                                                 // 3. Passing t minus the note's onset restarts the
                                                                 // envelope for each note, so at t=0.5 note 2 uses an
                                                                 // envelope time of 0.06.
                                                                 float f = note == 3 ? 1047 : note == 2 ? 784 : note == 1 ? 659 : 523; // C E G C
                                                                 return (Sine(t, f) + Sine(t, f * 2f) * 0.3f) * Env(t - note * 0.22f, 0.5f, 0.01f, 0.4f) * 0.6f; }, lowpass: 0.95f);
            // Power-up: rising three-note chime
            clips["powerup"] = Make("powerup", 0.45f, (t, d) => { int note = Mathf.Min(2, (int)(t / 0.12f));
                                                                  float f = note == 2 ? 1047 : note == 1 ? 784 : 523; // C G C
                                                                  return (Sine(t, f) + Sine(t, f * 2f) * 0.25f) * Env(t - note * 0.12f, 0.3f, 0.005f, 0.22f) * 0.6f; }, lowpass: 0.95f);
            clips["ui"] = Make("ui", 0.06f, (t, d) => Sine(t, 1200) * Env(t, d, 0.001f, 0.05f) * 0.5f, lowpass: 0.9f);
            // The gate mutes the sound between 0.08 and 0.11 s, which splits it into two buzzes.
            clips["ui_error"] = Make("ui_error", 0.2f, (t, d) => (Sine(t, 180) * 0.6f + Sine(t, 240) * 0.4f) * ((t < 0.08f || t > 0.11f) ? 1f : 0f) * Env(t, d, 0.002f, 0.06f) * 0.5f, lowpass: 0.5f);
            clips["telegraph"] = Make("telegraph", 0.6f, (t, d) => (Sine(t, 220 + t * 500f) * 0.6f + Sine(t, 110 + t * 250f) * 0.4f) * Env(t, d, 0.05f, 0.2f) * 0.6f, lowpass: 0.6f);
            // Portal: rising hum
            clips["portal"] = Make("portal", 1.2f, (t, d) => (Sine(t, 110 + t * 90f) * 0.6f + Sine(t, 220 + t * 180f) * 0.3f + Noise() * 0.2f) * Env(t, d, 0.3f, 0.8f) * 0.7f, lowpass: 0.5f);
            clips["die"] = Make("die", 1f, (t, d) => (Sine(t, 220 - t * 150) * 0.7f + Noise() * 0.2f) * Env(t, d, 0.01f, 0.9f) * 0.8f, lowpass: 0.4f);
            // Plays 784 Hz until 0.3 s, then 1047 Hz, each with its own envelope.
            clips["quest"] = Make("quest", 0.7f, (t, d) => { int note = Mathf.Min(1, (int)(t / 0.3f)); float f = note == 0 ? 784 : 1047; return Sine(t, f) * Env(t - note * 0.3f, 0.4f, 0.01f, 0.35f) * 0.6f; }, lowpass: 0.95f);
            clips["combo"] = Make("combo", 0.14f, (t, d) => (Sine(t, 520 + t * 2200f) * 0.6f + Sine(t, 1040) * 0.4f) * Env(t, d, 0.001f, 0.1f), lowpass: 0.95f);
            clips["boss_roar"] = Make("boss_roar", 0.9f, (t, d) => (Sine(t, 60 + Mathf.Sin(t * 18f) * 20f) * 0.85f + Noise() * 0.4f) * Env(t, d, 0.05f, 0.7f), lowpass: 0.35f);
            // World: chests
            clips["chest_open"] = Make("chest_open", 0.55f, (t, d) => (Sine(t, 120 - t * 60f) * 0.4f + Sine(t, 1046) * 0.4f + Sine(t, 1318) * 0.4f) * Env(t, d, 0.01f, 0.45f), lowpass: 0.85f); // C6 E6 open chord
            // Enemy spawn: noise bed, hashed crackle and a low falling thump
            clips["spawn_rise"] = Make("spawn_rise", 0.55f, (t, d) => { float bed = Noise() * Env(t, d, 0.12f, 0.35f) * 0.55f;
                                                             // Splits time into 38 cells per second. At t=0.1,
                                                             // t*38 is 3.8, so g=3 and ft=0.8.
                                                             int g = (int)(t * 38f); float ft = t * 38f - g;
                                                             // Between 0.06 and 0.42 s, a cell whose hash is
                                                             // below 0.55 makes a burst of noise during its first
                                                             // 18% that decays linearly. At ft=0.8 the cell is
                                                             // already silent.
                                                             float key = t > 0.06f && t < 0.42f && Hash01(g, 3) < 0.55f && ft < 0.18f ? Noise() * (1f - ft / 0.18f) * 0.9f : 0f;
                                                             float reso = t < 0.25f ? Sine(t, 70f - t * 40f) * Env(t, 0.25f, 0.005f, 0.2f) * 0.35f : 0f;
                                                             return bed + key + reso; }, lowpass: 0.45f);
            // World events: low announcement swell
            clips["event_start"] = Make("event_start", 1.4f, (t, d) => (Sine(t, 146) * 0.6f + Sine(t, 220) * 0.4f + Noise() * 0.2f) * Env(t, d, 0.1f, 1.1f), lowpass: 0.55f);
            clips["legendary_drop"] = Make("legendary_drop", 1.3f, (t, d) => { int note = Mathf.Min(3, (int)(t / 0.18f));
                float f = note == 3 ? 2093f : note == 2 ? 1567.98f : note == 1 ? 1318.5f : 1046.5f; // C6 E6 G6 C7
                return (Sine(t, f) * 0.5f + Sine(t, f * 2f) * 0.25f + Sine(t, 220) * 0.3f * Env(t, d, 0.05f, 0.8f)) * Env(t - note * 0.18f, 0.6f, 0.01f, 0.45f) * 0.85f; }, lowpass: 0.98f);
            clips["epic_drop"] = Make("epic_drop", 0.9f, (t, d) => { int note = Mathf.Min(2, (int)(t / 0.16f));
                float f = note == 2 ? 1174.66f : note == 1 ? 880f : 587.33f;
                return (Sine(t, f) * 0.6f + Sine(t, f * 1.5f) * 0.25f) * Env(t - note * 0.16f, 0.5f, 0.01f, 0.35f) * 0.75f; }, lowpass: 0.95f);
            // Loot-tier aliases for pickup toasts
            clips["loot_legendary"] = clips["legendary_drop"];
            clips["loot_epic"] = clips["epic_drop"];

            // Ambient world cues
            clips["anvil_strike"] = Make("anvil_strike", 0.22f, (t, d) => (Noise() * 0.4f + Sine(t, 440f) * 0.3f) * Env(t, d, 0.002f, 0.16f) * 0.35f, lowpass: 0.55f);
            clips["tavern_cheer"] = Make("tavern_cheer", 0.2f, (t, d) => Sine(t, 880f) * Env(t, 0.12f, 0.002f, 0.08f) * 0.22f, lowpass: 0.6f);
            clips["shrine_bell"] = Make("shrine_bell", 0.8f, (t, d) => (Sine(t, 520f) * 0.6f + Sine(t, 780f) * 0.25f) * Env(t, d, 0.01f, 0.7f) * 0.3f, lowpass: 0.65f);
            clips["frog_croak"] = Make("frog_croak", 0.32f, (t, d) => (Sine(t, 130f + Mathf.Sin(t * 35f) * 15f) * 0.6f + Noise() * 0.15f) * Env(t, d, 0.02f, 0.28f) * 0.4f, lowpass: 0.4f);
            clips["poison"] = Make("poison", 0.28f, (t, d) => (Sine(t, 200 - t * 200f) * 0.4f + Noise() * 0.3f) * Env(t, d, 0.01f, 0.2f) * 0.35f, lowpass: 0.45f);
        }

        // ---- ambient beds ----
        // Looping 8 s beds of filtered noise; MakeBed blends the tail into the head so the loop has no seam.
        AudioClip BuildAmbient(string key)
        {
            // Returns null for keys it does not know, which SetAmbient treats as no change.
            const float TwoPi = 2.0f * Mathf.PI;
            switch (key)
            {
                // The last argument is the one-pole filter coefficient, and a smaller value gives
                // darker noise. The cave's 0.015 is much duller than the village's 0.035.
                case "amb_village": return MakeBed(key, BedSeconds, (t, d) => Noise() * (0.22f + 0.06f * Mathf.Sin(TwoPi * t / 8f)), 0.035f); // airy air, faint breeze
                case "amb_forest": return MakeBed(key, BedSeconds, (t, d) => Noise() * (0.26f + 0.10f * Mathf.Sin(TwoPi * t / 8f) + 0.05f * Mathf.Sin(TwoPi * 3f * t / 8f)), 0.03f); // 3 gusts per loop
                // The low hum is added to the body before the filter, so it is smoothed along with
                // the noise.
                case "amb_cave": return MakeBed(key, BedSeconds, (t, d) => Noise() * 0.35f + Mathf.Sin(TwoPi * 42f * t) * 0.05f, 0.015f); // dark rumble + low hum
                case "amb_desert": return MakeBed(key, BedSeconds, (t, d) => Noise() * (0.24f + 0.12f * (0.5f + 0.5f * Mathf.Sin(TwoPi * t / 8f))), 0.035f); // dry wind gusts
                case "amb_snow": return MakeBed(key, BedSeconds, (t, d) => Noise() * (0.25f + 0.14f * (0.5f + 0.5f * Mathf.Sin(TwoPi * t / 8f))), 0.028f); // wind sweeps
                case "amb_lava": return MakeBed(key, BedSeconds, (t, d) => Noise() * 0.40f + Mathf.Sin(TwoPi * 36f * t) * 0.07f, 0.012f); // magma hiss + throb
                case "amb_marsh": return MakeBed(key, BedSeconds, (t, d) => Noise() * (0.20f + 0.05f * Mathf.Sin(TwoPi * t / 8f)), 0.025f); // wet warm air
            }
            return null;
        }

        // Sparse events hashed off (cell, salt), so the same time always makes the same decision.
        static bool EventAt(float t, float cell, float chance, float len, int salt, out float dt, out int k)
        {
            // Splits time into cells of length cell. Cell k fires when its hash is below chance,
            // and the start is placed by a second hash so the event fits inside the cell. For cell
            // 2, len 0.5 and k=3, the start falls between 6 and 7.5.
            k = Mathf.FloorToInt(t / cell);
            dt = 0f;
            if (Hash01(k, salt) >= chance) return false;
            float start = k * cell + Hash01(k, salt + 1) * Mathf.Max(0f, cell - len);
            dt = t - start;
            return dt >= 0f && dt < len;
        }
        /// <summary>
        /// Rises linearly over attack, then decays on a square curve to zero at len. At dt = len/2
        /// with the attack done, it returns 0.25.
        /// </summary>
        static float Blip(float dt, float len, float attack)
        {
            float a = attack > 0f ? Mathf.Clamp01(dt / attack) : 1f;
            float tail = 1f - Mathf.Clamp01(dt / len); // quadratic decay
            return a * tail * tail;
        }
        /// <summary>
        /// Deterministic integer mix of k and salt. The low 24 bits are divided by 2^24, so the
        /// result lies in [0, 1).
        /// </summary>
        static float Hash01(int k, int salt)
        {
            uint h = (uint)(k * 7919 + salt * 104729 + 17);
            h = (h ^ (h >> 16)) * 0x7feb352du;
            h = (h ^ (h >> 15)) * 0x846ca68bu;
            return ((h ^ (h >> 16)) & 0xffffff) / 16777216f;
        }

        /// <summary>
        /// Runs the body through a one-pole lowpass, adds optional unfiltered detail, blends the
        /// tail into the head, drops the tail and normalizes to a peak of 0.32.
        /// </summary>
        AudioClip MakeBed(string name, float dur, System.Func<float, float, float> body, float lowpass,
            System.Func<float, float, float> detail = null)
        {
            int samples = Mathf.CeilToInt(dur * Rate);
            var data = new float[samples];
            float lp = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                // One-pole lowpass over the body.
                lp += (body(t, dur) - lp) * lowpass;
                data[i] = lp + (detail != null ? detail(t, dur) : 0f); // detail rides unfiltered
            }
            // Blend the tail into the head so the bed loops seamlessly; the tail is then dropped.
            int blend = Mathf.Min(samples / 8, Rate / 2);
            // For an 8 s bed, samples is 176400 and blend is min(22050, 11025) = 11025, leaving
            // 165375 samples. The output ends just before the original tail, and data[0] now
            // equals the first tail sample, so the wrap is continuous.
            for (int i = 0; i < blend; i++)
            {
                float s = i / (float)blend;
                data[i] = data[i] * s + data[samples - blend + i] * (1f - s);
            }
            int final = samples - blend;
            float peak = 0f;
            for (int i = 0; i < final; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            // A near-silent buffer is left at unit gain instead of being scaled up without limit.
            float gain = peak > 0.001f ? 0.32f / peak : 1f; // ambience sits under everything
            var clip = AudioClip.Create(name, final, 1, Rate, false);
            var outData = new float[final];
            for (int i = 0; i < final; i++) outData[i] = Mathf.Clamp(data[i] * gain, -1f, 1f);
            clip.SetData(outData, 0);
            return clip;
        }

        /// <summary>
        /// The phase is f*t, so a frequency that varies with t bends the phase as well as the
        /// pitch.
        /// </summary>
        static float Sine(float t, float f) => Mathf.Sin(2f * Mathf.PI * f * t);
        /// <summary>
        /// Uniform value in [-1, 1) from the shared seeded generator.
        /// </summary>
        static float Noise() => (float)(seed.NextDouble() * 2.0 - 1.0);
        static System.Random seed = new System.Random(42);
        /// <summary>
        /// Linear attack from zero, and a linear release that reaches zero at dur, taking the lower
        /// of the two. Negative t returns 0, which lets later notes pass t minus their onset. For
        /// example, Env(0.05, 0.18, 0.01, 0.12) is 1.
        /// </summary>
        static float Env(float t, float dur, float attack, float release)
        {
            if (t < 0f) return 0f;
            float a = attack > 0f ? Mathf.Clamp01(t / attack) : 1f;
            float r = Mathf.Clamp01((dur - t) / Mathf.Max(0.001f, release));
            return Mathf.Min(a, r);
        }
        /// <summary>
        /// Linear ramp from `from` to `to` over dur, held at `to` afterward.
        /// </summary>
        static float Sweep(float t, float dur, float from, float to) => Mathf.Lerp(from, to, Mathf.Clamp01(t / dur));

        /// <summary>
        /// A lowpass of 1 leaves the signal unfiltered. Samples are clamped after filtering,
        /// optionally crossfaded head to tail when loop is set, then scaled so the peak is 0.8.
        /// </summary>
        AudioClip Make(string name, float dur, System.Func<float, float, float> f, float lowpass = 1f, bool loop = false)
        {
            int samples = Mathf.CeilToInt(dur * Rate);
            var data = new float[samples];
            float lp = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)Rate;
                lp += (f(t, dur) - lp) * lowpass;
                data[i] = Mathf.Clamp(lp, -1f, 1f);
            }
            if (loop)
            {
                // blend the tail into the head for a seamless loop
                int blend = Mathf.Min(samples / 8, Rate / 2);
                for (int i = 0; i < blend; i++)
                {
                    float s = i / (float)blend;
                    data[i] = data[i] * s + data[samples - blend + i] * (1f - s);
                }
            }
            // normalize peak so everything sits at a similar level
            float peak = 0f;
            for (int i = 0; i < samples; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            // Near-silent buffers are left as they are. Otherwise a peak of 0.4 doubles every
            // sample.
            if (peak > 0.001f) for (int i = 0; i < samples; i++) data[i] = data[i] / peak * 0.8f;
            var clip = AudioClip.Create(name, samples, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Checks run in priority order: null, dashes, specific skill ids, vfxStyle, element, then
        /// weapon versus cast. A Fire-element skill with vfxStyle "frost" returns "frost", because
        /// vfxStyle is checked first.
        /// </summary>
        public static string SkillSound(SkillDefinition s)
        {
            if (s == null) return "swing_light";
            if (s.IsEvade || s.kind == SkillKind.Dash)
                return s.dashStyle == DashStyle.Blink ? "arcane" : "dodge";
            if (s.id == "multishot" || s.id == "serpent_volley") return "multishot";
            if (s.id == "poison_arrow" || s.id == "toxic_cloud") return "poison_arrow";
            if (s.id == "explosive_arrow") return "explosive_arrow";
            if (s.id == "arrow_shot" || s.id == "arrow_rain" || s.id == "aimed_shot") return "bow_release";
            switch (s.vfxStyle)
            {
                case "fire": case "meteor": return "fire";
                case "frost": case "blizzard": return "frost";
                case "arcane": case "orb": return "arcane";
                case "arrow": case "rain": return "bow_release";
                case "poisoncloud": return "poison_arrow";
            }
            switch (s.element)
            {
                case Element.Lightning: return "lightning";
                case Element.Fire: return "fire";
                case Element.Ice: return "frost";
                case Element.Poison: return "poison_arrow";
            }
            // A skill matching none of the tests gets a heavy swing if it is a weapon skill and
            // the cast cue otherwise.
            return s.weaponSkill ? "swing_heavy" : "cast";
        }
    }
}
