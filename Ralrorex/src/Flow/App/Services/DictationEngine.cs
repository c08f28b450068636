using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Ralrorex.Flow.Core.Infrastructure;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Flow.Engines;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;

namespace Ralrorex.Flow.App.Services;

/// <summary>
/// Dictation on the chosen model: the bundled Whisper runtime, or the
/// transcription engine running in a helper process.
/// </summary>
public sealed class DictationEngine : ITranscriber, IDisposable
{
    private const string RuntimePackageUrl = TranscribeEngine.WindowsUrl;
    private const string RuntimePackageSha = TranscribeEngine.WindowsSha256;
    private const string RuntimePackageVersion = TranscribeEngine.Version;
    private const long RuntimePackageSize = TranscribeEngine.WindowsBytes;

    private readonly WhisperTranscriber _whisper;
    private readonly SpeechSettings _settings;
    private readonly AppPaths _paths;
    private readonly AsrHostClient _helper;

    public DictationEngine(WhisperTranscriber whisper, SpeechSettings settings, AppPaths paths)
    {
        this._whisper = whisper;
        this._settings = settings;
        this._paths = paths;
        this._helper = new AsrHostClient(this.HelperStart);
    }

    /// The model the user has picked.
    public DictationModel Chosen => DictationModels.Find(this._settings.DictationModel);

    /// The transcription engine has been put in place.
    public bool EngineInstalled => File.Exists(Path.Combine(this._paths.SpeechEngineDir, "transcribe.dll"));

    /// Where a downloadable model sits once fetched.
    public string ModelPath(DictationModel model) => Path.Combine(this._paths.SpeechModelsDir, model.FileName);

    /// Whether the chosen option can be used: Whisper brings its own runtime, the
    /// other models need the transcription engine plus their own files.
    public bool IsInstalled(DictationModel model)
    {
        if (model.IsWhisper) return this._whisper.IsConfigured;
        return this.EngineInstalled && File.Exists(this.ModelPath(model));
    }

    /// <summary>
    /// True whenever Whisper is usable, even if a non-Whisper model is chosen but not installed,
    /// since transcription then falls back to Whisper.
    /// </summary>
    public bool IsConfigured => this._whisper.IsConfigured || (!this.Chosen.IsWhisper && this.IsInstalled(this.Chosen));

    /// The transcriber currently in memory - the helper process for another
    /// model, the bundled runtime for Whisper.
    public bool IsLoaded => this.Chosen.IsWhisper ? this._whisper.IsLoaded : this._helper.IsLoaded;

    public string Status
    {
        get
        {
            // A chosen model that is not installed reports Whisper's status, matching what
            // transcription would actually use.
            if (!this.Chosen.IsWhisper && this.IsInstalled(this.Chosen))
            {
                if (!this._helper.IsLoaded)
                {
                    return $"Dictation: {this.Chosen.Name} (loads on first use)";
                }

                return $"Dictation: {this.Chosen.Name} · {this._helper.Device}";
            }

            return this._whisper.Status;
        }
    }

    public async Task<TranscriptionResult> TranscribeAsync(TranscriptionRequest request, CancellationToken ct)
    {
        // Translation always goes to Whisper; otherwise the chosen model is resolved against the
        // spoken language and whether the chosen model is installed.
        DictationModel model = request.TranslateToEnglish ? DictationModels.Whisper : DictationModels.For(this._settings.DictationModel, request.LanguageCode, this.IsInstalled(this.Chosen));
        if (model.IsWhisper)
        {
            return await this._whisper.TranscribeAsync(request, ct).ConfigureAwait(false);
        }

        // Only models that take vocabulary get the word list and extra prompt; others receive an
        // empty list and no prompt.
        IReadOnlyList<string> words = model.TakesVocabulary ? request.Vocabulary ?? Array.Empty<string>() : Array.Empty<string>();
        string? prompt = model.TakesVocabulary && !string.IsNullOrWhiteSpace(this._settings.ExtraPrompt) ? this._settings.ExtraPrompt.Trim() : null;
        try
        {
            return await this._helper.TranscribeAsync(this.ModelPath(model), this._settings.UseGpu, request.Samples, request.LanguageCode, words, prompt, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException error) when (this._whisper.IsConfigured)
        {
            Log.Warn($"{model.Name} failed, using Whisper for this dictation", error);
            return await this._whisper.TranscribeAsync(request, ct).ConfigureAwait(false);
        }
    }

    /// Loads whichever model is chosen ahead of its first use.
    public async Task WarmUpAsync(CancellationToken ct)
    {
        if (!this.Chosen.IsWhisper && this.IsInstalled(this.Chosen))
        {
            await this._helper.LoadAsync(this.ModelPath(this.Chosen), this._settings.UseGpu, ct).ConfigureAwait(false);
        }
        else if (this._whisper.IsConfigured && !this._whisper.IsLoaded)
        {
            await this._whisper.WarmUpAsync(ct).ConfigureAwait(false);
        }
    }

    /// Stops the helper once it has been idle for the given time.
    public void UnloadIfIdle(TimeSpan idle) => this._helper.UnloadIfIdle(idle);

    /// Gives the transcription engine back its memory.
    public void Unload() => this._helper.Stop();

    public void Dispose() => this._helper.Dispose();

    /// Installs the engine: downloads the transcribe.cpp package, checks it and
    /// extracts its native files and licences. No model comes with it, so this is
    /// the same whichever option is chosen afterwards.
    public async Task InstallEngineAsync(IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        string directory = this._paths.SpeechEngineDir;
        Directory.CreateDirectory(directory);
        string package = await ModelDownload.DownloadAsync(RuntimePackageUrl, directory, progress, ct).ConfigureAwait(false);
        try
        {
            // The hash is checked before the archive is opened, so a damaged or altered package is
            // never extracted.
            await using (FileStream origin = File.OpenRead(package))
            {
                string hash = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(origin, ct).ConfigureAwait(false));
                if (hash != RuntimePackageSha)
                {
                    throw new InvalidDataException("The speech engine download is damaged. Try again.");
                }
            }

            using System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(package);
            // Only files under the native folder are taken, flattened into the engine directory by
            // file name; entries with an empty name are directory entries.
            foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries.Where(entry => entry.FullName.StartsWith(TranscribeEngine.PackageFolder, StringComparison.Ordinal) && entry.Name.Length > 0))
            {
                entry.ExtractToFile(Path.Combine(directory, entry.Name), true);
            }

            // Every licence file is named LICENSE, so each is renamed after the component its path
            // mentions, with transcribe.cpp as the default.
            foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries.Where(entry => entry.FullName.Contains("/licenses/", StringComparison.Ordinal) && entry.Name == "LICENSE"))
            {
                string name = entry.FullName.Contains("/ggml/", StringComparison.Ordinal) ? "ggml-LICENSE.txt" : entry.FullName.Contains("miniz", StringComparison.Ordinal) ? "miniz-LICENSE.txt" : entry.FullName.Contains("silero", StringComparison.Ordinal) ? "silero-vad-LICENSE.txt" : "transcribe.cpp-LICENSE.txt";
                entry.ExtractToFile(Path.Combine(directory, name), true);
            }
        }
        finally
        {
            File.Delete(package);
        }

        // A matching hash does not prove the archive held transcribe.dll, so the result is checked
        // once the package is gone.
        if (!this.EngineInstalled)
        {
            throw new InvalidDataException("The download did not contain the speech engine.");
        }

        Log.Info($"transcribe.cpp {RuntimePackageVersion} installed");
    }

    /// Installs a model: the shared engine first if it is missing, then the
    /// model file if it is not there yet.
    public async Task InstallAsync(DictationModel model, IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        // The engine is shared by all models, so it is installed only once.
        if (!this.EngineInstalled)
        {
            await this.InstallEngineAsync(progress, ct).ConfigureAwait(false);
        }

        string target = this.ModelPath(model);
        // An existing model file is kept as is and not re-downloaded or re-checked.
        if (!File.Exists(target))
        {
            Directory.CreateDirectory(this._paths.SpeechModelsDir);
            await ModelDownload.DownloadAsync(model.Url, this._paths.SpeechModelsDir, progress, ct).ConfigureAwait(false);
        }
    }

    /// How much must be downloaded before this option can be dictated with.
    public long MissingBytes(DictationModel model) =>
        (this.EngineInstalled ? 0 : RuntimePackageSize) + (File.Exists(this.ModelPath(model)) ? 0 : model.SizeBytes);

    /// How to start the copy of Ralrorex that holds the transcription engine. It is
    /// this executable used as a host.
    private ProcessStartInfo HelperStart(bool useGpu)
    {
        // The helper is this same executable started in helper mode, so it needs its own path.
        ProcessStartInfo start = new(Environment.ProcessPath ?? throw new InvalidOperationException("Ralrorex's program file was not found."));
        start.ArgumentList.Add(AsrHelper.Switch);
        start.ArgumentList.Add(this._paths.SpeechEngineDir);
        if (!useGpu)
        {
            // Without the GPU, the engine is limited to its CPU backend through this environment
            // variable.
            start.Environment["TRANSCRIBE_BACKENDS"] = "cpu";
        }

        return start;
    }
}
