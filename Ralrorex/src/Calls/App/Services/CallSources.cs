/*
 * Builds the choices shown on the settings screen: one list for the other side's sound, made of
 * the default output, apps now producing sound, and active output and input devices, and one list
 * for microphones. Each entry's key is a prefix ("app:", "out:" or "in:") plus an app name or
 * device ID, or the "default" key. Describe turns a stored key back into a label even when its
 * source is gone, and FindApp maps an app name to a process ID. An enumeration failure is logged
 * and the list keeps whatever was added before it.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using Ralrorex.Shared;

namespace Ralrorex.Calls.App.Services;

/// <summary>Something Calls can listen to, presented by its name.</summary>
internal sealed record SoundSource(string Key, string Name)
{
    /// <summary>
    /// Returning Name makes any list that shows items through ToString display the friendly label
    /// instead of the record's full text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// What can be heard, for the settings screen: sound devices, and the applications producing it.
/// </summary>
internal static class CallSources
{
    /// <summary>The key stored in settings for "whatever the call says".</summary>
    public const string Default = "default";

    public static IReadOnlyList<SoundSource> ForThem()
    {
        // The default entry is added before the try, so it stays even if listing devices throws;
        // after it come apps, then outputs, then inputs.
        var sources = new List<SoundSource> { new(Default, "Windows default output (what you hear)") };
        try
        {
            using var devices = new MMDeviceEnumerator();
            foreach (var app in Apps(devices))
            {
                sources.Add(new SoundSource("app:" + app, "App: " + app));
            }
            foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                sources.Add(new SoundSource("out:" + device.ID, "Output: " + device.FriendlyName));
            }
            foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                sources.Add(new SoundSource("in:" + device.ID, "Input: " + device.FriendlyName));
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Calls: listing sound devices failed", ex);
        }
        return sources;
    }

    public static IReadOnlyList<SoundSource> Microphones()
    {
        // As in ForThem, the default entry survives a failed enumeration.
        var sources = new List<SoundSource> { new(Default, "Windows default microphone") };
        try
        {
            using var devices = new MMDeviceEnumerator();
            foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                sources.Add(new SoundSource("in:" + device.ID, device.FriendlyName));
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Calls: listing microphones failed", ex);
        }
        return sources;
    }

    public static string Describe(string key, IReadOnlyList<SoundSource> known)
    {
        // Matches the exact key; if keys repeat, the first entry wins.
        if (known.FirstOrDefault(s => s.Key == key) is { } found)
        {
            return found.Name;
        }
        // key[4..] drops the "app:" prefix, so "app:foo" reads "App: foo (not running)"; any other
        // unmatched key, including "out:" and "in:" ones, is described as a disconnected device.
        return key.StartsWith("app:", StringComparison.Ordinal)
            ? "App: " + key[4..] + " (not running)"
            : "A device that is not connected";
    }

    /// <summary>The oldest process with that name, if there is one.</summary>
    public static int? FindApp(string name)
    {
        Process? chosen = null;
        foreach (var process in Process.GetProcessesByName(name))
        {
            try
            {
                // Reading StartTime can throw for a process that has just exited; the catch skips
                // it. With no match at all, the result is null.
                if (chosen is null || process.StartTime < chosen.StartTime)
                {
                    chosen = process;
                }
            }
            catch
            {
                // A process that exited a moment ago; the rest are enough.
            }
        }
        return chosen?.Id;
    }

    /// <summary>
    /// The names of the applications currently producing sound, across all active output devices.
    /// </summary>
    private static IEnumerable<string> Apps(MMDeviceEnumerator devices)
    {
        var self = Environment.ProcessId;
        // The case-insensitive sorted set removes a name that plays on several devices and keeps
        // the list alphabetical.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            try
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (var i = 0; i < sessions.Count; i++)
                {
                    var session = sessions[i];
                    var processId = (int)session.GetProcessID;
                    // Skips process ID 0, this program itself, and the system sounds session.
                    if (processId == 0 || processId == self || session.IsSystemSoundsSession)
                    {
                        continue;
                    }
                    try
                    {
                        names.Add(Process.GetProcessById(processId).ProcessName);
                    }
                    catch
                    {
                        // Gone between listing and reading it.
                    }
                }
            }
            catch (Exception ex)
            {
                // One device's failure is logged, and the remaining devices are still read.
                Log.Warn("Calls: reading the apps of " + device.FriendlyName + " failed", ex);
            }
        }
        return names;
    }
}
