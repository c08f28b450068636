using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Ralrorex.Shared;
using Ralrorex.Shots.Core.Infrastructure;

namespace Ralrorex.Shots.Core.Settings;

/// <summary>Shot's settings.</summary>
public sealed class ShotSettings : ObservableObject
{
    // UI prefs
    private UiLanguage _language;
    public UiLanguage Language { get => _language; set => Set(ref _language, value); }
    private ThemePreference _theme;
    public ThemePreference Theme { get => _theme; set => Set(ref _theme, value); }

    // paths
    private string _shotsFolder = "";
    /// <summary>
    /// Null becomes "" so the setting never holds null; "" then means the default folder.
    /// </summary>
    public string ShotsFolder { get => _shotsFolder; set => Set(ref _shotsFolder, value ?? ""); }

    /// <summary>
    /// Derived only, so it is not saved; an empty or blank ShotsFolder falls back to the default.
    /// </summary>
    [JsonIgnore]
    public string ResolvedShotsFolder =>
        string.IsNullOrWhiteSpace(ShotsFolder) ? ShotPaths.DefaultShotsFolder : ShotsFolder;

    // hotkeys — accelerator strings in HotkeyBinding's form: "Ctrl+Alt+S", "PrintScreen".
    private string _captureHotkey = HotkeyBinding.DefaultCapture.ToString();
    /// <summary>
    /// Stored as text in HotkeyBinding form; a string TryParse rejects still saves here, so check
    /// it where it is used.
    /// </summary>
    public string CaptureHotkey { get => _captureHotkey; set => Set(ref _captureHotkey, value ?? ""); }
    private string _quickHotkey = HotkeyBinding.DefaultQuick.ToString();
    public string QuickHotkey { get => _quickHotkey; set => Set(ref _quickHotkey, value ?? ""); }

    // behaviour
    private bool _startWithWindows = true;
    public bool StartWithWindows { get => _startWithWindows; set => Set(ref _startWithWindows, value); }
    private bool _showToast = true;
    public bool ShowToast { get => _showToast; set => Set(ref _showToast, value); }
    private bool _checkUpdates = true;
    public bool CheckUpdates { get => _checkUpdates; set => Set(ref _checkUpdates, value); }

    // sync — the home server. The URL and the protected token are the two halves
    // of one link.
    private string _serverUrl = "";
    public string ServerUrl { get => _serverUrl; set => Set(ref _serverUrl, (value ?? "").Trim().TrimEnd('/')); }
    private string _serverTokenProtected = "";
    /// <summary>The server token in protected form, never plaintext.</summary>
    public string ServerTokenProtected { get => _serverTokenProtected; set => Set(ref _serverTokenProtected, value ?? ""); }
    private bool _autoSync = true;
    public bool AutoSync { get => _autoSync; set => Set(ref _autoSync, value); }
    private string _lastSubject = "";
    public string LastSubject { get => _lastSubject; set => Set(ref _lastSubject, value ?? ""); }
    /// <summary>
    /// A plain list that raises no event itself; change it through RememberSubject so observers are
    /// notified.
    /// </summary>
    public List<string> RecentSubjects { get; set; } = new();

    public void RememberSubject(string subject)
    {
        subject = (subject ?? "").Trim();
        // Set before the empty check, so a blank subject still clears LastSubject but leaves the
        // recent list alone.
        LastSubject = subject;
        if (subject.Length == 0) return;
        // Moves a case-insensitive duplicate to the front with the new casing instead of keeping
        // two entries.
        RecentSubjects.RemoveAll(s => string.Equals(s, subject, StringComparison.OrdinalIgnoreCase));
        RecentSubjects.Insert(0, subject);
        // Caps the list at 15 and drops the oldest, e.g. 16 entries become 15.
        if (RecentSubjects.Count > 15) RecentSubjects.RemoveRange(15, RecentSubjects.Count - 15);
        // The list is changed in place, so Set never fires; raise the change by hand.
        OnPropertyChanged(nameof(RecentSubjects));
    }

    // ── viewer ─────────────────────────────────────────────
    private ViewerSize _viewerSize = ViewerSize.Medium;
    public ViewerSize ViewerSize { get => _viewerSize; set => Set(ref _viewerSize, value); }
    private bool _notesBeside = true;
    /// <summary>Notes beside the image (wide window) vs below (tall).</summary>
    public bool NotesBeside { get => _notesBeside; set => Set(ref _notesBeside, value); }

    /// <summary>Remembered pick regions, keyed by monitor: value = the last region
    /// drawn on that monitor. A dictionary rather than a field per monitor —
    /// monitors plug and unplug, and a stale remembered region on a reconnected
    /// monitor is excused by the clamp at pick time.</summary>
    public Dictionary<string, Region> Regions { get; set; } = new();
}

/// <summary>A remembered pick region in LOCAL monitor pixels — the four numbers
/// set jointly, never piecemeal. Bounds checking is
/// <see cref="IsUsable"/> here and <see cref="FitInto"/> at the use site.</summary>
public sealed record Region(int X, int Y, int Width, int Height)
{
    [JsonIgnore]
    public bool IsUsable => Width >= 4 && Height >= 4;

    /// <summary>Fits the region onto a monitor of the given local size (remote
    /// sessions and changed resolutions change the numbers). Returns null when
    /// nothing useful survives the clamp.</summary>
    public Region? FitInto(int monitorWidth, int monitorHeight)
    {
        // Shrinks first, then moves into bounds: a 3000x800 region at (500,100) on a 1920x1080
        // monitor becomes 1920x800 at (0,100).
        var width = Math.Min(Width, monitorWidth);
        var height = Math.Min(Height, monitorHeight);
        // Math.Max guards the upper bound: Clamp throws when max is below min, e.g. for a zero or
        // negative monitor size.
        var left = Math.Clamp(X, 0, Math.Max(0, monitorWidth - width));
        var top = Math.Clamp(Y, 0, Math.Max(0, monitorHeight - height));
        var fitted = new Region(left, top, width, height);
        return fitted.IsUsable ? fitted : null;
    }
}
