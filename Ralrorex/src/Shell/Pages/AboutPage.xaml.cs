using System.Diagnostics;
using System.Windows.Navigation;

namespace Ralrorex.Shell.Pages;

/// <summary>What this app is: its name, version, author and links, and the notices of what it is built on.</summary>
public partial class AboutPage : System.Windows.Controls.UserControl, IRefreshable
{
    public AboutPage()
    {
        InitializeComponent();
        Refresh();
    }

    public void Refresh()
    {
        NameText.Text = AppInfo.Name;
        VersionText.Text = "Version " + AppInfo.Version.Split('+')[0];
        AuthorText.Text = AppInfo.Author;
        SiteLink.NavigateUri = new Uri(AppInfo.SiteUrl);
        ReleasesLink.NavigateUri = new Uri(AppInfo.ReleasesUrl);
        AuthorLink.NavigateUri = new Uri(AppInfo.AuthorUrl);
    }

    private void OnLink(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
