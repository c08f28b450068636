using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Image.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;
using Ralrorex.Shell;
using Ralrorex.Shell.Online;
using Ralrorex.Write.App;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.Core;

namespace Ralrorex.Image.App;

/// <summary>
/// Creates and changes pictures with stable-diffusion.cpp: its Windows build is downloaded once and run as a
/// program for every request, with the picture models installed as packs. Everything it made is kept in the
/// gallery. A text model can write the prompt first.
/// </summary>
internal static class ImageStudio
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(1) };
    private static WriteEngine? _ownWriteEngine;
    private static List<CreatedPicture>? _pictures;

    /// <summary>Where the engine and the picture models go.</summary>
    public static string ModelsRoot => Path.Combine(RalrorexApp.Paths.ModelsDir, "studio");
    private static string EngineFolder => Path.Combine(ModelsRoot, "engine");

    /// <summary>The engine's program, nothing when it is not installed.</summary>
    private static string? EnginePath => Directory.Exists(EngineFolder)
        ? Directory.EnumerateFiles(EngineFolder, "*.exe", SearchOption.AllDirectories)
            .FirstOrDefault(f => Path.GetFileName(f) is "sd-cli.exe" or "sd.exe")
        : null;

    public static bool EngineInstalled => EnginePath is not null;

    /// <summary>The pictures made here, which the gallery lists.</summary>
    public static string CreatedFolder => Path.Combine(RalrorexApp.Paths.ImageDir, "created");
    private static string GalleryFile => Path.Combine(RalrorexApp.Paths.ImageDir, "gallery.json");

    /// <summary>Downloads the newest Vulkan build for Windows and unpacks it.</summary>
    public static async Task InstallEngineAsync(IProgress<(long Done, long Total)> progress, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, SdRelease.LatestApi);
        request.Headers.UserAgent.ParseAdd("Ralrorex");
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var release = SdRelease.PickWindows(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))
                      ?? throw new InvalidOperationException("No Windows build of the picture engine is published.");
        var zip = await ModelDownload.DownloadAsync(release.Url, EngineFolder, progress, ct).ConfigureAwait(false);
        ZipFile.ExtractToDirectory(zip, EngineFolder, overwriteFiles: true);
        File.Delete(zip);
        Log.Info("Image AI: picture engine " + release.Version + " installed");
    }

    public static bool IsInstalled(SdModel model) => PackStore.IsInstalled(ModelsRoot, model.Pack);

    public static Task InstallAsync(SdModel model, IProgress<(long Done, long Total)> progress, CancellationToken ct)
        => PackStore.InstallAsync(ModelsRoot, model.Pack, progress, ct);

    /// <summary>Which model writes the prompts: the online one chosen, otherwise the model Write uses.</summary>
    public static (ITextProcessor? Processor, string Name, string? Problem) TextModel()
    {
        var online = OnlineAi.Client(ImageModule.Settings.PromptModel);
        if (online is not null) return (online, "☁ " + online.Name, null);
        var write = WriteModule.IsRunning ? WriteModule.Engine : _ownWriteEngine ??= new WriteEngine(new WriteSettings());
        var model = write.Resolve();
        return (model.Processor, model.Name, model.Problem);
    }

    /// <summary>The idea written out as a detailed prompt, or, when editing, as one clear instruction.</summary>
    public static async Task<string> ImprovePromptAsync(string idea, bool editing, CancellationToken ct)
    {
        var (processor, _, problem) = TextModel();
        if (processor is null) throw new InvalidOperationException(problem ?? "No AI model is available for prompts.");
        var system = editing
            ? "You turn a request to change a picture into one short, clear instruction for a picture-editing model, "
              + "in English: say what to change and keep everything else as it is. Answer with the instruction only."
            : "You turn an idea into one detailed prompt for a picture model, in English: the subject, the setting, "
              + "the style, the light and the framing. Text that should appear in the picture stays in its own "
              + "language, in quotes. Answer with the prompt only, in one paragraph.";
        var answer = await processor.CompleteAsync(new LlmPrompt(
            [new LlmMessage("system", system), new LlmMessage("user", idea.Trim())], MaxTokens: 300, Temperature: 0.7), ct)
            .ConfigureAwait(false);
        var prompt = answer.Replace("```", string.Empty).Trim().Trim('"').Trim();
        return prompt.Length > 0 ? prompt : idea;
    }

    /// <summary>
    /// One run of the engine: the pictures it made, saved in the gallery. Progress is a fraction with the
    /// step, below zero while loading; preview gets the path of the picture as it forms.
    /// </summary>
    public static async Task<IReadOnlyList<CreatedPicture>> RunAsync(SdModel model, SdRequest request, string kind,
        Action<double, string> progress, Action<string>? preview = null, CancellationToken token = default)
    {
        var engine = EnginePath ?? throw new InvalidOperationException("The picture engine is not installed.");
        Directory.CreateDirectory(CreatedFolder);
        // A seed of its own when none is given, so the gallery knows it and the picture can be made again.
        var seed = request.Seed >= 0 ? request.Seed : Random.Shared.NextInt64(0, int.MaxValue);
        var stem = $"{kind} {DateTime.Now:yyyy-MM-dd HH-mm-ss-fff}";
        var previewPath = preview is null ? null : Path.Combine(Path.GetTempPath(), $"ralrorex-preview-{Environment.ProcessId}.png");
        var start = new ProcessStartInfo(engine)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(engine)!,
        };
        foreach (var a in SdArgs.Build(PackStore.FolderOf(ModelsRoot, model.Pack), model, request with { Seed = seed },
                     Path.Combine(CreatedFolder, stem + ".png"), previewPath))
            start.ArgumentList.Add(a);

        progress(-1, "Loading the model…");
        var log = new Queue<string>();
        void Read(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            lock (log) { log.Enqueue(line.Trim()); while (log.Count > 20) log.Dequeue(); }
            if (!SdProgress.TryParse(line, out var step, out var steps)) return;
            progress((double)step / steps, $"Step {step} of {steps}");
            if (previewPath is not null && File.Exists(previewPath)) preview!(previewPath);
        }
        string Last() { lock (log) return string.Join(" ", log.TakeLast(2)); }

        using var process = Process.Start(start) ?? throw new InvalidOperationException("The picture engine did not start.");
        process.OutputDataReceived += (_, e) => Read(e.Data);
        process.ErrorDataReceived += (_, e) => Read(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try { await process.WaitForExitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"The picture engine stopped ({process.ExitCode}): {Last()}");

        // The engine names the first picture as asked and numbers the others after it.
        var made = Directory.GetFiles(CreatedFolder, stem + "*.png").Order(StringComparer.Ordinal)
            .Select((path, i) => new CreatedPicture(path, request.Width, request.Height, model.Name, seed + i, DateTime.Now, request.Prompt))
            .ToList();
        if (made.Count == 0) throw new InvalidOperationException("The picture engine made no picture. " + Last());
        lock (GalleryGate)
        {
            Pictures.InsertRange(0, made);
            SaveGallery();
        }
        Log.Info($"Image AI: {made.Count} picture(s) ({kind}, {model.Name})");
        return made;
    }

    private static readonly object GalleryGate = new();
    private static List<CreatedPicture> Pictures => _pictures ??= JsonFile.LoadOrDefault(GalleryFile, () => new List<CreatedPicture>());

    /// <summary>The pictures still on disk, newest first.</summary>
    public static IEnumerable<CreatedPicture> Gallery()
    {
        lock (GalleryGate) return Pictures.Where(p => File.Exists(p.Path)).OrderByDescending(p => p.Created).ToList();
    }

    public static void Forget(CreatedPicture picture, bool deletePicture)
    {
        lock (GalleryGate)
        {
            Pictures.RemoveAll(p => string.Equals(p.Path, picture.Path, StringComparison.OrdinalIgnoreCase));
            SaveGallery();
        }
        if (deletePicture)
        {
            try { File.Delete(picture.Path); }
            catch (IOException ex) { Log.Warn("Deleting a picture failed", ex); }
        }
    }

    private static void SaveGallery()
    {
        try { JsonFile.Save(GalleryFile, Pictures); }
        catch (Exception ex) { Log.Warn("Saving the gallery failed", ex); }
    }

    public static void UnloadTextModel() => _ownWriteEngine?.Unload();

    public static void UnloadTextModelIfIdle(int minutes) => _ownWriteEngine?.UnloadIfIdle(minutes);
}
