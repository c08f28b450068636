using System.Windows;

namespace Ralrorex.Media.App.UI;

/// <summary>The box drawn around the area of the screen being recorded.</summary>
public partial class RecordingFrame : Window
{
    /// <summary>How far the frame sits outside the recorded area.</summary>
    private const int Gap = 4;

    internal RecordingFrame(System.Drawing.Rectangle area)
    {
        InitializeComponent();
        // Lets clicks through, stays out of the recording and sits just outside the recorded area, placed in screen pixels.
        SourceInitialized += (_, _) =>
        {
            // These need the native handle, which exists only once SourceInitialized has fired.
            ScreenWindows.ClickThrough(this);
            ScreenWindows.HideFromCapture(this);

            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
            // The 3 device-independent pixels of the border become 3×dpi screen pixels, rounded up
            // so it is never clipped; at 125% that is 4, plus the gap, 8 on each side.
            var extra = (int)Math.Ceiling(3 * dpi) + Gap;
            ScreenWindows.Place(this, System.Drawing.Rectangle.Inflate(area, extra, extra));
        };
    }
}
