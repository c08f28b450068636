namespace Ralrorex.Snap.Core.Jobs;

/// <summary>What to do with a captured region.</summary>
public enum SnapAction
{
    /// <summary>Copy the image; handled at once, never queued.</summary>
    Copy,
    ExtractText,
    Describe,
    /// <summary>Read the text, then speak it ("Read aloud").</summary>
    Ocr,
    WriteMePrompt,
    WriteMePromptArabic,
}

public enum JobStatus
{
    Pending,
    Running,
    Done,
    Failed,
    // The name the result card uses for a finished job.
    Succeeded = Done,
}

/// <summary>One captured region on its way through the queue, and what came of it.</summary>
public sealed class SnapJob
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public DateTime Timestamp { get; } = DateTime.Now;

    public SnapAction Action { get; init; }
    public byte[] ImagePng { get; init; } = [];
    /// <summary>The region's size in physical pixels.</summary>
    public int Width { get; init; }
    public int Height { get; init; }

    public JobStatus Status { get; set; }
    public string Result { get; set; } = string.Empty;
    public string? Error { get; set; }
    /// <summary>Something the user should know about a result that still came.</summary>
    public string? Warning { get; set; }
    /// <summary>What produced the result: a model's name or "Windows OCR".</summary>
    public string Engine { get; set; } = string.Empty;
    public long DurationMs { get; set; }

    public static string ActionLabel(SnapAction action) => action switch
    {
        SnapAction.Copy => "Copy",
        SnapAction.ExtractText => "Text",
        SnapAction.Describe => "Description",
        SnapAction.Ocr => "Read aloud",
        SnapAction.WriteMePrompt => "Image prompt",
        SnapAction.WriteMePromptArabic => "Image prompt (Arabic)",
        _ => action.ToString(),
    };
}
