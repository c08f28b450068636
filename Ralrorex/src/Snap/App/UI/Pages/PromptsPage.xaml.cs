/*
 * Shows the loaded prompt library's styles and source files, saves the chosen style into the
 * Vision settings, and lets the user import, export, open or clear the prompt files in the user's
 * prompts folder. Import and reset change that folder and then ask the host to reload. The host's
 * reload event brings the page back to Refresh, so the page redraws from the new library.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralrorex.Shared.Localization;
using Ralrorex.Snap.App.Services;
using Ralrorex.Snap.Core.Prompts;
using Ralrorex.Shell;

namespace Ralrorex.Snap.App.UI.Pages;

/// <summary>Snap's Prompts page: the style picker plus every prompts file in use.</summary>
public partial class PromptsPage : System.Windows.Controls.UserControl, IRefreshable
{
    /// <summary>
    /// Set only while Refresh assigns the selection, so that OnStyleChanged does not store the
    /// programmatic change as a user choice.
    /// </summary>
    private bool _loading;

    public PromptsPage()
    {
        InitializeComponent();
        // BeginInvoke queues Refresh on the page's dispatcher thread instead of running it inside
        // the event handler.
        AppHost.Current.PromptsReloaded += () => Dispatcher.BeginInvoke((Action)Refresh);
    }

    public void Refresh()
    {
        var lib = AppHost.Current.Prompts;
        _loading = true;
        StyleBox.ItemsSource = lib.Styles.ToList();
        // If the lookup returns null, nothing is selected and the hint below becomes empty.
        StyleBox.SelectedValue = lib.Style(AppHost.Current.Settings.Vision.PromptStyle)?.Id;
        _loading = false;
        StyleHint.Text = (StyleBox.SelectedItem as PromptStyle)?.Instructions ?? string.Empty;
        Sources.ItemsSource = lib.Sources;
        // Each skipped entry goes on its own line after the "Skipped:" prefix.
        Errors.Text = lib.Errors.Count == 0 ? string.Empty : "Skipped: " + string.Join("\n", lib.Errors);
    }

    private void OnStyleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || StyleBox.SelectedItem is not PromptStyle style) return;
        AppHost.Current.Settings.Vision.PromptStyle = style.Id;
        StyleHint.Text = style.Instructions;
    }

    /// <summary>Add a prompts file: check that it parses, copy it into the user's folder and reload.</summary>
    private void OnImport(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = UiText.T("Choose a prompts file"),
            Filter = "Prompts (*.json)|*.json",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // The parse result is discarded; a file that throws here is never copied into the
            // folder.
            PromptLibrary.Parse(File.ReadAllText(dialog.FileName), Path.GetFileName(dialog.FileName));
            // The overwrite flag means a file with the same name replaces the one imported
            // earlier.
            File.Copy(dialog.FileName, Path.Combine(AppHost.Current.Paths.PromptsDir, Path.GetFileName(dialog.FileName)), true);
            AppHost.Current.ReloadPrompts();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            RalrorexDialog.Show(Window.GetWindow(this), "This prompts file cannot be used:\n" + ex.Message,
                "Ralrorex", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
    }

    /// <summary>Write the built-in prompts to a file people can start editing.</summary>
    private void OnExport(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = UiText.T("Save the built-in prompts file"),
            FileName = "prompts.json",
            Filter = "Prompts (*.json)|*.json",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            File.WriteAllText(dialog.FileName, PromptLibrary.BuiltInJson);
    }

    private void OnOpen(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(AppHost.Current.Paths.PromptsDir) { UseShellExecute = true });

    /// <summary>Remove every file the user added; the built-ins return.</summary>
    private void OnReset(object sender, RoutedEventArgs e)
    {
        var files = Directory.GetFiles(AppHost.Current.Paths.PromptsDir, "*.json");
        // With no files there is nothing to remove and no question is asked; only an explicit Yes
        // continues.
        if (files.Length == 0 || RalrorexDialog.Show(Window.GetWindow(this),
            $"Remove your {files.Length} prompts file(s)?", "Ralrorex", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;
        // Only top-level .json files are deleted.
        foreach (var file in files) File.Delete(file);
        AppHost.Current.ReloadPrompts();
    }
}
