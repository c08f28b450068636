/*
 * Settings → Notes page: the constructor binds the controls to NoteModule.Settings, and Refresh
 * copies the current hotkey, notes folder, recent-file state and spell-checker status back into
 * the controls. Each handler passes its change to NoteModule, then calls Refresh where the change
 * affects what is shown. Hotkey handlers show the string NoteModule returns in HotkeyError, and
 * clear it when that string is null.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Ralrorex.Note.App.Services;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using UiText = Ralrorex.Shared.Localization.UiText;

namespace Ralrorex.Note.App.UI.Pages;

/// <summary>Hotkey, font, spelling and the notes folder — the page behind Settings → Notes.</summary>
public partial class NoteSettingsPage : UserControl, IRefreshable
{
    public NoteSettingsPage()
    {
        InitializeComponent();
        Root.DataContext = NoteModule.Settings;

        // Only installed families are offered; if none of the five is installed, the list is just
        // "Consolas".
        FontBox.ItemsSource = new[] { "Cascadia Mono", "Cascadia Code", "Consolas", "Courier New", "Lucida Console" }
            .Where(name => Fonts.SystemFontFamilies.Any(family => family.Source == name))
            .DefaultIfEmpty("Consolas")
            .ToList();
        RecentList.ItemsSource = NoteModule.Settings.RecentFiles;
    }

    public void Refresh()
    {
        NoRecent.Visibility = NoteModule.Settings.RecentFiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        HotkeyEnabledBox.IsChecked = NoteModule.Settings.NewNoteHotkeyEnabled;
        HotkeyText.Text = NoteModule.HotkeyText;

        NotesFolderBox.Text = NoteModule.Settings.NotesFolderPath;

        var spelling = NoteModule.Spelling;
        var languages = spelling?.Languages;
        var names = new Dictionary<string, string> { ["ar"] = "Arabic", ["de"] = "German", ["en"] = "English" };
        // With no spell checker, all three languages are missing. For Languages {en: en-US},
        // Arabic and German are missing, so the text reads "Checking: English (en-US). For Arabic
        // and German, add the language…".
        var missing = names.Keys.Where(key => languages is null || !languages.ContainsKey(key)).Select(key => names[key]).ToList();
        SpellingStatus.Text = languages is { Count: > 0 }
            ? "Checking: " + string.Join(", ", languages.Select(pair => $"{names[pair.Key]} ({pair.Value})"))
                + (missing.Count > 0 ? ". For " + string.Join(" and ", missing) + ", add the language under Windows Settings → Time & language → Language & region, then restart Ralrorex." : ".")
            : "Windows on this computer has no spell checker for Arabic, German or English. Add the language under Windows Settings → Time & language → Language & region.";
    }

    private void OnChangeNotesFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = UiText.T("Folder for your notes"),
            InitialDirectory = Directory.Exists(NoteModule.Settings.NotesFolderPath) ? NoteModule.Settings.NotesFolderPath : null,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // Picking the default library folder stores an empty string instead of its path.
            NoteModule.Settings.NotesFolder = string.Equals(dialog.FolderName, Note.Core.NoteLibrary.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : dialog.FolderName;
            Refresh();
        }
    }

    private void OnOpenNotesFolder(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer always has a folder to open.
        Directory.CreateDirectory(NoteModule.Settings.NotesFolderPath);
        Process.Start("explorer.exe", $"\"{NoteModule.Settings.NotesFolderPath}\"");
    }

    private void OnHotkeyEnabled(object sender, RoutedEventArgs e)
    {
        HotkeyError.Text = NoteModule.SetHotkeyEnabled(HotkeyEnabledBox.IsChecked == true) ?? string.Empty;
    }

    private void OnChangeHotkey(object sender, RoutedEventArgs e)
    {
        // The hotkey stays suspended while the capture window is open. It is resumed here only on
        // cancel; a chosen shortcut goes to ChangeHotkey instead.
        NoteModule.SuspendHotkey();
        var window = new Snap.App.UI.HotkeyCaptureWindow { Owner = Window.GetWindow(this), OfferPrintScreen = false, Title = UiText.T("New note shortcut") };
        var chosen = window.ShowDialog() == true ? window.Result : null;
        if (chosen is null)
        {
            NoteModule.ResumeHotkey();
            return;
        }

        HotkeyError.Text = NoteModule.ChangeHotkey(NoteModule.FromSnap(chosen)) ?? string.Empty;
        Refresh();
    }

    private void OnPauseKey(object sender, RoutedEventArgs e)
    {
        // Resets the shortcut to NoteSettings.DefaultHotkey.
        HotkeyError.Text = NoteModule.ChangeHotkey(Note.Core.NoteSettings.DefaultHotkey) ?? string.Empty;
        Refresh();
    }

    /// <summary>
    /// Passes null, while OnOpenRecent passes a one-path list.
    /// </summary>
    private void OnOpenNote(object sender, RoutedEventArgs e) => NoteModule.Open(null);

    private void OnOpenRecent(object sender, RoutedEventArgs e)
    {
        // Each recent-file button carries its path in Tag; a button whose Tag is not a string does
        // nothing.
        if (sender is Button { Tag: string path })
        {
            NoteModule.Open([path]);
        }
    }

    private void OnExplorerMenu(object sender, RoutedEventArgs e) => NoteModule.SyncExplorerMenu();
}
