// Stand-in for Unity: audio sources and clips. Written from the game's calls and Unity's documented behaviour.
using System;

namespace UnityEngine
{
    /// <summary>Sample data held in memory, interleaved by channel.</summary>
    public class AudioClip : Object
    {
        float[] data = new float[0];

        int samples, channels, frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] source, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start >= data.Length) return false;
            Array.Copy(source, 0, data, start, Math.Min(source.Length, data.Length - start));
            return true;
        }
    }

    /// <summary>Plays silently, but keeps time: isPlaying stays true for the clip's length (scaled by pitch) unless it loops.</summary>
    public class AudioSource : Behaviour
    {
        bool playing;
        float position;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => playing && isActiveAndEnabled;
        public float time { get => position; set => position = clip ? Mathf.Clamp(value, 0f, clip.length) : 0f; }

        public void Play() { playing = clip && clip.length > 0f; position = 0f; }
        public void Stop() { playing = false; position = 0f; }

        internal override void EngineUpdate()
        {
            if (!playing) return;
            if (!clip) { Stop(); return; }
            position += Time.unscaledDeltaTime * Mathf.Abs(pitch);
            if (position < clip.length) return;
            if (loop) position %= clip.length; else Stop();
        }
    }
}
