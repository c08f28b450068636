/*
 * Settings page for X: binds the page to XModule.Settings and lets the user pick an online model,
 * a library model, or automatic selection. Each choice writes ModelPath and OnlineModel, then
 * Refresh recomputes the highlighted choice and the model summary. A status line follows XModule's
 * connection count through ConnectionsChanged. Buttons open browser extension pages or the
 * extension folder.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralrorex.Shared.Models;
using Ralrorex.Shell;
using Ralrorex.Shell.Online;
using UserControl = System.Windows.Controls.UserControl;

namespace Ralrorex.X.App.UI;

public partial class XPage : UserControl, IRefreshable
{
    public XPage()
    {
        InitializeComponent();

        Root.DataContext = XModule.Settings;
        FolderBox.Text = XModule.ExtensionFolder;

        OnlineBox.Chosen += reference =>
        {
            // ModelPath is kept; Refresh lets the online reference win when it resolves to a
            // client.
            XModule.Settings.OnlineModel = reference;

            Refresh();
        };

        Library.Use += model =>
        {
            // Clearing the online reference lets the chosen local file take effect.
            XModule.Settings.OnlineModel = string.Empty;
            XModule.Settings.ModelPath = model.Path;

            Refresh();
        };

        // Attached on every Loaded, since the shell shows the same page again after Unloaded.
        Loaded += (_, _) =>
        {
            // Removing before adding keeps one subscription when Loaded fires again after an
            // Unloaded.
            XModule.ConnectionsChanged -= OnConnections;
            XModule.ConnectionsChanged += OnConnections;
        };

        Unloaded += (_, _) => XModule.ConnectionsChanged -= OnConnections;
    }

    public void Refresh()
    {
        var chosenPath = XModule.Settings.ModelPath;
        // True only when the reference resolves to a client; a stored but unresolvable reference
        // counts as not online.
        var online = OnlineAi.Client(XModule.Settings.OnlineModel) != null;

        OnlineBox.Reference = XModule.Settings.OnlineModel.Length > 0 ? XModule.Settings.OnlineModel : null;
        // The library highlights the chosen file only when it is in use: not online and the file
        // still exists.
        Library.ActivePath = !online && File.Exists(chosenPath) ? chosenPath : null;

        Library.Refresh();

        var (_, name, message, isOnline) = XModule.TextModel(string.Empty);

        // A non-null message replaces the summary. "(automatic)" appears when nothing online
        // resolves and no chosen file exists, for example when ModelPath names a deleted file.
        ModelText.Text = message ?? $"Model: {name}{(online || File.Exists(chosenPath) ? string.Empty : " (automatic)")} — {(isOnline ? "the page text is sent to this online model" : "pages are read on this computer")}";

        UpdateStatus();
    }

    private void OnConnections()
    {
        // Queued on the page's dispatcher, so the event may be raised from any thread.
        Dispatcher.BeginInvoke(new Action(UpdateStatus));
    }

    private void UpdateStatus()
    {
        if (!Directory.Exists(XModule.ExtensionFolder))
        {
            StatusText.Text = Shared.Localization.UiText.T("The extension folder is missing — reinstall Ralrorex.");

            return;
        }

        var connected = XModule.Connected;

        // For example, 1 gives "1 browser panel open" and 3 gives "3 browser panels open". Zero
        // falls back to the last connection time in short time format, or to the setup hint if the
        // extension has never connected.
        StatusText.Text = connected > 0
            ? $"Connected: {connected} browser panel{(connected == 1 ? string.Empty : "s")} open."
            : XModule.LastSeen is { } seen
                ? $"Ready. The extension last connected at {seen:t}."
                : "Ready. The extension has not connected yet — add it to your browser below, then click its icon.";
    }

    private void OnChrome(object sender, RoutedEventArgs e) => OpenBrowser("chrome.exe", "chrome://extensions");

    private void OnEdge(object sender, RoutedEventArgs e) => OpenBrowser("msedge.exe", "edge://extensions");

    private void OnBrave(object sender, RoutedEventArgs e) => OpenBrowser("brave.exe", "brave://extensions");

    private static void OpenBrowser(string exe, string page)
    {
        try
        {
            // Shell execution lets the browser be found by its executable name; a Win32Exception
            // means it could not be started.
            Process.Start(new ProcessStartInfo(exe, page) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            System.Windows.Clipboard.SetText(page);

            RalrorexDialog.Show("The browser was not found. The address " + page + " is copied — paste it into the browser's address bar.", "Ralrorex X");
        }
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        if (Directory.Exists(XModule.ExtensionFolder))
        {
            // Quoting keeps a folder path with spaces as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + XModule.ExtensionFolder + "\"") { UseShellExecute = true });
        }
    }

    private void OnCopyPath(object sender, RoutedEventArgs e) => System.Windows.Clipboard.SetText(XModule.ExtensionFolder);

    private void OnAutomatic(object sender, RoutedEventArgs e)
    {
        // Clearing both fields returns to automatic model selection.
        XModule.Settings.ModelPath = string.Empty;
        XModule.Settings.OnlineModel = string.Empty;

        Refresh();
    }
}
