using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Ralrorex.Shared;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;

namespace Ralrorex.Snap.App.Services;

/// <summary>
/// Composited-frame capture through DXGI desktop duplication. A media element in a
/// hardware-accelerated window draws through a separate presentation path that window captures
/// do not see, so they come out blank while the screen shows the video; duplicating the output
/// reads the frame as the compositor blended it.
/// </summary>
internal static class DesktopDuplication
{
    /// <summary>
    /// Captures <paramref name="bounds"/> from the output that exactly covers it, or null when
    /// no output matches or this display cannot be duplicated (rotated outputs, access denied,
    /// anything unexpected).
    /// </summary>
    public static Bitmap TryCapture(Rectangle bounds)
    {
        // Any exception becomes null so the caller can fall back; duplication can fail on a
        // display switch, a secure desktop or a missing driver.
        try
        {
            using IDXGIFactory1 factory = CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; factory.EnumAdapters1(a, out IDXGIAdapter1 adapter).Success; a++)
            {
                using (adapter)
                {
                    for (uint o = 0; adapter.EnumOutputs(o, out IDXGIOutput output).Success; o++)
                    {
                        using (output)
                        {
                            OutputDescription description = output.Description;
                            // Rotated outputs would hand back rows the window layout does not
                            // match. Non-rotated only.
                            RawRect c = description.DesktopCoordinates;
                            // Only an output whose desktop rectangle equals the bounds exactly
                            // qualifies; a region across two monitors or inside one never matches
                            // and returns null.
                            if (c.Left != bounds.Left || c.Top != bounds.Top
                                || c.Right - c.Left != bounds.Width || c.Bottom - c.Top != bounds.Height)
                            {
                                continue;
                            }
                            // The bounds already matched, but a rotated output hands back a
                            // surface in its unrotated orientation, so no other output is tried.
                            if (description.Rotation != ModeRotation.Identity
                                && description.Rotation != ModeRotation.Unspecified)
                            {
                                return null;
                            }
                            return Capture(adapter, output, bounds.Width, bounds.Height);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The caller falls back to flat capture.
            Log.Warn("Desktop Duplication capture failed", ex);
        }
        return null;
    }

    private static Bitmap Capture(IDXGIAdapter1 adapter, IDXGIOutput output, int width, int height)
    {
        using IDXGIOutput1 output1 = output.QueryInterface<IDXGIOutput1>();
        // The device must be made on the adapter that owns the output, or DuplicateOutput fails;
        // DriverType.Unknown is required when an adapter is passed.
        D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
            null, out ID3D11Device device).CheckError();
        using (device)
        {
            using ID3D11DeviceContext context = device.ImmediateContext;
            using IDXGIOutputDuplication duplication = output1.DuplicateOutput(device);
            // AcquireNextFrame times out while nothing on the output changes, so give it a few tries.
            IDXGIResource resource = null;
            // Up to 10 waits of 100 ms, about a second at most; only a timeout is retried, any
            // other failure ends the capture at once.
            for (int attempt = 0; attempt < 10 && resource is null; attempt++)
            {
                Result frameResult = duplication.AcquireNextFrame(100, out _, out resource);
                if (frameResult.Failure)
                {
                    resource = null;
                    if (frameResult.Code != Vortice.DXGI.ResultCode.WaitTimeout.Code)
                    {
                        Log.Warn($"Desktop Duplication: no frame (0x{frameResult.Code:X8})");
                        return null;
                    }
                }
            }
            if (resource is null)
            {
                return null;
            }
            try
            {
                using ID3D11Texture2D texture = resource.QueryInterface<ID3D11Texture2D>();
                Texture2DDescription source = texture.Description;
                // Mapping the duplication's own surface is not allowed: pull it into a staging
                // copy the CPU can read, then derive GDI's 32bpp top-down rows from it.
                Texture2DDescription staging = new()
                {
                    Width = source.Width,
                    Height = source.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = source.Format,
                    SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    CPUAccessFlags = CpuAccessFlags.Read,
                    BindFlags = BindFlags.None
                };
                using ID3D11Texture2D copy = device.CreateTexture2D(staging);
                // The format check comes after the copy, but the copy is disposed either way and
                // the frame is still released in the outer finally.
                context.CopyResource(copy, texture);
                // Only the 8-bit BGRA containers are understood. Without the check any other
                // layout would be read as BGRA bytes; DXGI_FORMAT_B8G8R8A8_UNORM_(SRGB) are 87/91.
                if (source.Format != Format.B8G8R8A8_UNorm && source.Format != Format.B8G8R8A8_UNorm_SRgb)
                {
                    Log.Warn($"Desktop Duplication: unexpected format {source.Format}");
                    return null;
                }
                MappedSubresource mapped = context.Map(copy, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    // The frame is clamped to the requested size, so a surface that disagrees with
                    // the desktop coordinates neither overruns the bitmap nor the mapped rows.
                    int rows = Math.Min(height, (int)source.Height);
                    int cols = Math.Min(width, (int)source.Width);
                    Bitmap result = new(width, height, PixelFormat.Format32bppArgb);
                    BitmapData data = result.LockBits(new Rectangle(0, 0, width, height),
                        ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        byte[] row = new byte[cols * 4];
                        for (int y = 0; y < rows; y++)
                        {
                            // RowPitch can be wider than width × 4 because of GPU padding, so each
                            // row is addressed by pitch, not by packed width.
                            Marshal.Copy(mapped.DataPointer + (y * (int)mapped.RowPitch), row, 0, row.Length);
                            // Desktop alpha is reserved: make every pixel opaque.
                            for (int x = 3; x < row.Length; x += 4)
                            {
                                row[x] = 0xFF;
                            }
                            Marshal.Copy(row, 0, data.Scan0 + (y * data.Stride), row.Length);
                        }
                    }
                    finally
                    {
                        result.UnlockBits(data);
                    }
                    return result;
                }
                finally
                {
                    context.Unmap(copy, 0);
                }
            }
            finally
            {
                // The frame must be released after its texture is no longer used, or the next
                // AcquireNextFrame on this duplication fails.
                resource.Dispose();
                duplication.ReleaseFrame();
            }
        }
    }
}
