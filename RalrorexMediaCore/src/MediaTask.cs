using Ralrorex.Shared;

namespace Ralrorex.Media.Core;

/// <summary>One file in the transcription list while it is being worked on: the step it is at and how far.</summary>
public sealed class MediaTask(string sourcePath) : ObservableObject
{
    private string _step = "Waiting…";
    private double _progress;
    private bool _done;
    private bool _failed;

    public string SourcePath { get; } = sourcePath;
    public string Name => Path.GetFileName(SourcePath);

    /// <summary>Cancels this file's transcription.</summary>
    public CancellationTokenSource Cancel { get; } = new();

    public string Step { get => _step; set => Set(ref _step, value); }

    /// <summary>0 to 1.</summary>
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    public bool Done { get => _done; set => Set(ref _done, value); }
    public bool Failed { get => _failed; set => Set(ref _failed, value); }
}
