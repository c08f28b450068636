/*
 * Binds a grid directly to the shared dictionary's entry collection, so adding and removing rows
 * changes that collection. Adding selects the new blank row and opens its second column for
 * editing.
 */
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Flow.App.Services;
using Ralrorex.Flow.Core.Dictionary;

namespace Ralrorex.Flow.App.UI.Pages;

/// <summary>
/// The personal dictionary: words and phrases, what they become, and where to apply them.
/// </summary>
public partial class DictionaryPage : UserControl
{
    public DictionaryPage()
    {
        InitializeComponent();
        Grid.ItemsSource = AppHost.Current.Dictionary.Entries;
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var entry = new DictionaryEntry();
        AppHost.Current.Dictionary.Entries.Add(entry);
        Grid.SelectedItem = entry;
        Grid.ScrollIntoView(entry);
        // Column index 1 is the cell that is put into edit mode.
        Grid.CurrentCell = new DataGridCellInfo(entry, Grid.Columns[1]);
        Grid.BeginEdit();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // Takes a snapshot first, because removing entries changes SelectedItems during the loop.
        foreach (var entry in Grid.SelectedItems.OfType<DictionaryEntry>().ToList())
        {
            AppHost.Current.Dictionary.Entries.Remove(entry);
        }
    }
}
