using System.Windows;
using System.Windows.Controls;

using Ralrorex.Shared.Localization;
using Ralrorex.Write.Core;

namespace Ralrorex.Write.App.UI.Pages;

/// <summary>
/// The person's own writing actions, edited in place in the settings (WriteModule saves every change),
/// and the built-in ones for reference.
/// </summary>
public partial class WriteActionsPage : UserControl, Ralrorex.Shell.IRefreshable
{
    public WriteActionsPage()
    {
        InitializeComponent();
        BuiltIn.ItemsSource = WriteLibrary.Default.Actions;
        Refresh();
    }

    public void Refresh() => Custom.ItemsSource = WriteModule.Settings?.CustomActions;

    private void OnAdd(object sender, RoutedEventArgs e) =>
        WriteModule.Settings?.CustomActions.Add(new CustomAction { Name = UiText.T("New action") });

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is CustomAction action)
        {
            WriteModule.Settings?.CustomActions.Remove(action);
        }
    }
}
