using System.IO;
using Ralrorex.Note.Core;
using Ralrorex.Shared;

namespace Ralrorex.Note.App;

/// <summary>One open file, or an untitled note. Owns its watch on the disk.</summary>
internal sealed class NoteDocument : ObservableObject, IDisposable
{
    private string _path;
    private bool _dirty;
    private bool _changedOnDisk;
    private bool _formatChanged;
    private NoteLanguage _language = Languages.Plain;
    private TextEncoding _encoding = TextEncoding.Utf8;
    private LineEnding _lineEnding;

    private string _untitledName = string.Empty;
    private bool _isActive;
    private FileSystemWatcher _watcher;
    private bool _isNoteShot;

    public NoteDocument(string id, string path, string untitledName)
    {
        // Path is assigned last through the property, so the first watch and disk stamp run with
        // Id and the untitled name already in place.
        Id = id;
        _untitledName = untitledName;
        Path = path;
    }

    public string Id { get; }

    public string UntitledName
    {
        get => _untitledName;
        set { if (Set(ref _untitledName, value)) { OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(ToolTip)); } }
    }

    /// <summary>The user has already fixed this note's name.</summary>
    public bool NameChosen { get; set; }

    public bool IsNoteShot { get => _isNoteShot; set => Set(ref _isNoteShot, value); }

    public bool PendingNoteShot { get; set; }

    public string Path
    {
        get => _path;
        set
        {
            // Set only reports true when the path really changes, so re-assigning the same path
            // neither restamps the disk time nor rebuilds the watcher.
            if (Set(ref _path, value))
            {
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(ToolTip));
                // The stamp must be taken before the new watcher exists, so the file as it stands
                // now becomes the baseline for later external-change checks.
                StampDisk();
                Watch();
            }
        }
    }

    public bool IsUntitled => Path == null;

    public string Title => Path != null ? System.IO.Path.GetFileName(Path) : UntitledName;

    public string ToolTip => Path ?? $"{UntitledName} (not saved yet)";

    /// <summary>The text differs from what is saved.</summary>
    public bool Dirty
    {
        get => _dirty;
        set { if (Set(ref _dirty, value)) OnPropertyChanged(nameof(IsModified)); }
    }

    /// <summary>Language, encoding or line ending were changed.</summary>
    public bool FormatChanged
    {
        get => _formatChanged;
        set { if (Set(ref _formatChanged, value)) OnPropertyChanged(nameof(IsModified)); }
    }

    public bool IsModified => Dirty || FormatChanged;

    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

    /// <summary>Another program changed or deleted the file after it was opened.</summary>
    public bool ChangedOnDisk { get => _changedOnDisk; set => Set(ref _changedOnDisk, value); }

    public NoteLanguage Language { get => _language; set => Set(ref _language, value); }
    public TextEncoding Encoding { get => _encoding; set => Set(ref _encoding, value); }
    public LineEnding LineEnding { get => _lineEnding; set => Set(ref _lineEnding, value); }

    /// <summary>When this note was last written. The watcher's own events fire within moments of the
    /// save that caused them, which is not worth warning about.</summary>
    public DateTime LastSavedUtc { get; set; }

    public event Action<NoteDocument> DiskChanged;

    /// <summary>Watch the folder rather than the file, filtered on the file's name.</summary>
    private void Watch()
    {
        // Each path change replaces the watch; the old watcher is disposed first so a renamed note
        // stops reporting on its former file.
        _watcher?.Dispose();
        _watcher = null;

        // An untitled note, a path without a folder, or a folder that does not exist leaves the
        // note with no watcher and no disk events.
        if (_path is null || System.IO.Path.GetDirectoryName(_path) is not { } folder || !Directory.Exists(folder))
            return;

        try
        {
            _watcher = new FileSystemWatcher(folder, System.IO.Path.GetFileName(_path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            // The handlers run on a watcher thread, so DiskChanged is raised off the UI thread.
            _watcher.Changed += (_, _) => OnDisk();
            _watcher.Created += (_, _) => OnDisk();
            // A deletion or a rename of the file (or of another file to this name) is reported too.
            _watcher.Renamed += (_, _) => OnDisk();
            _watcher.Deleted += (_, _) => OnDisk();
        }
        catch (Exception ex)
        {
            // A network drive or a removed device can refuse the watch.
            Log.Warn($"Cannot watch {_path}", ex);
        }
    }

    /// <summary>The timestamp at the last open or save, to tell an external write from our own.</summary>
    public DateTime? DiskStamp { get; private set; }

    public void StampDisk()
    {
        try
        {
            // A missing file gives a null stamp, and ChangedSinceStamp then always answers false
            // until the next stamp.
            DiskStamp = _path != null && File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiskStamp = null;
        }
    }

    /// <summary>Did someone overwrite the file since the last open or save of this note? This reads the
    /// file rather than trusting the watcher, and allows two seconds of slack for the filesystem clock.</summary>
    public bool ChangedSinceStamp()
    {
        try
        {
            // Only a newer write counts: a write time 3 s past the stamp reports a change, 1.5 s
            // or any earlier time does not.
            return _path != null && DiskStamp is { } stamp && File.Exists(_path) &&
                   File.GetLastWriteTimeUtc(_path) - stamp > TimeSpan.FromSeconds(2);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void OnDisk()
    {
        // With LastSavedUtc left at its default, every watcher event counts as external, since the
        // gap is years.
        if (DateTime.UtcNow - LastSavedUtc > TimeSpan.FromSeconds(2))
            DiskChanged?.Invoke(this);
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
    }
}
