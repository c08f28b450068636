using System.Text.Json.Serialization;
using Ralrorex.Shared;
using Ralrorex.Snap.Core.Infrastructure;

namespace Ralrorex.Snap.Core.Settings;

/// <summary>Snap's settings, kept in one JSON file; each section reports its own changes.</summary>
public sealed class AppSettings
{
    public GeneralSettings General { get; set; } = new();
    public VisionSettings Vision { get; set; } = new();
    public SpeechSettings Speech { get; set; } = new();

    /// <summary>The saved settings, or the defaults when the file is missing or cannot be read.</summary>
    public static AppSettings Load(AppPaths paths)
    {
        var loaded = JsonFile.LoadOrDefault(paths.SettingsFile, () => new AppSettings());
        // A file holding "general": null gets that section's defaults back.
        loaded.General ??= new();
        loaded.Vision ??= new();
        loaded.Speech ??= new();
        return loaded;
    }

    public void Save(AppPaths paths) => JsonFile.Save(paths.SettingsFile, this);
}

/// <summary>The capture shortcut, what happens with a result, and where screenshots are saved.</summary>
public sealed class GeneralSettings : ObservableObject
{
    private HotkeyBinding _hotkey = HotkeyBinding.Default;
    private bool _autoCopy = true;
    private bool _keepImagesInHistory = true;
    private int _historyLimit = 200;
    private bool _showResultCard = true;
    private string _saveFolder = string.Empty;
    private bool _askWhereToSave;

    public HotkeyBinding Hotkey { get => _hotkey; set => Set(ref _hotkey, value ?? HotkeyBinding.Default); }

    /// <summary>A finished text goes to the clipboard at once.</summary>
    public bool AutoCopy { get => _autoCopy; set => Set(ref _autoCopy, value); }

    public bool KeepImagesInHistory { get => _keepImagesInHistory; set => Set(ref _keepImagesInHistory, value); }

    public int HistoryLimit { get => _historyLimit; set => Set(ref _historyLimit, value); }

    public bool ShowResultCard { get => _showResultCard; set => Set(ref _showResultCard, value); }

    /// <summary>The folder for saved screenshots; empty for the default.</summary>
    public string SaveFolder { get => _saveFolder; set => Set(ref _saveFolder, value ?? string.Empty); }

    /// <summary>The chosen folder, or Pictures\Screenshots.</summary>
    [JsonIgnore]
    public string EffectiveSaveFolder => SaveFolder.Length > 0
        ? SaveFolder
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");

    /// <summary>Shows a save dialog instead of saving straight into the folder.</summary>
    public bool AskWhereToSave { get => _askWhereToSave; set => Set(ref _askWhereToSave, value); }

    /// <summary>The name a screenshot taken at <paramref name="time"/> is saved under.</summary>
    public static string NewFileName(DateTime time) => $"Screenshot {time:yyyy-MM-dd HHmmss}.png";
}

/// <summary>The vision model that reads and describes snaps, and how text is read.</summary>
public sealed class VisionSettings : ObservableObject
{
    private string _modelPath = string.Empty;
    private string _projectorPath = string.Empty;
    private bool _useGpu = true;
    private int _gpuLayers = 99;
    private int _contextSize = 8192;
    private int _unloadAfterMinutes = 10;
    private string _onlineModel = string.Empty;
    private TextEngine _textEngine;
    private string _promptStyle = "midjourney";
    private int _maxImageSide = 1536;
    private bool _describeInArabic;

    /// <summary>The model's GGUF file.</summary>
    public string ModelPath { get => _modelPath; set => Set(ref _modelPath, value ?? string.Empty); }

    /// <summary>Its projector (mmproj) file, which lets the model see.</summary>
    public string ProjectorPath { get => _projectorPath; set => Set(ref _projectorPath, value ?? string.Empty); }

    public bool UseGpu { get => _useGpu; set => Set(ref _useGpu, value); }
    public int GpuLayers { get => _gpuLayers; set => Set(ref _gpuLayers, value); }
    public int ContextSize { get => _contextSize; set => Set(ref _contextSize, value); }

    /// <summary>Both files are on disk.</summary>
    [JsonIgnore]
    public bool IsReady => File.Exists(ModelPath) && File.Exists(ProjectorPath);

    /// <summary>Minutes without a job before the model leaves memory; zero or less keeps it.</summary>
    public int UnloadAfterMinutes { get => _unloadAfterMinutes; set => Set(ref _unloadAfterMinutes, value); }

    /// <summary>The online model reference that answers instead of the local model; empty for none.</summary>
    public string OnlineModel { get => _onlineModel; set => Set(ref _onlineModel, value ?? string.Empty); }

    public TextEngine TextEngine { get => _textEngine; set => Set(ref _textEngine, value); }

    /// <summary>The id of the image-prompt style.</summary>
    public string PromptStyle { get => _promptStyle; set => Set(ref _promptStyle, value ?? string.Empty); }

    /// <summary>The longest side, in pixels, of an image sent to the model.</summary>
    public int MaxImageSide { get => _maxImageSide; set => Set(ref _maxImageSide, value); }

    /// <summary>Descriptions are written in Arabic rather than English.</summary>
    public bool DescribeInArabic { get => _describeInArabic; set => Set(ref _describeInArabic, value); }
}

/// <summary>The voices that read text aloud: a cloud voice, the natural (Piper) voices and the Windows voices.</summary>
public sealed class SpeechSettings : ObservableObject
{
    private string _cloud = string.Empty;
    private string _cloudKey = string.Empty;
    private string _cloudVoice = string.Empty;
    private string _cloudModel = string.Empty;
    private string _cloudStyle = string.Empty;
    private string _cloudBaseUrl = "https://api.openai.com/v1";
    private double _rate = 1.0;
    private bool _natural;
    private string _naturalArabic = "ar_JO-kareem-medium";
    private string _naturalGerman = "de_DE-thorsten-medium";
    private string _naturalEnglish = "en_US-lessac-medium";
    private string _arabicVoice = string.Empty;
    private string _germanVoice = string.Empty;
    private string _englishVoice = string.Empty;

    /// <summary>"" (off), "elevenlabs" or "openai".</summary>
    public string Cloud { get => _cloud; set => Set(ref _cloud, value ?? string.Empty); }

    /// <summary>The cloud key, encrypted for the Windows user.</summary>
    public string CloudKey { get => _cloudKey; set => Set(ref _cloudKey, value ?? string.Empty); }

    public string CloudVoice { get => _cloudVoice; set => Set(ref _cloudVoice, value ?? string.Empty); }
    public string CloudModel { get => _cloudModel; set => Set(ref _cloudModel, value ?? string.Empty); }

    /// <summary>How an OpenAI voice is asked to sound.</summary>
    public string CloudStyle { get => _cloudStyle; set => Set(ref _cloudStyle, value ?? string.Empty); }

    /// <summary>The address of the OpenAI-compatible server.</summary>
    public string CloudBaseUrl { get => _cloudBaseUrl; set => Set(ref _cloudBaseUrl, value ?? string.Empty); }

    public double Rate { get => _rate; set => Set(ref _rate, value); }

    /// <summary>Read with the natural on-device voices when they are downloaded.</summary>
    public bool Natural { get => _natural; set => Set(ref _natural, value); }

    public string NaturalArabic { get => _naturalArabic; set => Set(ref _naturalArabic, value ?? string.Empty); }
    public string NaturalGerman { get => _naturalGerman; set => Set(ref _naturalGerman, value ?? string.Empty); }
    public string NaturalEnglish { get => _naturalEnglish; set => Set(ref _naturalEnglish, value ?? string.Empty); }

    /// <summary>The natural voice chosen for a language ("ar", "de", anything else English), or null.</summary>
    public string? NaturalVoiceFor(string language)
    {
        var id = language switch { "ar" => NaturalArabic, "de" => NaturalGerman, _ => NaturalEnglish };
        return id.Length > 0 ? id : null;
    }

    /// <summary>Windows voice ids; empty picks the first installed voice of the language.</summary>
    public string ArabicVoice { get => _arabicVoice; set => Set(ref _arabicVoice, value ?? string.Empty); }
    public string GermanVoice { get => _germanVoice; set => Set(ref _germanVoice, value ?? string.Empty); }
    public string EnglishVoice { get => _englishVoice; set => Set(ref _englishVoice, value ?? string.Empty); }
}
