using System.Windows.Threading;
using Ralrorex.Shared;
using Ralrorex.Shots.Core.Infrastructure;
using Ralrorex.Shots.Core.Library;
using Ralrorex.Shots.Core.Settings;

namespace Ralrorex.Shots.App.Services;

/// <summary>
/// The module's settings and library, loaded from its folder and written back a moment after
/// each change. One while the module runs.
/// </summary>
internal sealed class ShotHost : IDisposable
{
    /// <summary>Deleted rows the server has seen are dropped after this long.</summary>
    private static readonly TimeSpan TombstoneAge = TimeSpan.FromDays(30);

    public static ShotHost? Current { get; set; }

    public ShotPaths Paths { get; }
    public ShotSettings Settings { get; }
    public ShotLibrary Library { get; }

    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };

    public ShotHost(ShotPaths paths)
    {
        Paths = paths;
        paths.EnsureCreated();
        Settings = JsonFile.LoadOrDefault(paths.SettingsFile, () => new ShotSettings());
        Library = ShotLibrary.Load(paths.LibraryFile);
        if (Library.PurgeOldTombstones(TombstoneAge) > 0) Library.Save(paths.LibraryFile);

        // A burst of changes is written once, 600 ms after the last one.
        _saveTimer.Tick += (_, _) => SaveNow();
        Library.Changed += MarkDirty;
        Settings.PropertyChanged += (_, _) => MarkDirty();
    }

    private void MarkDirty()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void SaveNow()
    {
        _saveTimer.Stop();
        try
        {
            JsonFile.Save(Paths.SettingsFile, Settings);
            Library.Save(Paths.LibraryFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Shot: saving the library failed", ex);
        }
    }

    public void Dispose() => SaveNow();
}
