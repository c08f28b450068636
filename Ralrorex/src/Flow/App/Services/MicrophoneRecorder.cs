/*
 * Captures one microphone stream at a time as 16-bit mono PCM at AudioAnalysis.SampleRate. Each
 * buffer's samples are scaled to floats in -1..1 and appended to a shared list under a lock. Start
 * stops any earlier capture and sets the sample cap. Stop detaches the device, then hands back and
 * clears what was gathered.
 */
using NAudio.Wave;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;

namespace Ralrorex.Flow.App.Services;

/// Captures the microphone as 16 kHz mono float samples, keeping a live level.
internal sealed class MicrophoneRecorder : IDisposable
{
    private WaveInEvent? _device;
    private readonly object _gate = new();
    private readonly List<float> _samples = new(AudioAnalysis.SampleRate * 30);
    private int _maxSamples;

    /// Raised from the audio thread with the level (0..1) of the latest buffer.
    public event Action<float>? Level;

    public bool IsRecording => this._device is not null;

    public static IReadOnlyList<string> ListDevices()
    {
        List<string> names = [];
        for (int index = 0; index < WaveInEvent.DeviceCount; index++)
        {
            names.Add(WaveInEvent.GetCapabilities(index).ProductName);
        }
        return names;
    }

    public void Start(int deviceNumber, int maxSeconds)
    {
        this.Stop();
        lock (this._gate)
        {
            this._samples.Clear();
            // The cap is never below five seconds: maxSeconds 2 gives 5 × SampleRate samples.
            this._maxSamples = AudioAnalysis.SampleRate * Math.Max(5, maxSeconds);
        }

        // A device number past DeviceCount falls back to -1 rather than failing.
        WaveInEvent device = new()
        {
            DeviceNumber = deviceNumber < WaveInEvent.DeviceCount ? deviceNumber : -1,
            WaveFormat = new WaveFormat(AudioAnalysis.SampleRate, 16, 1),
            BufferMilliseconds = 30,
            NumberOfBuffers = 4,
        };
        device.DataAvailable += this.OnData;
        device.RecordingStopped += (_, eventArgs) =>
        {
            if (eventArgs.Exception is not null)
            {
                Log.Error("Microphone stopped with an error", eventArgs.Exception);
            }
        };
        try
        {
            device.StartRecording();
        }
        catch
        {
            // A device that fails to start is disposed and never stored, so IsRecording stays
            // false.
            device.Dispose();
            throw;
        }
        this._device = device;
    }

    public float[] Stop()
    {
        WaveInEvent? device = this._device;
        // The field is cleared before stopping, so IsRecording reads false at once and a second
        // Stop does nothing to the device.
        this._device = null;
        if (device is not null)
        {
            try
            {
                device.StopRecording();
            }
            catch (Exception error)
            {
                Log.Warn("StopRecording failed", error);
            }
            device.DataAvailable -= this.OnData;
            device.Dispose();
        }

        lock (this._gate)
        {
            float[] result = this._samples.ToArray();
            this._samples.Clear();
            return result;
        }
    }

    public void Dispose() => this.Stop();

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Two bytes per 16-bit sample; an odd trailing byte is ignored.
        int count = e.BytesRecorded / 2;
        double sumSquares = 0;
        lock (this._gate)
        {
            for (int index = 0; index < count; index++)
            {
                short sample = BitConverter.ToInt16(e.Buffer, index * 2);
                float value = sample / 32768f;
                sumSquares += value * value;
                // Samples past the cap are dropped, but they still count toward the level.
                if (this._samples.Count < this._maxSamples)
                {
                    this._samples.Add(value);
                }
            }
        }

        if (count > 0)
        {
            double rms = Math.Sqrt(sumSquares / count);
            // Flooring at 1e-6 keeps silence from taking the log of zero.
            double db = 20 * Math.Log10(Math.Max(rms, 1e-6));
            // Maps -60..-10 dB onto 0..1: an rms of 0.01 is -40 dB, giving 0.4.
            this.Level?.Invoke((float)Math.Clamp((db + 60) / 50, 0, 1));
        }
    }
}
