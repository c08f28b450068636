namespace Ralrorex.Write.Core;

/// <summary>One thing the writing tools can do to a text.</summary>
/// <param name="Icon">A Segoe MDL2 Assets glyph.</param>
/// <param name="Instruction">What the model is told to do with the text.</param>
public sealed record WriteAction(string Id, string Name, string Icon, string Hint, WriteKind Kind, string Instruction);
