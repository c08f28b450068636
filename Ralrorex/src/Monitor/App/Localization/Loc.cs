/*
 * A key is turned into its English text by the table below, and that English is handed to UiText,
 * which gives back the text in the app's language. Language and LanguageChanged only record the
 * chosen code and tell listeners; T and F themselves do not read Language.
 */
using Ralrorex.Shared.Localization;

namespace Ralrorex.Monitor.App.Localization;

/// <summary>
/// The Monitor's texts by key. The English text of each key goes through the app's dictionary
/// (<see cref="UiText"/>), so Arabic and German come from the same place as the rest of the app and
/// a text without a translation shows in English.
/// </summary>
public sealed class Loc
{
    /// <summary>
    /// One shared instance, so everything that listens to LanguageChanged hears the same event.
    /// </summary>
    public static Loc Instance { get; } = new();

    /// <summary>Raised after <see cref="SetLanguage"/>, so computed texts are read again.</summary>
    public event Action? LanguageChanged;

    public string Language { get; private set; } = "en";

    /// <summary>"ar", "en" or "de"; the shell calls it with the app language.</summary>
    public void SetLanguage(string code)
    {
        Language = code;
        // Raised even when the code is the same as before.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// A key missing from the table is passed on as it stands, so T("Oops") hands "Oops" to UiText.
    /// </summary>
    public static string T(string key) => UiText.T(English.GetValueOrDefault(key, key));

    /// <summary>
    /// Like T, with args filled into the English text's placeholders by UiText.F; the args must
    /// reach the highest placeholder that text uses.
    /// </summary>
    public static string F(string key, params object[] args) => UiText.F(English.GetValueOrDefault(key, key), args);

    /// <summary>
    /// The indexer form means a key written twice keeps its last value without an error. In
    /// PickerInstancesHint the count is {0} and the program {1}, so F gets the count first although
    /// the name leads the sentence.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["CardCpu"] = "CPU", ["CardRam"] = "Memory", ["CardGpu"] = "GPU", ["CardVram"] = "Video memory",
        ["CardDisk"] = "Disk", ["CardNetwork"] = "Network", ["CardFps"] = "Frames per second", ["CardGpuTemp"] = "GPU temperature",
        ["MetricCpu"] = "CPU", ["MetricRam"] = "Memory", ["MetricGpu"] = "GPU", ["MetricVram"] = "Video memory",
        ["MetricDiskRead"] = "Disk read", ["MetricDiskWrite"] = "Disk write", ["MetricNetDown"] = "Download",
        ["MetricNetUp"] = "Upload", ["MetricFps"] = "Frames per second",
        ["NetworkOff"] = "Measure network", ["NetworkHelperMissing"] = "Network helper not found",
        ["NetworkStarting"] = "Starting… (confirm the Windows prompt)", ["NetworkDenied"] = "Measure network (administrator prompt was declined)",
        ["NetworkRunning"] = "Stop measuring network", ["NetworkFailed"] = "Measure network (it stopped — start again)",
        ["NetworkHint"] = "Download and upload of the program. Needs one administrator prompt (Windows only gives these events to administrators).",
        ["StateNone"] = "No program chosen", ["StateNotRunning"] = "No program chosen", ["StateWaiting"] = "Waiting for the program to start",
        ["StateRunning"] = "Running", ["StateExited"] = "The program has closed", ["StateAccessDenied"] = "Windows refuses access to this program",
        ["GpuIdle"] = "Idle", ["GpuUnavailable"] = "GPU counters are not available",
        ["NoTarget"] = "No program chosen", ["NoTargetHint"] = "Choose a program, or follow the one in front.",
        ["Delete"] = "Delete",
        ["DetailPrivateWs"] = "Private working set", ["DetailCommit"] = "Committed memory", ["DetailWorkingSet"] = "Working set",
        ["DetailVramShared"] = "Shared video memory", ["DetailHandles"] = "Handles", ["DetailThreads"] = "Threads",
        ["DetailProcesses"] = "Processes", ["DetailLoopback"] = "Loopback traffic",
        ["TelemetryTemp"] = "Temperature", ["TelemetryPower"] = "Power", ["TelemetryClock"] = "Clock (core / memory)",
        ["TelemetryFan"] = "Fan", ["TelemetryMemory"] = "Memory used",
        ["AccessDeniedNote"] = "{0} processes could not be read (they run as administrator).",
        ["AlertMessage"] = "{0} is at {1} in {2}.",
        ["ChartSummary"] = "Now {0} · average {1} · peak {2}",
        ["CpuDetail"] = "{0} threads · {1} processes",
        ["DiskDetail"] = "Read {0} · write {1}",
        ["NetDetail"] = "Down {0} · up {1} · loopback {2}",
        ["RamDetail"] = "Committed {0} · working set {1}",
        ["SelfUsage"] = "Ralrorex Monitor itself: CPU {0} · memory {1}",
        ["SubtitleAllInstances"] = "All instances · {0} processes",
        ["SubtitlePid"] = "Process {0} · {1} processes",
        ["VramDetail"] = "of {0} · shared {1}",
        ["VramShared"] = "Shared {0}",
        ["PickerInstancesHint"] = "{1} runs {0} times. Tick \"All instances\" to add them up.",
        ["DeleteConfirm"] = "Delete the recording of {0} from {1}?",
    };
}
