/*
 * Captures an area from the first output of the first DXGI adapter through Desktop Duplication and
 * writes it into the caller's buffer as tightly packed 4-byte pixels. The constructor converts the
 * desktop-coordinate area into output-local coordinates, rejects any area that leaves that output,
 * and creates a device, the duplication and a full-output staging texture. TryGrab copies a new
 * frame into the staging texture, or reuses the last one when nothing changed, and CopyOut then
 * reads only the crop rows. The cursor is painted afterwards with the GDI routine, so it looks the
 * same as under the GDI engine.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Mivozo.Core;

/// <summary>
/// DXGI Desktop Duplication: the GPU's hardware plane. A fraction of GDI's CPU cost and it
/// doesn't stutter under GPU load. Single monitor; the area must lie on it.
/// </summary>
public sealed class DxgiFrameSource : IFrameSource
{
    private readonly Rectangle _crop;          // area in output-local coordinates
    private readonly Point _origin;            // area's top-left in desktop coordinates, for the cursor
    private readonly ID3D11Device _dev;
    private readonly ID3D11DeviceContext _ctx;
    private readonly IDXGIOutputDuplication _dup;
    private readonly ID3D11Texture2D _staging;
    private readonly int _outW, _outH;
    /// <summary>
    /// Becomes true after the first frame is copied into _staging; until then a timeout yields
    /// false, because the staging texture holds nothing captured yet.
    /// </summary>
    private bool _haveFrame;

    public int Width => _crop.Width;
    public int Height => _crop.Height;

    public DxgiFrameSource(Rectangle screenRect)
    {
        _origin = screenRect.Location;
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        factory.EnumAdapters1(0, out var adapter).CheckError();
        using (adapter)
        {
            adapter.EnumOutputs(0, out var output).CheckError();
            using (output)
            {
                var d = output.Description.DesktopCoordinates;
                _outW = d.Right - d.Left;
                _outH = d.Bottom - d.Top;
                // Example: an output at desktop (1920,0)-(3840,1080) and an area
                // (2020,100,800,600) give the crop (100,100,800,600).
                _crop = new Rectangle(screenRect.X - d.Left, screenRect.Y - d.Top,
                    screenRect.Width, screenRect.Height);

                if (_crop.X < 0 || _crop.Y < 0 || _crop.Right > _outW || _crop.Bottom > _outH)
                    throw new NotSupportedException(
                        "DXGI engine only captures within the primary monitor. Use --engine gdi for multi-monitor areas.");

                D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                    new[] { FeatureLevel.Level_11_0 }, out _dev, out _ctx).CheckError();

                using var output1 = output.QueryInterface<IDXGIOutput1>();
                // A refused duplication releases the device, since the factory goes on to the next
                // engine.
                try { _dup = output1.DuplicateOutput(_dev); }
                catch { _ctx.Dispose(); _dev.Dispose(); throw; }
            }
        }

        // The staging texture covers the whole output because CopyResource needs matching sizes;
        // the crop is applied only when reading it back.
        var desc = new Texture2DDescription
        {
            Width = (uint)_outW, Height = (uint)_outH, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
        };
        _staging = _dev.CreateTexture2D(ref desc);
    }

    public bool TryGrab(byte[] dest, bool includeCursor)
    {
        // The 4 ms timeout keeps each call short; any failure other than a timeout is thrown by
        // CheckError.
        var hr = _dup.AcquireNextFrame(timeoutInMilliseconds: 4, out _, out IDXGIResource? res);
        if (hr.Failure)
        {
            if (hr == ResultCode.WaitTimeout)
                return _haveFrame && CopyOut(dest, includeCursor);   // static screen: last frame is still right
            hr.CheckError();                          // DeviceRemoved/AccessLost
        }

        try
        {
            using var tex = res!.QueryInterface<ID3D11Texture2D>();
            _ctx.CopyResource(_staging, tex);
            _haveFrame = true;
        }
        finally
        {
            res?.Dispose();
            // Runs even if the copy throws, because the next AcquireNextFrame needs the previous
            // frame released.
            _dup.ReleaseFrame();
        }

        return CopyOut(dest, includeCursor);
    }

    private bool CopyOut(byte[] dest, bool includeCursor)
    {
        var map = _ctx.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            int rowBytes = _crop.Width * 4;
            for (int row = 0; row < _crop.Height; row++)
            {
                // RowPitch can exceed width*4, so each source row is found by pitch while the
                // destination stays packed at width*4; for example, a crop X of 100 starts 400
                // bytes into the row.
                int srcOff = (_crop.Y + row) * (int)map.RowPitch + _crop.X * 4;
                Marshal.Copy(map.DataPointer + srcOff, dest, row * rowBytes, rowBytes);
            }
        }
        finally
        {
            _ctx.Unmap(_staging, 0);
        }
        // Duplicated frames hold no pointer, so the cursor is drawn over the crop as GDI draws it.
        if (includeCursor) DrawCursor(dest);
        return true;
    }

    private void DrawCursor(byte[] dest)
    {
        var gch = GCHandle.Alloc(dest, GCHandleType.Pinned);
        try
        {
            // The bitmap wraps the pinned dest in place, so GDI draws the cursor straight into the
            // returned pixels; pinning keeps the array from moving while it does.
            using var bmp = new Bitmap(_crop.Width, _crop.Height, _crop.Width * 4, PixelFormat.Format32bppRgb, gch.AddrOfPinnedObject());
            using var g = Graphics.FromImage(bmp);
            var dc = g.GetHdc();
            try { GdiFrameSource.DrawCursor(dc, _origin.X, _origin.Y); }
            finally { g.ReleaseHdc(dc); }
        }
        finally
        {
            gch.Free();
        }
    }

    public void Dispose()
    {
        _staging.Dispose();
        _dup.Dispose();
        _ctx.Dispose();
        _dev.Dispose();
    }
}
