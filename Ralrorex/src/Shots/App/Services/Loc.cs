using System.ComponentModel;
using System.Windows;
using Ralrorex.Shots.Core.Localization;
using Ralrorex.Shots.Core.Settings;

namespace Ralrorex.Shots.App.Services;

/// <summary>The UI's texts in the chosen language, from <see cref="Strings"/>. The indexer lets
/// XAML bind a text by its key and follow a language change.</summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();

    public static string T(string key) => Strings.Get(key);

    public static string F(string key, params object[] args) => Strings.Format(key, args);

    public string this[string key] => T(key);

    /// <summary>Right-to-left for Arabic.</summary>
    public FlowDirection FlowDirection => Strings.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public event Action? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetLanguage(UiLanguage language)
    {
        if (Strings.Current == language) return;
        Strings.Current = language;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowDirection)));
        LanguageChanged?.Invoke();
    }
}
