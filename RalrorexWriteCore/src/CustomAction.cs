using Ralrorex.Shared;

namespace Ralrorex.Write.Core;

/// <summary>A writing action the person wrote themselves, kept in the settings.</summary>
public sealed class CustomAction : ObservableObject
{
    public string Name { get => _name; set => Set(ref _name, value ?? string.Empty); }

    /// <summary>What the model is told to do with the selected text.</summary>
    public string Instruction { get => _instruction; set => Set(ref _instruction, value ?? string.Empty); }

    public WriteKind Kind { get => _kind; set => Set(ref _kind, value); }

    private string _name = string.Empty;
    private string _instruction = string.Empty;
    private WriteKind _kind = WriteKind.Rewrite;
}
