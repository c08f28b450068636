/*
 * Connects the AI settings page to the shared settings in AppHost.Current.Settings.Ai, the prompts
 * folder and the text engine. Every handler follows one pattern: it writes a setting and then
 * calls Refresh, which reads all settings back into the controls. The _loading flag stops the
 * radio buttons' change events from writing the provider back while Refresh is still setting them.
 * The prompt handlers import, export, reset or open files in the prompts folder and then ask
 * AppHost to reload. OnTest runs TextRefiner on a worker thread with the currently resolved text
 * processor.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ralrorex.Flow.App.Services;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Models;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Shell;
using Ralrorex.Shell.Controls;
using Ralrorex.Shared.Models;

namespace Ralrorex.Flow.App.UI.Pages;

/// <summary>
/// AI: choose a text model, test it, and save an API key.
/// </summary>
public partial class AiPage : UserControl, IRefreshable
{
    private readonly List<ModelCard> _cards;
    /// <summary>
    /// True only while Refresh sets the provider radio buttons. Setting IsChecked raises
    /// OnProviderChanged, which would otherwise rebuild Provider from buttons that are only partly
    /// updated.
    /// </summary>
    private bool _loading;

    public AiPage()
    {
        InitializeComponent();
        OnlineBox.Chosen += reference =>
        {
            AppHost.Current.Settings.Ai.OnlineModel = reference;
            Refresh();
        };
        Root.DataContext = AppHost.Current.Settings;
        _cards = ModelCatalog.Llm.Select(m => new ModelCard(m)).ToList();
        Catalog.ItemsSource = _cards;
        // BeginInvoke queues RefreshPrompts on this page's dispatcher, so the controls are updated
        // on the UI thread whichever thread raises the event.
        AppHost.Current.PromptsReloaded += () => Dispatcher.BeginInvoke(new Action(RefreshPrompts));
        // The model library: picking from it points the local model at this file.
        Library.Use += model =>
        {
            AppHost.Current.Settings.Ai.LocalModelPath = model.Path;
            AppHost.Current.Settings.Ai.Provider = AiProvider.Local;
            Refresh();
        };
    }

    private void RefreshPrompts()
    {
        var lib = AppHost.Current.Prompts;
        PromptSources.ItemsSource = lib.Sources;
        // Puts each skipped source on its own line after "Skipped: ". When there are no errors the
        // text is cleared.
        PromptErrors.Text = lib.Errors.Count == 0 ? string.Empty
            : "Skipped: " + string.Join("\n", lib.Errors);
    }

    private void OnImportPrompts(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Shared.Localization.UiText.T("Choose a prompts file"),
            Filter = "Prompts (*.json)|*.json"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // Reject a file that won't load before it lands in the folder.
            PromptLibrary.Parse(File.ReadAllText(dialog.FileName), Path.GetFileName(dialog.FileName));
            var target = Path.Combine(AppHost.Current.Paths.PromptsDir, Path.GetFileName(dialog.FileName));
            // A file with the same name already in the prompts folder is replaced.
            File.Copy(dialog.FileName, target, overwrite: true);
            AppHost.Current.ReloadPrompts();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            RalrorexDialog.Show(Window.GetWindow(this), "This prompts file cannot be used:\n" + ex.Message, "Ralrorex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnExportPrompts(object sender, RoutedEventArgs e)
    {
        // The default set is the right file to hand someone who wants to start editing.
        var dialog = new SaveFileDialog
        {
            Title = Shared.Localization.UiText.T("Save the built-in prompts file"),
            FileName = "prompts.json",
            Filter = "Prompts (*.json)|*.json"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            File.WriteAllText(dialog.FileName, PromptLibrary.BuiltInJson);
    }

    private void OnOpenPrompts(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(AppHost.Current.Paths.PromptsDir) { UseShellExecute = true });

    private void OnResetPrompts(object sender, RoutedEventArgs e)
    {
        var files = Directory.GetFiles(AppHost.Current.Paths.PromptsDir, "*.json");
        // With no files there is nothing to remove, so it returns without asking. Otherwise
        // deletion goes ahead only on an explicit Yes.
        if (files.Length == 0 || RalrorexDialog.Show(Window.GetWindow(this),
                $"Remove your {files.Length} prompts file(s) and use only the built-in one?", "Ralrorex",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        foreach (var file in files) File.Delete(file);
        AppHost.Current.ReloadPrompts();
    }

    /// <summary>
    /// Order matters here. The radio buttons are set under _loading, and UpdatePanels runs
    /// afterwards so it reads the stored Provider rather than the button states.
    /// </summary>
    public void Refresh()
    {
        RefreshPrompts();
        var ai = AppHost.Current.Settings.Ai;
        _loading = true;
        ProviderNone.IsChecked = ai.Provider == AiProvider.None;
        ProviderLocal.IsChecked = ai.Provider == AiProvider.Local;
        ProviderServer.IsChecked = ai.Provider == AiProvider.Server;
        ProviderOnline.IsChecked = ai.Provider == AiProvider.Online;
        OnlineBox.Reference = ai.OnlineModel;
        _loading = false;
        UpdatePanels();
        LocalPath.Text = string.IsNullOrEmpty(ai.LocalModelPath) ? "No model selected" : ai.LocalModelPath;
        Library.ActivePath = ai.LocalModelPath;
        Library.Refresh();
        // A null processor means none is available, and the status then shows "Not active".
        LocalStatus.Text = AppHost.Current.Engines.GetTextProcessor()?.Status ?? "Not active";
        KeyStatus.Text = string.IsNullOrEmpty(ai.ProtectedApiKey) ? Shared.Localization.UiText.T("No key saved.") : Shared.Localization.UiText.T("A key is saved.");
        foreach (var card in _cards)
        {
            // A card is active only when its path matches the setting case-insensitively and that
            // file still exists. After the file is deleted, no card stays marked active.
            card.IsActive = string.Equals(card.Path, ai.LocalModelPath, StringComparison.OrdinalIgnoreCase)
                            && File.Exists(ai.LocalModelPath);
            card.UpdateState();
        }
    }

    private void OnProviderChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // The buttons are checked in the order Local, Server, Online, and the first checked one
        // wins. If none is checked, the provider is None.
        AppHost.Current.Settings.Ai.Provider = ProviderLocal.IsChecked == true ? AiProvider.Local
            : ProviderServer.IsChecked == true ? AiProvider.Server
            : ProviderOnline.IsChecked == true ? AiProvider.Online
            : AiProvider.None;
        Refresh();
    }

    private void UpdatePanels()
    {
        var p = AppHost.Current.Settings.Ai.Provider;
        LocalPanel.Visibility = p == AiProvider.Local ? Visibility.Visible : Visibility.Collapsed;
        ServerPanel.Visibility = p == AiProvider.Server ? Visibility.Visible : Visibility.Collapsed;
        OnlinePanel.Visibility = p == AiProvider.Online ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnModelAction(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its ModelCard. Clicks from anything else are ignored.
        if ((sender as Button)?.Tag is not ModelCard card) return;
        var path = await card.DownloadAsync();
        // A null path leaves the local model setting unchanged.
        if (path is not null)
        {
            AppHost.Current.Settings.Ai.LocalModelPath = path;
            Refresh();
        }
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Shared.Localization.UiText.T("Choose a GGUF model"),
            Filter = "GGUF models (*.gguf)|*.gguf|All files (*.*)|*.*",
            InitialDirectory = AppHost.Current.Paths.LlmModelsDir
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            AppHost.Current.Settings.Ai.LocalModelPath = dialog.FileName;
            RalrorexModels.Remember(dialog.FileName, LibraryModelKind.Llm);
            Refresh();
        }
    }

    private void OnSaveKey(object sender, RoutedEventArgs e)
    {
        // Only the protected form of the key is stored. The box is then cleared so the plain text
        // does not stay in the control.
        AppHost.Current.Settings.Ai.ProtectedApiKey = WindowsIntegration.Protect(ApiKeyBox.Password);
        ApiKeyBox.Clear();
        Refresh();
    }

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        var processor = AppHost.Current.Engines.GetTextProcessor();
        if (processor is null)
        {
            TestStatus.Text = Shared.Localization.UiText.T("Choose a model or server first.");
            return;
        }

        var settings = AppHost.Current.Settings;
        var input = TestInput.Text.Trim();
        // Auto-detect the source: mostly Arabic input is Arabic, anything else English.
        var source = Flow.Core.Speech.LanguageInfo.IsMostlyArabic(input) ? "ar" : "en";
        // A missing selection counts as Auto. When Code gives null, the target falls back to the
        // detected source, so Arabic input with no resolved target is refined as "ar" to "ar".
        var target = Flow.Core.Speech.LanguageInfo.Code(
            (Flow.Core.Speech.OutputLanguage)(TestTarget.SelectedValue ?? Flow.Core.Speech.OutputLanguage.Auto)) ?? source;
        // The button is disabled until the finally block, which blocks a second concurrent test.
        TestButton.IsEnabled = false;
        TestStatus.Text = Shared.Localization.UiText.T("Running… (the first run loads the model)");
        var sw = Stopwatch.StartNew();
        try
        {
            // Task.Run keeps the refinement, including any model loading, off the UI thread. The
            // vocabulary is copied to a list before the call.
            var result = await Task.Run(() => TextRefiner.RefineAsync(
                processor, input, source, target, settings.Speech.Dialect, settings.Cleanup.ArabicStyle,
                AppHost.Current.Dictionary.VocabularyTerms.ToList(), settings.Ai.Temperature, translate: true,
                prompts: AppHost.Current.Prompts));
            TestOutput.Text = result.Text;
            // Shows the elapsed time, with the warning appended when there is one, for example
            // "850 ms · <warning>".
            TestStatus.Text = $"{sw.ElapsedMilliseconds} ms" + (result.Warning is null ? "" : " · " + result.Warning);
        }
        catch (Exception ex)
        {
            TestStatus.Text = "Failed: " + ex.Message;
        }
        finally
        {
            TestButton.IsEnabled = true;
            // The status is refreshed even after a failure, because the run may have loaded the
            // model.
            LocalStatus.Text = processor.Status;
        }
    }
}
