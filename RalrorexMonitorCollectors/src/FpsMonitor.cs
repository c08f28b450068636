/*
 * Launches a second copy of this executable in FPS-collector mode, asking Windows for elevation,
 * and gets per-process frame counts back from it over a named pipe. Start and Stop hold _lock
 * while they swap the CancellationTokenSource. RunAsync moves through the NetworkState values and
 * reports each change through StateChanged. Once the pipe client is confirmed to be the launched
 * helper, every frame from FpsProtocol replaces _latest as a whole. TryGetFrames reads that
 * snapshot without taking a lock.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Ralrorex.Monitor.Collectors.Native;
using Ralrorex.Monitor.Core.Fps;

namespace Ralrorex.Monitor.Collectors;

public sealed class FpsMonitor : IDisposable
{
    /// <summary>
    /// Limits how long RunAsync waits for the helper to connect, which includes the time the user
    /// spends on the elevation prompt.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);

    private readonly Lock _lock = new();
    private CancellationTokenSource? _cts;
    private NetworkState _state;
    /// <summary>
    /// Only ever reassigned, never changed in place here; volatile makes each new reference visible
    /// to TryGetFrames callers on other threads.
    /// </summary>
    private volatile Dictionary<int, long> _latest = [];

    public event Action<NetworkState>? StateChanged;

    public NetworkState State => _state;
    public bool IsRunning => _state == NetworkState.Running;

    public static string? HelperPath => Environment.ProcessPath;

    public void Start()
    {
        using (_lock.EnterScope())
        {
            // A repeated Start while starting or running does nothing; from any other state it
            // launches a new helper.
            if (_state is NetworkState.Starting or NetworkState.Running)
            {
                return;
            }
            _cts = new CancellationTokenSource();
            // Not awaited. RunAsync runs synchronously up to its first await, and after that it
            // reports its outcome only through SetState.
            RunAsync(_cts.Token);
        }
    }

    public void Stop()
    {
        using (_lock.EnterScope())
        {
            // Cancelling makes RunAsync's pending wait or read throw; its catch filters then leave
            // the state alone, so the Off set below stands.
            _cts?.Cancel();
            _cts = null;
        }
        // TryGetFrames returns false for every pid until a new helper sends a frame.
        _latest = [];
        SetState(NetworkState.Off);
    }

    /// <summary>
    /// The most recent frame counts per process.
    /// </summary>
    public bool TryGetFrames(int pid, out long frames) => _latest.TryGetValue(pid, out frames);

    private async Task RunAsync(CancellationToken ct)
    {
        if (HelperPath is null || !File.Exists(HelperPath))
        {
            SetState(NetworkState.HelperMissing);
            return;
        }

        SetState(NetworkState.Starting);
        // A fresh name each run, with the GUID in N format, so a pipe from an earlier run is never
        // reused.
        string pipeName = $"Ralrorex.Monitor.Fps.{Guid.NewGuid():N}";
        try
        {
            await using NamedPipeServerStream server = new(
                pipeName, PipeDirection.In, maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            Process helper;
            try
            {
                // UseShellExecute with the runas verb asks Windows to elevate; the helper receives
                // the pipe name and this process's id.
                helper = Process.Start(new ProcessStartInfo(HelperPath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = $"--fps-collector --pipe {pipeName} --parent {Environment.ProcessId}",
                    WindowStyle = ProcessWindowStyle.Hidden,
                })!;
            }
            catch (Win32Exception e) when (e.NativeErrorCode == PipeNative.ERROR_CANCELLED)
            {
                // ERROR_CANCELLED here means the user declined the elevation prompt.
                SetState(NetworkState.Denied);
                return;
            }

            using (helper)
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // A helper that died on launch leaves us blocked here until
                // the timeout.
                timeout.CancelAfter(ConnectTimeout);
                // Throws OperationCanceledException on Stop or timeout; on timeout ct itself is
                // not cancelled, so the second catch sets Failed.
                await server.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);

                // The pipe is the only credential: anyone who can open it is
                // already running as this user. What would be dangerous is
                // being fed someone else's numbers, so check who connected.
                if (!PipeNative.GetNamedPipeClientProcessId(server.SafePipeHandle, out uint client)
                    || client != (uint)helper.Id)
                {
                    SetState(NetworkState.Failed);
                    return;
                }
            }

            // The lock orders this check against Stop: a Stop before it returns here, and a Stop
            // after it overwrites Running with Off.
            using (_lock.EnterScope())
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                SetState(NetworkState.Running);
            }
            using StreamReader reader = new(server);
            await FpsProtocol.ReadFramesAsync(reader,
                frame => _latest = frame, ct).ConfigureAwait(false);

            // EOF: the helper exited.
            if (!ct.IsCancellationRequested)
            {
                // ReadFramesAsync returned without cancellation, so the stream ended.
                SetState(NetworkState.Failed);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e) when (e is IOException or OperationCanceledException
            or Win32Exception or InvalidOperationException)
        {
            if (!ct.IsCancellationRequested)
            {
                SetState(NetworkState.Failed);
            }
        }
    }

    private void SetState(NetworkState state)
    {
        // Equal states are dropped, so StateChanged fires only on a change, on whatever thread
        // calls, often a thread-pool continuation.
        if (_state == state) return;
        _state = state;
        StateChanged?.Invoke(state);
    }

    public void Dispose() => Stop();
}
