/*
 * Shows the saved sessions as rows whose start time, duration and sample count are formatted with
 * the invariant culture, and keeps the statistics table in step with the picked row. Refresh
 * rebuilds the list from the store and picks again the row with the previous id. Every change of
 * selection recomputes the statistics from samples read from the store by id. The export and
 * delete commands can run only while a row is picked, and they also read samples from the store by
 * id.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Ralrorex.Monitor.App.Localization;
using Ralrorex.Monitor.Core.Metrics;
using Ralrorex.Monitor.Core.Sessions;
using Ralrorex.Shell;

namespace Ralrorex.Monitor.App.ViewModels;

/// <summary>
/// Drives the history page: the saved sessions, the statistics of the picked one and the
/// export, delete and reveal commands.
/// </summary>
public sealed partial class SessionsViewModel : ObservableObject
{
    private readonly SessionStore _store;

    /// <summary>
    /// Each change of selection makes the export and delete commands re-check whether they can run,
    /// so their buttons follow it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportCsvCommand), nameof(ExportJsonCommand), nameof(DeleteCommand))]
    private SessionRow? _selected;

    public SessionsViewModel(SessionStore store)
    {
        _store = store;
        Loc.Instance.LanguageChanged += Refresh;
        Refresh();
    }

    [ObservableProperty]
    private IReadOnlyList<SessionRow> _sessions = Array.Empty<SessionRow>();

    [ObservableProperty]
    private IReadOnlyList<StatRow> _statistics = Array.Empty<StatRow>();

    [RelayCommand]
    public void Refresh()
    {
        // The id is taken before Sessions is replaced, so the same session is found among the new
        // rows; if it was deleted or nothing was picked, FirstOrDefault gives null and the
        // selection clears.
        var selectedId = Selected?.Info.Id;
        Sessions = _store.ListSessions()
            .Select(s => new SessionRow(s, s.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                       s.Duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
                                       s.SampleCount.ToString(CultureInfo.InvariantCulture)))
            .ToList();
        Selected = Sessions.FirstOrDefault(s => s.Info.Id == selectedId);
    }

    private bool HasSelection() => Selected is not null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ExportCsv()
    {
        // This repeats the CanExecute test, so Selected can be used below without a null check.
        if (Selected is null)
        {
            return;
        }
        var path = AskPath("csv");
        if (path is not null)
        {
            using var writer = new StreamWriter(path);
            SessionExport.WriteCsv(writer, _store.GetSamples(Selected.Info.Id));
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ExportJson()
    {
        if (Selected is null)
        {
            return;
        }
        var path = AskPath("json");
        if (path is not null)
        {
            using var stream = File.Create(path);
            SessionExport.WriteJson(stream, Selected.Info, _store.GetSamples(Selected.Info.Id));
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Delete()
    {
        if (Selected is null)
        {
            return;
        }
        // Only an explicit Yes goes on to delete; No or closing the dialog leaves the session in
        // place.
        if (RalrorexDialog.Show(Loc.F("DeleteConfirm", Selected.Info.Target, Selected.Started),
                Loc.T("Delete"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) !=
            System.Windows.MessageBoxResult.Yes)
        {
            return;
        }
        _store.DeleteSession(Selected.Info.Id);
        // Clearing the selection first means Refresh has no id to look for, so no row stays picked
        // and the statistics empty.
        Selected = null;
        Refresh();
    }

    [RelayCommand]
    private static void OpenDataFolder()
    {
        // The folder is created first so the shell has a path to open even before any session
        // exists.
        Directory.CreateDirectory(MonitorModule.Folder);
        Process.Start(new ProcessStartInfo(MonitorModule.Folder) { UseShellExecute = true });
    }

    /// <summary>Asks where to save the picked session; null when the dialog is cancelled.</summary>
    private string? AskPath(string extension)
    {
        // A target of "game.exe" suggests a name like "game-yyyyMMdd-HHmmss.csv", using the
        // session's local start time.
        var name = Path.GetFileNameWithoutExtension(Selected!.Info.Target);
        var dialog = new SaveFileDialog
        {
            FileName = $"{name}-{Selected.Info.StartedUtc.ToLocalTime():yyyyMMdd-HHmmss}.{extension}",
            Filter = $"{extension.ToUpperInvariant()}|*.{extension}",
            DefaultExt = extension
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and null
        // as no path.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>Recomputes the statistics whenever the user picks another session.</summary>
    partial void OnSelectedChanged(SessionRow? value)
    {
        if (value is null)
        {
            Statistics = Array.Empty<StatRow>();
            return;
        }
        // Each statistic becomes one row with a translated metric name, min, average and max
        // formatted for that metric kind, and the local time of its peak.
        var stats = SessionStatistics.Compute(_store.GetSamples(value.Info.Id));
        Statistics = stats.Select(s => new StatRow(
            Loc.T("Metric" + s.Kind),
            MetricKinds.Format(s.Kind, s.Min),
            MetricKinds.Format(s.Kind, s.Average),
            MetricKinds.Format(s.Kind, s.Max),
            s.PeakAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture))).ToList();
    }
}
