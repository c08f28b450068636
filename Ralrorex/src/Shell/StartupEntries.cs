using System.Diagnostics;
using Microsoft.Win32;
using Ralrorex.Shared;

namespace Ralrorex.Shell;

/// <summary>
/// Starting with Windows (the current user's Run key, with --tray), what Task Manager says of it, and the
/// standalone apps Ralrorex replaces.
/// </summary>
internal static class StartupEntries
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    const string ValueName = "Ralrorex";

    /// <summary>The standalone apps: the name shown, and the name of their process and Run entry.</summary>
    static readonly (string Name, string Process)[] Standalone =
    [
        ("Ralrorex Talk Flow", "RalrorexTalkFlow"),
        ("Ralrorex Snap", "RalrorexSnap"),
        ("Ralrorex Shot", "RalrorexShot"),
    ];

    static string Command => $"\"{Environment.ProcessPath}\" --tray";

    public static void SetStartWithWindows(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(ValueName, Command);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception e) { Log.Warn("Could not change starting with Windows", e); }
    }

    /// <summary>Puts the Run entry in line with the setting, e.g. after the app moved.</summary>
    public static void Sync(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            var current = key?.GetValue(ValueName) as string;
            if (on ? current != Command : current is not null) SetStartWithWindows(on);
        }
        catch (Exception e) { Log.Warn("Could not read the Run entry", e); }
    }

    /// <summary>True when Task Manager's Startup apps lists Ralrorex as disabled (an odd first byte).</summary>
    public static bool IsDisabledInTaskManager()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            return key?.GetValue(ValueName) is byte[] { Length: > 0 } state && (state[0] & 1) == 1;
        }
        catch (Exception e)
        {
            Log.Warn("Could not read Task Manager's startup state", e);
            return false;
        }
    }

    /// <summary>The standalone apps that are running or start with Windows.</summary>
    public static IReadOnlyList<string> StandaloneAppsInUse()
    {
        var inUse = new List<string>();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            foreach (var (name, process) in Standalone)
                if (key?.GetValue(process) is not null || IsRunning(process)) inUse.Add(name);
        }
        catch (Exception e) { Log.Warn("Could not look for the standalone apps", e); }
        return inUse;
    }

    /// <summary>Closes the standalone apps and takes them out of starting with Windows; they stay installed.</summary>
    public static void RetireStandaloneApps()
    {
        foreach (var (name, process) in Standalone)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
                    key?.DeleteValue(process, throwOnMissingValue: false);
                foreach (var running in Process.GetProcessesByName(process))
                    using (running)
                    {
                        running.CloseMainWindow();
                        if (!running.WaitForExit(3000)) running.Kill();
                    }
                Log.Info($"Retired the standalone {name}");
            }
            catch (Exception e) { Log.Warn($"Could not retire the standalone {name}", e); }
        }
    }

    static bool IsRunning(string process)
    {
        var found = Process.GetProcessesByName(process);
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }
}
