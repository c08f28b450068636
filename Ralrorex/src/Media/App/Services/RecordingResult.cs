namespace Ralrorex.Media.App.Services;

/// <summary>How a recording went: its file, the encoder, the time recorded, the length the saved file plays
/// (null when it cannot be read), what went wrong, and a note on something that fell out (a sound).</summary>
internal sealed record RecordingResult(string Path, string Engine, TimeSpan Recorded, TimeSpan? Duration, string? Error,
    string? Note = null);
