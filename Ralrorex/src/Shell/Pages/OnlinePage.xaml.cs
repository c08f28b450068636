/*
 * Builds the settings page for online language models: a global on/off switch, a request timeout,
 * and one card per configured provider, all read from and written to OnlineAi.Settings. Refresh
 * throws away every card and rebuilds it from the settings, and nearly every handler calls it
 * after a change, so no card keeps state of its own. Model lists fetched from a provider and the
 * text typed into their filter boxes are kept in two dictionaries keyed by provider Id, so a
 * rebuilt card can show them again without another network call. Changes to a provider or its
 * models are followed by OnlineAi.Touch, except for renames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Ai.Online;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell.Online;

namespace Ralrorex.Shell.Pages;

/// <summary>Online models: the cloud providers the modules may use.</summary>
public partial class OnlinePage : System.Windows.Controls.UserControl, IRefreshable
{
    /// <summary>
    /// Model names last fetched for each provider Id. A card can be rebuilt many times from one
    /// fetch, because Refresh recreates every card after almost any click.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _loaded = new();
    /// <summary>
    /// Filter text per provider Id, so a rebuilt model list opens with the same search the user had
    /// typed.
    /// </summary>
    private readonly Dictionary<string, string> _filters = new();

    public OnlinePage()
    {
        InitializeComponent();

        // Each combo entry shows the preset's name and hint joined by a dash and carries the
        // preset itself. OnAdd reads the preset back from the entry.
        PresetBox.ItemsSource = OnlinePreset.All
            .Select(p => new PresetItem(p.Name + " — " + p.Hint, p))
            .ToList();
        // If OnlinePreset.All is empty, nothing is selected, and OnAdd returns without adding
        // anything.
        PresetBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Rebuilds the whole page from the current settings. Cards are created again, so any
    /// half-typed text in a card that was not yet committed by LostFocus or a button is lost.
    /// </summary>
    public void Refresh()
    {
        var settings = OnlineAi.Settings;
        EnabledBox.IsChecked = settings.Enabled;
        // Only enabled providers count. Two enabled providers with 2 and 1 models, plus a disabled
        // one with 5, give "On — 3 models".
        var models = settings.Providers.Where(p => p.Enabled).Sum(p => p.Models.Count);
        EnabledText.Text = settings.Enabled
            ? $"On — {models} model{(models == 1 ? string.Empty : "s")} can be chosen in the modules."
            : "Off — nothing is sent to the internet; every module uses its local model.";

        TimeoutBox.Text = settings.TimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        ProviderList.Children.Clear();
        foreach (var provider in settings.Providers)
        {
            ProviderList.Children.Add(Card(provider));
        }
    }

    private void OnEnabled(object sender, RoutedEventArgs e)
    {
        OnlineAi.Settings.Enabled = EnabledBox.IsChecked == true;
        Refresh();
    }

    private void OnTimeout(object sender, RoutedEventArgs e)
    {
        // Text that does not parse as an integer leaves the stored timeout unchanged.
        if (int.TryParse(TimeoutBox.Text, out var seconds))
        {
            OnlineAi.Settings.TimeoutSeconds = seconds;
        }

        // Writing the stored value back replaces unparsable input with the value actually in
        // effect.
        TimeoutBox.Text = OnlineAi.Settings.TimeoutSeconds.ToString(CultureInfo.InvariantCulture);
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // The property pattern both checks for a selection and pulls out its preset in one step.
        if (PresetBox.SelectedItem is not PresetItem { Preset: var preset })
        {
            return;
        }

        // Two providers may both serve the same engine (two Gemini keys).
        var taken = OnlineAi.Settings.Providers.Count(p => p.Name == preset.Name || p.Name.StartsWith(preset.Name + " ", StringComparison.Ordinal));

        // With "Gemini" and "Gemini 2" already present, taken is 2 and the new provider becomes
        // "Gemini 3". With no match, it takes the bare preset name.
        OnlineAi.AddProvider(new OnlineProvider
        {
            Name = taken == 0 ? preset.Name! : $"{preset.Name} {taken + 1}",
            Kind = preset.Kind,
            BaseUrl = preset.BaseUrl!,
        });

        // Adding a provider is the whole point of the page; there is no second switch for it.
        OnlineAi.Settings.Enabled = true;
        Refresh();
    }

    /// <summary>
    /// Builds one provider's card. Each control edits the provider object directly, and the
    /// handlers capture the controls they update, so they act on this card instance only.
    /// </summary>
    private System.Windows.Controls.Border Card(OnlineProvider provider)
    {
        // The preset is found again by base URL, ignoring case. If the user has edited the
        // address, no preset matches, so there is no "Get a key" button and the key state cannot
        // report "no key needed".
        var preset = OnlinePreset.All.FirstOrDefault(p => string.Equals(p.BaseUrl, provider.BaseUrl, StringComparison.OrdinalIgnoreCase));
        var stack = new StackPanel();

        // ── remove, enabled, name ─────────────────────────────────────────────────────────────
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };

        var remove = new Button { Content = UiText.T("Remove"), Style = Res<Style>("PlainButton") };
        remove.Click += (_, _) =>
        {
            // Removal asks first, because it also discards the stored key.
            if (RalrorexDialog.Show(
                    Window.GetWindow(this),
                    $"Remove {provider.Name} and its key?",
                    "Online models",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                OnlineAi.RemoveProvider(provider);
                Refresh();
            }
        };
        DockPanel.SetDock(remove, Dock.Right);
        top.Children.Add(remove);

        // This style is looked up from this control with FindResource, while Res looks up from the
        // application.
        var enabled = new CheckBox
        {
            IsChecked = provider.Enabled,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Turn this provider on or off",
            Style = (Style)FindResource("Switch"),
        };
        enabled.Click += (_, _) =>
        {
            // The switch edits the provider in place. Refresh then redraws the card, which dims it
            // when the provider is off.
            provider.Enabled = enabled.IsChecked == true;
            OnlineAi.Touch();
            Refresh();
        };
        top.Children.Add(enabled);

        var name = new TextBox { Text = provider.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, MinWidth = 220, Margin = new Thickness(4, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        name.LostFocus += (_, _) =>
        {
            // Blank names and unchanged names are ignored. The new name is stored trimmed.
            if (!string.IsNullOrWhiteSpace(name.Text) && name.Text != provider.Name)
            {
                provider.Name = name.Text.Trim();
            }
        };
        top.Children.Add(name);

        stack.Children.Add(top);

        // ── address and API kind ──────────────────────────────────────────────────────────────
        var address = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        address.Children.Add(Label("Address"));

        var url = new TextBox { Text = provider.BaseUrl, Width = 380, VerticalAlignment = VerticalAlignment.Center };
        url.LostFocus += (_, _) =>
        {
            // The comparison uses the trimmed text, so only real changes call Touch.
            if (url.Text.Trim() != provider.BaseUrl)
            {
                provider.BaseUrl = url.Text.Trim();
                OnlineAi.Touch();
            }
        };
        address.Children.Add(url);

        var kind = new ComboBox { Width = 170, Margin = new Thickness(8, 0, 0, 0), ToolTip = UiText.T("Which API the provider speaks") };
        kind.Items.Add(new ComboBoxItem { Content = UiText.T("OpenAI-compatible"), Tag = OnlineApiKind.OpenAi });
        kind.Items.Add(new ComboBoxItem { Content = "Anthropic", Tag = OnlineApiKind.Anthropic });
        // The selection is set before SelectionChanged is attached, so opening the card does not
        // write the kind back or call Touch.
        kind.SelectedIndex = provider.Kind == OnlineApiKind.Anthropic ? 1 : 0;
        kind.SelectionChanged += (_, _) =>
        {
            // The API kind is read from the Tag of the chosen item, not from its label.
            provider.Kind = (OnlineApiKind)((ComboBoxItem)kind.SelectedItem).Tag;
            OnlineAi.Touch();
        };
        address.Children.Add(kind);

        stack.Children.Add(address);

        // ── key ───────────────────────────────────────────────────────────────────────────────
        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        keyRow.Children.Add(Label("API key"));

        var key = new PasswordBox { Width = 300, VerticalAlignment = VerticalAlignment.Center };
        keyRow.Children.Add(key);

        var save = new Button { Content = UiText.T("Save key"), Style = Res<Style>("PlainButton"), Margin = new Thickness(8, 0, 0, 0) };
        var keyState = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        save.Click += (_, _) =>
        {
            // The typed key goes to OnlineAi.SetKey and is then cleared from the box. ShowKeyState
            // rereads the stored ProtectedKey instead of trusting the input.
            OnlineAi.SetKey(provider, key.Password);
            key.Clear();
            ShowKeyState();
        };
        keyRow.Children.Add(save);
        keyRow.Children.Add(keyState);

        // The link only appears when the matched preset has a non-empty key page. It opens through
        // the shell, which uses the default browser.
        if (preset?.KeyPage is { Length: > 0 } keyPage)
        {
            var link = new Button { Content = UiText.T("Get a key ↗"), Style = Res<Style>("PlainButton"), Margin = new Thickness(10, 0, 0, 0) };
            link.Click += (_, _) => Process.Start(new ProcessStartInfo(keyPage) { UseShellExecute = true });
            keyRow.Children.Add(link);
        }

        // A local function that captures keyState, so both the first draw and the Save handler can
        // update the same label.
        void ShowKeyState()
        {
            var present = provider.ProtectedKey.Length > 0;
            // Order of checks: a stored key wins, then a preset known to need no key, otherwise
            // "no key yet". Only the last case is drawn in the warning colour.
            keyState.Text = present ? "✓ key saved (encrypted)" : preset is { NeedsKey: false } ? "no key needed" : "no key yet";
            keyState.Foreground = Res<Brush>(present || preset is { NeedsKey: false } ? "RfSuccess" : "RfWarning");
        }

        ShowKeyState();
        stack.Children.Add(keyRow);

        // ── models ────────────────────────────────────────────────────────────────────────────
        stack.Children.Add(new TextBlock
        {
            Text = UiText.T("Models you use"),
            Style = Res<Style>("SectionTitle"),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 6),
        });

        var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (provider.Models.Count == 0)
        {
            chips.Children.Add(new TextBlock
            {
                Text = UiText.T("None yet — load the list below and tick the models you want, or add one by its name."),
                Style = Res<Style>("Hint"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // Iterates over a copy of the model list. The chips' remove buttons later change
        // provider.Models itself.
        foreach (var model in provider.Models.ToList())
        {
            chips.Children.Add(ModelChip(provider, model));
        }

        stack.Children.Add(chips);

        // Add by name — for providers whose list endpoint does not exist or is wrong.
        var addRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        var load = new Button { Content = UiText.T("Load the provider's models"), Style = Res<Style>("PlainButton"), Margin = new Thickness(0, 0, 8, 6) };
        var manual = new TextBox { Width = 230, Margin = new Thickness(0, 0, 6, 6), VerticalAlignment = VerticalAlignment.Center, ToolTip = UiText.T("A model name, e.g. gpt-4.1-mini or gemini-2.5-flash") };
        var addManual = new Button { Content = UiText.T("Add by name"), Style = Res<Style>("PlainButton"), Margin = new Thickness(0, 0, 8, 6) };
        addManual.Click += (_, _) =>
        {
            AddModel(provider, manual.Text);
            Refresh();
        };
        addRow.Children.Add(load);
        addRow.Children.Add(manual);
        addRow.Children.Add(addManual);
        stack.Children.Add(addRow);

        var status = new TextBlock { Style = Res<Style>("Hint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        stack.Children.Add(status);

        var listHost = new StackPanel();
        stack.Children.Add(listHost);
        // Shows the list again from the cache when this provider's models were fetched before the
        // last Refresh.
        if (_loaded.TryGetValue(provider.Id, out var loaded))
        {
            listHost.Children.Add(ModelList(provider, loaded));
        }

        load.Click += async (_, _) =>
        {
            // The button stays disabled while the request runs, so only one load per card can be
            // in flight at a time.
            load.IsEnabled = false;
            status.Text = UiText.T("Loading…");

            try
            {
                // The request runs on a worker thread. The await returns to the UI thread, so the
                // status and list below can be updated directly.
                var models = await Task.Run(() => OnlineClient.ListModelsAsync(provider, OnlineAi.Key(provider), CancellationToken.None));
                // The result is cached before the list is drawn, so a later Refresh redraws it
                // without fetching again.
                _loaded[provider.Id] = models;
                status.Text = models.Count == 0
                    ? "The provider listed no models; add one by its name."
                    : $"{models.Count} models. Tick the ones you want to use.";

                listHost.Children.Clear();
                listHost.Children.Add(ModelList(provider, models));
            }
            catch (Exception ex)
            {
                Log.Warn($"Loading the models of {provider.Name} failed", ex);
                // Failures are logged and shown on the card. The cache keeps whatever list was
                // loaded before.
                status.Text = "Could not load the list: " + ex.Message;
            }
            finally
            {
                load.IsEnabled = true;
            }
        };

        // ── test ──────────────────────────────────────────────────────────────────────────────
        var testRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // Test is only enabled when the provider has at least one model, since TestAsync asks the
        // first one.
        var test = new Button
        {
            Content = UiText.T("Test"),
            Style = Res<Style>("PlainButton"),
            IsEnabled = provider.Models.Count > 0,
            ToolTip = UiText.T("Asks the first model for a one-word answer"),
        };
        var testText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
        test.Click += async (_, _) => await TestAsync(provider, test, testText);
        testRow.Children.Add(test);
        testRow.Children.Add(testText);
        stack.Children.Add(testRow);

        // The card is dimmed when either this provider or online models as a whole are switched
        // off.
        return new System.Windows.Controls.Border
        {
            Style = Res<Style>("Card"),
            Child = stack,
            Opacity = provider.Enabled && OnlineAi.Settings.Enabled ? 1 : .6,
        };
    }

    /// <summary>One enabled model with its capability flags. The ✕ removes it from the provider.</summary>
    private Border ModelChip(OnlineProvider provider, OnlineModel model)
    {
        // A chip is not rebuilt when its checkbox changes. Only removal triggers Refresh.
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new TextBlock { Text = model.Id, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });

        var vision = new CheckBox
        {
            Content = "pictures",
            IsChecked = model.Vision,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = UiText.T("This model understands pictures (screenshots in Chat and Snap)"),
        };
        vision.Click += (_, _) =>
        {
            // The vision flag is changed in place and saved with Touch. The checkbox already shows
            // the new state, so no redraw is needed.
            model.Vision = vision.IsChecked == true;
            OnlineAi.Touch();
        };
        stack.Children.Add(vision);

        var remove = new Button
        {
            Content = "✕",
            Style = Res<Style>("PlainButton"),
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = UiText.T("Do not use this model"),
        };
        remove.Click += (_, _) =>
        {
            // Removes this exact model object. Refresh then rebuilds the chips and the ticks in
            // any open list.
            provider.Models.Remove(model);
            OnlineAi.Touch();
            Refresh();
        };
        stack.Children.Add(remove);

        return new System.Windows.Controls.Border
        {
            Style = Res<Style>("Chip"),
            Child = stack,
            Margin = new Thickness(0, 0, 8, 8),
        };
    }

    /// <summary>The provider's full list with a filter and a checkbox per model.</summary>
    private UIElement ModelList(OnlineProvider provider, IReadOnlyList<string> models)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };

        var filter = new TextBox
        {
            Width = 300,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 6),
            ToolTip = UiText.T("Search the list"),
        };
        // The text is set before TextChanged is attached, so restoring it does not run Fill. Fill
        // is called once, explicitly, below.
        filter.Text = _filters.GetValueOrDefault(provider.Id, string.Empty);

        var list = new StackPanel();
        var scroll = new ScrollViewer { Content = list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Saves the current filter, then redraws the checkboxes from the cached names.
        void Fill()
        {
            _filters[provider.Id] = filter.Text;
            list.Children.Clear();

            var q = filter.Text.Trim();
            // Case-insensitive substring match on the trimmed filter, capped at the first 400
            // hits. An empty filter lists the first 400 names.
            foreach (var id in models.Where(m => q.Length == 0 || m.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(400))
            {
                var box = new CheckBox
                {
                    Content = id,
                    IsChecked = provider.Models.Any(m => m.Id == id),
                    Margin = new Thickness(0, 2, 0, 2),
                };
                box.Click += (_, _) =>
                {
                    if (box.IsChecked == true)
                    {
                        // AddModel skips duplicates and calls Touch itself. Unticking removes
                        // every entry with this id and calls Touch here.
                        AddModel(provider, id);
                    }
                    else
                    {
                        provider.Models.RemoveAll(m => m.Id == id);
                        OnlineAi.Touch();
                    }

                    // Refresh rebuilds this list too. The cached names and the saved filter keep
                    // it looking the same, with the chips updated above it.
                    Refresh();
                };
                list.Children.Add(box);
            }
        }

        filter.TextChanged += (_, _) => Fill();
        Fill();

        stack.Children.Add(filter);
        stack.Children.Add(new System.Windows.Controls.Border
        {
            BorderBrush = Res<Brush>("RfBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Child = scroll,
        });
        return stack;
    }

    /// <summary>Adds a model by its name and remembers whether it looks like it takes pictures.</summary>
    private static void AddModel(OnlineProvider provider, string id)
    {
        // The id is trimmed before the checks, so "  gpt-x " and "gpt-x" count as the same model.
        // The match is exact and case-sensitive.
        id = id.Trim();
        if (id.Length == 0 || provider.Models.Any(m => m.Id == id))
        {
            return;
        }

        // A new model starts with vision on unless its name looks text only. The user can change
        // this later with the chip's checkbox.
        provider.Models.Add(new OnlineModel { Id = id, Vision = !LooksTextOnly(id) });
        OnlineAi.Touch();
    }

    /// <summary>Names of models that are certainly text only, so pictures are not sent to them.</summary>
    private static bool LooksTextOnly(string id)
    {
        var lower = id.ToLowerInvariant();
        string[] textOnly = ["deepseek", "embed", "whisper", "tts", "audio", "moderation", "instruct", "coder", "qwen3-", "llama-3.1", "llama-3.3", "mixtral", "o1-mini", "o3-mini", "gpt-3.5"];
        // Lower-cased substring test. "deepseek-chat" matches a text-only name, so it is text
        // only. "qwen3-vl-plus" matches "qwen3-" but also contains "vl", so it is treated as
        // taking pictures.
        return textOnly.Any(lower.Contains) && !lower.Contains("vl") && !lower.Contains("vision");
    }

    /// <summary>Sends one word to the first model and reports what came back and how long it took.</summary>
    private static async Task TestAsync(OnlineProvider provider, Button button, TextBlock result)
    {
        // Nothing happens when the provider has no models. The button is disabled in that case
        // anyway.
        if (provider.Models.FirstOrDefault() is not { } model)
        {
            return;
        }

        button.IsEnabled = false;
        result.Foreground = Res<Brush>("RfTextMuted");
        result.Text = "Asking " + model.Id + "…";
        // The timing starts before the client is built, so the reported time includes setup as
        // well as the request.
        var clock = Stopwatch.StartNew();

        try
        {
            var prompt = new LlmPrompt([new LlmMessage("user", "Reply with the single word: OK")], MaxTokens: 400);
            // The test uses its own 60-second timeout, not the page's timeout setting, and sends a
            // single user message.
            using var client = new OnlineClient(provider, model.Id, OnlineAi.Key(provider), TimeSpan.FromSeconds(60));
            // The call runs off the UI thread. The result and the colour are set after the await,
            // back on the UI thread.
            var answer = await Task.Run(() => client.CompleteAsync(prompt, CancellationToken.None));
            result.Foreground = Res<Brush>("RfSuccess");
            result.Text = $"✓ {model.Id} answered \"{Short(answer)}\" in {clock.Elapsed.TotalSeconds:0.0} s.";
        }
        catch (Exception ex)
        {
            result.Foreground = Res<Brush>("RfDanger");
            result.Text = "✗ " + ex.Message;
        }
        finally
        {
            // The button is enabled again on success and on failure.
            button.IsEnabled = true;
        }
    }

    private static string Short(string text)
    {
        // Line breaks become spaces, so a multi-line answer fits the one status line. A
        // 100-character reply shows its first 60 characters and "…".
        text = text.Trim().ReplaceLineEndings(" ");
        return text.Length > 60 ? text[..60] + "…" : text;
    }

    private static TextBlock Label(string text) => new() { Text = text, Width = 70, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Looks the key up in the application's resources. FindResource throws if the key is missing,
    /// and the cast throws if the resource has another type.
    /// </summary>
    private static T Res<T>(string key) => (T)System.Windows.Application.Current.FindResource(key);

    /// <summary>Combo box item: the visible label, with the preset itself as the value.</summary>
    private sealed record PresetItem(string Label, OnlinePreset Preset);
}
