using System.IO;
using System.IO.Compression;
using System.Windows.Threading;
using Ralrorex.Image.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;
using Ralrorex.Shell;

namespace Ralrorex.Image.App;

/// <summary>
/// Image AI inside the single executable: its settings file, the ONNX models for upscaling, background
/// removal and erasing (downloaded once, loaded when first used, dropped when idle), and the hand-over of a
/// picture from another part of Ralrorex to the tools page or the editor.
/// </summary>
internal static class ImageModule
{
    private static string _folder = string.Empty;
    private static DispatcherTimer? _saveTimer;
    private static readonly Dictionary<string, OnnxImageModel> Models = new();
    private static int _busy;
    private static DateTime _lastUsedUtc = DateTime.UtcNow;

    /// <summary>The loaded settings; null when Image AI is turned off.</summary>
    public static ImageSettings Settings { get; private set; } = null!;
    public static bool IsRunning => Settings is not null;

    /// <summary>Where the ONNX models go.</summary>
    public static string ModelsFolder => Path.Combine(RalrorexApp.Paths.ModelsDir, "image");

    /// <summary>A picture handed over for the tools page, taken once by the page.</summary>
    public static byte[]? Pending { get; set; }
    public static event Action? PendingChanged;

    /// <summary>A picture handed over for the editor, taken once by the page.</summary>
    public static byte[]? PendingEdit { get; set; }
    public static event Action? PendingEditChanged;

    public static string? Start(RalrorexPaths paths)
    {
        _folder = paths.ImageDir;
        Directory.CreateDirectory(_folder);
        Settings = JsonFile.LoadOrDefault(SettingsFile, () => new ImageSettings());
        // Every change restarts a 600 ms timer, so a burst of edits is written once.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();
        Settings.PropertyChanged += (_, _) => { _saveTimer.Stop(); _saveTimer.Start(); };
        Log.Info("Image AI starting");
        return null;
    }

    public static void SaveNow()
    {
        _saveTimer?.Stop();
        if (!IsRunning) return;
        try { JsonFile.Save(SettingsFile, Settings); }
        catch (Exception ex) { Log.Warn("Saving Image AI settings failed", ex); }
    }

    public static void Stop()
    {
        if (!IsRunning) return;
        SaveNow();
        Unload();
        ImageStudio.UnloadTextModel();
        Settings = null!;
    }

    /// <summary>Takes a picture to the tools page (upscale, cut out).</summary>
    public static void Open(byte[] png)
    {
        Pending = png;
        PendingChanged?.Invoke();
        Navigation.Open("image.tools");
    }

    /// <summary>Takes a picture to the editor (erase, change).</summary>
    public static void OpenInEditor(byte[] png)
    {
        PendingEdit = png;
        PendingEditChanged?.Invoke();
        Navigation.Open("image.edit");
    }

    public static string PathOf(ImageModelInfo info) => Path.Combine(ModelsFolder, info.FileName);

    public static bool IsInstalled(ImageModelInfo info) => File.Exists(PathOf(info));

    /// <summary>Downloads a model; a zip archive is unpacked to the model file it holds.</summary>
    public static async Task DownloadAsync(ImageModelInfo info, IProgress<(long Done, long Total)>? progress, CancellationToken ct = default)
    {
        var downloaded = await ModelDownload.DownloadAsync(info.Url, ModelsFolder, progress, ct).ConfigureAwait(false);
        if (!downloaded.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            if (downloaded != PathOf(info)) File.Move(downloaded, PathOf(info), overwrite: true);
            return;
        }
        using (var zip = ZipFile.OpenRead(downloaded))
        {
            var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals(info.FileName, StringComparison.OrdinalIgnoreCase))
                        ?? zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("The download holds no " + info.FileName + ".");
            entry.ExtractToFile(PathOf(info), overwrite: true);
        }
        File.Delete(downloaded);
    }

    /// <summary>Marks the models as in use, so the idle sweep leaves them loaded; dispose when done.</summary>
    public static IDisposable Busy()
    {
        Interlocked.Increment(ref _busy);
        return new Release();
    }

    private sealed class Release : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            _lastUsedUtc = DateTime.UtcNow;
            Interlocked.Decrement(ref _busy);
        }
    }

    /// <summary>The loaded model, loaded now when it is not yet, on the graphics card when the settings allow it.</summary>
    public static OnnxImageModel Model(ImageModelInfo info)
    {
        lock (Models)
        {
            _lastUsedUtc = DateTime.UtcNow;
            if (!Models.TryGetValue(info.Id, out var model))
                Models[info.Id] = model = new OnnxImageModel(PathOf(info), Settings.UseGpu);
            return model;
        }
    }

    /// <summary>Drops every loaded model.</summary>
    public static void Unload()
    {
        lock (Models)
        {
            if (_busy > 0) return;
            foreach (var model in Models.Values) model.Dispose();
            Models.Clear();
        }
    }

    /// <summary>Drops the models after the idle minutes the settings give; 0 keeps them.</summary>
    public static void UnloadIfIdle()
    {
        var minutes = Settings.UnloadAfterMinutes;
        if (minutes > 0 && DateTime.UtcNow - _lastUsedUtc > TimeSpan.FromMinutes(minutes)) Unload();
    }

    private static string SettingsFile => Path.Combine(_folder, "settings.json");
}
