using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using Ralrorex.Shared;

namespace Ralrorex.Note.Core;

/// <summary>Everything Ralrorex Note remembers between runs.</summary>
public sealed class NoteSettings : ObservableObject
{
    /// <summary>The Pause key alone, the key the settings page puts back.</summary>
    public static GlobalHotkey DefaultHotkey { get; } = new(0x13 /* Pause */, KeyModifiers.None);

    /// <summary>How many files the recent list keeps.</summary>
    public const int MaxRecent = 20;

    /// <summary>The settings in the file, or the defaults when it is missing or broken.</summary>
    public static NoteSettings Load(string path) => JsonFile.LoadOrDefault(path, () => new NoteSettings());

    public void Save(string path) => JsonFile.Save(path, this);

    /// <summary>Newest first.</summary>
    public ObservableCollection<string> RecentFiles { get; set; } = [];

    /// <summary>Moves the path to the front of the recent list, once, and keeps the list short.</summary>
    public void AddRecent(string path)
    {
        // Windows paths differ only in case for the same file.
        foreach (var old in RecentFiles.Where(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToList())
            RecentFiles.Remove(old);
        RecentFiles.Insert(0, path);
        while (RecentFiles.Count > MaxRecent)
            RecentFiles.RemoveAt(RecentFiles.Count - 1);
    }

    public GlobalHotkey NewNoteHotkey { get => _newNoteHotkey; set => Set(ref _newNoteHotkey, value ?? DefaultHotkey); }
    public bool NewNoteHotkeyEnabled { get => _newNoteHotkeyEnabled; set => Set(ref _newNoteHotkeyEnabled, value); }

    /// <summary>"Edit with Ralrorex Note" in Explorer's menu.</summary>
    public bool ExplorerMenu { get => _explorerMenu; set => Set(ref _explorerMenu, value); }

    /// <summary>Empty means the default notes folder.</summary>
    public string NotesFolder
    {
        get => _notesFolder;
        set { if (Set(ref _notesFolder, value ?? string.Empty)) OnPropertyChanged(nameof(NotesFolderPath)); }
    }

    [JsonIgnore]
    public string NotesFolderPath => NotesFolder.Length > 0 ? NotesFolder : NoteLibrary.DefaultFolder;

    public bool KeepNotesInFolder { get => _keepNotesInFolder; set => Set(ref _keepNotesInFolder, value); }
    public bool WordSuggestions { get => _wordSuggestions; set => Set(ref _wordSuggestions, value); }
    public bool SpellCheck { get => _spellCheck; set => Set(ref _spellCheck, value); }

    /// <summary>Seconds between two backups of the session; at least one.</summary>
    public int BackupSeconds { get => _backupSeconds; set => Set(ref _backupSeconds, Math.Max(1, value)); }

    public bool WordWrap { get => _wordWrap; set => Set(ref _wordWrap, value); }
    public bool ShowWhitespace { get => _showWhitespace; set => Set(ref _showWhitespace, value); }
    public bool LineNumbers { get => _lineNumbers; set => Set(ref _lineNumbers, value); }
    public int TabSize { get => _tabSize; set => Set(ref _tabSize, Math.Clamp(value, 1, 16)); }
    public int FontSize { get => _fontSize; set => Set(ref _fontSize, Math.Clamp(value, 6, 72)); }
    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, string.IsNullOrWhiteSpace(value) ? "Consolas" : value); }
    public bool RestoreSession { get => _restoreSession; set => Set(ref _restoreSession, value); }
    public bool CloseWithLastTab { get => _closeWithLastTab; set => Set(ref _closeWithLastTab, value); }

    public int SchemaVersion { get; set; } = 1;

    private GlobalHotkey _newNoteHotkey = DefaultHotkey;
    private bool _newNoteHotkeyEnabled = true;
    private bool _explorerMenu;
    private string _notesFolder = string.Empty;
    private bool _keepNotesInFolder = true;
    private bool _wordSuggestions = true;
    private bool _spellCheck = true;
    private int _backupSeconds = 10;
    private bool _wordWrap = true;
    private bool _showWhitespace;
    private bool _lineNumbers = true;
    private int _tabSize = 4;
    private int _fontSize = 14;
    private string _fontFamily = "Consolas";
    private bool _restoreSession = true;
    private bool _closeWithLastTab;
}
