namespace Ralrorex.Media.Core;

/// <summary>One spoken word and when it is said, in seconds.</summary>
/// <param name="Start">When the word begins.</param>
/// <param name="End">When it ends.</param>
/// <param name="Text">The word itself.</param>
public sealed record TimedWord(double Start, double End, string Text);
