using Microsoft.Diagnostics.Tracing;
using Ralrorex.Monitor.Core.Fps;

namespace Ralrorex.Monitor.Elevated;

/// <summary>
/// The <c>--fps-collector</c> helper: counts each process's frames from DXGI's Present events (Api)
/// and the graphics kernel's flips (Kernel), written as <see cref="FrameAccumulator"/> snapshots in
/// <see cref="FpsProtocol"/>'s framing.
/// </summary>
public static class FpsCollectorHost
{
    private static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid DxgKrnl = new("802EC45A-1E99-4B83-9920-87C98277BA9D");
    private const int PresentStart = 42;      // Microsoft-Windows-DXGI Present_Start
    private const int FlipInfo = 168;         // Microsoft-Windows-DxgKrnl Flip_Info
    private const ulong DxgKrnlBaseAndPresent = 0x1 | 0x8000000;

    public static bool IsCollectorCommand(string[] args) => CollectorHost.Matches(args, "--fps-collector");

    public static int Run(string[] args)
    {
        var frames = new FrameAccumulator();
        return CollectorHost.Run(args, "Fps", session =>
        {
            session.EnableProvider(Dxgi, TraceEventLevel.Informational, ulong.MaxValue);
            session.EnableProvider(DxgKrnl, TraceEventLevel.Informational, DxgKrnlBaseAndPresent);
            session.Source.AllEvents += e =>
            {
                if (e.ProviderGuid == Dxgi && (int)e.ID == PresentStart) frames.Add(e.ProcessID, FrameSource.Api);
                else if (e.ProviderGuid == DxgKrnl && (int)e.ID == FlipInfo) frames.Add(e.ProcessID, FrameSource.Kernel);
            };
        },
        () => FpsProtocol.Serialize(frames.Snapshot()),
        alive => frames.Forget(frames.Snapshot().Keys.Where(p => !alive.Contains(p))));
    }
}
