/*
 * Floating overlay window for the session tiles, which takes its look from the overlay settings on
 * the main view model and writes its position back into them. Once the native handle exists it
 * becomes a tool window and the settings are applied. It is then placed on screen when loaded, and
 * its position is saved on closing, after a drag and after a snap. Its menu flips options through
 * the settings view model. A state dot follows the view model's target state for as long as the
 * window is open.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Ralrorex.Monitor.App.Services;
using Ralrorex.Monitor.App.ViewModels;
using Ralrorex.Monitor.Core.Platform;
using Ralrorex.Monitor.Core.Settings;

namespace Ralrorex.Monitor.App.UI;

// The tool-style order of session tiles that floats above everything else
// - outside the main window, so a focused game cannot cover the monitor.
//
// While locked it cannot be dragged; click-through can be switched on
// from its menu.
public partial class OverlayWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly SettingsViewModel _settings;

    /// <summary>
    /// ShowBars is a dependency property, so the window's markup can bind to it; it defaults to
    /// true until ApplySettings copies the setting.
    /// </summary>
    public static readonly DependencyProperty ShowBarsProperty =
        DependencyProperty.Register(nameof(ShowBars), typeof(bool), typeof(OverlayWindow), new PropertyMetadata(true));

    /// <summary>
    /// Only the RGB of the panel is fixed here; ApplySettings supplies the alpha from the
    /// background opacity.
    /// </summary>
    private static readonly System.Windows.Media.Color PanelColor = System.Windows.Media.Color.FromRgb(0x0B, 0x10, 0x20);
    /// <summary>
    /// Built once and frozen, so every ApplySettings call reuses the same shadow instance.
    /// </summary>
    private static readonly System.Windows.Media.Effects.DropShadowEffect TextShadow = CreateShadow();

    public OverlayWindow(MainViewModel vm, SettingsViewModel settings)
    {
        _vm = vm;
        _settings = settings;

        InitializeComponent();
        DataContext = vm;

        // Tool window: out of Alt+Tab. Applied once the handle exists,
        // together with the settings.
        SourceInitialized += (_, _) =>
        {
            NativeMethods.SetToolWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            ApplySettings();
        };

        // PlaceOnScreen runs on Loaded because a snap needs ActualWidth and ActualHeight, which
        // are only known after layout.
        Loaded += (_, _) => PlaceOnScreen();
        Closing += (_, _) => SavePosition();

        vm.PropertyChanged += OnViewModelChanged;
        // Unsubscribing on Closed stops the view model's event from holding on to a closed window.
        Closed += (_, _) => vm.PropertyChanged -= OnViewModelChanged;

        // Sets the dot for the current state straight away, since the handler only reacts to later
        // changes.
        UpdateStateDot();
    }

    public event Action? OpenMainRequested;

    public bool ShowBars
    {
        get => (bool)GetValue(ShowBarsProperty);
        set => SetValue(ShowBarsProperty, value);
    }

    /// <summary>
    /// Reads the overlay settings from the main view model and applies all of them at once, so it
    /// can be called again whenever they change.
    /// </summary>
    public void ApplySettings()
    {
        OverlaySettings o = _vm.Settings.Overlay;

        Opacity = o.Opacity;
        Zoom.ScaleX = Zoom.ScaleY = o.Scale;
        ShowBars = o.ShowBars;

        NamePanel.Visibility = o.ShowName ? Visibility.Visible : Visibility.Collapsed;
        Root.Orientation = o.Vertical ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal;
        NamePanel.Margin = o.Vertical
            ? new Thickness(4, 0, 0, 6)
            : new Thickness(2, 0, 10, 0);

        // Dark panel behind the tiles, following the background opacity;
        // below half opacity the text gets a shadow instead.
        byte panelAlpha = (byte)Math.Round(o.BackgroundOpacity * 255);
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(panelAlpha, PanelColor.R, PanelColor.G, PanelColor.B));
        brush.Freeze();
        Panel.Background = brush;
        // Example: a background opacity of 0.5 rounds to alpha 128, giving a white border at alpha
        // 42; at 0.1 the alpha is 26, which is below 40, so the border goes transparent.
        Panel.BorderBrush = panelAlpha < 40
            ? System.Windows.Media.Brushes.Transparent
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(panelAlpha / 3), 0xFF, 0xFF, 0xFF));

        Root.Effect = o.BackgroundOpacity < 0.5 ? TextShadow : null;

        Cursor = o.Locked ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.SizeAll;

        // Before SourceInitialized the handle is still zero, so click-through is skipped here and
        // applied by the later call in that handler.
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero) NativeMethods.SetClickThrough(hwnd, o.ClickThrough);
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.TargetState)) UpdateStateDot();
    }

    private void UpdateStateDot()
    {
        // Gray means no target and green means running; any other state falls through to amber.
        StateDot.Fill = _vm.TargetState switch
        {
            Collectors.TargetState.None => System.Windows.Media.Brushes.Gray,
            Collectors.TargetState.Running => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5F, 0xD3, 0xA4)),
            _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0xC7, 0x6B))
        };
    }

    private void PlaceOnScreen()
    {
        OverlaySettings o = _vm.Settings.Overlay;
        // A saved position is kept only if it is set and lies on the virtual screen, with at least
        // 40 px to the right and 20 px below left free. Example: with a virtual screen 1920 wide
        // starting at 0, a Left of 1880 is kept and 1890 is not.
        bool placed = !double.IsNaN(o.Left) && !double.IsNaN(o.Top)
            && o.Left >= SystemParameters.VirtualScreenLeft
            && o.Top >= SystemParameters.VirtualScreenTop
            && o.Left <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 40
            && o.Top <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 20;

        if (placed)
        {
            Left = o.Left;
            Top = o.Top;
        }
        else
        {
            // When there is no usable saved position, the window falls back to the top-right
            // corner of the work area.
            SnapTo("TR");
        }
    }

    /// <summary>
    /// Corner codes are TL, TR, BL and BR; any other string counts as neither left nor top, so it
    /// lands bottom-right, 16 px inside the primary work area.
    /// </summary>
    private void SnapTo(string corner)
    {
        Rect area = SystemParameters.WorkArea;

        bool left = corner is "TL" or "BL";
        bool top = corner is "TL" or "TR";

        Left = left ? area.Left + 16 : area.Right - ActualWidth - 16;
        Top = top ? area.Top + 16 : area.Bottom - ActualHeight - 16;
        // The snapped position is saved at once, so it replaces the invalid or old one.
        SavePosition();
    }

    private void SavePosition()
    {
        _vm.Settings.Overlay.Left = Left;
        _vm.Settings.Overlay.Top = Top;
        _vm.SaveSettings();
    }

    // -- Interaction ---------------------------------------------------------

    private void OnDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;

        // A double-click opens the main window even while the overlay is locked, because this
        // check comes before the lock check.
        if (e.ClickCount == 2)
        {
            OpenMainRequested?.Invoke();
            return;
        }

        if (_vm.Settings.Overlay.Locked) return;

        // DragMove returns only when the mouse button is released, so the position saved next is
        // the final one.
        DragMove();
        SavePosition();
    }

    /// <summary>
    /// The check marks are re-read from the settings each time the menu opens, so changes made
    /// elsewhere show up.
    /// </summary>
    private void OnMenuOpened(object sender, RoutedEventArgs e)
    {
        OverlaySettings o = _vm.Settings.Overlay;
        LockItem.IsChecked = o.Locked;
        VerticalItem.IsChecked = o.Vertical;
        BarsItem.IsChecked = o.ShowBars;
        NameItem.IsChecked = o.ShowName;
    }

    private void OnToggleLock(object sender, RoutedEventArgs e) => _settings.OverlayLocked = !_settings.OverlayLocked;
    private void OnToggleOrientation(object sender, RoutedEventArgs e) => _settings.OverlayVertical = !_settings.OverlayVertical;
    private void OnToggleBars(object sender, RoutedEventArgs e) => _settings.OverlayShowBars = !_settings.OverlayShowBars;
    private void OnToggleName(object sender, RoutedEventArgs e) => _settings.OverlayShowName = !_settings.OverlayShowName;

    /// <summary>
    /// This menu path only ever sets click-through on.
    /// </summary>
    private void OnEnableClickThrough(object sender, RoutedEventArgs e) => _settings.OverlayClickThrough = true;

    private void OnSnap(object sender, RoutedEventArgs e)
    {
        // The corner code comes from the menu item's Tag; a missing or non-string Tag does
        // nothing.
        if (sender is System.Windows.Controls.MenuItem { Tag: string corner }) SnapTo(corner);
    }

    private void OnOpenMain(object sender, RoutedEventArgs e) => OpenMainRequested?.Invoke();

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private static System.Windows.Media.Effects.DropShadowEffect CreateShadow()
    {
        // A zero depth with a blur gives an even dark halo around the text, rather than a shadow
        // offset to one side.
        var shadow = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 4,
            ShadowDepth = 0,
            Opacity = 0.95,
            Color = System.Windows.Media.Colors.Black
        };
        shadow.Freeze();
        return shadow;
    }
}
