/*
 * Captures a window or part of a monitor through Windows.Graphics.Capture and returns it as
 * tightly packed BGRA rows. ForWindow and ForMonitor build a GraphicsCaptureItem through the COM
 * interop factory in CreateItem. The constructor then creates a Direct3D 11 device, wraps it as a
 * WinRT device, sizes a CPU-readable staging texture to the item and starts a two-buffer capture
 * session. Each TryGrab copies the newest pool frame, if there is one, into the staging texture,
 * and CopyOut reads the crop rectangle from it into the caller's array. The staging texture keeps
 * the last frame between calls, so a call with no new frame returns it again.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Mivozo.Core;

/// <summary>
/// Windows.Graphics.Capture: the compositor hands over a window's or a monitor's frames, including
/// occluded windows and hardware-accelerated content. Frames arrive in a free-threaded pool;
/// TryGrab copies the newest one through a staging texture, like DxgiFrameSource.
/// </summary>
public sealed class WgcFrameSource : IFrameSource
{
    private static readonly Guid ItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");     // IGraphicsCaptureItem
    private static readonly Guid TextureIid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");  // ID3D11Texture2D

    private readonly Rectangle _crop;          // area in item-local coordinates
    private readonly ID3D11Device _dev;
    private readonly ID3D11DeviceContext _ctx;
    private readonly IDirect3DDevice _device;
    private readonly Direct3D11CaptureFramePool _pool;
    private readonly GraphicsCaptureSession _session;
    private readonly ID3D11Texture2D _staging;
    /// <summary>
    /// Set once the first frame reaches the staging texture; before that, TryGrab returns false
    /// when no frame is waiting, instead of reading a texture that was never filled.
    /// </summary>
    private bool _haveFrame;

    /// <summary>
    /// These are the crop's size, not the item's, and CopyOut writes Height rows of Width*4 bytes,
    /// so dest needs at least Width*Height*4 bytes.
    /// </summary>
    public int Width => _crop.Width;
    public int Height => _crop.Height;

    public static bool IsSupported
    {
        get { try { return GraphicsCaptureSession.IsSupported(); } catch { return false; } }
    }

    public static IFrameSource ForWindow(nint hwnd, bool cursor)
    {
        // The crop is the whole item, at the size the item has when the source is created.
        var item = CreateItem(i => i.CreateForWindow(hwnd, ItemIid));
        return new WgcFrameSource(item, new Rectangle(0, 0, item.Size.Width, item.Size.Height), cursor);
    }

    public static IFrameSource ForMonitor(nint hmonitor, Rectangle monitorBounds, Rectangle part, bool cursor)
    {
        var item = CreateItem(i => i.CreateForMonitor(hmonitor, ItemIid));
        // Desktop coordinates shifted to the monitor's own origin: a monitor at (1920,0) and a part
        // at (2000,100) give a crop at (80,100).
        return new WgcFrameSource(item,
            new Rectangle(part.X - monitorBounds.X, part.Y - monitorBounds.Y, part.Width, part.Height), cursor);
    }

    private WgcFrameSource(GraphicsCaptureItem item, Rectangle crop, bool cursor)
    {
        _crop = crop;
        var size = item.Size;
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 }, out _dev, out _ctx).CheckError();
        using (var dxgi = _dev.QueryInterface<IDXGIDevice>())
        {
            // The frame pool takes a WinRT IDirect3DDevice, so the device's DXGI interface is
            // wrapped as one; the runtime wrapper holds its own reference, which is why the raw
            // pointer from the call is released.
            CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var unk);
            try { _device = (IDirect3DDevice)Marshal.GetObjectForIUnknown(unk); }
            finally { Marshal.Release(unk); }
        }

        // The staging texture has the pool's size so CopyResource takes the whole frame, and only
        // the crop is read back.
        var desc = new Texture2DDescription
        {
            Width = (uint)size.Width, Height = (uint)size.Height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
        };
        _staging = _dev.CreateTexture2D(ref desc);

        // Two buffers: the compositor fills one while the other is read.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
        _session = _pool.CreateCaptureSession(item);
        _session.IsCursorCaptureEnabled = cursor;
        _session.StartCapture();
    }

    public bool TryGrab(byte[] dest, bool includeCursor)
    {
        // TryGetNextFrame gives null when no frame is waiting; disposing the frame hands its
        // buffer back to the pool.
        using (var frame = _pool.TryGetNextFrame())
        {
            // No new frame: the screen did not change, so the last frame is still right.
            if (frame is null) return _haveFrame && CopyOut(dest);
            var access = (IDirect3DDxgiInterfaceAccess)frame.Surface;
            // The surface is reached as its underlying D3D11 texture through the DXGI interop
            // interface; the wrapper is disposed when the block ends.
            using var tex = new ID3D11Texture2D(access.GetInterface(TextureIid));
            _ctx.CopyResource(_staging, tex);
            _haveFrame = true;
        }
        return CopyOut(dest);
    }

    /// <summary>
    /// Reads Height rows of Width*4 bytes out of the mapped staging texture. For example, a crop at
    /// (80,100), 1280 wide, with a RowPitch of 7680 starts row 0 at map byte 100*7680 + 80*4 =
    /// 768320 and writes it to dest bytes 0 to 5119; each later row starts one pitch further on. It
    /// returns true whenever it returns at all, because failures throw.
    /// </summary>
    private bool CopyOut(byte[] dest)
    {
        var map = _ctx.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            int rowBytes = _crop.Width * 4;
            // Rows are addressed by pitch, which can exceed width*4.
            for (int row = 0; row < _crop.Height; row++)
                Marshal.Copy(map.DataPointer + (_crop.Y + row) * (int)map.RowPitch + _crop.X * 4, dest, row * rowBytes, rowBytes);
        }
        finally
        {
            // Unmap runs even if a copy throws, so the staging texture is never left mapped for
            // the next call.
            _ctx.Unmap(_staging, 0);
        }
        return true;
    }

    public void Dispose()
    {
        // The session is disposed first, so capture stops before the pool and the devices it uses
        // are released.
        _session.Dispose();
        _pool.Dispose();
        _device.Dispose();
        _staging.Dispose();
        _ctx.Dispose();
        _dev.Dispose();
    }

    // ---------------- Windows Runtime interop ----------------

    private static GraphicsCaptureItem CreateItem(Func<IGraphicsCaptureItemInterop, nint> create)
    {
        // Activates the interop factory for GraphicsCaptureItem from its class name passed as an
        // HSTRING, and lets the caller's delegate create the item. Finally blocks release each raw
        // pointer and the string, whether creation succeeds or throws.
        const string cls = "Windows.Graphics.Capture.GraphicsCaptureItem";
        WindowsCreateString(cls, cls.Length, out var name);
        try
        {
            RoGetActivationFactory(name, typeof(IGraphicsCaptureItemInterop).GUID, out var factory);
            try
            {
                var ptr = create((IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory));
                try { return (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(ptr); }
                finally { Marshal.Release(ptr); }
            }
            finally { Marshal.Release(factory); }
        }
        finally { WindowsDeleteString(name); }
    }

    /// <summary>
    /// The method order must match the native vtable after the three IUnknown methods, so swapping
    /// these two declarations would call the wrong method. This GUID is also the interface that
    /// RoGetActivationFactory is asked for.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, in Guid iid);
        nint CreateForMonitor(nint monitor, in Guid iid);
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface(in Guid iid);
    }

    /// <summary>
    /// With PreserveSig false, a failing HRESULT from these calls becomes an exception;
    /// WindowsDeleteString returns its HRESULT, and that value is ignored.
    /// </summary>
    [DllImport("combase.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void WindowsCreateString(string source, int length, out nint hstring);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(nint hstring);
    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void RoGetActivationFactory(nint activatableClassId, in Guid iid, out nint factory);
    [DllImport("d3d11.dll", PreserveSig = false)]
    private static extern void CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}
