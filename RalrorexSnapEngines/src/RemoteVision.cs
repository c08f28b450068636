using Ralrorex.Snap.Core.Prompts;

namespace Ralrorex.Snap.Engines;

/// <summary>An online model that sees pictures, standing in for the local vision model.</summary>
public sealed class RemoteVision(string name, Func<byte[], VisionRequest, Action<string>?, CancellationToken, Task<string>> describe)
{
    public string Name { get; } = name;

    public Task<string> DescribeAsync(byte[] png, VisionRequest request, Action<string>? onPiece, CancellationToken ct) =>
        describe(png, request, onPiece, ct);
}
