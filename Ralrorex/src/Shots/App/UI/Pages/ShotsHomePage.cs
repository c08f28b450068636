/*
 * Builds the shell's landing page for shots: a title and subtitle, a card of actions with live
 * counts and the capture hint, and the settings page below. Refresh clears the root and builds it
 * again, reading the library stats once per call, so the counts on the buttons are as of the last
 * refresh. The one SettingsPage instance is reused, given the current language's flow direction
 * and refreshed each time before it is added back.
 */
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.App.UI.Pages;

/// <summary>Shots, notes and review for the modular Ralrorex Shell.</summary>
public sealed class ShotsHomePage : UserControl, IRefreshable
{
    private readonly StackPanel _root = new ();
    private readonly SettingsPage _settings = new ();

    public ShotsHomePage()
    {
        Content = _root;
    }

    public void Refresh()
    {
        _root.Children.Clear();

        _root.Children.Add(new TextBlock { Text = "Ralrorex Shot", Style = (Style)FindResource("PageTitle") });
        _root.Children.Add(new TextBlock
        {
            Text = UiText.T("Study screenshots with notes and an easy / medium / hard review — on this computer and on your phone through your Ralrorex Shot server. The shots, notes and marks of the standalone Ralrorex Shot app were taken over."),
            Style = (Style)FindResource("PageSubtitle")
        });

        // Read once here; Total and Due only change on the next Refresh.
        var stats = ShotHost.Current.Library.Stats();

        var buttons = new WrapPanel();
        buttons.Children.Add(Button($"Open Ralrorex Shot ({stats.Total})", "AccentButton", () => ShotsModule.Open("shots")));
        buttons.Children.Add(Button($"Take a shot   {ShotsModule.CaptureHotkeyText}", "PlainButton", ShotsModule.Capture));
        buttons.Children.Add(Button($"Review ({stats.Due} due)", "PlainButton", () => ShotsModule.Open("review")));
        buttons.Children.Add(Button("Shots folder", "PlainButton", () => ShotsModule.OpenFolder(ShotHost.Current.Settings.ResolvedShotsFolder)));

        var hint = new TextBlock
        {
            Text = ShotsModule.CaptureHotkeyText + " chooses an area (Enter takes it, F = full screen, Esc cancels); " +
                   ShotsModule.QuickHotkeyText + " takes the last area at once. Also from the tray icon.",
            Style = (Style)FindResource("Hint"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var actions = new StackPanel();
        actions.Children.Add(buttons);
        actions.Children.Add(hint);

        _root.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = actions });

        // Set on every refresh, so a change of language also turns the settings page around.
        _settings.FlowDirection = Loc.Instance.FlowDirection;
        _settings.Refresh();
        _root.Children.Add(_settings);
    }

    private static Button Button(string text, string style, Action click)
    {
        // The style comes from the application's resources, since this static helper has no
        // control of its own to search from.
        var button = new Button
        {
            Content = text,
            Style = (Style)Application.Current.FindResource(style),
            Margin = new Thickness(0, 0, 8, 6)
        };

        button.Click += (_, _) => click();
        return button;
    }
}
