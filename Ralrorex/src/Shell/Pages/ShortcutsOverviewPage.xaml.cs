/*
 * Lists the global shortcuts of each running module on one page, next to a fixed table of keys
 * used inside the screenshot overlay. Refresh calls Collect, which reads each module's settings
 * and turns its own modifier type into the shared KeyModifiers through the From helpers. The
 * result fills the list and the empty notice, and goes to ShortcutConflicts.Find, whose clashing
 * pairs become one warning line each. Edit buttons carry a page key in their Tag, which OnEdit
 * hands to Navigation.Go.
 */
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Shared;

namespace Ralrorex.Shell.Pages;

/// <summary>
/// Every shortcut in Ralrorex on one page, with a button to edit each one where it is set. Turning a
/// module ON or OFF changes which keys are listed.
/// </summary>
public partial class ShortcutsOverviewPage : UserControl, IRefreshable
{
    /// <summary>
    /// Keys inside the overlay, shown in their own card; they are not part of Collect, so they are
    /// never checked for conflicts.
    /// </summary>
    private static readonly (string Key, string Does)[] OverlayKeys =
    [
        ("Drag", "Select an area; drag the handles to resize or move it"),
        ("Ctrl + A", "Select the whole screen"),
        ("Ctrl + C", "Copy the image (with your drawings)"),
        ("Ctrl + S", "Save as PNG"),
        ("Enter / T", "Extract text"),
        ("D", "Describe the image (AI)"),
        ("P / A", "Image prompt in English / Arabic (AI)"),
        ("R", "Read the text aloud"),
        ("Ctrl + Z", "Undo the last drawing"),
        ("Esc / right-click", "Cancel")
    ];

    public ShortcutsOverviewPage()
    {
        InitializeComponent();
        // Projected to anonymous objects because WPF bindings read properties, and tuple elements
        // are fields.
        SnapKeys.ItemsSource = OverlayKeys.Select(k => new { k.Key, k.Does }).ToList();
    }

    public void Refresh()
    {
        var shortcuts = Collect();
        List.ItemsSource = shortcuts;
        // With every module off, Collect returns an empty list and only this notice shows.
        EmptyText.Visibility = shortcuts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        SnapKeysCard.Visibility = Snap.App.SnapModule.IsRunning ? Visibility.Visible : Visibility.Collapsed;
        FlowKeysCard.Visibility = Flow.App.FlowModule.IsRunning ? Visibility.Visible : Visibility.Collapsed;
        WriteKeysCard.Visibility = Write.App.WriteModule.IsRunning ? Visibility.Visible : Visibility.Collapsed;

        // With no clashing pairs, the card is hidden and its text becomes an empty string;
        // otherwise each pair adds one line.
        var conflicts = ShortcutConflicts.Find(shortcuts);
        ConflictCard.Visibility = conflicts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ConflictText.Text = string.Join("\n", conflicts.Select(c =>
            $"{c.A.Display} is used by {c.A.Module} ({c.A.Action}) and by {c.B.Module} ({c.B.Action}). Change one of them."));
    }

    /// <summary>Every registered shortcut.</summary>
    internal static List<ShortcutInfo> Collect()
    {
        var shortcuts = new List<ShortcutInfo>();

        if (Flow.App.FlowModule.IsRunning)
        {
            // One row per profile that is enabled and has a valid hotkey, so two such profiles
            // give two rows.
            foreach (var profile in Flow.App.FlowModule.Host.Settings.Profiles.Where(p => p.Enabled && p.Hotkey.IsValid))
            {
                shortcuts.Add(new ShortcutInfo(
                    "Talk Flow", "Hold to dictate — " + profile.Name,
                    profile.Hotkey.TriggerKey, FromFlow(profile.Hotkey.Modifiers), profile.HotkeyText, "flow.shortcuts"));
            }
        }

        if (Snap.App.SnapModule.IsRunning)
        {
            var hotkey = Snap.App.SnapModule.Host.Settings.General.Hotkey;
            shortcuts.Add(new ShortcutInfo("Snap", "Take a screenshot (select an area)", hotkey.Key, FromSnap(hotkey.Modifiers), hotkey.ToString(), "snap.settings"));
        }

        if (Shots.App.ShotsModule.IsRunning)
        {
            // Shots keeps its hotkeys as text; a text that TryParse rejects is left out of the
            // list rather than shown.
            foreach (var (action, text) in new[] { ("Study shot (choose an area)", Shots.App.ShotsModule.CaptureHotkeyText), ("Quick shot of the last area", Shots.App.ShotsModule.QuickHotkeyText) })
                if (Shots.Core.Settings.HotkeyBinding.TryParse(text, out var hotkey))
                    shortcuts.Add(new ShortcutInfo("Ralrorex Shot", action, hotkey.Key, FromShots(hotkey.Modifiers), text, "shots.home"));
        }

        if (Write.App.WriteModule.IsRunning)
        {
            var hotkey = Write.App.WriteModule.Settings.Hotkey;
            // Write's modifiers go in as they are, with no From helper, unlike Flow, Snap and
            // Shots.
            shortcuts.Add(new ShortcutInfo("Write", "Writing tools on the selected text", hotkey.Key, hotkey.Modifiers, Write.App.WriteModule.HotkeyText, "write.settings"));
        }

        // Note's shortcut is listed only when the module runs and its new-note hotkey is switched
        // on.
        if (Note.App.NoteModule.IsRunning && Note.App.NoteModule.Settings.NewNoteHotkeyEnabled)
        {
            var hotkey = Note.App.NoteModule.Settings.NewNoteHotkey;
            shortcuts.Add(new ShortcutInfo("Note", "New note", hotkey.Key, hotkey.Modifiers, Note.App.NoteModule.HotkeyText, "note.settings"));
        }

        // These modules build their own ShortcutInfo; a null Hotkey or Info adds no row.
        if (Chat.App.ChatModule.Hotkey?.Info is { } chat) shortcuts.Add(chat);
        if (Media.App.MediaModule.Hotkey?.Info is { } media) shortcuts.Add(media);
        if (Monitor.App.MonitorModule.OverlayHotkey?.Info is { } monitor) shortcuts.Add(monitor);

        return shortcuts;
    }

    /// <summary>
    /// Copies one flag at a time, so Control | Shift becomes KeyModifiers.Control |
    /// KeyModifiers.Shift; a flag outside these four is dropped.
    /// </summary>
    private static KeyModifiers FromFlow(Ralrorex.Flow.Core.Hotkeys.ModifierSet m) =>
        (m.HasFlag(Ralrorex.Flow.Core.Hotkeys.ModifierSet.Control) ? KeyModifiers.Control : KeyModifiers.None) |
        (m.HasFlag(Ralrorex.Flow.Core.Hotkeys.ModifierSet.Alt) ? KeyModifiers.Alt : KeyModifiers.None) |
        (m.HasFlag(Ralrorex.Flow.Core.Hotkeys.ModifierSet.Shift) ? KeyModifiers.Shift : KeyModifiers.None) |
        (m.HasFlag(Ralrorex.Flow.Core.Hotkeys.ModifierSet.Win) ? KeyModifiers.Win : KeyModifiers.None);

    /// <summary>
    /// Same flag-by-flag mapping as FromFlow, for the Shots modifier type.
    /// </summary>
    private static KeyModifiers FromShots(Ralrorex.Shots.Core.Settings.HotkeyModifiers m) =>
        (m.HasFlag(Ralrorex.Shots.Core.Settings.HotkeyModifiers.Control) ? KeyModifiers.Control : KeyModifiers.None) |
        (m.HasFlag(Ralrorex.Shots.Core.Settings.HotkeyModifiers.Alt) ? KeyModifiers.Alt : KeyModifiers.None) |
        (m.HasFlag(Ralrorex.Shots.Core.Settings.HotkeyModifiers.Shift) ? KeyModifiers.Shift : KeyModifiers.None) |
        (m.HasFlag(Ralrorex.Shots.Core.Settings.HotkeyModifiers.Win) ? KeyModifiers.Win : KeyModifiers.None);

    /// <summary>
    /// Same flag-by-flag mapping, for the Snap modifier type.
    /// </summary>
    private static KeyModifiers FromSnap(Ralrorex.Snap.Core.Settings.HotkeyModifiers m) =>
        (m.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Control) ? KeyModifiers.Control : KeyModifiers.None) |
        (m.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Alt) ? KeyModifiers.Alt : KeyModifiers.None) |
        (m.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Shift) ? KeyModifiers.Shift : KeyModifiers.None) |
        (m.HasFlag(Ralrorex.Snap.Core.Settings.HotkeyModifiers.Win) ? KeyModifiers.Win : KeyModifiers.None);

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        // The Tag is expected to hold a page key such as "flow.shortcuts"; a sender that is not a
        // Button, or a Tag that is not a string, does nothing.
        if ((sender as Button)?.Tag is string page)
        {
            Navigation.Go(page);
        }
    }
}
