using System.Collections.Generic;
using Ralrorex.Monitor.Collectors.Native;

namespace Ralrorex.Monitor.Collectors;

/// <summary>
/// Hardware state per adapter. NVIDIA via nvml.dll.
/// </summary>
public sealed class GpuTelemetrySampler : IDisposable
{
    private readonly Nvml? _nvml;

    public GpuTelemetrySampler()
    {
        try
        {
            _nvml = Nvml.TryLoad();
        }
        catch (Exception)
        {
            // A driver that cannot initialize NVML is not fatal: there is
            // simply no telemetry.
            _nvml = null;
        }
    }

    public bool IsAvailable => _nvml is not null;

    /// <summary>
    /// One reading per NVML device, in NVML's order.
    /// </summary>
    public List<GpuTelemetry> Sample()
    {
        var result = new List<GpuTelemetry>();
        if (_nvml is null)
        {
            return result;
        }

        // DeviceCount is asked on every pass, so the loop follows the count as NVML reports it.
        for (int i = 0; i < _nvml.DeviceCount(); i++)
        {
            // A device NVML cannot open is skipped, so result may hold fewer entries than
            // DeviceCount.
            if (_nvml.Device(i) is not { } handle)
            {
                continue;
            }

            Nvml.Memory? memory = _nvml.GetMemory(handle);
            // Each missing reading stays null instead of failing the whole adapter.
            result.Add(new GpuTelemetry(
                _nvml.Name(handle),
                _nvml.TemperatureC(handle),
                _nvml.PowerMilliwatts(handle) is { } mw ? mw / 1000.0 : null,
                _nvml.GraphicsClockMHz(handle),
                _nvml.MemoryClockMHz(handle),
                _nvml.FanPercent(handle),
                _nvml.GetUtilization(handle) is { } u ? u.Gpu : null,
                memory is { } m ? (long)m.Used : null,
                memory is { } t ? (long)t.Total : null));
        }

        return result;
    }

    public void Dispose() => _nvml?.Dispose();
}
