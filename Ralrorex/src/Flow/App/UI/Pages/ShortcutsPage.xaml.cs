/*
 * Edits the dictation profiles held in the shared settings collection. Each row button carries its
 * profile in Tag; the handlers change that profile's hotkey or remove it, while Add and Defaults
 * change the collection itself. A new hotkey comes from a modal capture dialog. It is stored only
 * after a clash check and, for the key the warning calls Right Alt, a confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Flow.App.Services;
using Ralrorex.Flow.Core.Hotkeys;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;

namespace Ralrorex.Flow.App.UI.Pages;

/// <summary>Profiles with their shortcuts.</summary>
public partial class ShortcutsPage : UserControl
{
    public ShortcutsPage()
    {
        InitializeComponent();
        List.ItemsSource = AppHost.Current.Settings.Profiles;
    }

    private void OnChangeHotkey(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not DictationProfile profile)
        {
            return;
        }

        var window = new HotkeyCaptureWindow { Owner = System.Windows.Window.GetWindow(this) };
        if (window.ShowDialog() != true || window.Result is not { } binding)
        {
            return;
        }

        // Only other profiles are compared, so giving a profile its own current hotkey again
        // passes; the binding's == decides what counts as the same shortcut.
        DictationProfile? clash = AppHost.Current.Settings.Profiles.FirstOrDefault(p => p != profile && p.Hotkey == binding);
        if (clash is not null)
        {
            RalrorexDialog.Show(System.Windows.Window.GetWindow(this),
                $"\"{binding}\" is already used by \"{clash.Name}\".", "Ralrorex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The trigger key code checked here is the one the warning calls Right Alt; only an
        // explicit Yes lets it through.
        if (binding.TriggerKey == 0xA5 && RalrorexDialog.Show(System.Windows.Window.GetWindow(this),
            "Right Alt is AltGr on German keyboards (used for @, €, \\). Use it anyway?", "Ralrorex",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) is not MessageBoxResult.Yes)
        {
            return;
        }

        profile.Hotkey = binding;
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is DictationProfile profile)
        {
            AppHost.Current.Settings.Profiles.Remove(profile);
        }
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // A new profile gets only its name and languages here; the user edits it afterwards.
        AppHost.Current.Settings.Profiles.Add(new DictationProfile
        {
            Name = "Arabic → German",
            Spoken = SpokenLanguage.Arabic,
            Output = OutputLanguage.German,
        });
    }

    private void OnDefaults(object sender, RoutedEventArgs e)
    {
        if (RalrorexDialog.Show(System.Windows.Window.GetWindow(this), "Replace all shortcuts with the defaults?", "Ralrorex",
            MessageBoxButton.YesNo, MessageBoxImage.Question) is not MessageBoxResult.Yes)
        {
            return;
        }

        var settings = AppHost.Current.Settings;
        // The existing collection is cleared and refilled rather than replaced, so the list bound
        // to it at construction keeps showing the current profiles.
        settings.Profiles.Clear();
        foreach (DictationProfile profile in DictationProfile.CreateDefaults())
        {
            settings.Profiles.Add(profile);
        }
    }
}
