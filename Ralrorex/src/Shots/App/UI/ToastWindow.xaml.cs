/*
 * Shows a preview after a shot is saved, in the bottom-right corner of the work area, and closes
 * it after 7 seconds unless the note box is focused or typed in. ShowFor closes the tracked toast
 * before opening a new one. Enter adds the trimmed note to the shot and shortens the close to 2.5
 * seconds. Clicking opens the shot in the main UI.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.App.UI;

public partial class ToastWindow : Window
{
    /// <summary>
    /// Cleared on Closed only if it still points at the window that closed, so an older toast
    /// closing late leaves the newer one tracked.
    /// </summary>
    static ToastWindow? _open;
    readonly Shot _shot;
    readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(7) };

    internal ToastWindow(Shot shot, BitmapSource preview)
    {
        _shot = shot;
        InitializeComponent();
        Preview.Source = preview;
        Status.Text = "✓ " + Loc.T("toast.saved");
        Where.Text = Loc.F("toast.savedIn", Path.GetDirectoryName(shot.FilePath) ?? "");
        _timer.Tick += (_, _) => Close();
        Closed += (_, _) => _timer.Stop();
        // Placed on Loaded because ActualWidth and ActualHeight are known only after layout; it
        // keeps an 8 px gap.
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 8;
            Top = area.Bottom - ActualHeight - 8;
            _timer.Start();
        };
    }

    internal static void ShowFor(Shot shot, BitmapSource preview)
    {
        // una sola, y sustituye a la anterior
        _open?.Close();
        _open = new ToastWindow(shot, preview);
        _open.Closed += (s, _) => { if (_open == s) _open = null; };
        _open.Show();
    }

    /// <summary>
    /// Focusing the note stops the auto-close until a note is saved or the toast is closed.
    /// </summary>
    void OnNoteFocus(object sender, KeyboardFocusChangedEventArgs e) => _timer.Stop();

    void OnNoteKey(object sender, KeyEventArgs e)
    {
        _timer.Stop();
        if (e.Key == Key.Escape)
        {
            Close();
        }
        else if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Shift+Enter stays in the box. Plain Enter is consumed even when the trimmed note is
            // empty, in which case nothing is saved.
            e.Handled = true;
            var note = NoteBox.Text.Trim();
            if (note.Length == 0) return;
            ShotHost.Current.Library.AddNote(_shot, note);
            NoteBox.Clear();
            NoteHint.Text = "✓ " + Loc.T("toast.noteSaved");
            _timer.Interval = TimeSpan.FromSeconds(2.5);
            _timer.Start();
        }
    }

    void OnOpen(object sender, MouseButtonEventArgs e)
    {
        Close();
        ShotsModule.ShowShot(_shot);
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();
}
