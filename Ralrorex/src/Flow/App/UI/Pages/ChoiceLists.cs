using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Flow.App.UI.Pages;

/// <summary>The lists the Speech page's pickers show (x:Static in SpeechPage.xaml).</summary>
public static class ChoiceLists
{
    public static IReadOnlyList<Choice> Spoken => Choices.Spoken;

    /// <summary>The dictation engines, stored by id in Speech.DictationModel.</summary>
    public static IReadOnlyList<Choice> Engines { get; } = [.. DictationModels.All.Select(m => new Choice(m.Id, m.Name))];
}
