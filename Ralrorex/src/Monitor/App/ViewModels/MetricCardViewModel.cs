using CommunityToolkit.Mvvm.ComponentModel;
using Ralrorex.Monitor.App.Localization;
using System.Windows.Input;
using System.Windows.Media;

namespace Ralrorex.Monitor.App.ViewModels;

public sealed partial class MetricCardViewModel : ObservableObject
{
    public MetricCardViewModel(CardKind kind, string titleKey, string shortLabel, Color accent, bool isPercent = false)
    {
        Kind = kind;
        TitleKey = titleKey;
        ShortLabel = shortLabel;
        Accent = new SolidColorBrush(accent);
        // Freezing the brush lets it be shared across threads and skips change tracking; it is
        // never modified after this.
        Accent.Freeze();
        // Only percent cards get a fixed ceiling of 100; others carry NaN, meaning no maximum.
        Maximum = isPercent ? 100.0 : double.NaN;

        // El título resuelve el idioma al leerse, así que re-disparar al
        // cambiar idioma.
        Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(Title));
    }

    public CardKind Kind { get; }

    public string TitleKey { get; }

    /// <summary>Títulos canónicos: se resuelven al leer para reevaluar
    /// con el idioma cambiado sin reconstruir las tarjetas.</summary>
    public string Title => Loc.T(TitleKey);

    [ObservableProperty]
    public partial string Value { get; set; } = "—";

    [ObservableProperty]
    public partial string Detail { get; set; } = string.Empty;

    [ObservableProperty]
    public partial double[] History { get; set; }

    public string ShortLabel { get; }

    public SolidColorBrush Accent { get; }

    /// <summary>100 para tarjetas de porcentaje; NaN = sin máximo.</summary>
    public double Maximum { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFraction))]
    public partial double Fraction { get; set; } = double.NaN;

    public bool HasFraction => !double.IsNaN(Fraction);

    public ICommand? ActionCommand { get; init; }

    [ObservableProperty]
    public partial bool IsAlert { get; set; }

    [ObservableProperty]
    public partial string? ActionText { get; set; }
}
