/*
 * Binds the Chat settings page to ChatModule.Settings and keeps one model choice at a time.
 * Picking an online model, or a local one from either library, rewrites the settings and calls
 * Refresh, which redraws the highlights and the model line from the settings.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Chat.Core;

namespace Ralrorex.Chat.App.UI.Pages;

/// <summary>Ralrorex → Chat: the chat window and its settings.</summary>
public partial class ChatPage : UserControl, Ralrorex.Shell.IRefreshable
{
    public ChatPage()
    {
        InitializeComponent();
        Root.DataContext = ChatModule.Settings;
        HotkeyBox.Slot = ChatModule.Hotkey;

        // One list, and picking from it selects that model.
        OnlineBox.Chosen += reference =>
        {
            // Picking an online model sets only its reference; ModelPath is left as it was.
            ChatModule.Settings.OnlineModel = reference;
            Refresh();
        };

        Library.Use += model =>
        {
            // A local pick clears the online choice and sets the model path.
            ChatModule.Settings.OnlineModel = string.Empty;
            ChatModule.Settings.ModelPath = model.Path;
            Refresh();
        };
        // The vision library writes the same ModelPath as the text library.
        VisionLibrary.Use += model =>
        {
            ChatModule.Settings.OnlineModel = string.Empty;
            ChatModule.Settings.ModelPath = model.Path;
            Refresh();
        };
    }

    /// <summary>Ralrorex's visit to this page.</summary>
    public void Refresh()
    {
        HotkeyBox.Refresh();

        var path = ChatModule.Settings.ModelPath;
        var online = ChatModule.Online() != null;

        OnlineBox.Reference = ChatModule.Settings.OnlineModel.Length > 0
            ? ChatModule.Settings.OnlineModel : null;
        // A local model is highlighted only when no online model is active and the file exists.
        Library.ActivePath = !online && File.Exists(path) ? path : null;
        Library.Refresh();
        // Both libraries highlight the same path.
        VisionLibrary.ActivePath = Library.ActivePath;
        VisionLibrary.Refresh();

        var (_, name, error) = ChatModule.TextModel();
        // The model is shown as automatic when neither an online model nor an existing local file
        // is chosen.
        ModelText.Text = error ?? (online || File.Exists(path)
            ? "Model: " + name
            : "Model: automatic — " + name);
    }

    /// <summary>Opens the chat window.</summary>
    private void OnOpen(object sender, RoutedEventArgs e) => ChatModule.Open(null);

    /// <summary>Back to the automatically chosen model, online or local.</summary>
    private void OnAutomatic(object sender, RoutedEventArgs e)
    {
        // Clearing both choices returns to the automatic model.
        ChatModule.Settings.ModelPath = string.Empty;
        ChatModule.Settings.OnlineModel = string.Empty;
        Refresh();
    }
}
