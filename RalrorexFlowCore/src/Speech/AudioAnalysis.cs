/*
 * Provides helpers for audio held as float sample arrays at the fixed SampleRate: RMS loudness,
 * speech detection, silence trimming, peak normalization and zero padding. ContainsSpeech and
 * TrimSilence both score 320-sample windows with Rms against SilenceRms. The array methods return
 * either the input array unchanged or a new array.
 */
namespace Ralrorex.Flow.Core.Speech
{
    public static class AudioAnalysis
    {
        public const int SampleRate = 16000;
        public const double MinSpeechSeconds = 0.3;
        public const float SilenceRms = 0.0063f;

        /// <summary>
        /// For example, 8000 samples give 0.5 seconds.
        /// </summary>
        public static double Seconds(int sampleCount) => sampleCount / (double)SampleRate;

        public static float Rms(System.ReadOnlySpan<float> samples)
        {
            if (samples.IsEmpty) return 0f;
            double sum = 0;
            // Squares are summed into a double, so long inputs keep their precision in the total.
            foreach (var s in samples) sum += s * s;
            return (float)System.Math.Sqrt(sum / samples.Length);
        }

        // Window-based detection (no DSP framework dependency). Sustained frames
        // only — a single click/pop must not count as speech.
        public static bool ContainsSpeech(System.ReadOnlySpan<float> samples)
        {
            const int win = 320;            // 20 ms
            int loud = 0;
            // A trailing partial window is never scored, so input shorter than 320 samples always
            // returns false.
            for (int i = 0; i + win <= samples.Length; i += win)
                if (Rms(samples.Slice(i, win)) >= SilenceRms && ++loud >= 8)
                    return true;            // 160 ms of speech-level activity
            return false;
        }

        // Strip leading/trailing silence, keeping a little natural padding so
        // word edges are not clipped.
        public static float[] TrimSilence(float[] samples, int padMs = 250)
        {
            const int win = 320;
            int first = -1, last = -1;
            for (int i = 0; i + win <= samples.Length; i += win)
                if (Rms(samples.AsSpan(i, win)) >= SilenceRms)
                {
                    if (first < 0) first = i;
                    // last is an exclusive end index, one past the loud window.
                    last = i + win;
                }
            // With no loud window at all, the input array comes back untouched.
            if (first < 0) return samples;

            // The default 250 ms becomes 4000 samples.
            int pad = SampleRate * padMs / 1000;
            int start = System.Math.Max(0, first - pad);
            int end = System.Math.Min(samples.Length, last + pad);
            return start == 0 && end == samples.Length ? samples : samples[start..end];
        }

        public static float[] Normalize(float[] samples, float targetPeak = 0.9f, float maxGain = 8f)
        {
            float peak = 0;
            foreach (var s in samples) peak = System.Math.Max(peak, System.Math.Abs(s));
            if (peak <= 0f || peak >= 0.5f) return samples; // silence, or already healthy
            // For example, a peak of 0.05 asks for a gain of 18, which is capped at 8.
            float gain = System.Math.Min(targetPeak / peak, maxGain);

            var output = new float[samples.Length];
            for (int i = 0; i < samples.Length; i++)
                output[i] = System.Math.Clamp(samples[i] * gain, -1f, 1f);
            return output;
        }

        // Append trailing silence after the recorded audio.
        public static float[] PadEnd(float[] samples, int ms = 300)
        {
            // The default 300 ms adds 4800 zero samples.
            var output = new float[samples.Length + SampleRate * ms / 1000];
            samples.CopyTo(output, 0);
            return output;
        }

        // Zero-padded to at least minSeconds, with the audio centred.
        public static float[] PadToMinimum(float[] samples, double minSeconds = 1.1)
        {
            int minSamples = (int)(SampleRate * minSeconds);
            if (samples.Length >= minSamples) return samples;

            var output = new float[minSamples];
            // For example, 10000 samples padded to 17600 start at offset 3800. With an odd gap,
            // integer division puts the extra zero at the end.
            System.Array.Copy(samples, 0, output, (minSamples - samples.Length) / 2, samples.Length);
            return output;
        }
    }
}
