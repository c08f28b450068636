/*
 * Runs one FFmpeg process that captures a screen area and, when sound devices opened, reads mixed
 * 16-bit PCM from a named pipe that this class writes to. Start creates the pipe, launches FFmpeg
 * with arguments from FfmpegCommand.Build, and waits for the pipe to connect. It then starts the
 * clock, the devices and a background sound thread. SoundLoop keeps the bytes sent in step with
 * that clock. Stop asks FFmpeg to finish, closes the pipe so the sound input ends, and waits for
 * the file; an unexpected exit is reported once through Failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Ralrorex.Media.Core;
using Ralrorex.Shared;

namespace Ralrorex.Media.App.Services;

/// <summary>
/// Records with FFmpeg: the screen and, when a sound is wanted, the PCM that WASAPI records going in through
/// a pipe. One encoder makes both, so the picture and the sound stay in step however long the recording runs. Ralrorex stops it
/// by writing "q" into its input, which makes the file finish properly.
/// </summary>
internal sealed class FfmpegRecorder : IRecorder, IDisposable
{
    private readonly Rectangle _area;
    private readonly string _path;
    private readonly int _fps;
    private readonly bool _cursor;
    private readonly string _ffmpeg;
    private readonly RecordingSound? _sound;
    private NamedPipeServerStream? _pipe;
    private Process? _process;
    private Thread? _soundThread;
    private volatile bool _running;
    private volatile bool _stopping;
    /// <summary>
    /// Frames written to the pipe so far; only the sound thread adds to it, and Stop reads it for
    /// the log.
    /// </summary>
    private long _soundFrames;
    private int _failed;                    // 1 once the owner has been told
    private readonly Stopwatch _clock = new();
    private readonly Queue<string> _messages = new();   // The last of what FFmpeg said, kept for the problem reports

    public FfmpegRecorder(string ffmpeg, Rectangle area, string path, int fps, bool cursor, bool systemSound, bool microphone)
    {
        _ffmpeg = ffmpeg;
        // H.264 into YUV 4:2:0 needs an even size, so there is not a line of black at the edge
        _area = IRecorder.EvenArea(area);
        _path = path;
        // The frame rate is held to 5–60, so 0 becomes 5 and 120 becomes 60.
        _fps = Math.Clamp(fps, 5, 60);
        _cursor = cursor;
        if (systemSound || microphone) _sound = new RecordingSound(systemSound, microphone);
    }

    public string Engine => "FFmpeg";
    public Rectangle Area => _area;
    public string Path => _path;
    public TimeSpan Elapsed => _clock.Elapsed;
    public string? Problem => _sound?.Problem;

    /// <summary>FFmpeg stopping by itself in the middle of a recording — the owner is told once.</summary>
    public event Action<string>? Failed;

    public void Start()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        string? soundPipe = null;
        if (_sound is { HasDevices: true })
        {
            string name = $"ralrorex-recording-{Environment.ProcessId}-{Guid.NewGuid():N}";
            // One instance, outgoing only, with a 1 MiB output buffer; it exists before FFmpeg
            // starts so FFmpeg can open it by its \\.\pipe\ path.
            _pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1 << 20);
            soundPipe = @"\\.\pipe\" + name;
        }

        string arguments = FfmpegCommand.Build(_area.X, _area.Y, _area.Width, _area.Height, _fps, _cursor, soundPipe, Ffmpeg.HasX264(_ffmpeg), _path);
        Log.Info("Recording (FFmpeg): " + _ffmpeg + " " + arguments);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(_ffmpeg, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            },
            EnableRaisingEvents = true
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lock (_messages)
            {
                // Only the last 12 non-blank stderr lines are kept; Messages reports the final
                // four of them.
                _messages.Enqueue(e.Data.Trim());
                while (_messages.Count > 12) _messages.Dequeue();
            }
        };
        process.Exited += (_, _) =>
        {
            // Stop sets _stopping before asking FFmpeg to quit, so a requested exit is not
            // reported as a failure.
            if (_stopping || !_running) return;
            _running = false;
            Log.Error("FFmpeg stopped by itself (exit code " + SafeExitCode(process) + "): " + Messages(), null);
            Fail("FFmpeg stopped: " + Messages());
        };
        process.Start();
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        _process = process;
        _running = true;

        if (_pipe is not null)
        {
            // FFmpeg opens the pipe as its second input; the sound starts leaving here only once it has.
            var connected = _pipe.WaitForConnectionAsync();
            // Polls every 20 ms for up to 15 s, leaving early if FFmpeg has already exited.
            var waited = Stopwatch.StartNew();
            while (!connected.IsCompleted && !process.HasExited && waited.Elapsed < TimeSpan.FromSeconds(15)) Thread.Sleep(20);
            if (!connected.IsCompleted)
            {
                Abort();
                throw new InvalidOperationException("FFmpeg did not start: " + Messages());
            }
            // The clock starts only once FFmpeg is reading the pipe, so the sound counted against
            // it begins at the moment the sound can flow.
            _clock.Start();
            _sound!.Start();
            _soundThread = new Thread(SoundLoop) { IsBackground = true, Name = "Ralrorex recording sound (FFmpeg)" };
            _soundThread.Start();
        }
        else _clock.Start();

        // Catches an FFmpeg that refused on the first millisecond with something the caller can show
        Thread.Sleep(600);
        if (process.HasExited)
        {
            _running = false;
            Abort();
            throw new InvalidOperationException("FFmpeg did not start: " + Messages());
        }
    }

    public void Stop()
    {
        var process = _process;
        if (process is null || _stopping) return;
        _stopping = true;
        _running = false;
        _clock.Stop();
        try
        {
            if (!process.HasExited)
            {
                // A 'q' on standard input makes FFmpeg finalise and close the file rather than
                // being killed mid-write.
                process.StandardInput.Write('q');
                process.StandardInput.Flush();
            }
        }
        catch (Exception ex) { Log.Warn("Recording: asking FFmpeg to finish failed", ex); }
        // The sound thread ends because _running is now false. The pipe is closed after it, so
        // FFmpeg sees the end of the sound input and can finish.
        _soundThread?.Join(3000);
        ClosePipe();
        _sound?.Stop();
        if (!process.WaitForExit(30_000))
        {
            Log.Error("FFmpeg did not finish in 30 s; stopping it", null);
            Abort();
            throw new InvalidOperationException("FFmpeg did not finish the file in time.");
        }
        // The parameterless wait also lets the redirected output events drain, so Messages holds
        // FFmpeg's last lines.
        process.WaitForExit();
        string code = SafeExitCode(process);
        long size = File.Exists(_path) ? new FileInfo(_path).Length : 0;
        Log.Info($"Recording finished (FFmpeg): exit code {code}, {size / 1024} KB, {_soundFrames / (double)SoundSource.Rate:0.0} s of sound, {_clock.Elapsed:mm\\:ss} → {_path}");
        // A file under 1 KB is treated as no video, even with exit code 0.
        if (size < 1024) throw new InvalidOperationException("FFmpeg saved no video: " + Messages());
    }

    public void Dispose()
    {
        // Errors from Stop are dropped here; Abort then kills FFmpeg if it is still running.
        try { Stop(); } catch { }
        Abort();
        _process?.Dispose();
        _sound?.Dispose();
    }

    /// <summary>Feeds FFmpeg the sound recorded for as long as the video has run: what is missing is silence, not a short file.</summary>
    private void SoundLoop()
    {
        try
        {
            while (_running)
            {
                var pipe = _pipe;
                if (pipe is null || !pipe.IsConnected) break;
                Thread.Sleep(40);
                // With 2.5 s elapsed and 2 s of frames already sent, count is half a second of
                // frames. One pass never sends more than one second, that is Rate frames.
                long shouldHave = (long)(_clock.Elapsed.TotalSeconds * SoundSource.Rate);
                int count = (int)Math.Min(SoundSource.Rate, shouldHave - _soundFrames);
                if (count <= 0) continue;
                byte[] pcm = _sound!.Take(count);
                pipe.Write(pcm, 0, pcm.Length);
                // Frames are counted as requested, not by the bytes Take returned, so the sound
                // length follows the clock.
                _soundFrames += count;
            }
        }
        catch (Exception ex) when (_stopping || !_running)
        {
            Log.Info("Recording: the sound pipe closed (" + ex.Message + ")");
        }
        catch (Exception ex)
        {
            Log.Error("Recording: sending the sound to FFmpeg failed", ex);
        }
    }

    private void ClosePipe()
    {
        try { _pipe?.Dispose(); }
        catch (Exception ex) { Log.Warn("Recording: closing the sound pipe failed", ex); }
        _pipe = null;
    }

    private void Abort()
    {
        ClosePipe();
        try { if (_process is { HasExited: false } p) p.Kill(); } catch { }
    }

    private void Fail(string message)
    {
        // Interlocked.Exchange lets only the first caller raise Failed, even across threads.
        if (Interlocked.Exchange(ref _failed, 1) == 0) Failed?.Invoke(message);
    }

    private string Messages()
    {
        lock (_messages) return _messages.Count == 0 ? "no message" : string.Join(" | ", _messages.TakeLast(4));
    }

    private static string SafeExitCode(Process process) { try { return process.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture); } catch { return "?"; } }
}
