/*
 * Turns a typed description into pictures on this computer. OnCreate first makes sure the engine
 * row and the chosen model's row are installed through ImageUi.EnsureAsync, then optionally
 * rewrites the prompt, then runs ImageStudio.RunAsync and shows the first result. The _cts field
 * both marks a run in progress and carries its cancellation: OnCreate sets it, OnCancel triggers
 * it, and every exit path of OnCreate clears it. _shown is the picture in the viewer, and the
 * save, copy, edit, upscale, reuse and delete handlers act on it and do nothing while it is null.
 * Refresh re-reads install state, the prompt-model choice and the gallery.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralrorex.Image.Core;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared;
using Ralrorex.Shell;
using Ralrorex.Shell.Controls;

namespace Ralrorex.Image.App.UI.Pages;

/// <summary>Create: what you describe becomes a picture, on this computer, from the chosen model. Every
/// picture it makes is kept in the gallery, and one of them can be taken into the editor.</summary>
public partial class CreatePage : UserControl, IRefreshable
{
    private readonly SetupRow _engine = ImageUi.EngineRow();
    /// <summary>
    /// Keyed by model id so OnCreate can pick the setup row of whichever model is selected;
    /// ToDictionary throws if two models share an id.
    /// </summary>
    private readonly Dictionary<string, SetupRow> _modelRows = SdModels.All.ToDictionary(m => m.Id, ImageUi.ModelRow);

    /// <summary>
    /// Non-null exactly while a creation is under way, from before the install question until the
    /// finally block, so a second Create click or Ctrl+Enter is ignored meanwhile.
    /// </summary>
    private CancellationTokenSource? _cts;
    private CreatedPicture? _shown;
    /// <summary>
    /// True only during construction, so selection events raised while the boxes are being filled
    /// do not write back into the settings; OnModelChanged checks it.
    /// </summary>
    private bool _loading;

    public CreatePage()
    {
        InitializeComponent();
        _loading = true;
        Root.DataContext = ImageModule.Settings;

        ModelBox.ItemsSource = SdModels.All;
        // An id stored in the settings that no longer matches any model falls back to ZImageTurbo.
        ModelBox.SelectedItem = SdModels.Find(ImageModule.Settings.CreateModel) ?? SdModels.ZImageTurbo;

        foreach (var (id, title, w, h) in SdSizes.All)
            SizeBox.Items.Add(new ComboBoxItem { Content = $"{title} · {w}×{h}", Tag = id });
        SizeBox.SelectedValue = ImageModule.Settings.Size;

        // The engine row comes first, followed by one row per model, so the setup list shows the
        // shared installation at the top.
        SetupList.ItemsSource = new List<SetupRow>([_engine, .. _modelRows.Values]);
        OnlineBox.Chosen += reference => { ImageModule.Settings.PromptModel = reference; ShowPromptModel(); };
        _loading = false;
    }

    public void Refresh()
    {
        _engine.Update();
        foreach (var row in _modelRows.Values) row.Update();
        // An empty stored value means the automatic choice and is passed on as a null reference,
        // the same state OnAutomaticModel produces.
        OnlineBox.Reference = ImageModule.Settings.PromptModel.Length > 0 ? ImageModule.Settings.PromptModel : null;
        ShowPromptModel();
        ShowGallery();
    }

    private void ShowPromptModel()
    {
        var (_, name, problem) = ImageStudio.TextModel();
        // When TextModel reports a problem, it is shown in place of the model's name.
        PromptModelText.Text = problem is null ? "Prompts are written by: " + name
            : "Prompts: " + problem;
    }

    private void ShowGallery(CreatedPicture? select = null)
    {
        // At most the first 200 entries that Gallery returns are listed.
        var items = ImageStudio.Gallery().Take(200).Select(p => new GalleryItem(p)).ToList();
        GalleryList.ItemsSource = items;
        GalleryEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Reselected by file path because each refresh wraps the pictures in new GalleryItem
        // objects, so the earlier item would not match by reference.
        if (select is not null) GalleryList.SelectedItem = items.FirstOrDefault(i => i.Picture.Path == select.Path);
    }

    // ------------------------------------------------------------------ settings

    private void OnModelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && ModelBox.SelectedItem is SdModel model) ImageModule.Settings.CreateModel = model.Id;
    }

    private void OnPromptChanged(object sender, TextChangedEventArgs e)
        => PromptBox.FlowDirection = ImageUi.DirectionOf(PromptBox.Text);

    /// <summary>Ctrl+Enter creates the picture.</summary>
    private void OnPromptKey(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+Enter or a plain Enter leaves the
        // key to the text box.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.Control) return;
        e.Handled = true;
        OnCreate(sender, e);
    }

    // ------------------------------------------------------------------ doing it

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        if (_cts is not null) return;

        var idea = PromptBox.Text.Trim();
        if (idea.Length == 0)
        {
            StatusText.Text = UiText.T("Describe the picture first.");
            PromptBox.Focus();
            return;
        }

        var model = ModelBox.SelectedItem as SdModel ?? SdModels.ZImageTurbo;
        // Set before the install await so the guard above already holds while the download
        // question is open; each early return below disposes it and sets it back to null.
        _cts = new CancellationTokenSource();
        if (!await ImageUi.EnsureAsync([_engine, _modelRows[model.Id]], this, s => StatusText.Text = s))
        {
            _cts.Dispose();
            _cts = null;
            return;
        }

        var settings = ImageModule.Settings;

        // -1 stands for an empty seed box. For example, "42" parses to 42, while "4.2" or "abc"
        // fail the parse and stop the run with a message.
        long seed = -1;
        if (SeedBox.Text.Trim().Length > 0
            && !long.TryParse(SeedBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seed))
        {
            StatusText.Text = UiText.T("The seed must be a whole number (or empty for a new picture).");
            _cts.Dispose();
            _cts = null;
            return;
        }

        SetBusy(true);
        var sw = Stopwatch.StartNew();
        try
        {
            // The prompt as written is what goes in, unless improving it replaces it.
            var prompt = idea;
            // A failure while improving the prompt falls back to the person's own words.
            // Cancellation is let through to the outer catch, which reports "Stopped."
            if (settings.ImprovePrompt)
            {
                StatusText.Text = UiText.T("Writing the prompt…");
                try
                {
                    prompt = await ImageStudio.ImprovePromptAsync(idea, false, _cts.Token);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    Log.Warn("Image: improving the prompt failed", error);
                    StatusText.Text = "The AI could not write the prompt (" + error.Message
                                      + "); using your words.";
                }
            }
            // The line showing the prompt actually used appears only when improvement changed the
            // text.
            UsedPrompt.Text = prompt == idea ? string.Empty : "Prompt: " + prompt;
            UsedPrompt.Visibility = prompt == idea ? Visibility.Collapsed : Visibility.Visible;

            var (width, height) = SdSizes.Of(settings.Size);
            var request = new SdRequest(prompt, width, height, seed, settings.Count, null, settings.UseGpu);

            IReadOnlyList<CreatedPicture> made;
            // Progress and preview callbacks are posted to the UI thread with BeginInvoke. A
            // negative fraction switches the bar to indeterminate and leaves its value alone. With
            // ShowPreview off, null is passed and no previews are shown.
            made = await ImageStudio.RunAsync(model, request, "create",
                (fraction, step) => Dispatcher.BeginInvoke(() =>
                {
                    Progress.IsIndeterminate = fraction < 0;
                    if (fraction >= 0) Progress.Value = fraction;
                    StatusText.Text = step;
                }),
                settings.ShowPreview ? path => Dispatcher.BeginInvoke(() => ShowFile(path)) : null,
                _cts.Token);

            StatusText.Text = $"Done in {sw.Elapsed.TotalSeconds:0} s.";
            // Only the first picture of the batch goes into the viewer and is selected in the
            // gallery; the others are reached through the gallery.
            Show(made[0]);
            ShowGallery(made[0]);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Stopped.";
        }
        catch (Exception error)
        {
            Log.Error("Image: creating failed", error);
            StatusText.Text = error.Message;
        }
        finally
        {
            // Runs after success, failure and cancellation alike, so the page is always ready for
            // the next run.
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Does nothing when no run is going.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetBusy(bool busy)
    {
        CreateButton.IsEnabled = !busy;
        // The chained assignment shows or hides the cancel button and the progress bar together.
        CancelButton.Visibility = Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = busy;
        Progress.Value = 0;
    }

    // ------------------------------------------------------------------ showing

    /// <summary>Shows a picture file in the viewer.</summary>
    /// <param name="path">The picture's file.</param>
    private void ShowFile(string path)
    {
        // Load returns null for a file that cannot be shown, and the viewer then keeps its
        // previous picture.
        if (ImageUi.Load(path) is not { } source) return;
        Viewer.Source = source;
        EmptyText.Visibility = Visibility.Collapsed;
    }

    private void Show(CreatedPicture picture)
    {
        _shown = picture;
        ShowFile(picture.Path);
        ViewerInfo.Text = $"{picture.Width}×{picture.Height} · {picture.Model} · seed {picture.Seed} · {picture.Created:g}\n{picture.Prompt}";
        // The action buttons are enabled only here and disabled again in OnDelete, following
        // whether _shown is set.
        SaveButton.IsEnabled = CopyButton.IsEnabled = EditButton.IsEnabled = UpscaleButton.IsEnabled = AgainButton.IsEnabled = DeleteButton.IsEnabled = true;
    }

    private void OnGallerySelected(object sender, SelectionChangedEventArgs e)
    {
        if (GalleryList.SelectedItem is GalleryItem item) Show(item.Picture);
    }

    // ------------------------------------------------------------------ what to do with it

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (_shown is null) return;
        // The default folder under My Pictures is created first so the dialog's starting directory
        // exists.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Ralrorex");
        Directory.CreateDirectory(folder);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = UiText.T("Save the picture"),
            Filter = "PNG (*.png)|*.png",
            FileName = $"Ralrorex {_shown.Created:yyyy-MM-dd HH-mm-ss}.png",
            InitialDirectory = folder,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // The file is copied byte for byte, with no re-encoding.
            File.Copy(_shown.Path, dialog.FileName, overwrite: true);
            StatusText.Text = "Saved: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Saving failed: " + ex.Message;
        }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_shown is null) return;
        // A fresh frozen bitmap is loaded from disk for the clipboard; an unreadable file leaves
        // the clipboard untouched.
        if (ImageUi.Load(_shown.Path) is not { } source) return;
        try
        {
            Clipboard.SetImage(source);
            StatusText.Text = UiText.T("Copied.");
        }
        catch (Exception error) { StatusText.Text = "Copying failed: " + error.Message; }
    }

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        // The file's bytes are read at click time and handed over, so the editor does not depend
        // on the gallery file afterwards.
        if (_shown is not null) ImageModule.OpenInEditor(File.ReadAllBytes(_shown.Path));
    }

    private void OnUpscale(object sender, RoutedEventArgs e)
    {
        if (_shown is not null) ImageModule.Open(File.ReadAllBytes(_shown.Path));
    }

    /// <summary>Turn the shown picture back into an input: its prompt and seed fill the form, so a new
    /// picture is a variation of this one — a few words changed, the same seed kept.</summary>
    private void OnUsePrompt(object sender, RoutedEventArgs e)
    {
        if (_shown is null) return;
        PromptBox.Text = _shown.Prompt;
        SeedBox.Text = _shown.Seed.ToString(CultureInfo.InvariantCulture);
        // Improvement is switched off so the reused prompt reaches the model unchanged, which is
        // what makes the same seed yield a variation.
        ImageModule.Settings.ImprovePrompt = false;
        StatusText.Text = UiText.T("Prompt and seed filled in: change a few words to get a variation of this picture.");
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (_shown is null) return;
        if (RalrorexDialog.Show(Window.GetWindow(this), "Delete this picture?", "Ralrorex — Image AI",
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.OK) return;
        // Removes the gallery entry and deletes the file; after that the viewer and the buttons
        // are reset to the empty state.
        ImageStudio.Forget(_shown, deletePicture: true);
        _shown = null;
        Viewer.Source = null;
        EmptyText.Visibility = Visibility.Visible;
        ViewerInfo.Text = string.Empty;
        SaveButton.IsEnabled = CopyButton.IsEnabled = EditButton.IsEnabled = UpscaleButton.IsEnabled = AgainButton.IsEnabled = DeleteButton.IsEnabled = false;
        ShowGallery();
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // Created first so Explorer opens an existing folder even before any picture has been
        // made.
        Directory.CreateDirectory(ImageStudio.CreatedFolder);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + ImageStudio.CreatedFolder + "\"") { UseShellExecute = true });
    }

    private async void OnSetupAction(object sender, RoutedEventArgs e)
    {
        // Each setup button carries its row in Tag. When the install returns false, the row's
        // error is shown, or the status is cleared if there is none.
        if ((sender as Button)?.Tag is SetupRow row && !await row.InstallAsync())
            StatusText.Text = row.Error ?? string.Empty;
    }

    private void OnAutomaticModel(object sender, RoutedEventArgs e)
    {
        // An empty string stands for the automatic prompt model, matching the check in Refresh.
        ImageModule.Settings.PromptModel = string.Empty;
        OnlineBox.Reference = null;
        ShowPromptModel();
    }
}
