namespace Ralrorex.Image.Core;

/// <summary>One picture the engine made, kept in the gallery: its file and what made it.</summary>
public sealed record CreatedPicture(string Path, int Width, int Height, string Model, long Seed, DateTime Created, string Prompt);
