/*
 * Declares the DXGI not-found error code, the software-adapter flag, the IDXGIFactory1 interface
 * ID, and the import of CreateDXGIFactory1, which returns an HRESULT and the factory pointer.
 */
using System.Runtime.InteropServices;

namespace Ralrorex.Monitor.Collectors.Native;

internal static partial class Dxgi
{
    /// <summary>
    /// unchecked is needed because this HRESULT's bit pattern is larger than int.MaxValue.
    /// </summary>
    private const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);

    private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;

    private static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    [LibraryImport("dxgi.dll")]
    private static partial int CreateDXGIFactory1(in Guid riid, out nint factory);
}
