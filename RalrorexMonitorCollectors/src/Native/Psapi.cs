/*
 * Declares K32GetProcessMemoryInfo with one counters struct for both the EX and EX2 layouts. The
 * caller passes SizeEx or SizeEx2 as cb, and with the smaller size only the fields up to
 * PrivateUsage are filled.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Ralrorex.Monitor.Collectors.Native;

/// <summary>Process memory counters. One struct serves both sizes: asked with <see cref="SizeEx"/>,
/// the fields after PrivateUsage stay zero.</summary>
internal static unsafe class Psapi
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_MEMORY_COUNTERS_EX2
    {
        public uint cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivateUsage;
        public nuint PrivateWorkingSetSize;
        public ulong SharedCommitUsage;
    }

    /// <summary>PROCESS_MEMORY_COUNTERS_EX: up to and including PrivateUsage.</summary>
    public static readonly uint SizeEx = (uint)Marshal.OffsetOf<PROCESS_MEMORY_COUNTERS_EX2>(nameof(PROCESS_MEMORY_COUNTERS_EX2.PrivateWorkingSetSize));

    /// <summary>
    /// This is the whole EX2 struct. On 64-bit the fields after PageFaultCount start at offset 8
    /// and take eight bytes each, so SizeEx is 80 and this is 96.
    /// </summary>
    public static readonly uint SizeEx2 = (uint)sizeof(PROCESS_MEMORY_COUNTERS_EX2);

    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo", SetLastError = true)]
    public static extern bool GetProcessMemoryInfo(SafeProcessHandle process, out PROCESS_MEMORY_COUNTERS_EX2 counters, uint cb);
}
