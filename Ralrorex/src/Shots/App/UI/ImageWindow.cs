using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralrorex.Shots.App.UI;

/// <summary>Shows a shot in a maximized window: fitted to the window but never enlarged, with
/// Ctrl+wheel and the plus and minus keys to zoom, 0 to fit again and Esc to close.</summary>
internal sealed class ImageWindow : Window
{
    private readonly System.Windows.Controls.Image _image;
    private readonly System.Windows.Controls.ScrollViewer _scroll;
    /// <summary>
    /// 1 is both "fitted" and a real 100% scale; Zoom tells them apart only by this value.
    /// </summary>
    private double _zoom = 1;                    // 1 = fitted, until Zoom is asked for

    public ImageWindow(BitmapSource source, string title) : base()
    {
        Title = string.IsNullOrWhiteSpace(title) ? "Ralrorex Shot" : title;
        Icon = System.Windows.Application.Current.MainWindow?.Icon;
        WindowState = WindowState.Maximized;
        // The picture has no fill of its own, so this colour shows in the margins around a fitted
        // shot.
        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 7, 14));   // around the picture, not behind it

        // Contain, capped at the picture's own size — a small shot stays small instead of being
        // blown up to fill the screen. Ctrl+wheel and the plus and minus keys zoom and scroll.
        _image = new System.Windows.Controls.Image
        {
            Source = source, Stretch = System.Windows.Media.Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
        };
        // Disabled scrollbars give the image the viewport size, which lets Uniform fit it; Auto
        // would give it unlimited room.
        _scroll = new System.Windows.Controls.ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _image,
        };
        Content = _scroll;

        PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // One wheel notch scales by 15%; 1/1.15 undoes it exactly.
                Zoom(e.Delta > 0 ? 1.15 : 1 / 1.15);
                e.Handled = true;
            }
        };
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;

                case Key.Add or Key.OemPlus: Zoom(1.25); break;
                case Key.Subtract or Key.OemMinus: Zoom(1 / 1.25); break;
                case Key.D0 or Key.NumPad0: Fit(); break;
            }
        };

        // The whole shot in one view collapses the scroll viewer, so a single click then
        // dismisses it the way any other picture viewer does; once zoomed in, a click does nothing.
        _image.MouseLeftButtonUp += (_, _) =>
        {
            // Disabled scrollbars mean the fitted state, since only Zoom turns them on.
            if (_scroll.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled) Close();
        };
    }

    private void Zoom(double factor)
    {
        var bitmap = (BitmapSource)_image.Source;
        // `_zoom` starts at 1, which for a large shot is far from the size on screen, so the
        // first zoom would jump. Start from what is on screen instead.
        if (_zoom == 1 && _image.ActualWidth > 0) _zoom = _image.ActualWidth / bitmap.PixelWidth;
        // Zoom stays between 10% and 800% of the pixel size.
        _zoom = System.Math.Clamp(_zoom * factor, 0.10, 8);
        _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Fill with an explicit size, stretching both ways, replaces the DownOnly fit, so zoom can
        // go above 100%.
        _image.Stretch = System.Windows.Media.Stretch.Fill;
        _image.StretchDirection = StretchDirection.Both;
        _image.Width = bitmap.PixelWidth * _zoom;
        _image.Height = bitmap.PixelHeight * _zoom;
    }

    private void Fit()
    {
        _zoom = 1;
        _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _image.Stretch = System.Windows.Media.Stretch.Uniform;
        _image.StretchDirection = StretchDirection.DownOnly;
        // NaN clears the explicit size so the image sizes to the viewport again.
        _image.Width = double.NaN;
        _image.Height = double.NaN;
    }
}
