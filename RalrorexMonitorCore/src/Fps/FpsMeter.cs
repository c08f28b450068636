namespace Ralrorex.Monitor.Core.Fps;

/// <summary>Raw frame counts are cumulative; this turns consecutive samples into frames-per-second, smoothed.
/// The first sample and a process restart (counter reset) both read as NaN until the next clean interval.</summary>
public sealed class FpsMeter
{
    private long? _lastFrames;
    private double _lastSeconds;
    private double _fps = double.NaN;

    public double Fps => _fps;

    public double Update(long frames, double seconds)
    {
        // Needs a prior sample, time moving forward and a count that did not fall; otherwise no
        // rate is computed.
        if (_lastFrames is { } last && seconds > _lastSeconds && frames >= last)
        {
            // Example: 600 → 660 frames over 1.0 → 2.0 s gives 60 fps.
            var instant = (frames - last) / (seconds - _lastSeconds);
            // A change above half the current value is taken as is; e.g. at 60 fps, 100 replaces
            // it while 70 smooths to 67.
            _fps = double.IsNaN(_fps) || Math.Abs(instant - _fps) > _fps * 0.5 // big jump (game loading, alt-tab): don't smooth it away
                ? instant
                : _fps * 0.3 + instant * 0.7;
        }
        else if (_lastFrames is { } restart && frames < restart)
        {
            // Same time with an unchanged count keeps the previous fps; only a falling count
            // clears it.
            _fps = double.NaN; // process restarted / counter wrapped — wait for a clean interval
        }

        // Baseline always advances, so the sample after a reset measures from the new lower count.
        _lastFrames = frames;
        _lastSeconds = seconds;
        return _fps;
    }

    public void Reset()
    {
        _lastFrames = null;
        // _lastSeconds is kept; it is overwritten by the next Update before it is used.
        _fps = double.NaN;
    }
}
