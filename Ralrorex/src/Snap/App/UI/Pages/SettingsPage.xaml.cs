using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Ralrorex.Shared.Localization;
using Ralrorex.Snap.App.Native;
using Ralrorex.Snap.App.Services;
using Ralrorex.Snap.Core.Settings;
using Ralrorex.Shell;

namespace Ralrorex.Snap.App.UI.Pages;

/// <summary>The page for settings that are not specific to one Vision provider or model.</summary>
/// <remarks>The inner StackPanel carries the data context; its XAML name is Root so the partial class does not shadow the UserControl's own Content property.</remarks>
public partial class SettingsPage : System.Windows.Controls.UserControl, IRefreshable
{
    public SettingsPage()
    {
        InitializeComponent();
        Root.DataContext = AppHost.Current.Settings;
    }

    public void Refresh()
    {
        HotkeyText.Text = AppHost.Current.Settings.General.Hotkey.ToString();
        HotkeyError.Text = string.Empty;
        // The long explanation appears only when the shortcut is caught through the keyboard hook
        // rather than a registered hotkey.
        HotkeyInfo.Text = SnapModule.Hotkey.UsingHook
            ? "Windows (or another app) owns Print Screen, so Ralrorex catches the key with a keyboard hook. That works almost everywhere — but not while a game or program that runs as administrator is in front: Windows hides the keys from Ralrorex there. Fix: let Ralrorex own Print Screen (below), or choose a shortcut with Ctrl/Alt — those work everywhere."
            : string.Empty;
        // The button shows only in hook mode when the shortcut's key is Print Screen; otherwise there is
        // nothing for it to take over.
        TakePrintButton.Visibility = SnapModule.Hotkey.UsingHook && AppHost.Current.Settings.General.Hotkey.Key == NativeMethods.VK_SNAPSHOT ? Visibility.Visible : Visibility.Collapsed;
        SaveFolderText.Text = AppHost.Current.Settings.General.EffectiveSaveFolder;
    }

    /// <summary>
    /// Tell Windows, for the current user only, not to use Print Screen for its own snipping, so the key comes straight to Ralrorex — also in games that run as administrator.
    /// Windows applies the change after the next sign-out; the message shown afterwards says so.
    /// </summary>
    private void OnTakePrintScreen(object sender, RoutedEventArgs e)
    {
        try
        {
            // CreateSubKey opens the key or creates it, so a missing Keyboard key does not fail
            // the write.
            using var keyboard = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Control Panel\Keyboard");
            keyboard.SetValue("PrintScreenKeyForSnippingEnabled", 0, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            HotkeyError.Text = "Could not change the Windows setting: " + ex.Message;
            // Nothing is re-registered when the registry write fails, so the current hotkey state
            // stays as it was.
            return;
        }
        // Registering again lets UsingHook reflect whether the key can now be registered directly,
        // which chooses the message below.
        SnapModule.Hotkey.Register(AppHost.Current.Settings.General.Hotkey);
        Refresh();
        // Set after Refresh, because Refresh overwrites HotkeyInfo.
        HotkeyInfo.Text = UiText.T(SnapModule.Hotkey.UsingHook
            ? "Done. Windows applies it after you sign out and in again — then Print Screen also works in games that run as administrator. If another app (Lightshot, OneDrive, Dropbox) owns the key, turn its Print Screen option off too."
            : "Done: Ralrorex now owns Print Screen directly, also in games that run as administrator.");
    }

    /// <summary>Let the user choose the folder where screenshots are saved.</summary>
    private void OnChangeSaveFolder(object sender, RoutedEventArgs e)
    {
        var general = AppHost.Current.Settings.General;
        var dialog = new OpenFolderDialog
        {
            Title = UiText.T("Folder for screenshots"),
            InitialDirectory = general.EffectiveSaveFolder,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            general.SaveFolder = dialog.FolderName;
            Refresh();
        }
    }

    private void OnOpenSaveFolder(object sender, RoutedEventArgs e)
        => Open(AppHost.Current.Settings.General.EffectiveSaveFolder);

    private void OnChangeHotkey(object sender, RoutedEventArgs e)
    {
        var general = AppHost.Current.Settings.General;
        // Released before capture so pressing the current shortcut in the capture window does not
        // trigger a screenshot.
        SnapModule.Hotkey.Unregister();
        HotkeyCaptureWindow capture = new() { Owner = Window.GetWindow(this) };
        var chosen = capture.ShowDialog() == true ? capture.Result : null;
        // A cancelled capture falls back to the saved hotkey, which then only needs
        // re-registering.
        var wanted = chosen ?? general.Hotkey;
        var error = SnapModule.Hotkey.Register(wanted);
        // Only a failure of a newly chosen key rolls back; if re-registering the old key fails, it
        // is saved and shown anyway.
        if (error != null && chosen != null)
        {
            // The new key could not be registered — show why and restore the old key.
            HotkeyError.Text = error;
            SnapModule.Hotkey.Register(general.Hotkey);
            return;
        }
        // Saved only after registration succeeded, so settings never hold a rejected key.
        general.Hotkey = wanted;
        Refresh();
    }

    /// <summary>Create the folder if needed (for a path that names a file, its parent folder), then open the path.</summary>
    private static void Open(string path)
    {
        // A path with an extension that is not an existing folder is treated as a file, so its
        // parent folder is created instead.
        Directory.CreateDirectory(Directory.Exists(path) || !Path.HasExtension(path) ? path : Path.GetDirectoryName(path)!);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
