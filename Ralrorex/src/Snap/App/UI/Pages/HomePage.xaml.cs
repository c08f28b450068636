using System.Windows;
using System.Windows.Controls;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Ralrorex.Snap.App.Services;

namespace Ralrorex.Snap.App.UI.Pages;

/// <summary>
/// Snap's home: the hotkey, what this machine reads screen text with, whether the AI model is
/// ready and which Windows OCR languages are installed. While no AI model can answer, a card
/// points to the AI models page.
/// </summary>
public partial class HomePage : UserControl, IRefreshable
{
    public HomePage() => InitializeComponent();

    public void Refresh()
    {
        var settings = AppHost.Current.Settings;
        HotkeyText.Text = settings.General.Hotkey.ToString();
        // Status text comes from the vision service, not from settings, so it reflects what is
        // actually loaded.
        ModelStatus.Text = AppHost.Current.Vision.Status;

        EngineStatus.Text = settings.Vision.TextEngine switch
        {
            Core.Settings.TextEngine.WindowsOcr => "Windows OCR",
            Core.Settings.TextEngine.Ai => "AI model",
            _ => AppHost.Current.Vision.CanAnswer ? "Automatic → AI model" : "Automatic → Windows OCR",
        };

        // If the OCR language query fails, it is treated as no languages installed, so the page
        // still renders.
        IReadOnlyList<string> languages;
        try
        {
            languages = WindowsOcr.InstalledLanguages;
        }
        catch (Exception)
        {
            languages = Array.Empty<string>();
        }

        OcrStatus.Text = languages.Count == 0 ? "None installed" : string.Join(", ", languages);

        // The setup card is shown only while no AI model can answer.
        SetupCard.Visibility = AppHost.Current.Vision.CanAnswer ? Visibility.Collapsed : Visibility.Visible;
        SetupText.Text = UiText.T("Download Qwen3-VL 4B (Q8) under AI models. It reads Arabic reliably (Windows OCR often has no Arabic installed), handles tables and writes the image prompts. Text extraction already works without it through Windows OCR.");
    }

    private void OnGoModels(object sender, RoutedEventArgs e) => Navigation.Go("snap.models");

    private void OnSnap(object sender, RoutedEventArgs e)
    {
        // Hide the window first so it does not end up inside its own screenshot.
        Window.GetWindow(this)?.Hide();
        // The snap is deferred so the hidden window has time to disappear from the screen before
        // capture; 250 ms is the delay allowed for that.
        Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(250);
            SnapModule.SnapNow();
        });
    }
}
