namespace Ralrorex.Media.Core;

/// <summary>What to produce from the main video: how many clips, how long, how they are framed and captioned.</summary>
/// <param name="Count">How many clips to produce.</param>
/// <param name="MinSeconds">The shortest a clip may run.</param>
/// <param name="MaxSeconds">The longest a clip may run.</param>
/// <param name="Captions">How the words are shown.</param>
/// <param name="Position">Where the captions sit.</param>
/// <param name="Framing">How the clip is framed.</param>
/// <param name="Rtl">Let the captions run right to left.</param>
public sealed record ClipOptions(
    int Count = 5,
    int MinSeconds = 20,
    int MaxSeconds = 60,
    string Captions = "pop",
    string Position = "middle",
    string Framing = "face",
    bool Rtl = false);
