using System;
using System.Collections.Generic;
using System.Linq;
using Ralrorex.Monitor.Core.Alerts;
using Ralrorex.Monitor.Core.Metrics;

namespace Ralrorex.Monitor.Core.Settings;

/// <summary>User preferences persisted to disk. Deliberately flat — easy to migrate.</summary>
public sealed class AppSettings
{
    /// <summary>Upper bound on the number of entries kept in <see cref="RecentTargets"/>.</summary>
    public const int MaxRecentTargets = 6;

    public string Language { get; set; } = "ar";

    public bool DarkTheme { get; set; } = true;

    /// <summary>One of <see cref="AllowedIntervals"/>.</summary>
    public int IntervalMs { get; set; } = 1000;

    /// <summary>When watching by name, follow child processes spawned afterwards.</summary>
    public bool IncludeChildren { get; set; } = false;

    /// <summary>Watch by name: periodically re-scan for the target we dropped (closed/restarted).</summary>
    public bool AutoReattach { get; set; } = true;

    public string? LastTargetName { get; set; }

    public bool LastTargetAllInstances { get; set; }

    public MetricKind ChartMetric { get; set; } = MetricKind.Cpu;

    /// <summary>"Ctrl+Shift+O" style, for display. Empty string = no hotkey configured.</summary>
    public string OverlayHotkey { get; set; } = "";

    /// <summary>The virtual-key used with <see cref="OverlayHotkeyModifiers"/>. 0 when unset.</summary>
    public int OverlayHotkeyKey { get; set; }

    /// <summary>A combination of MOD_* flags (bitwise-or). 0 when no modifiers.</summary>
    public int OverlayHotkeyModifiers { get; set; }

    /// <summary>Whether the overlay hotkey is registered with RegisterHotKey.</summary>
    public bool OverlayHotkeyEnabled { get; set; }

    public OverlaySettings Overlay { get; set; } = new();

    /// <summary>A rule must be breached continuously for at least this long before it fires. 1-60.</summary>
    public int AlertSustainSeconds { get; set; } = 5;

    public bool AlertSound { get; set; }

    public bool AlertNotifications { get; set; }

    public List<AlertRule> Alerts { get; set; } = new();

    /// <summary>When off, the FPS metric disappears from the UI entirely (no setting also reads as on).</summary>
    public bool FpsEnabled { get; set; } = true;

    /// <summary>When on, closing the main window hides to the system tray instead of quitting.</summary>
    public bool CloseToTray { get; set; } = false;

    /// <summary>Set after the first successful close-to-tray so the one-time tray hint doesn't repeat.</summary>
    public bool TrayHintShown { get; set; } = false;

    /// <summary>Most-recently-watched target names, newest first, dedup case-insensitively. Capped at <see cref="MaxRecentTargets"/>.</summary>
    public List<string> RecentTargets { get; set; } = new();

    public static readonly int[] AllowedIntervals = { 500, 1000, 2000, 5000 };

    /// <summary>
    /// Pushes <paramref name="name"/> to the front of <see cref="RecentTargets"/>, removing any
    /// existing entry that differs only in case, and drops anything beyond
    /// <see cref="MaxRecentTargets"/>. Call after a target is successfully resolved and attached.
    /// </summary>
    public void RememberTarget(string name)
    {
        // Removing before inserting keeps one entry per name; re-watching "Game" when "game" is
        // listed moves it to the front with the new casing.
        RecentTargets.RemoveAll(n => string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase));
        RecentTargets.Insert(0, name);
        // The list grows by at most one per call, so trimming the tail is enough to keep it at
        // MaxRecentTargets; with seven entries, index 6 is dropped.
        if (RecentTargets.Count > MaxRecentTargets)
        {
            RecentTargets.RemoveRange(MaxRecentTargets, RecentTargets.Count - MaxRecentTargets);
        }
    }

    /// <summary>Clamps out-of-range values and repairs null collections (e.g. hand-edited or stale JSON).</summary>
    public void Normalize()
    {
        // Normalize repairs only these three codes; any other value, including null from the file,
        // reverts to "ar".
        if (Language is not ("ar" or "en" or "de")) Language = "ar";
        // Only exact members of AllowedIntervals survive; a stored 750 resets to 1000 rather than
        // snapping to the nearest.
        if (!AllowedIntervals.Contains(IntervalMs)) IntervalMs = 1000;
        AlertSustainSeconds = Math.Clamp(AlertSustainSeconds, 1, 60);
        // Null is replaced before Overlay.Normalize is called, which would otherwise throw on a
        // file holding "overlay": null.
        Overlay ??= new OverlaySettings();
        Overlay.Normalize();
        Alerts ??= new List<AlertRule>();
        // A hand-edited or older settings file may leave this null, hold blank entries or exceed the cap.
        RecentTargets = (RecentTargets ?? new List<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Take(MaxRecentTargets)
            .ToList();
    }
}

public sealed class OverlaySettings
{
    public bool Visible { get; set; } = false;

    public double Left { get; set; }

    public double Top { get; set; }

    public double Opacity { get; set; } = 1.0; // text + sparklines

    public double BackgroundOpacity { get; set; } = 0.55; // the dark rounded rectangle behind it

    public double Scale { get; set; } = 1.0;

    public bool ShowName { get; set; } = true;

    public bool ShowBars { get; set; } = true;

    public bool Locked { get; set; } = false;

    public bool ClickThrough { get; set; } = false;

    /// <summary>Vertical (one metric per row) vs horizontal (metrics side by side).</summary>
    public bool Vertical { get; set; } = true;

    // What the overlay shows, in order.
    public List<string> Metrics { get; set; } = new() { "Fps", "Cpu", "Ram", "Gpu", "Vram", "GpuTemp", "Disk", "Network" };

    public bool FollowForeground { get; set; } = false;

    public static readonly string[] AllMetrics = { "Fps", "Cpu", "Ram", "Gpu", "Vram", "GpuTemp", "Disk", "Network" };
    public static readonly double[] AllowedScales = { 0.85, 1.0, 1.25, 1.5 };

    public void Normalize()
    {
        // Text opacity has a floor of 0.3 while the background may reach 0, so the overlay's
        // readings are never fully transparent.
        Opacity = Math.Clamp(Opacity, 0.3, 1.0);
        BackgroundOpacity = Math.Clamp(BackgroundOpacity, 0.0, 1.0);
        // Scale must equal one of AllowedScales exactly; a value such as 1.2 resets to 1.0.
        if (!AllowedScales.Contains(Scale)) Scale = 1.0;
        // Unknown names are dropped and duplicates keep their first position, so the saved order
        // still drives the display; an empty list stays empty rather than restoring the defaults.
        Metrics = (Metrics ?? new List<string>()).Where(m => AllMetrics.Contains(m)).Distinct().ToList();
    }
}
