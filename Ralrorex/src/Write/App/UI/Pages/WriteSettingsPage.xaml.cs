/*
 * Settings page for the writing tools, bound to WriteModule.Settings, so the controls write
 * straight into the settings the engine reads. Each change calls Refresh, which the shell also
 * calls through IRefreshable. Refresh shows the panel that matches the model source, marks the
 * library's active file, and asks Engine.Resolve for a status line. The shortcut is changed
 * through a capture dialog while the current shortcut is suspended.
 */
using Microsoft.Win32;

using Ralrorex.Shared.Localization;
using Ralrorex.Shared.Models;
using Ralrorex.Shell;
using Ralrorex.Shell.Controls;
using Ralrorex.Snap.App.UI;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Write.Core;

using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Ralrorex.Write.App.UI.Pages;

/// <summary>
/// The settings page of the writing tools: shortcut and model.
/// </summary>
public partial class WriteSettingsPage : UserControl, Ralrorex.Shell.IRefreshable
{
    public WriteSettingsPage()
    {
        InitializeComponent();
        // Bindings on Root edit the shared settings object itself, so the next Resolve sees the
        // change.
        Root.DataContext = WriteModule.Settings;

        OnlineBox.Chosen += reference =>
        {
            WriteModule.Settings.OnlineModel = reference;
            Refresh();
        };

        // Using a library model also switches the source to File, so it takes effect at once.
        Library.Use += model =>
        {
            WriteModule.Settings.ModelSource = WriteModelSource.File;
            WriteModule.Settings.ModelPath = model.Path;
            Refresh();
        };
    }

    public void Refresh()
    {
        var settings = WriteModule.Settings;

        HotkeyText.Text = WriteModule.HotkeyText;
        HotkeyError.Text = string.Empty;
        FilePanel.Visibility = settings.ModelSource == WriteModelSource.File ? Visibility.Visible : Visibility.Collapsed;
        OnlinePanel.Visibility = settings.ModelSource == WriteModelSource.Online ? Visibility.Visible : Visibility.Collapsed;
        OnlineBox.Reference = settings.OnlineModel;
        FileText.Text = string.IsNullOrEmpty(settings.ModelPath) ? "No file chosen" : settings.ModelPath;

        // A file is marked active only when the source is File; otherwise the library would
        // highlight a model that is not in use.
        Library.ActivePath = settings.ModelSource == WriteModelSource.File ? settings.ModelPath : null;
        Library.Refresh();

        // The engine caches one local processor keyed on path and GPU settings, so this may build
        // a new one when they changed.
        var resolved = WriteModule.Engine.Resolve();

        ModelStatus.Text = resolved.Problem ?? "In use: " + resolved.Name;
        ModelStatus.Foreground = (System.Windows.Media.Brush)FindResource(resolved.Problem == null ? "RfSuccess" : "RfWarning");
    }

    /// <summary>
    /// Skipped until loaded, so selection changes raised while the page is being built do not
    /// refresh.
    /// </summary>
    private void OnSourceChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) Refresh(); }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var settings = WriteModule.Settings;
        var dialog = new OpenFileDialog
        {
            Title = "Choose a GGUF model for writing".T(),
            Filter = "GGUF model (*.gguf)|*.gguf",
            InitialDirectory = File.Exists(settings.ModelPath) ? Path.GetDirectoryName(settings.ModelPath) : RalrorexApp.Paths.ModelsDir
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // Only the path changes here; the source stays as it was.
            settings.ModelPath = dialog.FileName;
            RalrorexModels.Remember(dialog.FileName, LibraryModelKind.Text);
            Refresh();
        }
    }

    private void OnChangeHotkey(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog resumes the old shortcut; a chosen one goes to ChangeHotkey, and any
        // message it returns is shown as the error.
        WriteModule.SuspendHotkey();

        var window = new HotkeyCaptureWindow { Owner = Window.GetWindow(this), OfferPrintScreen = false, Title = "Writing tools shortcut".T() };
        var binding = window.ShowDialog() == true ? window.Result : null;

        if (binding is null)
        {
            WriteModule.ResumeHotkey();
            return;
        }

        HotkeyError.Text = WriteModule.ChangeHotkey(WriteModule.FromSnap(binding)) ?? string.Empty;
        HotkeyText.Text = WriteModule.HotkeyText;
    }

    /// <summary>Open the palette right now so a person can see the feature without waiting for the shortcut.</summary>
    private void OnTry(object sender, RoutedEventArgs e) => WriteModule.OpenAsync();
}
