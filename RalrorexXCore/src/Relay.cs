using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json.Nodes;

namespace Ralrorex.X.Core;

/// <summary>
/// Native-messaging host mode. Browsers launch this EXE with argv[0] "chrome-extension://&lt;id&gt;/";
/// instead of the normal CLI it bridges the native-messaging stdio to the already-running instance's
/// named pipe, starting one elsewhere if there is none. This is purely an entry point.
/// </summary>
public static class Relay
{
    public const string HostName = "com.ixdavik.ralrorex_x";
    /// <summary>
    /// Per-user name, combined with CurrentUserOnly, keeps one user's bridge from reaching another
    /// user's instance.
    /// </summary>
    public static string PipeName => "Ralrorex.X." + Environment.UserDomainName + "." + Environment.UserName;

    public static bool IsBrowserLaunch(string[] args) => args.Any(a => a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Bridges native messaging to the instance over the named pipe, starting one via startRalrorex if
    /// there's none.
    /// Exit 0 = bridged until the browser or instance went away, 2 = no instance reachable.
    /// </summary>
    public static async Task<int> RunAsync(Stream fromBrowser, Stream toBrowser, Func<bool> startRalrorex, CancellationToken ct = default)
    {
        // Declared outside the try so the finally can dispose whichever connection was made,
        // including one that reached the bridge.
        NamedPipeClientStream? pipe = null;
        try
        {
            // A 2s wait for an existing instance, then (if asked) launch one and wait up to 40s.
            pipe = await ConnectAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            // A launch is tried only after the short wait fails, and the longer wait runs only if
            // startRalrorex reports it started something.
            if (pipe is null && startRalrorex())
                pipe = await ConnectAsync(TimeSpan.FromSeconds(40), ct).ConfigureAwait(false);
            if (pipe is null)
            {
                // The browser gets a framed "unavailable" message before exit code 2, so the
                // extension can tell no instance exists.
                await NativeMessaging.WriteAsync(toBrowser, new JsonObject { ["type"] = "unavailable" }, ct).ConfigureAwait(false);
                return 2;
            }
            using var both = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var upstream = Copy(fromBrowser, pipe, both);
            var downstream = Copy(pipe, toBrowser, both);
            await Task.WhenAny(upstream, downstream).ConfigureAwait(false);
            // The first copy to finish means one end closed; cancelling stops the other copy,
            // which would otherwise block reading a live end.
            await both.CancelAsync().ConfigureAwait(false);
            return 0;
        }
        finally
        {
            if (pipe is not null) await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    static async Task<NamedPipeClientStream?> ConnectAsync(TimeSpan within, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < within)
        {
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            try
            {
                // Each attempt waits at most one second, so the outer loop can overrun its budget
                // by about 1.3s including the pause.
                await pipe.ConnectAsync(1000, ct).ConfigureAwait(false);
                return pipe;
            }
            catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                // The 300ms pause keeps a missing or refusing server from being retried in a tight
                // loop.
                await Task.Delay(300, ct).ConfigureAwait(false);
            }
        }
        return null;
    }

    /// <summary>Copies frames as they come (flushing after each), until either end closes.</summary>
    static async Task Copy(Stream from, Stream to, CancellationTokenSource stop)
    {
        var buffer = new byte[81920];
        try
        {
            int n;
            while ((n = await from.ReadAsync(buffer, stop.Token).ConfigureAwait(false)) > 0)
            {
                // Bytes are passed through unparsed, so frame boundaries rely on both ends using
                // the same length-prefixed framing.
                await to.WriteAsync(buffer.AsMemory(0, n), stop.Token).ConfigureAwait(false);
                await to.FlushAsync(stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Either end went away — end the bridge.
        }
    }
}
