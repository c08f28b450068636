using System.Windows;
using System.Windows.Input;
using Ralrorex.Media.App.Services;

namespace Ralrorex.Media.App.UI;

/// <summary>
/// Three seconds to get off the screen, in the middle of what will be
/// recorded. Escape (or a click) gives up before it starts; otherwise it
/// counts down and closes, and Ralrorex starts recording.
/// </summary>
public partial class CountdownWindow : Window
{
    private readonly System.Drawing.Rectangle _area;
    private readonly TaskCompletionSource<bool> _done = new();

    private CountdownWindow(System.Drawing.Rectangle area)
    {
        InitializeComponent();
        _area = area;
        Loaded += async (_, _) =>
        {
            // Hidden from capture, so the number never ends up at the start of the video.
            ScreenWindows.HideFromCapture(this);
            // The window sits over the middle of the recording area, so the
            // number is where the user's eyes already are.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
            // ActualWidth is in device-independent units and placing works in pixels: 160 at 150 %
            // scaling is 240 pixels.
            var side = (int)(ActualWidth * dpi);
            ScreenWindows.Place(this, new System.Drawing.Rectangle(
                _area.X + (_area.Width - side) / 2, _area.Y + (_area.Height - side) / 2, side, side), false);
            Activate();
            // The loop also ends early when a cancel has already completed _done.
            for (var second = 3; second >= 1 && !_done.Task.IsCompleted; second--)
            {
                NumberText.Text = second.ToString(System.Globalization.CultureInfo.InvariantCulture);
                await Task.Delay(1000);
            }
            // True is set before Close, so the Closed handler's false cannot win when the count
            // ran out.
            _done.TrySetResult(true);
            Close();
        };
        // Closing the window by any other route counts as cancelled, so the awaiting start never
        // hangs.
        Closed += (_, _) => _done.TrySetResult(false);
    }

    /// <summary>Counts down over the area; true when it ran out (record), false when cancelled.</summary>
    internal static Task<bool> RunAsync(System.Drawing.Rectangle area)
    {
        var window = new CountdownWindow(area);
        window.Show();
        return window._done.Task;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) OnCancel(sender, e);
    }

    private void OnCancel(object sender, System.Windows.Input.InputEventArgs e)
    {
        _done.TrySetResult(false);
        Close();
    }
}
