using System.Drawing;

namespace Ralrorex.Media.App.Services;

/// <summary>One recording session that can be started, stopped and discarded.</summary>
internal interface IRecorder : IDisposable
{
    /// <summary>Which engine records.</summary>
    string Engine { get; }

    /// <summary>The screen area being recorded.</summary>
    Rectangle Area { get; }

    /// <summary>The recording's file — still being written until recording stops.</summary>
    string Path { get; }

    /// <summary>How long recording has been going.</summary>
    TimeSpan Elapsed { get; }

    /// <summary>
    /// Why the recording stopped by itself, or null. If it's set, nothing is
    /// being recorded.
    /// </summary>
    string? Problem { get; }

    /// <summary>The recording stopped by itself.</summary>
    event Action<string>? Failed;

    /// <summary>Starts the recording.</summary>
    void Start();

    /// <summary>Stops the recording.</summary>
    void Stop();

    /// <summary>The area as the H.264 encoders take it: an even size, at least 16 pixels each way.</summary>
    static Rectangle EvenArea(Rectangle area) => new(area.X, area.Y, Math.Max(16, area.Width & ~1), Math.Max(16, area.Height & ~1));
}
