/*
 * Measures GPU engine utilization and dedicated and shared GPU memory for a chosen set of
 * processes. The adapter list comes from DXGI, and the three counters come from one PDH query that
 * the constructor opens and primes. Each Sample collects once, then reads each counter's formatted
 * array into a reused buffer through ReadArray. ReadArray passes on only instances whose pid is in
 * the requested set. The two memory counters are merged by instance name, and GpuUsage.Aggregate
 * combines them with the engine readings. If setup fails, IsAvailable stays false and Sample
 * returns GpuUsage.None.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Ralrorex.Monitor.Collectors.Native;
using Ralrorex.Monitor.Core.Gpu;

namespace Ralrorex.Monitor.Collectors;

/// <summary>
/// Per-process GPU usage. The engine and memory counters are perfmon's, read
/// through pdh.dll, and the adapters come from DXGI.
/// </summary>
public sealed class GpuSampler : IDisposable
{
    /// <summary>
    /// Zero means there is no open query; Dispose checks this.
    /// </summary>
    private nint _query;
    private nint _engineCounter;
    private nint _dedicatedCounter;
    private nint _sharedCounter;
    /// <summary>
    /// Shared by all three ReadArray calls and kept between samples; it is replaced with a larger
    /// one when PDH reports it is too small.
    /// </summary>
    private byte[] _buffer = new byte[64 * 1024];

    public GpuSampler()
    {
        try
        {
            Adapters = Dxgi.EnumerateAdapters()
                .Select(a => new GpuAdapter(a.Luid, a.Name, a.DedicatedVideoMemory)).ToList();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                        or System.Runtime.InteropServices.SEHException)
        {
            // A DXGI failure only empties the adapter list; PDH setup still proceeds.
            Adapters = [];
        }

        if (Pdh.PdhOpenQuery(null, 0, out _query) != Pdh.ERROR_SUCCESS)
        {
            return;
        }

        // Uses | rather than ||, so all three counters are added even if one fails; any failure
        // closes the query and leaves IsAvailable false.
        if (Pdh.PdhAddEnglishCounter(_query, @"\GPU Engine(*)\Utilization Percentage",
                0, out _engineCounter) != Pdh.ERROR_SUCCESS
            | Pdh.PdhAddEnglishCounter(_query, @"\GPU Process Memory(*)\Dedicated Usage",
                0, out _dedicatedCounter) != Pdh.ERROR_SUCCESS
            | Pdh.PdhAddEnglishCounter(_query, @"\GPU Process Memory(*)\Shared Usage",
                0, out _sharedCounter) != Pdh.ERROR_SUCCESS)
        {
            Pdh.PdhCloseQuery(_query);
            _query = 0;
            return;
        }

        // Two collections are needed before the first array read: the first
        // only establishes a baseline.
        Pdh.PdhCollectQueryData(_query);
        IsAvailable = true;
    }

    public bool IsAvailable { get; }
    public IReadOnlyList<GpuAdapter> Adapters { get; }

    /// <summary>
    /// One collection.
    /// </summary>
    public GpuUsage Sample(IReadOnlySet<int> pids)
    {
        if (!IsAvailable || pids.Count == 0)
        {
            return GpuUsage.None;
        }

        // Each Sample does one collection, so utilization reflects the interval since the previous
        // Sample or the constructor's priming call.
        if (Pdh.PdhCollectQueryData(_query) != Pdh.ERROR_SUCCESS)
        {
            return GpuUsage.None;
        }

        List<GpuEngineReading> engines = [];
        // NOCAP100 keeps values above 100 instead of clamping them.
        ReadArray<Pdh.PDH_FMT_COUNTERVALUE_ITEM_DOUBLE>(
            _engineCounter, Pdh.PDH_FMT_DOUBLE | Pdh.PDH_FMT_NOCAP100, pids,
            (item, name) =>
            {
                if (Pdh.IsValid(item.CStatus))
                {
                    engines.Add(new GpuEngineReading(name, item.Value));
                }
            });

        Dictionary<GpuInstanceName, long> dedicated = [];
        ReadArray<Pdh.PDH_FMT_COUNTERVALUE_ITEM_LARGE>(
            _dedicatedCounter, Pdh.PDH_FMT_LARGE, pids,
            (item, name) =>
            {
                if (Pdh.IsValid(item.CStatus))
                {
                    // An instance name that appears twice keeps its last value.
                    dedicated[name] = item.Value;
                }
            });

        Dictionary<GpuInstanceName, long> shared = [];
        ReadArray<Pdh.PDH_FMT_COUNTERVALUE_ITEM_LARGE>(
            _sharedCounter, Pdh.PDH_FMT_LARGE, pids,
            (item, name) =>
            {
                if (Pdh.IsValid(item.CStatus))
                {
                    shared[name] = item.Value;
                }
            });

        // The key union keeps instances present in only one counter: dedicated X=512 with no
        // shared X gives (X, 512, 0).
        IEnumerable<GpuMemoryReading> memory = dedicated.Keys.Union(shared.Keys)
            .Select(k => new GpuMemoryReading(k,
                dedicated.GetValueOrDefault(k), shared.GetValueOrDefault(k)));

        return GpuUsage.Aggregate(pids, engines, memory);
    }

    private unsafe void ReadArray<T>(nint counter, uint format, IReadOnlySet<int> pids,
        Action<T, GpuInstanceName> onItem) where T : unmanaged
    {
        // Passed in as the buffer's capacity; PDH writes back the byte count it used or needs.
        uint size = (uint)_buffer.Length;
        uint count;
        uint status;
        fixed (byte* p = _buffer)
        {
            status = Pdh.PdhGetFormattedCounterArray(counter, format, ref size, out count, (nint)p);
        }

        // Too small: PDH has reported the size it needs.
        if (status == Pdh.PDH_MORE_DATA)
        {
            // Allocates 4096 bytes beyond the reported size, leaving room if instances appear
            // before the retry.
            _buffer = new byte[size + 4096];
            size = (uint)_buffer.Length;
            fixed (byte* p = _buffer)
            {
                status = Pdh.PdhGetFormattedCounterArray(counter, format, ref size, out count, (nint)p);
            }
        }

        // A failure on either attempt skips this counter, so Sample gets no readings from it.
        if (status != Pdh.ERROR_SUCCESS)
        {
            return;
        }

        fixed (byte* p = _buffer)
        {
            // Each item's first field is a pointer to its instance name. The pointer is read while
            // the buffer is still pinned, before the buffer can be replaced.
            T* items = (T*)p;
            for (int i = 0; i < count; i++)
            {
                char* name = (char*)*(nint*)(items + i);
                // The cheap test first: almost every instance is another process.
                if (!pids.Contains(ParsePid(name)))
                {
                    continue;
                }
                // Names are fully parsed only for matching pids, and names that fail to parse are
                // dropped.
                if (GpuInstanceName.TryParse(new string(name), out GpuInstanceName parsed))
                {
                    onItem(items[i], parsed);
                }
            }
        }
    }

    /// <summary>
    /// Reads the pid out of an instance name without allocating.
    /// </summary>
    private static unsafe int ParsePid(char* s)
    {
        const string prefix = "pid_";
        // The && checks short-circuit, so a shorter name stops at its terminator before any later
        // index is read.
        if (s == null || s[0] != 'p' || s[1] != 'i' || s[2] != 'd' || s[3] != '_')
        {
            return -1;
        }

        int pid = 0;
        // Reads digits up to the first non-digit, so "pid_1234_luid..." gives 1234, and "pid_"
        // followed by a non-digit gives 0.
        for (char* p = s + prefix.Length; *p is >= '0' and <= '9'; p++)
        {
            pid = pid * 10 + (*p - '0');
        }
        return pid;
    }

    public void Dispose()
    {
        if (_query != 0)
        {
            Pdh.PdhCloseQuery(_query);
        }
        // After this, a second call finds zero and does nothing.
        _query = 0;
    }
}
