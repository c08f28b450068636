using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Ralrorex.Shared.Localization;
using Ralrorex.Snap.App.Native;
using Ralrorex.Snap.App.Services;
using Ralrorex.Snap.Core.Jobs;
using Ralrorex.Snap.Core.Text;
using Path = System.IO.Path;

namespace Ralrorex.Snap.App.UI;

/// <summary>
/// The toast. It shows what the flow produced: a title, the answer or translation, and buttons to
/// copy it, listen to it, open the saved file or its folder, and open the history.
/// </summary>
/// <remarks>
/// <para>
/// Text goes in with <see cref="ShowJob"/> (plus <see cref="ShowNotice"/> for the odd
/// no-text-found line). The History button opens the history window.
/// </para>
/// <para>
/// Listen speaks through <see cref="SpeechService"/>.
/// </para>
/// </remarks>
public partial class ResultCard : Window
{
    /// <summary>
    /// Hide timer for the card; Present resets its interval on every show, so this starting value
    /// only applies before the first Present.
    /// </summary>
    private readonly DispatcherTimer _hide = new() { Interval = TimeSpan.FromSeconds(14) };

    /// <summary>
    /// Text that Copy and Listen act on; ShowJob sets it to empty for a failed job, so those
    /// buttons never act on an error message.
    /// </summary>
    private string _text = string.Empty;
    /// <summary>
    /// Only ShowNotice sets this; ShowJob leaves it unchanged, but it also collapses Open and
    /// Folder, so a stale path is never reachable.
    /// </summary>
    private string? _file;

    /// <summary>Raised when the History button is clicked.</summary>
    public event Action? OpenHistoryRequested;

    public ResultCard()
    {
        InitializeComponent();

        // Hides only while the pointer is off the card; if the pointer is over it, the timer keeps
        // ticking and tries again each interval, and OnMouseLeave restarts the countdown.
        _hide.Tick += (_, _) =>
        {
            if (!IsMouseOver)
            {
                Hide();
                _hide.Stop();
            }
        };

        // Keep the button honest: it says Listen until the voice actually starts, and again once
        // it finishes — including when it finished because something else interrupted it.
        AppHost.Current.Speech.SpeakingChanged += speaking =>
            Dispatcher.BeginInvoke(() => ListenText.Text = speaking ? "Stop" : "Listen");
    }

    /// <summary>Shows a finished job — the translation or answer, with its Copy / Listen buttons.</summary>
    internal void ShowJob(SnapJob job, bool copied)
    {
        bool ok = job.Status == JobStatus.Succeeded;
        _text = ok ? job.Result : string.Empty;

        TitleText.Text = (ok
                             ? SnapJob.ActionLabel(job.Action) + (copied ? " — copied" : string.Empty)
                             : SnapJob.ActionLabel(job.Action) + " failed");
        // DurationMs is shown in seconds with one decimal, for example 2350 becomes "2.4 s".
        MetaText.Text = $"{job.Engine} · {job.DurationMs / 1000.0:0.0} s";
        BodyText.Text = ok ? job.Result : job.Error ?? "Something went wrong.";
        BodyText.Foreground = ok
                                  ? new SolidColorBrush(Color.FromRgb(0xEA, 0xF1, 0xFF))
                                  : new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x85));
        // Right-to-left layout is used only when the guess is "ar"; every other language is laid
        // out left to right.
        BodyText.FlowDirection = TextTools.GuessLanguage(BodyText.Text) == "ar"
                                     ? FlowDirection.RightToLeft
                                     : FlowDirection.LeftToRight;
        // FindResource throws if neither key is present in the resources in scope, so both font
        // keys must be defined.
        BodyText.FontFamily = (FontFamily)FindResource(BodyText.FlowDirection == FlowDirection.RightToLeft
                                                           ? "RfBrandFont"
                                                           : "RfUiFont");

        // A success glints cyan; a failure glints red.
        Star.Fill = new SolidColorBrush(ok ? Color.FromRgb(0x22, 0xD3, 0xEE) : Color.FromRgb(0xFF, 0x7A, 0x85));

        // A failed job hides Copy and Listen, matching the empty _text.
        CopyButton.Visibility = ListenButton.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
        HistoryButton.Visibility = BodyScroll.Visibility = Visibility.Visible;
        // A job never has a file, so Open and Folder stay hidden even when a previous notice
        // showed them.
        OpenFileButton.Visibility = FolderButton.Visibility = Visibility.Collapsed;

        SetWarning(job.Warning);
        CopyText.Text = UiText.T(copied ? "Copy again" : "Copy");
        // Reflects speech that is already running when the card is shown, because SpeakingChanged
        // only reports later changes.
        ListenText.Text = UiText.T(AppHost.Current.Speech.IsSpeaking ? "Stop" : "Listen");

        Present(TimeSpan.FromSeconds(14));
    }

    /// <summary>Shows a plain notice — Saved, Text copied, No text found, or a model problem.</summary>
    internal void ShowNotice(string title, string meta, string? file = null, bool error = false)
    {
        _file = file;
        TitleText.Text = title;
        MetaText.Text = meta;
        Star.Fill = new SolidColorBrush(error ? Color.FromRgb(0xFF, 0x7A, 0x85) : Color.FromRgb(0x22, 0xD3, 0xEE));
        SetWarning(null);
        BodyScroll.Visibility = CopyButton.Visibility = ListenButton.Visibility = HistoryButton.Visibility
                                    = Visibility.Collapsed;
        OpenFileButton.Visibility = FolderButton.Visibility = file is null ? Visibility.Collapsed : Visibility.Visible;

        // Notices with a file stay for 8 seconds so the user can reach Open or Folder; plain
        // notices stay for 3.
        Present(TimeSpan.FromSeconds(file is null ? 3 : 8));
    }

    private void SetWarning(string? warning)
    {
        WarningText.Text = warning ?? string.Empty;
        WarningText.Visibility = string.IsNullOrEmpty(warning) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Places the card near the bottom-right of the screen the pointer is on, above the taskbar.</summary>
    private void Present(TimeSpan duration)
    {
        _hide.Interval = duration;
        // Show must come before UpdateLayout so ActualWidth and ActualHeight are measured before
        // the window is positioned.
        if (!IsVisible)
            Show();

        UpdateLayout();

        // WorkingArea is in physical pixels and leaves out the taskbar; dividing by the DPI scale
        // gives WPF units. For example, 2560 at 1.5 scale becomes 1706.7, and then the width and
        // an 8-unit margin are subtracted.
        var area = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        Left = area.Right / dpi.DpiScaleX - ActualWidth - 8;
        Top = area.Bottom / dpi.DpiScaleY - ActualHeight - 8;

        // Stopping before starting restarts the countdown, so each new result gets its full
        // duration.
        _hide.Stop();
        _hide.Start();
    }

    /// <summary>
    /// A toast floats and never takes the keyboard — the window you were typing in stays typed-to.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
        NativeMethods.AddExStyle(new WindowInteropHelper(this).Handle, 0x08000080);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Leaving the card restarts the full countdown instead of hiding at once.
        base.OnMouseLeave(e);
        _hide.Stop();
        _hide.Start();
    }

    // ---------------------------------------------------------------- actions

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // The label changes only when the clipboard write succeeds.
        if (ClipboardHelper.TrySetText(_text))
            CopyText.Text = UiText.T("Copied");
    }

    private async void OnListen(object sender, RoutedEventArgs e)
    {
        var speech = AppHost.Current.Speech;

        // The same button toggles playback: while speech is playing it stops it, and the
        // SpeakingChanged handler puts the label back.
        if (speech.IsSpeaking)
        {
            speech.Stop();
            return;
        }

        // Any warning returned from speaking is shown in the warning line; a null value hides that
        // line.
        SetWarning(await speech.SpeakAsync(_text));
    }

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        // The file is checked again on click because it may have been moved or deleted since the
        // notice appeared.
        if (_file is not null && File.Exists(_file))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_file) { UseShellExecute = true });
    }

    private void OnShowInFolder(object sender, RoutedEventArgs e)
    {
        if (_file is not null && File.Exists(_file))
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _file + "\"");
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // The card is hidden before the history window opens.
        Hide();
        OpenHistoryRequested?.Invoke();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Hide();
}
