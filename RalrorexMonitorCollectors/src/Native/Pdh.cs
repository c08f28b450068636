/*
 * Declares the pdh.dll functions and constants for reading performance counters. A query is
 * opened, counters are added by English path, and the query is collected. Each counter's instances
 * are then read as an array of formatted items, whose status IsValid checks, and the query is
 * closed with PdhCloseQuery.
 */
using System.Runtime.InteropServices;

namespace Ralrorex.Monitor.Collectors.Native;

/// <summary>Performance counters (pdh.dll): the GPU engine and GPU process memory counters.</summary>
internal static class Pdh
{
    public const uint ERROR_SUCCESS = 0;
    /// <summary>
    /// PdhGetFormattedCounterArray returns this when bufferSize is too small and sets bufferSize to
    /// the size it needs. A first call with no buffer therefore learns the size to allocate.
    /// </summary>
    public const uint PDH_MORE_DATA = 0x800007D2;
    public const uint PDH_FMT_DOUBLE = 0x00000200;
    public const uint PDH_FMT_LARGE = 0x00000400;
    public const uint PDH_FMT_NOCAP100 = 0x00008000;

    private const uint PDH_CSTATUS_VALID_DATA = 0;
    private const uint PDH_CSTATUS_NEW_DATA = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct PDH_FMT_COUNTERVALUE_ITEM_DOUBLE
    {
        public nint Name;
        public uint CStatus;
        public double Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PDH_FMT_COUNTERVALUE_ITEM_LARGE
    {
        public nint Name;
        public uint CStatus;
        public long Value;
    }

    /// <summary>
    /// Only these two statuses mean Value holds a usable reading; an item with any other status is
    /// not a reading.
    /// </summary>
    public static bool IsValid(uint status) => status is PDH_CSTATUS_VALID_DATA or PDH_CSTATUS_NEW_DATA;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW")]
    public static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
    public static extern uint PdhAddEnglishCounter(nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    public static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    public static extern uint PdhCloseQuery(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhGetFormattedCounterArrayW")]
    public static extern uint PdhGetFormattedCounterArray(nint counter, uint format, ref uint bufferSize, out uint itemCount, nint buffer);
}
