/*
 * Builds a page that lists each module's data folder, shows how much history the Talk Flow, Snap
 * and Write modules hold, and lets the user clear that history. Refresh rebuilds the folder list,
 * the count text, the clear buttons' enabled state and the import note from current state each
 * time it is called. The three clear handlers funnel into Clear, which asks for confirmation,
 * empties that module's feed and then calls Refresh so the counts and buttons match the new state.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Ralrorex.Flow.App;
using Ralrorex.Shared;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MessageBox = System.Windows.MessageBox;
using Ralrorex.Write.App;
using Ralrorex.Snap.App;

namespace Ralrorex.Shell.Pages;

/// <summary>
/// Where Ralrorex keeps its data and the place to clear the history.
/// </summary>
public partial class DataPage : System.Windows.Controls.UserControl, IRefreshable
{
    public DataPage()
    {
        InitializeComponent();
    }

    public void Refresh()
    {
        var paths = RalrorexApp.Paths;
        var folders = new List<(string Label, string Path)>
        {
            ("Ralrorex data (settings of all modules)", paths.Root),
            ("AI models (shared by all modules)", paths.ModelsDir),
            ("Talk Flow: settings, dictionary, history, prompts", paths.FlowDir),
            ("Snap: settings, history and snap images, prompts", paths.SnapDir),
            ("Write: settings, your actions, history", paths.WriteDir),
            ("Note: settings, session and backups of unsaved tabs", paths.NoteDir),
            ("Letters: your details, the letters, explanations and replies", paths.LettersDir),
            ("Calls: settings and the text of saved calls (never audio)", paths.CallsDir),
            ("Media: settings and the list of transcribed files (the results are saved next to each file)", paths.MediaDir),
            ("PDF: settings and your saved signature (the PDFs are saved next to the originals)", paths.PdfDir),
            ("Image AI: settings (the models are in the models folder)", paths.ImageDir),
            ("Chat: your conversations and their pictures", paths.ChatDir),
        };
        // The screenshot folder comes from the running Snap host's settings, so it is listed only
        // while Snap is running.
        if (SnapModule.IsRunning)
            folders.Add(("Saved screenshots", SnapModule.Host.Settings.General.EffectiveSaveFolder));
        // WPF bindings resolve properties, not fields, and tuple elements are fields, so each
        // entry is turned into an anonymous object with Label and Path properties.
        Folders.ItemsSource = folders.Select(f => new { f.Label, f.Path }).ToList();

        var flowCount = ActivityFeed.Count(ActivityModule.Flow);
        var snapCount = ActivityFeed.Count(ActivityModule.Snap);
        var writeCount = ActivityFeed.Count(ActivityModule.Write);
        HistoryText.Text = $"Talk Flow: {flowCount} dictations · Snap: {snapCount} snaps · Write: {writeCount} results";
        // A clear button is enabled only when its module is running and has history; for example,
        // Write stopped with 5 results stays disabled.
        ClearWrite.IsEnabled = WriteModule.IsRunning && writeCount > 0;
        ClearFlow.IsEnabled = FlowModule.IsRunning && flowCount > 0;
        ClearSnap.IsEnabled = SnapModule.IsRunning && snapCount > 0;

        // The text names only the sources actually imported: with just one flag set no " and " is
        // added, with both it reads "Ralrorex Talk Flow and Ralrorex Snap".
        ImportText.Text = RalrorexApp.Imported is { Any: true } imported
            ? $"Imported on this start from {(imported.ImportedFlow ? "Ralrorex Talk Flow" : string.Empty)}" +
              $"{(imported.ImportedFlow && imported.ImportedSnap ? " and " : string.Empty)}" +
              $"{(imported.ImportedSnap ? "Ralrorex Snap" : string.Empty)}. The standalone apps and their data were not changed."
            : "On its first start Ralrorex copies the settings, shortcuts, dictionary and history of the standalone apps " +
              "(if installed). Models are not copied: the ones you downloaded are used where they are. " +
              "The standalone apps keep their own data and can still be used on their own.";
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // The folder path travels in the clicked button's Tag, and any sender without a string Tag
        // is ignored.
        if ((sender as System.Windows.Controls.Button)?.Tag is string path)
        {
            // The folder is created first so that a module which has not written anything yet
            // still opens; it does nothing if the folder already exists.
            Directory.CreateDirectory(path);
            // UseShellExecute must be true for a folder path to open in the shell, because .NET
            // Core defaults it to false.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        var file = Log.FilePath;
        // If no log file exists yet, the click does nothing instead of failing.
        if (file != null && File.Exists(file))
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }

    private void OnClearFlow(object sender, RoutedEventArgs e)
        => Clear(ActivityModule.Flow, "Delete all Talk Flow dictation history?");

    private void OnClearSnap(object sender, RoutedEventArgs e)
        => Clear(ActivityModule.Snap, "Delete all Snap history, including the saved snap images? Screenshots you saved yourself are not touched.");

    private void OnClearWrite(object sender, RoutedEventArgs e)
        => Clear(ActivityModule.Write, "Delete all writing history (original and rewritten texts)?");

    private void Clear(ActivityModule module, string question)
    {
        // Only an explicit Yes clears anything; No or closing the dialog leaves the history as it
        // was.
        if (RalrorexDialog.Show(Window.GetWindow(this), question, "Ralrorex",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes)
        {
            ActivityFeed.Clear(module);
            // Refreshing afterwards shows the count as 0 and disables the button that was just
            // used.
            Refresh();
        }
    }
}
