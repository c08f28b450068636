using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Ralrorex.Note.App;
using Ralrorex.Note.Core;
using Ralrorex.Shared;
using Ralrorex.Shell;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.App.UI;
using Ralrorex.Shots.Core.Infrastructure;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.App;

/// <summary>Runs Ralrorex Shot inside the suite. It starts and stops the module, opens its window,
/// and keeps Note shots in step with their Ralrorex Note files.</summary>
public static class ShotsModule
{
    /// <summary>The id <see cref="HotkeyService"/> reports for the capture hotkey; any other id is
    /// the quick-capture hotkey.</summary>
    private const int CaptureHotkeyId = 21075;

    /// <summary>The standing window. <see cref="Open"/> creates it on first use and shows it.</summary>
    private static ShotWindow? _window;

    /// <summary>The hooks behind the hotkeys; <see cref="RetryHotkeys"/> rechecks them.</summary>
    private static HotkeyService? _hotkeys;

    /// <summary>Whether Ralrorex Shot is switched on.</summary>
    public static bool IsRunning => ShotHost.Current is not null && _hotkeys is not null;

    /// <summary>The window itself; null until <see cref="Open"/>.</summary>
    internal static ShotWindow? Window => _window;

    /// <summary>The keys text of the capture hotkey, or blank while the module is off.</summary>
    public static string CaptureHotkeyText => IsRunning
        ? ShotHost.Current!.Settings.CaptureHotkey : string.Empty;

    /// <summary>The keys text of the quick-capture hotkey.</summary>
    public static string QuickHotkeyText => IsRunning
        ? ShotHost.Current!.Settings.QuickHotkey : string.Empty;

    /// <summary>Imports a standalone install if there is one, then reads the shot files and
    /// readies the capture, the server link and the hotkeys. Returns the hotkeys that could not
    /// be taken.</summary>
    public static IReadOnlyList<string> Start(RalrorexPaths paths)
    {
        var folder = paths.ShotDir;
        // The import runs before the host is built, so the host reads the copied library and
        // settings rather than creating empty ones.
        ImportStandalone(folder);
        var host = new ShotHost(new ShotPaths(folder));
        // Set before the controller, sync and hotkeys are built, since IsRunning and the static
        // helpers read ShotHost.Current.
        ShotHost.Current = host;
        Loc.Instance.SetLanguage(host.Settings.Language);
        host.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(host.Settings.Language))
                Loc.Instance.SetLanguage(host.Settings.Language);
        };
        CaptureController.Current = new CaptureController(host);

        ServerSync.Current = new ServerSync(host);
        _hotkeys = new HotkeyService();
        HotkeyService.Current = _hotkeys;
        // Only two hotkeys exist, so every id other than CaptureHotkeyId is taken as the quick
        // capture.
        _hotkeys.Pressed += id =>
        {
            if (id == CaptureHotkeyId) CaptureController.Current.Choose();
            else CaptureController.Current.Quick();
        };

        // Hotkeys another program holds are returned rather than thrown, so the module still
        // starts and RetryHotkeys can try them later.
        var missed = _hotkeys.RegisterFromSettings(host.Settings);
        ServerSync.Current.Start();
        return missed;
    }

    /// <summary>Tries the hotkeys again and returns those still refused. None while the module is
    /// off.</summary>
    public static IReadOnlyList<string> RetryHotkeys()
    {
        return IsRunning ? _hotkeys!.RegisterFromSettings(ShotHost.Current!.Settings) : [];
    }

    /// <summary>Stops the server link and the hooks, closes the window and releases the host.</summary>
    public static void Stop()
    {
        // Stop on a module that never started, or was already stopped, does nothing.
        if (ShotHost.Current is null) return;
        ServerSync.Current?.Stop();
        _hotkeys?.Dispose();
        _hotkeys = null;
        // CloseForReal is used so the window is actually closed, and the next Open builds a fresh
        // one.
        if (_window is not null) { _window.CloseForReal(); _window = null; }
        // The host is released last, after everything that was built from it has stopped.
        ShotHost.Current.Dispose();
        ShotHost.Current = null;
    }

    /// <summary>Shows the standing window on one tab, building it on the first call.</summary>
    public static void Open(string? page = null)
    {
        if (!IsRunning) return;
        _window ??= new ShotWindow();
        _window.ShowFromTray(page ?? "shots");
    }

    /// <summary>Switches to the Shots tab and selects one shot.</summary>
    public static void ShowShot(Shot shot)
    {
        Open(null);
        _window?.ShowShot(shot);
    }

    /// <summary>Opens the capture choice after a short pause, so the menu that asked for it is
    /// gone first.</summary>
    public static void Capture() => Later(() => CaptureController.Current!.Choose());

    /// <summary>Takes a quick capture after the same short pause.</summary>
    public static void QuickCapture() => Later(() => CaptureController.Current!.Quick());

    /// <summary>Re-lists the shots — after a capture, or after toggling <see cref="Shot.Offline"/>.</summary>
    public static void RefreshWindow() => _window?.RefreshSoon();

    /// <summary>Shows a file or folder in Explorer, creating a folder that does not exist yet.</summary>
    /// <remarks>
    /// <see cref="ProcessStartInfo.UseShellExecute"/> is what hands a folder path to Explorer: with it off,
    /// `Process.Start` looks for an <i>executable</i> at that path and throws.
    /// </remarks>
    public static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>Writes pending changes now; does nothing while the module is off.</summary>
    public static void SaveNow() => ShotHost.Current?.SaveNow();

    /// <summary>The Note shot that mirrors a Ralrorex Note file, or null.</summary>
    public static Shot? NoteShotFor(string file)
    {
        if (!IsRunning) return null;
        return ShotHost.Current!.Library.FindBySource(file);
    }

    /// <summary>Turns a Ralrorex Note file into a Note shot, or returns the one it already has.</summary>
    public static Shot? MakeNoteShot(string file, string text)
    {
        if (!IsRunning) return null;
        // Looking up by file first keeps one Note shot per file, even when this is called twice
        // for the same file.
        var existing = NoteShotFor(file);
        if (existing is not null) return existing;

        var host = ShotHost.Current!;
        var shot = host.Library.AddNoteShot(text, host.Settings.LastSubject, "", file);
        // Saved at once so the link to the file survives a crash before the next regular save.
        host.SaveNow();
        Log.Info("Shot: a Ralrorex Note file became a Note shot");
        RefreshWindow();
        return shot;
    }

    /// <summary>Copies the saved text of a Ralrorex Note file into its Note shot.</summary>
    public static void NoteSaved(string file, string text)
    {
        var shot = NoteShotFor(file);
        // Line endings are folded to "\n" so a CRLF file and its shot compare equal; RefreshWindow
        // runs only when SetNoteText reports a change.
        if (shot is not null && ShotHost.Current!.Library.SetNoteText(shot, text.Replace("\r\n", "\n")))
            RefreshWindow();
    }

    /// <summary>Follows a Ralrorex Note file that was renamed or moved.</summary>
    public static void NoteMoved(string oldFile, string newFile)
    {
        var shot = NoteShotFor(oldFile);
        if (shot is null) return;
        // The shot keeps its identity and contents; only the path it follows changes.
        shot.SourceFile = newFile;
        ShotHost.Current!.Library.NotifyChanged();
    }

    /// <summary>Ends the link between a Ralrorex Note file and its Note shot, deleting the shot or
    /// keeping it on its own.</summary>
    public static void StopNoteShot(string file, bool delete)
    {
        var shot = NoteShotFor(file);
        if (shot is null) return;
        if (delete)
        {
            ShotHost.Current!.Library.Delete(shot);
        }
        else
        {
            // An empty SourceFile is what marks a shot as no longer linked to a file.
            shot.SourceFile = "";
            ShotHost.Current!.Library.NotifyChanged();
        }
        RefreshWindow();
    }

    /// <summary>Starts a new Note shot in Ralrorex Note.</summary>
    public static void NewNoteShot()
    {
        if (!NoteModule.IsRunning)
        {
            RalrorexDialog.Show(Loc.T("notes.noteOff"), "Ralrorex Shot", MessageBoxButton.OK,
                MessageBoxImage.Information, MessageBoxResult.None);
            return;
        }
        NoteModule.NewNoteShot();
    }

    /// <summary>Opens a Note shot in Ralrorex Note, first writing it to a file in the notes folder
    /// when it has none.</summary>
    public static void EditInRalrorexNote(Shot shot)
    {
        if (!NoteModule.IsRunning)
        {
            RalrorexDialog.Show(Loc.T("notes.noteOff"), "Ralrorex Shot", MessageBoxButton.OK,
                MessageBoxImage.Information, MessageBoxResult.None);
            return;
        }

        // A stale path to a deleted file is treated like no path, and a new file is written.
        if (shot.SourceFile.Length == 0 || !File.Exists(shot.SourceFile))
        {
            var notesFolder = NoteModule.Settings.NotesFolderPath;
            Directory.CreateDirectory(notesFolder);
            // The title names the file when there is one; otherwise the name comes from the body.
            var name = NoteLibrary.NameFor(shot.DisplayTitle.Length > 0 ? shot.DisplayTitle : shot.Body, DateTime.Now);
            var path = NoteLibrary.FreePath(notesFolder, name, ".txt", null);
            // A new file is written as UTF-8 with CRLF; existing files keep theirs in
            // WriteBackToNote.
            TextFile.Save(path, shot.Body, TextEncoding.Utf8, LineEnding.CrLf);
            shot.SourceFile = path;
            ShotHost.Current!.Library.NotifyChanged();
        }
        NoteModule.Open([shot.SourceFile]);
    }

    /// <summary>Writes a Note shot changed here back into its Ralrorex Note file, keeping the file's
    /// encoding and line endings.</summary>
    public static void WriteBackToNote(Shot shot)
    {
        if (shot.SourceFile.Length == 0 || !File.Exists(shot.SourceFile)) return;
        try
        {
            var loaded = TextFile.Load(shot.SourceFile);
            // Texts that differ only in line endings count as equal, so the file is not rewritten
            // and its timestamp stays as it was.
            if (loaded.Text.Replace("\r\n", "\n") == shot.Body.Replace("\r\n", "\n")) return;
            TextFile.Save(shot.SourceFile, shot.Body, loaded.Encoding, loaded.LineEnding);
            Log.Info("Shot: a Note shot changed elsewhere; its Ralrorex Note file was updated");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Shot: could not update the note file of a Note shot", ex);
        }
    }

    /// <summary>Runs an action once, a quarter of a second from now, while the module is on.</summary>
    private static void Later(Action action)
    {
        if (!IsRunning) return;
        // The 250 ms pause lets the menu that asked for the capture close before the screen is
        // grabbed.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            // Stopped before the action so it runs just once, even if the action throws or takes
            // long.
            timer.Stop();
            action();
        };
        timer.Start();
    }

    /// <summary>Copies the settings, library and thumbnails of a standalone Ralrorex Shot into the
    /// module's folder, once, when the folder has no library yet.</summary>
    private static void ImportStandalone(string folder)
    {
        try
        {
            var standalone = ShotPaths.StandaloneRoot;
            // Import happens only when this folder has no library and the standalone one has, so
            // it runs at most once and never overwrites.
            if (File.Exists(Path.Combine(folder, "library.json"))
                || !File.Exists(Path.Combine(standalone, "library.json"))) return;

            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "settings.json", "library.json" })
            {
                var source = Path.Combine(standalone, name);
                if (File.Exists(source))
                    File.Copy(source, Path.Combine(folder, name), false);
            }

            var thumbs = Path.Combine(standalone, "thumbs");
            if (Directory.Exists(thumbs))
            {
                Directory.CreateDirectory(Path.Combine(folder, "thumbs"));
                foreach (var thumb in Directory.EnumerateFiles(thumbs))
                    File.Copy(thumb, Path.Combine(folder, "thumbs", Path.GetFileName(thumb)), false);
            }
            Log.Info("Shot: shots, notes and settings of the standalone Ralrorex Shot imported");
        }
        catch (Exception ex)
        {
            Log.Warn("Shot: importing the standalone Ralrorex Shot failed", ex);
        }
    }
}
