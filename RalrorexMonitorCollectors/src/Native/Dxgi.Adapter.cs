/*
 * Declares a managed summary of a graphics adapter and a sequential-layout copy of the native DXGI
 * adapter descriptor, which native DXGI calls fill in.
 */
using System.Runtime.InteropServices;

namespace Ralrorex.Monitor.Collectors.Native;

internal static partial class Dxgi
{
    public readonly record struct Adapter(long Luid, string Name, long DedicatedVideoMemory, long SharedSystemMemory);

    /// <summary>
    /// Field order and sizes must match the native descriptor exactly; nuint follows pointer size,
    /// so the memory fields keep the right width in both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct DXGI_ADAPTER_DESC1
    {
        public fixed char Description[128];

        public uint VendorId;

        public uint DeviceId;

        public uint SubSysId;

        public uint Revision;

        public nuint DedicatedVideoMemory;

        public nuint DedicatedSystemMemory;

        public nuint SharedSystemMemory;

        public uint LuidLow;

        public int LuidHigh;

        public uint Flags;
    }
}
