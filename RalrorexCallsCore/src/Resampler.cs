namespace Ralrorex.Calls.Core;

/// <summary>
/// Streaming converter from interleaved float audio at any rate and channel count to mono at
/// <c>outRate</c> (16 kHz for Whisper): channels are averaged, then samples are linearly
/// interpolated. The position and the last sample carry over between blocks, so blocks of any
/// size join without a click or a lost sample.
/// </summary>
public sealed class Resampler
{
    private readonly int _channels;
    private readonly double _step;
    private double _position;   // next output position, in input samples, relative to the block start
    private float _previous;    // the previous block's last mono sample (index -1)

    public Resampler(int inRate, int channels, int outRate)
    {
        if (inRate <= 0 || outRate <= 0 || channels <= 0) throw new ArgumentOutOfRangeException(nameof(inRate));
        _channels = channels;
        _step = (double)inRate / outRate;
    }

    /// <summary>One block of interleaved samples in, the mono samples it completes out; a trailing
    /// partial frame is dropped.</summary>
    public float[] Process(ReadOnlySpan<float> interleaved)
    {
        var frames = interleaved.Length / _channels;
        if (frames == 0) return [];

        var mono = new float[frames];
        for (int f = 0, i = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < _channels; c++) sum += interleaved[i++];
            mono[f] = sum / _channels;
        }

        var output = new List<float>((int)(frames / _step) + 2);
        var p = _position;
        while (p <= frames - 1)
        {
            var index = (int)Math.Floor(p);
            var frac = (float)(p - index);
            var a = index < 0 ? _previous : mono[index];
            var b = index + 1 < frames ? mono[index + 1] : a;
            output.Add(a + (b - a) * frac);
            p += _step;
        }
        _position = p - frames;
        _previous = mono[frames - 1];
        return [.. output];
    }

    /// <summary>Little-endian signed 16-bit samples as floats in -1..1.</summary>
    public static float[] FromPcm16(ReadOnlySpan<byte> pcm)
    {
        var samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)(pcm[2 * i] | (pcm[2 * i + 1] << 8)) / 32768f;
        return samples;
    }
}
