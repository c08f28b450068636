/*
 * Lists running processes for the user to pick one and turns the choice into a TargetSpec.
 * RefreshAsync loads the catalog on a worker thread, sorts it by private working set (largest
 * first), wraps it in a filtered collection view and restores the previous selection by PID.
 * Changing Filter only re-runs that view's filter; Result reads Selected and AllInstances.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralrorex.Monitor.App.Localization;
using Ralrorex.Monitor.Collectors;
using Ralrorex.Monitor.Core.Metrics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;

namespace Ralrorex.Monitor.App.ViewModels;

public sealed partial class ProcessPickerViewModel : ObservableObject
{
    private List<ProcessItem> _all = [];

    [ObservableProperty]
    public partial ICollectionView View { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelect), nameof(SelectedInstancesHint))]
    public partial ProcessItem? Selected { get; set; }

    [ObservableProperty]
    public partial bool AllInstances { get; set; }

    /// <summary>Filtro de texto (nombre o PID). El CollectionView se
    /// refresca al cambiar.</summary>
    [ObservableProperty]
    public partial string Filter { get; set; } = string.Empty;

    public bool CanSelect => Selected is not null;

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    public ProcessPickerViewModel()
    {
        // An empty view is set up front so OnFilterChanged has a view to refresh before the first
        // load.
        View = CollectionViewSource.GetDefaultView(Array.Empty<ProcessItem>());
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        // The PID is saved before the list is rebuilt so the same process can be reselected; if it
        // has exited, Selected becomes null.
        int? selectedPid = Selected?.Pid;
        List<ProcessListItem> raw = await Task.Run(ProcessCatalog.List);
        _all = [.. raw
            .Select(p => new ProcessItem(p.Pid, p.Name, p.PrivateWorkingSet,
                Units.FormatBytes(p.PrivateWorkingSet), p.InstanceCount,
                p.ImagePath))
            .OrderByDescending(p => p.RamBytes)];

        ICollectionView view = CollectionViewSource.GetDefaultView(_all);

        // The lambda reads Filter each time it runs, so OnFilterChanged only has to call Refresh.
        view.Filter = obj => obj is ProcessItem p && Matches(p);

        View = view;
        Selected = _all.FirstOrDefault(p => p.Pid == selectedPid);
        IsLoading = false;
    }

    /// <summary>Aviso cuando el proceso seleccionado tiene varias
    /// instancias. Vacío con 0-1 instancias.</summary>
    public string SelectedInstancesHint
    {
        get
        {
            ProcessItem? p = Selected;
            if (p == null || p.Instances <= 1)
            {
                return string.Empty;
            }

            return Loc.F("PickerInstancesHint", p.Instances, p.Name);
        }

    }

    public TargetSpec? Result()
    {

        if (Selected is null)
        {
            return null;
        }

        return new TargetSpec(Selected.Name, Selected.Pid, AllInstances, false);
    }

    partial void OnFilterChanged(string value) => View.Refresh();

    private bool Matches(ProcessItem item)
    {
        if (string.IsNullOrWhiteSpace(Filter))
        {
            return true;
        }

        string f = Filter.Trim();
        // Names match anywhere, ignoring case, but PIDs only as a prefix: "12" matches PID 1234,
        // not 5120.
        return item.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
            || item.Pid.ToString(CultureInfo.InvariantCulture).StartsWith(f, StringComparison.Ordinal);
    }
}
