/*
 * Reads NVIDIA GPU telemetry by P/Invoke into nvml.dll. TryLoad creates an instance only when
 * nvmlInit_v2 succeeds. DeviceCount and Device turn an index into a handle, and each reading
 * method passes that handle to one native call. A nonzero return code becomes null (or 0 devices,
 * or the name "NVIDIA"), so callers test each value rather than catch errors. Dispose ends the
 * library session with nvmlShutdown, at most once per instance.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Ralrorex.Monitor.Collectors.Native;

/// <summary>NVIDIA telemetry through nvml.dll, which the NVIDIA driver installs. Every reading is
/// null when the driver does not report it.</summary>
internal sealed unsafe class Nvml : IDisposable
{
    private const string Dll = "nvml.dll";
    /// <summary>
    /// Every native call returns a status code; only this value counts as a result, and any other
    /// turns the reading into null.
    /// </summary>
    private const int Success = 0;

    public readonly record struct DeviceHandle(nint Value);

    /// <summary>
    /// The fields must keep this order and type, because the native call fills them by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Utilization
    {
        public uint Gpu;
        public uint MemoryPercent;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Memory
    {
        public ulong Total;
        public ulong Free;
        public ulong Used;
    }

    /// <summary>
    /// Guards Dispose so that nvmlShutdown runs at most once for the one nvmlInit_v2 this instance
    /// stands for.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Private, so an instance exists only after TryLoad saw nvmlInit_v2 succeed.
    /// </summary>
    private Nvml() { }

    /// <summary>Null when there is no NVIDIA driver or NVML does not initialise.</summary>
    public static Nvml? TryLoad()
    {
        try
        {
            return nvmlInit_v2() == Success ? new Nvml() : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // Reached when nvml.dll cannot be loaded or lacks the entry point, as on machines
            // without the driver; any other exception still propagates.
            return null;
        }
    }

    public int DeviceCount() => nvmlDeviceGetCount_v2(out var n) == Success ? (int)n : 0;

    public DeviceHandle? Device(int index) => nvmlDeviceGetHandleByIndex_v2((uint)index, out var h) == Success ? new DeviceHandle(h) : null;

    public string Name(DeviceHandle device)
    {
        // The name is read into a 96-byte stack buffer and cut at its first zero byte; a failed
        // call gives the fixed name "NVIDIA".
        var buffer = stackalloc byte[96];
        return nvmlDeviceGetName(device.Value, buffer, 96) == Success
            ? Encoding.UTF8.GetString(UntilNul(buffer, 96))
            : "NVIDIA";
    }

    public uint? TemperatureC(DeviceHandle device) => nvmlDeviceGetTemperature(device.Value, 0, out var v) == Success ? v : null;
    public uint? PowerMilliwatts(DeviceHandle device) => nvmlDeviceGetPowerUsage(device.Value, out var v) == Success ? v : null;
    public uint? GraphicsClockMHz(DeviceHandle device) => nvmlDeviceGetClockInfo(device.Value, 0, out var v) == Success ? v : null;
    /// <summary>
    /// This is the same native call as the graphics clock; only the clock-type argument differs.
    /// </summary>
    public uint? MemoryClockMHz(DeviceHandle device) => nvmlDeviceGetClockInfo(device.Value, 2, out var v) == Success ? v : null;
    public uint? FanPercent(DeviceHandle device) => nvmlDeviceGetFanSpeed(device.Value, out var v) == Success ? v : null;
    public Utilization? GetUtilization(DeviceHandle device) => nvmlDeviceGetUtilizationRates(device.Value, out var v) == Success ? v : null;
    public Memory? GetMemory(DeviceHandle device) => nvmlDeviceGetMemoryInfo(device.Value, out var v) == Success ? v : null;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        nvmlShutdown();
    }

    private static ReadOnlySpan<byte> UntilNul(byte* s, int max)
    {
        var span = new ReadOnlySpan<byte>(s, max);
        var end = span.IndexOf((byte)0);
        // With no zero byte in the buffer the whole span is used, so a name filling all 96 bytes
        // is still decoded.
        return end < 0 ? span : span[..end];
    }

    [DllImport(Dll)] private static extern int nvmlInit_v2();
    [DllImport(Dll)] private static extern int nvmlShutdown();
    [DllImport(Dll)] private static extern int nvmlDeviceGetCount_v2(out uint count);
    [DllImport(Dll)] private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out nint device);
    [DllImport(Dll)] private static extern int nvmlDeviceGetName(nint device, byte* name, uint length);
    [DllImport(Dll)] private static extern int nvmlDeviceGetTemperature(nint device, int sensor, out uint celsius);
    [DllImport(Dll)] private static extern int nvmlDeviceGetPowerUsage(nint device, out uint milliwatts);
    [DllImport(Dll)] private static extern int nvmlDeviceGetClockInfo(nint device, int clockType, out uint mhz);
    [DllImport(Dll)] private static extern int nvmlDeviceGetFanSpeed(nint device, out uint percent);
    [DllImport(Dll)] private static extern int nvmlDeviceGetUtilizationRates(nint device, out Utilization utilization);
    [DllImport(Dll)] private static extern int nvmlDeviceGetMemoryInfo(nint device, out Memory memory);
}
