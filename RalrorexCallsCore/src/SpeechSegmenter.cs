using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Calls.Core;

/// <summary>
/// Cuts a 16 kHz mono stream into utterances by its energy, in 20 ms frames. An utterance starts at
/// the first frame above the threshold, with about 200 ms of the sound before it (pre-roll, so the
/// first syllable is not clipped), and ends after <c>pauseMs</c> of quiet or at <c>maxSeconds</c>.
/// One with less than <c>minSpeechMs</c> of loud frames (a cough, a click) is dropped.
/// </summary>
public sealed class SpeechSegmenter
{
    private const int Frame = AudioAnalysis.SampleRate / 50;   // 20 ms
    private const int PreRollFrames = 10;                      // 200 ms

    private readonly float _threshold;
    private readonly int _pauseFrames;
    private readonly int _maxSamples;
    private readonly int _minSpeechFrames;
    private readonly Queue<float[]> _preRoll = new();
    private readonly List<float> _utterance = [];
    private readonly float[] _partial = new float[Frame];
    private int _partialCount;
    private int _loudFrames;
    private int _quietFrames;

    /// <param name="sensitivity">0 to 1; 0.5 puts the threshold at Talk Flow's silence level, each
    /// half step up halves it.</param>
    public SpeechSegmenter(double sensitivity, int pauseMs, int maxSeconds = 9, int minSpeechMs = 300)
    {
        _threshold = (float)(AudioAnalysis.SilenceRms * Math.Pow(4, 0.5 - Math.Clamp(sensitivity, 0, 1)));
        _pauseFrames = Math.Max(1, pauseMs / 20);
        _maxSamples = maxSeconds * AudioAnalysis.SampleRate;
        _minSpeechFrames = minSpeechMs / 20;
    }

    /// <summary>The last frame's loudness, 0 (-60 dBFS or less) to 1 (full scale).</summary>
    public double Level { get; private set; }

    /// <summary>An utterance is being collected.</summary>
    public bool InSpeech { get; private set; }

    /// <summary>Feeds samples; returns the utterances they completed, oldest first.</summary>
    public IReadOnlyList<float[]> Push(float[] mono16k)
    {
        List<float[]>? done = null;
        var offset = 0;
        while (offset < mono16k.Length)
        {
            var n = Math.Min(Frame - _partialCount, mono16k.Length - offset);
            Array.Copy(mono16k, offset, _partial, _partialCount, n);
            _partialCount += n;
            offset += n;
            if (_partialCount < Frame) break;
            _partialCount = 0;
            if (OnFrame(_partial.ToArray()) is { } utterance) (done ??= []).Add(utterance);
        }
        return done ?? (IReadOnlyList<float[]>)[];
    }

    /// <summary>The utterance in progress, if it has enough speech; the segmenter starts over.</summary>
    public float[]? Flush()
    {
        var utterance = InSpeech ? Finish() : null;
        _preRoll.Clear();
        _partialCount = 0;
        return utterance;
    }

    private float[]? OnFrame(float[] frame)
    {
        var rms = AudioAnalysis.Rms(frame);
        Level = rms <= 0 ? 0 : Math.Clamp((20 * Math.Log10(rms) + 60) / 60, 0, 1);
        var loud = rms >= _threshold;

        if (!InSpeech)
        {
            if (!loud)
            {
                _preRoll.Enqueue(frame);
                if (_preRoll.Count > PreRollFrames) _preRoll.Dequeue();
                return null;
            }
            InSpeech = true;
            foreach (var f in _preRoll) _utterance.AddRange(f);
            _preRoll.Clear();
        }

        _utterance.AddRange(frame);
        if (loud) { _loudFrames++; _quietFrames = 0; }
        else _quietFrames++;

        if (_quietFrames >= _pauseFrames)
        {
            // The pause itself is not sent, apart from a pre-roll's length of it.
            var trim = Math.Max(0, _quietFrames - PreRollFrames) * Frame;
            _utterance.RemoveRange(_utterance.Count - trim, trim);
            return Finish();
        }
        if (_utterance.Count >= _maxSamples)
        {
            // Cut at the cap; the speaker is still talking, so the next utterance starts at once.
            var utterance = Finish();
            InSpeech = true;
            return utterance;
        }
        return null;
    }

    private float[]? Finish()
    {
        var utterance = _loudFrames >= _minSpeechFrames ? _utterance.ToArray() : null;
        _utterance.Clear();
        _loudFrames = 0;
        _quietFrames = 0;
        InSpeech = false;
        return utterance;
    }
}
