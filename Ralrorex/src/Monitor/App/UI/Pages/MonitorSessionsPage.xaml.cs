/*
 * Sessions page bound to the module's sessions view model; a refresh runs its refresh command.
 */
using System.Windows.Controls;
using Ralrorex.Monitor.App.ViewModels;
using Ralrorex.Shell;

namespace Ralrorex.Monitor.App.UI.Pages;

public partial class MonitorSessionsPage : UserControl, IRefreshable
{
    public MonitorSessionsPage()
    {
        InitializeComponent();
        DataContext = MonitorModule.Sessions;
    }

    public void Refresh() => MonitorModule.Sessions.RefreshCommand.Execute(null);
}
