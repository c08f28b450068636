using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ralrorex.Shared;
using Ralrorex.Shared.Models;

namespace Ralrorex.Shell;

/// <summary>
/// Where the app lets go of memory it no longer needs.
/// </summary>
internal static class MemoryTrim
{
    /// <summary>
    /// Holds 1 while a trim is scheduled and 0 otherwise; Interlocked.Exchange returns the old
    /// value, which is the test.
    /// </summary>
    private static int _pending;

    /// <summary>Trims once after the delay, so a burst of requests trims once.</summary>
    public static void Soon(TimeSpan delay)
    {
        // Only the first request in a burst schedules a trim; every later one sees 1 and returns
        // until the trim starts.
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;
        Task.Delay(delay).ContinueWith(_ =>
        {
            // Cleared before trimming, so a request that arrives during the trim schedules another
            // one instead of being dropped.
            Interlocked.Exchange(ref _pending, 0);
            Now();
        }, TaskScheduler.Default);
    }

    /// <summary>Trims working sets: the memory is paged out and fetched again on the next use.</summary>
    public static void Now()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var before = process.WorkingSet64;

            // Garbage first, with a compaction of the large object heap, so freed
            // buffers are given back instead of leaving holes.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            // Waits until finalizers queued by the collection have run, before the working set is
            // trimmed.
            GC.WaitForPendingFinalizers();

            // Trim the working set last, so the evicted pages follow the collection;
            // pages that are still used come back on demand.
            K32EmptyWorkingSet(process.Handle);
            // Process caches its values after the first read, so without Refresh the log would
            // repeat the old working set.
            process.Refresh();
            // Whole megabytes with integer division: for example, 314,572,800 bytes logs as 300
            // MB.
            Log.Info($"Memory trimmed: {before / (1024 * 1024)} MB → {process.WorkingSet64 / (1024 * 1024)} MB in use");
        }
        catch (Exception ex)
        {
            Log.Warn("Trimming memory failed", ex);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool K32EmptyWorkingSet(nint process);
}

/// <summary>Each module's model downloads: where they are, how big they are, deleting them.</summary>
internal static class ModuleDownloads
{
    /// <summary>The folders holding a module's downloaded models — empty for modules that run on settings.</summary>
    public static IReadOnlyList<string> Folders(string module)
    {
        var models = RalrorexApp.Paths.ModelsDir;
        // An unknown module name gives an empty list, so Size is 0, Pending is false, and Delete
        // and Keep change no folders.
        return module switch
        {
            "Image AI" => new[] { Path.Combine(models, "image"),
                                  Path.Combine(models, "studio") },
            "Music" => new[] { Path.Combine(models, "music") },
            "Media" => new[] { Path.Combine(models, "clips"),
                               Path.Combine(RalrorexApp.Paths.MediaDir, "ffmpeg") },
            _ => Array.Empty<string>()
        };
    }

    public static long Size(string module) => Folders(module).Sum(PackStore.SizeOnDisk);

    /// <summary>
    /// Removes a module's downloaded models. While the module is running, or when a
    /// folder cannot be deleted, the folder is queued for the next startup instead.
    /// </summary>
    public static void Delete(string module, bool running)
    {
        foreach (var folder in Folders(module))
        {
            // While the module is running, TryDelete is never called, so its files are not
            // touched; the folder is only queued.
            if (running || !PackStore.TryDelete(folder))
            {
                // The case-insensitive check keeps one entry per folder, even when the same path
                // arrives spelled in another case.
                if (!RalrorexApp.Settings.PendingDeletes.Contains(folder, StringComparer.OrdinalIgnoreCase)) RalrorexApp.Settings.PendingDeletes.Add(folder);
            }
        }
        RalrorexApp.SaveSettingsSoon();
    }

    /// <summary>
    /// Keeps a module's downloaded models: its folders are taken off the pending-delete
    /// list, so the next startup leaves them.
    /// </summary>
    public static void Keep(string module)
    {
        foreach (var folder in Folders(module))
            RalrorexApp.Settings.PendingDeletes.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
        RalrorexApp.SaveSettingsSoon();
    }

    /// <summary>Whether the model files are queued to go on the next start.</summary>
    public static bool Pending(string module)
        => Folders(module).Any(f => RalrorexApp.Settings.PendingDeletes.Contains(f, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Removes what was queued. Runs before the modules start, so nothing is in use — and
    /// only paths inside the app's root folder are ever deleted, whatever the setting holds.
    /// </summary>
    public static void RunPending(RalrorexSettings settings, RalrorexPaths paths)
    {
        // With nothing queued, the settings are not saved.
        if (settings.PendingDeletes.Count == 0) return;
        // Adding a trailing separator stops a sibling such as "…\Ralrorex2" matching the root
        // "…\Ralrorex". TrimEnd first avoids a doubled separator when Root already ends in one.
        var root = Path.GetFullPath(paths.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The loop iterates over a copy because it removes entries from the list.
        foreach (var folder in settings.PendingDeletes.ToList())
        {
            // GetFullPath resolves ".." segments, so a path is judged by where it really points.
            var full = Path.GetFullPath(folder);
            // A path outside the root is dropped from the list, never deleted.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || PackStore.TryDelete(full))
            {
                settings.PendingDeletes.Remove(folder);
                Log.Info("Deleted the downloads in " + full);
            }
        }
        settings.Save(paths);
    }
}

/// <summary>
/// A simple switch between the two shells' pages. Pages raise Requested; the matching
/// shell handles and shows its own page.
/// </summary>
internal static class Navigation
{
    public static event Action<string>? Requested;
    public static event Action<string>? OpenRequested;
    /// <summary>
    /// With no handler subscribed, Go and Open do nothing.
    /// </summary>
    public static void Go(string page) => Requested?.Invoke(page);
    public static void Open(string page) => OpenRequested?.Invoke(page);
}
