/*
 * Shows the activity feed as a list that can be filtered by module and by search text, loading at
 * most PageSize entries and adding thumbnails to those that have an image. Refresh is the single
 * reload path. It is called by the filter and search handlers and by the feed's Changed event. The
 * per-entry buttons recover their entry from the button's Tag. Clearing goes through a context
 * menu and a confirmation dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Flow.App;
using Ralrorex.Snap.App;
using Ralrorex.Snap.App.Services;
using Ralrorex.Write.App;
using MessageBox = System.Windows.MessageBox;

namespace Ralrorex.Shell.Pages;

public partial class ActivityPage : IRefreshable
{
    // How many entries a single list holds. Searching reaches older entries.
    private const int PageSize = 200;

    public ActivityPage()
    {
        InitializeComponent();

        // Hide the filter for a module that isn't running.
        FlowFilter.Visibility = FlowModule.IsRunning ? Visibility.Visible : Visibility.Collapsed;
        SnapFilter.Visibility = SnapModule.IsRunning ? Visibility.Visible : Visibility.Collapsed;
        WriteFilter.Visibility = WriteModule.IsRunning ? Visibility.Visible : Visibility.Collapsed;

        // A new entry landing mid-view shows up without the user navigating
        // again; the refresh runs on the UI thread.
        ActivityFeed.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            // A hidden page skips the reload.
            if (IsVisible) Refresh();
        });
    }

    /// <summary>
    /// The checks are tested in order, so the first checked filter of Flow, Snap and Write wins. If
    /// none is checked, the value is null.
    /// </summary>
    private ActivityModule? Filter =>
        FlowFilter.IsChecked == true ? ActivityModule.Flow
        : SnapFilter.IsChecked == true ? ActivityModule.Snap
        : WriteFilter.IsChecked == true ? ActivityModule.Write
        : null;

    public void Refresh()
    {
        // Designer / pre-init re-entry guard: events fire during
        // InitializeComponent before List exists.
        if (List is null) return;

        var text = Search.Text.Trim();
        SearchHint.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        var items = ActivityFeed.Load(Filter, text, PageSize);

        // Only entries with an image path get a thumbnail.
        foreach (var item in items.Where(i => i.ImagePath is not null))
            item.Thumbnail = ImageTools.LoadThumbnail(item.ImagePath!, 264);

        List.ItemsSource = items;
        // The PageSize arm comes before the general arm. A full page of 200 therefore shows the
        // newest-200 notice rather than "200 entries".
        CountText.Text = items.Count switch
        {
            0 => string.Empty,
            PageSize => $"Showing the newest {PageSize}. Search to find older entries.",
            1 => "1 entry",
            var n => $"{n} entries",
        };

        // The text is set on every refresh but is shown only when the list is empty.
        EmptyText.Text = text.Length > 0
            ? "Nothing matches your search."
            : EmptyHint();
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Names the action that fills the list for each running module.
    private static string EmptyHint()
    {
        var triggers = new List<string>();

        // Flow's hint uses the first enabled profile's hotkey. A running Flow module with no
        // enabled profile adds no hint.
        if (FlowModule.IsRunning && FlowModule.Host.Settings.Profiles
                .FirstOrDefault(p => p.Enabled) is { } profile)
            triggers.Add($"hold {profile.HotkeyText} and speak");
        if (SnapModule.IsRunning)
            triggers.Add($"press {SnapModule.HotkeyText} to snap");
        if (WriteModule.IsRunning)
            triggers.Add($"select text and press {WriteModule.HotkeyText}");

        // With Snap and Write running, the triggers are joined into one sentence: "press X to
        // snap, or select text and press Y".
        return triggers.Count > 0
            ? $"Nothing here yet — {string.Join(", or ", triggers)}."
            : "Nothing here yet.";
    }

    private void OnFilter(object sender, RoutedEventArgs e) => Refresh();

    private void OnSearch(object sender, TextChangedEventArgs e) => Refresh();

    /// <summary>
    /// Returns null when the sender isn't a Button or its Tag isn't an ActivityItem, so the
    /// handlers below then do nothing.
    /// </summary>
    private static ActivityItem? ItemOf(object sender) => (sender as Button)?.Tag as ActivityItem;

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Failed entries and entries with empty text are not copied.
        if (ItemOf(sender) is { Failed: false, Text.Length: > 0 } item)
            ClipboardHelper.TrySetText(item.Text);
    }

    private async void OnListen(object sender, RoutedEventArgs e)
    {
        // Speech comes from the Snap host, so Listen does nothing unless Snap is running. It also
        // does nothing for failed entries.
        if (ItemOf(sender) is not { Failed: false } item || !SnapModule.IsRunning) return;

        var speech = SnapModule.Host.Speech;
        // Acts as a toggle. Pressing any entry's Listen while speech is playing stops it instead
        // of starting new speech.
        if (speech.IsSpeaking)
        {
            speech.Stop();
            return;
        }

        // A non-null result from SpeakAsync is shown to the user as an error message.
        if (await speech.SpeakAsync(item.Text, null) is { } error)
            RalrorexDialog.Show(Window.GetWindow(this), error, "Ralrorex");
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
            ActivityFeed.Remove(item);
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click. It gets one item per running module, and the counts
        // in the headers are taken at that moment.
        var menu = new ContextMenu();
        if (FlowModule.IsRunning)
            menu.Items.Add(ClearItem($"Delete all Talk Flow history ({ActivityFeed.Count(ActivityModule.Flow)})",
                ActivityModule.Flow, "Delete all dictation history?"));
        if (SnapModule.IsRunning)
            menu.Items.Add(ClearItem($"Delete all Snap history and images ({ActivityFeed.Count(ActivityModule.Snap)})",
                ActivityModule.Snap, "Delete all snap history, including the saved snap images? Screenshots you saved yourself are not touched."));
        if (WriteModule.IsRunning)
            menu.Items.Add(ClearItem($"Delete all Write history ({ActivityFeed.Count(ActivityModule.Write)})",
                ActivityModule.Write, "Delete all writing history (original and rewritten texts)?"));

        // The menu is anchored to the clicked button, which assumes the sender is a Button.
        menu.PlacementTarget = (Button)sender;
        menu.IsOpen = true;
    }

    private MenuItem ClearItem(string header, ActivityModule module, string question)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) =>
        {
            // The module's history is cleared only when the user answers Yes.
            if (RalrorexDialog.Show(Window.GetWindow(this), question, "Ralrorex",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                ActivityFeed.Clear(module);
        };
        return item;
    }
}
