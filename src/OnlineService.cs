/*
 * Keeps one persistent component that gates play on the server's version and maintenance policy,
 * signs in with a per-device id and secret, and mirrors three local save slots to the server. Boot
 * runs the policy check, login, a full slot reconciliation and an announcement fetch once. After
 * that, Update drives timed uploads, mailbox checks, live policy checks and reconnect attempts.
 * Per-slot bookkeeping (server revision, dirty, pending delete) lives in a JSON state file, so
 * queued work survives restarts. Every request goes through Send, which also updates the shared
 * reachable flag, logs in again once on a 401 and catches bans.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace MMO
{
    /// <summary>
    /// The game's viewpoint on the web service: version/policy gate, device sign-in, character sync with revision
    /// conflict resolution, the web mailbox and the announcements feed. If the policy or sign-in step cannot be
    /// reached, play continues offline and everything is retried in the background.
    /// </summary>
    public class OnlineService : MonoBehaviour
    {
        /// <summary>
        /// Send prefixes every request path with this root, or with the ROS_SERVER_URL environment variable when
        /// it is set (e.g. http://127.0.0.1:5080 for the stand-in server in stubs/GameServer).
        /// </summary>
        public const string BaseUrl = "https://game-server.example";

        /// <summary>
        /// Intervals in seconds of unscaled time. Update compares them with Time.unscaledTime, so a
        /// zero timeScale does not pause syncing.
        /// </summary>
        private const float UploadEvery = 20f;
        private const float MailEvery = 180f;
        private const float ReconnectEvery = 120f;
        private const float PolicyEvery = 300f;

        /// <summary>
        /// Bearer token from the guest login. Null means signed out, and Online, Update and
        /// Reconnect all branch on it.
        /// </summary>
        private string token;
        private string accountId;
        /// <summary>
        /// Send sets this on any HTTP response and clears it on a transport failure, so it reflects
        /// the most recent request rather than a separate health check.
        /// </summary>
        private bool reachable;
        /// <summary>
        /// Once set, Update skips all periodic work for the rest of the session.
        /// </summary>
        private bool banned;
        /// <summary>
        /// Stops Update from starting a second copy of the same coroutine while one is running.
        /// Each coroutine sets and clears its own flag.
        /// </summary>
        private bool busyUpload;
        private bool busyMail;
        private bool busyPolicy;
        /// <summary>
        /// Unscaled time of the next reconnect attempt. Send moves it to 30 seconds ahead after
        /// each transport failure.
        /// </summary>
        private float nextReconnect;
        /// <summary>
        /// LoadState guarantees this is non-null and holds exactly three slots, so the slot loops
        /// and indexes below never go out of range.
        /// </summary>
        private SyncState state;
        private string banText = "";

        public static OnlineService Instance { get; private set; }
        public static bool BootDone { get; private set; }

        /// <summary>
        /// Online features are off in batch mode, and in the editor unless the PlayerPrefs switch
        /// is 1, so editor play stays offline by default.
        /// </summary>
        public static bool Enabled =>
            !Application.isBatchMode && (!Application.isEditor || PlayerPrefs.GetInt("ros_online_editor", 0) == 1);
        /// <summary>
        /// Needs both a token and a reachable server. A token kept after a transport failure does
        /// not count as online.
        /// </summary>
        public static bool Online => Instance != null && Instance.token != null && Instance.reachable;
        public static string AccountId
        {
            get
            {
                // Falls back to the id persisted at the last successful login, so it is available
                // before sign-in or while offline. An empty stored value yields null.
                if (Instance != null && !string.IsNullOrEmpty(Instance.accountId)) return Instance.accountId;
                string stored = PlayerPrefs.GetString("ros_account_id", "");
                return stored.Length > 0 ? stored : null;
            }
        }
        public static string StatusText => !Enabled ? "Çevrimiçi özellikler kapalı" : (Online ? "Çevrimiçi" : "Çevrimdışı");

        /// <summary>
        /// Any platform other than Android reports itself as windows to the version and login
        /// endpoints.
        /// </summary>
        private static string Platform =>
            Application.platform == RuntimePlatform.Android ? "android" : "windows";

        // ---------------------------------------------------------------- boot / lifecycle

        private static OnlineService Ensure()
        {
            // Creates the singleton lazily on a GameObject that survives scene loads, and loads
            // the state file before returning. This lets MarkDirty and MarkDeleted work even
            // before Boot has run.
            if (Instance != null) return Instance;
            var go = new GameObject("OnlineService");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<OnlineService>();
            Instance.LoadState();
            return Instance;
        }

        /// <summary>Run before the player creates a character; may show the maintenance/update screens.</summary>
        public static IEnumerator Boot()
        {
            // Repeated calls are no-ops. When online features are off, the flag is still set so
            // that waiting callers can proceed.
            if (BootDone) yield break;
            if (!Enabled)
            {
                BootDone = true;
                yield break;
            }
            // BootRoutine can block indefinitely on the maintenance, update or ban screens;
            // BootDone is set only after it returns.
            yield return Ensure().BootRoutine();
            BootDone = true;
        }

        private IEnumerator BootRoutine()
        {
            VersionInfo v = null;
            yield return CheckVersion(r => v = r);
            // A null result covers transport failure, any non-200 status and unparsable JSON
            // alike.
            if (v == null)
            {
                // Unreachable server: fail open. Play offline; policy is re-checked on reconnect.
                reachable = false;
                offlineNoticePending = true;
                // The first background reconnect attempt comes two minutes later. Until then
                // Update only shows the offline notice.
                nextReconnect = Time.unscaledTime + ReconnectEvery;
                yield break;
            }
            yield return HandlePolicy(v);
            // Login runs only after the policy gate has passed, so a maintenance window or forced
            // update is never skipped by a successful sign-in.
            yield return Login();
            if (banned)
            {
                // BlockBanned never completes, so the steps after it run only for players who are
                // not banned.
                yield return BlockBanned();
            }
            // Login failed without a ban, for example on a 401 secret mismatch or no response. The
            // session continues offline.
            if (token == null)
            {
                offlineNoticePending = true;
                nextReconnect = Time.unscaledTime + ReconnectEvery;
                yield break;
            }
            // Full reconciliation, including downloads, happens only here. Reconnect and the
            // periodic work only push dirty slots.
            yield return SyncAll();
            yield return FetchAnnouncements();
        }

        private IEnumerator CheckVersion(Action<VersionInfo> done)
        {
            VersionInfo v = null;
            // Unauthenticated request. The client version is URL-escaped because it goes into the
            // query string.
            yield return Send("GET", $"/api/version?platform={Platform}&version={UnityWebRequest.EscapeURL(Application.version)}",
                             null, false, (code, text) =>
                             {
                                 // Only a 200 is parsed. Any other status leaves v null, which
                                 // callers treat the same as an unreachable server.
                                 if (code == 200) v = Parse<VersionInfo>(text);
                             }, false);
            done(v);
        }

        /// <summary>
        /// First loops on maintenance: show a retry/quit prompt, wait for the tap, then re-query.
        /// Next, if an update is required, it blocks forever until the player quits. Finally it
        /// queues an optional update notice.
        /// </summary>
        private IEnumerator HandlePolicy(VersionInfo v)
        {
            while (v != null && v.maintenance)
            {
                bool retry = false;
                yield return WaitHud();
                HUD.Instance.Ask("Bakım çalışması",
                    string.IsNullOrEmpty(v.maintenanceMessage) ? "Sunucularımız kısa bir süre bakımda. Lütfen biraz sonra tekrar dene." : v.maintenanceMessage,
                    "Tekrar dene", "Çıkış", () => retry = true, Quit);
                while (!retry) yield return null;
                VersionInfo next = null;
                yield return CheckVersion(r => next = r);
                // When the re-check fails, v keeps the old maintenance info. The loop therefore
                // shows the prompt again after a two-second pause instead of letting the player
                // through.
                if (next == null) yield return new WaitForSecondsRealtime(2f);
                else v = next;
            }
            // Checked after maintenance ends, because the refreshed v may now demand an update.
            if (v != null && v.mustUpdate)
            {
                yield return WaitHud();
                // "Later" is deliberately no option here: the player either downloads the update or quits.
                while (true)
                {
                    // Each tap on the download button opens the link and reopens the same dialog.
                    // The loop has no exit, so only Quit ends it.
                    bool again = false;
                    string notes = "Oyunun yeni bir sürümü var (v" + v.latestVersion + "). Oynamaya devam etmek için güncellemen gerekiyor." +
                                   (string.IsNullOrEmpty(v.notes) ? "" : "\n\n" + v.notes);
                    HUD.Instance.Ask("Güncelleme gerekli", notes, "İndir", "Çıkış",
                        () =>
                        {
                            if (!string.IsNullOrEmpty(v.downloadUrl)) Application.OpenURL(v.downloadUrl);
                            again = true;
                        }, Quit);
                    while (!again) yield return null;
                }
            }
            // updateNoticeShown lives only in memory, so a given optional version is announced at
            // most once per session.
            if (v != null && v.updateAvailable && v.latestVersion != updateNoticeShown)
            {
                updateNotice = v.latestVersion;
            }
        }

        private IEnumerator BlockBanned()
        {
            yield return WaitHud();
            // Freezes the world before the alert. The alert's only button quits, and the loop
            // below never ends, so any coroutine yielding on this stops here.
            HUD.Instance.HoldWorld(true);
            HUD.Instance.Alert("Hesap askıya alındı", banText, "Çıkış", Quit);
            while (true) yield return null;
        }

        private static void Quit() { Application.Quit(); }

        /// <summary>
        /// Waits until the HUD exists, then one more frame before any dialog is opened.
        /// </summary>
        private static IEnumerator WaitHud()
        {
            while (HUD.Instance == null) yield return null;
            yield return null;
        }

        // ---------------------------------------------------------------- login

        private static string DeviceValue(string key, int bytes)
        {
            // Reuses the stored hex string if it is at least two characters per byte long.
            // Otherwise it generates fresh cryptographic random bytes, hex-encodes and persists
            // them. For example, 16 bytes give a 32-character id, and a shorter stored value is
            // replaced with a new one.
            string v = PlayerPrefs.GetString(key, "");
            if (v.Length >= bytes * 2) return v;
            byte[] b = new byte[bytes];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(b);
            var sb = new StringBuilder(bytes * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            v = sb.ToString();
            PlayerPrefs.SetString(key, v);
            PlayerPrefs.Save();
            return v;
        }

        private IEnumerator Login()
        {
            // The 16-byte device id and the 32-byte secret are created on first use and reused on
            // every later login from this install.
            string json = JsonUtility.ToJson(new GuestLogin
            {
                deviceId = DeviceValue("ros_device_id", 16),
                deviceSecret = DeviceValue("ros_device_secret", 32),
                platform = Platform,
                clientVersion = Application.version
            });
            yield return Send("POST", "/api/auth/guest", json, false, (code, text) =>
            {
                // Success requires a 200 with a non-empty token. A 200 without a token leaves the
                // client signed out.
                if (code == 200)
                {
                    var result = Parse<LoginResult>(text);
                    if (result != null && !string.IsNullOrEmpty(result.token))
                    {
                        token = result.token;
                        accountId = result.accountId;
                        reachable = true;
                        // Persisted so that AccountId can answer while offline in later sessions.
                        PlayerPrefs.SetString("ros_account_id", accountId);
                        PlayerPrefs.Save();
                        return;
                    }
                }
                else if (code == 403)
                {
                    // Any 403 here is treated as a ban. Send, by contrast, only reacts to 403
                    // bodies containing the banned marker.
                    OnBanned(text);
                }
                else if (code == 401)
                {
                    // device secret mismatch: a stale reinstall relic; play offline rather than overwrite the old account
                    Debug.LogWarning("Online: device secret mismatch, playing offline.");
                }
            });
            // Revisions in the state file belong to whichever account last synced it. When the
            // account changes, ResetState drops them and marks every existing local slot dirty, so
            // this account receives uploads. A brand-new state file has an empty accountId, so the
            // first login always resets.
            if (token != null && state.accountId != accountId)
            {
                ResetState(accountId);
            }
        }

        private void OnBanned(string text)
        {
            banned = true;
            var err = Parse<ErrorResult>(text);
            string until = "";
            if (err != null && DateTime.TryParse(err.until, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime u))
                until = "\n\nBitiş: " + u.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            banText = "Hesabın yönetici tarafından askıya alındı." +
                      (err != null && !string.IsNullOrEmpty(err.reason) ? "\nSebep: " + err.reason : "") + until;
        }

        // ---------------------------------------------------------------- state file

        private string StatePath => Path.Combine(Application.persistentDataPath, "cloud_sync.json");

        private void LoadState()
        {
            // A missing, unreadable or unparsable file leaves state null, which becomes a fresh
            // SyncState below.
            try
            {
                if (File.Exists(StatePath))
                    state = JsonUtility.FromJson<SyncState>(File.ReadAllText(StatePath));
            }
            catch { state = null; }
            if (state == null) state = new SyncState();
            // Normalizes the slot array to exactly three entries, keeping the existing non-null
            // ones. For example, a file with two slots keeps slots 0 and 1 and gets a new slot 2.
            if (state.slots == null || state.slots.Length != 3)
            {
                var fixedSlots = new SlotState[3];
                for (int i = 0; i < fixedSlots.Length; i++)
                    fixedSlots[i] = state.slots != null && i < state.slots.Length && state.slots[i] != null
                                        ? state.slots[i] : new SlotState();
                state.slots = fixedSlots;
            }
        }

        /// <summary>
        /// Clears revisions and pending deletes. A slot is dirty only if a local save file exists
        /// for it, so empty slots are not uploaded.
        /// </summary>
        private void ResetState(string account)
        {
            state.accountId = account;
            for (int i = 0; i < state.slots.Length; i++)
                state.slots[i] = new SlotState { dirty = SaveSystem.SlotExists(i) };
            SaveState();
        }

        private void SaveState()
        {
            // Write failures are only logged. The in-memory state stays authoritative for the rest
            // of the session.
            try { File.WriteAllText(StatePath, JsonUtility.ToJson(state)); }
            catch (Exception e) { Debug.LogWarning("cloud_sync.json: " + e.Message); }
        }

        // ---------------------------------------------------------------- sync

        /// <summary>Called after every successful local save write. Persisted even offline, so the queue survives restarts.</summary>
        public static void MarkDirty(int slot)
        {
            // Slots are fixed at 0 to 2. Out-of-range calls, and calls while online features are
            // off, are ignored.
            if (!Enabled || slot < 0 || slot >= 3) return;
            var svc = Ensure();
            var st = svc.state.slots[slot];
            // Already-dirty slots return early, so frequent saves do not rewrite the state file
            // each time.
            if (st.dirty) return;
            st.dirty = true;
            st.rejected = false; // a newly saved version is worth retrying
            svc.SaveState();
        }

        /// <summary>
        /// Replaces the slot's state wholesale, which drops its revision and dirty flag. The server
        /// delete runs now if online; otherwise the next DeletePending from SyncAll or UploadDirty
        /// sends it.
        /// </summary>
        public static void MarkDeleted(int slot)
        {
            if (!Enabled || slot < 0 || slot >= 3) return;
            var svc = Ensure();
            svc.state.slots[slot] = new SlotState { pendingDelete = true };
            svc.SaveState();
            if (Online) svc.StartCoroutine(svc.DeletePending());
        }

        /// <summary>
        /// Sends one DELETE per pending slot. Both 204 and 404 mean the server copy is gone. Any
        /// other result keeps pendingDelete set, so the delete is retried later.
        /// </summary>
        private IEnumerator DeletePending()
        {
            for (int slot = 0; slot < state.slots.Length; slot++)
            {
                if (!state.slots[slot].pendingDelete) continue;
                long result = -1;
                yield return Send("DELETE", "/api/characters/" + slot, null, true, (c, _) => result = c);
                if (result == 204 || result == 404)
                {
                    // A character saved into the slot while the delete was in flight has set dirty
                    // on the pending state. Carrying that flag over lets the new character upload.
                    bool keepDirty = state.slots[slot].dirty;
                    state.slots[slot] = new SlotState { dirty = keepDirty };
                    SaveState();
                }
            }
        }

        private IEnumerator SyncAll()
        {
            // Deletes go first, so a deleted slot is not downloaded back from the server below.
            yield return DeletePending();
            CharacterList list = null;
            yield return Send("GET", "/api/characters", null, true, (c, text) =>
            {
                if (c == 200) list = ParseList<CharacterList>(text);
            });
            // Without the server list nothing is reconciled; uploads still happen later through
            // the periodic work.
            if (list == null) yield break;
            // Per slot: a dirty local save is uploaded, and so is a clean local save the server
            // lacks. A server copy is downloaded when there is no local save, or when its revision
            // differs from ours. For example, a clean local save at revision 4 with remote
            // revision 5 is overwritten by the download. A slot with neither copy is left alone.
            for (int slot = 0; slot < state.slots.Length; slot++)
            {
                var st = state.slots[slot];
                if (st.pendingDelete) continue;
                var remote = list.items.Find(c => c.slot == slot);
                bool local = SaveSystem.SlotExists(slot);
                if (local && st.dirty)
                {
                    yield return Upload(slot); // local wins; conflicts are resolved inside Upload
                    continue;
                }
                if (remote == null && local && !st.dirty)
                {
                    yield return Upload(slot);  // never uploaded (offline creation) or server copy lost: ours is the truth
                    continue;
                }
                if (remote != null && (!local || remote.revision != st.revision))
                {
                    yield return Download(slot);
                }
            }
        }

        private IEnumerator Download(int slot)
        {
            CharacterSave cs = null;
            yield return Send("GET", "/api/characters/" + slot, null, true, (c, text) =>
            {
                if (c == 200) cs = Parse<CharacterSave>(text);
            });
            // Any failure or an empty save leaves the local slot and its state untouched.
            if (cs == null || string.IsNullOrEmpty(cs.saveJson)) yield break;
            Adopt(slot, cs.saveJson, cs.revision, false);
        }

        /// <summary>
        /// Sends the revision this save was based on, so the server can detect a newer copy written
        /// elsewhere and answer 409.
        /// </summary>
        private IEnumerator Upload(int slot)
        {
            var st = state.slots[slot];
            string raw = SaveSystem.ReadSlotRaw(slot);
            // The save file is gone, so there is nothing to push. The dirty flag is cleared so the
            // slot is not retried.
            if (raw == null) { st.dirty = false; SaveState(); yield break; }
            // Reads only the claimedMail list from the save JSON; the server receives the ids of
            // mail this save has claimed.
            var claims = Parse<ClaimedOnly>(raw);
            var rec = new SaveUpload
            {
                baseRevision = st.revision,
                saveJson = raw,
                claimedMail = claims != null ? claims.claimedMail : new List<string>()
            };
            string json = JsonUtility.ToJson(rec);
            st.dirty = false; // progress made while awaiting the response marks it dirty again via MarkDirty
            long result = 0;
            string response = null;
            yield return Send("PUT", "/api/characters/" + slot, json, true, (c, text) => { result = c; response = text; });
            // On a 200 the new server revision becomes our base. If the body does not parse, the
            // old revision is kept.
            if (result == 200)
            {
                var ok = Parse<UploadResult>(response);
                if (ok != null) st.revision = ok.revision;
            }
            else if (result == 409)
            {
                var conflict = Parse<Conflict>(response);
                if (conflict != null && !string.IsNullOrEmpty(conflict.saveJson))
                    Adopt(slot, conflict.saveJson, conflict.serverRevision, true);
                else
                    st.dirty = true; // retry against the new revision next sync
            }
            else if (result == 422)
            {
                // An invalid save: keeping the dirty flag would re-upload the same rejected meta forever.
                st.rejected = true;
                Debug.LogWarning("Online: save rejected by the server: " + response);
            }
            else
            {
                st.dirty = true; // network or server error: retry later, local file is already safe
            }
            // Persisted on every outcome, so dirty and revision changes survive a crash.
            SaveState();
        }

        /// <summary>Takes the server's slot copy as truth. If that slot is the character playing right now, the
        /// character is reloaded from disk in-game and the player is notified.</summary>
        private void Adopt(int slot, string json, int revision, bool fromConflict)
        {
            // When writing the slot file fails, the slot state is left exactly as it was.
            if (!SaveSystem.WriteSlotRaw(slot, json)) return;
            var st = state.slots[slot];
            st.revision = revision;
            st.dirty = false;
            st.rejected = false;
            SaveState();
            var gm = GameManager.Instance;
            // Reloads only after boot, only for the slot being played, and only while in the
            // world. During boot no character is loaded yet.
            if (BootDone && gm != null && gm.Playing && slot == SaveSystem.ActiveSlot)
            {
                Debug.Log("Online: the server copy of slot " + slot + " replaced the playing character" +
                          (fromConflict ? " (revision conflict)" : ""));
                gm.ReloadFromDisk();
                StartCoroutine(NotifyAfterReload("Karakterin sunucudaki güncel haliyle yüklendi."));
            }
        }

        private IEnumerator NotifyAfterReload(string text)
        {
            // Waits three seconds, then polls every half second until the player is back in the
            // world, and only then shows the toast.
            yield return new WaitForSecondsRealtime(3f);
            // wait until we are back in the world and notify the player about what was adopted
            while (GameManager.Instance == null || !GameManager.Instance.Playing) yield return new WaitForSecondsRealtime(0.5f);
            if (HUD.Instance != null) HUD.Instance.Notify(text, UITheme.GoldBright);
        }

        // ---------------------------------------------------------------- periodic work

        private float nextUpload = 0f;
        /// <summary>
        /// The first mailbox check comes ten seconds after startup and the first live policy check
        /// after one full interval. Uploads start on the first eligible frame.
        /// </summary>
        private float nextMail = 10f;
        private float nextPolicy = PolicyEvery;

        private void Update()
        {
            // Nothing runs before boot has finished. A ban stops all periodic work.
            if (!BootDone || banned) return;
            var gm = GameManager.Instance;
            var playing = gm != null && gm.Playing && HUD.Instance != null;
            float now = Time.unscaledTime;

            // Pending notices are shown while in the world even when offline, which is how the
            // offline notice reaches the player.
            if (playing) ShowPendingNotices();

            // While signed out or unreachable, only reconnect attempts run, so uploads, mail and
            // policy checks wait for the connection.
            if (token == null || !reachable)
            {
                if (now >= nextReconnect)
                {
                    // The timer advances before the coroutine starts, so a slow attempt is not
                    // started again on the next frames.
                    nextReconnect = now + ReconnectEvery;
                    StartCoroutine(Reconnect());
                }
                return;
            }
            // Uploads also run outside the world, for example in menus; mail and policy checks
            // need an active game.
            if (!busyUpload && now >= nextUpload)
            {
                nextUpload = now + UploadEvery;
                StartCoroutine(UploadDirty());
            }
            if (playing && !busyMail && now >= nextMail)
            {
                nextMail = now + MailEvery;
                StartCoroutine(CheckMail());
            }
            if (playing && !busyPolicy && now >= nextPolicy)
            {
                nextPolicy = now + PolicyEvery;
                StartCoroutine(CheckPolicyLive());
            }
        }
        /// <summary>A maintenance window or a raised minimum version must reach a player already in the game,
        /// not only one who signs in later; otherwise the "update required" promise only holds at the next login.</summary>
        private IEnumerator CheckPolicyLive()
        {
            // busyPolicy stays set while the blocking policy dialog is open, so no second check
            // starts on top of it.
            busyPolicy = true;
            VersionInfo v = null;
            yield return CheckVersion(r => v = r);
            if (v != null && (v.maintenance || v.mustUpdate))
            {
                // Before the world is frozen, the current progress is saved and any pending
                // uploads are finished, so they reach the server first.
                if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
                yield return null;
                while (busyUpload) yield return null;
                yield return UploadDirty();
                if (HUD.Instance != null) HUD.Instance.HoldWorld(true);
                yield return HandlePolicy(v); // blocks until the player retries or quits
                // The world is released only if HandlePolicy returns, which happens after
                // maintenance ends. A required update never returns.
                if (HUD.Instance != null) HUD.Instance.HoldWorld(false);
            }
            else if (v != null && v.updateAvailable && v.latestVersion != updateNoticeShown)
            {
                updateNotice = v.latestVersion;
            }
            yield return FetchAnnouncements(); // maintenance moments ("in 10 minutes...") reach players live too
            busyPolicy = false;
        }

        private static bool CalmMoment()
        {
            // Calm means no dialog or panel is open, the player is alive and not in combat. A
            // player without Stats counts as calm.
            var hud = HUD.Instance; var pc = PlayerController.Instance;
            if (hud == null || hud.ConfirmOpen || hud.AnyPanelOpen) return false;
            if (pc == null || pc.IsDead) return false;
            return pc.Stats == null || !pc.Stats.InCombat;
        }

        /// <summary>Connectivity comes back (or a session started offline): log in, then pull and push.</summary>
        private IEnumerator Reconnect()
        {
            // Signed out: the policy is checked, then login runs. Token kept but the last request
            // failed: the server is simply marked reachable again, and the next upload tests that.
            if (token == null)
            {
                // Re-read the policy first: a maintenance window or a raised minimum version that began while the
                // player was offline must not be bypassed just because the connection returned. The version endpoint
                // never needs a token, so this works even when the login is what was failing.
                VersionInfo v = null;
                yield return CheckVersion(r => v = r);
                if (v == null) yield break; // still unreachable; try again later
                // Only blocking policy states open the dialog here. An optional update during
                // reconnect is not queued as a notice.
                if (v.mustUpdate || v.maintenance) yield return HandlePolicy(v);
                yield return Login();
                if (banned) { yield return BlockBanned(); yield break; }
                if (token == null) yield break;
                if (HUD.Instance != null) HUD.Instance.Notify("Sunucuya bağlanıldı; ilerlemen eşitleniyor.", UITheme.GoldBright);
            }
            else
            {
                reachable = true;
            }
            // Forces an upload pass on the next Update, so progress made offline is pushed right
            // away.
            nextUpload = 0f;
        }

        private IEnumerator UploadDirty()
        {
            busyUpload = true;
            // Pending deletes are sent first, so a slot being deleted is never uploaded in the
            // same pass.
            if (state.slots[0].pendingDelete || state.slots[1].pendingDelete || state.slots[2].pendingDelete)
                yield return DeletePending();
            for (int slot = 0; slot < state.slots.Length; slot++)
            {
                // Checking reachable per slot stops the pass after a transport failure instead of
                // timing out on every remaining slot.
                if (state.slots[slot].dirty && !state.slots[slot].pendingDelete && reachable)
                    yield return Upload(slot);
            }
            busyUpload = false;
        }

        // ---------------------------------------------------------------- announcements / notices

        private readonly List<Announcement> pendingAnnouncements = new List<Announcement>();
        /// <summary>
        /// Set when the session starts offline; cleared once the toast is shown.
        /// </summary>
        private bool offlineNoticePending;
        /// <summary>
        /// Version waiting to be announced. updateNoticeShown remembers the last one shown so it is
        /// not queued again.
        /// </summary>
        private string updateNotice;
        private string updateNoticeShown;

        /// <summary>
        /// Shows at most one notice per call, in priority order: offline, then update, then
        /// announcements. Announcements also wait for a calm moment, and nothing shows while a
        /// confirm dialog is open.
        /// </summary>
        private void ShowPendingNotices()
        {
            if (HUD.Instance.ConfirmOpen) return;
            if (offlineNoticePending)
            {
                offlineNoticePending = false;
                HUD.Instance.Notify("Çevrimdışı oynuyorsun; ilerlemen bağlantı gelince sunucuya eşitlenecek.", new Color(1f, 0.8f, 0.5f));
                return;
            }
            if (updateNotice != null)
            {
                HUD.Instance.Notify("Yeni sürüm hazır: v" + updateNotice + ". Siteden indirebilirsin.", UITheme.GoldBright);
                updateNoticeShown = updateNotice;
                updateNotice = null;
                return;
            }
            if (pendingAnnouncements.Count > 0 && CalmMoment())
            {
                var ann = pendingAnnouncements[0];
                pendingAnnouncements.RemoveAt(0);
                // Stores the highest id shown so far, so displaying an older queued entry never
                // lowers the watermark.
                PlayerPrefs.SetInt("ros_seen_announcement", Mathf.Max(PlayerPrefs.GetInt("ros_seen_announcement", 0), ann.id));
                PlayerPrefs.Save();
                HUD.Instance.Alert(ann.title, ann.body, "Tamam", null);
            }
        }

        private IEnumerator FetchAnnouncements()
        {
            AnnouncementList list = null;
            // Unauthenticated, so announcements load even when sign-in failed.
            yield return Send("GET", "/api/announcements", null, false, (code, text) =>
            {
                if (code == 200) list = ParseList<AnnouncementList>(text);
            });
            if (list == null) yield break;
            int seen = PlayerPrefs.GetInt("ros_seen_announcement", 0);
            // Keeps ids above the seen watermark that are not already queued, sorted ascending,
            // and only the newest two. For example, with seen 3 and ids 4 to 8 on the server, only
            // 7 and 8 are queued. Once 8 is shown the watermark passes 4 to 6, so they never
            // appear.
            var fresh = list.items.FindAll(a => a.id > seen && !pendingAnnouncements.Exists(p => p.id == a.id));
            fresh.Sort((x, y) => x.id.CompareTo(y.id));
            if (fresh.Count > 2) fresh.RemoveRange(0, fresh.Count - 2); // only the newest visible to a long-offline player
            pendingAnnouncements.AddRange(fresh);
        }

        // ---------------------------------------------------------------- mailbox

        private bool mailPrompted;
        /// <summary>
        /// Set by CheckMailNow so that a manual check reports an empty mailbox once; automatic
        /// checks stay silent.
        /// </summary>
        private bool notifyEmptyMail;
        /// <summary>
        /// Ids claimed this run, checked alongside the save's own list. This stops an item from
        /// being claimed twice before the save with the claim reaches disk.
        /// </summary>
        private static readonly HashSet<string> sessionClaimed = new HashSet<string>();

        private IEnumerator CheckMail()
        {
            busyMail = true;
            // Pending uploads are pushed first, so the server has the latest claimed ids before
            // listing mail.
            if (Array.Exists(state.slots, s => s.dirty && !s.pendingDelete))
            {
                while (busyUpload) yield return null;
                yield return UploadDirty();
            }
            MailList list = null;
            yield return Send("GET", "/api/mail", null, true, (code, text) =>
            {
                if (code == 200) list = ParseList<MailList>(text);
            });
            // busyMail is cleared right after the fetch. The mailPrompted flag, not busyMail,
            // keeps a second dialog from opening while this one is pending.
            busyMail = false;
            if (list == null || mailPrompted) yield break;
            var gm = GameManager.Instance;
            if (gm == null || !gm.Playing || HUD.Instance == null) yield break;
            // A negative slot marks mail meant for any character; other mail shows only for the
            // active slot.
            var mine = list.items.FindAll(m =>
                (m.slot < 0 || m.slot == SaveSystem.ActiveSlot) &&
                !SaveSystem.ClaimedMail.Contains(m.id) && !sessionClaimed.Contains(m.id));
            if (mine.Count == 0)
            {
                if (notifyEmptyMail && HUD.Instance != null) HUD.Instance.Notify("Bekleyen hediyen yok.", UITheme.GoldBright);
                notifyEmptyMail = false;
                yield break;
            }
            notifyEmptyMail = false;
            while (HUD.Instance != null && !CalmMoment()) yield return new WaitForSecondsRealtime(1f);
            if (HUD.Instance == null || !GameManager.Instance.Playing || mailPrompted) yield break;
            var lines = new StringBuilder();
            int shown = 0;
            foreach (var m in mine)
            {
                // Lists at most five gifts. With eight, for example, five lines are followed by a
                // summary counting the remaining three.
                if (shown++ == 5) { lines.Append($"… ve {mine.Count - 5} hediye daha"); break; }
                lines.Append("• ").Append(m.title);
                string d = Describe(m);
                if (d.Length > 0) lines.Append(": ").Append(d);
                lines.Append('\n');
            }
            // Only the first non-empty personal message is appended.
            var note = mine.Find(m => !string.IsNullOrEmpty(m.message));
            if (note != null) lines.Append('\n').Append(note.message);
            mailPrompted = true;
            HUD.Instance.Ask(
                mine.Count == 1 ? "Bir hediyen var!" : $"{mine.Count} hediyen var!",
                lines.ToString().TrimEnd(), "Al", "Sonra",
                () =>
                {
                    mailPrompted = false;
                    Claim(mine);
                },
                () => mailPrompted = false);
        }

        private static string Describe(Mail m)
        {
            // A missing payload becomes an empty one, so the switch never dereferences null.
            var p = m.payload ?? new MailPayload();
            switch (m.kind)
            {
                case "item":
                {
                    var def = GameDatabase.Instance != null ? GameDatabase.Instance.GetItem(p.defId) : null;
                    string name = def != null ? def.displayName : p.defId;
                    // Equippable items show rarity and upgrade level. Other items show a quantity
                    // of at least 1, and an unknown item id is shown as its raw id.
                    return def != null && def.IsEquippable
                        ? name + " (" + RarityName(p.rarity) + (p.upgrades > 0 ? " +" + p.upgrades : "") + ")"
                        : name + " x" + Mathf.Max(1, p.quantity);
                }
                case "gold": return p.amount.ToString("N0") + " altın";
                case "xp": return p.amount.ToString("N0") + " TP";
                case "level": return "Seviye " + p.level;
                default: return "";
            }
        }

        /// <summary>
        /// Values outside 1 to 4 fall back to the default (common) name.
        /// </summary>
        private static string RarityName(int r)
        {
            switch (r) { case 1: return "Büyülü"; case 2: return "Nadir"; case 3: return "Destansı"; case 4: return "Efsanevi"; default: return "Sıradan"; }
        }

        private void Claim(List<Mail> mails)
        {
            var pc = PlayerController.Instance;
            // Claims only while in the world with a player present; otherwise the mail stays
            // unclaimed for a later prompt.
            if (pc == null || GameManager.Instance == null || !GameManager.Instance.Playing) return;
            int claimed = 0;
            foreach (var m in mails)
            {
                if (SaveSystem.ClaimedMail.Contains(m.id) || sessionClaimed.Contains(m.id)) continue;
                // Stops at the first gift that cannot be applied. The gifts after it stay
                // unclaimed, so they are offered again in order.
                if (!Apply(pc, m)) break; // not enough room right now; the rest waits for the next login
                SaveSystem.ClaimedMail.Add(m.id);
                sessionClaimed.Add(m.id);
                claimed++;
            }
            while (SaveSystem.ClaimedMail.Count > 200) SaveSystem.ClaimedMail.RemoveAt(0);
            if (claimed == 0) return;
            // Saves right away and schedules an upload two seconds later, so the server learns of
            // the claims soon.
            GameManager.Instance.RequestSaveNow();
            nextUpload = Time.unscaledTime + 2f;
            SoundManager.Play("ui_open", 0.6f, 0.08f);
        }

        /// <summary>
        /// Returns false when the gift cannot be delivered now, which leaves it unclaimed; every
        /// other outcome counts as claimed.
        /// </summary>
        private static bool Apply(PlayerController pc, Mail m)
        {
            var p = m.payload ?? new MailPayload();
            var hud = HUD.Instance;
            switch (m.kind)
            {
                case "item":
                {
                    var def = GameDatabase.Instance != null ? GameDatabase.Instance.GetItem(p.defId) : null;
                    if (def == null)
                    {
                        if (hud != null) hud.Notify("Bir hediye bu sürümde yok; oyunu güncelleyince alabilirsin.", new Color(1f, 0.6f, 0.4f));
                        return false;
                    }
                    // Item level is clamped to 1 to 40. Equippables take the gifted rarity clamped
                    // to the known range, and other items use their definition's minimum rarity.
                    var item = ItemGenerator.Create(def, Mathf.Clamp(p.itemLevel, 1, 40),
                                                   def.IsEquippable ? (Rarity)Mathf.Clamp(p.rarity, 0, (int)Rarity.Legendary) : (Rarity?)def.minRarity, 1f);
                    if (item == null) return false;
                    if (def.IsEquippable)
                    {
                        item.upgrades = Mathf.Clamp(p.upgrades, 0, 9);
                        // Upgrades also raise the item level. For example, +3 on a level 20 item
                        // gives level 23. Gems fill at most as many sockets as the item has.
                        item.itemLevel += item.upgrades;
                        item.sockets = Mathf.Clamp(p.sockets, 0, 2);
                        item.socketedGems = new List<string>();
                        if (p.gems != null)
                            foreach (var g in p.gems)
                                if (item.socketedGems.Count < item.sockets && !string.IsNullOrEmpty(g)) item.socketedGems.Add(g);
                    }
                    else
                    {
                        // Stack size is clamped between 1 and the definition's maximum stack.
                        item.quantity = Mathf.Clamp(p.quantity, 1, Mathf.Max(1, def.maxStack));
                    }
                    bool stored = false;
                    // Goes to the bag only if the whole stack fits; otherwise the stash is tried.
                    if (pc.Inventory != null && pc.Inventory.RoomFor(item) >= item.quantity)
                        stored = pc.Inventory.TryAdd(item);
                    else if (StashSystem.Store(item))
                    {
                        stored = true;
                        if (hud != null) hud.Notify("Çantan dolu: hediye sandığa kondu.", UITheme.GoldBright);
                    }
                    if (!stored)
                    {
                        if (hud != null) hud.Notify("Çantan ve sandığın dolu; yer açınca hediyeni alabilirsin.", new Color(1f, 0.6f, 0.4f));
                        return false;
                    }
                    if (hud != null) hud.NotifyLoot(item);
                    return true;
                }
                case "gold":
                {
                    // Amounts above int.MaxValue are capped rather than wrapped.
                    int g = (int)Math.Min(p.amount, int.MaxValue);
                    pc.Inventory.AddGold(g);
                    if (hud != null) hud.NotifyGold(g);
                    return true;
                }
                case "xp":
                    pc.Stats.AddXp((int)Math.Min(p.amount, int.MaxValue));
                    return true;
                case "level":
                    // Each pass grants exactly the experience still missing for the next level,
                    // capped at level 40. For example, level 10 with target 12 takes two passes,
                    // and a player already at or above the target gets nothing.
                    while (pc.Stats.level < Mathf.Min(p.level, 40))
                        pc.Stats.AddXp(Mathf.Max(1, pc.Stats.XpToNext - pc.Stats.xp));
                    return true;
                default:
                    return true; // unknown kind: claim it and move on
            }
        }

        /// <summary>
        /// Only resets the mail timers and flags. The next Update runs the check and reports an
        /// empty mailbox.
        /// </summary>
        public static void CheckMailNow()
        {
            var hud = HUD.Instance;
            if (!Online)
            {
                if (hud != null) hud.Notify("Hediyeler için internet bağlantısı gerekli.", new Color(1f, 0.6f, 0.4f));
                return;
            }
            Instance.mailPrompted = false;
            Instance.notifyEmptyMail = true;
            Instance.nextMail = 0f;
        }

        // ---------------------------------------------------------------- account deletion

        /// <summary>
        /// Erases the account on the server and starts a fresh anonymous session right away, so a player who
        /// deletes by mistake still has a working (empty) account. Online only.
        /// </summary>
        public static void DeleteAccount(Action<bool, string> done)
        {
            if (!Enabled) { done(false, "Çevrimiçi özellikler bu sürümde kapalı."); return; }
            if (!Online)
            {
                // Both refusals reach the caller through the callback; no request is made.
                done(false, "Hesap silmek için internet bağlantısı gerekli. Bağlantın yoksa game-server.example/hesap-silme adresinden talep gönderebilirsin.");
                return;
            }
            Instance.StartCoroutine(Instance.DeleteAccountRoutine(done));
        }

        private IEnumerator DeleteAccountRoutine(Action<bool, string> done)
        {
            long result = 0;
            yield return Send("DELETE", "/api/me", null, true, (code, _) => result = code);
            // Only 204 counts as success. Code 0 means no response arrived, and any other status
            // is reported with its number.
            if (result != 204)
            {
                done(false, result == 0 ? "Sunucuya ulaşılamadı, lütfen tekrar dene."
                                        : $"Hesap silinemedi (hata {result}).");
                yield break;
            }
            Debug.Log("Online: account " + accountId + " deleted by the player");
            // Wipe everything that identifies this local copy, then start over with a brand-new anonymous account.
            token = null;
            accountId = null;
            for (int i = 0; i < 3; i++) SaveSystem.DeleteSlot(i);
            SaveSystem.ClaimedMail.Clear();
            // The device id and secret are removed too, so the Login below generates new ones and
            // the server creates a different account.
            foreach (var k in new[] { "ros_device_id", "ros_device_secret", "ros_account_id", "ros_seen_announcement" })
                PlayerPrefs.DeleteKey(k);
            PlayerPrefs.Save();
            try { if (File.Exists(StatePath)) File.Delete(StatePath); } catch { }
            state = null;
            // Reloading from a deleted file gives fresh three-slot state with an empty accountId,
            // so the following login resets it for the new account.
            LoadState();
            pendingAnnouncements.Clear();
            // The caller is told of success before the new login finishes. If that login fails,
            // play continues signed out and Update's reconnect retries.
            done(true, null);
            yield return Login();
        }

        // ---------------------------------------------------------------- transport

        private IEnumerator Send(string method, string path, string body, bool auth, Action<long, string> done, bool retried = false)
        {
            long code;
            string text;
            // Each request has a 10-second timeout; a JSON body is sent as UTF-8 with its content
            // type set.
            using (var req = new UnityWebRequest((Environment.GetEnvironmentVariable("ROS_SERVER_URL") ?? BaseUrl) + path, method))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                if (body != null)
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                    req.SetRequestHeader("Content-Type", "application/json");
                }
                // The token is attached only when auth is requested and a token exists; otherwise
                // the request goes out without it.
                if (auth && token != null) req.SetRequestHeader("Authorization", "Bearer " + token);
                req.timeout = 10;
                yield return req.SendWebRequest();
                // Transport failures are mapped to code 0, which the reachability checks rely on.
                bool net = req.result == UnityWebRequest.Result.ConnectionError ||
                           req.result == UnityWebRequest.Result.DataProcessingError;
                // Connection and data-processing errors become code 0. HTTP error statuses keep
                // their real code.
                code = net ? 0 : req.responseCode;
                text = req.downloadHandler != null ? req.downloadHandler.text : null;
            }
            if (code == 0)
            {
                reachable = false;
                // After a transport failure the next reconnect attempt comes in 30 seconds instead
                // of the usual two minutes.
                nextReconnect = Time.unscaledTime + 30f;
            }
            else
            {
                reachable = true;
            }
            // On a 401 the token is dropped and login runs once. The request is then replayed with
            // retried set, so a second 401 is passed to the caller instead of looping. If login
            // fails, the original 401 is reported.
            if (auth && code == 401 && !retried)
            {
                token = null;
                yield return Login();
                if (banned && BootDone) StartCoroutine(BlockBanned());
                if (token != null)
                {
                    yield return Send(method, path, body, auth, done, true);
                    yield break;
                }
            }
            // Only a 403 whose body carries the banned marker is treated as a ban. The caller
            // still gets the response before the block.
            if (auth && code == 403 && text != null && text.Contains("\"banned\""))
            {
                OnBanned(text);
                done(code, text);
                // During boot the block screen is shown by BootRoutine or Reconnect instead, so it
                // is started here only afterwards.
                if (BootDone) StartCoroutine(BlockBanned());
                yield break;
            }
            done(code, text);
        }

        private static T Parse<T>(string json) where T : class
        {
            // Empty input and JSON that does not parse both become null, so callers only need a
            // null check.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Online: bad JSON (" + typeof(T).Name + "): " + e.Message);
                return null;
            }
        }

        private static T ParseList<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json)) return null;
            // JsonUtility cannot read a top-level array, so the array is wrapped as the items
            // field of an object before parsing.
            return Parse<T>("{\"items\":" + json + "}");
        }

        // ---------------------------------------------------------------- wire types

        [Serializable] private class VersionInfo { public string latestVersion, minVersion, downloadUrl, notes, maintenanceMessage; public bool mustUpdate, updateAvailable, maintenance; }
        [Serializable] private class GuestLogin { public string deviceId, deviceSecret, platform, clientVersion; }
        [Serializable] private class LoginResult { public string accountId, token; public bool isNew; }
        [Serializable] private class ErrorResult { public string error, reason, until; }
        [Serializable] private class CharacterRow { public int slot, revision; public string name; public int level; }
        /// <summary>
        /// Lists are pre-initialized so that code reading the server list never meets a null items
        /// list.
        /// </summary>
        [Serializable] private class CharacterList { public List<CharacterRow> items = new List<CharacterRow>(); }
        [Serializable] private class CharacterSave { public int slot, revision; public string saveJson; }
        [Serializable] private class SaveUpload { public int baseRevision; public string saveJson; public List<string> claimedMail = new List<string>(); }
        [Serializable] private class UploadResult { public int slot, revision; }
        [Serializable] private class Conflict { public string error; public int serverRevision; public string saveJson; }
        [Serializable] private class ClaimedOnly { public List<string> claimedMail = new List<string>(); }
        [Serializable] private class Announcement { public int id; public string title; public string body; }
        [Serializable] private class AnnouncementList { public List<Announcement> items = new List<Announcement>(); }
        [Serializable] public class MailPayload { public string defId; public int rarity, itemLevel, upgrades, sockets, quantity, level; public long amount; public List<string> gems = new List<string>(); }
        /// <summary>
        /// A slot of -1 means the gift is meant for any character on the account.
        /// </summary>
        [Serializable] public class Mail { public string id, kind, title, message; public int slot = -1; public MailPayload payload = new MailPayload(); }
        [Serializable] private class MailList { public List<Mail> items = new List<Mail>(); }

        /// <summary>
        /// revision is the last server revision this slot is known to match. dirty means the local
        /// save still needs uploading, and pendingDelete means a server delete is queued.
        /// </summary>
        [Serializable] private class SlotState { public int revision; public bool dirty, pendingDelete, rejected; }
        /// <summary>
        /// An empty accountId matches no server account, so the first login after creating the
        /// state always resets it.
        /// </summary>
        [Serializable] private class SyncState { public SlotState[] slots; public string accountId = ""; }
    }
}
