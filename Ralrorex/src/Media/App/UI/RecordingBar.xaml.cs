using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ralrorex.Media.App.Services;

namespace Ralrorex.Media.App.UI;

/// <summary>
/// The bar that shows a recording is running and where stopping is. It sits
/// just under the recorded area (or above it, or inside the screen at the
/// bottom when there is room for neither), and it keeps out of the picture:
/// the recording does not capture it, and the user can move it.
/// </summary>
public partial class RecordingBar : Window
{
    private readonly Func<TimeSpan> _elapsed;
    private readonly System.Drawing.Rectangle _area;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };

    internal RecordingBar(System.Drawing.Rectangle area, Func<TimeSpan> elapsed, string info, string? stopShortcut)
    {
        InitializeComponent();
        _area = area;
        _elapsed = elapsed;
        InfoText.Text = info;
        if (stopShortcut is not null) StopText.Text = "Stop and save  (" + stopShortcut + ")";
        _timer.Tick += (_, _) => Tick();
        Loaded += (_, _) =>
        {
            // Hidden from capture, so the bar stays out of the video it controls.
            ScreenWindows.HideFromCapture(this);
            Place();
            Tick();
            _timer.Start();
        };
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>Raised by the Stop button; Ralrorex handles saving.</summary>
    internal event System.Action? StopRequested;

    private void Tick()
    {
        var elapsed = _elapsed();
        TimeText.Text = elapsed.ToString(elapsed.TotalHours >= 1 ? "h\\:mm\\:ss" : "mm\\:ss");
        // A blinking dot, so the recording reads as alive.
        Dot.Opacity = elapsed.Milliseconds < 500 ? 1 : 0.3;
    }

    private void Place()
    {
        var screen = System.Windows.Forms.Screen.FromRectangle(_area).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var barWidth = (int)(ActualWidth * dpi);
        var barHeight = (int)(ActualHeight * dpi);
        // The upper bound is never below screen.Left, so a bar wider than the screen still has a
        // valid clamp range and starts at the left edge.
        var x = Math.Clamp(_area.X + (_area.Width - barWidth) / 2, screen.Left, Math.Max(screen.Left, screen.Right - barWidth));
        var y = _area.Bottom + 14;
        if (y + barHeight > screen.Bottom) y = _area.Top - 14 - barHeight; // no room below → above it
        // A region filling the screen has room neither below nor above, so the bar goes inside it,
        // 14 pixels above the bottom of the working area.
        if (y < screen.Top) y = screen.Bottom - barHeight - 14;           // still no room → inside, at the bottom
        ScreenWindows.Place(this, new System.Drawing.Rectangle(x, y, barWidth, barHeight), false);
    }

    private void OnStop(object sender, RoutedEventArgs e) => StopRequested?.Invoke();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // Presses on the button are left to it; only the rest of the bar drags.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed && e.OriginalSource is not System.Windows.Controls.Button)
            DragMove();
    }
}
