/*
 * Carries the player between zone scenes. The one instance survives scene loads. TravelTo saves the
 * character with the destination as its zone, keeps the arrival spawn id for the next Boot and
 * loads the scene behind a loading overlay. IsLoading stays true from then until the new scene's
 * GameManager has booted: into play (the player is spawned with input on) or into creation.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace MMO
{
    /// <summary>Persistent zone-travel singleton: pending spawn, loading state and overlay.</summary>
    public class ZoneManager : MonoBehaviour
    {
        public static ZoneManager Instance { get; private set; }

        /// <summary>True from TravelTo/FlashLoading until the destination has booted.</summary>
        public static bool IsLoading { get; private set; }

        /// <summary>The SpawnPoint id the next Boot places the player at; null for none.</summary>
        public static string PendingSpawnId { get; private set; }

        Canvas overlay;
        TextMeshProUGUI overlayText;
        /// <summary>Set by sceneLoaded, so a boot finished in the old scene does not end the load.</summary>
        bool sceneArrived;

        /// <summary>Creates the instance once; later calls do nothing.</summary>
        public static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("ZoneManager");
            DontDestroyOnLoad(go);
            go.AddComponent<ZoneManager>();
        }

        /// <summary>Returns the pending spawn id once and clears it.</summary>
        public static string ConsumePendingSpawn()
        {
            string id = PendingSpawnId;
            PendingSpawnId = null;
            return id;
        }

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDestroy()
        {
            if (Instance != this) return;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Instance = null;
            IsLoading = false;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode) { sceneArrived = true; }

        /// <summary>
        /// Saves the character into the destination zone first, so a null spawnId (village respawn)
        /// does not make Boot hop back to the old saved zone; then loads the scene.
        /// </summary>
        public void TravelTo(string scene, string spawnId, string displayName)
        {
            if (string.IsNullOrEmpty(scene)) return;
            FlashLoading(displayName);
            var player = PlayerController.Instance;
            if (player != null) SaveSystem.Save(player, scene, false);
            PendingSpawnId = spawnId;
            SceneManager.LoadScene(scene);
        }

        /// <summary>Shows the loading overlay only; the caller loads the scene itself.</summary>
        public void FlashLoading(string text)
        {
            IsLoading = true;
            sceneArrived = false;
            if (overlay == null)
            {
                overlay = UIFactory.CreateCanvas("LoadingOverlay", 500);
                DontDestroyOnLoad(overlay.gameObject);
                UIFactory.Stretch(UIFactory.Image(overlay.transform, "Shade", null, Color.black).rectTransform);
                overlayText = UIFactory.Text(overlay.transform, "Title", "", 54f, UITheme.Gold, TextAlignmentOptions.Center, true);
                UIFactory.Stretch(overlayText.rectTransform);
            }
            overlayText.text = string.IsNullOrEmpty(text) ? "Yükleniyor..." : text;
            overlay.gameObject.SetActive(true);
        }

        void Update()
        {
            if (!IsLoading || !sceneArrived) return;
            var gm = GameManager.Instance;
            bool booted = gm != null && (gm.InCreation || (PlayerController.Instance != null && PlayerController.Instance.inputEnabled));
            if (!booted) return;
            IsLoading = false;
            if (overlay != null) overlay.gameObject.SetActive(false);
        }
    }
}
