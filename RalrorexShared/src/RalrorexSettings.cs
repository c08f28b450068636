namespace Ralrorex.Shared;

/// <summary>The hub's own settings: look, language, start-up and which modules run. Kept as settings.json in the root folder.</summary>
public sealed class RalrorexSettings : ObservableObject
{
    ThemeChoice _theme = ThemeChoice.Dark;
    LanguageChoice _language = LanguageChoice.System;
    bool _firstRunCompleted, _startWithWindows = true, _checkUpdates = true, _sameUnloadTime;
    bool _askedAboutStandaloneApps, _askedAboutStandaloneShot;
    bool _flow = true, _snap = true, _write = true, _note = true, _letters = true, _calls = true, _media = true,
         _pdf = true, _image = true, _chat = true, _monitor = true, _x = true, _music = true, _notebook = true, _shots = true;
    int _unloadAfterMinutes = 10;

    public ThemeChoice Theme { get => _theme; set => Set(ref _theme, value); }
    public LanguageChoice Language { get => _language; set => Set(ref _language, value); }
    public bool FirstRunCompleted { get => _firstRunCompleted; set => Set(ref _firstRunCompleted, value); }
    public bool StartWithWindows { get => _startWithWindows; set => Set(ref _startWithWindows, value); }
    public bool CheckUpdates { get => _checkUpdates; set => Set(ref _checkUpdates, value); }
    /// <summary>One idle-unload time for every module, copied onto them.</summary>
    public bool SameUnloadTime { get => _sameUnloadTime; set => Set(ref _sameUnloadTime, value); }
    public int UnloadAfterMinutes { get => _unloadAfterMinutes; set => Set(ref _unloadAfterMinutes, value); }
    public bool AskedAboutStandaloneApps { get => _askedAboutStandaloneApps; set => Set(ref _askedAboutStandaloneApps, value); }
    public bool AskedAboutStandaloneShot { get => _askedAboutStandaloneShot; set => Set(ref _askedAboutStandaloneShot, value); }

    // The module switches: each is named <module key>Enabled, as the General page looks them up.
    public bool FlowEnabled { get => _flow; set => Set(ref _flow, value); }
    public bool SnapEnabled { get => _snap; set => Set(ref _snap, value); }
    public bool WriteEnabled { get => _write; set => Set(ref _write, value); }
    public bool NoteEnabled { get => _note; set => Set(ref _note, value); }
    public bool LettersEnabled { get => _letters; set => Set(ref _letters, value); }
    public bool CallsEnabled { get => _calls; set => Set(ref _calls, value); }
    public bool MediaEnabled { get => _media; set => Set(ref _media, value); }
    public bool PdfEnabled { get => _pdf; set => Set(ref _pdf, value); }
    public bool ImageEnabled { get => _image; set => Set(ref _image, value); }
    public bool ChatEnabled { get => _chat; set => Set(ref _chat, value); }
    public bool MonitorEnabled { get => _monitor; set => Set(ref _monitor, value); }
    public bool XEnabled { get => _x; set => Set(ref _x, value); }
    public bool MusicEnabled { get => _music; set => Set(ref _music, value); }
    public bool NotebookEnabled { get => _notebook; set => Set(ref _notebook, value); }
    public bool ShotsEnabled { get => _shots; set => Set(ref _shots, value); }

    /// <summary>Module download folders to delete at the next start, when nothing holds them.</summary>
    public List<string> PendingDeletes { get; set; } = new();

    static string FileOf(RalrorexPaths paths) => Path.Combine(paths.Root, "settings.json");

    /// <summary>The saved settings, or the defaults when there are none or the file is broken.</summary>
    public static RalrorexSettings Load(RalrorexPaths paths) => JsonFile.LoadOrDefault(FileOf(paths), () => new RalrorexSettings());

    public void Save(RalrorexPaths paths) => JsonFile.Save(FileOf(paths), this);
}
