/*
 * Holds the authored sound cues as one asset (Resources/AudioLibrary). Each entry names a key and
 * the clips that can play for it, with its volume, pitch range, throttle interval, voice priority
 * and voice cap; SoundManager reads them and falls back to its synth clips for missing keys.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>Authored sound cues by key.</summary>
    [CreateAssetMenu(menuName = "MMO/Audio Library")]
    public class AudioLibrary : ScriptableObject
    {
        [System.Serializable]
        public class Entry
        {
            public string key;
            public AudioClip[] clips;
            public float volume = 1f;
            public float pitchMin = 1f;
            public float pitchMax = 1f;
            /// <summary>Seconds that must pass before the same key plays again.</summary>
            public float minInterval = 0.05f;
            public int priority = 1;
            public int maxVoices = 4;
        }

        public Entry[] entries;
    }
}
