/*
 * Synthesizes the looping zone music that SoundManager plays. A Job renders one mood's loop
 * (mono, 22050 Hz) into Data a slice at a time, so SoundManager can spread the work over frames.
 * Each mood has its own key, scale, tempo and voices: a pad holding the chord of each bar, a
 * plucked melody picked from the scale by a seeded generator, and a soft bass on the root.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>Procedural music loops, one per mood.</summary>
    public static class ProceduralMusic
    {
        const int Rate = 22050;
        const int Bars = 8;

        /// <summary>Renders one mood's loop in slices.</summary>
        public class Job
        {
            public float[] Data { get; }
            public int Length => Data.Length;

            readonly float root, beat, padLevel, pluckLevel;
            readonly int[] scale, chords;
            readonly int[] melody;
            int done;

            public Job(string mood)
            {
                // root Hz, beats per minute, scale steps, chord roots per bar (scale degrees)
                float bpm;
                switch (mood)
                {
                    case "dungeon": root = 110f; bpm = 62f; scale = Minor; chords = new[] { 0, 0, 5, 4 }; padLevel = 0.5f; pluckLevel = 0.18f; break;
                    case "desert": root = 146.8f; bpm = 84f; scale = new[] { 0, 1, 4, 5, 7, 8, 10 }; chords = new[] { 0, 1, 0, 6 }; padLevel = 0.35f; pluckLevel = 0.3f; break;
                    case "frost": root = 164.8f; bpm = 70f; scale = new[] { 0, 2, 4, 7, 9 }; chords = new[] { 0, 3, 1, 4 }; padLevel = 0.45f; pluckLevel = 0.25f; break;
                    case "ash": root = 98f; bpm = 96f; scale = new[] { 0, 1, 3, 5, 6, 8, 10 }; chords = new[] { 0, 1, 0, 4 }; padLevel = 0.4f; pluckLevel = 0.3f; break;
                    case "marsh": root = 123.5f; bpm = 66f; scale = Minor; chords = new[] { 0, 2, 5, 4 }; padLevel = 0.45f; pluckLevel = 0.2f; break;
                    case "village": root = 196f; bpm = 92f; scale = new[] { 0, 2, 4, 5, 7, 9, 11 }; chords = new[] { 0, 3, 4, 0 }; padLevel = 0.3f; pluckLevel = 0.35f; break;
                    case "boss": root = 82.4f; bpm = 132f; scale = new[] { 0, 1, 3, 5, 7, 8, 11 }; chords = new[] { 0, 5, 1, 4 }; padLevel = 0.45f; pluckLevel = 0.35f; break;
                    default: root = 130.8f; bpm = 78f; scale = Minor; chords = new[] { 0, 5, 2, 4 }; padLevel = 0.4f; pluckLevel = 0.28f; break; // wilds
                }
                beat = 60f / bpm;
                Data = new float[Mathf.RoundToInt(Bars * 4 * beat * Rate)];
                // Eighth-note melody; -1 is a rest. Seeded by the mood, so a mood always sounds the same.
                int seed = 0;
                foreach (char c in mood ?? "") seed = seed * 31 + c;
                var rng = new System.Random(seed & 0x7fffffff);
                melody = new int[Bars * 8];
                for (int i = 0; i < melody.Length; i++) melody[i] = rng.NextDouble() < 0.35 ? -1 : rng.Next(0, scale.Length + 3);
            }

            static readonly int[] Minor = { 0, 2, 3, 5, 7, 8, 10 };

            /// <summary>Renders up to maxSamples more samples; true once the loop is complete.</summary>
            public bool Step(int maxSamples)
            {
                int end = Mathf.Min(Data.Length, done + Mathf.Max(1, maxSamples));
                for (int i = done; i < end; i++) Data[i] = Sample(i / (float)Rate);
                done = end;
                return done >= Data.Length;
            }

            float Hz(int degree)
            {
                int oct = degree >= 0 ? degree / scale.Length : -1;
                int step = scale[((degree % scale.Length) + scale.Length) % scale.Length] + 12 * oct;
                return root * Mathf.Pow(2f, step / 12f);
            }

            float Sample(float t)
            {
                float barLen = beat * 4f;
                int bar = (int)(t / barLen);
                float inBar = t - bar * barLen;
                int chord = chords[bar % chords.Length];
                // Pad: the chord's three tones, swelling in and out over the bar.
                float swell = Mathf.Sin(Mathf.PI * inBar / barLen);
                float pad = (Sine(t, Hz(chord)) + Sine(t, Hz(chord + 2)) * 0.8f + Sine(t, Hz(chord + 4)) * 0.6f) * swell * padLevel * 0.3f;
                // Bass on each beat.
                float inBeat = t % beat;
                float bass = Sine(t, Hz(chord) * 0.5f) * Mathf.Exp(-inBeat * 3f) * 0.35f;
                // Plucked melody on eighths.
                float eighth = beat * 0.5f;
                int n = Mathf.Min(melody.Length - 1, (int)(t / eighth));
                float inNote = t - n * eighth;
                float pluck = melody[n] < 0 ? 0f : (Sine(t, Hz(melody[n] + scale.Length)) + Sine(t, Hz(melody[n] + scale.Length) * 2f) * 0.25f) * Mathf.Exp(-inNote * 6f) * pluckLevel;
                // Short fades at both ends so the loop point does not click.
                float total = Data.Length / (float)Rate;
                float edge = Mathf.Clamp01(Mathf.Min(t, total - t) / 0.05f);
                return Mathf.Clamp((pad + bass + pluck) * 0.6f * edge, -1f, 1f);
            }

            static float Sine(float t, float f) => Mathf.Sin(2f * Mathf.PI * f * t);
        }
    }
}
