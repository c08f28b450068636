using LLama;
using LLama.Common;
using LLama.Native;
using Ralrorex.Shared;

namespace Ralrorex.Ai;

/// <summary>
/// One place that owns the native llama.cpp backend and all loaded model files.
///
/// Two reasons it exists. First, the native backend can only be configured once
/// per process, so the first configuration decides GPU versus CPU for every
/// feature that follows.
///
/// Second, loaded weights are shared. Features that open the same model file
/// with the same GPU setting get the same <see cref="LLamaWeights"/> instead of
/// loading the file again; the weights are freed when the last user lets go.
/// </summary>
public static class ModelRegistry
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Entry> Entries =
        new(StringComparer.OrdinalIgnoreCase);
    private static bool _nativeConfigured;

    /// <summary>
    /// Raised after a model is loaded or released, so the resource view can
    /// refresh instead of polling. May fire on a worker thread.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Configure the native backend once. Later calls are ignored.</summary>
    public static void ConfigureNative(bool useGpu)
    {
        lock (Gate)
        {
            if (_nativeConfigured) return;
            // The flag is set before configuring, so a configuration that fails is not retried.
            _nativeConfigured = true;
        }

        try
        {
            // Auto-fallback lets the loader use another native library, such as
            // the CPU one, when the Vulkan library cannot be loaded.
            NativeLibraryConfig.All
                .WithVulkan(useGpu)
                .WithCuda(false)
                .WithAutoFallback(true);
            Log.Info(useGpu ? "llama.cpp backend: Vulkan (GPU) with CPU fallback"
                            : "llama.cpp backend: CPU");
        }
        catch (InvalidOperationException ex)
        {
            // The native library was already loaded; its configuration can no
            // longer change.
            Log.Warn("llama.cpp backend already initialised", ex);
        }
    }

    /// <summary>
    /// Load the weights for <paramref name="parameters"/> or reuse an existing
    /// load of the same file and GPU setting. The weights are shared between
    /// features.
    /// </summary>
    public static ModelLease Acquire(ModelParams parameters, string user)
    {
        // Checked before ConfigureNative, so a rejected file never decides the backend.
        if (Shared.Models.ModelLibrary.IsSpeechModel(parameters.ModelPath))
            throw new InvalidOperationException(
                "This is a speech recognition model (Cohere Transcribe, Qwen3-ASR, Whisper). " +
                "It belongs under Talk Flow → Speech model → Dictation engine, not as a text AI model.");

        // Any GPU layer count above zero asks for Vulkan, but only the first call in the process
        // counts.
        ConfigureNative(parameters.GpuLayerCount > 0);
        var key = KeyOf(parameters);

        lock (Gate)
        {
            if (!Entries.TryGetValue(key, out var entry))
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Loading happens under the lock, so a second caller for the same key waits and
                // then shares instead of loading twice. If the load throws, nothing is registered.
                var weights = LLamaWeights.LoadFromFile(parameters);
                entry = new Entry(key, parameters.ModelPath, parameters.GpuLayerCount, weights);
                Entries[key] = entry;
                Log.Info($"Model loaded: {Path.GetFileName(parameters.ModelPath)} " +
                         $"in {sw.ElapsedMilliseconds} ms (gpuLayers={parameters.GpuLayerCount}) for {user}");
            }
            else
            {
                Log.Info($"Model shared: {Path.GetFileName(parameters.ModelPath)} " +
                         $"now also used by {user}");
            }

            // Users is a list, not a set: each lease adds one entry and each release removes one,
            // so a feature holding two leases keeps the weights until both are disposed. Snapshot
            // de-duplicates for display.
            entry.Users.Add(user);
            var lease = new ModelLease(entry, user);
            RaiseChanged();
            return lease;
        }
    }

    /// <summary>Loaded models, for the resource view.</summary>
    public static IReadOnlyList<LoadedModel> Snapshot()
    {
        lock (Gate)
        {
            return Entries.Values.Select(e => new LoadedModel(
                Name: Path.GetFileNameWithoutExtension(e.Path),
                Path: e.Path,
                OnGpu: e.GpuLayers > 0,
                FileBytes: SizeOf(e.Path),
                UsedBy: e.Users.Distinct().ToList())).ToList();
        }
    }

    /// <summary>
    /// For example, "C:\m\a.gguf" with 20 GPU layers gives "C:\m\a.gguf|20". The full path lets
    /// relative spellings share, while the same file with 0 layers gets its own load.
    /// </summary>
    internal static string KeyOf(ModelParams p)
        => $"{Path.GetFullPath(p.ModelPath)}|{p.GpuLayerCount}";

    internal static void Release(Entry entry, string user)
    {
        lock (Gate)
        {
            entry.Users.Remove(user);
            if (entry.Users.Count > 0)
            {
                RaiseChanged();
                return;
            }

            Entries.Remove(entry.Key);
            entry.Weights.Dispose();
            Log.Info($"Model freed: {Path.GetFileName(entry.Path)}");
        }
        RaiseChanged();
    }

    private static long SizeOf(string path)
    {
        // A missing file shows as 0 bytes rather than breaking the snapshot.
        try { return new FileInfo(path).Length; }
        catch (IOException) { return 0L; }
    }

    private static void RaiseChanged()
    {
        // Listener errors are only logged, so a failing view cannot undo an already finished load
        // or release.
        try { Changed?.Invoke(); }
        catch (Exception ex) { Log.Warn("Model registry listener failed", ex); }
    }

    internal sealed class Entry(string key, string path, int gpuLayers, LLamaWeights weights)
    {
        public string Key { get; } = key;
        public string Path { get; } = path;
        public int GpuLayers { get; } = gpuLayers;
        public LLamaWeights Weights { get; } = weights;
        public List<string> Users { get; } = new();
    }
}

/// <summary>
/// A non-owning view of weights owned by <see cref="ModelRegistry"/>. Disposing
/// it releases the caller's claim; the registry frees the weights when the last
/// claim is returned.
/// </summary>
public sealed class ModelLease : IDisposable
{
    private readonly string _user;
    private ModelRegistry.Entry? _entry;

    internal ModelLease(ModelRegistry.Entry entry, string user)
    {
        _entry = entry;
        _user = user;
        // Weights stays readable after Dispose, but may already be freed once the last claim is
        // returned.
        Weights = entry.Weights;
    }

    public LLamaWeights Weights { get; }

    public void Dispose()
    {
        // Exchange makes Dispose run the release at most once, even if called twice or from two
        // threads, so one lease never removes more than its own claim.
        var entry = Interlocked.Exchange(ref _entry, null);
        if (entry != null) ModelRegistry.Release(entry, _user);
    }
}

/// <summary>A loaded model file, for the resource view.</summary>
public sealed record LoadedModel(string Name, string Path, bool OnGpu, long FileBytes, IReadOnlyList<string> UsedBy);
