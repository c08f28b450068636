using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Ralrorex.Monitor.Collectors.Native;

/// <summary>Who connected to a collector pipe.</summary>
internal static class PipeNative
{
    /// <summary>The user declined the elevation prompt.</summary>
    public const int ERROR_CANCELLED = 1223;

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
}
