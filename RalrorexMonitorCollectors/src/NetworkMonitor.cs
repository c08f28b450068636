using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Ralrorex.Monitor.Collectors.Native;
using Ralrorex.Monitor.Core.Net;

namespace Ralrorex.Monitor.Collectors;

/// <summary>Collector state of the network block.</summary>
public enum NetworkState { Off, HelperMissing, Starting, Denied, Running, Failed }

/// <summary>The elevated --net-collector helper's collection state.</summary>
public sealed class NetworkMonitor : IDisposable
{
    // Bounds the wait for the helper, including its elevation prompt, to connect.
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Guards _cts so Start and Stop don't interleave the swap of the cancellation source.
    /// </summary>
    private readonly Lock _lock = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Replaced whole per frame rather than mutated, so readers on other threads always see a
    /// complete dictionary.
    /// </summary>
    private volatile Dictionary<int, NetTotals> _latest = new();
    private NetworkState _state = NetworkState.Off;

    /// <summary>Fires when State changes, on the thread that changed it; not marshalled to the UI thread.</summary>
    public event Action<NetworkState>? StateChanged;
    public NetworkState State => _state;
    public bool IsRunning => _state == NetworkState.Running;

    /// <summary>Path to the running executable, which is also started as the helper.</summary>
    public static string? HelperPath => Environment.ProcessPath;

    public void Start()
    {
        using (_lock.EnterScope())
        {
            // A missing helper stays missing, and a helper starting or running is not duplicated;
            // Stop resets to Off first.
            if (_state is NetworkState.HelperMissing or NetworkState.Starting or NetworkState.Running)
                return;
            _cts = new CancellationTokenSource();
            _ = RunAsync(_cts.Token);
        }
    }

    public void Stop()
    {
        using (_lock.EnterScope())
        {
            _cts?.Cancel();
            _cts = null;
        }
        // Cleared after cancelling so stale totals from the old helper are not reported once
        // stopped.
        _latest = new Dictionary<int, NetTotals>();
        SetState(NetworkState.Off);
    }

    /// <summary>Unknown pids return false.</summary>
    public bool TryGetTotals(int pid, out NetTotals totals) => _latest.TryGetValue(pid, out totals);

    private async Task RunAsync(CancellationToken ct)
    {
        if (HelperPath is null || !File.Exists(HelperPath))
        {
            SetState(NetworkState.HelperMissing);
            return;
        }

        SetState(NetworkState.Starting);
        // Random suffix keeps the pipe name unguessable and unique per start.
        var pipeName = "Ralrorex.Monitor.Net." + Guid.NewGuid().ToString("N");

        try
        {
            // Max one instance, so a second client cannot open the same pipe name.
            await using var server = new NamedPipeServerStream(
                pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            Process? helper;
            try
            {
                helper = Process.Start(new ProcessStartInfo(HelperPath!)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = $"--net-collector --pipe {pipeName} --parent {Environment.ProcessId}",
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == PipeNative.ERROR_CANCELLED)
            {
                SetState(NetworkState.Denied);
                return;
            }

            using (helper)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Linked source: either Stop or the 60 s limit ends the wait, and only Stop sets
                // ct.
                timeout.CancelAfter(ConnectTimeout);
                await server.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
                // The connected client must be the process we launched; any other pid ends the run
                // as Failed.
                if (!PipeNative.GetNamedPipeClientProcessId(server.SafePipeHandle, out var clientPid)
                    || clientPid != (ulong)helper!.Id)
                {
                    SetState(NetworkState.Failed);
                    return;
                }
            }

            // A Stop that came in meanwhile has set Off, and that state stays.
            using (_lock.EnterScope())
            {
                if (ct.IsCancellationRequested)
                    return;
                SetState(NetworkState.Running);
            }
            using var reader = new StreamReader(server);
            await NetProtocol.ReadFramesAsync(reader, frame => _latest = frame, ct).ConfigureAwait(false);
            // Frames ending without cancellation means the helper exited or closed the pipe.
            if (!ct.IsCancellationRequested)
                SetState(NetworkState.Failed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stop() already moved to Off.
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or Win32Exception or InvalidOperationException)
        {
            if (!ct.IsCancellationRequested)
                SetState(NetworkState.Failed);
        }
    }

    /// <summary>
    /// Not locked; the no-op check suppresses repeated StateChanged events for the same state.
    /// </summary>
    private void SetState(NetworkState state)
    {
        if (_state == state) return;
        _state = state;
        StateChanged?.Invoke(state);
    }

    public void Dispose() => Stop();
}
