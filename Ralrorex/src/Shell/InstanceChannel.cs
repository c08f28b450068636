using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using Ralrorex.Shared;

namespace Ralrorex.Shell;

/// <summary>
/// Lets a second launch of Ralrorex hand its arguments to the instance already running.
/// </summary>
internal static class InstanceChannel
{
    /// <summary>
    /// Domain and user name give each user their own pipe, so one copy runs per user.
    /// </summary>
    private static string Name =>
        "Ralrorex.Instance." + Environment.UserDomainName + "." + Environment.UserName;

    /// <summary>Passes the arguments to a running Ralrorex; returns whether one answered.</summary>
    public static bool TrySend(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name,
                PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to two seconds; a timeout means no instance is listening, and false is
            // returned.
            pipe.Connect(timeout: 2000);
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(args));
            pipe.Write(body, 0, body.Length);
            pipe.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            Log.Warn("Could not reach the running Ralrorex", ex);
            return false;
        }
    }

    /// <summary>Listens for other launches for as long as the process runs.</summary>
    public static void Listen(Dispatcher ui, Action<string[]> received) => Task.Run(async () =>
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name,
                    PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var buffer = new MemoryStream();
                // Reads until the sender closes its end, so one connection carries exactly one
                // argument list.
                await pipe.CopyToAsync(buffer);
                var args = JsonSerializer.Deserialize<string[]>(buffer.ToArray()) ?? Array.Empty<string>();
                // Awaited so the handler runs on the UI thread before the next launch is accepted.
                await ui.BeginInvoke(() => received(args));
            }
            catch (Exception ex)
            {
                // A broken connection with another launch must not bring this instance down.
                Log.Warn("Instance channel error", ex);
                // Keeps a repeating failure from spinning the loop.
                await Task.Delay(1000);
            }
        }
    });
}
