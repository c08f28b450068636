using Ralrorex.Shared.Models;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Ralrorex.Shell.Controls;

/// <summary>
/// Lists the local models of one kind from the model library and lets the user
/// pick one to use. The library itself is managed on the Models page.
/// </summary>
public partial class ModelPicker : UserControl
{
    public ModelPicker()
    {
        InitializeComponent();
        ModelLibrary.Changed += OnLibraryChanged;
        Unloaded += (_, _) => ModelLibrary.Changed -= OnLibraryChanged;

        // A picker loaded again after the library changed must see the change too.
        Loaded += (_, _) =>
        {
            // Removing first keeps one subscription when Loaded fires again without an Unloaded
            // between, so Refresh doesn't run twice per change.
            ModelLibrary.Changed -= OnLibraryChanged;
            ModelLibrary.Changed += OnLibraryChanged;
            Refresh();
        };
    }

    /// <summary>Which kind of local models this picker shows.</summary>
    public LibraryModelKind Kind { get; set; } = LibraryModelKind.Text;

    /// <summary>The path of the model that's in use right now, so the pick matches it.</summary>
    public string? ActivePath { get; set; }

    /// <summary>The user picked a model to use.</summary>
    public event Action<LibraryModel>? Use;

    /// <summary>Shows the library's models of this picker's kind.</summary>
    public void Refresh()
    {
        var models = RalrorexModels.Library().For(Kind);
        List.ItemsSource = models.Select(m => new Row(m, ActivePath)).ToList();
        EmptyText.Visibility = models.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The library changed: show it again. May arrive from a background task,
    /// hence the dispatcher.
    /// </summary>
    private void OnLibraryChanged() => Dispatcher.BeginInvoke(Refresh);

    private void OnUse(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not LibraryModel model) return;
        Use?.Invoke(model);
        // Set after the event so a handler sees the previous active path; the refresh then marks
        // the new one in use.
        ActivePath = model.Path;
        Refresh();
    }

    private void OnManage(object sender, RoutedEventArgs e) => Navigation.Go("ralrorex.models");

    private sealed class Row(LibraryModel model, string? active)
    {
        public LibraryModel Model { get; } = model;

        public bool IsActive => active is not null
                                && string.Equals(Path.GetFullPath(active), model.Path,
                                    StringComparison.OrdinalIgnoreCase);

        public bool CanUse => !IsActive;

        public string Action => IsActive ? "In use" : "Use";

        public string Details => $"{model.KindText} · {model.SizeText}"
                                 + $" · {(model.UserAdded ? "added by you" : "in Ralrorex's models folder")}";
    }
}
