using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Ralrorex.Flow.App.Services;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Shared;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.Core;

namespace Ralrorex.Write.App.UI;

/// <summary>
/// The writing palette: the text, the actions to run on it, the running state and the result. A rewrite of
/// selected text is pasted back over the selection in the window it came from; anything else is shown here,
/// to copy or put in.
/// </summary>
public partial class WritePalette : Window
{
    private readonly nint _target;
    private readonly bool _isTerminal;
    private readonly bool _hadSelection;
    private CancellationTokenSource? _running;

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint hWnd);

    /// <param name="target">The window the text came from, or zero when opened from Ralrorex itself.</param>
    /// <param name="selection">The selected text; empty when none could be read.</param>
    /// <param name="isTerminal">Terminals get nothing pasted into them, since a pasted line can run as a command.</param>
    public WritePalette(nint target, string selection, bool isTerminal)
    {
        InitializeComponent();
        _target = target;
        _isTerminal = isTerminal;
        _hadSelection = selection.Trim().Length > 0;

        Input.Text = selection;
        InputHint.Visibility = _hadSelection ? Visibility.Collapsed : Visibility.Visible;
        InsertButton.Visibility = CanPutBack ? Visibility.Visible : Visibility.Collapsed;

        // 1 to 9 run the first nine actions; rewrites and answers get different icon colours.
        var rewrite = (Brush)FindResource("RfAccent");
        var answer = (Brush)FindResource("RfSuccess");
        Actions.ItemsSource = WriteLibrary.Default.With(WriteModule.Settings!.CustomActions)
            .Select((action, i) => new PaletteItem(action, i < 9 ? (i + 1).ToString() : string.Empty,
                action.Kind == WriteKind.Rewrite ? rewrite : answer))
            .ToList();
        Actions.SelectedIndex = 0;

        Closed += (_, _) => _running?.Cancel();
    }

    private bool CanPutBack => _target != nint.Zero && !_isTerminal;

    /// <summary>Shows the palette below the mouse pointer, kept inside the screen's work area.</summary>
    public void ShowNearCursor()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        var area = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;

        Show();

        // The pointer and the screen are in pixels, the window in device-independent units.
        var toDip = PresentationSource.FromVisual(this)!.CompositionTarget!.TransformFromDevice;
        var at = toDip.Transform(new Point(cursor.X, cursor.Y));
        var work = new Rect(toDip.Transform(new Point(area.Left, area.Top)), toDip.Transform(new Point(area.Right, area.Bottom)));
        Left = Math.Clamp(at.X, work.Left, Math.Max(work.Left, work.Right - ActualWidth));
        Top = Math.Clamp(at.Y + 16, work.Top, Math.Max(work.Top, work.Bottom - ActualHeight));

        Activate();
        if (_hadSelection) Actions.Focus(); else Input.Focus();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape stops a running action first, and closes the palette the next time.
            if (_running is not null) _running.Cancel(); else Close();
            e.Handled = true;
        }
        // Enter and the digits run an action only while the list has the focus, so they still type into the text.
        else if (e.Key == Key.Enter && Actions.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            _ = RunAsync(Actions.SelectedItem as PaletteItem);
        }
        else if (e.Key is >= Key.D1 and <= Key.D9 && Actions.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            _ = RunAsync(Actions.Items.Count > e.Key - Key.D1 ? (PaletteItem)Actions.Items[e.Key - Key.D1] : null);
        }
    }

    private void OnPick(object sender, MouseButtonEventArgs e) => _ = RunAsync(Actions.SelectedItem as PaletteItem);

    private async Task RunAsync(PaletteItem? item)
    {
        if (item is null || _running is not null)
        {
            return;
        }

        var text = Input.Text;
        if (text.Trim().Length == 0)
        {
            Status.Text = "There is no text to work on. Type or paste it above.";
            Input.Focus();
            return;
        }

        _running = new CancellationTokenSource();
        Actions.IsEnabled = false;
        ResultPanel.Visibility = Visibility.Collapsed;
        Status.Text = item.Name + ": writing… (Esc stops)";

        try
        {
            var outcome = await WriteRunner.RunAsync(item.Action, text, _running.Token);
            if (!outcome.Ok)
            {
                Status.Text = outcome.Error ?? "Writing failed.";
                return;
            }

            // A rewrite of the selected text goes straight back over it.
            if (item.Action.Kind == WriteKind.Rewrite && _hadSelection && CanPutBack)
            {
                await PutBackAsync(outcome.Result!);
                return;
            }

            Status.Text = $"{item.Name} · {outcome.Model} · {outcome.Milliseconds / 1000.0:0.0} s";
            ResultText.Text = outcome.Result;
            ResultPanel.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
            Status.Text = "Stopped.";
        }
        finally
        {
            _running?.Dispose();
            _running = null;
            Actions.IsEnabled = true;
            Actions.Focus();
        }
    }

    /// <summary>Hides the palette, brings the target window back to the front and pastes the text there.</summary>
    private async Task PutBackAsync(string text)
    {
        Hide();
        SetForegroundWindow(_target);
        // The target needs a moment to take the focus back before the paste reaches it.
        await Task.Delay(120);
        try
        {
            await TextInserter.InsertAsync(text, InsertMethod.Paste, true);
        }
        catch (Exception ex)
        {
            Log.Error("Write: putting the text back failed", ex);
            System.Windows.Clipboard.SetText(text);
        }
        Close();
    }

    private void OnInsert(object sender, RoutedEventArgs e) => _ = PutBackAsync(ResultText.Text);

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(ResultText.Text);
        Status.Text = "Copied.";
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
