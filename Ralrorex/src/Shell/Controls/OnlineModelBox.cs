using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Ai.Online;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared.Models;
using Ralrorex.Shell.Online;
using System.IO;
using System.Windows.Controls;

namespace Ralrorex.Shell.Controls;

/// <summary>
/// A picker for online models: the models added under Ralrorex → Online models.
/// A chosen online model that can't be used right now shows with what's wrong,
/// so the user sees why instead of an empty choice.
/// </summary>
internal sealed class OnlineModelBox : ComboBox
{
    private bool _updating;
    private string? _reference;

    public OnlineModelBox()
    {
        MinWidth = 320;
        // Subscribes on every load and unsubscribes on unload, so a box that's reloaded holds one
        // subscription.
        Loaded += (_, _) =>
        {
            OnlineAi.Changed += OnChanged;
            Fill();
        };
        Unloaded += (_, _) => OnlineAi.Changed -= OnChanged;
        SelectionChanged += (_, _) =>
        {
            // Fill's clearing and reselecting raise SelectionChanged; this keeps them from being
            // reported as the user's choice.
            if (_updating) return;
            if (SelectedItem is ComboBoxItem { Tag: string reference })
            {
                _reference = reference;
                Chosen?.Invoke(reference);
            }
        };
    }

    /// <summary>The user chose a model; gives the model's key.</summary>
    public event Action<string>? Chosen;

    /// <summary>Whether a model can be chosen at all.</summary>
    public bool HasModels => Items.OfType<ComboBoxItem>().Any(i => i.Tag is string);

    /// <summary>The chosen model's key.</summary>
    public string? Reference
    {
        get => _reference;
        set { _reference = value; Fill(); }
    }

    private void OnChanged() => Dispatcher.BeginInvoke(Fill);

    private void Fill()
    {
        _updating = true;
        try
        {
            Items.Clear();
            foreach (var (provider, model, reference) in OnlineAi.Settings.Available())
            {
                Items.Add(new ComboBoxItem
                {
                    Content = $"{provider.Name} · {model.Id}{(model.Vision ? "  🖼" : "")}",
                    Tag = reference,
                });
            }
            if (Items.Count == 0)
            {
                Items.Add(new ComboBoxItem
                {
                    Content = UiText.T(OnlineAi.Settings.Enabled
                        ? "No online models yet — add them under Ralrorex → Online models"
                        : "Online models are off — Ralrorex → Online models"),
                    IsEnabled = false,
                });
            }
            // No match, including a null reference, leaves nothing selected.
            SelectedItem = Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == _reference);

            // The chosen online model that can't be used right now: listed with
            // what's wrong, so the user can fix it (Online models) instead of
            // thinking the choice didn't stick.
            if (SelectedItem is null && _reference is not null)
            {
                var problem = OnlineAi.Problem(_reference);
                if (problem is not null)
                {
                    var row = new ComboBoxItem
                    {
                        Content = OnlineAi.Describe(_reference) + " — not available",
                        IsEnabled = false,
                        ToolTip = problem,
                    };
                    // Disabled so it can't be chosen again, and first so it's visible as the
                    // current value.
                    Items.Insert(0, row);
                    SelectedItem = row;
                }
            }
        }
        finally { _updating = false; }
    }
}
