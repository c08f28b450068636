using Ralrorex.Shared.Localization;
using Ralrorex.Write.Core;

namespace Ralrorex.Write.App.UI;

/// <summary>One row in a dropdown — named, because tuples bind to combo boxes by accident.</summary>
public sealed record WriteChoice(object Value, string Label)
{
    /// <remarks>ComboBox displays coerce the object to a string instead of using each item's container template, so the label is the string.</remarks>
    public override string ToString() => UiText.T(Label);
}

public static class WriteChoices
{
    /// <summary>
    /// Order here is the dropdown order; each Label is passed through UiText.T when shown.
    /// </summary>
    public static IReadOnlyList<WriteChoice> ModelSources { get; } =
    [
        new(WriteModelSource.Automatic, "Automatic — Talk Flow's AI model, else Snap's vision model"),
        new(WriteModelSource.TextModel, "Talk Flow's AI model (local file or AI server)"),
        new(WriteModelSource.VisionModel, "Snap's vision model (Gemma 3 / Qwen3-VL)"),
        new(WriteModelSource.ChooseFile, "A model file I choose"),
        new(WriteModelSource.Online, "☁ An online model (Ralrorex → Online models)"),
    ];
}
