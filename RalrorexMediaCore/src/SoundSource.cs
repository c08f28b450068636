namespace Ralrorex.Media.Core;

/// <summary>
/// A growing buffer of one audio source, kept at the recording's sample rate and turned into the
/// interleaved stereo the encoder needs. Any input format is accepted and converted: capture rates
/// differ between machines (44.1 and 48 kHz both appear) and bit depth is not guaranteed.
/// </summary>
public sealed class SoundSource
{
    /// <summary>
    /// Every source is resampled to this rate, so buffers from different devices line up frame by
    /// frame.
    /// </summary>
    public const int Rate = 48000;
    private readonly object _lock = new();
    private readonly Queue<float> _queue = new();
    private readonly int _channels;
    private readonly double _step;
    private readonly int _limit;
    /// <summary>
    /// Starting at 1 makes the first frame emit one output sample equal to that frame, since _last
    /// is seeded from it.
    /// </summary>
    private double _position = 1d;
    private float _lastLeft, _lastRight;
    private bool _started;

    public SoundSource(int inputRate, int channels, double maxSeconds = 1d)
    {
        if (inputRate <= 0 || channels <= 0) throw new ArgumentOutOfRangeException(nameof(inputRate));
        _channels = channels;
        // The source advance per output frame: 44100 input gives 0.91875, so about 1.088 output
        // frames are produced per input frame.
        _step = inputRate / (double)Rate;
        // The limit counts floats, two per stereo frame; the default of 1 s means 96000 floats.
        _limit = (int)(Rate * maxSeconds) * 2;
    }

    /// <summary>Frames currently waiting.</summary>
    public int Available { get { lock (_lock) return _queue.Count / 2; } }

    /// <summary>Add interleaved floats in the source format (any channel count ≥ 1).</summary>
    public void Add(ReadOnlySpan<float> interleaved)
    {
        // A trailing partial frame is ignored; channels beyond the second are dropped.
        var frames = interleaved.Length / _channels;
        if (frames == 0) return;
        lock (_lock)
        {
            for (var i = 0; i < frames; i++)
            {
                var left = interleaved[i * _channels];
                // Mono is copied to both sides.
                var right = _channels > 1 ? interleaved[i * _channels + 1] : left;
                if (!_started) { _lastLeft = left; _lastRight = right; _started = true; }

                // linear interpolation between the two source frames this output frame falls between
                while (_position <= 1d)
                {
                    var frac = (float)_position;
                    _queue.Enqueue(_lastLeft + ((left - _lastLeft) * frac));
                    _queue.Enqueue(_lastRight + ((right - _lastRight) * frac));
                    _position += _step;
                }
                // Carries the fraction into the next input frame so the resampling stays
                // continuous across Add calls.
                _position -= 1d;
                _lastLeft = left; _lastRight = right;
            }
            // keep a bounded window: if one source produces faster than the clock, drop its oldest sound
            while (_queue.Count > _limit) _queue.Dequeue();
        }
    }

    /// <summary>Mix up to <paramref name="frames"/> of this source into stereo floats, additively.</summary>
    public int MixInto(Span<float> mix, int frames)
    {
        lock (_lock)
        {
            // If the queue is short, this returns fewer frames and the rest of the mix for this
            // source stays silent.
            var available = Math.Min(frames, _queue.Count / 2);
            // Adds onto mix rather than overwriting, so several sources sum; mix must hold at
            // least frames*2 floats.
            for (var i = 0; i < available * 2; i++) mix[i] += _queue.Dequeue();
            return available;
        }
    }

    /// <summary>Convert raw bytes in the source's format into floats.</summary>
    public static float[] ToFloats(ReadOnlySpan<byte> bytes, bool isFloat, int bitsPerSample)
    {
        if (isFloat && bitsPerSample == 32)
        {
            var floats = new float[bytes.Length / 4];
            for (var i = 0; i < floats.Length; i++) floats[i] = BitConverter.ToSingle(bytes.Slice(i * 4, 4));
            return floats;
        }
        switch (bitsPerSample)
        {
            case 16:
            {
                var floats = new float[bytes.Length / 2];
                for (var i = 0; i < floats.Length; i++)
                    floats[i] = (short)(bytes[i * 2] | (bytes[i * 2 + 1] << 8)) / 32768f;
                return floats;
            }
            case 24:
            {
                var floats = new float[bytes.Length / 3];
                for (var i = 0; i < floats.Length; i++)
                {
                    // Places the 24-bit little-endian sample in the top bytes, so the arithmetic
                    // shift right by 8 keeps its sign.
                    var value = bytes[i * 3] << 8 | bytes[i * 3 + 1] << 16 | bytes[i * 3 + 2] << 24;
                    floats[i] = (value >> 8) / 8388608f;
                }
                return floats;
            }
            case 32:
            {
                var floats = new float[bytes.Length / 4];
                for (var i = 0; i < floats.Length; i++) floats[i] = BitConverter.ToInt32(bytes.Slice(i * 4, 4)) / 2147483648f;
                return floats;
            }
            default:
                throw new NotSupportedException($"{bitsPerSample}-bit sound is not supported.");
        }
    }

    /// <summary>Mix several sources into one stereo PCM16 buffer of <paramref name="frames"/> frames.</summary>
    public static byte[] MixPcm16(int frames, IEnumerable<SoundSource> sources)
    {
        var mix = new float[frames * 2];
        foreach (var source in sources) source.MixInto(mix, frames);
        var bytes = new byte[frames * 4];
        for (var i = 0; i < mix.Length; i++)
        {
            // Summed sources can exceed ±1, so the value is clamped before the cast to avoid
            // wraparound.
            var sample = (short)Math.Clamp(mix[i] * 32767f, short.MinValue, short.MaxValue);
            bytes[i * 2] = (byte)sample; bytes[i * 2 + 1] = (byte)(sample >> 8);
        }
        return bytes;
    }
}
