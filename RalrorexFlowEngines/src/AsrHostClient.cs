using System.Diagnostics;
using System.Text.Json.Nodes;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Engines;

/// <summary>
/// Host-side wrapper for the ASR host process. Speaks the AsrProtocol over stdin/stdout.
///
/// The model is loaded on demand and stays resident while it is being used. Once the recogniser has
/// been idle for longer than the allowance passed to <see cref="UnloadIfIdle"/> the process is closed,
/// returning the memory a loaded model holds. The next recognition then reloads the model.
/// </summary>
public sealed class AsrHostClient : IDisposable
{
    private readonly Func<bool, ProcessStartInfo> _startInfo;
    private Process? _process;
    private string? _loadedModel;
    private bool _loadedGpu;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Queue<string> _log = new();

    public string Device { get; private set; } = string.Empty;

    public bool IsLoaded => _process is { HasExited: false } && _loadedModel != null;

    public string? LoadedModel => _loadedModel;

    /// <summary>When the recogniser last finished working, which is what the idle timeout measures from.</summary>
    public DateTime LastUsedUtc { get; private set; } = DateTime.UtcNow;

    public AsrHostClient(Func<bool, ProcessStartInfo> startInfo)
    {
        _startInfo = startInfo;
    }

    /// <summary>Start the recogniser with a model already resident, ready for a recording rather than after one.</summary>
    public async Task LoadAsync(string modelPath, bool useGpu, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await EnsureAsync(modelPath, useGpu, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Start the host, load the model if needed, and transcribe a 16 kHz mono float buffer.
    /// Requests are serialised.
    /// </summary>
    /// <param name="modelPath">Path of the weights</param>
    /// <param name="useGpu">Run on the graphics card when one is present</param>
    /// <param name="samples">16 kHz mono float recording</param>
    /// <param name="language">null or "auto" = detect, otherwise an ISO code</param>
    /// <param name="vocabulary">Words to bias decoding towards</param>
    /// <param name="prompt">Preceding text supplying context</param>
    /// <param name="ct">Cancellation</param>
    public async Task<TranscriptionResult> TranscribeAsync(
        string modelPath, bool useGpu,
        float[] samples, string? language, IReadOnlyList<string> vocabulary, string? prompt,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await EnsureAsync(modelPath, useGpu, ct).ConfigureAwait(false);

            JsonObject request = new JsonObject
            {
                ["op"] = "run",
                ["language"] = language,
                ["vocabulary"] = new JsonArray(vocabulary.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()),
                ["prompt"] = prompt
            };

            // The allowance only has to cover the recogniser failing to finish at all; where the bound
            // sits decides how long a stuck request holds the gate — and with it every recording behind it.
            TimeSpan limit = TimeSpan.FromSeconds(Math.Max(60.0, 3.0 * samples.Length / 16000.0));
            JsonObject result = await WithinAsync(Task.Run(() =>
            {
                AsrProtocol.Write(_process!.StandardInput.BaseStream, request, samples);
                return AsrProtocol.Check(AsrProtocol.Read(_process!.StandardOutput.BaseStream));
            }, ct), limit, "did not answer", ct).ConfigureAwait(false);

            LastUsedUtc = DateTime.UtcNow;
            // samples.Length / 16000.0 is the recording length in seconds at 16 kHz.
            Log.Info($"{Path.GetFileNameWithoutExtension(modelPath)}: {samples.Length / 16000.0:0.0}s audio in {result["ms"]} ms (lang={language ?? "auto"}→{result["language"]})");
            return new TranscriptionResult(result["text"]?.GetValue<string>() ?? string.Empty, result["language"]?.GetValue<string>());
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            Stop();
            throw new InvalidOperationException("The speech engine stopped. " + LastLog(), ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureAsync(string modelPath, bool useGpu, CancellationToken ct)
    {
        // A running process is reused only when both the model path and the GPU choice match; any
        // difference restarts the host.
        if (_process is { HasExited: false } && _loadedModel == modelPath && _loadedGpu == useGpu)
        {
            return;
        }

        // The earlier process is ended before the new one starts, so two models are never resident
        // at once.
        Stop();
        // The protocol runs over the helper's standard streams, and its messages are read from standard error.
        ProcessStartInfo start = _startInfo(useGpu);
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        Process process = Process.Start(start) ?? throw new InvalidOperationException("Unable to start the ASR host process.");
        _process = process;
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                // The handler runs on another thread, and LastLog reads the queue too, so both
                // take this lock; only the last 20 lines are kept.
                lock (_log)
                {
                    _log.Enqueue(e.Data.Trim());
                    while (_log.Count > 20)
                    {
                        _log.Dequeue();
                    }
                }
            }
        };
        process.BeginErrorReadLine();

        // A broken install otherwise leaves the first recording waiting on a process that never answers.
        Stopwatch timer = Stopwatch.StartNew();
        Task<JsonObject> loading = Task.Run(() =>
        {
            AsrProtocol.Write(process.StandardInput.BaseStream, new JsonObject { ["op"] = "load", ["model"] = modelPath });
            return AsrProtocol.Check(AsrProtocol.Read(process.StandardOutput.BaseStream));
        });
        // The model path and device are recorded only after the host replies, so a failed load
        // leaves nothing marked loaded.
        JsonObject info = await WithinAsync(loading, TimeSpan.FromMinutes(10), "did not load the model", ct).ConfigureAwait(false);
        _loadedModel = modelPath;
        _loadedGpu = useGpu;
        Device = info["device"]?.GetValue<string>() ?? string.Empty;
        Log.Info($"Speech model {Path.GetFileName(modelPath)} ready on {Device} in {timer.Elapsed.TotalSeconds:0.0}s");
    }

    /// <summary>
    /// A reply that never arrives is otherwise a wait with no end: the gate stays held, so every
    /// later attempt queues behind it.
    /// </summary>
    private async Task<T> WithinAsync<T>(Task<T> work, TimeSpan limit, string what, CancellationToken ct)
    {
        Task finished = await Task.WhenAny(work, Task.Delay(limit, ct)).ConfigureAwait(false);
        if (finished == work)
        {
            return await work.ConfigureAwait(false);
        }

        // Observing the abandoned task's exception keeps it from surfacing as an unobserved task
        // exception later.
        _ = work.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        // The abandoned work still uses the process streams, so a cancelled wait ends the process
        // too before it throws.
        if (ct.IsCancellationRequested)
        {
            Stop();
            ct.ThrowIfCancellationRequested();
        }
        Log.Warn($"Speech engine {what} within {limit.TotalSeconds:0} s; it was ended");
        Stop();
        throw new InvalidOperationException($"The speech engine {what} within {limit.TotalSeconds:0} seconds. " + LastLog());
    }

    /// <summary>Most recent speech-engine message worth reporting, if there are any.</summary>
    private string LastLog()
    {
        lock (_log)
        {
            List<string> advice = _log.Where(l => l.Contains("error", StringComparison.OrdinalIgnoreCase)
                || l.Contains("fail", StringComparison.OrdinalIgnoreCase)).TakeLast(2).ToList();
            // Lines mentioning errors or failures are preferred; without any, the last two lines
            // of any kind are used.
            return string.Join(" ", advice.Count > 0 ? advice : _log.TakeLast(2));
        }
    }

    public void Stop()
    {
        // The fields are cleared first, so IsLoaded reports false even when shutdown throws.
        Process? process = _process;
        _process = null;
        _loadedModel = null;
        if (process == null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                // Closing stdin gives the host 2 seconds to exit by itself before it is killed
                // with its child processes.
                process.StandardInput.Close();
                if (!process.WaitForExit(2000))
                {
                    process.Kill(entireProcessTree: true);
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            // The process had already gone.
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Close the process if it has been idle for longer than <paramref name="idle"/>.
    /// Returns immediately when the recogniser is being used or has nothing loaded.
    /// </summary>
    public void UnloadIfIdle(TimeSpan idle)
    {
        // A count other than 1 means a request holds the gate, so a process in use is never
        // closed; an idle allowance of zero or less turns unloading off.
        if (idle <= TimeSpan.Zero || !IsLoaded || _gate.CurrentCount != 1)
        {
            return;
        }

        if (DateTime.UtcNow - LastUsedUtc > idle)
        {
            Stop();
            Log.Info("Speech engine closed after idle time");
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
