using Ralrorex.Shared;

namespace Ralrorex.Media.Core;

/// <summary>Settings of the transcription and recording workflows.</summary>
public sealed class MediaSettings : ObservableObject
{
    /// <summary>
    /// Written with the rest of the settings by Save.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Each setter below normalizes its value; an unknown string falls back to the default named in
    /// that setter.
    /// </summary>
    private string _spokenLanguage = "auto";
    private string _translateTo = "ar";
    private bool _makeSubtitles = true;
    private bool _makeSummary = true;
    private string _summaryLanguage = "ar";
    /// <summary>
    /// The LineChars setter keeps this within 20..80; the 42 default is inside that range.
    /// </summary>
    private int _lineChars = 42;
    private bool _subtitleRecordings = true;

    /// <summary>Where finished subtitle and transcript files are saved (next to the video by default).</summary>
    private string _recordingsFolder = string.Empty;
    private bool _recordSystemSound = true;
    private bool _recordMicrophone = true;
    private int _frameRate = 30;
    private bool _showCursor = true;

    /// <summary>Names to keep spelled exactly so.</summary>
    private string _hintWords = string.Empty;

    /// <summary>The default global record shortcut (Ctrl+Alt+R).</summary>
    public static GlobalHotkey DefaultRecordHotkey { get; } = new(0x52, KeyModifiers.Alt | KeyModifiers.Control);

    /// <summary>
    /// A null assignment through RecordHotkey restores this default.
    /// </summary>
    private GlobalHotkey _recordHotkey = DefaultRecordHotkey;
    private bool _recordHotkeyEnabled = true;

    /// <summary>Count the last seconds before a recording starts.</summary>
    private bool _recordCountdown = true;

    /// <summary>What records the screen: "ffmpeg", "windows", or "auto" to choose.</summary>
    private string _recordEngine = "auto";

    /// <summary>An ffmpeg.exe chosen by the user; empty when none is set.</summary>
    private string _ffmpegPath = string.Empty;

    public bool MakeSubtitles { get => _makeSubtitles; set => Set(ref _makeSubtitles, value); }
    public bool MakeSummary { get => _makeSummary; set => Set(ref _makeSummary, value); }

    /// <summary><c>ar</c>, <c>de</c> or <c>en</c>.</summary>
    public string SummaryLanguage { get => _summaryLanguage; set => Set(ref _summaryLanguage, value is "de" or "en" ? value : "ar"); }

    /// <summary>Characters per subtitle line — small screens want shorter lines.</summary>
    public int LineChars { get => _lineChars; set => Set(ref _lineChars, Math.Clamp(value, 20, 80)); }

    /// <summary>Create a subtitle file next to every finished recording.</summary>
    public bool SubtitleRecordings { get => _subtitleRecordings; set => Set(ref _subtitleRecordings, value); }

    /// <summary>Where finished subtitle and transcript files are saved; empty means next to the video.</summary>
    public string RecordingsFolder { get => _recordingsFolder; set => Set(ref _recordingsFolder, value ?? string.Empty); }

    public bool RecordSystemSound { get => _recordSystemSound; set => Set(ref _recordSystemSound, value); }
    public bool RecordMicrophone { get => _recordMicrophone; set => Set(ref _recordMicrophone, value); }
    /// <summary>
    /// Only 15, 30 and 60 are kept; any other value becomes 30.
    /// </summary>
    public int FrameRate { get => _frameRate; set => Set(ref _frameRate, value == 60 ? 60 : value == 15 ? 15 : 30); }
    public bool ShowCursor { get => _showCursor; set => Set(ref _showCursor, value); }

    /// <summary>
    /// Words the speech model should keep spelled exactly — names, products, jargon that it would
    /// otherwise mangle.
    /// </summary>
    public string HintWords { get => _hintWords; set => Set(ref _hintWords, value ?? string.Empty); }

    /// <summary>
    /// Null never reaches the field; it is replaced with the default shortcut.
    /// </summary>
    public GlobalHotkey RecordHotkey { get => _recordHotkey; set => Set(ref _recordHotkey, value ?? DefaultRecordHotkey); }
    public bool RecordHotkeyEnabled { get => _recordHotkeyEnabled; set => Set(ref _recordHotkeyEnabled, value); }
    public bool RecordCountdown { get => _recordCountdown; set => Set(ref _recordCountdown, value); }

    public string RecordEngine
    {
        get => _recordEngine;
        // Anything but "ffmpeg" or "windows", null included, becomes "auto".
        set => Set(ref _recordEngine, value is "ffmpeg" or "windows" ? value : "auto");
    }

    public string FfmpegPath { get => _ffmpegPath; set => Set(ref _ffmpegPath, value ?? string.Empty); }

    /// <summary>
    /// ClipCount stays within 1..10 through its setter.
    /// </summary>
    private int _clipCount = 5;
    private string _clipLength = "medium";
    private string _clipCaptions = "pop";
    private string _clipPosition = "middle";
    private string _clipFraming = "face";
    private string _clipLanguage = "ar";

    /// <summary>The most candidates a video may produce.</summary>
    public int ClipCount { get => _clipCount; set => Set(ref _clipCount, Math.Clamp(value, 1, 10)); }

    /// <summary><c>short</c> (15–30 s), <c>medium</c> (20–60 s) or <c>long</c> (45–90 s).</summary>
    public string ClipLength { get => _clipLength; set => Set(ref _clipLength, value is "short" or "long" ? value : "medium"); }

    /// <summary><c>pop</c>, <c>highlight</c>, <c>classic</c> or <c>none</c>.</summary>
    public string ClipCaptions { get => _clipCaptions; set => Set(ref _clipCaptions, value is "highlight" or "classic" or "none" ? value : "pop"); }

    /// <summary><c>top</c>, <c>middle</c> or <c>bottom</c>.</summary>
    public string ClipPosition { get => _clipPosition; set => Set(ref _clipPosition, value is "top" or "bottom" ? value : "middle"); }

    /// <summary><c>center</c>, <c>face</c> or <c>fit</c>.</summary>
    public string ClipFraming { get => _clipFraming; set => Set(ref _clipFraming, value is "center" or "fit" ? value : "face"); }

    /// <summary><c>ar</c>, <c>de</c> or <c>en</c>.</summary>
    public string ClipLanguage { get => _clipLanguage; set => Set(ref _clipLanguage, value is "de" or "en" ? value : "ar"); }

    /// <summary>The clip options for the chosen length; <paramref name="rtl"/> for right-to-left captions.</summary>
    public ClipOptions ClipOptions(bool rtl) => ClipLength switch
    {
        "short" => new ClipOptions(ClipCount, 15, 30, ClipCaptions, ClipPosition, ClipFraming, rtl),
        "long" => new ClipOptions(ClipCount, 45, 90, ClipCaptions, ClipPosition, ClipFraming, rtl),
        _ => new ClipOptions(ClipCount, 20, 60, ClipCaptions, ClipPosition, ClipFraming, rtl),
    };

    /// <summary><c>auto</c>, <c>ar</c>, <c>de</c> or <c>en</c>.</summary>
    public string SpokenLanguage { get => _spokenLanguage; set => Set(ref _spokenLanguage, value is "auto" or "ar" or "de" or "en" ? value : "auto"); }

    /// <summary><c>none</c>, <c>ar</c>, <c>de</c> or <c>en</c>.</summary>
    public string TranslateTo { get => _translateTo; set => Set(ref _translateTo, value is "ar" or "de" or "en" ? value : "none"); }

    /// <summary>
    /// LoadOrDefault supplies fresh defaults. Values loaded from the file go through the same
    /// normalizing setters, assuming the deserializer uses them.
    /// </summary>
    public static MediaSettings Load(string file) => JsonFile.LoadOrDefault(file, () => new MediaSettings());
    public void Save(string file) => JsonFile.Save(file, this);
}
