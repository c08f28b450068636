using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Ralrorex.Flow.App.Native;
using Ralrorex.Flow.Core.Pipeline;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Flow.App.UI;

/// <summary>
/// The small overlay at the bottom of the screen during a dictation: listening with a level meter,
/// the processing stage, then done, info or error until it hides itself. It never takes the focus,
/// so the text still goes into the app that had it.
/// </summary>
public partial class HudWindow : Window
{
    private static readonly Brush Red = Frozen("#E53935"), Blue = Frozen("#4FC3F7"), Green = Frozen("#43A047"), Amber = Frozen("#FFB300");
    private readonly DispatcherTimer _hideTimer = new();
    private double _level;

    public HudWindow()
    {
        InitializeComponent();
        _hideTimer.Tick += delegate { HideNow(); };
        SourceInitialized += delegate
        {
            // Click-through, no activation and no Alt+Tab entry.
            var hwnd = new WindowInteropHelper(this).Handle;
            var style = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE,
                style | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_TRANSPARENT);
        };
    }

    public void SetProfile(DictationProfile profile) => ProfileText.Text = $"{profile.Name} · {profile.Summary}";

    /// <summary>The microphone level, 0 to 1; falls back smoothly so the meter does not flicker.</summary>
    public void PushLevel(float level)
    {
        _level = Math.Max(Math.Clamp(level, 0f, 1f), _level * 0.8);
        Level.Value = _level;
    }

    public void ShowListening(DictationProfile profile)
    {
        SetProfile(profile);
        _level = 0;
        Level.Value = 0;
        Level.Visibility = Visibility.Visible;
        Show(UiText.T("Listening…"), Red, hideAfter: null);
    }

    public void ShowProcessing(PipelineStage stage)
    {
        Level.Visibility = Visibility.Collapsed;
        Show(UiText.T(stage switch
        {
            PipelineStage.Cleaning => "Polishing…",
            PipelineStage.Translating => "Translating…",
            _ => "Transcribing…",
        }), Blue, hideAfter: null);
    }

    public void ShowDone(string? message)
    {
        Level.Visibility = Visibility.Collapsed;
        Show(message is null ? UiText.T("Inserted") : UiText.T("Inserted") + " · " + message, Green, TimeSpan.FromSeconds(message is null ? 1.2 : 4));
    }

    public void ShowInfo(string message)
    {
        Level.Visibility = Visibility.Collapsed;
        Show(message, Amber, TimeSpan.FromSeconds(2.5));
    }

    public void ShowError(string message)
    {
        Level.Visibility = Visibility.Collapsed;
        Show(message, Red, TimeSpan.FromSeconds(6));
    }

    public void HideNow()
    {
        _hideTimer.Stop();
        Hide();
    }

    private void Show(string status, Brush dot, TimeSpan? hideAfter)
    {
        StatusText.Text = status;
        Dot.Fill = dot;
        _hideTimer.Stop();
        if (hideAfter is { } delay)
        {
            _hideTimer.Interval = delay;
            _hideTimer.Start();
        }
        if (!IsVisible) Show();
        // Bottom centre of the screen's work area, above the taskbar.
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Bottom - ActualHeight - 48;
    }

    private static Brush Frozen(string color)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }
}
