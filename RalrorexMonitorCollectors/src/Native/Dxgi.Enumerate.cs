namespace Ralrorex.Monitor.Collectors.Native;

internal static unsafe partial class Dxgi
{
    /// <summary>Hardware adapters through IDXGIFactory1::EnumAdapters1 and IDXGIAdapter1::GetDesc1
    /// (COM vtable slots 12 and 10); software adapters are skipped.</summary>
    public static IEnumerable<Adapter> EnumerateAdapters()
    {
        var result = new List<Adapter>();
        if (CreateDXGIFactory1(IID_IDXGIFactory1, out var factory) < 0) return result;
        try
        {
            var enumAdapters1 = (delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)(*(void***)factory)[12];
            for (uint i = 0; ; i++)
            {
                nint adapter;
                var hr = enumAdapters1(factory, i, &adapter);
                if (hr == DXGI_ERROR_NOT_FOUND || hr < 0) break;
                try
                {
                    var getDesc1 = (delegate* unmanaged[Stdcall]<nint, DXGI_ADAPTER_DESC1*, int>)(*(void***)adapter)[10];
                    DXGI_ADAPTER_DESC1 desc;
                    if (getDesc1(adapter, &desc) < 0 || (desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0) continue;
                    result.Add(new Adapter(((long)desc.LuidHigh << 32) | desc.LuidLow, new string(desc.Description),
                        (long)desc.DedicatedVideoMemory, (long)desc.SharedSystemMemory));
                }
                finally { Release(adapter); }
            }
        }
        finally { Release(factory); }
        return result;
    }

    private static void Release(nint unknown)
        => ((delegate* unmanaged[Stdcall]<nint, uint>)(*(void***)unknown)[2])(unknown);
}
