using System.Windows;
using System.Windows.Media.Imaging;
using Ralrorex.Shared;
using Ralrorex.Shared.Platform;
using Ralrorex.Shell;
using Ralrorex.Shots.App.UI;
using Ralrorex.Shots.Core.Settings;
using Ralrorex.Shots.Core.Sync;
using SysRect = System.Drawing.Rectangle;

namespace Ralrorex.Shots.App.Services;

/// <summary>
/// Takes a shot: freezes the monitor under the cursor, lets an area be chosen and marked (the
/// last area there is preselected), or takes that last area again at once. The picture goes into
/// the shots folder, in a sub-folder per subject, and into the library.
/// </summary>
internal sealed class CaptureController(ShotHost host)
{
    public static CaptureController? Current { get; set; }

    /// <summary>A second press while a shot is being taken is ignored.</summary>
    private bool _capturing;

    private ShotSettings Settings => host.Settings;

    /// <summary>Shows the overlay over the monitor under the cursor.</summary>
    public void Choose() => Capture(shot =>
    {
        var key = MonitorKey(shot);
        var last = Settings.Regions.TryGetValue(key, out var region) ? region.FitInto(shot.Bounds.Width, shot.Bounds.Height) : null;
        var subjects = Settings.RecentSubjects.Concat(host.Library.Subjects()).Distinct(StringComparer.OrdinalIgnoreCase);
        var overlay = new OverlayWindow(shot, last, subjects, Settings.LastSubject);
        overlay.ShowDialog();
        if (overlay.Result is not { } result) return true;
        Save(shot, result.Region, result.Subject, result.Note, result.Ink);
        // A full-screen shot leaves the remembered area as it was.
        if (!result.FullScreen)
            Settings.Regions[key] = new Region(result.Region.X, result.Region.Y, result.Region.Width, result.Region.Height);
        return true;
    });

    /// <summary>Takes the last area of the monitor under the cursor; without one, lets it be chosen.</summary>
    public void Quick()
    {
        var taken = Capture(shot =>
        {
            if (!Settings.Regions.TryGetValue(MonitorKey(shot), out var region)
                || region.FitInto(shot.Bounds.Width, shot.Bounds.Height) is not { } fitted) return false;
            Save(shot, new SysRect(fitted.X, fitted.Y, fitted.Width, fitted.Height), Settings.LastSubject, "", null);
            return true;
        });
        if (!taken) Choose();
    }

    /// <summary>Captures every monitor and hands on the one under the cursor; false when the
    /// action did not take a shot.</summary>
    private bool Capture(Func<MonitorShot, bool> action)
    {
        if (_capturing) return true;
        _capturing = true;
        List<MonitorShot>? shots = null;
        try
        {
            shots = ScreenCapture.CaptureAll();
            var cursor = System.Windows.Forms.Cursor.Position;
            return action(shots.FirstOrDefault(s => s.Bounds.Contains(cursor)) ?? shots[0]);
        }
        catch (Exception ex)
        {
            Log.Error("Shot: capture failed", ex);
            RalrorexDialog.Show(Loc.F("capture.failed", ex.Message), "Ralrorex Shot", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            return true;
        }
        finally
        {
            foreach (var shot in shots ?? []) shot.Dispose();
            _capturing = false;
        }
    }

    /// <summary>The remembered areas are kept per monitor, by its device name.</summary>
    private static string MonitorKey(MonitorShot shot) =>
        System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.Bounds == shot.Bounds)?.DeviceName
        ?? $"{shot.Bounds.X},{shot.Bounds.Y}";

    private void Save(MonitorShot shot, SysRect area, string subject, string note, ShotInk? ink)
    {
        var png = shot.CropPng(area);
        if (ink is not null) png = ink.Burn(png, area);

        var folder = Path.Combine(Settings.ResolvedShotsFolder, SyncClient.SafeName(subject));
        Directory.CreateDirectory(folder);
        var name = "Shot " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
        var path = Path.Combine(folder, name + ".png");
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}).png");
        File.WriteAllBytes(path, png);

        var saved = host.Library.Add(path, area.Width, area.Height, subject);
        if (note.Length > 0) host.Library.AddNote(saved, note);
        Settings.RememberSubject(subject);
        Log.Info("Shot: saved " + path);

        BitmapSource picture;
        using (var stream = new MemoryStream(png))
            picture = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        ShotFiles.SaveThumb(host.Paths, saved, picture);
        ShotsModule.RefreshWindow();
        if (Settings.ShowToast) ToastWindow.ShowFor(saved, picture);
    }
}
