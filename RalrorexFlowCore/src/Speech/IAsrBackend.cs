namespace Ralrorex.Flow.Core.Speech;

using System;
using System.Collections.Generic;

/// <summary>
/// What a transcriber needs from a speech model, and nothing of the library that provides one.
/// </summary>
public interface IAsrBackend : IDisposable
{
    /// <summary>Loads a model file.</summary>
    string Load(string modelPath);

    /// <summary>Transcribes 16 kHz mono samples, returning the transcript and the language it recognised as.</summary>
    (string Text, string? Language) Run(float[] samples, string? language, IReadOnlyList<string> vocabulary, string? prompt);
}
