/*
 * Opens one WASAPI capture per requested source and turns each capture's buffers into floats added
 * to its own SoundSource. A source that fails to open is left out and recorded in Problem, so the
 * recording goes on without it. After Start, the recorder calls Take repeatedly for 16-bit frames
 * drawn from all sources. Stop halts the captures and Dispose releases them.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;
using Ralrorex.Media.Core;
using Ralrorex.Shared;

namespace Ralrorex.Media.App.Services;

/// <summary>
/// The sound going into a recording, recorded separately from the video: one capture from WASAPI per source — what the
/// computer plays (loopback) and the microphone.
/// </summary>
internal sealed class RecordingSound : IDisposable
{
    private readonly List<(WasapiCapture Capture, SoundSource Source, string Name)> _devices = new();

    public RecordingSound(bool systemSound, bool microphone)
    {
        if (systemSound) Open(() => new WasapiLoopbackCapture(), "the computer's sound");
        // The microphone is the default capture endpoint for the communications role; the
        // enumerator is disposed once the device has been taken from it.
        if (microphone) Open(() => { using var enumerator = new MMDeviceEnumerator(); return new WasapiCapture(enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)); }, "the microphone");
    }

    /// <summary>Whether anything will come (a sound that could not be opened falls back to the video alone, instead of failing it).</summary>
    public bool HasDevices => _devices.Count > 0;

    /// <summary>Why a sound fell out, for the person to be told (null until one does).</summary>
    public string? Problem { get; private set; }

    public void Start()
    {
        foreach (var device in _devices)
        {
            try { device.Capture.StartRecording(); }
            catch (Exception ex) { Warn("Recording " + device.Name + " could not start", ex); }
        }
    }

    /// <summary>The next <paramref name="frames"/> of the mix, as 16 bit PCM.</summary>
    public byte[] Take(int frames)
    {
        return SoundSource.MixPcm16(frames, System.Linq.Enumerable.Select(_devices, d => d.Source));
    }

    public void Stop()
    {
        foreach (var device in _devices)
            try { device.Capture.StopRecording(); } catch (Exception ex) { Log.Warn("Recording: stopping a sound device failed", ex); }
    }

    public void Dispose()
    {
        Stop();
        foreach (var device in _devices) device.Capture.Dispose();
        // Clearing the list leaves HasDevices false after disposal.
        _devices.Clear();
    }

    private void Open(Func<WasapiCapture> create, string name)
    {
        try
        {
            var capture = create();
            var format = capture.WaveFormat;
            // Samples count as float when the format says IEEE float directly or through an
            // extensible format's subtype; otherwise they are read as integers of BitsPerSample.
            bool isFloat = format.Encoding is WaveFormatEncoding.IeeeFloat
                           || (format is WaveFormatExtensible extensible && extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
            // Each source is given the device's own sample rate and channel count.
            var source = new SoundSource(format.SampleRate, format.Channels, 1.0);
            capture.DataAvailable += (_, e) =>
            {
                // This runs on the capture's thread. Only the BytesRecorded part of the buffer
                // holds new data, and a conversion error is reported rather than escaping into
                // NAudio.
                try { if (e.BytesRecorded > 0) source.Add(SoundSource.ToFloats(e.Buffer.AsSpan(0, e.BytesRecorded), isFloat, format.BitsPerSample)); }
                catch (Exception ex) { Warn("Recording " + name + " failed", ex); }
            };
            capture.RecordingStopped += (_, e) => { if (e.Exception is not null) Warn("Recording " + name + " stopped", e.Exception); };
            _devices.Add((capture, source, name));
            Log.Info($"Recording sound: {name} {format.SampleRate} Hz, {format.Channels} ch, {format.BitsPerSample} bit{(isFloat ? " float" : string.Empty)}");
        }
        catch (Exception ex)
        {
            // No microphone, or another program holds the sound card: the video is still recorded, without this sound
            Warn("There is no " + name.Replace("the ", string.Empty) + " to record", ex);
        }
    }

    private void Warn(string message, Exception ex)
    {
        Log.Warn("Recording: " + message, ex);
        // Only the first problem is kept for the person; later ones are only logged.
        Problem ??= message + " (" + ex.Message + ") — the video was recorded without it.";
    }
}
